/*
 * Replaces an enemy's native combat with a chain throw, a full-turn laser sweep, close kicks, zips
 * toward walls and snare planting. On the host, Tick chooses an action while in Patrol, and
 * AdvanceAttack runs the timed ActionMode steps, each ending at _until. Each step is announced
 * through Broadcast, and OnEvent turns the events into tell lines, chain casts and beam state.
 * FixedUpdate then moves the casts and reels caught players and props; on the host it also
 * resolves contacts, drives zips and traces the sweep. The beam start and time, and every entry in
 * _casts, are written only in OnEvent, which the host's Sweep and StepCombat then read.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Lorrato.MutantEnemies.Core;
using UnityEngine;
using UnityEngine.AI;

namespace Lorrato.MutantEnemies.Mutations
{
    [DefaultExecutionOrder(1200)]
    public sealed partial class Ringmaster : Mutation
    {
        internal const int Id = 24;
        internal const string Title = "Ringmaster";
        /// <summary>
        /// Length of one sweep: the beam makes one full 360° turn in this many seconds.
        /// </summary>
        internal const float BeamSeconds = 1.14f;
        /// <summary>
        /// Length of the beam and of the tell line, and the farthest target distance at which Tick
        /// will start a sweep.
        /// </summary>
        internal const float BeamRange = 15.5f;
        /// <summary>
        /// Used here as the initial capacity of _wallSpots, which is cleared at the start of each
        /// sweep.
        /// </summary>
        internal const int WallSocketLimit = 5;
        private const float ChainTellSeconds = 0.5f;
        private const float BeamTellSeconds = 0.94f;
        private const float ReelSeconds = 1.48f;
        private const float ZipSeconds = 0.85f;
        /// <summary>
        /// Event kind codes sent by Broadcast and dispatched in OnEvent; a ClearEvent makes every
        /// receiver drop its combat state.
        /// </summary>
        private const int ClearEvent = 0;
        private const int TellEvent = 1;
        private const int ThrowEvent = 2;
        private const int LatchEvent = 3;
        private const int BeamEvent = 4;
        private const int BeamPullEvent = 5;
        private const int ExtendEvent = 6;
        private const int DeathEvent = 7;

        /// <summary>
        /// Reflection handle for EnemyJump's "jumping" flag, read by IsJumping with a default of
        /// false.
        /// </summary>
        private static readonly FieldInfo Jumping = AccessTools.Field(typeof(EnemyJump), "jumping");
        /// <summary>
        /// Yaw offsets from the current heading that TryPlant tries in order, taking the first spot
        /// that passes every check; straight ahead (0°) is tried last.
        /// </summary>
        private static readonly float[] PlantAngles = { -115f, 115f, -62f, 62f, 177f, 0f };
        /// <summary>
        /// Yaw offsets around the first path leg that FindCornerHook tries when looking for a wall
        /// to zip from.
        /// </summary>
        private static readonly float[] CornerAngles =
        {
            0f, -20f, 20f, -40f, 40f, -61f, 61f
        };

        internal Enemy NativeEnemy => Enemy;
        internal bool ReplacesCombat => !Faulted && isActiveAndEnabled;
        /// <summary>
        /// True only while an attack mode is running, not while patrolling.
        /// </summary>
        internal bool DrivesRotation => ReplacesCombat && _mode != ActionMode.Patrol;

        /// <summary>
        /// Maps progress, clamped to 0..1, to a yaw of 0..360° about the up axis from start; for
        /// example 0.25 turns start by 90°, and anything past 1 stays at one full turn.
        /// </summary>
        internal static Vector3 SweepDirection(Vector3 start, float progress)
        {
            return Quaternion.AngleAxis(360f * Mathf.Clamp01(progress), Vector3.up) * start;
        }
        internal Transform OwnerRoot => Root;
        internal ClownDeath DeathDisplay { get; private set; }
        public override string MutationName => Title;
        protected override Color? AuraColor => new Color(0.95f, 0.28f, 0.22f);
        /// <summary>
        /// Cached once per rendered frame and once per fixed step, because fixedTime tells separate
        /// physics steps in the same frame apart. It falls back to the body center when the line
        /// from the center to the laser start is blocked.
        /// </summary>
        internal Vector3 Muzzle
        {
            get
            {
                int frame = Time.frameCount;
                float step = Time.inFixedTimeStep ? Time.fixedTime : -1f;
                if (frame == _muzzleFrame && step == _muzzleStep) return _muzzle;

                _muzzleFrame = frame;
                _muzzleStep = step;
                Transform source = _clown.laserStartTransform;
                Vector3 from = Enemy != null ? Enemy.CenterTransform.position : transform.position;
                return _muzzle = !World.Blocked(from, source.position, Root) ? source.position : from;
            }
        }
        private Vector3 Feet => ClownPhysics.Foot(_body, transform);

        private EnemyBeamer _clown;
        private EnemyRigidbody _body;
        private Rigidbody _rigidbody;
        private EnemyJump _jump;
        private EnemyNavMeshAgent _navigation;
        private NavMeshAgent _agent;
        private NavMeshPath _path;
        /// <summary>
        /// Chain casts alive on this peer; only ThrowEvent adds them, OnEvent caps them at 16, and
        /// StepCombat disposes them once they expire.
        /// </summary>
        private readonly List<ClownCast> _casts = new List<ClownCast>(6);
        private readonly List<Vector3> _wallSpots = new List<Vector3>(WallSocketLimit);
        /// <summary>
        /// Maps each player or prop held by the beam to the time until which it keeps being reeled
        /// toward the muzzle.
        /// </summary>
        private readonly Dictionary<PlayerAvatar, double> _beamPlayers = new Dictionary<PlayerAvatar, double>();
        private readonly Dictionary<PhysGrabObject, double> _beamProps = new Dictionary<PhysGrabObject, double>();
        /// <summary>
        /// Make sure each player and prop is reported only once per sweep; cleared when the sweep
        /// begins.
        /// </summary>
        private readonly HashSet<int> _seenPlayers = new HashSet<int>();
        private readonly HashSet<int> _seenProps = new HashSet<int>();
        /// <summary>
        /// IDs already reeled during the current fixed step, so a target held by several casts and
        /// the beam is pulled only once.
        /// </summary>
        private readonly HashSet<int> _driven = new HashSet<int>();
        /// <summary>
        /// Native laser hurt colliders together with their original enabled flags, so
        /// RestoreNativeLaser can put them back.
        /// </summary>
        private (HurtCollider collider, bool enabled)[] _nativeLaser =
            Array.Empty<(HurtCollider, bool)>();
        /// <summary>
        /// The host's attack state machine: Tick picks an action only in Patrol, and AdvanceAttack
        /// moves through the other modes.
        /// </summary>
        private enum ActionMode
        {
            Patrol,
            ChainTell,
            Flight,
            Reel,
            Zip,
            BeamTell,
            Beam,
            Recovery,
            Kick
        }

        private ActionMode _mode;
        private PlayerAvatar _focus;
        private PlayerAvatar _caught;
        private Vector3 _lastSeen;
        private Vector3 _aim;
        private Vector3 _zipTo;
        private Vector3 _muzzle;
        private Vector3 _beamStart;
        private Vector3 _tellAim;
        private Vector3 _castAimPoint;
        private int _muzzleFrame = -1;
        private float _muzzleStep = -1f;
        private float _beamAngle;
        private float _tellLife;
        private int _castId;
        private int _mainCastId;
        /// <summary>
        /// Deadline of the current mode; every mode except Patrol checks it.
        /// </summary>
        private double _until;
        private double _nextChain;
        private double _nextBeam;
        private double _nextPlant;
        private double _nextSeek;
        /// <summary>
        /// The focus is dropped once this time passes; Notice pushes it 7 s ahead and TrapAlert 9 s
        /// ahead.
        /// </summary>
        private double _keepTarget;
        /// <summary>
        /// Until this time, last-seen keeps following the focus without line of sight, and Notice
        /// won't switch to another player.
        /// </summary>
        private double _revealedUntil;
        private double _nextSocket;
        private double _tellTime;
        /// <summary>
        /// Start of the current sweep; -100 means no sweep, and Interrupted treats any positive
        /// value as an active beam.
        /// </summary>
        private double _beamTime = -100;
        private bool _deathSent;
        /// <summary>
        /// Set after a chain throw and cleared when a sweep starts, so the next sweep may fire at a
        /// lone visible player instead of needing a second one in range.
        /// </summary>
        private bool _preferBeam;
        private LineRenderer _tellLine;

        /// <summary>
        /// Gets the native clown components and throws if any is missing, so the mutation never
        /// runs half-wired. It then turns off the native laser's hurt colliders and keeps their old
        /// state for RestoreNativeLaser.
        /// </summary>
        protected override void Setup()
        {
            _clown = GetComponent<EnemyBeamer>();
            _body = Native.Read<EnemyRigidbody>(Native.EnemyBody, Enemy);
            _navigation = Native.Read<EnemyNavMeshAgent>(Native.EnemyNavigation, Enemy);
            _agent = Native.Read<NavMeshAgent>(Native.NavigationAgent, _navigation);
            _rigidbody = Native.Read<Rigidbody>(Native.RigBody, _body);
            _jump = GetComponent<EnemyJump>();
            if (_clown?.laser == null || _body == null || _rigidbody == null ||
                _navigation == null || _agent == null || Health == null)
                throw new InvalidOperationException("Ringmaster requires the native Clown body, laser and navigation.");

            _path = new NavMeshPath();
            var nativeColliders = _clown.laser.GetComponentsInChildren<HurtCollider>(true);
            _nativeLaser = new (HurtCollider collider, bool enabled)[nativeColliders.Length];
            for (int i = 0; i < nativeColliders.Length; i++)
            {
                _nativeLaser[i] = (nativeColliders[i], nativeColliders[i].enabled);
                nativeColliders[i].enabled = false;
            }

            // Removed again in OnDestroy.
            Health.onDeathStart.AddListener(BeginDeath);
            PonyDeathProjection.Prewarm(gameObject.scene, transform.position);
            ResetLife();
        }

        /// <summary>
        /// Clears combat and targets and sets the first cooldowns: chain after 1 s, sweep after 2.2
        /// s and the first snare after 7–12 s.
        /// </summary>
        internal void ResetLife()
        {
            StopCombat();
            DeathDisplay = null;
            _deathSent = false;
            _focus = null;
            _caught = null;
            _keepTarget = _revealedUntil = 0;
            _nextChain = World.Now + 1;
            _nextBeam = World.Now + 2.2f;
            _nextPlant = World.Now +
                UnityEngine.Random.Range(7f, 12f);
        }
        internal void NoticeFrom(EnemyVision vision) => Guard("vision", () => ClownNative.See(this, vision));

        /// <summary>
        /// Host-only. A living focus that is still inside its reveal window is not replaced by a
        /// different player; otherwise the player becomes the focus for 7 s.
        /// </summary>
        internal void Notice(PlayerAvatar player)
        {
            if (!Host || !World.Alive(player) || Dead) return;
            if (!ReferenceEquals(_focus, player) && World.Alive(_focus) &&
                World.Now < _revealedUntil) return;
            _focus = player;
            _lastSeen = player.transform.position;
            _keepTarget = World.Now + 7;
            ClownNative.Focus(_clown, player);
        }

        /// <summary>
        /// Unlike Notice, this always takes the focus and reveals the player's position for 5 s,
        /// which lets Tick aim a sweep at them while they are out of sight.
        /// </summary>
        internal void TrapAlert(PlayerAvatar player, Vector3 position)
        {
            if (!ReplacesCombat || Dead || !Host || !World.Alive(player)) return;
            _focus = player;
            _lastSeen = position;
            _revealedUntil = World.Now + 5;
            _keepTarget = World.Now + 9;
            ClownNative.Focus(_clown, player);
        }

        /// <summary>
        /// Drawing runs on every peer, and the decisions that follow run only on the host. While
        /// patrolling, the order of preference is a kick, then a sweep, then a chain, then a
        /// throttled corner hook or seek toward the last seen spot.
        /// </summary>
        protected override void Tick()
        {
            double now = World.Now;
            RenderAttacks(now);
            if (!Host) return;
            if (_mode != ActionMode.Patrol)
            {
                AdvanceAttack(now);
                return;
            }
            // Leaves the native melee and jumping alone so this code doesn't fight them.
            EnemyBeamer.State state = _clown.currentState;
            if (state == EnemyBeamer.State.MeleeStart ||
                state == EnemyBeamer.State.Melee ||
                IsJumping())
                return;
            // Runs before the focus check, so snares are also planted while no one is targeted.
            if (now >= _nextPlant) TryPlant(now);
            // When the focus is lost, any native attack state is reset to Idle so the clown
            // doesn't keep attacking nothing.
            if (!World.Alive(_focus) || now >= _keepTarget)
            {
                _focus = null;
                state = _clown.currentState;
                if (state == EnemyBeamer.State.AttackStart || state == EnemyBeamer.State.Attack ||
                    state == EnemyBeamer.State.AttackEnd)
                    ClownNative.At(_clown, EnemyBeamer.State.Idle);
                return;
            }

            PlayerAvatar player = _focus;
            Vector3 target = ClownPhysics.PlayerPoint(player);
            Vector3 ray = target - Muzzle;
            float distance = ray.magnitude;
            // Sight requires less than 18 m and a clear line from the muzzle.
            bool seen = distance < 18f && !World.Blocked(Muzzle, target, Root);
            if (seen || now < _revealedUntil) _lastSeen = player.transform.position;
            // A kick needs the player within 2.45 m and within 1.3 m of height of the feet.
            if (seen && distance < 2.45f && Mathf.Abs(Feet.y - player.transform.position.y) < 1.3f)
            {
                ClownNative.Kick(_clown, player);
                _mode = ActionMode.Kick;
                _until = now + 1.15;
                return;
            }

            // With the sweep ready, checks for a second living player within 15.5 m in clear view,
            // because a sweep can hit more than one.
            bool spread = false;
            if (seen && now >= _nextBeam && distance <= BeamRange)
                foreach (PlayerAvatar other in World.Players)
                    if (!ReferenceEquals(other, player) && World.Alive(other) &&
                        (ClownPhysics.PlayerPoint(other) - Muzzle).sqrMagnitude <= 15.5f * 15.5f &&
                        !World.Blocked(Muzzle, ClownPhysics.PlayerPoint(other), Root))
                    {
                        spread = true;
                        break;
                    }

            // A sweep also fires without sight when the player is still revealed or the clown
            // stands within 8 m of the last seen spot.
            if (now >= _nextBeam && distance <= BeamRange &&
                ((seen && (_preferBeam || spread)) ||
                 (!seen && (now < _revealedUntil ||
                            (Feet - _lastSeen).sqrMagnitude < 8f * 8f))))
            {
                // Out of sight, it aims 0.65 m above the last seen position.
                BeginTell(Aim(seen
                    ? ray
                    : _lastSeen + Vector3.up * 0.65f - Muzzle), true);
                return;
            }

            if (now >= _nextChain && seen && distance < 14.5f)
            {
                BeginTell(Aim(ray));
                return;
            }

            // Corner hooks and seek orders run at most every 0.38 s.
            if (now < _nextSeek) return;
            _nextSeek = now + 0.38;
            if (!seen && now >= _nextChain &&
                FindCornerHook(_lastSeen, out Vector3 corner))
            {
                BeginTell(corner);
                return;
            }
            ClownNative.SeekPoint(_clown, _lastSeen);
        }

        private bool IsJumping()
        {
            return _jump != null && Native.Get(Jumping, _jump, false);
        }

        /// <summary>
        /// A ray shorter than 0.1 m (0.01 squared) has no usable direction, so the current facing
        /// is used instead.
        /// </summary>
        private Vector3 Aim(Vector3 ray)
        {
            if (ray.sqrMagnitude < .01f) ray = transform.forward;
            return ray.normalized;
        }

        /// <summary>
        /// Snaps the feet (1.2 m) and the target (2 m) to the navmesh and needs a complete path
        /// with at least three corners, meaning at least one turn. Its first turning corner must be
        /// at least 2 m away horizontally.
        /// </summary>
        private bool FindCornerHook(Vector3 toward, out Vector3 heading)
        {
            heading = default;
            Vector3 source = Feet;
            var filter = new NavMeshQueryFilter {
                agentTypeID = _agent.agentTypeID,
                areaMask = _agent.areaMask
            };
            if (!NavMesh.SamplePosition(source, out NavMeshHit from, 1.2f, filter) ||
                !NavMesh.SamplePosition(toward, out NavMeshHit to, 2f, filter) ||
                !NavMesh.CalculatePath(from.position, to.position, filter, _path) ||
                _path.status != NavMeshPathStatus.PathComplete) return false;

            Vector3[] corners = _path.corners;
            if (corners.Length < 3) return false;
            Vector3 corner = corners[1];
            Vector3 leg = corner - source;
            leg.y = 0;
            if (leg.sqrMagnitude < 4f) return false;

            // A candidate must land nearer the corner than the clown now stands, less 2.5 in
            // squared meters; with the corner 5 m away the limit is 22.5, so a zip landing 3 m
            // away (9) qualifies.
            float best = (source - corner).sqrMagnitude - 2.5f;
            foreach (float angle in CornerAngles)
            {
                // Each trace runs 10 m from the muzzle, and counts only if it hits a wall that
                // yields a zip point.
                Vector3 direction = Quaternion.Euler(0, angle, 0) * leg.normalized;
                if (!ClownPhysics.Trace(Muzzle, Muzzle + direction * 10f, .12f,
                        Root, true, out ClownContact wall) ||
                    !ClownPhysics.ZipPoint(_agent, source, wall, Root, out Vector3 destination))
                    continue;

                float score = (destination - corner).sqrMagnitude;
                if (score < best)
                {
                    best = score;
                    heading = direction;
                }
            }
            // heading is either a unit vector or still zero, so this tells whether any angle
            // worked.
            return heading.sqrMagnitude > .5f;
        }

        /// <summary>
        /// The next try is always booked 2.7 s ahead, even when this one returns early or finds no
        /// spot.
        /// </summary>
        private void TryPlant(double now)
        {
            _nextPlant = now + 2.7f;
            EnemyBeamer.State state = _clown.currentState;
            // Plants only while idle, roaming, investigating or seeking.
            if (state != EnemyBeamer.State.Idle && state != EnemyBeamer.State.Roam &&
                state != EnemyBeamer.State.Investigate && state != EnemyBeamer.State.Seek)
                return;

            Vector3 source = Feet;
            var filter = new NavMeshQueryFilter {
                agentTypeID = _agent.agentTypeID,
                areaMask = _agent.areaMask
            };
            // Uses the horizontal agent velocity as the heading when moving, otherwise the facing.
            Vector3 velocity = _agent.velocity;
            velocity.y = 0;
            Vector3 heading = velocity.sqrMagnitude > .1f ? velocity.normalized : transform.forward;
            foreach (float angle in PlantAngles)
            {
                // Each candidate lies 1.65 m from the feet; it is rejected when it is off the
                // navmesh within 0.6 m, has no floor, is refused by ClownSnare, has no clear line
                // at 0.38 m height, or is overlapped by props.
                Vector3 wanted = source + Quaternion.Euler(0, angle, 0) * heading * 1.65f;
                if (!NavMesh.SamplePosition(wanted, out NavMeshHit hit, .6f, filter) ||
                    !DeathlightRoute.Floor(hit.position, Root, out Vector3 floor) ||
                    !ClownSnare.CanPlant(this, floor) ||
                    World.Blocked(source + Vector3.up * .38f,
                                  floor + Vector3.up * .38f, Root) ||
                    Physics.CheckSphere(floor + Vector3.up * .42f, .29f,
                        Layers.DefaultProps, QueryTriggerInteraction.Ignore))
                    continue;

                bool guarded = false;
                foreach (PlayerAvatar player in World.Players)
                    if (World.Alive(player) &&
                        (player.transform.position - floor).sqrMagnitude < 8.410001f)
                    {
                        guarded = true;
                        break;
                    }
                if (!guarded &&
                    ClownSnare.Plant(this, floor, Quaternion.LookRotation(heading)) != null)
                {
                    // After a successful plant, the next one waits 12–19 s.
                    _nextPlant = now + UnityEngine.Random.Range(12f, 19f);
                    return;
                }
            }
        }
        /// <summary>
        /// Reads whether anything was active before StopCombat resets the mode, the casts and the
        /// beam time. Only then does it tell peers to clear, and it hands the laser back to the
        /// native code when faulted.
        /// </summary>
        protected override void Interrupted()
        {
            bool active = _mode != ActionMode.Patrol || _casts.Count != 0 || _beamTime > 0;
            StopCombat();
            if (Host && active && !Faulted) Broadcast(ClearEvent);
            if (Faulted) RestoreNativeLaser();
        }

        /// <summary>
        /// The death show is sent only once, from the host, with the center, the facing and the
        /// native freeze time clamped to 0–2 s.
        /// </summary>
        private void BeginDeath()
        {
            if (!Host || Faulted || _deathSent || Health == null) return;
            Guard("death show", () =>
            {
                _deathSent = true;
                Vector3 origin = Enemy != null ? Enemy.CenterTransform.position : transform.position;
                float freeze = Mathf.Clamp(Health.deathFreezeTime, 0f, 2f);
                Broadcast(DeathEvent, new[] { origin, Aim(transform.forward) },
                    null, new[] { freeze });
            });
        }

        private void RestoreNativeLaser()
        {
            foreach ((HurtCollider collider, bool enabled) in _nativeLaser)
                if (collider != null) collider.enabled = enabled;
        }

        private void OnDestroy()
        {
            if (Health != null) Health.onDeathStart.RemoveListener(BeginDeath);
            RestoreNativeLaser();
            StopCombat();
        }

        // ── owner action ──
        internal int WallSocketsCreated => _wallSpots.Count;
        /// <summary>
        /// For chains, the aim point is cut short at the first contact within 14.5 m, so the throw
        /// can later be aimed at that point from wherever the muzzle is by then. Sweeps keep the
        /// full 14.5 m point.
        /// </summary>
        private void BeginTell(Vector3 direction, bool beam = false)
        {
            _aim = direction;
            Vector3 muzzle = Muzzle;
            _castAimPoint = muzzle + direction * 14.5f;
            if (!beam && ClownPhysics.Trace(muzzle, _castAimPoint, .15f, Root,
                    false, out ClownContact aim)) _castAimPoint = aim.Point;
            _mode = beam ? ActionMode.BeamTell : ActionMode.ChainTell;
            _until = World.Now + (beam ? BeamTellSeconds : ChainTellSeconds);
            // Clears the navigation path so the clown stops moving for the tell.
            _navigation.ResetPath();
            ClownNative.At(_clown, EnemyBeamer.State.AttackStart);
            Broadcast(TellEvent, new[] { direction }, new[] { beam ? 1 : 0 });
        }

        /// <summary>
        /// Runs once per host Tick while not patrolling, moving each mode to the next when _until
        /// passes.
        /// </summary>
        private void AdvanceAttack(double now)
        {
            switch (_mode)
            {
                case ActionMode.ChainTell:
                    Hold(_aim);
                    if (now < _until) return;
                    // The chain cooldown, 4.6 s, counts from the throw rather than from the tell.
                    _mode = ActionMode.Flight;
                    _nextChain = now + 4.6f;
                    _preferBeam = true;
                    // Flight lasts about 0.74 s; if the primary cast hits nothing by then, Flight
                    // moves to Recovery.
                    _until = now + 0.6041666865348816 + 0.14;
                    _mainCastId = ++_castId;
                    Vector3 muzzle = Muzzle;
                    // The throw is aimed from the current muzzle to the stored aim point, falling
                    // back to _aim when the two are under about 0.22 m apart.
                    Vector3 delta = _castAimPoint - muzzle;
                    Broadcast(ThrowEvent, new[] {
                        muzzle,
                        delta.sqrMagnitude > .05f ? delta.normalized : _aim,
                        Vector3.zero
                    }, new[] { _mainCastId, 1 });
                    break;

                case ActionMode.Flight:
                    Hold(_aim);
                    if (now >= _until) Recover(now, .34f);
                    break;

                case ActionMode.Reel:
                    // Faces the caught player, or the throw direction when a prop was caught,
                    // since _caught is then null.
                    Hold(_caught != null
                        ? ClownPhysics.PlayerPoint(_caught) - Muzzle : _aim);
                    // Once the caught player is reeled within 2.35 m in clear view, the chain is
                    // held longer and the clown kicks.
                    if (World.Alive(_caught) &&
                        (ClownPhysics.PlayerPoint(_caught) - Muzzle).sqrMagnitude <=
                        2.35f * 2.35f &&
                        !World.Blocked(Muzzle, ClownPhysics.PlayerPoint(_caught), Root))
                    {
                        Broadcast(ExtendEvent, null, new[] { _mainCastId });
                        ClownNative.Kick(_clown, _caught);
                        _mode = ActionMode.Kick;
                        _until = now + 1.16;
                    }
                    else if (now >= _until) Recover(now, .27f);
                    break;

                case ActionMode.Zip:
                    Hold(_zipTo - Feet);
                    // A zip ends on arrival within 0.95 m or when its time runs out.
                    if (now >= _until || (Feet - _zipTo).sqrMagnitude < .95f * .95f)
                        FinishZip(now);
                    break;

                case ActionMode.BeamTell:
                    Hold(_aim);
                    if (now < _until) return;
                    _mode = ActionMode.Beam;
                    _until = now + BeamSeconds;
                    // The sweep cooldown, 8.3 s, counts from the start of the sweep.
                    _nextBeam = now + 8.3;
                    _preferBeam = false;
                    // Starts just before zero, so the first traced step lands at -0.25° rather
                    // than 2.75°.
                    _beamAngle = -3f;
                    _nextSocket = now + 0.075;
                    _wallSpots.Clear();
                    _seenPlayers.Clear();
                    _seenProps.Clear();
                    // Takes the tilt from the focus when alive; otherwise it aims at 1.15 m above
                    // the feet over 5.5 m of horizontal distance.
                    Vector3 beamTarget = World.Alive(_focus)
                        ? Aim(ClownPhysics.PlayerPoint(_focus) - Muzzle)
                        : new Vector3(_aim.x, (Feet.y + 1.15f - Muzzle.y) / 5.5f, _aim.z).normalized;
                    // The turn starts 75° to one side of the aim. Its tilt is kept between -0.2
                    // and 0.1, so the sweep stays nearly level.
                    Vector3 start = Quaternion.AngleAxis(-75f, Vector3.up) * _aim;
                    start.y = Mathf.Clamp(beamTarget.y, -0.2f, 0.1f);
                    Broadcast(BeamEvent, new[] { start.normalized });
                    ClownNative.At(_clown, EnemyBeamer.State.Attack);
                    break;

                case ActionMode.Beam:
                    Hold(BeamDirection(now));
                    if (now >= _until) Recover(now, .7f);
                    break;

                case ActionMode.Recovery:
                    // After the wait, it goes back to patrol and resumes seeking while the focus
                    // is kept, otherwise it idles.
                    if (now < _until) { Hold(_aim); break; }
                    _mode = ActionMode.Patrol;
                    if (World.Alive(_focus) && now < _keepTarget)
                        ClownNative.SeekPoint(_clown, _lastSeen);
                    else ClownNative.At(_clown, EnemyBeamer.State.Idle);
                    break;

                case ActionMode.Kick:
                    if (now >= _until) { _mode = ActionMode.Patrol; _caught = null; }
                    break;
            }
        }

        /// <summary>
        /// Stops navigation and takes over body rotation for 0.12 s; it is called on every Tick of
        /// an attack mode, so the override keeps getting renewed.
        /// </summary>
        private void Hold(Vector3 direction)
        {
            _navigation.Stop(.12f);
            _body.OverrideFollowRotation(.12f, 32f);
            ClownNative.Face(_clown, direction);
        }

        /// <summary>
        /// Keeps 12% of the horizontal speed and all of the vertical, then warps the agent to the
        /// feet so navigation resumes where physics left the body.
        /// </summary>
        private void FinishZip(double now)
        {
            if (_rigidbody != null && !_rigidbody.isKinematic)
            {
                Vector3 v = _rigidbody.linearVelocity;
                _rigidbody.linearVelocity = new Vector3(v.x * .12f, v.y, v.z * .12f);
                _navigation.Warp(Feet, true);
            }
            Recover(now, .38f);
        }

        private void Recover(double now, float delay)
        {
            _mode = ActionMode.Recovery;
            _until = now + delay;
            _caught = null;
            ClownNative.At(_clown, EnemyBeamer.State.AttackEnd);
        }

        // ── server resolution ──
        private void FixedUpdate()
        {
            if (!Active || Enemy == null || Enemy.IsStunned()) return;
            Guard("chains and sweep", StepCombat);
        }

        private void StepCombat()
        {
            double now = World.Now;
            if (Host)
            {
                if (_mode == ActionMode.Beam) Sweep(now);
                // A zip is driven only with a non-kinematic body, and stops early when the line to
                // the target at 0.7 m height is blocked.
                if (_mode == ActionMode.Zip && _rigidbody != null && !_rigidbody.isKinematic)
                {
                    if (World.Blocked(Feet + Vector3.up * .7f,
                            _zipTo + Vector3.up * .7f, Root))
                        FinishZip(now);
                    else
                    {
                        _body.DisableFollowPosition(.12f, 10f);
                        ClownPhysics.Drive(_rigidbody, _zipTo, 21f, 150f, .24f);
                    }
                }
            }

            _driven.Clear();
            // Walks backwards so RemoveAt doesn't skip the next cast.
            for (int i = _casts.Count - 1; i >= 0; i--)
            {
                ClownCast cast = _casts[i];
                if (now > cast.Expires) { cast.Dispose(); _casts.RemoveAt(i); continue; }
                // Only the host resolves contacts; other peers learn of them through LatchEvent.
                if (Host && cast.Step(now, Root, out ClownContact contact))
                    HandleContact(cast, contact, now);
                // Primary casts reel toward the current muzzle; other casts reel toward their own
                // origin.
                Vector3 center = cast.Primary ? Muzzle : cast.Origin;
                PlayerAvatar player = cast.Player;
                // Players are reeled on every peer, props only on the host.
                if (player != null && _driven.Add(World.Id(player)))
                    ClownPhysics.ReelPlayer(player, center, Root, cast.Primary);
                if (Host)
                {
                    PhysGrabObject physical = cast.TargetObject;
                    if (physical != null && _driven.Add(RailgunPhysics.Id(physical)))
                        ClownPhysics.ReelObject(physical, center, Root);
                }
            }

            // Beam holds are applied after the casts, so a target already reeled by a chain this
            // step is skipped.
            foreach (var item in _beamPlayers)
                if (item.Key != null && now <= item.Value && _driven.Add(World.Id(item.Key)))
                    ClownPhysics.ReelPlayer(item.Key, Muzzle, Root, false);
            if (Host)
                foreach (var item in _beamProps)
                    if (item.Key != null && now <= item.Value && _driven.Add(RailgunPhysics.Id(item.Key)))
                        ClownPhysics.ReelObject(item.Key, Muzzle, Root);
        }

        /// <summary>
        /// Sorts the contact into kind 0 (nothing latched, 0.21 s), 1 (player: 1.48 s for the
        /// primary cast, otherwise 0.76 s), 2 (prop, 1.04 s, hit and released from players) or 3
        /// (zip point, primary only, 0.85 s). Every latch time is at most ReelSeconds, as OnEvent
        /// requires.
        /// </summary>
        private void HandleContact(ClownCast cast, ClownContact hit, double now)
        {
            int kind = 0;
            int target = 0;
            float latch = .21f;
            if (hit.Player != null)
            {
                kind = 1;
                target = World.Id(hit.Player);
                latch = cast.Primary ? ReelSeconds : .76f;
            }
            else if (hit.Object != null)
            {
                kind = 2;
                target = RailgunPhysics.Id(hit.Object);
                latch = 1.04f;
                ClownPhysics.HitObject(hit.Object, cast.Origin, hit.Point);
                RailgunPhysics.ReleasePlayers(hit.Object);
            }
            else if (cast.Primary && ClownPhysics.ZipPoint(_agent, Feet, hit,
                         Root, out Vector3 zip))
            {
                kind = 3;
                _zipTo = zip;
                latch = ZipSeconds;
            }

            Broadcast(LatchEvent, new[] { hit.Point }, new[] { cast.Id, kind, target },
                new[] { latch });
            // Only the primary cast changes the host's mode; other casts just latch.
            if (!cast.Primary) return;
            if (kind == 3)
            {
                _mode = ActionMode.Zip;
                _until = now + latch;
            }
            else if (kind != 0)
            {
                // A prop also leads to Reel, with _caught left null.
                _mode = ActionMode.Reel;
                _caught = hit.Player;
                _until = now + latch;
            }
            else Recover(now, .35f);
        }

        private Vector3 BeamDirection(double at)
        {
            return SweepDirection(_beamStart, (float)(at - _beamTime) / BeamSeconds);
        }

        /// <summary>
        /// Traces from the last angle up to the current progress in steps of at most 2.75°, so a
        /// long step leaves no gaps. At 1.14 s per turn (about 316°/s), a 6.3° advance traces at
        /// 2.75°, 5.5° and 6.3°.
        /// </summary>
        private void Sweep(double now)
        {
            float progress = 360f * Mathf.Clamp01((float)(now - _beamTime) / BeamSeconds);
            float previous = _beamAngle;
            Vector3 origin = Muzzle;

            // A do-while, so at least one trace runs even when no time has passed.
            do
            {
                previous = Mathf.Min(progress, previous + 2.75f);
                Vector3 direction = Quaternion.AngleAxis(previous, Vector3.up) * _beamStart;
                Vector3 end = origin + direction * BeamRange;
                if (ClownPhysics.Trace(origin, end, .035f, Root, true, out ClownContact wall))
                {
                    end = wall.Point;
                    // Only surfaces whose normal is less than 0.63 vertical, so walls rather than
                    // floors or ceilings, may get a wall socket.
                    if (Mathf.Abs(wall.Normal.y) < .63f) TryWallSocket(wall, now);
                }

                ClownPhysics.BeamTargets(origin, end, Root, CaughtByBeam, BodyInBeam);
            } while (previous < progress);

            _beamAngle = progress;
        }

        /// <summary>
        /// Announces each player once per sweep; each peer sets the 0.9 s hold when the
        /// BeamPullEvent arrives.
        /// </summary>
        private void CaughtByBeam(PlayerAvatar player)
        {
            int id = World.Id(player);
            if (_seenPlayers.Add(id)) Broadcast(BeamPullEvent, null, new[] { id });
        }

        /// <summary>
        /// Runs only on the host, inside Sweep, so it sets the 0.9 s prop hold directly, matching
        /// that only the host reels props.
        /// </summary>
        private void BodyInBeam(PhysGrabObject obj)
        {
            if (!_seenProps.Add(RailgunPhysics.Id(obj))) return;
            RailgunPhysics.ReleasePlayers(obj);
            _beamProps[obj] = World.Now + .9;
        }

        // ── effects ──
        private void RenderAttacks(double now)
        {
            if (_tellLine != null)
            {
                if (now >= _tellTime + _tellLife) DestroyTell();
                else
                {
                    Vector3 start = Muzzle;
                    _tellLine.SetPosition(0, start);
                    _tellLine.SetPosition(1, World.Reach(start, _tellAim, BeamRange, Root));
                    _tellLine.widthMultiplier = Mathf.Lerp(.018f, .068f,
                        Mathf.Clamp01((float)(now - _tellTime) / _tellLife));
                }
            }

            if (now >= _beamTime && now < _beamTime + BeamSeconds)
            {
                Vector3 start = Muzzle;
                Vector3 direction = BeamDirection(now);
                Vector3 end = start + direction * BeamRange;
                bool hit = ClownPhysics.Trace(start, end, .035f, Root, true,
                    out ClownContact contact);
                if (hit) end = contact.Point;
                // Skips drawing when the beam would be under 0.3 m long.
                if ((end - start).sqrMagnitude > .09f)
                    _clown.laser.LaserActive(start, end, hit, 3f, 4f, 2f);
            }

            foreach (ClownCast cast in _casts) cast.Render(now, Muzzle, Root);
        }

        /// <summary>
        /// Clear and death events are handled before the activity checks, so they still arrive
        /// while dead or stunned.
        /// </summary>
        protected override void OnEvent(in MutationEvent e)
        {
            if (e.Kind == ClearEvent) { StopCombat(); return; }
            if (e.Kind == DeathEvent && e.Points.Length == 2 && e.Values.Length == 1)
            {
                float freeze = e.Age;
                // The death show is accepted between 0.8 s early and 2.7 s late, needs a freeze of
                // 0–2 s, and is created at most once.
                if (freeze >= -.8f && freeze < 2.7f)
                {
                    freeze = e.Values[0];
                    if (freeze >= 0 && freeze <= 2 && DeathDisplay == null)
                    {
                        StopCombat();
                        DeathDisplay = ClownDeath.Create(this, _clown.anim.transform, e.Points[0],
                            Aim(e.Points[1]), e.Time + e.Values[0]);
                    }
                    return;
                }
            }
            // Every other event is dropped while inactive, dead or stunned, or when it is more
            // than 0.8 s early or 2 s late.
            if (!isActiveAndEnabled || Dead || (Enemy?.IsStunned() ?? false) ||
                e.Age < -.8f || e.Age > 2f) return;

            // A local copy, so the Find lambdas below capture the array.
            int[] ids = e.Ids;
            switch (e.Kind)
            {
                // A new tell replaces any older tell line.
                case TellEvent when e.Ids.Length == 1 && e.Points.Length == 1:
                    DestroyTell();
                    _tellTime = e.Time;
                    bool beam = e.Ids[0] == 1;
                    _tellLife = beam ? BeamTellSeconds : ChainTellSeconds;
                    _tellAim = Aim(e.Points[0]);
                    _tellLine = ClownArt.Line(transform,
                        beam ? "Sweep charge" : "Chain wind-up", .035f, ClownArt.Copper);
                    NativeSounds.Play(NativeSounds.Variant(
                        beam ? "kaleidoscope.sweep-wind" : "kaleidoscope.chain-wind",
                        () => beam ? _clown.anim.soundAttackIntro
                                   : _clown.anim.soundMeleeTell,
                        beam ? .83f : 1.12f, 1f), Muzzle);
                    break;

                // Needs a positive cast id and a non-zero direction; a cast that isn't primary
                // also needs a non-zero third point, and no more than 16 casts are kept.
                case ThrowEvent when e.Ids.Length == 2 && e.Points.Length == 3 &&
                                     e.Ids[0] > 0 && e.Points[1].sqrMagnitude > .5f:
                    bool primary = e.Ids[1] == 1;
                    if (!primary && e.Points[2].sqrMagnitude < .5f || _casts.Count >= 16) return;
                    if (primary) DestroyTell();
                    _casts.Add(new ClownCast(e.Ids[0], primary, e.Points[0],
                        Aim(e.Points[1]), e.Points[2], e.Time));
                    NativeSounds.Play(NativeSounds.Variant(
                        "kaleidoscope.chain-release", () => _clown.anim.soundMeleeKick,
                        1.42f, .58f), e.Points[0]);
                    break;

                // Looks up the cast by id; kind 1 attaches a player and kind 2 a prop, and the
                // latch lasts until event time plus the sent duration.
                case LatchEvent when e.Ids.Length == 3 && e.Points.Length == 1 &&
                                      e.Values.Length == 1 && e.Values[0] > 0 &&
                                      e.Values[0] <= ReelSeconds:
                    ClownCast cast = _casts.Find(item => item.Id == ids[0]);
                    if (cast == null) return;
                    cast.Latch(e.Points[0], e.Ids[1] == 1 ? World.Player(e.Ids[2]) : null,
                        e.Ids[1] == 2 ? RailgunPhysics.Find(e.Ids[2]) : null,
                        e.Time + e.Values[0]);
                    break;

                // Starts the sweep on this peer: clears old beam holds and sets the start and time
                // that Sweep, BeamDirection and RenderAttacks use.
                case BeamEvent when e.Points.Length == 1 && e.Points[0].sqrMagnitude > .5f:
                    DestroyTell();
                    _beamPlayers.Clear();
                    _beamProps.Clear();
                    _beamStart = e.Points[0].normalized;
                    _beamTime = e.Time;
                    break;

                case BeamPullEvent when e.Ids.Length == 1:
                    PlayerAvatar player = World.Player(e.Ids[0]);
                    if (player != null) _beamPlayers[player] = e.Time + .9;
                    break;

                // Keeps the named cast alive until 0.82 s after the event.
                case ExtendEvent when e.Ids.Length == 1:
                    ClownCast extended = _casts.Find(item => item.Id == ids[0]);
                    if (extended == null) return;
                    extended.Extend(e.Time + .82);
                    break;
            }
        }

        private void DestroyTell()
        {
            if (_tellLine != null) Destroy(_tellLine.gameObject);
            _tellLine = null;
        }

        /// <summary>
        /// Removes the tell line, casts and beam holds, resets _beamTime to its starting value and
        /// returns to Patrol.
        /// </summary>
        private void StopCombat()
        {
            DestroyTell();
            foreach (ClownCast cast in _casts) cast.Dispose();
            _casts.Clear();
            _beamPlayers.Clear();
            _beamProps.Clear();
            _beamTime = -100;
            _mode = ActionMode.Patrol;
        }
    }
}
