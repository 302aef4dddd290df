/*
 * Replaces the heart hugger's gas attack with a vine lash and thorn walls, with the host deciding
 * and every client acting on numbered messages. On the host, Update picks the nearest player
 * within 18 units who can be seen from the mouth, sends a launch message and up to two barrier
 * messages, then advances the vine tip, catches a player and reels them in. The host also
 * broadcasts the tip position. Receive runs the same messages everywhere, creating a HeartVine and
 * ThornBarrier objects and tracking barriers by id. Cut vines and broken barriers report back
 * through BreakVine and BreakBarrier, which only act on the host. Two Harmony prefixes skip the
 * native gas logic on fused enemies.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace Lorrato.MergedEnemyMod;

public sealed class HeartbreakFusion : ReworkedMutation
{
    internal static readonly Color AuraColor = new(1f, 0.08f, 0.4f);
    private EnemyHeartHugger _heart;
    /// <summary>
    /// Earliest time of the next attack; checked only while no vine is active.
    /// </summary>
    private double _next;
    /// <summary>
    /// Launch time taken from the message, so vine age is measured the same way on every client.
    /// </summary>
    private double _start;
    /// <summary>
    /// Next time the host rebroadcasts the tip, which it does every 0.1 seconds.
    /// </summary>
    private double _sync;
    private bool _active;
    private Vector3 _tip;
    private Vector3 _direction;
    private PlayerAvatar _caught;
    /// <summary>
    /// Live barriers keyed by their message id; an entry can outlive its object, because a barrier
    /// destroys itself when the source dies or is stunned.
    /// </summary>
    private readonly Dictionary<int, ThornBarrier> _barriers = new();
    /// <summary>
    /// Hands out barrier ids on the host through Next and records ids seen in messages through
    /// Observe.
    /// </summary>
    private readonly ReworkSequence _barrierIds = new();
    private HeartVine _vine;

    /// <summary>
    /// Falls back to one unit above the enemy when the mouth transform is missing.
    /// </summary>
    internal Vector3 Mouth => _heart.mouthTransform != null ? _heart.mouthTransform.position : transform.position + Vector3.up;

    private void Awake()
    {
        _heart = GetComponent<EnemyHeartHugger>();
        Setup(AuraColor);
        // The first attack can come no sooner than two seconds after spawning.
        _next = ReworkAccess.Now + 2d;
    }

    protected override void Update()
    {
        base.Update();
        // Runs on every client, so the native gas effect never shows on a fused enemy.
        if (_heart.gasParticles != null && _heart.gasParticles.isPlaying) _heart.gasParticles.Stop();
        if (!Host) return;
        if (!Living || Stunned)
        {
            // Kind 6 clears the vine and all barriers; once it has been received nothing is left
            // to clear, so it is not resent on every stunned frame.
            if (_active || _barriers.Count > 0) Send(6);
            // Rewritten every frame while dead or stunned, so the next attack comes at least three
            // seconds after recovery.
            _next = ReworkAccess.Now + 3d;
            return;
        }
        if (!_active && ReworkAccess.Now >= _next)
        {
            var target = FusionShared.NearestPlayer(Mouth, 18f);
            // Leaves _next as it is, so the search is repeated on the next frame until a target is
            // found.
            if (target == null || !ReworkAccess.Clear(Mouth, ReworkAccess.Chest(target), Root)) return;
            Send(1, new[] { Mouth, ReworkAccess.Chest(target) });
            var axis = Vector3.up;
            // Horizontal direction at right angles to the mouth-to-chest line; for a target
            // straight ahead along +z it is +x.
            var side = Vector3.Cross(axis, (ReworkAccess.Chest(target) - Mouth).normalized).normalized;
            // Tries sign -1 and +1, placing walls 2.2 units to each side of the target, each only
            // if the target has a clear line to that spot at half-unit height.
            for (int sign = -1; sign <= 1; sign += 2)
            {
                var spot = ReworkAccess.Floor(target.transform.position + side * (sign * 2.2f));
                if (ReworkAccess.Clear(target.transform.position + Vector3.up * 0.5f, spot + Vector3.up * 0.5f, Root))
                    Send(4, new[] { spot, side }, new[] { _barrierIds.Next() });
            }
            // The seven-second cooldown is counted from launch, not from when the vine ends.
            _next = ReworkAccess.Now + 7d;
        }
        if (!_active) return;
        float age = (float)(ReworkAccess.Now - _start);
        if (_caught != null)
        {
            // A caught player is let go if they die, if the line to the mouth is blocked, or after
            // 4.5 seconds.
            if (!ReworkAccess.Alive(_caught) || !ReworkAccess.Clear(Mouth, ReworkAccess.Chest(_caught), Root) || age > 4.5f)
            { BreakVine(); return; }
            _tip = ReworkAccess.Chest(_caught);
            // Within 1.6 units of the mouth the bite (kind 3) is sent, and the return skips this
            // frame's tip sync.
            if ((_tip - Mouth).sqrMagnitude < 1.6f * 1.6f) { Send(3, null, new[] { ReworkAccess.PlayerId(_caught) }); return; }
        }
        else if (age >= 0.9f)
        {
            var previous = _tip;
            // A speed of 14 units per second; at 60 frames per second this is about 0.23 units per
            // frame.
            float moved = 14f * Time.deltaTime;
            _tip = FusionShared.ClipToDefaultCover(previous, _direction, moved, Root, 0.01f, 0.1f);
            // Of the living, visible players whose chest is within 0.8 units of the segment swept
            // this frame, the one closest to the previous tip is caught.
            PlayerAvatar caught = null; float nearest = float.MaxValue;
            foreach (var player in FusionShared.AllPlayers())
                if (ReworkAccess.Alive(player) && FusionShared.DistanceToSegment(ReworkAccess.Chest(player), previous, _tip) <= 0.8f && ReworkAccess.Clear(Mouth, ReworkAccess.Chest(player), Root))
                {
                    float d = (ReworkAccess.Chest(player) - previous).sqrMagnitude;
                    if (d < nearest) { nearest = d; caught = player; }
                }
            if (caught != null) Send(2, new[] { _tip }, new[] { ReworkAccess.PlayerId(caught) });
            else if (age > 2.7f || Vector3.Distance(previous, _tip) < moved * 0.5f) { BreakVine(); return; }
        }
        if (ReworkAccess.Now >= _sync) { _sync = ReworkAccess.Now + 0.1; Send(7, new[] { _tip }); }
    }

    /// <summary>
    /// Called by vine cut targets on any client; only the host turns a cut into kind 5.
    /// </summary>
    internal void BreakVine() { if (Host && _active) Send(5); }
    /// <summary>
    /// Ignores ids with no live entry, so a barrier broken twice sends only one removal.
    /// </summary>
    internal void BreakBarrier(int id) { if (Host && _barriers.ContainsKey(id)) Send(8, null, new[] { id }); }

    protected override void Receive(int kind, Vector3[] points, int[] ids, double time, float value)
    {
        if (kind == 1 && points.Length == 2)
        {
            // A new launch replaces any vine still present.
            if (_vine != null) Destroy(_vine.gameObject);
            _active = true; _caught = null; _start = time;
            _tip = points[0]; _direction = (points[1] - points[0]).normalized;
            _vine = Effect<HeartVine>("Heartbreak cuttable vine");
            _vine.Initialize(this, points[0], points[1], time);
            ReworkVisual.Sound(_heart, "soundChompThrust", Mouth);
        }
        // Kind 7 only moves the drawn tip; while a player is caught, HeartVine sets its tip to
        // their chest every frame.
        if (kind == 7 && _vine != null && points.Length == 1) _vine.Tip = points[0];
        if (kind == 2 && ids.Length == 1)
        {
            _caught = ReworkAccess.Player(ids[0]);
            if (_vine != null) _vine.Caught = _caught;
            // A catch deals 30 damage; the bite adds 50 and ends the vine.
            if (_caught != null) FusionShared.HurtOwnedPlayer(_caught, 30, Mouth, Enemy);
        }
        if (kind == 3 && ids.Length == 1)
        {
            var player = ReworkAccess.Player(ids[0]);
            if (player != null) FusionShared.HurtOwnedPlayer(player, 50, Mouth, Enemy);
            ReworkVisual.Sound(_heart, "soundChompBite", Mouth);
            EndVine();
        }
        if (kind == 4 && ids.Length == 1 && points.Length == 2)
        {
            // Observe comes before the duplicate check, so a repeated id still gets recorded but
            // does not create a second barrier.
            _barrierIds.Observe(ids[0]);
            if (_barriers.ContainsKey(ids[0])) return;
            var barrier = Effect<ThornBarrier>("Heartbreak breakable thorns");
            _barriers[ids[0]] = barrier; barrier.Initialize(this, ids[0], points[0], points[1], time);
        }
        if (kind == 5) EndVine();
        if (kind == 6) { EndVine(); ClearEffects(); _barriers.Clear(); }
        if (kind == 8 && ids.Length == 1)
        {
            // The entry can hold a barrier that has already destroyed itself, which the null check
            // skips.
            if (_barriers.TryGetValue(ids[0], out var barrier) && barrier != null) Destroy(barrier.gameObject);
            _barriers.Remove(ids[0]);
        }
    }
    /// <summary>
    /// Shared by bite, break and clear; it resets local state only, sending nothing.
    /// </summary>
    private void EndVine()
    {
        _active = false; _caught = null;
        if (_vine != null) Destroy(_vine.gameObject);
        _vine = null;
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        _active = false; _caught = null;
        _barriers.Clear();
    }
}

/// <summary>
/// Draws the vine from the source's mouth to its tip and carries 48 cuttable targets along it; it
/// pulls the caught player toward the mouth on that player's own client.
/// </summary>
public sealed class HeartVine : MonoBehaviour
{
    private HeartbreakFusion _source;
    private LineRenderer _line;
    private LineRenderer _aim;
    /// <summary>
    /// Cut targets, each with 15 hit points; breaking any one calls the source's BreakVine.
    /// </summary>
    private readonly List<ReworkTarget> _cuts = new();
    private readonly Transform[] _segments = new Transform[16];
    private double _start;
    internal Vector3 Tip;
    internal PlayerAvatar Caught;

    internal void Initialize(HeartbreakFusion source, Vector3 origin, Vector3 target, double time)
    {
        _source = source; Tip = origin; _start = time;
        _line = ReworkVisual.Line(transform, HeartbreakFusion.AuraColor, 0.055f, origin, origin);
        _aim = ReworkVisual.Line(transform, Color.white, 0.06f, origin, target);
        // Visual segments start at the origin with zero scale until Update lays them out.
        for (int i = 0; i < _segments.Length; i++) _segments[i] = MutationArt.Create("vine", transform, origin, Vector3.zero, HeartbreakFusion.AuraColor).transform;
        for (int i = 0; i < 48; i++)
        {
            var cut = new GameObject("Cuttable vine segment"); cut.transform.SetParent(transform, false);
            // Each cut target sits on the PhysGrabObject layer with a kinematic rigidbody and a
            // 0.12 radius sphere as its hitbox.
            cut.layer = LayerMask.NameToLayer("PhysGrabObject");
            var vineTarget = cut.AddComponent<ReworkTarget>(); vineTarget.HitPoints = 15; vineTarget.Radius = 0.4f; vineTarget.Broken = source.BreakVine;
            var sphere = cut.AddComponent<SphereCollider>(); sphere.radius = 0.12f; vineTarget.Hitbox = sphere;
            var body = cut.AddComponent<Rigidbody>(); body.isKinematic = true; body.useGravity = false;
            _cuts.Add(vineTarget);
        }
    }

    private void Update()
    {
        // Removes itself when the source is gone, dead or stunned, without sending any message.
        if (_source == null || !_source.Living || _source.Stunned) { Destroy(gameObject); return; }
        if (ReworkAccess.Now - _start >= 0.9) _aim.enabled = false;
        if (Caught != null)
        {
            Tip = ReworkAccess.Chest(Caught);
            // Only the caught player's own client applies the pull, with force 9 for 0.15 seconds
            // each frame, while the line to the mouth stays clear.
            if (FusionShared.IsLocalPlayer(Caught) && ReworkAccess.Alive(Caught))
            {
                var pull = _source.Mouth - Tip;
                if (ReworkAccess.Clear(_source.Mouth, Tip, _source.Root)) PlayerController.instance?.MoveForce(pull.normalized, 9f, 0.15f);
            }
        }
        Vector3 start = _source.Mouth;
        _line.SetPosition(0, start); _line.SetPosition(1, Tip);
        Vector3 diff = Tip - start;
        // Uses identity when the tip sits on the mouth, because a near-zero direction gives no
        // usable rotation.
        Quaternion rotation = diff.sqrMagnitude > 0.0001f ? Quaternion.FromToRotation(Vector3.up, diff) : Quaternion.identity;
        for (int i = 0; i < _segments.Length; i++)
        {
            // Each segment is centred in its slice; segment 0 has t = 1/32 and tapers from 0.21
            // wide at the mouth to 0.13 at the tip.
            float t = (i + 0.5f) / _segments.Length; float width = Mathf.Lerp(0.21f, 0.13f, t);
            _segments[i].SetPositionAndRotation(Vector3.Lerp(start, Tip, t), rotation * Quaternion.Euler(0f, i * 34f, 0f));
            // Each segment is stretched to one sixteenth of the vine; an 8 unit vine gives a
            // height scale of 0.5.
            _segments[i].localScale = new Vector3(width, diff.magnitude / _segments.Length, width);
        }
        // Cut targets are spread at (i + 0.5)/48 along the vine, so cutting anywhere along it can
        // find one.
        for (int i = 0; i < _cuts.Count; i++) if (_cuts[i] != null) _cuts[i].transform.position = Vector3.Lerp(start, Tip, (i + 0.5f) / _cuts.Count);
    }
}

/// <summary>
/// A thorn wall that can be broken, which hurts local players who touch it once it is armed and is
/// removed by the host after 5.8 seconds.
/// </summary>
public sealed class ThornBarrier : MonoBehaviour
{
    private HeartbreakFusion _source;
    private int _id;
    private double _start;
    private BoxCollider _collider;
    private readonly ReworkHitGate _hits = new();

    internal void Initialize(HeartbreakFusion source, int id, Vector3 position, Vector3 right, double time)
    {
        _source = source; _id = id; _start = time;
        transform.position = position;
        // Faces at right angles to right in the horizontal plane, so the wall runs along right.
        transform.rotation = Quaternion.LookRotation(Vector3.Cross(right, Vector3.up));
        var target = gameObject.AddComponent<ReworkTarget>(); target.HitPoints = 30; target.Broken = () => source.BreakBarrier(id);
        // A box 1.6 wide, 1.2 tall and 0.45 deep, raised 0.6 so it stands on the floor; it stays
        // disabled until armed at 0.8 seconds.
        _collider = gameObject.AddComponent<BoxCollider>(); _collider.center = Vector3.up * 0.6f; _collider.size = new Vector3(1.6f, 1.2f, 0.45f); _collider.enabled = false;
        target.Hitbox = _collider;
        var body = gameObject.AddComponent<Rigidbody>(); body.isKinematic = true; body.useGravity = false;
        for (int i = 0; i < 5; i++)
        {
            // Five spikes at offsets of -0.64 to 0.64 along right, tilted alternately by 18
            // degrees.
            Vector3 p = position + right * ((i - 2) * 0.32f) + Vector3.up * 0.6f;
            var spike = MutationArt.Create("thorn", transform, p, new Vector3(0.7f, 1.2f, 0.7f), HeartbreakFusion.AuraColor);
            spike.transform.rotation = Quaternion.Euler(0f, 0f, i % 2 == 0 ? 18f : -18f);
        }
        FusionShared.SpawnWarningRing(position, HeartbreakFusion.AuraColor, 0.2f, 1f, 0.8f);
    }

    private void Update()
    {
        if (_source == null || !_source.Living || _source.Stunned) { Destroy(gameObject); return; }
        double age = ReworkAccess.Now - _start;
        _collider.enabled = age >= 0.8;
        if (_collider.enabled)
            foreach (var player in FusionShared.AllPlayers())
                if (ReworkAccess.Alive(player) && FusionShared.IsLocalPlayer(player) && (_collider.ClosestPoint(ReworkAccess.Chest(player)) - ReworkAccess.Chest(player)).sqrMagnitude <= 0.09f && _hits.Take(ReworkAccess.PlayerId(player), ReworkAccess.Now, 1d))
                    FusionShared.HurtOwnedPlayer(player, 20, transform.position, _source.Enemy);
        // Removal goes through BreakBarrier, so every client drops the wall through kind 8.
        if (_source.Host && age >= 5.8) _source.BreakBarrier(_id);
    }
}

[HarmonyLib.HarmonyPatch(typeof(EnemyHeartHugger), "ShootGasLogic")]
internal static class HeartbreakGasPatch
{
    private static bool Prefix(EnemyHeartHugger __instance)
    {
        // Returning false skips the native method whenever a HeartbreakFusion is attached.
        return __instance.GetComponent<HeartbreakFusion>() == null;
    }
}

[HarmonyLib.HarmonyPatch(typeof(EnemyHeartHugger), "PlayerInGas")]
internal static class HeartbreakGasCapturePatch
{
    private static bool Prefix(EnemyHeartHugger __instance)
    {
        // Same rule, so players cannot be captured by gas on a fused enemy.
        return __instance.GetComponent<HeartbreakFusion>() == null;
    }
}
