/*
 * Gives an enemy four glowing heads that circle its centre, watch for players and, during a chase,
 * are thrown one at a time at the target. On the host, Tick samples the target's motion, runs a
 * sight check every SightTick and drives the volley. Each decision goes out as an event of one of
 * the six kinds below, and OnEvent applies it to the heads' states. LateUpdate then animates every
 * head from its state each frame: orbiting, the tell wind-up, straight flight with hit tests,
 * lying spent or dropped, and the arc back home. A thrown head goes Orbit, Tell, Flight, Spent,
 * Returning and back to Orbit; an interruption sends every head to Dropped until it is recalled.
 */
using System;
using System.Collections.Generic;
using Lorrato.MutantEnemies.Core;
using UnityEngine;

namespace Lorrato.MutantEnemies.Mutations
{
    /// <summary>
    /// Tuning values are internal constants so the rest of the assembly can read them; the
    /// per-enemy state lives in the instance fields that follow.
    /// </summary>
    public sealed class Dullahan : Mutation
    {
        internal const int Id = 46;
        internal const int HeadCount = 4;
        internal const int HeadDamage = 14;
        internal const int EnemyDamage = 12;
        internal const string Title = nameof(Dullahan);
        internal const string IdeaCredit = "NightOwlIdeas";
        internal const float OrbitRadius = 1.45f;
        internal const float OrbitSpeed = 0.62f;
        internal const float HeadScale = 1.45f;
        internal const float OfficialSize = 1.05f;
        /// <summary>
        /// Sight range depends on posture: 9 m standing, 5.5 m crouching, 3 m crawling, checked
        /// from each orbiting head's position.
        /// </summary>
        internal const float SightRange = 9f;
        internal const float SightCrouch = 5.5f;
        internal const float SightCrawl = 3f;
        /// <summary>
        /// Cosine threshold for the view cone: a player is outside the cone when the dot of the
        /// head's forward with the unit direction to the player is below 0.42, about 65 degrees off
        /// forward.
        /// </summary>
        internal const float SightDot = 0.42f;
        internal const float SightTick = 0.2f;
        internal const float SightNear = 1.8f;
        /// <summary>
        /// Consecutive sight ticks needed before the enemy's vision is triggered. At one tick every
        /// 0.2 s, that is about 0.6 s standing, 1.2 s crouching and 2 s crawling.
        /// </summary>
        internal const int SightStanding = 3;
        internal const int SightCrouching = 6;
        internal const int SightCrawling = 10;
        internal const float TellSeconds = 0.6f;
        internal const float ShotInterval = 1.1f;
        internal const float HeadSpeed = 15f;
        /// <summary>
        /// Longest flight. Launch sweeps this far ahead for the first fixed surface, and a head
        /// that finds none lands at this distance.
        /// </summary>
        internal const float HeadRange = 16f;
        internal const float HitRadius = 0.42f;
        internal const float MinShot = 2.4f;
        internal const float StunSeconds = 1.4f;
        internal const float PlayerHitCooldown = 1.3f;
        /// <summary>
        /// Delay between the moment recall becomes due and the return event being sent.
        /// </summary>
        internal const float ReturnDelay = 2.4f;
        internal const float ReturnSeconds = 0.9f;
        internal const float VolleyCooldown = 3.2f;

        /// <summary>
        /// Event kinds sent through Broadcast and matched by the switch in OnEvent.
        /// </summary>
        const int SpotEvent = 1;
        const int TellEvent = 2;
        const int FireEvent = 3;
        const int StopEvent = 4;
        const int ReturnEvent = 5;
        const int DropEvent = 6;

        /// <summary>
        /// One entry per head slot, filled once in Setup; a head's Index always equals its slot,
        /// and events address heads by that index.
        /// </summary>
        readonly DullahanHead[] _heads = new DullahanHead[HeadCount];
        /// <summary>
        /// Keyed by player id: the count of consecutive sight ticks in which some head saw that
        /// player. Any tick without sight sets it back to zero.
        /// </summary>
        readonly Dictionary<int, int> _sightCount = new Dictionary<int, int>();
        /// <summary>
        /// Time each player last caused a spot event, used to send at most one spot event per
        /// player every 1.5 s.
        /// </summary>
        readonly Dictionary<int, double> _spotted = new Dictionary<int, double>();
        /// <summary>
        /// Per-player time until which a head cannot hurt that player again.
        /// </summary>
        readonly Dictionary<int, double> _hurtUntil = new Dictionary<int, double>();
        /// <summary>
        /// Enemy instance ids already struck. Shared by all heads and cleared on every launch.
        /// </summary>
        readonly HashSet<int> _enemiesHit = new HashSet<int>();
        /// <summary>
        /// Parent of all head transforms. Setup never parents it to the enemy, so the lifecycle
        /// methods at the end show, hide and destroy it by hand.
        /// </summary>
        GameObject _rig;
        EnemyParent _parent;
        EnemyVision _vision;

        EnemyHeadController _headman;
        Sound _chatter, _snap, _clatter, _whir, _bonk, _drop;
        double _nextSight;
        double _nextShot;
        /// <summary>
        /// Time a recall becomes due; zero or less means none is scheduled.
        /// </summary>
        double _returnAt;
        double _cooldownUntil;
        double _droppedSince;
        /// <summary>
        /// Serial increased for every tell and stored in the head as its Shot, so stop events can
        /// be matched to one particular throw.
        /// </summary>
        int _shotSerial;

        /// <summary>
        /// Index of the head currently playing its tell, or -1 when none is.
        /// </summary>
        int _pendingHead = -1;
        double _fireAt;
        /// <summary>
        /// Player whose motion SampleTarget is tracking. Velocity only carries over while the same
        /// player stays targeted.
        /// </summary>
        PlayerAvatar _aimAt;
        Vector3 _lastTargetFeet;
        Vector3 _targetVelocity;
        double _lastTargetSample;

        internal static readonly Color32 Tint = new Color32(236, 140, 52, 255);
        internal static readonly Color EyeTint = new Color(1f, 0.46f, 0.1f);
        /// <summary>
        /// Static buffers shared by every instance. The non-alloc queries fill at most 24 overlaps
        /// and 16 sweep hits.
        /// </summary>
        static readonly Collider[] Loose = new Collider[24];
        static readonly RaycastHit[] Sweep = new RaycastHit[16];

        public override string MutationName => Title;

        protected override Color? AuraColor => Tint;

