/*
 * Runs a carry-and-throw brute on top of the game's valuable-thrower enemy. The host drives the
 * native state machine through SetState, and the internal state methods move a chosen enemy
 * through pick, approach, lift, aim and throw. The alternative attack is a leap: StartLeapWindup,
 * then StepLeapTick, then LaunchLeap. FixedUpdate steers the flight, and FinishLeapSlam restores
 * the borrowed body settings through RestoreLeapLease. Every visible or harmful effect is sent
 * with Broadcast and replayed in OnEvent on each peer, where damage only touches players local to
 * that peer. After every third throw or slam the brute switches to Leave.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using Lorrato.MergedEnemyMod;
using Lorrato.MutantEnemies.Core;

namespace Lorrato.MutantEnemies.Mutations;

// HERCULES — carry-throw brute: picks the enemy nearest the player (not merely itself),
// walks over, grabs + lifts it, then throws it at the player along a telegraphed arc.
// Otherwise it leap-slams the player; the slam hurts, tumbles and shoves loose props.
public sealed class Hercules : Mutation
{
    /// <summary>
    /// Id, tint and title are exposed internally, and the tint also feeds AuraColor below.
    /// </summary>
    internal const int Id = 50;
    internal static readonly Color32 Tint = new(218, 86, 44, 255); // Hercules Orange
    internal const string Title = "Hercules";

    /// <summary>
    /// Event kind codes sent with Broadcast and matched in OnEvent. ClearEvent is checked before
    /// the age filter there, so a clear is never thrown away as stale.
    /// </summary>
    private const int CarryStartEvent = 1;
    private const int ThrowAimEvent = 2;
    private const int ThrowLaunchEvent = 3;
    private const int ThrowHitPlayerEvent = 4;
    private const int LeapWindupEvent = 5;
    private const int LeapLaunchEvent = 6;
    private const int LeapTrackEvent = 7;
    private const int SlamImpactEvent = 8;
    private const int ClearEvent = 9;

    /// <summary>
    /// Registry of live components. Setup adds each one, OnDestroy removes it, and Prune drops
    /// entries Unity already destroyed.
    /// </summary>
    private static readonly HashSet<Hercules> Instances = new();
    /// <summary>
    /// Keyed by the candidate enemy's instance ID, with the World.Now time until which
    /// IsValidCandidate rejects it. A failed approach or grab sets 3 s, a completed throw sets 4.5
    /// s, and ResetLifeState clears them all.
    /// </summary>
    private readonly Dictionary<int, double> _throwCooldowns = new();
    /// <summary>
    /// Per-player last position and smoothed flat velocity, keyed by World.Id and filled every Tick
    /// by TrackPlayerVelocities. The velocity leads throw and leap targets.
    /// </summary>
    private readonly Dictionary<int, Vector3> _lastPlayerPos = new();
    private readonly Dictionary<int, Vector3> _playerVel = new();
    /// <summary>
    /// Shared scratch buffer for the slam overlap query, so at most 48 colliders are shoved per
    /// slam.
    /// </summary>
    private static readonly Collider[] PropOverlaps = new Collider[48];
    /// <summary>
    /// Starts true so the first Tick seen while not Gone runs ResetLifeState.
    /// </summary>
    private bool _wasGone = true;

    public override string MutationName => Title;
    protected override Color? AuraColor => (Color)Tint;
    protected override float HealthScale => 1.35f;

    /// <summary>
    /// Components cached in Setup. Any of them may be null, so every use checks first.
    /// </summary>
    private EnemyValuableThrower _native;
    private EnemyRigidbody _rig;
    private Rigidbody _body;
    private PhysGrabObject _physical;
    private EnemyNavMeshAgent _nav;
    private NavMeshAgent _agent;
    private EnemyGrounded _grounded;
    private EnemyJump _jump;
    private HerculesModelRig _rigArt;
    private HerculesTelegraphVisual _visual;
    private HerculesLandingSensor _landingSensor;

    /// <summary>
    /// The enemy picked for a throw, from ChooseAction until the throw or an abort. _carried only
    /// exists once BeginCarry has succeeded.
    /// </summary>
    private Enemy _monsterTarget;
    private HerculesThrownMonster _carried;
    private Vector3 _approachPoint;
    /// <summary>
    /// All timers below are absolute World.Now seconds; 0 means not set where the code tests for
    /// it.
    /// </summary>
    private double _seekUntil;
    private double _nextSearchAt;
    private double _liftUntil;
    private double _throwWindupUntil;
    private double _throwFallbackAt;
    private double _nextAimSyncAt;
    private double _postThrowUntil;
    private double _closeChaseStartedAt;
    private bool _throwExecuted;
    /// <summary>
    /// Completed throws and slams in this cycle. On the third, the brute leaves and the count
    /// returns to 0.
    /// </summary>
    private int _attacks;

    // Leap slam locomotion state.
    private int _leapStage; // 0 none, 1 windup, 2 airborne
    /// <summary>
    /// _nextLeapAllowedAt gates ChooseAction, _leapDeadline forces a landing, and _recoverUntil
    /// holds still after a slam.
    /// </summary>
    private double _nextLeapAllowedAt;
    private double _leapWindupUntil;
    private double _leapTakeoffAt;
    private double _leapDeadline;
    private double _recoverUntil;
    private double _nextTrackSyncAt;
    private float _leapPlannedFlight;
    private Vector3 _leapTargetGround;
    /// <summary>
    /// Set by ContactGround from a floor-like contact. Vector3.zero in _contactFloor means no
    /// recorded contact.
    /// </summary>
    private bool _groundContact;
    private Vector3 _contactFloor;
    /// <summary>
    /// Lease flag: true from LaunchLeap until RestoreLeapLease, which puts the saved gravity and
    /// collision mode back.
    /// </summary>
    private bool _leaseActive;
    private bool _oldUseGravity;
    private CollisionDetectionMode _oldCollisionMode;

    // Client-side telegraph visuals (ground ring + arc). Host broadcasts only.
    private int _clientVisualMode; // 0 none, 1 arc, 2 leap ring
    /// <summary>
    /// Written only in OnEvent. _clientVisualUntil makes the telegraph hide by itself if updates
    /// stop arriving.
    /// </summary>
    private Vector3 _clientArcStart;
    private Vector3 _clientArcApex;
    private Vector3 _clientArcEnd;
    private Vector3 _clientRingCenter;
    private bool _clientRingLocked;
    private float _clientVisualProgress;
    private double _clientVisualUntil;

    // Live counters.
    internal int ThrowsLaunchedCount { get; private set; }
    internal int LeapsLaunchedCount { get; private set; }
    internal int SlamsLandedCount { get; private set; }
    internal int ThrownMonsterHitsCount { get; private set; }

    /// <summary>
    /// Runs the callback inside Guard under a fixed label.
    /// </summary>
    internal void NativeAction(Action action) => Guard("native Hercules hook", action);

    internal Transform OwnerRoot => Root;

    /// <summary>
    /// Gate for every host-side attack method: host, active, enemy present, not stunned and not
    /// dead.
    /// </summary>
    internal bool Ready => Host && Active && Enemy != null && !Enemy.IsStunned() && !Dead;

    // True while committed to a grab-throw attempt or a leap-slam is mid-window.
    internal bool BusyCarryingOrLeaping => _carried != null || _leapStage != 0;

    internal int LeapStage => _leapStage;
    /// <summary>
    /// True only while the handle is still in the Carry stage, so a launched enemy no longer counts
    /// as carried.
    /// </summary>
    internal bool IsCarryingMonster => _carried != null && _carried.CurrentStage == HerculesThrownMonster.Stage.Carry;

    /// <summary>
    /// Returns _monsterTarget, which is set at selection, before any grab has begun.
    /// </summary>
    internal Enemy CarriedEnemy => _monsterTarget;
    internal HerculesModelRig ArtRig => _rigArt;
    /// <summary>
    /// Uses the enemy's center transform when there is one, otherwise a point 0.55 m above this
    /// transform.
    /// </summary>
    internal Vector3 Center =>
        Enemy != null && Enemy.CenterTransform != null
            ? Enemy.CenterTransform.position
            : transform.position + Vector3.up * 0.55f;

    /// <summary>
    /// Skips ChooseAction's leap cooldown, but StartLeapWindup still needs Ready, a body and no
    /// leap in progress.
    /// </summary>
    internal void DebugTriggerLeapNow(PlayerAvatar player)
    {
        if (!Ready || !World.Alive(player)) return;
        SetTargetPlayer(player);
        StartLeapWindup(player);
    }

    /// <summary>
    /// Unity's overloaded null test drops components that have been destroyed.
    /// </summary>
    internal static void Prune() => Instances.RemoveWhere(h => h == null);

    internal bool DebugTryFindMonster(out Enemy best, out Vector3 approach) =>
        TryFindBestThrowableMonster(out best, out approach);

    /// <summary>
    /// Each reference is first read through Native and then falls back to GetComponent; the body
    /// also tries the grab object's rb. The landing sensor is reused or added on the rig object and
    /// pointed back at this component.
    /// </summary>
    protected override void Setup()
    {
        Instances.Add(this);
        _native = GetComponent<EnemyValuableThrower>();
        _rig = Native.Read<EnemyRigidbody>(Native.EnemyBody, Enemy);
        _nav = Native.Read<EnemyNavMeshAgent>(Native.EnemyNavigation, Enemy);
        _agent = _nav != null ? Native.Read<NavMeshAgent>(Native.NavigationAgent, _nav) : null;
        _physical = _rig != null
            ? Native.Read<PhysGrabObject>(Native.RigPhysGrabObject, _rig) ?? _rig.GetComponent<PhysGrabObject>()
            : null;
        _body = _rig != null
            ? Native.Read<Rigidbody>(Native.RigBody, _rig) ?? _physical?.rb ?? _rig.GetComponent<Rigidbody>()
            : null;
        _grounded = Enemy != null ? Native.Read<EnemyGrounded>(Native.EnemyGroundSensor, Enemy) ?? Enemy.GetComponent<EnemyGrounded>() : null;
        _jump = Enemy != null ? Enemy.GetComponent<EnemyJump>() : null;
        HerculesArt.Prewarm();
        _rigArt = new HerculesModelRig(_native?.anim, Enemy);
        _visual = HerculesTelegraphVisual.Create(Root);
        if (_rig != null)
        {
            _landingSensor = _rig.GetComponent<HerculesLandingSensor>() ?? _rig.gameObject.AddComponent<HerculesLandingSensor>();
            _landingSensor.Source = this;
        }
        // Measured from setup, so the first leap can come 1 s later at the earliest.
        _nextLeapAllowedAt = World.Now + 1.0; // no leap right after spawning
    }

    /// <summary>
    /// ResetLifeState can run from here or from Tick, and the _wasGone flag makes sure it runs once
    /// per return from Gone.
    /// </summary>
    protected override void OnPhase(Phase from, Phase to)
    {
        // Reset when Gone→live; mark the instant the brain parks it again.
        if (from == Phase.Gone && to != Phase.Gone) { _wasGone = false; ResetLifeState(); return; }
        if (to == Phase.Gone) { _wasGone = true; }
    }

    /// <summary>
    /// Drops every attack in flight and all per-life bookkeeping. The leap is blocked for 1.2 s
    /// after the brute comes back.
    /// </summary>
    private void ResetLifeState()
    {
        CancelLeap(returnToState: false);
        AbortCarryLocal();
        _monsterTarget = null;
        _attacks = 0;
        _throwCooldowns.Clear();
        _nextLeapAllowedAt = World.Now + 1.2;
        _closeChaseStartedAt = 0;
        _recoverUntil = 0;
        ClearClientVisual();
    }

    /// <summary>
    /// Animation flags are worked out before the host check, so every peer animates from the state
    /// it holds. Clients only draw telegraphs, while the host also runs the leap and watches the
    /// native state.
    /// </summary>
    protected override void Tick()
    {
        float dt = Time.deltaTime;
        TrackPlayerVelocities(dt);
        // Counts as carrying while the handle holds the enemy, or while the native brain sits in
        // either carry state.
        bool carrying = IsCarryingMonster || (_native != null
            && (_native.currentState == EnemyValuableThrower.State.PickUpTarget || _native.currentState == EnemyValuableThrower.State.TargetPlayer));
        // Wind-up pose covers the throw wind-up while aiming in TargetPlayer, and the leap's stage
        // 1.
        bool windup = (_throwWindupUntil > World.Now && _native != null && _native.currentState == EnemyValuableThrower.State.TargetPlayer)
                      || _leapStage == 1;
        bool airborne = _leapStage == 2;
        _rigArt?.Animate(dt, carrying: carrying, windup: windup, leaping: airborne);

        if (!Host)
        {
            RenderClientVisual();
            return;
        }

        // Picks up the return to a live phase here as well, in case OnPhase did not reset it.
        if (_wasGone && Phase != Phase.Gone) { _wasGone = false; ResetLifeState(); }

        // A stun ends any carry or leap through Interrupted and skips the rest of the tick.
        if (Enemy != null && Enemy.IsStunned()) { Interrupted(); return; }

        // During a leap, StepLeapTick owns control, so the native-state check below is skipped.
        if (_leapStage > 0)
        {
            StepLeapTick();
            RenderClientVisual();
            return;
        }
        if (_native != null && _native.currentState == EnemyValuableThrower.State.Leave && (_carried != null || _monsterTarget != null))
        {
            // the native brain may have left the carry while we weren't looking
            AbortCarryLocal();
            _monsterTarget = null;
        }
        RenderClientVisual();
    }

    // --- Dynamics -------------------------------------------------------------

    private void FixedUpdate()
    {
        // Only the host simulates the airborne stage, and only with both body and rig.
        if (!Host || !Active || _leapStage != 2 || _body == null || _rig == null) return;
        Guard("hercules physical leap", () =>
        {
            // Issued again every physics step so the rig's custom gravity, follow position and
            // rotation, and warp stay off for the whole flight.
            _rig.DeactivateCustomGravity(0.22f);
            _rig.DisableFollowPosition(0.22f, 12f);
            _rig.DisableFollowRotation(0.22f, 12f);
            Native.RigWarpDisable?.SetValue(_rig, 0.35f);
            _body.useGravity = false;
            // Gravity of its own, with Unity gravity off. 14.5 is the same g LaunchLeap solves
            // with, so the planned arc and the real drop agree.
            _body.AddForce(Vector3.down * 14.5f, ForceMode.Acceleration);
            // Normalised flight progress, using a planned flight of at least 0.2 s. For example,
            // 0.3 s after takeoff on a 0.6 s plan gives 0.5.
            float life = Mathf.Clamp01((float)(World.Now - _leapTakeoffAt) / Mathf.Max(0.2f, _leapPlannedFlight));
            PlayerAvatar p = ResolveTarget();
            if (World.Alive(p))
            {
                Vector3 chest = World.Chest(p);
                bool clear = !World.Blocked(Center, chest, Root);
                Vector3 cur = _body.linearVelocity;
                Vector3 toward = chest - _body.position;
                // Only the horizontal velocity is steered toward the chest; the vertical part is
                // kept so the ballistic fall is left alone.
                HerculesRules.SteerLeapVelocity(cur.x, cur.z, toward.x, toward.z, life, Time.fixedDeltaTime,
                    11f, 13.5f, clear, out float nx, out float nz);
                _body.linearVelocity = new Vector3(nx, cur.y, nz);
                // The landing point follows the player until 65% of the flight. After that it
                // freezes, which matches the locked-ring flag StepLeapTick sends above 0.65.
                if (life <= 0.65f && clear) _leapTargetGround = RaycastFloorBelow(chest);
            }
            // face movement
            Vector3 flatVel = new Vector3(_body.linearVelocity.x, 0f, _body.linearVelocity.z);
            // Turns only above 0.5 m/s of flat speed (0.25 squared), so near-vertical motion does
            // not spin the model.
            if (flatVel.sqrMagnitude > 0.25f)
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(flatVel.normalized, Vector3.up),
                    12f * Time.fixedDeltaTime);
        });
    }

    // --- Tick pieces ----------------------------------------------------------

    private void TrackPlayerVelocities(float dt)
    {
        // Very small frame times are skipped so the division cannot produce huge velocities.
        if (dt <= 0.0001f) return;
        foreach (PlayerAvatar p in World.Players)
        {
            if (!DeathlightRoute.Living(p)) continue;
            int id = World.Id(p);
            Vector3 pos = p.transform.position;
            if (_lastPlayerPos.TryGetValue(id, out Vector3 prev))
            {
                Vector3 v = (pos - prev) / dt;
                v.y = 0;
                v = Vector3.ClampMagnitude(v, 9f);
                _playerVel[id] = _playerVel.TryGetValue(id, out Vector3 old)
                    ? Vector3.Lerp(old, v, 0.35f)
                    : v;
            }
            _lastPlayerPos[id] = pos;
        }
    }

    private PlayerAvatar ResolveTarget()
    {
        PlayerAvatar player = Target;
        if (World.Alive(player)) return player;
        // The native thrower's own alert brain may have re-picked while Tick returned early.
        player = Native.Read<PlayerAvatar>(Native.RugratPlayerTarget, _native);
        return World.Alive(player) ? player : null;
    }

    // Native private setter op — only via reflection field the game already exposes.
    private void SetTargetPlayer(PlayerAvatar player)
    {
        if (_native == null || player == null) return;
        Native.RugratPlayerTarget?.SetValue(_native, player);
        Brain?.Refresh();
    }

    /// <summary>
    /// Every state change in this class goes through here. It clears the native valuable field,
    /// then invokes the native update-state method. Both steps are null-conditional, so nothing
    /// happens if the reflected members are missing.
    /// </summary>
    private void SetState(EnemyValuableThrower.State state)
    {
        Native.RugratValuable?.SetValue(_native, null);
        Native.RugratUpdateState?.Invoke(_native, new object[] { state });
    }

    // Same physics probe the native targeting uses.
    private static bool TryGetMonsterPhysics(Enemy enemy, out EnemyRigidbody rig, out PhysGrabObject phys, out Rigidbody rb)
    {
        rig = Native.Read<EnemyRigidbody>(Native.EnemyBody, enemy);
        if (rig == null) { phys = null; rb = null; return false; }
        phys = Native.Read<PhysGrabObject>(Native.RigPhysGrabObject, rig) ?? rig.GetComponent<PhysGrabObject>();
        rb = Native.Read<Rigidbody>(Native.RigBody, rig) ?? phys?.rb ?? rig.GetComponent<Rigidbody>();
        return phys != null && rb != null;
    }

    /// <summary>
    /// Uses the grab object's centerPoint unless it is exactly zero, then the center transform,
    /// then a point 0.4 m above the root.
    /// </summary>
    private static Vector3 MonsterCenter(Enemy enemy)
    {
        if (TryGetMonsterPhysics(enemy, out _, out PhysGrabObject phys, out _) && phys.centerPoint != Vector3.zero)
            return phys.centerPoint;
        return enemy.CenterTransform != null ? enemy.CenterTransform.position : enemy.transform.position + Vector3.up * 0.4f;
    }

    /// <summary>
    /// Hard rejections happen here: null, self, no parent, its own root, an inactive or unspawned
    /// parent, or no physics. Everything else is gathered into flags for
    /// HerculesRules.CanTargetMonster to decide.
    /// </summary>
    private bool IsValidCandidate(Enemy monster)
    {
        if (monster == null || monster == Enemy) return false;
        EnemyParent parent = monster.GetComponentInParent<EnemyParent>();
        if (parent == null || parent.transform == Root || !parent.gameObject.activeInHierarchy
            || !Native.Get(Native.ParentSpawned, parent, false))
            return false;
        bool physics = TryGetMonsterPhysics(monster, out EnemyRigidbody rig, out PhysGrabObject _, out Rigidbody rb);
        if (!physics) return false;

        string species = ResolveSpeciesControllerName(monster);
        EnemyHealth health = monster.GetComponent<EnemyHealth>();
        bool bangFused = monster.GetComponentInChildren<BangFusion>(true) != null;
        // Busy if a thrown-enemy handle has claimed it, or if the enemy is itself a Hercules that
        // is carrying or leaping.
        bool otherCarrier = HerculesThrownMonster.IsClaimed(monster)
            || (monster.GetComponentInChildren<Hercules>(true) is { } other && other.BusyCarryingOrLeaping);
        bool mindwardAttached = monster.GetComponentInChildren<Mindward>(true) is { } mw && mw.Mode != MindwardBarrierMode.Dormant;
        bool ambushBusy = monster.GetComponentInChildren<AmbushBug>(true) is { } ab
            && ab.Mode is AmbushMode.StartToShow or AmbushMode.RunToPlayer;
        bool robeEcho = parent.GetComponent<RobeEcho>() != null;
        bool dead = monster.CurrentState == EnemyState.Despawn || !monster.gameObject.activeInHierarchy
            || (health != null && (Native.Get(Native.EnemyDead, health, false) || Native.Get(Native.EnemyDeadImpulse, health, false)));
        bool kinematic = rb.isKinematic;
        // Reads the per-enemy cooldown set after failed grabs and after throws.
        bool cooldown = _throwCooldowns.TryGetValue(monster.GetInstanceID(), out double until) && until > World.Now;
        return HerculesRules.CanTargetMonster(
            species, monster == Enemy, bangFused, otherCarrier,
            mindwardAttached, ambushBusy, robeEcho, dead, kinematic, cooldown);
    }

    /// <summary>
    /// Returns the name of the first species entry whose controller component the enemy has, or
    /// null when none match.
    /// </summary>
    private static string ResolveSpeciesControllerName(Enemy monster)
    {
        foreach (SpeciesInfo species in Species.All)
            if (monster.GetComponent(species.Controller) != null) return species.Name;
        return null;
    }

    /// <summary>Nearest live enemy near the player, not merely near Hercules.</summary>
    private bool TryFindBestThrowableMonster(out Enemy best, out Vector3 approach)
    {
        // Scores each spawned enemy within 15 m of Hercules that has a reachable approach point,
        // and keeps the highest score. The score weighs the distance to Hercules, the distance to
        // the player's chest, the path cost, the mass and whether a player is holding it.
        best = null;
        approach = Vector3.zero;
        if (EnemyDirector.instance == null) return false;
        PlayerAvatar player = ResolveTarget();
        // With no live target, the distance-to-stream term is measured from Hercules' own center.
        Vector3 streamCenter = World.Alive(player) ? World.Chest(player) : Center;
        Vector3 ownerPos = transform.position;
        float bestScore = float.NegativeInfinity;

        List<EnemyParent> spawned = EnemyDirector.instance.enemiesSpawned;
        for (int i = 0; i < spawned.Count; i++)
        {
            EnemyParent parent = spawned[i];
            if (parent == null || parent.transform == Root) continue;
            Enemy candidate = parent.GetComponentInChildren<Enemy>(true);
            if (!IsValidCandidate(candidate)) continue;
            if (!TryGetMonsterPhysics(candidate, out EnemyRigidbody _, out PhysGrabObject phys, out Rigidbody _)) continue;
            Vector3 mc = MonsterCenter(candidate);
            float distToOwner = Vector3.Distance(Center, mc);
            // This cheap distance cut runs before the navmesh queries in TryFindApproachPoint.
            if (distToOwner > 15f) continue;
            if (!TryFindApproachPoint(ownerPos, mc, phys, out Vector3 point, out float pathCost)) continue;
            float distToStream = Vector3.Distance(mc, streamCenter);
            // Mass is floored at 0.5, and grabbed means at least one player is holding the object.
            float mass = Mathf.Max(0.5f, phys.massOriginal);
            bool grabbed = phys.playerGrabbing.Count > 0;
            float score = HerculesRules.ScoreMonsterCandidate(
                distToOwner, distToStream, pathCost, mass, grabbed);
            // Strict comparison, so on a tie the earlier entry in enemiesSpawned wins.
            if (score > bestScore)
            {
                best = candidate;
                approach = point;
                bestScore = score;
            }
        }
        return best != null;
    }

    /// <summary>
    /// Within 2 m and with a clear line, the enemy's center is used directly at straight-line cost.
    /// Otherwise it tries 8 points on a 0.95 m ring around the enemy at 45° steps, snaps each to
    /// the navmesh and keeps the shortest complete path. It fails if none works or the best path is
    /// over 18 m.
    /// </summary>
    private bool TryFindApproachPoint(Vector3 from, Vector3 monsterCenter, PhysGrabObject phys,
        out Vector3 point, out float pathCost)
    {
        point = monsterCenter;
        pathCost = Vector3.Distance(from, monsterCenter);
        if (pathCost <= 2f && RailgunPhysics.Clear(Center, monsterCenter, Root, phys, null, null))
            return true; // reachable & line-clear: take it
        if (!NavMesh.SamplePosition(from, out NavMeshHit hit, 2.2f, NavMesh.AllAreas)) return false;
        NavMeshPath path = new NavMeshPath();
        // The ring starts on the side facing `from`; if `from` is straight above or below, it
        // falls back to world forward.
        Vector3 outward = from - monsterCenter; outward.y = 0; if (outward.sqrMagnitude < 0.01f) outward = Vector3.forward; outward.Normalize();
        float bestCost = float.MaxValue; Vector3 bestPoint = default;
        for (int i = 0; i < 8; i++)
        {
            Vector3 cand = monsterCenter + Quaternion.Euler(0f, i * 45f, 0f) * outward * 0.95f;
            // Candidates take the start's navmesh height, because the enemy's center may float
            // well above its floor.
            cand.y = hit.position.y;
            if (!NavMesh.SamplePosition(cand, out NavMeshHit sample, 1.4f, NavMesh.AllAreas)) continue;
            if (!NavMesh.CalculatePath(hit.position, sample.position, NavMesh.AllAreas, path)) continue;
            if (path.status != NavMeshPathStatus.PathComplete || path.corners.Length == 0) continue;
            float c = 0;
            for (int k = 1; k < path.corners.Length; k++) c += Vector3.Distance(path.corners[k - 1], path.corners[k]);
            if (c >= bestCost) continue;
            bestCost = c; bestPoint = sample.position;
        }
        // bestCost stays at MaxValue when no ring point produced a complete path.
        if (bestCost >= float.MaxValue || bestCost > 18f) return false;
        point = bestPoint; pathCost = bestCost; return true;
    }

    // --- Attack-mode picker -----------------------------------------------------

    internal void ChooseAction()
    {
        // Runs the pick step. It does nothing during a leap and only stops while recovering after
        // a slam. A full search runs at most every 0.35 s, and in between the brute just keeps
        // chasing.
        if (!Ready) return;
        if (_leapStage != 0) return;
        Native.RugratValuable?.SetValue(_native, null);
        if (World.Now < _recoverUntil) { _nav?.Stop(0.15f); return; }

        PlayerAvatar target = ResolveTarget();
        if (!World.Alive(target))
        {
            _closeChaseStartedAt = 0;
            _nav?.Stop(0.15f);
            SetState(EnemyValuableThrower.State.Leave);
            return;
        }

        if (World.Now < _nextSearchAt)
        {
            StepCloseChase(target);
            return;
        }
        _nextSearchAt = World.Now + 0.35;
        TryFindBestThrowableMonster(out Enemy best, out Vector3 approach);

        float dist = Vector3.Distance(Center, World.Chest(target));
        // A leap needs the cooldown to have passed and a non-kinematic body, because the leap
        // moves the body through its velocity.
        bool leapOk = World.Now >= _nextLeapAllowedAt && _body != null && !_body.isKinematic;
        // HerculesRules picks the mode from whether a throwable candidate exists, the distance to
        // the chest and whether a leap is ready.
        switch (HerculesRules.ChooseAttackMode(best != null, true, dist, leapReady: leapOk))
        {
            case HerculesAttackMode.ThrowMonster:
                _monsterTarget = best;
                _approachPoint = approach;
                // ApproachMonster drops the target once this 5.5 s budget runs out.
                _seekUntil = World.Now + 5.5;
                _closeChaseStartedAt = 0;
                SetState(EnemyValuableThrower.State.GoToTarget);
                break;
            case HerculesAttackMode.LeapSlam:
                _closeChaseStartedAt = 0;
                StartLeapWindup(target);
                break;
            case HerculesAttackMode.CloseDistance:
                // The chase timer starts on the first CloseDistance pick and lasts across calls;
                // every other outcome resets it. After 7.5 s of chasing without anything else
                // happening, the brute leaves.
                if (_closeChaseStartedAt == 0) _closeChaseStartedAt = World.Now;
                if (World.Now - _closeChaseStartedAt > 7.5) { _closeChaseStartedAt = 0; SetState(EnemyValuableThrower.State.Leave); }
                else StepCloseChase(target);
                break;
            default:
                _closeChaseStartedAt = 0;
                _nav?.Stop(0.15f);
                SetState(EnemyValuableThrower.State.Leave);
                break;
        }
    }

    /// <summary>
    /// Does nothing unless the agent is enabled and on the navmesh. It turns toward the player only
    /// when they are more than 0.2 m away horizontally.
    /// </summary>
    private void StepCloseChase(PlayerAvatar target)
    {
        if (_nav == null || _agent == null || !_agent.enabled || !_agent.isOnNavMesh) return;
        _nav.SetDestination(target.transform.position);
        _nav.OverrideAgent(5.6f, 24f, 0.25f);
        if (_rig != null && _rig.enabled) _rig.OverrideFollowPosition(0.25f, 5.6f, 30f);
        Vector3 flat = StatuesAmbush.Flat(target.transform.position - transform.position);
        if (flat.sqrMagnitude > 0.04f) transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(flat.normalized, Vector3.up), 10f * Time.deltaTime);
    }

    // --- Grab + throw states --------------------------------------------------

    internal void ApproachMonster()
    {
        // Checked again on every call. A target that is no longer valid, has lost its physics or
        // has run past the seek budget sends the brain back to GetValuable, with no cooldown set.
        if (!Ready) return;
        if (!IsValidCandidate(_monsterTarget) || !TryGetMonsterPhysics(_monsterTarget, out _, out PhysGrabObject phys, out _) || World.Now >= _seekUntil)
        {
            _monsterTarget = null;
            SetState(EnemyValuableThrower.State.GetValuable);
            return;
        }
        Vector3 mc = MonsterCenter(_monsterTarget);
        // Shares _nextSearchAt with ChooseAction, so the first repath comes after the 0.35 s that
        // ChooseAction set. After that it repaths every 0.25 s.
        if (World.Now >= _nextSearchAt)
        {
            _nextSearchAt = World.Now + 0.25;
            if (!TryFindApproachPoint(transform.position, mc, phys, out _approachPoint, out _))
            {
                // An unreachable enemy is skipped for 3 s, so the next search picks something
                // else.
                _throwCooldowns[_monsterTarget.GetInstanceID()] = World.Now + 3;
                _monsterTarget = null;
                SetState(EnemyValuableThrower.State.GetValuable);
                return;
            }
        }
        if (_nav != null && _agent != null && _agent.enabled && _agent.isOnNavMesh)
        {
            _nav.SetDestination(_approachPoint);
            _nav.OverrideAgent(5.8f, 26f, 0.25f);
            if (_rig != null && _rig.enabled) _rig.OverrideFollowPosition(0.25f, 5.8f, 32f);
        }
        // arrive only when the lift can actually reach and the grab is real
        if (Vector3.Distance(Center, mc) > 2f || !RailgunPhysics.Clear(Center, mc, Root, phys, null, null)) return;
        // BeginCarry may refuse and return null. That also earns the enemy a 3 s cooldown.
        _carried = HerculesThrownMonster.BeginCarry(this, _monsterTarget);
        if (_carried == null)
        {
            _throwCooldowns[_monsterTarget.GetInstanceID()] = World.Now + 3;
            _monsterTarget = null;
            SetState(EnemyValuableThrower.State.GetValuable);
            return;
        }
        _nav?.ResetPath();
        // The lift lasts 0.42 s before LiftMonster moves on to TargetPlayer.
        _liftUntil = World.Now + 0.42;
        Broadcast(CarryStartEvent, points: new[] { Center });
        SetState(EnemyValuableThrower.State.PickUpTarget);
    }

    /// <summary>
    /// Waits out the lift pose. If the handle left the Carry stage in the meantime, it aborts and
    /// returns to GetValuable.
    /// </summary>
    internal void LiftMonster()
    {
        if (!Ready) return;
        if (_carried == null || _carried.CurrentStage != HerculesThrownMonster.Stage.Carry || _monsterTarget == null)
        {
            AbortCarryLocal();
            SetState(EnemyValuableThrower.State.GetValuable);
            return;
        }
        _nav?.Stop(0.2f);
        if (World.Now >= _liftUntil) SetState(EnemyValuableThrower.State.TargetPlayer);
    }

    // Host-only: re-assert the hold above Hercules every physics step.
    internal void HoldMonster()
    {
        if (!Host || !Active) return;
        if (_carried == null || _carried.CurrentStage != HerculesThrownMonster.Stage.Carry || _monsterTarget == null) return;
        Vector3 forward = new Vector3(transform.forward.x, 0f, transform.forward.z);
        if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
        forward.Normalize();
        // The hold sits 0.72 m plus the carried half-height above center, lowered under a low
        // ceiling. For example, half-height 0.5 gives 1.22 and a ray of 1.67; a roof at 1.4 gives
        // max(0.25, 1.4 − 0.5 − 0.15) = 0.75.
        float clearance = 0.72f + _carried.HalfHeight;
        if (Physics.Raycast(Center, Vector3.up, out RaycastHit roof, clearance + 0.45f, Layers.Default, QueryTriggerInteraction.Ignore))
            clearance = Mathf.Max(0.25f, roof.distance - _carried.HalfHeight - 0.15f);
        // The hold point is pushed 0.28 m ahead along flat forward and passed to StepCarry with
        // the physics step.
        Vector3 desired = Center + Vector3.up * clearance + forward * 0.28f;
        Quaternion rot = Quaternion.LookRotation(forward, Vector3.up);
        _carried.StepCarry(desired, rot, Time.fixedDeltaTime);
    }

    internal void AimMonster()
    {
        // Aiming runs a 0.65 s wind-up. A blocked line to the chest resets the wind-up to 0,
        // clears the peers' telegraph and walks toward the player, so the wind-up starts over in
        // full once the view is clear.
        if (!Ready) return;
        if (_carried == null || _carried.CurrentStage != HerculesThrownMonster.Stage.Carry || _monsterTarget == null)
        {
            AbortCarryLocal();
            SetState(EnemyValuableThrower.State.GetValuable);
            return;
        }
        PlayerAvatar target = ResolveTarget();
        if (!World.Alive(target))
        {
            AbortCarryLocal();
            SetState(EnemyValuableThrower.State.Leave);
            return;
        }
        Vector3 chest = World.Chest(target);
        Vector3 mc = MonsterCenter(_monsterTarget);
        if (World.Blocked(Center, chest, Root))
        {
            _throwWindupUntil = 0;
            Broadcast(ClearEvent);
            if (_nav != null && _agent != null && _agent.enabled && _agent.isOnNavMesh)
                _nav.SetDestination(target.transform.position);
            return;
        }
        _nav?.Stop(0.2f);
        const float windup = 0.65f;
        // 0 means the wind-up has not started; the first clear frame starts it and forces an
        // immediate sync.
        if (_throwWindupUntil == 0)
        {
            _throwWindupUntil = World.Now + windup;
            _nextAimSyncAt = 0;
        }
        if (World.Now >= _nextAimSyncAt)
        {
            _nextAimSyncAt = World.Now + 0.08;
            ComputeArcPreview(mc, target, out Vector3 vel, out float flightT, out Vector3 pred);
            // Apex halfway along the flat path, lifted above both endpoints.
            Vector3 apex = mc + new Vector3(vel.x, 0f, vel.z) * (flightT * 0.5f);
            // vy²/2g is the rise from launch to apex, clamped to 0.2–2.2 m. For example, vy = 5
            // gives 25 / 19.62 ≈ 1.27. The arc is only drawn; ExecuteThrow solves the arc again at
            // release.
            float verticalLift = vel.y > 0f ? (vel.y * vel.y) / (2f * 9.81f) : 0.2f;
            apex.y = Mathf.Max(mc.y, pred.y) + Mathf.Clamp(verticalLift, 0.2f, 2.2f);
            // Peers turn the remaining wind-up into progress as 1 − remaining / 0.65.
            float remaining = Mathf.Max(0f, (float)(_throwWindupUntil - World.Now));
            Broadcast(ThrowAimEvent, points: new[] { mc, apex, pred }, values: new[] { remaining });
        }
        if (World.Now >= _throwWindupUntil)
        {
            _throwExecuted = false;
            // After 0.48 s in Throw, StepThrowState throws on its own if RequestThrow has not
            // already done so. ExecuteThrow then resets _postThrowUntil.
            _throwFallbackAt = World.Now + 0.48;
            _postThrowUntil = World.Now + 0.48 + 0.65;
            SetState(EnemyValuableThrower.State.Throw);
        }
    }

    /// <summary>
    /// Holds still through the throw. Once the throw is done and the post-throw window has passed,
    /// it counts the attack and picks Leave or GetValuable.
    /// </summary>
    internal void StepThrowState()
    {
        if (!Ready) return;
        _nav?.Stop(0.2f);
        if (!_throwExecuted && World.Now >= _throwFallbackAt)
            ExecuteThrow();
        if (_throwExecuted && World.Now >= _postThrowUntil)
        {
            _attacks++;
            if (_attacks >= 3)
            {
                _attacks = 0;
                SetState(EnemyValuableThrower.State.Leave);
            }
            else SetState(EnemyValuableThrower.State.GetValuable);
        }
    }

    /// <summary>
    /// External trigger. The _throwExecuted flag allows one throw per Throw cycle.
    /// </summary>
    internal void RequestThrow()
    {
        if (!Ready) return;
        if (!_throwExecuted) ExecuteThrow();
    }

    /// <summary>
    /// Aims at the chest plus 0.22 s of the player's smoothed velocity; a player moving at 4 m/s
    /// gets led by 0.88 m. The ceiling distance up to 8 m, or 6 with no ceiling, is passed to the
    /// solver with g = 9.81 and the constants 10.5 and 22.
    /// </summary>
    private void ComputeArcPreview(Vector3 launchOrigin, PlayerAvatar target,
                                   out Vector3 velocity, out float flightTime, out Vector3 targetPoint)
    {
        Vector3 pvel = _playerVel.TryGetValue(World.Id(target), out Vector3 v) ? v : Vector3.zero;
        targetPoint = World.Chest(target) + pvel * 0.22f;
        Vector3 delta = targetPoint - launchOrigin;
        float overhead = 6f;
        if (Physics.Raycast(launchOrigin, Vector3.up, out RaycastHit hit, 8f, Layers.Default, QueryTriggerInteraction.Ignore))
            overhead = hit.distance;
        HerculesRules.ComputeBallisticVelocity(
            delta.x, delta.y, delta.z, 9.81f,
            10.5f, 22f, overhead,
            out float vx, out float vy, out float vz, out flightTime);
        velocity = new Vector3(vx, vy, vz);
    }

    /// <summary>
    /// The flag is set first so repeated calls do nothing. If the carry was already lost, only a
    /// short 0.35 s post window is set.
    /// </summary>
    private void ExecuteThrow()
    {
        _throwExecuted = true;
        if (_carried == null || _monsterTarget == null)
        {
            _postThrowUntil = World.Now + 0.35;
            return;
        }
        PlayerAvatar target = ResolveTarget();
        Vector3 mc = MonsterCenter(_monsterTarget);
        Vector3 velocity;
        float flightTime;
        Vector3 predicted;
        if (World.Alive(target))
        {
            ComputeArcPreview(mc, target, out velocity, out flightTime, out predicted);
        }
        else
        {
            // With no live target, the enemy is thrown straight ahead at 10.5 m/s forward and 3.8
            // m/s up.
            Vector3 forward = transform.forward.sqrMagnitude > 0.01f ? transform.forward.normalized : Vector3.forward;
            velocity = forward * 10.5f + Vector3.up * 3.8f;
        }
        int monsterId = _monsterTarget.GetInstanceID();
        // After Launch, the handle owns the flight. The references are dropped here, and the
        // thrown enemy is blocked from selection for 4.5 s.
        _carried.Launch(velocity, target);
        _throwCooldowns[monsterId] = World.Now + 4.5;
        ThrowsLaunchedCount++;
        _carried = null;
        _monsterTarget = null;
        _throwWindupUntil = 0;
        _postThrowUntil = World.Now + 0.55;
        // Peers use this point for the throw sound and clear the arc.
        Broadcast(ThrowLaunchEvent, new[] { mc });
    }

    internal void NotifyThrownMonsterHitPlayer(PlayerAvatar player, Vector3 hitPoint, Vector3 throwVelocity)
    {
        // Host only. The hit is only counted here and broadcast; the damage is applied in OnEvent
        // by the peer that owns the player.
        if (!Host || !Active || !World.Alive(player)) return;
        ThrownMonsterHitsCount++;
        Vector3 flatVel = new Vector3(throwVelocity.x, 0f, throwVelocity.z);
        // The push direction is the throw's flat velocity, or else away from the hit point, or
        // else Hercules' forward.
        if (flatVel.sqrMagnitude < 0.04f) flatVel = StatuesAmbush.Flat(player.transform.position - hitPoint);
        if (flatVel.sqrMagnitude < 0.04f) flatVel = transform.forward;
        flatVel.Normalize();
        // The int array carries the player's ID and a damage of 16, which OnEvent reads back as
        // Ids[0] and Ids[1].
        Broadcast(ThrowHitPlayerEvent, new[] { hitPoint, flatVel }, new[] { World.Id(player), 16 });
    }

    // --- Leap slam --------------------------------------------------------------

    private void StartLeapWindup(PlayerAvatar target)
    {
        // Enters stage 1 with a 0.58 s wind-up and a landing point on the floor below the target's
        // chest. The first broadcast sends the full 0.58, so peers start the ring at progress 0.
        if (!Ready || _body == null || _leapStage != 0) return;
        _leapStage = 1;
        _leapWindupUntil = World.Now + 0.58;
        _leapTargetGround = RaycastFloorBelow(World.Chest(target));
        _nextTrackSyncAt = 0;
        _nav?.Stop(0.25f);
        Broadcast(LeapWindupEvent, points: new[] { _leapTargetGround }, values: new[] { 0.58f });
    }

    // Host-only leap tick (wind-up + airborne). Clients follow the broadcast events in OnEvent.
    private void StepLeapTick()
    {
        // In stage 1 it keeps retargeting the floor under the player, turns quickly toward them,
        // syncs the ring every 0.08 s and launches when the wind-up ends. In stage 2 it syncs
        // every 0.07 s and checks the landing conditions.
        PlayerAvatar target = ResolveTarget();
        if (_leapStage == 1)
        {
            _nav?.Stop(0.2f);
            _rig?.DisableFollowPosition(0.18f, 14f);
            if (World.Alive(target))
            {
                _leapTargetGround = RaycastFloorBelow(World.Chest(target));
                Vector3 flat = StatuesAmbush.Flat(target.transform.position - transform.position);
                if (flat.sqrMagnitude > 0.04f)
                    transform.rotation = Quaternion.Slerp(transform.rotation,
                        Quaternion.LookRotation(flat.normalized, Vector3.up), 18f * Time.deltaTime);
            }
            if (World.Now >= _nextTrackSyncAt)
            {
                _nextTrackSyncAt = World.Now + 0.08;
                Broadcast(LeapWindupEvent, points: new[] { _leapTargetGround },
                    values: new[] { Mathf.Max(0f, (float)(_leapWindupUntil - World.Now)) });
            }
            if (World.Now >= _leapWindupUntil) LaunchLeap();
        }
        else if (_leapStage == 2)
        {
            float life = (float)(World.Now - _leapTakeoffAt);
            float progress = Mathf.Clamp01(life / Mathf.Max(0.2f, _leapPlannedFlight));
            if (World.Now >= _nextTrackSyncAt)
            {
                _nextTrackSyncAt = World.Now + 0.07;
                Broadcast(LeapTrackEvent, points: new[] { _leapTargetGround },
                    ids: new[] { progress > 0.65f ? 1 : 0 }, values: new[] { progress });
            }
            bool feetDown = _grounded != null && Native.Get(Native.EnemyFeetOnGround, _grounded, false);
            bool bodyOnFloor = life >= 0.3f && _body != null && Mathf.Abs(_body.linearVelocity.y) < 1.35f
                               && Physics.Raycast(Center, Vector3.down, 1.05f, Layers.DefaultHinge, QueryTriggerInteraction.Ignore);
            // The landing can come from a sensor floor contact, feet on the ground after 0.16 s, a
            // slow body over a floor within 1.05 m after 0.3 s, or the deadline. The minimum times
            // keep takeoff frames, when the body still touches the floor, from counting as a
            // landing.
            if (_groundContact || (feetDown && life >= 0.16f) || bodyOnFloor || World.Now >= _leapDeadline)
                FinishLeapSlam();
        }
    }

    /// <summary>
    /// Without a rig, a body or an active state, it cancels and returns to GetValuable. A zero
    /// landing point means none was set, so it aims 4 m ahead instead. The landing is then led by
    /// 0.25 s of the player's velocity.
    /// </summary>
    private void LaunchLeap()
    {
        if (_body == null || _rig == null || !Active) { CancelLeap(returnToState: true); return; }
        Vector3 from = _body.position;
        Vector3 to = _leapTargetGround != Vector3.zero ? _leapTargetGround : RaycastFloorBelow(from + transform.forward * 4f);
        // lead the landing by player velocity so they feel it coming
        Vector3 vel;
        PlayerAvatar target = ResolveTarget();
        if (target != null && _playerVel.TryGetValue(World.Id(target), out Vector3 v)) vel = v;
        else vel = Vector3.zero;
        to += vel * 0.25f;
        Vector3 delta = to - from;
        float overhead = 7f;
        if (Physics.Raycast(Center, Vector3.up, out RaycastHit hit, 8f, Layers.Default, QueryTriggerInteraction.Ignore))
            overhead = hit.distance;
        HerculesRules.ComputeBallisticVelocity(
            delta.x, delta.y, delta.z, 14.5f,
            5.5f, 16.5f, overhead,
            out float vx, out float vy, out float vz, out float flight);
        // Only the solver's flight time is kept, clamped to 0.55–0.92 s; the velocity is rebuilt
        // below.
        _leapPlannedFlight = Mathf.Clamp(flight, 0.55f, 0.92f);
        float apexRise = Mathf.Max(0.45f, overhead - 0.35f);
        float g = 14.5f;
        float maxUp = Mathf.Sqrt(2f * g * apexRise);
        // vy = (dy + g t²/2) / t lands at dy after t under g = 14.5, capped so the apex stays 0.35
        // m under the ceiling. For example, dy = 0 and t = 0.7 give 5.075 m/s, an apex about 0.89
        // m up.
        vy = Mathf.Min((delta.y + 0.5f * g * _leapPlannedFlight * _leapPlannedFlight) / _leapPlannedFlight, maxUp);
        // Each horizontal axis is capped at 13.5 m/s. A 12 m jump at 0.7 s would need 17.1, so it
        // would fall short unless FixedUpdate steering makes up the gap.
        vx = Mathf.Clamp(delta.x / _leapPlannedFlight, -13.5f, 13.5f);
        vz = Mathf.Clamp(delta.z / _leapPlannedFlight, -13.5f, 13.5f);

        // The body's gravity and collision mode are saved before being changed, so
        // RestoreLeapLease can put them back. ContinuousDynamic keeps the fast body from passing
        // through thin colliders.
        _leaseActive = true;
        _oldUseGravity = _body.useGravity;
        _oldCollisionMode = _body.collisionDetectionMode;
        _rig.DisableFollowPosition(0.35f, 12f);
        _rig.DisableFollowRotation(0.35f, 12f);
        _rig.DeactivateCustomGravity(0.35f);
        Native.RigWarpDisable?.SetValue(_rig, 0.45f);
        _body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        _body.useGravity = false;
        _body.linearVelocity = new Vector3(vx, vy, vz);
        _jump?.JumpingSet(true, EnemyJump.Type.TowardsTarget);
        _leapStage = 2;
        _leapTakeoffAt = World.Now;
        // If no landing is detected, the slam is forced 0.65 s after the planned flight ends.
        _leapDeadline = World.Now + _leapPlannedFlight + 0.65;
        _groundContact = false;
        LeapsLaunchedCount++;
        Broadcast(LeapLaunchEvent, points: new[] { from, to }, values: new[] { _leapPlannedFlight });
    }

    /// <summary>
    /// Collisions reach here through the landing sensor, which holds this component. It ignores the
    /// first 0.12 s, its own colliders and players. Any contact with a normal y of at least 0.45, a
    /// surface tilted up to about 63°, marks the ground.
    /// </summary>
    internal void ContactGround(Collision collision)
    {
        if (!Host || !Active || _leapStage != 2) return;
        if (World.Now < _leapTakeoffAt + 0.12) return; // ignore takeoff-contact phantoms
        if (collision.collider == null || collision.collider.transform.IsChildOf(Root)) return;
        if (collision.collider.transform.GetComponentInParent<PlayerAvatar>() != null) return;
        for (int i = 0; i < collision.contactCount; i++)
        {
            if (collision.GetContact(i).normal.y >= 0.45f) { _contactFloor = collision.GetContact(i).point; _groundContact = true; return; }
        }
    }

    /// <summary>
    /// The impact uses the sensor contact if there was one, otherwise a ray below the body. Peers
    /// apply the damage through the broadcast, props are shoved on the host, and the slam counts
    /// toward the three-attack limit.
    /// </summary>
    private void FinishLeapSlam()
    {
        Vector3 impact = _contactFloor != Vector3.zero
            ? _contactFloor
            : RaycastFloorBelow(_body != null ? _body.position : transform.position);
        RestoreLeapLease(warpNav: true);
        _leapStage = 0;
        _groundContact = false;
        _contactFloor = Vector3.zero;
        _nextLeapAllowedAt = World.Now + 4.2;
        _recoverUntil = World.Now + 0.65;
        SlamsLandedCount++;
        Broadcast(SlamImpactEvent, points: new[] { impact });
        ShoveLoosePropsOnSlam(impact);
        // after the slam, return to the throw-clock like every other Hercules attack
        _attacks++;
        if (_attacks >= 3) { _attacks = 0; SetState(EnemyValuableThrower.State.Leave); }
        else SetState(EnemyValuableThrower.State.GetValuable);
    }

    /// <summary>
    /// Restores things only once per lease, so repeated calls are harmless. Horizontal speed is
    /// damped to 25% and upward speed removed, and the rig's disable fields are zeroed. With
    /// warpNav, the agent is snapped to the navmesh within 2.5 m, even when no lease was active.
    /// </summary>
    private void RestoreLeapLease(bool warpNav)
    {
        if (_leaseActive)
        {
            _leaseActive = false;
            if (_body != null)
            {
                _body.useGravity = _oldUseGravity;
                _body.collisionDetectionMode = _oldCollisionMode;
                if (!_body.isKinematic)
                    _body.linearVelocity = new Vector3(_body.linearVelocity.x * 0.25f, Mathf.Min(0f, _body.linearVelocity.y),
                        _body.linearVelocity.z * 0.25f);
            }
            if (_rig != null)
            {
                Native.RigDisableFollowPos?.SetValue(_rig, 0f);
                Native.RigDisableFollowRot?.SetValue(_rig, 0f);
                Native.RigWarpDisable?.SetValue(_rig, 0f);
            }
            _jump?.JumpingSet(false, EnemyJump.Type.Instant);
        }
        if (warpNav && _body != null && _agent != null && _agent.enabled
            && NavMesh.SamplePosition(_body.position, out NavMeshHit hit, 2.5f, NavMesh.AllAreas))
        {
            _nav?.Warp(hit.position, force: true);
            transform.position = hit.position;
        }
    }

    /// <summary>
    /// Does nothing when no leap or lease is active. Only the host warps the nav agent.
    /// </summary>
    private void CancelLeap(bool returnToState)
    {
        if (_leapStage == 0 && !_leaseActive) return;
        _leapStage = 0;
        _groundContact = false;
        _contactFloor = Vector3.zero;
        RestoreLeapLease(warpNav: Host);
        if (returnToState && Host && Active && !Dead)
            SetState(EnemyValuableThrower.State.GetValuable);
    }

    /// <summary>
    /// Uses the same 2.85 m radius as the ring and the burst. Enemies, players, hinges, dead
    /// objects and props behind cover are skipped. The push falls from 5.8 m/s at the center to 2.5
    /// at the edge, divided by √mass (at least 0.8), plus 1.4 up. For example, 1.425 m away with
    /// mass 4 gives 4.15 / 2 ≈ 2.08 m/s.
    /// </summary>
    private void ShoveLoosePropsOnSlam(Vector3 center)
    {
        int count = Physics.OverlapSphereNonAlloc(center + Vector3.up * 0.5f, 2.85f, PropOverlaps,
            Layers.PropsCartHinge, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            Collider col = PropOverlaps[i];
            if (col == null || col.transform.IsChildOf(Root)) continue;
            Rigidbody rb = col.attachedRigidbody;
            if (rb == null || rb.isKinematic) continue;
            if (rb.GetComponent<EnemyRigidbody>() != null || rb.GetComponent<PlayerTumble>() != null
                || rb.GetComponent<PhysGrabHinge>() != null) continue;
            if (col.GetComponentInParent<PhysGrabHinge>() != null) continue;
            PhysGrabObject phys = rb.GetComponent<PhysGrabObject>() ?? col.GetComponentInParent<PhysGrabObject>();
            if (phys == null || phys.dead) continue;
            Vector3 objCenter = phys.centerPoint;
            if (World.Blocked(center + Vector3.up * 0.55f, objCenter, Root)) continue;
            Vector3 outward = objCenter - center;
            outward.y = 0;
            float dist = outward.magnitude;
            // The sphere counts any collider touching it around a raised center, so the flat
            // distance to the object's center is checked again.
            if (dist > 2.85f) continue;
            Vector3 dir = dist > 0.05f ? outward / dist : Vector3.forward;
            float massScale = Mathf.Max(0.8f, Mathf.Sqrt(Mathf.Max(0.5f, rb.mass)));
            float magnitude = Mathf.Lerp(5.8f, 2.5f, dist / 2.85f) / massScale;
            rb.AddForce(dir * magnitude + Vector3.up * 1.4f, ForceMode.VelocityChange);
        }
    }

    /// <summary>
    /// Casts down 12 m from 0.5 m above the point, then tries the navmesh within 3 m, and finally
    /// keeps x and z at Hercules' own height.
    /// </summary>
    private Vector3 RaycastFloorBelow(Vector3 fromPos)
    {
        Vector3 origin = fromPos + Vector3.up * 0.5f;
        if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, 12f, Layers.DefaultHinge, QueryTriggerInteraction.Ignore))
            return hit.point;
        if (NavMesh.SamplePosition(fromPos, out NavMeshHit nav, 3f, NavMesh.AllAreas))
            return nav.position;
        return new Vector3(fromPos.x, transform.position.y, fromPos.z);
    }

    // --- Events ---------------------------------------------------------------

    protected override void OnEvent(in MutationEvent e)
    {
        // Runs on every peer, host included. Events outside the −0.25 to 2 s age window are
        // dropped, and each case also checks its payload lengths.
        if (e.Kind == ClearEvent)
        {
            ClearClientVisual();
            return;
        }
        if (e.Age > 2f || e.Age < -0.25f) return;
        switch (e.Kind)
        {
            case CarryStartEvent when e.Points.Length == 1:
                if (_native?.anim != null)
                {
                    NativeSounds.Play(
                        NativeSounds.Variant("hercules.pickup", () => _native.anim.pickupIntroSound, pitch: 1f, jitter: 0.9f),
                        e.Points[0], volume: 1f);
                }
                break;
            case ThrowAimEvent when e.Points.Length == 3 && e.Values.Length == 1:
                _clientVisualMode = 1;
                _clientArcStart = e.Points[0];
                _clientArcApex = e.Points[1];
                _clientArcEnd = e.Points[2];
                // Remaining 0.325 s gives progress 0.5. The sound plays only below 0.25, during
                // the first 0.1625 s of the wind-up.
                _clientVisualProgress = 1f - Mathf.Clamp01(e.Values[0] / 0.65f);
                // The arc stays visible 0.35 s past the last update, so it hides on its own if the
                // syncs stop.
                _clientVisualUntil = World.Now + 0.35;
                if (_native?.anim != null && _clientVisualProgress < 0.25f)
                {
                    NativeSounds.Play(
                        NativeSounds.Variant("hercules.windup", () => _native.anim.pickupOutroTellSound, pitch: 1f, jitter: 0.9f),
                        e.Points[0], volume: 1f);
                }
                break;
            case ThrowLaunchEvent when e.Points.Length == 1:
                ClearClientVisual();
                if (_native?.anim != null)
                {
                    NativeSounds.Play(
                        NativeSounds.Variant("hercules.throw", () => _native.anim.pickupOutroThrowSound, pitch: 1.05f, jitter: 0.92f),
                        e.Points[0], volume: 1f);
                }
                break;
            // Acts only on the peer that owns the hit player, and only if the event is under 1.2 s
            // old. Ids[1] is the damage.
            case ThrowHitPlayerEvent when e.Points.Length == 2 && e.Ids.Length == 2 && e.Age < 1.2f:
                PlayerAvatar throwHitPlayer = World.Player(e.Ids[0]);
                if (World.Alive(throwHitPlayer) && World.IsLocal(throwHitPlayer))
                {
                    World.Hurt(throwHitPlayer, e.Ids[1], Enemy);
                    PlayerTumble tumble = Native.Read<PlayerTumble>(Native.AvatarTumble, throwHitPlayer);
                    Rigidbody rb = tumble != null ? Native.Read<Rigidbody>(Native.TumbleBody, tumble) : null;
                    Vector3 pushDir = StatuesAmbush.Flat(e.Points[1]).normalized;
                    if (pushDir.sqrMagnitude < 0.04f) pushDir = Vector3.forward;
                    Vector3 push = pushDir * 9.5f + Vector3.up * 3.1f;
                    // The tumble force is scaled by the tumble body's mass (at least 1). Without a
                    // tumble, the local controller's body is pushed directly, unless the player is
                    // already tumbling.
                    if (tumble != null && rb != null)
                    {
                        tumble.TumbleRequest(true, false);
                        tumble.TumbleOverrideTime(1.15f);
                        tumble.TumbleForce(push * Mathf.Max(1f, rb.mass));
                    }
                    else if (PlayerController.instance != null && !Native.Get(Native.PlayerTumbling, throwHitPlayer, false))
                        PlayerController.instance.rb.AddForce(push, ForceMode.VelocityChange);
                }
                break;
            case LeapWindupEvent when e.Points.Length == 1 && e.Values.Length == 1:
                _clientVisualMode = 2;
                _clientRingCenter = e.Points[0];
                _clientRingLocked = false;
                // Same progress scheme over the 0.58 s leap wind-up.
                _clientVisualProgress = 1f - Mathf.Clamp01(e.Values[0] / 0.58f);
                _clientVisualUntil = World.Now + 0.35;
                if (_native?.anim != null && _clientVisualProgress < 0.25f)
                {
                    NativeSounds.Play(
                        NativeSounds.Variant("hercules.leap.charge", () => _native.anim.noticeSound, pitch: 0.95f, jitter: 0.85f),
                        Center, volume: 1f);
                }
                break;
            case LeapLaunchEvent when e.Points.Length == 2 && e.Values.Length == 1:
                _clientVisualMode = 2;
                // At launch the ring jumps to the planned landing point and stays for the flight
                // time plus 0.5 s.
                _clientRingCenter = e.Points[1];
                _clientRingLocked = false;
                _clientVisualUntil = World.Now + e.Values[0] + 0.5;
                if (_native?.anim != null)
                {
                    NativeSounds.Play(
                        NativeSounds.Variant("hercules.jump", () => _native.anim.jumpSound, pitch: 1f, jitter: 0.85f),
                        e.Points[0], volume: 1f);
                }
                break;
            case LeapTrackEvent when e.Points.Length == 1 && e.Ids.Length == 1 && e.Values.Length == 1:
                _clientVisualMode = 2;
                _clientRingCenter = e.Points[0];
                // The host sets this flag once progress passes 0.65, the point where FixedUpdate
                // stops moving the landing target.
                _clientRingLocked = e.Ids[0] != 0;
                _clientVisualProgress = e.Values[0];
                _clientVisualUntil = World.Now + 0.45;
                break;
            case SlamImpactEvent when e.Points.Length == 1:
                ClearClientVisual();
                Vector3 impact = e.Points[0];
                // Burst, sound, particles and camera shake play on every peer. Damage then goes
                // through ApplyLocalSlamHit, for local players only.
                HerculesSlamBurst.Spawn(impact, 2.85f);
                if (_native?.anim != null)
                {
                    NativeSounds.Play(
                        NativeSounds.Variant("hercules.slam", () => _native.anim.landSound, pitch: 1.15f, jitter: 0.78f),
                        impact, volume: 1f);
                    if (_native.anim.particleImpact != null)
                    {
                        _native.anim.particleImpact.transform.position = impact + Vector3.up * 0.1f;
                        _native.anim.particleImpact.Play();
                    }
                }
                if (GameDirector.instance != null)
                {
                    GameDirector.instance.CameraShake.ShakeDistance(6f, 4f, 12f, impact, 0.45f);
                    GameDirector.instance.CameraImpact.ShakeDistance(6f, 4f, 12f, impact, 0.18f);
                }
                ApplyLocalSlamHit(impact);
                break;
        }
    }

    /// <summary>
    /// Each peer hurts only its own local players, so each hit is applied once. The cover check
    /// starts 0.55 m above the impact, and HerculesRules turns the distance and cover into damage.
    /// A hit also tumbles the player outward at 9 m/s and up at 3.
    /// </summary>
    private void ApplyLocalSlamHit(Vector3 impact)
    {
        Vector3 origin = impact + Vector3.up * 0.55f;
        foreach (PlayerAvatar player in World.Players)
        {
            if (!DeathlightRoute.Living(player) || !World.IsLocal(player)) continue;
            Vector3 chest = World.Chest(player);
            float dist = Vector3.Distance(impact, chest);
            bool behindCover = World.Blocked(origin, chest, Root);
            int damage = HerculesRules.SlamDamageForTarget(dist, behindCover);
            if (damage > 0)
            {
                World.Hurt(player, damage, Enemy);
                Vector3 pushDir = StatuesAmbush.Flat(chest - impact).normalized;
                if (pushDir.sqrMagnitude < 0.04f) pushDir = Vector3.forward;
                Vector3 push = pushDir * 9f + Vector3.up * 3f;
                PlayerTumble pt = Native.Read<PlayerTumble>(Native.AvatarTumble, player);
                Rigidbody rb = pt != null ? Native.Read<Rigidbody>(Native.TumbleBody, pt) : null;
                if (pt != null && rb != null)
                {
                    pt.TumbleRequest(true, false);
                    pt.TumbleOverrideTime(0.95f);
                    pt.TumbleForce(push * Mathf.Max(1f, rb.mass));
                }
                else if (PlayerController.instance != null && !Native.Get(Native.PlayerTumbling, player, false))
                    PlayerController.instance.rb.AddForce(push, ForceMode.VelocityChange);
            }
        }
    }

    /// <summary>
    /// Called from Tick on every peer. The telegraph is hidden when inactive, when there is no mode
    /// or when the visual has expired. The 2.85 ring radius matches the slam's reach.
    /// </summary>
    private void RenderClientVisual()
    {
        if (_visual == null) return;
        if (!Active || _clientVisualMode == 0 || World.Now > _clientVisualUntil)
        {
            _visual.HideAll();
            return;
        }
        if (_clientVisualMode == 1)
            _visual.ShowThrowArc(_clientArcStart, _clientArcApex, _clientArcEnd, _clientVisualProgress);
        else if (_clientVisualMode == 2)
            _visual.ShowLeapRing(_clientRingCenter, 2.85f, _clientRingLocked, Time.time);
    }

    private void ClearClientVisual()
    {
        _clientVisualMode = 0;
        _clientVisualUntil = 0;
        _visual?.HideAll();
    }

    /// <summary>
    /// Releases the carried enemy and resets the throw flags. Callers clear _monsterTarget
    /// themselves when they need to.
    /// </summary>
    private void AbortCarryLocal()
    {
        if (_carried != null) { _carried.AbortCarry(); _carried = null; }
        _throwWindupUntil = 0;
        _throwExecuted = false;
    }

    /// <summary>
    /// Also ends the leap and the telegraph, and the host sends ClearEvent so the peers drop theirs
    /// too.
    /// </summary>
    protected override void Interrupted()
    {
        AbortCarryLocal();
        CancelLeap(returnToState: false);
        _monsterTarget = null;
        _closeChaseStartedAt = 0;
        ClearClientVisual();
        if (Host) Broadcast(ClearEvent);
    }

    // Drop any carried monster and restore the leap lease before the object goes away.
    private void OnDestroy()
    {
        // Removal comes first, so the static registry never holds this component after it is
        // destroyed.
        Instances.Remove(this);
        AbortCarryLocal();
        CancelLeap(returnToState: false);
        _rigArt?.Dispose();
    }
}
