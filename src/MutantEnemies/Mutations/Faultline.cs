/*
 * Gives a slow-walking enemy a ground-crack attack and a leap toward its target, kept in step
 * across peers by numbered events that OnEvent handles. The host makes the decisions in Tick. It
 * plans a forward wave when the walker enters an attack state and fires it once the native hammer
 * strike is due. It also retries a leap at most every 0.75 s, which ends in a radial wave on
 * touchdown. Wave shapes travel as node batches, so each peer builds its own FaultlineWave from
 * BeginEvent and NodesEvent before FireEvent starts it. During flight the host holds a motion
 * lease on the rigidbody and applies gravity itself. Stun length shrinks with repeats, and the end
 * of a stun fires a rebound shock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Lorrato.MutantEnemies.Core;
using UnityEngine;

namespace Lorrato.MutantEnemies.Mutations
{
    /// <summary>
    /// The high execution order runs this component's LateUpdate after scripts with lower order
    /// values, so the animator speed it zeroes during flight is applied after theirs.
    /// </summary>
    [DefaultExecutionOrder(11000)]
    public sealed class Faultline : Mutation
    {
        /// <summary>
        /// Wire identifiers for the event kinds switched on in OnEvent; every peer must use the
        /// same numbers.
        /// </summary>
        internal const int BeginEvent = 1;
        internal const int NodesEvent = 2;
        internal const int FireEvent = 3;
        internal const int HitEvent = 4;
        internal const int JumpEvent = 5;
        internal const int LandEvent = 6;
        internal const int StopEvent = 7;
        internal const int WallSoundEvent = 8;
        internal const int ReboundEvent = 9;

        public override string MutationName => "Rupture";
        protected override Color? AuraColor => new Color32(160, 105, 77, 255);
        internal Transform OwnerRoot => Root;
        internal EnemySlowWalker Controller => _walker;
        internal IReadOnlyDictionary<int, FaultlineWave> Waves => _waves;
        /// <summary>
        /// Live waves by key, created on each peer by BeginEvent; entries whose object is destroyed
        /// or finished are pruned at the start of each Tick.
        /// </summary>
        private readonly Dictionary<int, FaultlineWave> _waves = new();
        /// <summary>
        /// Reusable scratch list, so expired keys can be removed after enumerating _waves rather
        /// than during it.
        /// </summary>
        private readonly List<int> _expired = new();
        /// <summary>
        /// Triples of wave key, phase and player id already applied on this peer, so a repeated
        /// HitEvent hurts a player only once per wave phase.
        /// </summary>
        private readonly HashSet<(int, int, int)> _localHits = new();
        private EnemySlowWalker _walker;
        private EnemyRigidbody _rig;
        private Rigidbody _body;
        private PhysGrabObject _physical;
        private EnemyNavMeshAgent _nav;
        private UnityEngine.AI.NavMeshAgent _agent;
        private Animator _animator;
        /// <summary>
        /// _key is the last key issued by this host and _lastKey the highest key accepted from
        /// BeginEvent; _leapStage is 0 when idle, 1 during wind-up and 2 while airborne; _leapKey
        /// is the wave key of the current leap.
        /// </summary>
        private int _key, _lastKey, _leapStage, _leapKey;
        private int _recentStunCount;
        internal int LeapStage => _leapStage;
        internal Vector3 LandingPoint => _landing;
        internal bool HasMotionLease => _lease;
        internal string LeapRejection { get; private set; }
        private EnemySlowWalker.State _lastState;
        private FaultlineWave _pending;
        /// <summary>
        /// All times are on the World.Now clock, in seconds.
        /// </summary>
        private double _nextLeap, _takeoffAt, _landDeadline, _landAudioUntil, _poiseUntil, _lastStunEndAt;
        /// <summary>
        /// A negative value means the pending wave is planned but no fire time is scheduled yet.
        /// </summary>
        private double _fireDue = -1;
        private Vector3 _landing, _velocity;
        /// <summary>
        /// _flight is the leap time in seconds used by the ballistic solve and accepted by
        /// JumpEvent only within 0.5 to 1.5; a negative _impactPose means no pose was recorded.
        /// </summary>
        private float _flight = 0.95f, _oldAnimSpeed = 1f, _impactPose = -1f;
        /// <summary>
        /// While _lease is true the host has overridden gravity and collision mode, and the saved
        /// originals are put back by RestoreMotion.
        /// </summary>
        private bool _lease, _oldGravity;
        private UnityEngine.CollisionDetectionMode _oldCollision;
        private int _airAnimation;
        /// <summary>
        /// Set from a physics collision callback by ContactGround and consumed in Tick, so the
        /// landing broadcast happens outside the callback.
        /// </summary>
        private bool _groundContact;
        private Vector3 _contactFloor;
        /// <summary>
        /// BeginEvent time per wave key; NativeWaveBorn reads it to time firing and client
        /// timeouts.
        /// </summary>
        private readonly Dictionary<int, double> _windupAt = new();
        /// <summary>
        /// Private walker fields found by reflection; either may be null, so every use goes through
        /// a null-conditional call.
        /// </summary>
        private static readonly FieldInfo SlowWalkerRotationTarget = AccessTools.Field(typeof(EnemySlowWalker), "rotationTarget");
        private static readonly FieldInfo SlowWalkerRotationSpring = AccessTools.Field(typeof(EnemySlowWalker), "horizontalRotationSpring");
        /// <summary>
        /// Static, so the warm-up runs once per process and not once per enemy.
        /// </summary>
        private static bool _jitWarmed;

        /// <summary>
        /// True throughout a leap and for 0.45 s after LandEvent.
        /// </summary>
        internal bool OwnsImpactAudio => _leapStage > 0 || World.Now < _landAudioUntil;
        internal bool SeismicPoiseActive => World.Now < _poiseUntil;
        internal int ReboundWavesFired { get; private set; }
        internal int StunsBlockedByPoise { get; private set; }
        internal void NativeAction(string where, Action action) => Guard(where, action);

        /// <summary>
        /// Resolves the native components and throws before creating anything if any required one
        /// or reflected member is unavailable, then preloads art, dust and sounds and sets the
        /// first leap to no earlier than 2.8 s away.
        /// </summary>
        protected override void Setup()
        {
            _walker = GetComponent<EnemySlowWalker>();
            _rig = Native.Read<EnemyRigidbody>(Native.EnemyBody, Enemy);
            _nav = Native.Read<EnemyNavMeshAgent>(Native.EnemyNavigation, Enemy);
            _agent = Native.Read<UnityEngine.AI.NavMeshAgent>(Native.NavigationAgent, _nav);
            if (_walker == null || _rig == null || _nav == null || _agent == null
                || Native.RigWarpDisable == null || Native.SlowWalkerState == null)
                throw new InvalidOperationException("The native Trudge leap API is unavailable.");
            _physical = _rig.GetComponent<PhysGrabObject>();
            _body = Native.Read<Rigidbody>(Native.RigBody, _rig);
            _animator = _walker.animator.GetComponent<Animator>();
            // Reuses an existing sensor on the rig instead of adding a second one, then points it
            // at this mutation.
            var sensor = _rig.GetComponent<FaultlineLandingSensor>() ?? _rig.gameObject.AddComponent<FaultlineLandingSensor>();
            sensor.Source = this;
            FaultlineArt.WarmScene(gameObject.scene, transform.position);
            FaultlineDust.Warm(_walker, gameObject.scene);
            Sound windup = NativeSounds.Preload("rupture.windup",
                () => _walker.animator.slowWalkerAttack.soundVacuumBuildup, 1, 1);
            NativeSounds.Preload("rupture.impact", () => _walker.animator.slowWalkerAttack.soundImpact, 0.85f, 1);
            NativeSounds.Preload("rupture.jump", () => _walker.animator.sfxJump, 0.9f, 1);
            NativeSounds.Preload("rupture.land", () => _walker.animator.sfxLand, 0.8f, 1);
            NativeSounds.Preload("rupture.wall.fracture", () => _walker.animator.sfxFootstepBig, 0.72f, 0.65f);
            NativeSoundLoop.WarmOnce(windup);
            WarmJitOnce();
            _lastState = _walker.currentState;
            _nextLeap = World.Now + 2.8;
        }

        /// <summary>
        /// Runs a path build and a throwaway two-node wave through drawing and release once, so
        /// these code paths have already run once before the first real wave. Key 0 never reaches
        /// _waves, because BeginEvent only accepts keys above _lastKey, which starts at 0.
        /// </summary>
        private void WarmJitOnce()
        {
            if (_jitWarmed) return;
            _jitWarmed = true;
            FaultlinePaths.Build(transform.position, Vector3.forward, false, Root);
            var go = new GameObject("Faultline JIT prewarm");
            // Moves the temporary object into the enemy's scene so the warm-up wave is created
            // where real waves live.
            if (gameObject.scene.IsValid() && go.scene != gameObject.scene)
                UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(go, gameObject.scene);
            var wave = go.AddComponent<FaultlineWave>();
            wave.Init(this, 0, 1, transform.position, Vector3.forward, World.Now);
            wave.Add(0, new FaultlineNode(transform.position, Vector3.up, Vector3.forward, 0.25f, 1, false));
            wave.Add(1, new FaultlineNode(transform.position, Vector3.forward, Vector3.forward, 0.45f, .85f, true));
            wave.DrawTiles(.05f);
            wave.ReleaseVisuals(false);
            UnityEngine.Object.Destroy(go);
        }

        /// <summary>
        /// Every peer prunes dead waves. Only non-hosts run the leap timeout, and only the host
        /// continues to leap, plan and fire logic.
        /// </summary>
        protected override void Tick()
        {
            FaultlineArt.TopUp();
            _expired.Clear();
            foreach (var pair in _waves)
                if (pair.Value == null || pair.Value.Finished) _expired.Add(pair.Key);
            foreach (var key in _expired) _waves.Remove(key);
            // Client timeout for a leap whose host events never arrived. Example: wave begun at
            // t=10, still in stage 1 at t=14.1, so motion is restored and the stage reset. If the
            // wave is missing, NativeWaveBorn returns Now-5, so the reset is immediate.
            if (!Host && _leapStage > 0 && ((_leapStage == 1 && World.Now - NativeWaveBorn(_waves.TryGetValue(_leapKey, out var pending) ? pending : null) > 4)
                || (_leapStage == 2 && World.Now > _landDeadline + 0.3)))
            {
                RestoreMotion();
                _leapStage = 0;
            }
            if (!Host) return;
            if (_leapStage > 0)
            {
                // Landing is finished here, one frame after ContactGround flagged it, and returns
                // before any further leap handling.
                if (_leapStage == 2 && _groundContact) { FinishLanding(); return; }
                // Navigation and position following are suspended for 0.2 s at a time, renewed
                // every frame until the leap ends.
                _nav.Stop(0.2f);
                _rig.DisableFollowPosition(0.2f, 10);
                FaceLeapTarget(false);
                // A player grabbing the enemy mid-leap is forced off, and the enemy briefly gains
                // damage resistance.
                if (_physical.playerGrabbing.Count > 0)
                {
                    _physical.OverrideGrabDisable(0.25f);
                    Native.TriggerGrabReleaseShake(_rig);
                    Health?.OverrideDamageResistance(0.3f, 0.3f);
                }
                // The velocity is solved again at takeoff because the body may have moved during
                // the 0.85 s wind-up; a blocked arc cancels the leap.
                if (_leapStage == 1 && World.Now >= _takeoffAt)
                {
                    if (LeapVelocity(_landing, out _velocity))
                        Broadcast(JumpEvent, new[] { _landing, _velocity }, ids: new[] { _leapKey }, values: new[] { _flight });
                    else CancelLeap();
                }
                // _landDeadline is 2.7 s after takeoff; no ground contact by then cancels the
                // leap.
                if (_leapStage == 2 && World.Now > _landDeadline) CancelLeap();
                return;
            }
            // A leap is only tried while chasing or attacking a living target and with no unfired
            // forward wave. The 0.75 s retry delay is stretched to 7 s by TryLeap on success.
            if (World.Now >= _nextLeap && World.Alive(Target) && (_pending == null || _pending.Fired)
                && (_walker.currentState == EnemySlowWalker.State.GoToPlayer || _walker.currentState == EnemySlowWalker.State.Attack))
            {
                _nextLeap = World.Now + .75;
                if (TryLeap(Target)) return;
            }
            // Entering Attack or StuckAttack plans a forward wave ahead of the hammer strike.
            if (_walker.currentState != _lastState)
            {
                _lastState = _walker.currentState;
                if (_lastState is EnemySlowWalker.State.Attack or EnemySlowWalker.State.StuckAttack) PrepareForward();
            }
            // A due wave fires only if the walker is still attacking; otherwise it is discarded.
            if (_pending != null && _fireDue >= 0 && World.Now >= _fireDue)
            {
                if (_walker.currentState is EnemySlowWalker.State.Attack or EnemySlowWalker.State.StuckAttack) Fire(_pending);
                else DropPending();
            }
        }

        /// <summary>
        /// During flight the host disables native gravity and warping each physics step and applies
        /// 9.81 m/s² downward itself, the same value LeapVelocity assumes.
        /// </summary>
        private void FixedUpdate()
        {
            if (!Host || !Active || _leapStage != 2) return;
            Guard("physical leap", () =>
            {
                _rig.DeactivateCustomGravity(.2f);
                _rig.DisableFollowPosition(.2f, 10);
                Native.RigWarpDisable.SetValue(_rig, .3f);
                _body.useGravity = false;
                _body.AddForce(Vector3.down * 9.81f, ForceMode.Acceleration);
            });
        }

        private void LateUpdate()
        {
            // Freezes the animation pose while airborne; RestoreMotion puts back the speed saved
            // at BeginEvent.
            if (_leapStage == 2 && _animator != null) _animator.speed = 0;
        }

        /// <summary>
        /// Issues the next key and broadcasts BeginEvent. The dictionary indexer throws
        /// KeyNotFoundException unless the local BeginEvent handler has added the wave during the
        /// Broadcast call.
        /// </summary>
        private FaultlineWave Begin(Vector3 origin, Vector3 direction, int mode)
        {
            int key = ++_key;
            Broadcast(BeginEvent, new[] { origin, direction }, ids: new[] { key, mode }, values: new[] { 12f });
            return _waves[key];
        }

        /// <summary>
        /// Sends the path in batches of at most 20 nodes, the most a NodesEvent handler accepts.
        /// Each batch carries the wave key first, then per node index*2 plus a wall bit. Example:
        /// node 7 on a wall is sent as 15 and decoded as 15/2=7 with 15&amp;1=1. Points go in
        /// triples of point, normal and direction, and values in pairs of delay and width. The
        /// handler rejects a whole batch if any encoded id is 512 or more, which is node index 256
        /// or more.
        /// </summary>
        private void Plan(FaultlineWave wave, Vector3 direction, bool radial)
        {
            var nodes = FaultlinePaths.Build(wave.Origin, direction, radial, Root);
            for (int start = 0; start < nodes.Count; start += 20)
            {
                int count = Math.Min(20, nodes.Count - start);
                var points = new Vector3[count * 3]; var ints = new int[count + 1]; var values = new float[count * 2];
                ints[0] = wave.Key;
                for (int i = 0; i < count; i++)
                {
                    var node = nodes[start + i];
                    points[i * 3] = node.Point; points[i * 3 + 1] = node.Normal; points[i * 3 + 2] = node.Direction;
                    ints[i + 1] = ((start + i) * 2) + (node.Wall ? 1 : 0);
                    values[i * 2] = node.Delay; values[i * 2 + 1] = node.Width;
                }
                Broadcast(NodesEvent, points, ids: ints, values: values);
            }
        }

        /// <summary>
        /// Host-only. It is skipped during a leap or while an unfired wave waits. It starts the
        /// wave on the floor under the body, aimed horizontally at the target's chest.
        /// </summary>
        internal void PrepareForward()
        {
            if (!Host || !Active || _leapStage > 0 || (_pending != null && !_pending.Fired)) return;
            if (!FaultlinePaths.Floor(_body.position, Root, out var floor, .2f, 6)) return;
            var direction = Vector3.ProjectOnPlane(World.Alive(Target) ? World.Chest(Target) - _body.position : transform.forward, Vector3.up).normalized;
            // A flattened direction of zero length, for example with the target straight overhead,
            // normalises to zero and falls back to the facing direction.
            if (direction.sqrMagnitude < .5f) direction = transform.forward;
            _pending = Begin(floor.point, direction, 0);
            Plan(_pending, direction, false);
            // Planned but unscheduled; NativeStrike sets the fire time.
            _fireDue = -1;
        }

        /// <summary>
        /// Schedules the pending wave no earlier than 0.7 s after its BeginEvent. Example: begun at
        /// t=20.0 and struck at 20.3 gives a fire time of 20.7, while a strike at 21.0 fires at
        /// once.
        /// </summary>
        internal void NativeStrike()
        {
            if (!Host || !Active || _leapStage > 0) return;
            Guard("native hammer strike", () =>
            {
                if (_walker.currentState is not (EnemySlowWalker.State.Attack or EnemySlowWalker.State.StuckAttack)) return;
                if (_pending == null) PrepareForward();
                if (_pending != null && !_pending.Fired) _fireDue = Math.Max(World.Now, NativeWaveBorn(_pending) + .7f);
            });
        }
        /// <summary>
        /// An unknown wave or time returns five seconds ago, so callers treat it as long since
        /// begun.
        /// </summary>
        private double NativeWaveBorn(FaultlineWave wave) => wave != null && _windupAt.TryGetValue(wave.Key, out var t) ? t : World.Now - 5;

        private void Fire(FaultlineWave wave)
        {
            Broadcast(FireEvent, ids: new[] { wave.Key });
            _fireDue = -1;
        }

        /// <summary>
        /// Only called on the host. No event is broadcast; the destroyed entry drops out of _waves
        /// at the next Tick's null check.
        /// </summary>
        private void DropPending()
        {
            if (_pending != null)
            {
                _pending.ReleaseVisuals(false);
                Destroy(_pending.gameObject);
            }
            _pending = null;
            _fireDue = -1;
        }

        /// <summary>
        /// Host-only. It needs the target 3.2 to 15 m from the body, a landing point near the
        /// player for this agent type, a floor under the enemy and a clear arc. On success it sets
        /// a 7 s cooldown and faces the landing point. It begins a mode-1 wave that puts every peer
        /// into stage 1 and schedules takeoff 0.85 s later. LeapRejection records why a try failed.
        /// </summary>
        internal bool TryLeap(PlayerAvatar player)
        {
            LeapRejection = null;
            if (!Host || !Active || _leapStage != 0 || _body.isKinematic || !World.Alive(player))
            {
                LeapRejection = $"host {Host}; active {Active}; phase {Phase}; stage {_leapStage}; kinematic {_body.isKinematic}; alive {World.Alive(player)}";
                return false;
            }
            float distance = Vector3.Distance(_body.position, World.Chest(player));
            if (distance < 3.2f || distance > 15 || !FaultlinePaths.Landing(player.transform.position, _agent.agentTypeID, Root, out var floor) || !FaultlinePaths.Floor(_body.position, Root, out var start, .2f, 6))
            { LeapRejection = $"distance {distance}; landing {FaultlinePaths.Landing(player.transform.position, _agent.agentTypeID, Root, out _)}; start {FaultlinePaths.Floor(_body.position, Root, out _, .2f, 6)}"; return false; }
            // LeapVelocity fills LeapRejection itself when the arc is blocked.
            if (!LeapVelocity(floor, out var velocity)) return false;
            _nextLeap = World.Now + 7; _landing = floor; _velocity = velocity; FaceLeapTarget(true);
            var wave = Begin(floor, transform.forward, 1); _leapKey = wave.Key; _takeoffAt = World.Now + .85;
            Native.SlowWalkerState.Invoke(_walker, new object[] { EnemySlowWalker.State.Attack });
            return true;
        }

        /// <summary>
        /// Turns the enemy to face the landing point horizontally and does nothing within 0.1 m of
        /// it. When syncSpring is set, the rotation spring is also snapped to the target; TryLeap
        /// does this once, and Tick only resets the rotation each frame.
        /// </summary>
        private void FaceLeapTarget(bool syncSpring)
        {
            if (_walker == null || _body == null) return;
            var flat = Vector3.ProjectOnPlane(_landing - _body.position, Vector3.up);
            if (flat.sqrMagnitude < .01f) return;
            var target = Quaternion.LookRotation(flat.normalized, Vector3.up);
            transform.rotation = target;
            SlowWalkerRotationTarget?.SetValue(_walker, target);
            if (syncSpring && SlowWalkerRotationSpring?.GetValue(_walker) is SpringQuaternion spring)
                Native.SnapSpring(spring, target);
        }

        /// <summary>
        /// Solves a ballistic launch that lands in _flight seconds under 9.81 m/s². The pivot is
        /// raised by its height above the bounds' bottom so the bounds land on the floor. Example:
        /// T=0.95 with a level 9.5 m gap gives 10 m/s horizontally and 4.905*0.95 ≈ 4.66 m/s up,
        /// which returns to height zero at t=0.95.
        /// </summary>
        private bool LeapVelocity(Vector3 floor, out Vector3 velocity)
        {
            var bounds = RailgunPhysics.Bounds(_physical);
            float offset = _body.position.y - bounds.min.y;
            var target = floor + Vector3.up * offset;
            velocity = (target - _body.position) / _flight + Vector3.up * (4.905f * _flight);
            // The swept radius is 65% of the larger horizontal half-extent, kept within 0.4 to
            // 0.85 m; the swept height is the bounds' height less 0.1, kept within 0.8 to 3 m.
            float radius = Mathf.Clamp(Mathf.Max(bounds.extents.x, bounds.extents.z) * .65f, .4f, .85f);
            if (FaultlinePaths.Arc(bounds.center, velocity, _flight, radius, Mathf.Clamp(bounds.size.y - .1f, .8f, 3), Root)) return true;
            LeapRejection = $"radius {radius}; bounds {bounds}; " + FaultlinePaths.LastArcBlock;
            return false;
        }

        /// <summary>
        /// Called by the landing sensor. Contacts are ignored for 0.2 s after takeoff and while
        /// rising faster than 1 m/s. The first contact facing up at less than about 57 degrees and
        /// not on the enemy's own hierarchy counts as landing.
        /// </summary>
        internal void ContactGround(Collision collision)
        {
            if (!Host || !Active || _leapStage != 2 || World.Now < _takeoffAt + .2 || _body.linearVelocity.y > 1) return;
            for (int i = 0; i < collision.contactCount; i++)
            {
                if (collision.GetContact(i).normal.y > .55f && !collision.collider.transform.IsChildOf(Root))
                {
                    Guard("slam landing", () =>
                    {
                        var exact = new RaycastHit();
                        if (!FaultlinePaths.Floor(_body.position, Root, out exact, .1f, 6)) return;
                        _contactFloor = exact.point; _groundContact = true;
                    });
                    // Stops after the first qualifying contact even when the floor query found
                    // nothing, leaving the flag unset.
                    return;
                }
            }
        }

        /// <summary>
        /// LandEvent goes first so every peer ends the leap and restores motion. A radial wave is
        /// then planned and fired at the contact point, and the walker is put back to Idle.
        /// </summary>
        private void FinishLanding()
        {
            _groundContact = false;
            Broadcast(LandEvent, new[] { _contactFloor }, ids: new[] { _leapKey });
            var wave = Begin(_contactFloor, transform.forward, 2);
            Plan(wave, transform.forward, true);
            Fire(wave);
            Native.SlowWalkerState.Invoke(_walker, new object[] { EnemySlowWalker.State.Idle });
        }

        /// <summary>
        /// With slam set, the air animation resumes just 0.015 before the recorded impact pose.
        /// Body settings are only restored if a lease was taken, and the host then warps the nav
        /// agent onto the floor under the body.
        /// </summary>
        private void RestoreMotion(bool slam = false)
        {
            if (_animator != null)
            {
                _animator.speed = _oldAnimSpeed;
                if (slam && _airAnimation != 0 && _impactPose >= 0)
                    _animator.Play(_airAnimation, 0, Mathf.Max(0, _impactPose - .015f));
            }
            _airAnimation = 0; _impactPose = -1;
            if (!_lease) return;
            _lease = false;
            if (_body != null) { _body.useGravity = _oldGravity; _body.collisionDetectionMode = _oldCollision; }
            if (Host && _body != null && _agent != null && _agent.enabled && FaultlinePaths.Floor(_body.position, Root, out var floor, .1f, 6))
                _nav.Warp(floor.point, true);
        }

        /// <summary>
        /// StopEvent makes every peer clear all wave and leap state, including waves already
        /// running. A leap forced into Attack is returned to Idle, with a 5 s cooldown.
        /// </summary>
        private void CancelLeap()
        {
            Broadcast(StopEvent);
            if (!Dead && _walker.currentState == EnemySlowWalker.State.Attack)
                Native.SlowWalkerState.Invoke(_walker, new object[] { EnemySlowWalker.State.Idle });
            _nextLeap = World.Now + 5;
        }

        /// <summary>
        /// Host-only relay of a wave hit, sent as key, phase and the player's id.
        /// </summary>
        internal void PlayerWaveHit(int key, int phase, PlayerAvatar player, Vector3 point, Vector3 force, int damage)
        {
            if (!Host) return;
            Broadcast(HitEvent, new[] { point, force }, ids: new[] { key, phase, World.Id(player) }, values: new float[] { damage });
        }

        /// <summary>
        /// Applies only to the player controlled on this peer and only once per key, phase and
        /// player. Phase 1 tumbles for 1.2 s, any other phase for 0.65 s.
        /// </summary>
        internal void ApplyWaveHit(int key, int phase, PlayerAvatar player, Vector3 force, int damage)
        {
            if (!World.Alive(player) || !World.IsLocal(player) || !_localHits.Add((key, phase, World.Id(player)))) return;
            World.Hurt(player, damage, Enemy);
            var tumble = Native.Read<PlayerTumble>(Native.AvatarTumble, player);
            if (tumble != null)
            {
                tumble.TumbleRequest(true, false); tumble.TumbleOverrideTime(phase == 1 ? 1.2f : .65f);
                var body = Native.Read<Rigidbody>(Native.TumbleBody, tumble);
                if (body != null && !body.isKinematic) body.AddForce(force, ForceMode.VelocityChange);
            }
            // The local controller's body is pushed too when the native tumbling flag is false.
            if (PlayerController.instance != null && !Native.Get(Native.PlayerTumbling, player, false))
                PlayerController.instance.rb.AddForce(force, ForceMode.VelocityChange);
        }

        internal void WallSound(Vector3 point)
        {
            // OnEvent plays this sound only on non-host peers.
            if (Host) Broadcast(WallSoundEvent, new[] { point });
        }

        protected override void OnEvent(in MutationEvent e)
        {
            // Events older than 2 s, or more than 0.25 s ahead of this peer's clock, are ignored.
            if (e.Age > 2 || e.Age < -.25f) return;
            switch (e.Kind)
            {
                case StopEvent: ClearWaveState(); break;
                // A key must exceed the last accepted one, so duplicate or out-of-order begins are
                // dropped. The mode is 0 for forward, 1 for a leap marker and 2 for radial, and
                // the direction must be non-trivial.
                case BeginEvent when e.Ids.Length == 2 && e.Points.Length == 2 && e.Values.Length == 1
                                              && e.Ids[0] > _lastKey && e.Ids[1] is >= 0 and <= 2
                                              && e.Points[1].sqrMagnitude > .5f && Active:
                    _lastKey = e.Ids[0]; _key = Math.Max(_key, _lastKey);
                    var wave = Spawn<FaultlineWave>("seismic wave"); wave.Init(this, e.Ids[0], e.Ids[1], e.Points[0], e.Points[1], e.Time); _waves[wave.Key] = wave;
                    _windupAt[wave.Key] = e.Time;
                    // A leap marker starts the wind-up on every peer and saves the animator speed
                    // before triggering the attack animation.
                    if (e.Ids[1] == 1)
                    { _leapStage = 1; _leapKey = e.Ids[0]; _landing = e.Points[0];
                      if (_animator != null) { _oldAnimSpeed = _animator.speed; _animator.SetTrigger("Attack"); } }
                    break;
                // Every node in the batch is checked before any is added; one out-of-range node
                // drops the whole batch. Normals and directions must be near unit length, delays
                // between 0 and 5, and widths between 0.3 and 3.
                case NodesEvent when e.Ids.Length >= 2 && _waves.TryGetValue(e.Ids[0], out var w) && w != null:
                    int added = e.Ids.Length - 1;
                    if (added > 20 || e.Points.Length != added * 3 || e.Values.Length != added * 2) break;
                    for (int i = 0; i < added; i++)
                    {
                        int id = e.Ids[i + 1]; var normal = e.Points[i * 3 + 1]; var direction = e.Points[i * 3 + 2];
                        if (id < 0 || id >= 512 || normal.sqrMagnitude < .8f || normal.sqrMagnitude > 1.2f
                            || direction.sqrMagnitude < .8f || direction.sqrMagnitude > 1.2f
                            || e.Values[i * 2] < 0 || e.Values[i * 2] > 5 || e.Values[i * 2 + 1] < .3f || e.Values[i * 2 + 1] > 3) return;
                    }
                    for (int i = 0; i < added; i++)
                        w.Add(e.Ids[i + 1] / 2, new FaultlineNode(e.Points[i * 3], e.Points[i * 3 + 1], e.Points[i * 3 + 2],
                            e.Values[i * 2], e.Values[i * 2 + 1], (e.Ids[i + 1] & 1) == 1));
                    break;
                case FireEvent when e.Ids.Length == 1 && _waves.TryGetValue(e.Ids[0], out var fired) && fired != null && Active:
                    fired.Fire(e.Time);
                    break;
                case JumpEvent when e.Ids.Length == 1 && e.Ids[0] == _leapKey && _leapStage == 1
                                                  && e.Points.Length == 2 && e.Values.Length == 1
                                                  && e.Values[0] is >= .5f and <= 1.5f && e.Points[1].magnitude <= 25 && Active:
                    _leapStage = 2; _takeoffAt = e.Time; _landDeadline = e.Time + 2.7;
                    if (_animator != null)
                    {
                        // Finds the AttackStart event in the current clip and stores its
                        // normalised time as the impact pose, then restarts the animation 0.12
                        // before it. Example: an event at 0.6 s in a 1.2 s clip gives a pose of
                        // 0.5 and a restart at 0.38.
                        var clip = _animator.GetCurrentAnimatorClipInfo(0).FirstOrDefault().clip;
                        var attack = clip != null ? clip.events.FirstOrDefault(x => x.functionName == "AttackStart") : null;
                        if (clip != null && attack != null && clip.length > 0)
                        {
                            _airAnimation = _animator.GetCurrentAnimatorStateInfo(0).fullPathHash;
                            _impactPose = attack.time / clip.length;
                            _animator.Play(_airAnimation, 0, Mathf.Max(0, _impactPose - .12f));
                        }
                    }
                    NativeSounds.Play(NativeSounds.Variant("rupture.jump", () => _walker.animator.sfxJump, .9f, 1), _body.position);
                    // The host takes the motion lease, saving gravity and collision mode.
                    // Continuous dynamic detection keeps the fast body from passing through thin
                    // floors, and the broadcast velocity is set directly.
                    if (Host)
                    {
                        _lease = true; _oldGravity = _body.useGravity; _oldCollision = _body.collisionDetectionMode;
                        _body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                        _body.useGravity = false; _body.linearVelocity = e.Points[1];
                        _rig.DeactivateCustomGravity(.2f); Native.RigWarpDisable.SetValue(_rig, .3f);
                    }
                    break;
                // Ends the leap on every peer and keeps impact audio owned for 0.45 s. The slam
                // pose is restored, and the wind-up marker wave is destroyed and removed.
                case LandEvent when e.Ids.Length == 1 && e.Ids[0] == _leapKey && e.Points.Length == 1:
                    _leapStage = 0; _landAudioUntil = World.Now + .45; RestoreMotion(true);
                    if (_waves.TryGetValue(_leapKey, out var landed) && landed != null) { landed.ReleaseVisuals(false); Destroy(landed.gameObject); }
                    _waves.Remove(_leapKey);
                    NativeSounds.Play(NativeSounds.Variant("rupture.land", () => _walker.animator.sfxLand, .8f, 1), e.Points[0]);
                    break;
                // Damage must be within 0 to 100, force at most 14, and the phase 0 or 1.
                case HitEvent when e.Ids.Length == 3 && e.Points.Length == 2 && e.Values.Length == 1
                                              && e.Values[0] is >= 0 and <= 100 && e.Points[1].magnitude <= 14
                                              && e.Ids[1] is >= 0 and <= 1 && e.Age < 2:
                    var hit = World.Player(e.Ids[2]); if (hit != null) ApplyWaveHit(e.Ids[0], e.Ids[1], hit, e.Points[1], (int)e.Values[0]);
                    break;
                case WallSoundEvent when e.Points.Length == 1 && !Host:
                    NativeSounds.Play(NativeSounds.Variant("rupture.wall.fracture", () => _walker.animator.sfxFootstepBig, .72f, .65f), e.Points[0]);
                    break;
                // Rebound shocks older than 1.2 s are skipped.
                case ReboundEvent when e.Points.Length == 1 && e.Age < 1.2f:
                    ApplyReboundShock(e.Points[0]);
                    break;
            }
        }

        /// <summary>
        /// The repeat count resets once 14 s have passed since the last rebound. Each request is
        /// shortened by FaultlineRules.ClampStun according to how many stuns came before it.
        /// </summary>
        internal float FilterStunDuration(float requestedSeconds)
        {
            if (World.Now > _lastStunEndAt + 14) _recentStunCount = 0;
            float duration = FaultlineRules.ClampStun(requestedSeconds, _recentStunCount);
            _recentStunCount++;
            return duration;
        }
        internal void NotifyPoiseBlockedStun()
        {
            StunsBlockedByPoise++;
            NativeSounds.Play(NativeSounds.Variant("rupture.wall.fracture", () => _walker.animator.sfxFootstepBig, 1.15f, .72f), _body.position);
        }
        /// <summary>
        /// Host-only rebound when FaultlineRules accepts the stun transition. It grants 7 s of
        /// poise with stuns disabled and 25% damage resistance, shakes off grabbers and broadcasts
        /// a shock. A radial wave follows if there is floor close below.
        /// </summary>
        protected override void OnPhase(Phase from, Phase to)
        {
            if (!Host || Faulted || !FaultlineRules.ShouldTriggerRebound(from == Phase.Stunned, to == Phase.Stunned, Dead)) return;
            Guard("seismic poise rebound", () =>
            {
                _poiseUntil = World.Now + 7; _lastStunEndAt = World.Now;
                GetComponent<EnemyStateStunned>()?.OverrideDisable(7);
                Health?.OverrideDamageResistance(0.25f, 7);
                Native.TriggerGrabReleaseShake(_rig);
                ReboundWavesFired++;
                Vector3 center = _body != null ? _body.position : transform.position;
                Broadcast(ReboundEvent, new[] { center });
                if (FaultlinePaths.Floor(center, Root, out var floor, .35f, 2.2f))
                { var wave = Begin(floor.point, transform.forward, 2); Plan(wave, transform.forward, true); Fire(wave); }
            });
        }
        /// <summary>
        /// Each peer handles its own local players. Those within 3.8 m of the centre with a clear
        /// line take 20 damage and are tumbled outward at 7.2 and upward at 3, scaled by mass.
        /// </summary>
        private void ApplyReboundShock(Vector3 center)
        {
            NativeSounds.Play(NativeSounds.Variant("rupture.impact", () => _walker.animator.slowWalkerAttack.soundImpact, .95f, 1), center);
            foreach (var player in World.Players)
            {
                if (!World.Alive(player) || !World.IsLocal(player)) continue;
                var v = World.Chest(player) - center;
                if (v.magnitude > 3.8f || World.Blocked(center + Vector3.up * .5f, World.Chest(player), Root)) continue;
                World.Hurt(player, 20, Enemy);
                var tumble = Native.Read<PlayerTumble>(Native.AvatarTumble, player);
                var body = tumble != null ? Native.Read<Rigidbody>(Native.TumbleBody, tumble) : null;
                // A player almost straight above the centre is pushed along the enemy's facing
                // instead.
                var dir = StatuesAmbush.Flat(v).normalized; if (dir.sqrMagnitude < .05f) dir = transform.forward;
                if (tumble != null && body != null)
                {
                    tumble.TumbleRequest(true, false); tumble.TumbleOverrideTime(1.1f);
                    tumble.TumbleForce((dir * 7.2f + Vector3.up * 3f) * body.mass);
                }
            }
        }

        /// <summary>
        /// Restores motion and resets leap, pending-wave and contact state, then releases every
        /// wave's visuals and empties both maps.
        /// </summary>
        private void ClearWaveState()
        {
            RestoreMotion(); _groundContact = false; _leapStage = 0; _pending = null; _fireDue = -1;
            foreach (var wave in _waves.Values) if (wave != null) wave.ReleaseVisuals(false);
            ClearEffects(); _waves.Clear(); _windupAt.Clear();
        }
        /// <summary>
        /// Interruption also delays the next leap by 5 s.
        /// </summary>
        protected override void Interrupted() { ClearWaveState(); _nextLeap = World.Now + 5; }
    }
}