        internal IReadOnlyList<DullahanHead> Heads => _heads;
        /// <summary>
        /// Number of heads currently circling and free to spot or be chosen.
        /// </summary>
        internal int Orbiting
        {
            get
            {
                int count = 0;
                foreach (DullahanHead head in _heads)
                {
                    if (head.State == DullahanHeadState.Orbit)
                    {
                        count++;
                    }
                }
                return count;
            }
        }
        /// <summary>
        /// True when no head is orbiting, telling or returning, so every head is in flight, spent
        /// or dropped. Volley uses this to schedule a full recall.
        /// </summary>
        internal bool AllOut
        {
            get
            {
                foreach (DullahanHead head in _heads)
                {
                    DullahanHeadState state = head.State;
                    if (state is DullahanHeadState.Orbit or DullahanHeadState.Tell or DullahanHeadState.Returning)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Falls back to one metre above this object when the enemy or its centre transform is
        /// absent.
        /// </summary>
        internal Vector3 Centre => Enemy != null && Enemy.CenterTransform != null
            ? Enemy.CenterTransform.position
            : transform.position + Vector3.up;

        internal Enemy NativeEnemy => Enemy;
        internal Transform OwnerRoot => Root;
        /// <summary>
        /// Diagnostic values: the last vision trigger, how many triggers have fired, and text about
        /// the last sighting and the last recall.
        /// </summary>
        internal int LastSightTrigger { get; set; }
        internal int SightTriggers { get; private set; }
        internal string LastSightDetail { get; private set; } = "";
        internal string LastRecall { get; private set; } = "";

        /// <summary>
        /// Throws if the head controller or the enemy's vision is missing, so the mutation never
        /// runs half set up. Then it builds the six sounds and the four heads.
        /// </summary>
        protected override void Setup()
        {
            _headman = GetComponent<EnemyHeadController>()
                ?? throw new InvalidOperationException("Missing Headman controller");
            _parent = Root.GetComponent<EnemyParent>();
            _vision = Enemy != null
                ? Enemy.GetComponent<EnemyVision>() ?? Enemy.GetComponentInChildren<EnemyVision>(true)
                : null;
            if (_vision == null)
            {
                throw new InvalidOperationException("Missing Headman vision");
            }

            // The sound sources are read inside lambdas through a null-conditional, so the
            // animation system only has to exist when each variant resolves its clip.
            EnemyHeadAnimationSystem sounds = _headman.AnimationSystem;
            _chatter = NativeSounds.Variant("dullahan-chatter", () => sounds?.TeethChatter, PlayerHitCooldown, 0.55f);
            _snap = NativeSounds.Variant("dullahan-snap", () => sounds?.BiteEnd, 1.15f, ReturnSeconds);
            _clatter = NativeSounds.Variant("dullahan-clatter", () => sounds?.BiteStart, 0.72f, 0.8f);
            _whir = NativeSounds.Variant("dullahan-whir", () => sounds?.MoveShort, 1.35f, 0.7f);
            _bonk = NativeSounds.Variant("dullahan-bonk", () => sounds?.Hurt, 1.55f, 0.75f);
            _drop = NativeSounds.Variant("dullahan-drop", () => sounds?.Despawn, 0.8f, TellSeconds);

            _rig = new GameObject("Dullahan heads");
            for (int i = 0; i < HeadCount; i++)
            {
                DullahanHead head = new DullahanHead
                {
                    Index = i,
                    State = DullahanHeadState.Orbit,
                    Since = World.Now
                };

                head.Body = new GameObject("Dullahan head " + i).transform;
                head.Body.SetParent(_rig.transform, false);
                head.Body.localScale = Vector3.one * HeadScale;
                // Two ways to build a head. When ready-made animatronic kinds exist, a built mesh
                // is used and its jaw and face renderers are kept. Otherwise the head is assembled
                // from DullahanArt pieces with a hinged jaw and two separate eyes.
                if (AnimatronicHeads.Kinds.Count > 0)
                {
                    // The ready-made mesh is sized in its own units, so it is
                    // measured against the shell once and scaled to match.
                    Vector3 size = DullahanArt.Parts["Shell"].bounds.size;
                    head.Jaw = AnimatronicHeads.Build(i, head.Body,
                        Mathf.Max(size.x, size.y, size.z) * OfficialSize, out Renderer[] eyes);
                    head.Face = eyes;
                }
                else
                {
                    DullahanArt.Piece("Shell", head.Body);
                    Transform hinge = new GameObject("jaw hinge").transform;
                    hinge.SetParent(head.Body, false);
                    hinge.localPosition = DullahanArt.JawHinge;
                    DullahanArt.Piece("Jaw", hinge);
                    head.Jaw = hinge;
                    for (int eye = 0; eye < 2; eye++)
                    {
                        head.Eyes[eye] = DullahanArt.Piece("Eye", head.Body);
                        head.Eyes[eye].localPosition = DullahanArt.EyeCentres[eye];
                        head.EyeRenderers[eye] = head.Eyes[eye].GetComponent<Renderer>();
                    }
                }

                // World-space two-point line from the head toward the target. It stays hidden
                // except while the head plays its tell.
                head.Aim = ClownArt.Line(head.Body, "aim", 0.035f, new Color(1f, 0.5f, 0.14f, 0.85f));
                head.Aim.useWorldSpace = true;
                head.Aim.positionCount = 2;
                head.Aim.enabled = false;

                _heads[i] = head;
                // The head is posed and placed straight on its orbit point, so the first frame
                // does not lerp it in from the rig's origin.
                Pose(head, World.Now, 1f);
                head.Body.position = OrbitPoint(i, World.Now);
            }
        }

        /// <summary>
        /// All decisions run only on the host. Other clients only see their effects through events
        /// and through the per-frame animation in LateUpdate.
        /// </summary>
        protected override void Tick()
        {
            if (!Host)
            {
                return;
            }

            double now = World.Now;
            SampleTarget(now);

            if (now >= _nextSight)
            {
                _nextSight = now + SightTick;
                Look(now);
            }

            Volley(now);
        }

        // Heads are only launched while the Headman is chasing a target.
        bool Chasing => Enemy != null && Enemy.CurrentState is EnemyState.ChaseBegin or EnemyState.Chase or EnemyState.LookUnder;

        // -- sight ---------------------------------------------------------

        void Look(double now)
        {
            if (_vision == null || Enemy == null || Chasing || Enemy.CurrentState is EnemyState.Spawn or EnemyState.Despawn)
            {
                return;
            }

            foreach (PlayerAvatar player in World.Players)
            {
                if (!Living(player))
                {
                    continue;
                }

                int id = World.Id(player);
                bool crawling = Native.Get(Native.PlayerCrawling, player, false);
                bool crouching = Native.Get(Native.PlayerCrouching, player, false);
                bool tumbling = Native.Get(Native.PlayerTumbling, player, false);
                // A tumbling player is judged as crouching, never crawling: mid range, and six
                // ticks needed.
                if (tumbling)
                {
                    crouching = true;
                    crawling = false;
                }
                float maxRange = crawling ? SightCrawl : crouching ? SightCrouch : SightRange;
                Vector3 eye = SightPoint(player, crawling, crouching);

                DullahanHead spotter = null;
                float nearest = float.PositiveInfinity;
                // Picks the nearest orbiting head that has the player in range, in its cone and in
                // clear line of sight. The cone test is skipped within SightNear, so a head
                // notices anyone that close whatever way it faces.
                foreach (DullahanHead head in _heads)
                {
                    if (head.State != DullahanHeadState.Orbit)
                    {
                        continue;
                    }
                    Vector3 delta = eye - head.Body.position;
                    float distance = delta.magnitude;
                    if (distance > maxRange || distance < 0.05f)
                    {
                        continue;
                    }
                    if (distance > SightNear && Vector3.Dot(head.Body.forward, delta / distance) < SightDot)
                    {
                        continue;
                    }
                    if (World.Blocked(head.Body.position, eye, Root))
                    {
                        continue;
                    }
                    if (distance < nearest)
                    {
                        nearest = distance;
                        spotter = head;
                    }
                }

                _sightCount.TryGetValue(id, out int count);
                // No head saw this player on this tick, so the count restarts. Sightings must be
                // consecutive.
                if (spotter == null)
                {
                    _sightCount[id] = 0;
                    continue;
                }

                count++;
                _sightCount[id] = count;

                // Spot events only drive the watching glance and chatter, so they are limited to
                // one per player every 1.5 s.
                if (!_spotted.TryGetValue(id, out double last) || now - last > 1.5)
                {
                    _spotted[id] = now;
                    Broadcast(SpotEvent, null, new[] { spotter.Index, id });
                }

                LastSightDetail =
                    $"head {spotter.Index} at {spotter.Body.position} sees {eye} ({nearest:F2} m, count {count})";

                int required = crawling ? SightCrawling : crouching ? SightCrouching : SightStanding;
                bool close = nearest <= SightNear;
                // For example, a standing player seen at 6 m needs three ticks in a row before
                // triggering. One within 1.8 m triggers on the first tick in any posture.
                if (count < required && !close)
                {
                    continue;
                }

                // The count is cleared before triggering, so the next trigger needs a full run of
                // sightings again.
                _sightCount[id] = 0;
                Trigger(player, close);
            }
        }

        /// <summary>
        /// Uses the player's vision transform when there is one. Otherwise it aims 0.3, 0.7 or 1.35
        /// m above the feet for crawling, crouching or standing.
        /// </summary>
        static Vector3 SightPoint(PlayerAvatar player, bool crawling, bool crouching)
        {
            Transform target = player.PlayerVisionTarget != null ? player.PlayerVisionTarget.VisionTransform : null;
            if (target != null)
            {
                return target.position;
            }
            return player.transform.position + Vector3.up * (crawling ? 0.3f : crouching ? 0.7f : 1.35f);
        }

        /// <summary>
        /// Feeds a sighting into the enemy's own vision under the player's network view id, as its
        /// vision would.
        /// </summary>
        void Trigger(PlayerAvatar player, bool near)
        {
            if (_vision == null || player.photonView == null)
            {
                return;
            }

            int id = player.photonView.ViewID;
            // Both vision dictionaries get an entry for this id before VisionTrigger is called, so
            // the id is present in them when the call reads them.
            if (!_vision.VisionsTriggered.ContainsKey(id))
            {
                _vision.VisionsTriggered[id] = 0;
            }
            if (!_vision.VisionTriggered.ContainsKey(id))
            {
                _vision.VisionTriggered[id] = false;
            }

            LastSightTrigger = id;
            SightTriggers++;
            _vision.VisionTrigger(id, player, false, near);
        }

        // -- the volley ------------------------------------------------------

        void SampleTarget(double now)
        {
            PlayerAvatar player = Target;
            if (!Living(player))
            {
                _aimAt = null;
                return;
            }

            // The shot leads where the player is going, not where they are, so the
            // target's velocity is sampled and smoothed here.
            double dt = now - _lastTargetSample;
            if (dt < 0.08 && _aimAt == player)
            {
                return;
            }

            Vector3 feet = player.transform.position;
            // Velocity is only measured when the same player was sampled less than 0.5 s ago. It
            // is capped at 7 m/s and blended 60% toward the new value. Moving 0.4 m in 0.1 s
            // measures 4 m/s, so a previous 0 becomes 2.4 m/s.
            if (_aimAt == player && dt > 0.001 && dt < 0.5)
            {
                Vector3 measured = Vector3.ClampMagnitude((feet - _lastTargetFeet) / (float)dt, 7f);
                _targetVelocity = Vector3.Lerp(_targetVelocity, measured, 0.6f);
            }
            else
            {
                // A new target or a long gap gives no usable motion, so the lead starts from zero.
                _targetVelocity = Vector3.zero;
            }

            _aimAt = player;
            _lastTargetFeet = feet;
            _lastTargetSample = now;
        }

        /// <summary>
        /// The steps run in priority order: finish a pending tell, recall when every head is out,
        /// recall loose heads once the chase ends, and only then pick a new head to throw. Each
        /// earlier step returns, so at most one of these happens per tick.
        /// </summary>
        void Volley(double now)
        {
            if (_pendingHead >= 0)
            {
                DullahanHead pending = _heads[_pendingHead];
                if (pending.State != DullahanHeadState.Tell)
                {
                    // Stunned or collected while the tell played.
                    _pendingHead = -1;
                    return;
                }
                // The head keeps playing its tell until _fireAt, which is TellSeconds after the
                // tell event was sent.
                if (now >= _fireAt)
                {
                    Fire(pending, now);
                }
                return;
            }

            // Everything is out, so bring the heads back after a delay.
            if (AllOut)
            {
                if (_returnAt <= 0)
                {
                    _returnAt = now + ReturnDelay;
                }
                if (now >= _returnAt)
                {
                    _returnAt = 0;
                    // After a full recall no volley starts for ReturnSeconds plus VolleyCooldown,
                    // 0.9 + 3.2 = 4.1 s, which leaves time for the 0.9 s return arc.
                    _cooldownUntil = now + ReturnSeconds + VolleyCooldown;
                    LastRecall = "all out";
                    Broadcast(ReturnEvent);
                }
                return;
            }

            // Set when at least one head is lying spent or dropped.
            bool spent = false;
            foreach (DullahanHead head in _heads)
            {
                if (head.State is DullahanHeadState.Spent or DullahanHeadState.Dropped)
                {
                    spent = true;
                }
            }

            // The Headman has stopped chasing, so bring the loose heads home.
            if (spent && !Chasing)
            {
                if (_returnAt <= 0)
                {
                    _returnAt = now + ReturnDelay;
                }
                if (now >= _returnAt)
                {
                    _returnAt = 0;
                    // Ending a chase gives half the usual cooldown: 0.9 + 1.6 = 2.5 s.
                    _cooldownUntil = now + ReturnSeconds + VolleyCooldown / 2;
                    LastRecall = "chase over (" + Enemy?.CurrentState + ")";
                    Broadcast(ReturnEvent);
                }
                return;
            }
            // Neither recall condition holds, so any half-run recall delay is dropped and must
            // restart from zero next time.
            _returnAt = 0;

            // Besides the chase, a throw needs ShotInterval since the last launch and any recall
            // cooldown to be over.
            if (!Chasing || now < _nextShot || now < _cooldownUntil || !Living(Target))
            {
                return;
            }

            PlayerAvatar target = Target;
            Vector3 from = Centre;
            Vector3 to = World.Chest(target);
            float distance = Vector3.Distance(from, to);
            // Targets nearer than MinShot, farther than the HeadSpeed value in metres, or behind
            // cover from the enemy's centre are not thrown at.
            if (distance < MinShot || distance > HeadSpeed || World.Blocked(from, to, Root))
            {
                return;
            }

            DullahanHead chosen = null;
            float bestScore = float.NegativeInfinity;
            Vector3 toward = (to - from).normalized;
            // Scores each orbiting head by how closely the direction from the centre to the head
            // matches the direction to the target. A head on the target's side scores near 1 and
            // one behind the body near -1, so the head that needs the shortest wind-up is chosen.
            foreach (DullahanHead head in _heads)
            {
                if (head.State != DullahanHeadState.Orbit)
                {
                    continue;
                }
                float score = Vector3.Dot((head.Body.position - from).normalized, toward);
                if (score > bestScore)
                {
                    bestScore = score;
                    chosen = head;
                }
            }
            if (chosen == null)
            {
                return;
            }

            _pendingHead = chosen.Index;
            _fireAt = now + TellSeconds;
            // The tell event carries the aim point plus the head index and a new shot serial.
            // OnEvent moves the head into Tell, and the serial follows the head into flight.
            Broadcast(TellEvent, new[] { to }, new[] { chosen.Index, ++_shotSerial });
        }

        /// <summary>
        /// Called once the tell time has passed. It clears the pending slot first, so Volley does
        /// not fire the same head twice.
        /// </summary>
        void Fire(DullahanHead head, double now)
        {
            _pendingHead = -1;
            _nextShot = now + ShotInterval;

            PlayerAvatar target = Target;
            if (!Chasing || !Living(target))
            {
                // The chase can end between the tell and this tick, so the heads
                // are called back instead.
                LastRecall = "target lost at launch (" + Enemy?.CurrentState + ")";
                Broadcast(ReturnEvent);
                // A lost target gets a shorter 1.5 s cooldown than a normal recall.
                _cooldownUntil = now + 1.5;
                return;
            }

            Vector3 from = head.Body.position;
            Vector3 aimed = World.Chest(target);
            // Flight time to the chest at HeadSpeed, used to scale the lead.
            float eta = Vector3.Distance(from, aimed) / HeadSpeed;

            // Lead where the target is going, scaled down from the full flight time.
            Vector3 lead = aimed + Vector3.ProjectOnPlane(_targetVelocity, Vector3.up) * eta * 0.55f;
            Vector3 direction = lead - from;
            // If the lead point is almost on the head, the head's own facing is used so the
            // direction is never zero.
            if (direction.sqrMagnitude < 0.01f)
            {
                direction = head.Body.forward;
            }
            Broadcast(FireEvent, new[] { from, direction.normalized }, new[] { head.Index, head.Shot },
                new[] { HeadSpeed });
        }

        /// <summary>
        /// Applies the six event kinds to head state. Each case first checks the lengths of the
        /// event's arrays and the head index, so a malformed event is ignored rather than indexing
        /// out of range. Sounds play only for events less than a second old.
        /// </summary>
        protected override void OnEvent(in MutationEvent e)
        {
            switch (e.Kind)
            {
                case SpotEvent:
                    if (e.Ids.Length == 2 && Valid(e.Ids[0]))
                    {
                        DullahanHead head = _heads[e.Ids[0]];
                        head.Watching = World.Player(e.Ids[1]);
                        head.WatchUntil = World.Now + 1.6;
                        // A head watches the spotted player for 1.6 s. The orbit pose uses this to
                        // turn the eyes toward them.
                        if (e.Age < 1f)
                        {
                            NativeSounds.Play(_chatter, head.Body.position, 0.45f);
                        }
                    }
                    break;

                case TellEvent:
                    if (e.Ids.Length == 2 && e.Points.Length == 1 && Valid(e.Ids[0]))
                    {
                        DullahanHead head = _heads[e.Ids[0]];
                        // Only an orbiting head can start a tell. It keeps its current pose as the
                        // start of the wind-up move.
                        if (head.State == DullahanHeadState.Orbit)
                        {
                            head.State = DullahanHeadState.Tell;
                            head.Since = e.Time;
                            head.Shot = e.Ids[1];
                            head.From = head.Body.position;
                            head.FromRotation = head.Body.rotation;
                            head.Target = e.Points[0];
                            NativeSounds.Play(_chatter, head.Body.position);
                        }
                    }
                    break;

                case FireEvent:
                    if (e.Ids.Length == 2 && e.Points.Length == 2 && e.Values.Length == 1 && Valid(e.Ids[0]))
                    {
                        DullahanHead head = _heads[e.Ids[0]];
                        // The speed carried in the event is clamped to 4–30 before use.
                        Launch(head, e.Points[0], e.Points[1], Mathf.Clamp(e.Values[0], 4f, 30f), e.Time, e.Ids[1]);
                        if (e.Age < 1f)
                        {
                            NativeSounds.Play(_snap, e.Points[0]);
                        }
                    }
                    break;

                case StopEvent:
                    if (e.Ids.Length == 2 && e.Points.Length == 1 && Valid(e.Ids[0]))
                    {
                        DullahanHead head = _heads[e.Ids[0]];
                        // A stop only lands a head that is still in flight on the same shot
                        // serial, so a late stop from an earlier throw cannot end a newer one.
                        if (head.State == DullahanHeadState.Flight && head.Shot == e.Ids[1])
                        {
                            Land(head, e.Points[0], struck: true);
                        }
                    }
                    break;

                case ReturnEvent:
                    // Every head not already orbiting starts its return arc from wherever it is.
                    foreach (DullahanHead head in _heads)
                    {
                        Recall(head);
                    }
                    if (e.Age < 1f)
                    {
                        NativeSounds.Play(_whir, Centre);
                    }
                    break;

                case DropEvent:
                    DropAll();
                    break;
            }
        }

        static bool Valid(int index) => index >= 0 && index < HeadCount;

        // -- heads in flight -------------------------------------------------------

        void Launch(DullahanHead head, Vector3 origin, Vector3 direction, float speed, double time, int shot)
        {
            if (!World.Finite(origin) || !World.Finite(direction) || direction.sqrMagnitude < 0.5f)
            {
                return;
            }

            head.State = DullahanHeadState.Flight;
            head.Since = time;
            head.Shot = shot;
            head.From = origin;
            head.Direction = direction.normalized;
            head.Speed = speed;
            head.Travelled = 0;
            head.Struck = false;
            head.Pushed.Clear();
            // The struck-enemy set is cleared here, so each enemy can be hit once per launch.
            _enemiesHit.Clear();
            head.Aim.enabled = false;

            // Loose props do not stop a head; the first fixed surface along the
            // line ends the flight.
            head.Stop = HeadRange;
            int hits = Physics.SphereCastNonAlloc(origin, 0.16f, head.Direction, Sweep, HeadRange,
                Layers.Default, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                RaycastHit hit = Sweep[i];
                // Skips hits at the very start of the sweep, which come from overlap at the
                // origin, and the enemy's own colliders.
                if (hit.collider == null || hit.distance <= 0.02f || hit.collider.transform.IsChildOf(Root))
                {
                    continue;
                }
                if (hit.collider.attachedRigidbody != null && !hit.collider.attachedRigidbody.isKinematic)
                {
                    continue;
                }
                // Sweep results come in no particular order, so the nearest remaining hit is found
                // by taking the minimum.
                head.Stop = Mathf.Min(head.Stop, hit.distance);
            }

            head.Last = origin;
        }

        /// <summary>
        /// Ends a flight. The head bounces from the hit point to a rest spot on the floor and lies
        /// there, flickering, until recalled.
        /// </summary>
        void Land(DullahanHead head, Vector3 point, bool struck)
        {
            head.State = DullahanHeadState.Spent;
            head.Since = World.Now;
            head.Struck = struck;
            head.BounceFrom = point;

            // Backs off 0.25 m along the flight so the floor ray does not start inside the surface
            // that was hit. The head rests 0.2 × 1.45 = 0.29 m above the floor, or at that
            // backed-off point if no floor is found within 6 m.
            Vector3 at = point - head.Direction * 0.25f;
            Vector3 floor = at;
            if (Physics.Raycast(at + Vector3.up * 0.3f, Vector3.down, out RaycastHit hit, 6f, Layers.Default,
                QueryTriggerInteraction.Ignore))
            {
                floor = hit.point + Vector3.up * 0.2f * HeadScale;
            }
            head.Rest = floor;

            // Roll is derived from the shot serial, so every client computes the same angle. Shot
            // 3 gives 219 − 180 = 39, scaled by 0.35 to about 13.7 degrees.
            float spin = (head.Shot * 73) % 360 - 180f;
            Vector3 lying = Vector3.ProjectOnPlane(-head.Direction, Vector3.up);
            // A head that hit a wall head-on has no lying direction left, so it
            // falls forward instead.
            Vector3 falling = (lying.sqrMagnitude > 0.01f ? lying.normalized : Vector3.forward) + Vector3.up * 0.05f;
            head.RestRotation = World.SafeLook(falling, Vector3.up, Vector3.forward) * Quaternion.Euler(-12f, 0f, spin * 0.35f);

            NativeSounds.Play(struck ? _bonk : _clatter, point);
        }

        /// <summary>
        /// Stores the current pose as the start of the return arc that StepHeads plays out over
        /// ReturnSeconds. Orbiting heads are left alone.
        /// </summary>
        void Recall(DullahanHead head)
        {
            if (head.State == DullahanHeadState.Orbit)
            {
                return;
            }
            head.From = head.Body.position;
            head.FromRotation = head.Body.rotation;
            head.State = DullahanHeadState.Returning;
            head.Since = World.Now;
            head.Aim.enabled = false;
        }

        void DropAll()
        {
            foreach (DullahanHead head in _heads)
            {
                head.Aim.enabled = false;
                // Heads already dropped keep their fall, so a repeated drop does not restart it.
                if (head.State == DullahanHeadState.Dropped)
                {
                    continue;
                }
                head.State = DullahanHeadState.Dropped;
                head.Since = World.Now;
                head.BounceFrom = head.Body.position;
                head.Direction = Vector3.ProjectOnPlane(head.Body.forward, Vector3.up).normalized;
                if (head.Direction.sqrMagnitude < 0.5f)
                {
                    head.Direction = Vector3.forward;
                }
                // Rests on the floor found within 8 m below, raised by the same 0.29 m, or stays
                // where it is if there is no floor.
                head.Rest = Physics.Raycast(head.Body.position + Vector3.up * SightTick, Vector3.down,
                    out RaycastHit hit, 8f, Layers.Default, QueryTriggerInteraction.Ignore)
                    ? hit.point + Vector3.up * 0.2f * HeadScale
                    : head.Body.position;
                // Each head lies at a different tilt (−25 degrees less 9 per index, so −52 for
                // index 3) and rolls 70 degrees to alternating sides, so the four do not stack
                // identically.
                head.RestRotation = World.SafeLook(head.Direction, Vector3.up, Vector3.forward) * Quaternion.Euler(-25f - head.Index * 9f, 0f,
                    head.Index % 2 == 0 ? 70f : -70f);
            }
            // StepHeads recalls the dropped heads six seconds after this time.
            _droppedSince = World.Now;
            NativeSounds.Play(_drop, Centre, 0.8f);
        }

        /// <summary>
        /// Clears any pending tell and scheduled recall first, so Volley does not fire or recall
        /// while the heads fall.
        /// </summary>
        protected override void Interrupted()
        {
            _pendingHead = -1;
            _returnAt = 0;
            DropAll();
        }

        /// <summary>
        /// On the host, leaving Idle, Aware or Stunned for any other phase while alive recalls
        /// every head, with a 0.9 + 1.2 = 2.1 s cooldown before the next volley.
        /// </summary>
        protected override void OnPhase(Phase from, Phase to)
        {
            if (!Host)
            {
                return;
            }

            bool wasLive = from is Phase.Idle or Phase.Aware or Phase.Stunned;
            bool isLive = to is Phase.Idle or Phase.Aware or Phase.Stunned;
            if (wasLive && !isLive && !Dead)
            {
                _cooldownUntil = World.Now + ReturnSeconds + 1.2;
                LastRecall = "recovered from " + from;
                Broadcast(ReturnEvent);
            }
        }

        // -- cosmetics ---------------------------------------------------------

        Vector3 OrbitPoint(int index, double now)
        {
            float angle = (float)(now * OrbitSpeed % (Math.PI * 2)) + index * Mathf.PI * 0.5f;
            float bob = Mathf.Sin((float)(now * 1.7 % (Math.PI * 2)) + index * 1.9f) * 0.12f;
            Vector3 ring = new Vector3(Mathf.Cos(angle) * OrbitRadius, 0.18f + bob, Mathf.Sin(angle) * OrbitRadius);
            return Centre + ring;
        }

        // Facing outward from the body, swaying left and right.
        Quaternion OrbitFacing(int index, Vector3 at, double now)
        {
            Vector3 outward = at - Centre;
            outward.y = 0f;
            // If the point is almost on the centre, the head faces world forward so the look
            // rotation is never zero.
            if (outward.sqrMagnitude < 0.01f)
            {
                outward = Vector3.forward;
            }
            // Yaw sways ±22 degrees, out of phase per head.
            float turn = Mathf.Sin((float)(now * 0.9 % (Math.PI * 2)) + index * 1.3f) * 22f;
            return Quaternion.LookRotation(outward.normalized) * Quaternion.Euler(-4f, turn, 0f);
        }

        /// <summary>
        /// Runs on every client. The heads are only animated while the enemy's enable object is
        /// active, and the rig is hidden with it.
        /// </summary>
        void LateUpdate()
        {
            // A faulted mutation removes its heads entirely.
            if (Faulted)
            {
                if (_rig != null)
                {
                    Destroy(_rig);
                }
                return;
            }
            if (_rig == null)
            {
                return;
            }

            bool visible = _parent == null || _parent.EnableObject == null || _parent.EnableObject.activeInHierarchy;
            if (_rig.activeSelf != visible)
            {
                _rig.SetActive(visible);
            }
            if (visible)
            {
                Guard("heads", StepHeads);
            }
        }

        /// <summary>
        /// Advances each head's animation from its state and its age. Returning heads switch to
        /// Orbit here on each client once the arc finishes.
        /// </summary>
        void StepHeads()
        {
            double now = World.Now;

            // Dropped heads are picked back up after a while.
            if (Active && _droppedSince > 0 && now - _droppedSince > 6.0)
            {
                _droppedSince = 0;
                foreach (DullahanHead head in _heads)
                {
                    if (head.State == DullahanHeadState.Dropped)
                    {
                        Recall(head);
                    }
                }
            }

            foreach (DullahanHead head in _heads)
            {
                switch (head.State)
                {
                    case DullahanHeadState.Orbit:
                    {
                        Vector3 place = OrbitPoint(head.Index, now);
                        // The 1 − exp(−dt × k) blend gives the same settling speed at any frame
                        // rate. At 60 fps it moves about 21% of the way to the orbit point each
                        // frame.
                        head.Body.position = Vector3.Lerp(head.Body.position, place, 1f - Mathf.Exp(-Time.deltaTime * 14f));
                        head.Body.rotation = Quaternion.Slerp(head.Body.rotation, OrbitFacing(head.Index, place, now),
                            1f - Mathf.Exp(-Time.deltaTime * 8f));
                        bool watching = head.Watching != null && now < head.WatchUntil;
                        // A watching head glows at 1.6 and looks at the player's head height.
                        // Otherwise the glow breathes around TellSeconds and the eyes wander.
                        Pose(head, now, watching ? 1.6f : TellSeconds + Mathf.Sin((float)(now * 2.3 % 6.283) + head.Index) * 0.1f,
                            watching ? SightPoint(head.Watching, false, false) : null);
                        break;
                    }

                    case DullahanHeadState.Tell:
                    {
                        float t = Mathf.Clamp01(head.Age / TellSeconds);
                        Vector3 toward = head.Target - Centre;
                        toward.y = 0f;
                        // The ready spot is 1.16 m out from the centre toward the target (the
                        // orbit radius less 0.29) and 0.55 m up. Multiplying t by 1.6 makes the
                        // head arrive after 62.5% of the tell, and it finishes turning halfway
                        // through.
                        Vector3 ready = Centre + (toward.sqrMagnitude > 0.01f ? toward.normalized : Vector3.forward) * (OrbitRadius - 0.29f) + Vector3.up * 0.55f;
                        head.Body.position = Vector3.Lerp(head.From, ready, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t * 1.6f)));

                        Vector3 look = head.Target - head.Body.position;
                        if (look.sqrMagnitude > 0.01f)
                        {
                            head.Body.rotation = Quaternion.Slerp(head.FromRotation, World.SafeLook(look, Vector3.up, head.Body.forward),
                                Mathf.Clamp01(t * 2f));
                        }

                        // Over the last 12% of the tell the glow jumps to 3, which Pose shows as
                        // white.
                        float glow = t > 0.88f ? 3f : 1.2f + t * 1.5f;
                        float charge = 0.28f * Mathf.Abs(Mathf.Sin((float)(now * (14f + 20f * t) % 6.283)));
                        Pose(head, now, glow, head.Target, charge);
                        head.Aim.enabled = true;
                        head.Aim.SetPosition(0, head.Body.position);
                        head.Aim.SetPosition(1, Vector3.Lerp(head.Body.position, head.Target, 0.25f + 0.75f * t));

                        // The aim line widens and flickers as the tell charges.
                        head.Aim.widthMultiplier = 0.035f * (TellSeconds + t * 1.2f + Mathf.Abs(Mathf.Sin((float)(now * 30.0 % 6.283))) * 0.4f);
                        break;
                    }

                    case DullahanHeadState.Flight:
                        Fly(head, now);
                        break;

                    case DullahanHeadState.Spent:
                    case DullahanHeadState.Dropped:
                    {
                        // Spent and dropped heads take 0.55 s to travel from the bounce point to
                        // their rest spot, along an arc that peaks 0.45 m up halfway.
                        float t = Mathf.Clamp01(head.Age / 0.55f);
                        Vector3 rest = Vector3.Lerp(head.BounceFrom, head.Rest,
                            t) + Vector3.up * Mathf.Sin(t * Mathf.PI) * 0.45f;
                        head.Body.position = rest;
                        head.Body.rotation = Quaternion.Slerp(head.Body.rotation, head.RestRotation,
                            1f - Mathf.Exp(-Time.deltaTime * 9f));
                        // Spent heads flicker where they lie; dropped ones go dark.
                        float flicker = head.State == DullahanHeadState.Dropped
                            ? 0f
                            : Mathf.PerlinNoise((float)(now * 7.0 % 1000.0), head.Index) > OrbitSpeed
                                ? ReturnSeconds : 0.12f;
                        Pose(head, now, flicker, null, 0.22f);
                        break;
                    }

                    case DullahanHeadState.Returning:
                    {
                        float t = Mathf.Clamp01(head.Age / ReturnSeconds);
                        Vector3 home = OrbitPoint(head.Index, now);
                        // 324 is 18 squared: a start more than 18 m from home is snapped home
                        // instead of arcing from far away.
                        if ((head.From - home).sqrMagnitude > 324f)
                        {
                            head.From = home; // it has been drifting; do not arc it across the map
                        }
                        Vector3 crest = Vector3.Lerp(head.From, home, 0.5f) + Vector3.up * 1.2f;
                        float eased = Mathf.SmoothStep(0f, 1f, t);
                        // Nested lerps through a crest 1.2 m above the midpoint make a curved path
                        // from the start to the moving orbit point.
                        head.Body.position = Vector3.Lerp(Vector3.Lerp(head.From, crest, eased), Vector3.Lerp(crest, home, eased), eased);
                        head.Body.rotation = Quaternion.Slerp(head.FromRotation, OrbitFacing(head.Index, home, now), eased);
                        Pose(head, now, 0.4f + t, null, 0.1f);
                        if (t >= 1f)
                        {
                            head.State = DullahanHeadState.Orbit;
                            head.Since = now;
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Position comes from the head's age times its speed, capped at the stop distance. Dropped
        /// frames therefore never change the path, and every client following the same launch event
        /// computes the same line.
        /// </summary>
        void Fly(DullahanHead head, double now)
        {
            float travelled = Mathf.Min(head.Speed * Mathf.Max(0f, head.Age), head.Stop);
            Vector3 previous = head.Last;
            Vector3 at = head.From + head.Direction * travelled;

            head.Body.position = at;
            head.Body.rotation = World.SafeLook(head.Direction, Vector3.up, head.Body.forward) * Quaternion.Euler(0f, 0f, (float)(now * 540.0 % 360.0));
            Pose(head, now, 3f, null, 0.34f);
            head.Last = at;
            head.Travelled = travelled;

            // The hit test uses the segment since the previous frame, so a fast head cannot pass
            // through a player between frames.
            if (StrikePlayers(head, previous, at))
            {
                return;
            }
            // Only the host strikes enemies and props.
            if (Host && StrikeEnemiesAndProps(head, at))
            {
                return;
            }

            // Reaching the swept stop distance without striking anything lands the head unstruck.
            if (travelled >= head.Stop - 0.001f)
            {
                Land(head, at, struck: false);
            }
        }

        /// <summary>
        /// Each client tests only its own player, while the host tests every player. The head lands
        /// on the first hit, and the method returns true so Fly stops.
        /// </summary>
        bool StrikePlayers(DullahanHead head, Vector3 from, Vector3 to)
        {
            foreach (PlayerAvatar player in World.Players)
            {
                if (!Living(player))
                {
                    continue;
                }
                bool local = World.IsLocal(player);
                if (!local && !Host)
                {
                    continue;
                }

                Vector3 feet = player.transform.position;
                float lower = World.DistanceToSegment(feet + Vector3.up * 0.35f, from, to);
                float upper = World.DistanceToSegment(feet + Vector3.up * 1.25f, from, to);
                // Hit if the flight segment passes within 0.42 × 1.45 ≈ 0.61 m of either of two
                // points on the player, 0.35 m and 1.25 m above the feet.
                if (Mathf.Min(lower, upper) > HitRadius * HeadScale)
                {
                    continue;
                }

                int id = World.Id(player);
                if (_hurtUntil.TryGetValue(id, out double until) && World.Now < until)
                {
                    continue;
                }
                // The hit cooldown is recorded even for a non-local player on the host, so the
                // host and that player's client both block repeat hits for 1.3 s.
                _hurtUntil[id] = World.Now + PlayerHitCooldown;

                if (local)
                {
                    Stun(player, head.Direction);
                }
                Vector3 at = Vector3.Lerp(from, to, 0.5f);
                Land(head, at, struck: true);
                // The host tells other clients to land this throw at the same point, matched by
                // shot serial.
                if (Host)
                {
                    Broadcast(StopEvent, new[] { at }, new[] { head.Index, head.Shot });
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Deals HeadDamage, then forces the player to tumble for StunSeconds and flings them along
        /// the flight. The push is scaled by body mass, at least 1, so heavier bodies get a
        /// comparable shove.
        /// </summary>
        void Stun(PlayerAvatar player, Vector3 direction)
        {
            World.Hurt(player, HeadDamage, Enemy);
            PlayerTumble tumble = Native.Read<PlayerTumble>(Native.AvatarTumble, player);
            if (tumble == null)
            {
                return;
            }
            tumble.TumbleRequest(true, false);
            tumble.TumbleOverrideTime(StunSeconds);
            Rigidbody body = Native.Read<Rigidbody>(Native.TumbleBody, tumble);
            Vector3 flung = Vector3.ProjectOnPlane(direction, Vector3.up).normalized * VolleyCooldown
                + Vector3.up * StunSeconds;
            if (body != null)
            {
                tumble.TumbleForce(flung * Mathf.Max(1f, body.mass));
            }
        }

        /// <summary>
        /// Host only. It strikes at most one enemy per call, and only within 0.8 m of the head,
        /// while props are pushed without stopping the head. It returns true only after an enemy
        /// hit, which ends the flight.
        /// </summary>
        bool StrikeEnemiesAndProps(DullahanHead head, Vector3 at)
        {
            EnemyDirector director = EnemyDirector.instance;
            if (director != null)
            {
                foreach (EnemyParent parent in director.enemiesSpawned)
                {
                    // Skips this enemy itself and any enemy whose enable object is inactive.
                    if (parent == null || parent.transform == Root || !parent.EnableObject.activeInHierarchy)
                    {
                        continue;
                    }
                    Enemy enemy = parent.GetComponentInChildren<Enemy>();
                    if (enemy == null || enemy.CenterTransform == null)
                    {
                        continue;
                    }
                    if ((enemy.CenterTransform.position - at).sqrMagnitude > 0.8f * 0.8f ||
                        !_enemiesHit.Add(parent.GetInstanceID()))
                    {
                        continue;
                    }

                    enemy.GetComponent<EnemyHealth>()?.Hurt(EnemyDamage, head.Direction);
                    enemy.GetComponent<EnemyStateStunned>()?.Set(StunSeconds);
                    Land(head, at, struck: true);
                    Broadcast(StopEvent, new[] { at }, new[] { head.Index, head.Shot });
                    return true;
                }
            }

            // Props are pushed once per head per flight, tracked through the head's Pushed set.
            // The impulse uses the prop's mass clamped to 0.5–6: a 2 kg prop gets 9 units along
            // the flight plus 1.2 upward.
            int count = Physics.OverlapSphereNonAlloc(at, 0.551f, Loose,
                SemiFunc.LayerMaskGetPhysGrabObject(), QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Rigidbody other = Loose[i].attachedRigidbody;
                if (other == null || other.isKinematic || other.transform.IsChildOf(Root) ||
                    !head.Pushed.Add(other.GetInstanceID()))
                {
                    continue;
                }
                // Enemy bodies are not pushed.
                if (other.GetComponentInParent<EnemyRigidbody>() != null)
                {
                    continue;
                }
                other.AddForce(head.Direction * Mathf.Clamp(other.mass, 0.5f, 6f) * 4.5f
                    + Vector3.up * 1.2f, ForceMode.Impulse);
            }
            return false;
        }

        // -- the head itself -------------------------------------------------

        static void Pose(DullahanHead head, double now, float glow, Vector3? look = null, float jaw = 0.05f)
        {
            if (head.Official)
            {
                PoseOfficial(head, now, glow, look, jaw);
                return;
            }

            // Jaw opening is clamped to 0–0.5 and mapped to at most 27.5 degrees.
            head.Jaw.localRotation = Quaternion.Euler(Mathf.Clamp(jaw, 0f, 0.5f) * 55f, 0f, 0f);

            for (int i = 0; i < 2; i++)
            {
                Transform eye = head.Eyes[i];
                Quaternion aim = Quaternion.identity;
                if (look.HasValue)
                {
                    Vector3 delta = head.Body.InverseTransformPoint(look.Value) - eye.localPosition;
                    if (delta.sqrMagnitude > 0.0001f)
                    {
                        aim = Quaternion.LookRotation(delta.normalized);
                        // Eyes can turn at most 38 degrees from rest toward the look point.
                        aim = Quaternion.RotateTowards(Quaternion.identity, aim, 38f);
                    }
                }
                else
                {
                    aim = Quaternion.Euler(
                        Mathf.Sin((float)(now * 1.3 % 6.283) + head.Index) * 8f,
                        Mathf.Sin((float)(now * 0.8 % 6.283) + head.Index * 2) * 18f,
                        0f);
                }

                // Eyes move 35% of the way to their aim on each call, which smooths sudden changes
                // of target.
                eye.localRotation = Quaternion.Slerp(eye.localRotation, aim, 0.35f);
                // Glow from 2.9 upward shows white instead of the orange eye tint. Only the tell's
                // end and flight reach it.
                DullahanArt.Glow(head.EyeRenderers[i], glow, glow >= 2.9f ? Color.white : EyeTint);
            }
        }

        static void PoseOfficial(DullahanHead head, double now, float glow, Vector3? look, float jaw)
        {
            // Rest sways slightly so the four do not sit identically frozen.
            Quaternion aimed = look.HasValue && (head.Body.InverseTransformPoint(look.Value).sqrMagnitude > 0.0001f)
                ? Quaternion.RotateTowards(Quaternion.identity,
                    Quaternion.LookRotation(head.Body.InverseTransformPoint(look.Value).normalized), 30f)
                : Quaternion.Euler(Mathf.Sin((float)(now * 1.3 % 6.283) + head.Index) * 4f,
                    Mathf.Sin((float)(now * 0.8 % 6.283) + head.Index * 2) * 10f, 0f);
            // The whole face turns at most 30 degrees, easing 20% of the way on each call.
            head.Glance = Quaternion.Slerp(head.Glance, aimed, SightTick);
            float opened = Mathf.Clamp(jaw, 0f, 0.5f);
            // An open jaw also chatters, rolling up to 5 degrees at the widest 0.5 opening.
            head.Jaw.localRotation = head.Glance
                * Quaternion.Euler(-opened * 22f, 0f,
                    Mathf.Sin((float)(now * 37.0 % 6.283)) * opened * 10f);
            foreach (Renderer face in head.Face)
            {
                // The face renderers get 55% of the glow value given to assembled eyes.
                DullahanArt.Glow(face, glow * 0.55f, glow >= 2.9f ? Color.white : EyeTint);
            }
        }

        /// <summary>
        /// A player only counts when it exists, is alive and has a health component.
        /// </summary>
        static bool Living(PlayerAvatar player) => player != null && World.Alive(player) && player.playerHealth != null;

        /// <summary>
        /// The heads are not children of this object, so they are hidden here to follow it.
        /// </summary>
        protected override void OnDisable()
        {
            base.OnDisable();
            if (_rig != null)
            {
                _rig.SetActive(false);
            }
        }

        void OnEnable()
        {
            // A faulted mutation's heads stay hidden when it is enabled again.
            if (_rig != null && !Faulted)
            {
                _rig.SetActive(true);
            }
        }

        /// <summary>
        /// The rig is destroyed with this component, since it lives outside the enemy's hierarchy.
        /// </summary>
        void OnDestroy()
        {
            if (_rig != null)
            {
                Destroy(_rig);
            }
        }
    }
}
