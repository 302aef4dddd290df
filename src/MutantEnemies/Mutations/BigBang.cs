/*
 * Runs a large raid boss on top of a native Banger enemy. It scales the Banger up and takes over
 * its rigidbody movement. The host runs a timed state machine in Tick, moving through patrol,
 * pursuit, telegraphed attacks and recovery, and each frame writes a desired horizontal velocity
 * into _drive, which FixedUpdate applies. State changes, hits, impacts, shockwaves and status are
 * not applied directly: they are sent with Broadcast, and every peer, the host included, acts on
 * them in OnEvent, which checks each event's shape and age. Queued bomb drops and markers are tied
 * to the _cast counter, and bumping that counter cancels them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using Lorrato.MutantEnemies.Core;
using Lorrato.MergedEnemyMod;
namespace Lorrato.MutantEnemies.Mutations;
/// <summary>Large but compact native-Banger raid boss with ballistics, telegraphed hazards, and phase shifts.</summary>
[DefaultExecutionOrder(12000)]
public class BigBang : Mutation
{
    /// <summary>
    /// Event kinds passed to Broadcast and dispatched in OnEvent. Each kind has its own required
    /// counts of points, ids and values, and OnEvent drops any event that does not match them or is
    /// too old.
    /// </summary>
    internal const int StateEvent = 1, BombEvent = 2, ImpactEvent = 3, HitEvent = 4, StatusEvent = 5, DeathEvent = 6,
        ShockwaveEvent = 7, NovaEvent = 8, PhaseEvent = 9;
    /// <summary>
    /// Scale multiplies the native model's size in Setup. UltimateRange limits both Hear and the
    /// bombardment spread. BombWarning is the fuse of ordinary drop bombs and, plus 0.65 s, the
    /// lifetime of their ground markers.
    /// </summary>
    internal const float Scale = 3.4f, UltimateRange = 35f, BombWarning = 1.65f;
    private EnemyBang _bang;
    private EnemyRigidbody _rig;
    private PhysGrabObject _physical;
    private Rigidbody _body;
    private EnemyNavMeshAgent _nav;
    private NavMeshAgent _agent;
    private BigBangVisuals _visuals;
    /// <summary>
    /// Shared by every instance and refilled on each smash query, so at most 24 overlapping
    /// colliders are handled per sweep.
    /// </summary>
    private static readonly Collider[] SmashBuffer = new Collider[24];
    /// <summary>
    /// _hit holds the ids of players already damaged by the current headbutt or roll, so each
    /// player is hit at most once per attack. _shockwaveSeen holds shockwave serials already
    /// spawned, so a repeated event makes no second wave.
    /// </summary>
    private readonly HashSet<int> _hit = [], _shockwaveSeen = [];
    private readonly List<BigBangMarker> _markers = [];
    /// <summary>
    /// Sky drops waiting to fire. Each entry keeps the _cast value from when it was queued, and
    /// Tick discards entries whose cast no longer matches the current one.
    /// </summary>
    private readonly List<(Vector3 point, double at, int cast, bool skyDrop)> _drops = [];
    private Vector3[] _novaPoints = [];
    private PlayerAvatar _target;
    private Vector3 _lastSeen, _destination, _direction, _previous;
    private Vector3 _targetVelocity, _lastTargetPos;
    /// <summary>
    /// Absolute World.Now timestamps: deadlines, cooldown gates and sampling times. Each is
    /// compared against the current time, never counted down.
    /// </summary>
    private double _until, _acquireAt, _nextDecision, _nextUltimate, _nextStatus, _actionAt, _headbuttAt,
                   _rollAt, _slamAt, _volleyAt, _scatterAt, _novaAt, _breachAt, _targetSampleAt, _ringAt,
                   _coreExposedUntil;
    private int _wave, _stage, _healthCurrent, _healthMax, _cast, _shockwaveSerial, _novaStep;
    /// <summary>
    /// Starts far in the past, so the 10 s "recently seen" window in Pursue and Acquire is closed
    /// until a player is actually seen.
    /// </summary>
    private double _lastSeenAt = -100;
    /// <summary>
    /// _lastSentFlags starts at -1, which no real flag value can equal, so the first status check
    /// in Tick always sends.
    /// </summary>
    private int _lastAttack = -1, _remoteStatusFlags, _lastSentFlags = -1;
    private bool _initialized, _orbDropped;
    private bool _spawnReady;
    private bool _motionLease;
    private bool _rollChain, _deathSent;
    private bool _deathRequested;
    internal readonly List<Renderer> DeathHiddenRenderers = [];
    private double _readyAt;
    /// <summary>
    /// Counts spawns. FinishDeath captures it so that an orb delivered late for an earlier life
    /// does not set _orbDropped on the current one.
    /// </summary>
    private int _life;
    private float _footOffset, _oldMass, _oldMassOriginal, _flightTime = 0.9f;
    /// <summary>
    /// Body and health settings saved before they are overridden. RestoreMotion and
    /// RestoreBossDefaultsOnDestroy write them back.
    /// </summary>
    private bool _oldGravity, _oldStunMassOverride, _oldImpactHurt;
    private bool _wasResistanceOverridden;
    private RigidbodyConstraints _oldConstraints;
    private CollisionDetectionMode _oldCollision;
    private Vector3 _drive;
    private Vector3 _desiredFacing = Vector3.forward;
    private Vector3 _pathGoal, _progressPosition;
    private Vector3[] _corners = [];
    private int _corner;
    private float _stuckSeconds;
    private double _pathAt, _airAt, _progressAt, _placeRetry, _stunImmuneUntil, _nextSmash;
    private Vector3 _leapVelocity;
    /// <summary>
    /// Reflected handle to the native stun state's private timer, which Interrupted shortens to the
    /// stage's maximum stun length.
    /// </summary>
    private static readonly System.Reflection.FieldInfo StunTimerField = HarmonyLib.AccessTools.Field(typeof(EnemyStateStunned), "stunTimer");
    public override string MutationName => "Big Bang";
    protected override Color? AuraColor => new Color32(251, 67, 138, 255);
    internal BigBangDeath DeathDisplay { get; private set; }
    internal BigBangAction Action { get; private set; }
    internal Rigidbody Body => _body;
    internal PlayerAvatar RaidTarget => _target;
    internal Transform OwnerRoot => Root;
    internal int RaidHealth => _healthCurrent;
    internal int RaidMaximum => _healthMax;
    internal int RaidStage => _stage;
    internal float Radius { get; private set; } = 1f;
    internal float BodyHeight { get; private set; } = 2f;
    /// <summary>
    /// Clients cannot evaluate the action rules, so they read bit 1 of the flags from the last
    /// StatusEvent. The host works it out from the current action and the stun-immunity window.
    /// </summary>
    internal bool IsSuperArmored => !Host ? (_remoteStatusFlags & 1) != 0 :
        BigBangRules.HasSuperArmor(Action) || World.Now < _stunImmuneUntil;
    /// <summary>
    /// Bit 2 of the replicated flags on clients. On the host it is true while stunned or until the
    /// exposure deadline set after rolls into walls, nova and bombardment.
    /// </summary>
    internal bool IsCoreExposed => !Host ? (_remoteStatusFlags & 2) != 0 :
        Action == BigBangAction.Stunned || World.Now < _coreExposedUntil;
    internal int LaunchedBombs { get; private set; }
    internal int ShockwaveCount { get; private set; }
    internal int NovaCount { get; private set; }
    internal bool OrbDropped => _orbDropped;
    internal bool HasMotionLease => _motionLease;
    internal BigBangVisuals VisualRig => _visuals;
    internal Vector3 Center => _body != null ? _body.position : transform.position;
    /// <summary>
    /// _footOffset is the distance from the rigidbody centre down to the bottom of the bounds,
    /// measured in MeasureBody, so Feet is the ground contact point.
    /// </summary>
    internal Vector3 Feet => Center - Vector3.up * _footOffset;
    /// <summary>
    /// Sight rule: a living player within 35 m (squared 1225) counts as seen if they are within 6 m
    /// (squared 36) in any direction, or otherwise if the angle from the body's facing is under
    /// about 130 degrees (dot above -0.65). In both cases a line from just above the centre to the
    /// player's chest must not be blocked.
    /// </summary>
    internal bool CanSee(PlayerAvatar player)
    {
        if (!World.Alive(player)) return false;
        Vector3 distance = World.Chest(player) - Center;
        if (distance.sqrMagnitude > 35 * 35) return false;
        Vector3 facing = _body != null ? _body.rotation * Vector3.forward : transform.forward;
        return (distance.sqrMagnitude < 36 || Vector3.Dot(facing, distance.normalized) > -.65f) &&
               !World.Blocked(Center + Vector3.up * .2f, World.Chest(player), Root);
    }
    /// <summary>
    /// Noise handling runs only on the host, and only while the boss has no target and is
    /// patrolling or investigating. A finite point within UltimateRange becomes the new investigate
    /// goal for 8 s.
    /// </summary>
    internal void Hear(Vector3 point)
    {
        if (!Host || !Active || !World.Finite(point) || Vector3.Distance(point, Center) > UltimateRange || _target != null) return;
        if (Action is BigBangAction.Patrol or BigBangAction.Investigate)
        {
            _lastSeen = point;
            Change(BigBangAction.Investigate, point, 8);
        }
    }
    /// <summary>
    /// Collects the native Banger parts, throwing if any is missing, takes away its grab and stun
    /// handling, enlarges it, and attaches visuals, the death hook and the HUD before running the
    /// per-life reset.
    /// </summary>
    protected override void Setup()
    {
        _bang = GetComponent<EnemyBang>();
        _rig = Native.Read<EnemyRigidbody>(Native.EnemyBody, Enemy);
        _nav = Native.Read<EnemyNavMeshAgent>(Native.EnemyNavigation, Enemy);
        _agent = Native.Read<NavMeshAgent>(Native.NavigationAgent, _nav);
        if (_bang == null || _rig == null || _nav == null || _agent == null) throw new InvalidOperationException("Native Banger physics/navigation is unavailable.");
        _physical = _rig.GetComponent<PhysGrabObject>();
        ConfigureBossPoise();
        BigBangPopulation.Detach(_bang);
        // Scales the native EnableObject rather than this transform, so the measured physics
        // bounds grow with it once MeasureBody runs.
        Root.GetComponent<EnemyParent>().EnableObject.transform.localScale = Vector3.one * Scale;
        // Keeps only the first non-null head object visible: visibleHead turns true after that
        // first one, so every later head is deactivated.
        bool visibleHead = false;
        foreach (GameObject head in _bang.headObjects)
        {
            if (head != null) { head.SetActive(!visibleHead); visibleHead = true; }
        }
        // Native fuse components are switched off so the native Banger's own fuse behaviour does
        // not run on the boss.
        foreach (EnemyBangFuse fuse in Root.GetComponentsInChildren<EnemyBangFuse>(true)) fuse.enabled = false;
        _visuals = _bang.gameObject.GetComponent<BigBangVisuals>() ?? _bang.gameObject.AddComponent<BigBangVisuals>();
        _visuals.Attach(_bang);
        BigBangArt.WarmScene(gameObject.scene, Root.position);
        Health?.onDeathStart.AddListener(BeginDeath);
        BigBangHud.Register(this);
        Spawned();
    }

    /// <summary>Rebuilds per-raid state each time the native Banger is spawned.</summary>
    internal void Spawned()
    {
        if (_bang == null) return;
        foreach (Renderer hidden in DeathHiddenRenderers) if (hidden != null) hidden.enabled = true;
        DeathHiddenRenderers.Clear();
        // Bumping _life makes any orb delivery still pending from the previous life stop touching
        // _orbDropped. CancelEffects also raises _cast, which drops queued bombs.
        _life++;
        CancelEffects();
        RestoreMotion();
        Action = BigBangAction.Patrol;
        _bang.currentState = EnemyBang.State.Spawn;
        _spawnReady = false;
        _initialized = false;
        _orbDropped = false;
        _target = null;
        _deathSent = false;
        _deathRequested = false;
        _rollChain = false;
        DeathDisplay = null;
        // Tick will not initialise until this 2 s settling delay has passed and the body is no
        // longer kinematic.
        _readyAt = World.Now + 2;
        _lastSeenAt = -100;
        _stage = 0;
        _stuckSeconds = 0;
        _stunImmuneUntil = 0;
        _coreExposedUntil = 0;
        _remoteStatusFlags = 0;
        _lastSentFlags = -1;
        // Infinity means no phase ring is pending. EnterPhaseShift sets a real time and the
        // PhaseShift case resets it after firing once.
        _ringAt = double.PositiveInfinity;
        _hit.Clear();
        _shockwaveSeen.Clear();
        _cast++;
        _nextDecision = World.Now + 2;
        _nextUltimate = World.Now + 14;
        _novaAt = World.Now + 5;
        _breachAt = World.Now + 6;
        // Maximum health scales with the number of living players at spawn. Only the host writes
        // it into native health, and clients learn it from StatusEvent.
        _healthMax = BigBangRules.MaxHealth(World.Players.Count(World.Alive));
        if (Host && Health != null) { Health.health = _healthMax; FusionShared.SetHealthCurrent(Health, _healthMax); }
        _healthCurrent = _healthMax;
        Animator animator = _bang.anim.GetComponent<Animator>();
        if (animator != null && animator.isActiveAndEnabled) animator.SetTrigger("spawn");
    }
    /// <summary>
    /// Posing runs on every peer each frame; AI runs only on the host. The host waits for the
    /// native parent to finish spawning, then places the body once, syncs status, fires due drops,
    /// retargets, checks for a phase change and advances the current action.
    /// </summary>
    protected override void Tick()
    {
        if (!BindBody()) return;
        NativePose();
        // Destroyed markers leave null entries in the list, so they are pruned every frame on
        // every peer.
        _markers.RemoveAll(m => m == null);
        if (!Host) return;
        if (!Native.Get(Native.ParentSpawned, Root.GetComponent<EnemyParent>(), false)) return;
        if (!_initialized)
        {
            // Initialisation retries every frame until the settle delay has passed, the body has
            // become dynamic and a spot with enough clearance is found.
            if (World.Now < _readyAt || _body.isKinematic) return;
            MeasureBody();
            if (!TryPlaceInRoom()) return;
            _initialized = _spawnReady = true;
            Log.Info($"Big Bang raid body: {Radius:F2}m radius, {BodyHeight:F2}m height, {_healthMax} HP.");
            Change(BigBangAction.Patrol, Feet, 4);
        }
        if (Health != null)
        {
            int current = FusionShared.GetHealthCurrent(Health);
            int status = (IsSuperArmored ? 1 : 0) | (IsCoreExposed ? 2 : 0);
            // Status is resent when health changes, when the armour or core flags change, or every
            // 0.35 s as a heartbeat, so late or lossy peers catch up.
            if (current != _healthCurrent || status != _lastSentFlags || World.Now >= _nextStatus)
            {
                _healthCurrent = Mathf.Max(0, current);
                _nextStatus = World.Now + .35;
                SendStatus();
            }
        }
        // Walks backwards because due entries are removed during the loop.
        for (int i = _drops.Count - 1; i >= 0; i--)
        {
            if (World.Now < _drops[i].at) continue;
            var pending = _drops[i]; _drops.RemoveAt(i);
            // Drops from a cancelled cast, or with no usable drop origin above the point, are
            // discarded without launching.
            if (pending.cast != _cast || !BigBangGround.DropOrigin(pending.point, Root, out Vector3 origin)) continue;
            // Sky drops fall fast at 14 m/s with a 2.4 s fuse. Other drops fall slowly at 2 m/s
            // and use the standard warning fuse.
            Vector3 velocity = pending.skyDrop ? Vector3.down * 14 : Vector3.down * 2f;
            if (BigBangBomb.Launch(origin, velocity, Root, pending.skyDrop ? 2.4f : BombWarning, pending.skyDrop) != null) LaunchedBombs++;
        }
        Acquire();
        // A higher stage from health starts a phase shift at once and skips the rest of this tick.
        // It waits while already shifting, dead or stunned, and is checked again on the next tick.
        int nextStage = BigBangRules.StageForHealth(_healthCurrent, _healthMax);
        if (nextStage > _stage && Action is not (BigBangAction.PhaseShift or BigBangAction.Dead or BigBangAction.Stunned))
        { EnterPhaseShift(nextStage); return; }
        switch (Action)
        {
        case BigBangAction.Patrol:
            if (_target != null) Change(BigBangAction.Pursue, _lastSeen, 30);
            else
            {
                // A new patrol goal is picked after 2.2 s stuck, after the 6 s leg timer runs out,
                // or once within 1.8 m of the goal.
                if (_stuckSeconds >= 2.2f || World.Now >= _until || Vector3.Distance(Feet, _destination) < 1.8f)
                { _stuckSeconds = 0; _destination = PatrolPoint(); _until = World.Now + 6; }
                MoveToward(_destination, 2.5f);
            }
            break;
        case BigBangAction.Investigate:
            if (_target != null) Change(BigBangAction.Pursue, _lastSeen, 30);
            else if (_stuckSeconds >= 2.2f || World.Now >= _until || Vector3.Distance(Feet, _destination) < 1.8f)
            { _stuckSeconds = 0; Change(BigBangAction.Patrol, Feet, 2); }
            else MoveToward(_destination, 3.2f);
            break;
        case BigBangAction.Pursue:
            if (_target == null)
            {
                // With no visible target, the boss keeps heading to the last seen position for 10
                // s and may use cover attacks. After that it falls back to investigating that
                // spot.
                if (World.Now - _lastSeenAt < 10) MoveToward(_lastSeen, BigBangRules.PursueSpeed(_stage));
                else { Change(BigBangAction.Investigate, _lastSeen, 8); return; }
                if (World.Now >= _nextDecision && SelectCoverAttack()) return;
            }
            else if (World.Now >= _nextDecision && SelectAttack()) return;
            else MoveToward(_lastSeen, BigBangRules.PursueSpeed(_stage));
            break;
        case BigBangAction.HeadbuttTell:
            // The headbutt keeps tracking the target until the last 0.25 s of the tell, so its
            // direction is fixed just before the charge starts.
            if (_target != null && _until - World.Now > .25)
            {
                Vector3 update = Vector3.ProjectOnPlane(_target.transform.position - Feet, Vector3.up);
                if (update.sqrMagnitude > .04f) _direction = update.normalized;
            }
            Face(_direction);
            if (World.Now >= _until)
            {
                // Clears the per-attack hit list, then charges 4 m ahead for 0.36 s. The 0.55
                // impact size maps to 28 damage in OnEvent. From stage 1 a small 24-damage
                // shockwave is added.
                _hit.Clear(); Change(BigBangAction.Headbutt, Feet + _direction * 4, .36f);
                Broadcast(ImpactEvent, [Center + _direction * (Radius + .4f)], null, [.55f]);
                if (_stage >= 1) EmitShockwave(Feet, 4.5f, 13, 24);
            }
            break;
        case BigBangAction.Headbutt:
            // The headbutt passes checkClear false, so it pushes on through obstacles instead of
            // stopping.
            MoveStraight(_direction, 7.6f, false); ContactPlayers(42, true);
            if (World.Now >= _until) Recover(.45f);
            break;
        case BigBangAction.RollTell:
            if (_target != null && _until - World.Now > .35)
            {
                Vector3 update = Vector3.ProjectOnPlane(_target.transform.position - Feet, Vector3.up);
                if (update.sqrMagnitude > .04f) _direction = update.normalized;
            }
            Face(_direction);
            if (World.Now >= _until)
            { _hit.Clear(); _previous = Center; Change(BigBangAction.Roll, Feet + _direction * 18, 2.2f); }
            break;
        case BigBangAction.Roll:
            if (World.Alive(_target))
            {
                Vector3 update = Vector3.ProjectOnPlane(_target.transform.position - Feet, Vector3.up);
                // While rolling, the boss turns toward a target more than 0.5 m away (squared
                // 0.25) at 28 degrees per second. For example, at 60 fps it turns about 0.47
                // degrees per frame.
                if (update.sqrMagnitude > .25f)
                    _direction = Vector3.RotateTowards(_direction, update.normalized, 28 * Mathf.Deg2Rad * Time.deltaTime, 0);
            }
            // MoveStraight returns false when the path ahead is blocked. The roll then becomes a
            // wall slam: impact size 1.15 (42 damage), a shockwave, a stage-1 bomb fan, 75 damage
            // to the boss itself, and the core exposed for 3.5 s.
            if (!MoveStraight(_direction, BigBangRules.ChargeSpeed(_stage), true))
            {
                Vector3 slam = Center + _direction * Radius * .7f;
                Broadcast(ImpactEvent, [slam], null, [1.15f]);
                EmitShockwave(Feet, 6.8f, 14, 28);
                if (_stage >= 1) LaunchClusterFan(_direction, 3, 5.5f, 1.5f);
                GameDirector.instance?.CameraShake?.ShakeDistance(8, 6, 22, slam, .45f);
                if (!Dead && Health != null) Health.Hurt(75, -_direction);
                _coreExposedUntil = World.Now + 3.5; SendStatus(); Recover(2.8f); break;
            }
            ContactPlayers(55, false); _previous = Center;
            if (Vector3.Distance(Feet, _destination) < Radius || World.Now >= _until)
            {
                // At stage 2 a finished roll chains into one more roll tell if the target is still
                // visible. Clearing _rollChain limits this to a single extra roll.
                if (_stage >= 2 && _rollChain && World.Alive(_target) && CanSee(_target))
                { _rollChain = false; BeginAttack(BigBangAction.RollTell, _target.transform.position, .55f); }
                else Recover(.7f);
            }
            break;
        case BigBangAction.SlamTell:
            Face(_direction);
            if (World.Now >= _until)
            {
                // The leap is computed when the tell ends. Airborne lasts the flight time plus
                // 0.65 s of margin, and the launch velocity is set directly on the body.
                if (TrySlam(_destination, out var landing, out var velocity, out float time))
                {
                    _destination = landing; _leapVelocity = velocity; _flightTime = time;
                    Change(BigBangAction.Airborne, _destination, time + .65f); _body.linearVelocity = _leapVelocity; _airAt = World.Now;
                }
                else Recover(.6f);
            }
            break;
        case BigBangAction.Airborne:
            // Landing counts only after 0.22 s of flight, once the body is no longer rising faster
            // than 1.2 m/s and the floor is within 0.32 m under the feet. The first rule keeps the
            // launch frame itself from counting as a landing.
            if (World.Now > _airAt + .22 && _body.linearVelocity.y < 1.2f &&
                BigBangGround.Floor(Feet + Vector3.up * .35f, Root, out Vector3 impact) && Feet.y - impact.y < .32f)
            {
                Broadcast(ImpactEvent, [impact], null, [1.55f]);
                EmitShockwave(impact, BigBangRules.ShockwaveRadius(_stage), 13.5f + _stage * 1.5f, 32);
                if (_stage >= 1) LaunchClusterFan(_direction, 4, 6.2f, 1.6f);
                GameDirector.instance?.CameraShake?.ShakeDistance(9, 6, 24, impact, .5f);
                Recover(.7f); break;
            }
            if (World.Now >= _until) Recover(.85f);
            break;
        case BigBangAction.VolleyTell:
            Face(_direction);
            // Resetting _actionAt to 0 makes the first throw fire on the next tick. The volley
            // lasts 2.8 s plus 0.4 s per stage.
            if (World.Now >= _until) { _wave = 0; _actionAt = 0; Change(BigBangAction.Volley, _destination, 2.8f + _stage * .4f); }
            break;
        case BigBangAction.Volley:
            int count = BigBangRules.VolleyCount(_stage);
            if (World.Alive(_target))
            {
                _destination = LeadPoint(_target, .7f);
                Vector3 update = Vector3.ProjectOnPlane(_destination - Feet, Vector3.up);
                if (update.sqrMagnitude > .1f) _direction = update.normalized;
                Face(_direction);
            }
            if (World.Now >= _actionAt && _wave < count)
            {
                Vector3 side = Vector3.Cross(Vector3.up, _direction).normalized;
                // (_wave % 3 - 1) cycles through -1, 0, 1, so throws land 2.1 m left, on the lead
                // point, and 2.1 m right, then repeat. Wave 3 lands left again.
                float lateral = (_wave % 3 - 1) * 2.1f;
                ThrowAt(_destination + side * lateral); _wave++; _actionAt = World.Now + (_stage >= 2 ? .28 : .38);
            }
            if (World.Now >= _until) Recover(.5f);
            break;
        case BigBangAction.ScatterTell:
            if (World.Now >= _until) { Scatter(); Change(BigBangAction.Scatter, Feet, .4f); }
            break;
        case BigBangAction.Scatter:
            if (World.Now >= _until) Recover(.48f);
            break;
        case BigBangAction.NovaTell:
            Face(_direction);
            if (World.Now >= _until) { _novaStep = 0; _actionAt = World.Now; Change(BigBangAction.NovaFire, _destination, 1.45f); }
            break;
        case BigBangAction.NovaFire:
            // Every 0.14 s, the next group of fissure points explodes, as many as the stage's lane
            // count. For example, 12 points at 4 lanes explode in three steps, the first at once.
            if (_novaPoints.Length > 0 && World.Now >= _actionAt && _novaStep < _novaPoints.Length)
            {
                int lanes = BigBangRules.NovaLaneCount(_stage);
                int stop = Mathf.Min(_novaPoints.Length, _novaStep + lanes);
                for (int i = _novaStep; i < stop; i++)
                    BigBangBomb.Explode(_novaPoints[i] + Vector3.up * .35f, .95f, Root, Enemy, 38, 90);
                _novaStep = stop;
                _actionAt = World.Now + .14;
            }
            if (World.Now >= _until)
            { _coreExposedUntil = World.Now + 2.2; SendStatus(); Recover(1.5f); }
            break;
        case BigBangAction.PhaseShift:
            Face(_direction);
            // The phase ring fires once, 0.75 s into the shift. Resetting _ringAt stops it from
            // repeating.
            if (World.Now >= _ringAt)
            {
                _ringAt = double.PositiveInfinity;
                EmitShockwave(Feet, 14, 15, 30);
                GameDirector.instance?.CameraShake?.ShakeDistance(10, 8, 26, Center, .55f);
            }
            if (World.Now >= _until)
            {
                // At stage 2 the shift leads straight into the bombardment ultimate. Earlier
                // stages try a nova toward the target, or simply recover if no fissure lanes fit.
                if (_stage >= 2) BeginAttack(BigBangAction.BigBangTell, Feet, 2.6f);
                else if (!TryBeginNova(_target != null ? _lastSeen : Feet + _direction * 8)) Recover(.4f);
            }
            break;
        case BigBangAction.BigBangTell:
            if (World.Now >= _until) { _wave = 0; _actionAt = 0; Change(BigBangAction.Bombardment, Feet, 5.2f); }
            break;
        case BigBangAction.Bombardment:
            // Three waves, 1.55 s apart, within the 5.2 s state. Wave numbers start at 0, and a
            // large shockwave follows the third.
            if (World.Now >= _actionAt && _wave < 3)
            {
                Bombard(_wave++); _actionAt = World.Now + 1.55;
                if (_wave == 3) EmitShockwave(Feet, 14, 14, 34);
            }
            // Finishing the ultimate restarts its stage cooldown and exposes the core for 3.2 s
            // during recovery.
            if (World.Now >= _until)
            { _nextUltimate = World.Now + BigBangRules.UltimateCooldown(_stage); _coreExposedUntil = World.Now + 3.2; SendStatus(); Recover(2.4f); }
            break;
        case BigBangAction.BreachTell:
            Face(_direction);
            if (World.Now >= _until)
            {
                Change(BigBangAction.BreachLeap, _destination, _flightTime + .6f);
                _body.linearVelocity = _leapVelocity; _airAt = World.Now; _stuckSeconds = 0;
            }
            break;
        case BigBangAction.BreachLeap:
            if (World.Now > _airAt + .22 && _body.linearVelocity.y < 1.2f &&
                BigBangGround.Floor(Feet + Vector3.up * .35f, Root, out Vector3 point) && Feet.y - point.y < .32f)
            {
                Broadcast(ImpactEvent, [point], null, [1.25f]);
                EmitShockwave(point, 10, 14, 28); Recover(.55f);
            }
            else if (World.Now >= _until) Recover(.7f);
            break;
        case BigBangAction.Recover:
            if (World.Now >= _until) { Change(BigBangAction.Pursue, _lastSeen, 30); _nextDecision = World.Now + .15; }
            break;
        case BigBangAction.Stunned:
            // Each tick in this state grants 12 s of stun immunity, which FixedUpdate uses to
            // block native stuns. Then it recovers at once.
            _stunImmuneUntil = World.Now + 12;
            bool meleeTarget = World.Players.Any(p => World.Alive(p) &&
                Vector3.Distance(Feet, p.transform.position) <= Radius + 5.5f);
            // A player within Radius + 5.5 m shortens recovery to 0.55 s and allows a decision
            // almost at once.
            Recover(meleeTarget ? .55f : .75f);
            if (meleeTarget) _nextDecision = World.Now + .08;
            break;
        }
    }

    /// <summary>
    /// Raises the stage, enables roll chaining from stage 2, ends any core exposure and cancels
    /// pending effects. It then schedules the ring, tells peers, and brings the ultimate forward to
    /// at most 2.5 s away.
    /// </summary>
    private void EnterPhaseShift(int nextStage)
    {
        _stage = nextStage;
        _rollChain = _stage >= 2;
        _coreExposedUntil = 0;
        CancelEffects();
        _ringAt = World.Now + .75;
        Broadcast(PhaseEvent, [Feet], [_stage], [1.8f]);
        _nextUltimate = Math.Min(_nextUltimate, World.Now + 2.5);
        BeginAttack(BigBangAction.PhaseShift, _target != null ? _target.transform.position : Feet + _direction * 4, 1.8f);
        SendStatus();
    }

    /// <summary>
    /// Retargets every 0.18 s. The current target's distance is reduced by 6 m, so a new player
    /// must be over 6 m closer to take over. For example, the current target at 10 m costs 4, and
    /// another player at 5 m costs 5, so the current target stays.
    /// </summary>
    private void Acquire()
    {
        if (World.Now < _acquireAt) return;
        _acquireAt = World.Now + .18;
        PlayerAvatar chosen = null;
        float distance = float.PositiveInfinity;
        foreach (PlayerAvatar player in World.Players)
        {
            if (!CanSee(player)) continue;
            float cost = Vector3.Distance(Center, World.Chest(player)) - (player == _target ? 6 : 0);
            if (cost < distance) { distance = cost; chosen = player; }
        }
        if (chosen != null)
        {
            double elapsed = World.Now - _targetSampleAt;
            // Velocity is estimated only when the same player is sampled again between 0.02 and
            // 0.8 s later, and it is capped at 8 m/s. A new or long-unseen target starts from zero
            // velocity.
            if (_target == chosen && elapsed > .02 && elapsed < .8)
                _targetVelocity = Vector3.ClampMagnitude((chosen.transform.position - _lastTargetPos) / (float)elapsed, 8);
            else _targetVelocity = Vector3.zero;
            _lastTargetPos = chosen.transform.position;
            _targetSampleAt = World.Now;

            _target = chosen; _lastSeen = chosen.transform.position; _lastSeenAt = World.Now;
        }
        else if (!World.Alive(_target) || World.Now - _lastSeenAt > 10) _target = null;
    }

    /// <summary>
    /// The lead offset is capped at 3.8 m. For example, 8 m/s times 0.7 s is 5.6 m, which clamps to
    /// 3.8 m.
    /// </summary>
    private Vector3 LeadPoint(PlayerAvatar target, float seconds) =>
        target.transform.position + Vector3.ClampMagnitude(_targetVelocity * seconds, 3.8f);

    /// <summary>
    /// Chooses an attack while the target is out of sight, every 0.4 s. Order: a breach leap if
    /// stuck 1.6 s, then nova from stage 1, then a volley at the last seen spot when it is 4 to 26
    /// m away.
    /// </summary>
    private bool SelectCoverAttack()
    {
        _nextDecision = World.Now + .4;
        if (_stuckSeconds >= 1.6f && World.Now >= _breachAt)
        {
            if (BigBangGround.FindBreachPoint(Feet, _lastSeen, RailgunPhysics.Bounds(_physical).center, _footOffset,
                Radius, BodyHeight, Root, out Vector3 point, out Vector3 velocity, out float time))
            {
                _breachAt = World.Now + 12; _leapVelocity = velocity; _flightTime = time;
                return BeginAttack(BigBangAction.BreachTell, point, .8f);
            }
        }
        // The nova cooldown shrinks 1.5 s per stage: 7.5 s at stage 1 and 6 s at stage 2.
        if (_stage >= 1 && World.Now >= _novaAt && TryBeginNova(_lastSeen))
        { _novaAt = World.Now + 9 - _stage * 1.5; return true; }
        if (World.Now >= _volleyAt)
        {
            float distance = Vector3.Distance(Feet, _lastSeen);
            if (distance > 4 && distance < 26)
            { _volleyAt = World.Now + 5 - _stage * .6; return BeginAttack(BigBangAction.VolleyTell, _lastSeen, .7f - _stage * .1f); }
        }
        return false;
    }

    /// <summary>
    /// Picks an attack every 0.2 s while the target is visible, in order: breach if stuck, ultimate
    /// when ready, close scatter or headbutt, then headbutt, scatter, nova, slam, roll and volley
    /// by distance band. Apart from the closest band, none of these repeats the last attack, except
    /// slam and roll.
    /// </summary>
    private bool SelectAttack()
    {
        _nextDecision = World.Now + .2;
        if (_target == null || !CanSee(_target)) return false;
        if (_stuckSeconds >= 1.5f && World.Now >= _breachAt)
        {
            if (BigBangGround.FindBreachPoint(Feet, _target.transform.position, RailgunPhysics.Bounds(_physical).center,
                _footOffset, Radius, BodyHeight, Root, out Vector3 point, out Vector3 breachVelocity, out float breachTime))
            {
                _stuckSeconds = 0; _breachAt = World.Now + 10; _leapVelocity = breachVelocity; _flightTime = breachTime;
                return BeginAttack(BigBangAction.BreachTell, point, .8f);
            }
        }
        float distance = Vector3.Distance(Feet, _target.transform.position);
        if (World.Now >= _nextUltimate) return BeginAttack(BigBangAction.BigBangTell, Feet, 2.6f);
        // Within Radius + 2 m both close attacks are allowed even right after the same one. Tell
        // times shrink per stage; for example, the headbutt tell is 0.52 s at stage 0 and 0.40 s
        // at stage 2.
        if (distance < Radius + 2f)
        {
            if (World.Now >= _scatterAt)
            { _scatterAt = World.Now + 9.5 - _stage * 1.5; return BeginAttack(BigBangAction.ScatterTell, Feet, .8f - _stage * .1f); }
            if (World.Now >= _headbuttAt)
            { _headbuttAt = World.Now + 3.8 - _stage * .5; return BeginAttack(BigBangAction.HeadbuttTell, _target.transform.position, .52f - _stage * .06f); }
        }
        if (distance < Radius + 3.6f && World.Now >= _headbuttAt && _lastAttack != (int)BigBangAction.HeadbuttTell)
        { _headbuttAt = World.Now + 4 - _stage * .5; return BeginAttack(BigBangAction.HeadbuttTell, _target.transform.position, .52f - _stage * .06f); }
        if (distance < Radius + 6.5f && World.Now >= _scatterAt && _lastAttack != (int)BigBangAction.ScatterTell)
        { _scatterAt = World.Now + 9.5 - _stage * 1.5; return BeginAttack(BigBangAction.ScatterTell, Feet, .8f - _stage * .1f); }
        if (_stage >= 1 && distance > 3.5f && distance < 18 && World.Now >= _novaAt && _lastAttack != (int)BigBangAction.NovaTell &&
            TryBeginNova(_target.transform.position)) { _novaAt = World.Now + 9 - _stage * 1.5; return true; }
        if (distance > Radius + 3 && distance < 16 && World.Now >= _slamAt &&
            TrySlam(LeadPoint(_target, .55f), out Vector3 landing, out Vector3 velocity, out float time))
        {
            _slamAt = World.Now + 9 - _stage * 1.3; _leapVelocity = velocity; _flightTime = time;
            return BeginAttack(BigBangAction.SlamTell, landing, .85f - _stage * .1f);
        }
        // The roll needs a clear body-sized segment all the way to the target. Its cooldown is 6.8
        // s minus 0.9 s per stage.
        if (distance > Radius + 2.2f && distance < 22 && World.Now >= _rollAt &&
            BigBangGround.ClearSegment(Feet, _target.transform.position, Radius, BodyHeight, Root, false, true, false))
        { _rollAt = World.Now + 6.8 - _stage * .9; _rollChain = _stage >= 2; return BeginAttack(BigBangAction.RollTell, _target.transform.position, .78f - _stage * .1f); }
        if (World.Now >= _volleyAt && _lastAttack != (int)BigBangAction.VolleyTell)
        { _volleyAt = World.Now + 5 - _stage * .7; return BeginAttack(BigBangAction.VolleyTell, LeadPoint(_target, .7f), .7f - _stage * .1f); }
        return false;
    }

    /// <summary>
    /// Projects the aim flat onto the ground, falling back to the current heading when it is under
    /// about 0.32 m. It then asks for fissure lanes up to 16 m long and refuses with fewer than 3
    /// points.
    /// </summary>
    private bool TryBeginNova(Vector3 aimPoint)
    {
        Vector3 direction = Vector3.ProjectOnPlane(aimPoint - Feet, Vector3.up);
        if (direction.sqrMagnitude < .1f) direction = _direction;
        var lanes = BigBangGround.FissureLanes(Feet, direction.normalized, BigBangRules.NovaLaneCount(_stage), 16, Root, 1.9f);
        if (lanes.Length < 3) return false;
        _novaPoints = lanes;
        float tell = _stage >= 2 ? .85f : 1f;
        // ++_cast gives this nova a new cast id, which also cancels any drops queued under the old
        // one. Stage 2 shortens the tell to 0.85 s.
        Broadcast(NovaEvent, lanes, [++_cast], [tell]);
        return BeginAttack(BigBangAction.NovaTell, aimPoint, tell);
    }

    /// <summary>
    /// Used by every attack start. It refuses off-host, while inactive, before the body is bound,
    /// or for a non-finite destination, and records the action so the repeat rules in SelectAttack
    /// can see it.
    /// </summary>
    internal bool BeginAttack(BigBangAction action, Vector3 destination, float duration)
    {
        if (!Host || !Active || !BindBody() || !World.Finite(destination)) return false;
        Vector3 vector = Vector3.ProjectOnPlane(destination - Feet, Vector3.up);
        // A destination under 0.5 m away horizontally (squared 0.25) gives no reliable direction,
        // so the current body facing is used instead.
        _direction = vector.sqrMagnitude >= .25f ? vector.normalized : _body.rotation * Vector3.forward;
        Face(_direction);
        _lastAttack = (int)action;
        Change(action, destination, duration);
        return true;
    }
    /// <summary>
    /// Only broadcasts. Action and _until change when OnEvent handles the resulting StateEvent,
    /// using the event time plus the duration.
    /// </summary>
    private void Change(BigBangAction action, Vector3 destination, float duration)
        => Broadcast(StateEvent, [Feet, destination, _direction], [(int)action], [duration]);
    /// <summary>
    /// Zeroes _drive so the body slows to a stop while recovering.
    /// </summary>
    private void Recover(float seconds)
    {
        _drive = Vector3.zero;
        Change(BigBangAction.Recover, Feet, seconds);
    }
    /// <summary>
    /// Reads health fresh from native health and records the flags sent, so Tick can tell when they
    /// change.
    /// </summary>
    private void SendStatus()
    {
        _healthCurrent = Health != null ? FusionShared.GetHealthCurrent(Health) : 0;
        int flags = (IsSuperArmored ? 1 : 0) | (IsCoreExposed ? 2 : 0);
        _lastSentFlags = flags;
        // Ids are current health, maximum health (at least 1), stage and flags. OnEvent also
        // accepts a two-id form that carries only health.
        Broadcast(StatusEvent, null, [Mathf.Max(0, _healthCurrent), Mathf.Max(1, _healthMax), _stage, flags], null);
    }
    /// <summary>
    /// Each shockwave gets a new positive serial, which OnEvent's deduplication set uses.
    /// </summary>
    private void EmitShockwave(Vector3 origin, float maxRadius, float speed, int damage)
        => Broadcast(ShockwaveEvent, [origin], [++_shockwaveSerial, damage], [maxRadius, speed]);
    /// <summary>
    /// Damages each living player not yet in _hit once per attack, provided they are within the
    /// body's vertical band and not behind a wall.
    /// </summary>
    private void ContactPlayers(int damage, bool frontal)
    {
        foreach (PlayerAvatar player in World.Players)
        {
            if (!World.Alive(player) || _hit.Contains(World.Id(player))) continue;
            Vector3 position = World.Chest(player), delta = position - Center;
            // Players more than half the body height plus 1.1 m above or below the centre are out
            // of reach.
            if (Mathf.Abs(delta.y) > BodyHeight * .5f + 1.1f) continue;
            // A frontal hit needs the player within Radius + 2.8 m and within about 78 degrees of
            // the heading (dot at least 0.2). Otherwise the player must be within Radius + 0.75 m
            // of the path swept since last frame, from _previous to Center.
            if (frontal ? delta.magnitude > Radius + 2.8f || Vector3.Dot(delta.normalized, _direction) < .2f :
                World.DistanceToSegment(position, _previous, Center) > Radius + .75f) continue;
            if (World.Blocked(Center, position, Root)) continue;
            _hit.Add(World.Id(player));
            Broadcast(HitEvent, [_direction], [World.Id(player), damage], null);
        }
    }
    /// <summary>
    /// Throws a bomb from the front upper part of the body, or from just above the centre if a wall
    /// cuts off that spot.
    /// </summary>
    private void ThrowAt(Vector3 target, bool impactSnap = true)
    {
        Vector3 origin = Center + _direction * (Radius * .65f) + Vector3.up * (BodyHeight * .45f);
        if (World.Blocked(Center + Vector3.up * .5f, origin, Root)) origin = Center + Vector3.up * .5f;
        // Flight time is the distance divided by 11, clamped to 0.55 to 1.4 s, so near throws
        // still arc and far ones stay quick.
        float time = Mathf.Clamp(Vector3.Distance(origin, target) / 11f, .55f, 1.4f);
        // Solves the arc under 9.81 m/s² gravity: the displacement over the time plus half g times
        // t upward. For example, at 11 m, t is 1 s and 4.905 m/s is added upward.
        Vector3 velocity = (target - origin) / time + Vector3.up * (.5f * 9.81f * time);
        if (BigBangBomb.Launch(origin, velocity, Root, 2.8f, impactSnap) != null) { LaunchedBombs++; _visuals?.TriggerMortarRecoil(1f); }
    }
    /// <summary>
    /// Throws count bombs in a fan 32 degrees apart, centred on the heading, skipping any whose
    /// start point is behind a wall. With count 3 the yaws are -32, 0 and 32. With 4 they are -48,
    /// -16, 16 and 48.
    /// </summary>
    private void LaunchClusterFan(Vector3 centerDir, int count, float speed, float fuse)
    {
        Vector3 flat = new Vector3(centerDir.x, 0, centerDir.z).normalized;
        if (flat.sqrMagnitude < .01f) flat = Vector3.forward;
        for (int i = 0; i < count; i++)
        {
            float yaw = (i - (count - 1) * .5f) * 32;
            Vector3 direction = Quaternion.Euler(0, yaw, 0) * flat;
            Vector3 origin = Center + direction * (Radius + .35f);
            if (World.Blocked(Center, origin, Root)) continue;
            if (BigBangBomb.Launch(origin, direction * speed + Vector3.up * 4.5f, Root, fuse, true) != null) LaunchedBombs++;
        }
    }
    /// <summary>
    /// Close-range burst: a shockwave reaching Radius + 6.5 m, a zero-damage blast at the centre,
    /// and an even ring of short-fuse bombs.
    /// </summary>
    private void Scatter()
    {
        EmitShockwave(Feet, Radius + 6.5f, 14, 32);
        BigBangBomb.Explode(Center, .9f, Root, Enemy, 0, 60);
        int count = BigBangRules.ScatterCount(_stage);
        float step = 360f / count;
        for (int i = 0; i < count; i++)
        {
            // The ring is rotated 18 degrees per stage, so bomb lanes change between phases.
            Vector3 direction = Quaternion.Euler(0, i * step + _stage * 18, 0) * Vector3.forward;
            Vector3 origin = Center + direction * (Radius + .4f);
            if (World.Blocked(Center, origin, Root)) continue;
            if (BigBangBomb.Launch(origin, direction * 5.8f + Vector3.up * 4.5f, Root, 1.45f, false) != null) LaunchedBombs++;
        }
    }
    /// <summary>
    /// Aims the wave using every living player's position. The BombEvent goes out right away for
    /// warning markers, while the real drops are queued 0.65 s later under the current cast.
    /// </summary>
    private void Bombard(int wave)
    {
        Vector3[] targets = World.Players.Where(World.Alive).Select(p => p.transform.position).ToArray();
        Vector3[] points = BigBangGround.Bombardment(Feet, _lastSeen, Root, wave, UltimateRange, targets);
        if (points.Length == 0) return;
        Broadcast(BombEvent, points, null, [BombWarning]);
        foreach (Vector3 point in points) _drops.Add((point, World.Now + .65, _cast, true));
    }
    /// <summary>
    /// Runs on every peer. Death, status and state events are applied even when inactive. The rest
    /// need Active. Each branch checks exact array lengths, value ranges and event age before
    /// acting.
    /// </summary>
    protected override void OnEvent(in MutationEvent e)
    {
        if (e.Kind == DeathEvent)
        {
            // The death display is created at most once and only for the exact DeathEvent shape:
            // one point, no ids and a value of exactly 3, no older than 3 s.
            if (DeathDisplay != null || e.Points.Length != 1 || e.Ids.Length != 0 || e.Values.Length != 1 ||
                e.Values[0] != 3f || e.Age > 3f) return;
            DeathDisplay = BigBangDeath.Create(this, e.Points[0], e.Time);
            return;
        }
        if (e.Kind == StatusEvent)
        {
            // Health must satisfy 0 ≤ current ≤ maximum ≤ 100000. Stage and flags are read only
            // from the four-id form, and stage is clamped to 0 to 2.
            if ((e.Ids.Length != 2 && e.Ids.Length != 4) || e.Points.Length != 0 || e.Values.Length != 0 ||
                e.Ids[1] < 1 || e.Ids[1] > 100000 || e.Ids[0] < 0 || e.Ids[0] > e.Ids[1]) return;
            _healthCurrent = e.Ids[0]; _healthMax = e.Ids[1];
            if (e.Ids.Length == 4) { _stage = Mathf.Clamp(e.Ids[2], 0, 2); _remoteStatusFlags = e.Ids[3]; }
            return;
        }
        if (e.Kind == StateEvent)
        {
            // State events are dropped if the action id is outside 0 to 22, the duration is
            // outside 0 to 40 s, or the event is more than 1 s older than its duration.
            if (e.Points.Length != 3 || e.Ids.Length != 1 || e.Values.Length != 1 ||
                e.Ids[0] < 0 || e.Ids[0] > 22 || e.Values[0] < 0 ||
                e.Values[0] > 40 || e.Age > e.Values[0] + 1) return;
            BigBangAction action = (BigBangAction)e.Ids[0];
            // After death, or while disabled, only the Dead state is accepted, so late state
            // events cannot bring a dead boss back into action.
            if ((Dead && action != BigBangAction.Dead) || (!isActiveAndEnabled && action != BigBangAction.Dead)) return;
            ClearMarkers(); _drive = Vector3.zero; _destination = e.Points[1];
            _direction = e.Points[2].sqrMagnitude > .01f ? e.Points[2].normalized : Vector3.forward;
            Action = action; _until = e.Time + e.Values[0];
            if (action is BigBangAction.HeadbuttTell or BigBangAction.RollTell or BigBangAction.SlamTell or
                BigBangAction.VolleyTell or BigBangAction.ScatterTell or BigBangAction.BreachTell or
                BigBangAction.BigBangTell)
            {
                // Telegraph radius by attack: Radius + 4.5 for the ultimate, a fixed 5.2 m at slam
                // and breach landings, Radius + 6.5 for scatter, and Radius + 2.2 otherwise. Slam
                // and breach markers go at the landing point; others go at the feet. Roll markers
                // also carry a direction arrow.
                float radius = action == BigBangAction.BigBangTell ? Radius + 4.5f :
                    (action == BigBangAction.SlamTell || action == BigBangAction.BreachTell) ? 5.2f :
                    action == BigBangAction.ScatterTell ? Radius + 6.5f : Radius + 2.2f;
                Vector3 position = action == BigBangAction.SlamTell || action == BigBangAction.BreachTell ? e.Points[1] : e.Points[0];
                Marker(position, radius, e.Time, e.Values[0], action == BigBangAction.RollTell ? _direction : Vector3.zero,
                    action == BigBangAction.SlamTell || action == BigBangAction.BreachTell);
                Cue(action == BigBangAction.BigBangTell ? 2 : 0);
            }
            if (action == BigBangAction.Volley) _visuals?.TriggerMortarRecoil(1f);
            if (action is BigBangAction.Airborne or BigBangAction.BreachLeap) { Cue(1); _bang.anim.GetComponent<Animator>()?.SetTrigger("jump"); }
            else if (action == BigBangAction.Recover) _bang.anim.GetComponent<Animator>()?.SetTrigger("land");
            // Dead and Spawn cancel pending drops and hand motion back to the native body.
            if (action is BigBangAction.Dead or BigBangAction.Spawn) { _cast++; _drops.Clear(); RestoreMotion(); }
            return;
        }
        if (!Active) return;
        if (e.Kind == BombEvent && e.Ids.Length == 0 && e.Points.Length is > 0 and <= 8 &&
            e.Values.Length == 1 && e.Values[0] is >= 1 and <= 4 && e.Age < e.Values[0] + 1)
        {
            // Only bomb points within 43 m of this boss get markers. Their lifetime covers the
            // warning plus the 0.65 s delay before the drop.
            foreach (Vector3 point in e.Points)
                if (Vector3.Distance(point, Center) <= 43f) Marker(point, 3.6f, e.Time, e.Values[0] + .65f, Vector3.zero, true);
        }
        else if (e.Kind == ImpactEvent && e.Points.Length == 1 && e.Ids.Length == 0 && e.Values.Length == 1 &&
                 e.Values[0] is > 0 and <= 2.2f && e.Age < 1)
        {
            // Impact size sets damage: 1.3 or more gives 55, 0.7 or less gives 28, otherwise 42.
            // The headbutt's 0.55 gives 28, the wall slam's 1.15 and breach's 1.25 give 42, and
            // the jump slam's 1.55 gives 55.
            int damage = e.Values[0] >= 1.3f ? 55 : e.Values[0] <= .7f ? 28 : 42;
            BigBangBomb.Explode(e.Points[0] + Vector3.up * .2f, e.Values[0], Root, Enemy, damage, 100);
            _bang.anim.GetComponent<Animator>()?.SetTrigger("land");
            Cue(e.Values[0] <= .7f ? 4 : 3);
        }
        else if (e.Kind == HitEvent && e.Ids.Length == 2 && e.Points.Length == 1 && e.Values.Length == 0 &&
                 BigBangRules.ValidAttackDamage(e.Ids[1]) && e.Age < .7f)
        {
            PlayerAvatar player = World.Player(e.Ids[0]);
            // Only the peer that owns the hit player applies damage and knockback, so each hit is
            // applied once.
            if (player == null || !World.IsLocal(player)) return;
            World.Hurt(player, e.Ids[1], Enemy);
            if (Native.Read<PlayerTumble>(Native.AvatarTumble, player) is { } tumble &&
                Native.Read<Rigidbody>(Native.TumbleBody, tumble) is { } body)
            {
                tumble.TumbleRequest(true, false); tumble.TumbleOverrideTime(2);
                // The single point here is the attack direction, not a position. The push is 8
                // along it plus 3.5 upward, scaled by the tumble body's mass.
                tumble.TumbleForce((e.Points[0].normalized * 8 + Vector3.up * 3.5f) * body.mass);
            }
        }
        else if (e.Kind == ShockwaveEvent && e.Points.Length == 1 && e.Ids.Length == 2 && e.Values.Length == 2 &&
                 e.Ids[0] > 0 && BigBangRules.ValidAttackDamage(e.Ids[1]) &&
                 e.Values[0] is >= 2 and <= 24 && e.Values[1] is >= 4 and <= 30 && e.Age < 1.5f)
        {
            // Add returns false for a serial already seen, so each shockwave is spawned once per
            // peer.
            if (!_shockwaveSeen.Add(e.Ids[0])) return;
            ShockwaveCount++;
            Spawn<BigBangShockwave>("shockwave").Begin(e.Points[0], e.Values[0], e.Values[1], e.Ids[1], e.Time, Root, Enemy);
        }
        else if (e.Kind == NovaEvent && e.Points.Length is > 0 and <= 24 && e.Ids.Length == 1 &&
                 e.Values.Length == 1 && e.Values[0] is >= .3f and <= 2.5f && e.Age < 2f)
        {
            NovaCount++;
            foreach (Vector3 point in e.Points) Marker(point, 1.5f, e.Time, e.Values[0] + .6f, Vector3.zero);
            Cue(6);
        }
        else if (e.Kind == PhaseEvent && e.Points.Length == 1 && e.Ids.Length == 1 &&
                 e.Ids[0] is >= 0 and <= 2 && e.Values.Length == 1 && e.Values[0] is >= .5f and <= 4 &&
                 e.Age < 2f)
        {
            // Clients also learn the new stage from this event, before the next status update.
            _stage = e.Ids[0];
            Cue(5);
            Marker(e.Points[0], Radius + 5, e.Time, e.Values[0], Vector3.zero);
        }
    }

    /// <summary>
    /// Spawns a ground warning and tracks it so ClearMarkers and the null prune in Tick can manage
    /// it.
    /// </summary>
    private void Marker(Vector3 position, float radius, double born, float duration, Vector3 arrow, bool skyDrop = false)
    {
        var marker = Spawn<BigBangMarker>("danger model");
        marker.Configure(position, radius, born, duration, arrow, skyDrop); _markers.Add(marker);
    }
    /// <summary>
    /// Picks a fallback sound per cue number, then plays a variant keyed by the cue that falls back
    /// to it at the boss centre.
    /// </summary>
    private void Cue(int cue)
    {
        Sound fallback = cue switch
        {
            1 => _bang.anim.soundJumpSFX,
            2 => _bang.anim.soundExplosionTell,
            3 => _bang.anim.soundLandSFX,
            4 => NativeSounds.Variant("bigbang:bite", () => _bang.anim.soundImpactHeavy, .72f, 1.15f),
            5 => NativeSounds.Variant("bigbang:phase", () => NativeSounds.EnemyPart<EnemySlowWalkerAnim>()?.sfxNoticeVoice, .62f, 1.25f) ?? _bang.anim.soundExplosionTell,
            6 => NativeSounds.Variant("bigbang:nova", () => NativeSounds.EnemyPart<EnemyBeamer>()?.laser?.soundLaserStart, .76f, 1) ?? _bang.anim.soundFuseIgnite,
            _ => _bang.anim.soundFuseTell,
        };
        // Copies the value into a local so the lambda reads this exact sound.
        var sound = fallback;
        NativeSounds.Play(NativeSounds.Variant("bigbang:" + cue, () => sound, .65f, 1.2f), Center, 1f);
    }
    /// <summary>
    /// Native health's death start leads here. It runs once per life on the host, stops effects and
    /// motion, and broadcasts the 3 s death display event.
    /// </summary>
    private void BeginDeath()
    {
        if (_deathSent || !Host || Health == null) return;
        _deathSent = true;
        CancelEffects();
        RestoreMotion();
        Broadcast(DeathEvent, [Feet], null, [3f]);
    }

    /// <summary>Transitions from native death into the reward-only orbital display.</summary>
    internal void FinishDeath()
    {
        // Runs once. It ensures the death broadcast was sent, puts every peer in Dead, replaces
        // the native valuable drop with the raid orb, and despawns the enemy.
        if (_deathRequested || !Host || Health == null) return;
        _deathRequested = true;
        BeginDeath();
        Broadcast(StateEvent, [Feet, Feet, Vector3.forward], [(int)BigBangAction.Dead], [0f]);
        // Turns off the native valuable spawn on health so the orb below is the only reward.
        HarmonyLib.AccessTools.Field(typeof(EnemyHealth), "spawnValuable").SetValue(Health, false);
        // The orb is placed 0.5 m above measured floor, or above the feet if no floor is found.
        Vector3 position = BigBangGround.Floor(Feet + Vector3.up, Root, out Vector3 measured)
            ? measured + Vector3.up * .5f : Feet + Vector3.up * .5f;
        GameObject prefab = AssetManager.instance.enemyValuableBig;
        int life = _life;
        bool delivered = false;
        // Host-only and one-shot. Multiplayer creates a room object carrying reward data;
        // single-player instantiates locally. A failed creation logs and leaves delivered false.
        void Deliver()
        {
            if (delivered || !World.Host) return;
            GameObject orb = SemiFunc.IsMultiplayer()
                ? PhotonNetwork.InstantiateRoomObject("Valuables/" + prefab.name, position, Quaternion.identity, 0, Core.MutantOrbReward.Data(16))
                : UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
            if (orb == null) { Log.Error("Big Bang could not create its native raid reward."); return; }
            delivered = true;
            // Sets _orbDropped only if no new life has begun since death started.
            if (life == _life) _orbDropped = true;
            Core.MutantOrbReward.Mark(orb, 16);
        }
        IEnumerator Fallback()
        {
            yield return new WaitForSeconds(6.5f);
            Deliver();
        }
        // The death display releases the orb when it is ready. Without one, a 6.5 s fallback runs
        // through MutationSceneRoutines on the scene rather than on this component, which is
        // despawned on the next line.
        if (DeathDisplay != null) DeathDisplay.ReleaseOrb(Deliver);
        else MutationSceneRoutines.Run(Fallback(), gameObject.scene);
        Root.GetComponent<EnemyParent>().Despawn();
    }
    /// <summary>
    /// Clears spawned effects along with the marker list.
    /// </summary>
    private void ClearMarkers()
    {
        ClearEffects();
        _markers.Clear();
    }
    /// <summary>
    /// Raising _cast invalidates queued drops, and clearing the list drops any that remain, so
    /// nothing from an earlier cast fires later.
    /// </summary>
    private void CancelEffects()
    {
        _cast++;
        _drops.Clear();
        ClearMarkers();
        _drive = Vector3.zero;
    }
    /// <summary>Turns native hammer/jar stuns into a defensive actor state.</summary>
    protected override void Interrupted()
    {
        CancelEffects();
        RestoreMotion();
        if (Dead || _bang == null) return;
        EnemyStateStunned state = Native.Read<EnemyStateStunned>(Native.EnemyStunState, Enemy);
        // The host shortens the native stun timer to the stage's maximum, so a long stun cannot
        // keep the boss down.
        if (Host && state != null && StunTimerField?.GetValue(state) is float remaining)
        {
            float maximum = BigBangRules.MaxStunSeconds(_stage);
            if (remaining > maximum) StunTimerField.SetValue(state, maximum);
        }
        Action = BigBangAction.Stunned;
        _bang.currentState = EnemyBang.State.Stunned;
        _nextDecision = World.Now + 1;
    }
    internal void NativePose()
    {
        if (_bang == null) return;
        // Maps host movement to a native state for animation: Stunned when stunned, Charge while
        // _drive is over about 0.32 m/s, otherwise Spawn.
        _bang.currentState = Enemy != null && Enemy.IsStunned() ? EnemyBang.State.Stunned :
            _drive.sqrMagnitude > .1f ? EnemyBang.State.Charge : EnemyBang.State.Spawn;
        if ((Action == BigBangAction.Airborne || Action == BigBangAction.BreachLeap) && _body != null)
            _bang.anim.GetComponent<Animator>()?.SetBool("falling", _body.linearVelocity.y < 0);
    }

    /// <summary>Supplies procedural animation data after native Banger arm IK.</summary>
    private void LateUpdate()
    {
        if (_visuals == null || _bang == null || Dead || Faulted) return;
        Vector3 facing = _body != null ? _body.rotation * Vector3.forward : transform.forward;
        // Only the host knows the target, so clients look at a point 6 m ahead.
        Vector3? focus = Host && _target != null ? World.Chest(_target) : Center + facing * 6;
        _visuals.UpdatePose(Action, _stage, Time.deltaTime, facing, focus,
            IsSuperArmored, Action == BigBangAction.Stunned, IsCoreExposed);
    }

    /// <summary>
    /// Releases the HUD and death hook, then restores motion settings and the saved mass, stun and
    /// impact-hurt values.
    /// </summary>
    private void OnDestroy()
    {
        BigBangHud.Unregister(this);
        if (Health != null) Health.onDeathStart.RemoveListener(BeginDeath);
        RestoreMotion();
        RestoreBossDefaultsOnDestroy();
    }
    /// <summary>
    /// Binds the rigidbody lazily, since it may not exist yet at Setup. The first time, it saves
    /// the original gravity, constraints, collision mode and mass before forcing a 45 kg mass.
    /// </summary>
    private bool BindBody()
    {
        if (_body != null) return true;
        _body = Native.Read<Rigidbody>(Native.RigBody, _rig);
        if (_body == null) return false;
        _oldGravity = _body.useGravity;
        _oldConstraints = _body.constraints;
        _oldCollision = _body.collisionDetectionMode;
        _oldMass = _body.mass;
        _oldMassOriginal = _physical != null ? _physical.massOriginal : _oldMass;
        _body.mass = 45f;
        if (_physical != null) _physical.massOriginal = 45f;
        MeasureBody();
        _previous = Center;
        _progressPosition = Center;
        _desiredFacing = Vector3.ProjectOnPlane(_body.rotation * Vector3.forward, Vector3.up);
        if (_desiredFacing.sqrMagnitude < .01f) _desiredFacing = Vector3.forward;
        _desiredFacing.Normalize();
        return true;
    }

    /// <summary>
    /// Makes the boss effectively ungrabbable (999 grab force) and turns off grab stun, mass
    /// override, fall stun and impact damage, saving the fields that are restored later.
    /// </summary>
    private void ConfigureBossPoise()
    {
        if (_rig == null) return;
        GrabForce force = ScriptableObject.CreateInstance<GrabForce>();
        force.amount = 999f;
        force.hideFlags = HideFlags.HideAndDontSave;
        _oldStunMassOverride = _rig.stunMassOverride;
        _oldImpactHurt = Health != null && Health.impactHurt;
        _rig.grabForceNeeded = force;
        _rig.grabStun = false;
        _rig.grabOverride = false;
        _rig.stunMassOverride = false;
        _rig.stunFromFall = false;
        if (Health != null) Health.impactHurt = false;
    }
    /// <summary>
    /// SyncTransforms makes the bounds reflect the latest scale and position. The radius is 85% of
    /// the larger horizontal extent, clamped to 0.45 to 2.5 m. For example, extents of 1.7 and 1.2
    /// give 1.445 m.
    /// </summary>
    private void MeasureBody()
    {
        Physics.SyncTransforms();
        Bounds bounds = RailgunPhysics.Bounds(_physical);
        Radius = Mathf.Clamp(Mathf.Max(bounds.extents.x, bounds.extents.z) * .85f, .45f, 2.5f);
        BodyHeight = Mathf.Clamp(bounds.size.y, .8f, 5);
        _footOffset = Mathf.Clamp(Center.y - bounds.min.y, .2f, BodyHeight);
    }
    /// <summary>
    /// Keeps the current spot if it has floor and clearance. Otherwise, at most every 3 s, it tries
    /// level points within 70 m, nearest first, and teleports the physics object, body and nav
    /// agent together onto the first fitting floor.
    /// </summary>
    private bool TryPlaceInRoom()
    {
        if (BigBangGround.Floor(Feet + Vector3.up * .4f, Root, out var floor) &&
            BigBangGround.Clearance(floor, Radius, BodyHeight, Root, false)) return true;
        if (World.Now < _placeRetry) return false;
        _placeRetry = World.Now + 3;
        foreach (LevelPoint candidate in BigBangGround.LevelPoints().Where(p => p != null)
            .OrderBy(p => (p.transform.position - Center).sqrMagnitude))
        {
            Vector3 source = candidate.transform.position;
            if (Vector3.Distance(source, Center) > 70) continue;
            if (BigBangGround.Floor(source, Root, out var destination) && BigBangGround.Clearance(destination, Radius, BodyHeight, Root, false))
            {
                _physical.Teleport(destination + Vector3.up * _footOffset, _body.rotation);
                _body.position = destination + Vector3.up * _footOffset;
                _nav.Warp(destination, true); _body.linearVelocity = Vector3.zero;
                return true;
            }
        }
        Log.Once("bigbang:no-clearance:" + GetInstanceID(), "Big Bang is waiting for a room with sufficient floor and ceiling clearance.");
        return false;
    }
    /// <summary>
    /// Tries up to 24 random level points between 5 and 24 m away, taking the first with floor and
    /// clearance.
    /// </summary>
    private Vector3 PatrolPoint()
    {
        foreach (LevelPoint candidate in BigBangGround.LevelPoints().Where(p => p != null && Vector3.Distance(p.transform.position, Feet) is > 5 and < 24)
            .OrderBy(_ => UnityEngine.Random.value).Take(24))
            if (BigBangGround.Floor(candidate.transform.position, Root, out Vector3 point) &&
                BigBangGround.Clearance(point, Radius, BodyHeight, Root, true)) return point;
        // Returning the feet puts the goal within 1.8 m, so the Patrol case picks again on the
        // next tick.
        return Feet;
    }
    /// <summary>
    /// Sets _drive toward the destination along a navmesh path. The path is recomputed every 0.65 s
    /// or when the goal moves over 2 m. Corners within max(0.95, 1.15 × Radius) count as reached.
    /// </summary>
    private void MoveToward(Vector3 destination, float speed)
    {
        _drive = Vector3.zero;
        if (World.Now >= _pathAt || Vector3.Distance(destination, _pathGoal) > 2)
        {
            _pathAt = World.Now + .65; _pathGoal = destination; _corner = 0; _corners = [];
            // Uses the agent's type and area mask when there is an agent, otherwise all areas.
            var filter = _agent != null
                ? new NavMeshQueryFilter { agentTypeID = _agent.agentTypeID, areaMask = _agent.areaMask }
                : new NavMeshQueryFilter { areaMask = NavMesh.AllAreas };
            var path = new NavMeshPath();
            if (NavMesh.SamplePosition(Feet, out var source, 2.5f, filter) &&
                NavMesh.SamplePosition(destination, out var target, 3.5f, filter) &&
                NavMesh.CalculatePath(source.position, target.position, filter, path) &&
                path.status != NavMeshPathStatus.PathInvalid && path.corners.Length > 0)
                _corners = path.corners;
            else
            {
                // Fall back to every navmesh area so blocked destinations can still be pursued.
                path = new NavMeshPath();
                if (NavMesh.SamplePosition(Feet, out source, 2.5f, -1) &&
                    NavMesh.SamplePosition(destination, out target, 3.5f, -1))
                    NavMesh.CalculatePath(source.position, target.position, -1, path);
                if (path.status != NavMeshPathStatus.PathInvalid && path.corners.Length > 0)
                    _corners = path.corners;
            }
        }
        float cornerReach = Mathf.Max(.95f, Radius * 1.15f);
        float reachSquared = cornerReach * cornerReach;
        while (_corner < _corners.Length && Vector3.ProjectOnPlane(_corners[_corner] - Feet, Vector3.up).sqrMagnitude < reachSquared) _corner++;
        Vector3 toward = _corner < _corners.Length ? Vector3.ProjectOnPlane(_corners[_corner] - Feet, Vector3.up) :
            Vector3.ProjectOnPlane(destination - Feet, Vector3.up);
        if (toward.sqrMagnitude < .08f) return;
        Vector3 direction = toward.normalized;
        Face(direction);
        // Prefers a sliding step that keeps the body clear. Otherwise it creeps at 55% speed if
        // the floor ahead is within 0.75 m in height and nothing blocks at 0.9 m height. Failing
        // both, it stands still and adds to stuck time.
        if (BigBangGround.TrySlideStep(Feet, direction, speed, Radius, BodyHeight, Root, out Vector3 step))
        {
            _drive = step * speed;
            Face(step);
        }
        else if (BigBangGround.Floor(Feet + direction * Mathf.Min(.65f, Radius), Root, out Vector3 next) &&
            Mathf.Abs(next.y - Feet.y) <= .75f &&
            !World.Blocked(Feet + Vector3.up * .9f, Feet + Vector3.up * .9f + direction * (Radius + .35f), Root))
            _drive = direction * (speed * .55f);
        else { _drive = Vector3.zero; _stuckSeconds += Time.deltaTime; }
        // Every 1.2 s, moving less than 0.45 m adds the whole interval to stuck time and forces a
        // repath. Real progress resets stuck time to zero.
        if (World.Now - _progressAt > 1.2)
        {
            if (Vector3.Distance(Center, _progressPosition) < .45f) { _stuckSeconds += (float)(World.Now - _progressAt); _pathAt = 0; }
            else _stuckSeconds = 0;
            _progressAt = World.Now; _progressPosition = Center;
        }
    }
    /// <summary>
    /// Sets _drive straight along a flat direction. It returns false for a near-zero direction, or
    /// when checkClear finds the lookahead blocked. The lookahead is max(0.55, 0.16 × speed): for
    /// example 1.6 m at 10 m/s.
    /// </summary>
    private bool MoveStraight(Vector3 direction, float speed, bool checkClear = true)
    {
        Vector3 move = new Vector3(direction.x, 0, direction.z);
        if (move.sqrMagnitude < .001f) return false;
        move.Normalize();
        if (checkClear)
        {
            float lookahead = Mathf.Max(.55f, speed * .16f);
            if (!BigBangGround.ClearSegment(Feet, Feet + move * lookahead, Radius, BodyHeight, Root, false, true, false))
            { _drive = Vector3.zero; return false; }
        }
        _drive = move * speed;
        Face(move);
        return true;
    }
    /// <summary>
    /// Stores only the flat facing. Near-vertical or zero directions keep the previous facing.
    /// </summary>
    private void Face(Vector3 direction)
    {
        direction.y = 0;
        if (direction.sqrMagnitude < .01f) return;
        _desiredFacing = direction.normalized;
    }
    /// <summary>
    /// Succeeds only when the point has floor with clearance and a multi-arc leap from the bounds
    /// centre to it is found. flightTime defaults to 0.85 s otherwise.
    /// </summary>
    private bool TrySlam(Vector3 point, out Vector3 landing, out Vector3 velocity, out float flightTime)
    {
        landing = default; velocity = default; flightTime = .85f;
        if (!BigBangGround.Floor(point, Root, out landing) ||
            !BigBangGround.Clearance(landing, Radius, BodyHeight, Root, true)) return false;
        return BigBangGround.TryMultiArc(RailgunPhysics.Bounds(_physical).center, landing, _footOffset, Radius, BodyHeight, Root, out velocity, out flightTime);
    }
    /// <summary>
    /// Turns toward _desiredFacing at a capped rate each fixed step and copies the result to the
    /// transform and the native rotation parts, so the native visuals follow without lag.
    /// </summary>
    private void ApplyFixedRotation()
    {
        if (_body == null || _desiredFacing.sqrMagnitude < .01f) return;
        Quaternion target = Quaternion.LookRotation(_desiredFacing, Vector3.up);
        // Turn rate in degrees per second: 32 while rolling, so the roll is hard to steer; 320 for
        // headbutt and nova aiming; 220 otherwise.
        float speed = Action == BigBangAction.Roll ? 32 :
            Action is BigBangAction.HeadbuttTell or BigBangAction.Headbutt or BigBangAction.NovaTell ? 320 : 220;
        Quaternion next = Quaternion.RotateTowards(_body.rotation, target, speed * Time.fixedDeltaTime);
        _body.MoveRotation(next);
        // Clear direct torque between discrete turn inputs.
        _body.angularVelocity = Vector3.zero;
        transform.rotation = next;
        if (_bang != null)
        {
            if (_bang.rotationTransform != null) _bang.rotationTransform.rotation = next;
            if (_bang.horizontalRotationSpring != null) Native.SnapSpring(_bang.horizontalRotationSpring, next);
        }
    }
    /// <summary>
    /// Reapplied each fixed step: a 45 kg mass, grab disabled with any grabbing player shaken off,
    /// and action-based damage resistance.
    /// </summary>
    private void EnforceBossPhysics()
    {
        if (_physical != null)
        {
            // Native body updates otherwise restore the computed armored mass.
            _physical.massOriginal = 45;
            _physical.OverrideMass(45, .35f);
            _physical.OverrideGrabDisable(.3f);
            if (_physical.playerGrabbing.Count > 0) Native.TriggerGrabReleaseShake(_rig);
        }
        _body.mass = 45;
        if (Health != null)
        {
            // The resistance override is renewed for 0.25 s each step while non-zero. When it
            // drops to zero it is cleared once and not again.
            float resistance = BigBangRules.DamageResistanceFor(Action, IsCoreExposed);
            if (Mathf.Abs(resistance) > .001f)
            {
                Health.OverrideDamageResistance(resistance, .25f);
                _wasResistanceOverridden = true;
            }
            else if (_wasResistanceOverridden)
            {
                Health.OverrideDamageResistance(0, 0);
                _wasResistanceOverridden = false;
            }
        }
    }

    /// <summary>
    /// Host-side physics driver. Each step it holds native movement off for a short time, blocks
    /// stuns while armoured, applies its own gravity and rotation, smashes obstacles while moving,
    /// and eases horizontal velocity toward _drive.
    /// </summary>
    private void FixedUpdate()
    {
        // Nothing runs until Tick has initialised the boss, and the body must be dynamic.
        if (!Host || Dead || Faulted || !_spawnReady || _body == null || _body.isKinematic) return;
        Guard("raid movement", () =>
        {
            EnforceBossPhysics();
            if (!Active) return;
            // Marks that the body settings are overridden, so RestoreMotion knows to put them
            // back.
            _motionLease = true;
            // Banger motion is owned by this driver during the raid. Keep the
            // native AI/body system bound for animation and effects, but stop
            // it from rotating or supplying forces underneath the boss update.
            _nav.Stop(.25f);
            _rig.DisableFollowPosition(.25f, 10);
            _rig.DisableFollowRotation(.25f, 10);
            _rig.DeactivateCustomGravity(.25f);
            Native.RigWarpDisable?.SetValue(_rig, .4f);
            EnemyStateStunned stunState = Native.Read<EnemyStateStunned>(Native.EnemyStunState, Enemy);
            // While super-armoured or stun-immune, the native stun state is disabled for 0.25 s
            // and renewed each step.
            if (stunState != null && (BigBangRules.HasSuperArmor(Action) || World.Now < _stunImmuneUntil))
                stunState.OverrideDisable(.25f);
            // Built-in gravity is turned off and replaced by an equal downward acceleration.
            // Rotation is locked to yaw only.
            _body.useGravity = false;
            _body.constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
            _body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            _body.AddForce(Vector3.down * 9.81f, ForceMode.Acceleration);
            ApplyFixedRotation();
            if (Action is BigBangAction.Investigate or BigBangAction.Pursue or BigBangAction.Headbutt or
                BigBangAction.Roll or BigBangAction.BreachLeap)
                SmashBlockingObstacles();
            // Airborne and breach leaps keep their launch velocity. Otherwise only horizontal
            // velocity moves toward _drive, and vertical velocity is left to gravity.
            if (Action is not (BigBangAction.Airborne or BigBangAction.BreachLeap))
            {
                Vector3 current = _body.linearVelocity;
                Vector3 target = new(_drive.x, current.y, _drive.z);
                // Acceleration in m/s²: 34 while rolling, 42 while headbutting, 24 otherwise. With
                // a 0.02 s fixed step, 24 changes velocity by 0.48 m/s per step.
                float response = Action == BigBangAction.Roll ? 34 :
                    Action == BigBangAction.Headbutt ? 42 : 24;
                _body.linearVelocity = Vector3.MoveTowards(current, target,
                    response * Time.fixedDeltaTime);
            }
            // Pauses the native spawned timer for 3 s, renewed every step while the boss is
            // driven.
            Root.GetComponent<EnemyParent>().SpawnedTimerPause(3f);
        });
    }
    /// <summary>
    /// Acts only while motion is leased, restoring the saved gravity, constraints and collision
    /// mode.
    /// </summary>
    private void RestoreMotion()
    {
        if (!_motionLease || _body == null) return;
        _motionLease = false;
        _body.useGravity = _oldGravity;
        _body.constraints = _oldConstraints;
        _body.collisionDetectionMode = _oldCollision;
        _drive = Vector3.zero;
    }
    /// <summary>
    /// Values of zero or less mean nothing was captured, so mass is left alone.
    /// </summary>
    private void RestoreBossDefaultsOnDestroy()
    {
        if (_body != null && _oldMass > 0) _body.mass = _oldMass;
        if (_physical != null && _oldMassOriginal > 0) _physical.massOriginal = _oldMassOriginal;
        if (_rig != null) _rig.stunMassOverride = _oldStunMassOverride;
        if (Health != null) Health.impactHurt = _oldImpactHurt;
    }
    /// <summary>
    /// Every 0.14 s, checks a sphere just ahead of the body and smashes or pushes anything in it.
    /// </summary>
    private void SmashBlockingObstacles()
    {
        if (World.Now < _nextSmash) return;
        _nextSmash = World.Now + .14;
        Vector3 center = Center + _desiredFacing * (Radius * .7f);
        // Only colliders on the props, cart and hinge layers are gathered, and triggers are
        // ignored.
        int count = Physics.OverlapSphereNonAlloc(center, Radius * 1.15f, SmashBuffer, Layers.PropsCartHinge, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            Collider collider = SmashBuffer[i];
            if (collider == null || collider.transform.IsChildOf(Root)) continue;
            PhysGrabHinge hinge = collider.GetComponentInParent<PhysGrabHinge>();
            // Intact hinges, neither broken nor dead, are destroyed outright with a small camera
            // shake.
            if (hinge != null && !Native.Get(Native.HingeBroken, hinge, false) && !Native.Get(Native.HingeDead, hinge, false))
            {
                hinge.DestroyHinge();
                GameDirector.instance?.CameraShake?.ShakeDistance(4.5f, 4, 14, center, .18f);
                continue;
            }
            PhysGrabObject physical = collider.GetComponentInParent<PhysGrabObject>();
            // Kinematic bodies, enemies and tumbling players are skipped, so only loose objects
            // get pushed.
            if (physical == null || physical.rb == null || physical.rb.isKinematic ||
                physical.GetComponent<EnemyRigidbody>() != null || physical.GetComponent<PlayerTumble>() != null) continue;
            Vector3 away = Vector3.ProjectOnPlane(physical.centerPoint - Center, Vector3.up);
            away = away.sqrMagnitude > .04f ? away.normalized : _desiredFacing;
            // An impulse of 11 outward plus 4.5 upward. Objects almost directly at the centre are
            // pushed along the facing instead.
            physical.rb.AddForce(away * 11 + Vector3.up * 4.5f, ForceMode.Impulse);
        }
    }
}
