/*
 * Gives a snatcher enemy a volley of up to six cables. The host aims them at players it sees in
 * reach, casts them after 0.9 s, catches one player per cable once CastSeconds has passed, and
 * releases each victim when range or sight breaks or after 1.35 s. Each host decision goes out
 * through Send as kind 1 to 5. Receive then uses the timestamp passed with each message to build,
 * cast, catch, release or clear the cables. _cables, _cast and _resolved hold the volley's state,
 * and EndVolley resets all three.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    public sealed class WranglerFusion : ReworkedMutation
    {
        internal const int CableCount = 6;
        internal const float Reach = 8f;
        internal const float CastSeconds = 0.27f;
        internal static readonly Color AuraColor = new Color(0.85f, 0.24f, 0.12f);
        /// <summary>
        /// Five angles are enough to fill every spare cable when only one target is found.
        /// </summary>
        private static readonly float[] FanAngles = { -13f, 13f, -26f, 26f, 37f };
        /// <summary>
        /// List position matches each cable's Index, which messages 3 and 4 use to address cables.
        /// </summary>
        private readonly List<WranglerCable> _cables = new List<WranglerCable>(CableCount);
        private EnemySnatcher _pony;
        private EnemyVision _vision;
        private double _nextVolley, _warningAt, _castAt;
        private bool _cast, _resolved;

        internal bool VolleyActive => _cables.Count != 0;
        /// <summary>
        /// Falls back to one unit above the enemy when there is no mouth transform.
        /// </summary>
        internal Vector3 Mouth => _pony.mouthTransform != null ? _pony.mouthTransform.position : transform.position + Vector3.up;

        private void Awake()
        {
            _pony = GetComponent<EnemySnatcher>();
            _vision = _pony.enemy.GetComponent<EnemyVision>();
            Setup(AuraColor);
            // The first volley can start no earlier than 2 s after Awake.
            _nextVolley = ReworkAccess.Now + 2d;
        }

        protected override void Update()
        {
            base.Update();
            // When dead or stunned, the host ends the volley by message. Any other machine clears
            // it locally.
            if (!Living || Stunned)
            {
                if (Host && VolleyActive)
                    Send(5, null, null, 0f);
                else if (VolleyActive)
                    EndVolley();
                return;
            }
            // Only the host, inside a level, drives the volley timing.
            if (!Host || !SemiFunc.RunIsLevel())
                return;

            var now = ReworkAccess.Now;
            if (!VolleyActive)
            {
                var state = _pony.currentState;
                // A volley starts only after the cooldown and while chasing or attacking.
                if (now >= _nextVolley && (state == EnemySnatcher.State.Chase || state == EnemySnatcher.State.Attack))
                    AimVolley();
                return;
            }
            if (!_cast)
            {
                if (now - _warningAt >= 0.9d) CastVolley();
                return;
            }
            if (!_resolved && now - _castAt >= CastSeconds) CatchPlayers();
            foreach (var cable in _cables)
            {
                var player = cable.Victim;
                if (player == null)
                    continue;
                var chest = ReworkAccess.Chest(player);
                // 81 is 9 squared. A victim who dies, moves beyond 9 units or loses sight of the
                // mouth is dropped without a fling; a victim held for 1.35 s is flung.
                if (!ReworkAccess.Alive(player) || (chest - Mouth).sqrMagnitude > 81f || !ReworkAccess.Clear(Mouth, chest, Root))
                    Release(cable.Index, false);
                else if (now - cable.CaughtAt >= 1.35d)
                    Release(cable.Index, true);
            }
            // The whole volley ends 1.95 s after the cast.
            if (now - _castAt >= 1.95d)
                Send(5, null, null, 0f);
        }

        private void AimVolley()
        {
            var origin = Mouth;
            // Picks living players that have a photon view, triggered this enemy's vision, are
            // within Reach (64 squared) and are in clear sight. The nearest six are taken, nearest
            // first.
            var targets = FusionShared.AllPlayers()
                .Where(p => ReworkAccess.Alive(p) && p.photonView != null && _vision != null &&
                    _vision.VisionTriggered.TryGetValue(p.photonView.ViewID, out var triggered) && triggered &&
                    (ReworkAccess.Chest(p) - origin).sqrMagnitude <= Reach * Reach && ReworkAccess.Clear(origin, ReworkAccess.Chest(p), Root))
                .OrderBy(p => (ReworkAccess.Chest(p) - origin).sqrMagnitude).Take(CableCount).ToArray();
            if (targets.Length == 0)
                return;
            var points = new Vector3[CableCount];
            for (var i = 0; i < targets.Length; i++)
                points[i] = ReworkAccess.Chest(targets[i]);
            var forward = (points[0] - origin).normalized;
            // Spare cables fan around the line to the nearest target at full Reach. With 2
            // targets, cables 2 to 5 use -13, 13, -26 and 26 degrees.
            for (int i = targets.Length; i < CableCount; i++)
                points[i] = origin + Quaternion.Euler(0f, FanAngles[i - targets.Length], 0f) * forward * Reach;
            Send(1, points, null, 0f);
        }

        private void CastVolley()
        {
            // Slot 0 holds the mouth, and cable i uses slot i + 1.
            var points = new Vector3[CableCount + 1];
            points[0] = Mouth;
            foreach (var cable in _cables)
                points[cable.Index + 1] = cable.ClippedEnd(points[0]);
            Send(2, points, null, 0f);
        }

        /// <summary>
        /// For each cable, picks the living player nearest its cast origin who is within 0.55 of
        /// the cast segment, in sight of the mouth, and not taken by an earlier cable. The result
        /// is sent even when empty, so _resolved still gets set.
        /// </summary>
        private void CatchPlayers()
        {
            var ids = new List<int>(CableCount * 2);
            var taken = new HashSet<int>();
            foreach (var cable in _cables)
            {
                PlayerAvatar best = null;
                float bestDistance = float.PositiveInfinity;
                foreach (var player in FusionShared.AllPlayers())
                {
                    if (!ReworkAccess.Alive(player) || taken.Contains(ReworkAccess.PlayerId(player)))
                        continue;
                    var chest = ReworkAccess.Chest(player);
                    var farDistance = (chest - cable.CastOrigin).sqrMagnitude;
                    if (farDistance >= bestDistance || FusionShared.DistanceToSegment(chest, cable.CastOrigin, cable.CastEnd) > 0.55f ||
                        !ReworkAccess.Clear(Mouth, chest, Root))
                        continue;
                    best = player;
                    bestDistance = farDistance;
                }
                if (best == null)
                    continue;
                var id = ReworkAccess.PlayerId(best);
                taken.Add(id);
                // The list is flat pairs: cable index, then player id.
                ids.Add(cable.Index);
                ids.Add(id);
            }
            Send(3, null, ids.ToArray(), 0f);
        }

        internal void Release(int index, bool fling)
        {
            // Only the host sends a release, and only for a valid index that holds a victim.
            if (Host && index >= 0 && index < _cables.Count && _cables[index].Victim != null)
                Send(4, null, new[] { index }, fling ? 1f : 0f);
        }

        protected override void Receive(int kind, Vector3[] points, int[] ids, double time, float value)
        {
            switch (kind)
            {
                // Each case checks its array sizes; messages that fail the checks are ignored.
                case 1 when points.Length == CableCount:
                    EndVolley();
                    _warningAt = time;
                    // The next volley can come 7.5 s after this aim.
                    _nextVolley = time + 7.5d;
                    for (var i = 0; i < CableCount; i++)
                    {
                        var cable = Effect<WranglerCable>("Wrangler adventure cable");
                        cable.Initialize(this, i, points[i]);
                        _cables.Add(cable);
                    }
                    break;
                case 2 when VolleyActive && !_cast && points.Length == CableCount + 1:
                    _cast = true;
                    _castAt = time;
                    foreach (var cable in _cables)
                        cable.Cast(points[0], points[cable.Index + 1], time);
                    WranglerCable.Source?.soundCast.Play(Mouth);
                    break;
                // 12 is two entries per cable for all six cables.
                case 3 when VolleyActive && _cast && !_resolved && ids.Length % 2 == 0 && ids.Length <= 12:
                    _resolved = true;
                    for (var i = 0; i < ids.Length; i += 2)
                    {
                        var index = ids[i];
                        var victim = ReworkAccess.Player(ids[i + 1]);
                        if (index < 0 || index >= _cables.Count || !ReworkAccess.Alive(victim))
                            continue;
                        _cables[index].Catch(victim, time);
                        // Every catch deals 12 damage.
                        FusionShared.HurtOwnedPlayer(victim, 12, Mouth, Enemy);
                    }
                    if (ids.Length != 0) WranglerCable.Source?.soundCatch.Play(Mouth);
                    break;
                case 4 when ids.Length == 1 && ids[0] >= 0 && ids[0] < _cables.Count:
                    // A value of 1 means the victim is flung; 0 means just dropped.
                    _cables[ids[0]].Release(value == 1f);
                    break;
                case 5:
                    EndVolley();
                    break;
            }
        }

        /// <summary>
        /// Removes the cable effects and resets the flags so the next aim starts clean.
        /// </summary>
        private void EndVolley()
        {
            ClearEffects();
            _cables.Clear();
            _cast = _resolved = false;
        }

        /// <summary>
        /// Disabling ends the volley locally without sending a message.
        /// </summary>
        protected override void OnDisable()
        {
            EndVolley();
        }
    }
}
