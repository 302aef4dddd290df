/*
 * Runs an enemy's stealth behaviour around enemy orbs. On the host, Tick picks a free orb, sneaks
 * to it, carries it to a secluded floor spot and holds a timed ritual that respawns the orb's
 * source enemy. Along the way it casts decoys, ambushes isolated players and retreats in smoke
 * when seen up close or hurt. StepNativeStealth turns the current Mode and _stealthGoal into
 * nav-agent movement and base grabber states, and PlanStealthWaypoint keeps that goal fresh from
 * scored nav-mesh samples. Decisions go out through Broadcast as numbered events, which OnEvent
 * turns into visuals, sounds and the ambush damage. A static claim table shared by all instances
 * stops two of them taking the same orb.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lorrato.MutantEnemies.Core;
using UnityEngine;
using UnityEngine.AI;

namespace Lorrato.MutantEnemies.Mutations;

/// <summary>
/// Covert orb thief for the hidden state: Gravekeeper watches for a drop nobody can see,
/// drifts through constantly rerouted out-of-sight waypoints, grabs it from behind, and
/// keeps creeping until a secluded ritual circle can revive an earlier enemy.
/// </summary>
public sealed class Gravekeeper : Mutation
{
    internal const int Id = 48;
    internal const string Title = "Gravekeeper";
    /// <summary>
    /// Used as the aura colour through AuraColor, even though Setup and Tick keep the aura
    /// suppressed while cloaked.
    /// </summary>
    internal static readonly Color32 Tint = new(48, 224, 176, 255);

    /// <summary>
    /// Event kinds stored in MutationEvent.Kind. They must stay distinct because OnEvent switches
    /// on them. ClearEvent is handled before the active and dead check, so a clear always reaches
    /// an inactive or dead instance.
    /// </summary>
    private const int ClearEvent = 0;
    private const int StateEvent = 1;
    private const int GrabOrbEvent = 2;
    private const int DropOrbEvent = 3;
    private const int RitualStartEvent = 4;
    private const int ReviveDoneEvent = 5;
    private const int DecoyEvent = 6;
    private const int AmbushEvent = 7;
    private const int SmokeEvent = 8;

    /// <summary>
    /// Static, so it is shared by every Gravekeeper. It maps an orb id from RailgunPhysics.Id to
    /// the instance carrying it. Entries are added in GrabOrb and removed by DropCarriedOrb,
    /// CompleteRevival, Interrupted or Prune.
    /// </summary>
    private static readonly Dictionary<int, Gravekeeper> ClaimedOrbs = new();
    /// <summary>
    /// One path object is reused by every CalculatePath reachability check in PlanStealthWaypoint,
    /// so no path is allocated per candidate.
    /// </summary>
    private readonly NavMeshPath _pathCheck = new();

    private EnemyHeadGrabber _grabber;
    private EnemyParent _parent;
    private EnemyRigidbody _rig;
    private Rigidbody _body;
    private EnemyNavMeshAgent _nav;
    private NavMeshAgent _agent;
    private NavMeshQueryFilter _navFilter;
    private Aura _aura;
    private GravekeeperModelRig _modelRig;
    private GravekeeperRitualVisual _ritualVisual;

    /// <summary>
    /// _targetOrb is the orb being approached, and _carriedOrb is the one being held. GrabOrb moves
    /// the first into the second, so both are never set through a grab.
    /// </summary>
    private EnemyValuable _targetOrb;
    private EnemyValuable _carriedOrb;
    private PhysGrabObject _carriedPb;
    private EnemyParent _reviveSource;
    /// <summary>
    /// Zero means nothing is carried. DropCarriedOrb, CompleteRevival and Interrupted test it
    /// before touching ClaimedOrbs.
    /// </summary>
    private int _carriedOrbId;

    /// <summary>
    /// Vector3.zero stands for "no goal" in StepNativeStealth, and for "no spot chosen yet" in the
    /// carry branch of Tick.
    /// </summary>
    private Vector3 _stealthGoal;
    private Vector3 _ritualSpot;
    /// <summary>
    /// These hold absolute World.Now times, not durations. Their starting value of zero makes every
    /// check due on the first tick.
    /// </summary>
    private double _nextDecisionAt;
    private double _nextOrbScanAt;
    private double _nextStealthPlanAt;
    private double _nextDecoyAt;
    private double _nextAmbushAt;
    private double _nextSmokeAt;
    private double _nextRevivalAt;
    private double _ritualStartAt;
    private double _smokeUntil;
    private double _revealUntil;
    private double _carryStartedAt;
    /// <summary>
    /// Stores the exposure result from the last decision, so StepNativeStealth can choose a speed
    /// between the 0.22 s decisions.
    /// </summary>
    private bool _wasExposed;
    /// <summary>
    /// These keep the enemy's original sighting-stinger and near-music flags so OnDestroy can put
    /// them back.
    /// </summary>
    private bool _savedStinger;
    private bool _savedNearMusic;

    public override string MutationName => Title;
    protected override Color? AuraColor => Tint;
    internal GravekeeperMode Mode { get; private set; }
    internal EnemyHeadGrabber Controller => _grabber;
    internal Transform OwnerRoot => Root;
    internal EnemyParent ParentEnemy => _parent;
    internal EnemyValuable CarriedOrb => _carriedOrb;

    /// <summary>
    /// Cloaked means active, not mid-ritual, and past any reveal window set by a ritual, an ambush,
    /// a smoke escape or damage.
    /// </summary>
    internal bool IsCloaked =>
        Active && Mode != GravekeeperMode.Ritual && World.Now >= _revealUntil;

    /// <summary>
    /// Adds one rule to IsCloaked: a stunned Gravekeeper is never silenced, so the sighting stinger
    /// can play while it is stunned.
    /// </summary>
    internal bool IsSilenced =>
        Active && Mode != GravekeeperMode.Ritual && World.Now >= _revealUntil && Enemy?.IsStunned() != true;
    internal int RevivalsCompleted { get; private set; }
    internal int AmbushHits { get; private set; }
    internal int DecoysCast { get; private set; }
    internal int SmokeEscapes { get; private set; }
    internal GravekeeperModelRig ModelRig => _modelRig;
    internal GravekeeperRitualVisual ActiveRitualVisual => _ritualVisual;
    /// <summary>
    /// When false, StepNativeStealth returns straight away and the base grabber behaviour is left
    /// alone.
    /// </summary>
    internal bool StealthAiEnabled { get; set; } = true;

    /// <summary>Removes claims whose Gravekeeper has been destroyed so orbs return to circulation.</summary>
    internal static void Prune()
    {
        // Returns early when the table is empty, so no list is allocated on most calls.
        if (ClaimedOrbs.Count == 0)
            return;
        // Stale keys are gathered first because a Dictionary cannot be changed while it is being
        // enumerated. The null test uses Unity's overloaded equality, so a destroyed Gravekeeper
        // counts as null.
        List<int> stale = new();
        foreach (KeyValuePair<int, Gravekeeper> entry in ClaimedOrbs)
            if (entry.Value == null)
                stale.Add(entry.Key);
        for (int i = 0; i < stale.Count; i++)
            ClaimedOrbs.Remove(stale[i]);
    }

    /// <summary>
    /// A claim blocks others only while its owner exists, is not the caller and is Active. A
    /// leftover entry from an inactive or destroyed owner never locks an orb.
    /// </summary>
    internal static bool ClaimedByOther(int orbId, Gravekeeper self) =>
        ClaimedOrbs.TryGetValue(orbId, out Gravekeeper claimant)
        && claimant != null
        && claimant != self
        && claimant.Active;

    /// <summary>
    /// Fails fast with InvalidOperationException when a core enemy component cannot be read,
    /// because Tick and StepNativeStealth use these fields without null checks.
    /// </summary>
    protected override void Setup()
    {
        _grabber = GetComponent<EnemyHeadGrabber>();
        _parent = GetComponentInParent<EnemyParent>()
                  ?? throw new InvalidOperationException("Missing EnemyParent on Gravekeeper");
        _rig = Native.Read<EnemyRigidbody>(Native.EnemyBody, Enemy)
               ?? throw new InvalidOperationException("Missing EnemyRigidbody on Gravekeeper");
        _body = Native.Read<Rigidbody>(Native.RigBody, _rig)
                ?? throw new InvalidOperationException("Missing Rigidbody on Gravekeeper");
        _nav = Native.Read<EnemyNavMeshAgent>(Native.EnemyNavigation, Enemy)
               ?? throw new InvalidOperationException("Missing EnemyNavMeshAgent on Gravekeeper");
        _agent = Native.Read<NavMeshAgent>(Native.NavigationAgent, _nav)
                 ?? throw new InvalidOperationException("Missing NavMeshAgent on Gravekeeper");
        // The query filter copies the agent's type and area mask, so SamplePosition and
        // CalculatePath only accept points the agent can actually walk.
        _navFilter = new NavMeshQueryFilter { agentTypeID = _agent.agentTypeID, areaMask = _agent.areaMask };
        _aura = GetComponentInChildren<Aura>(true);
        if (_aura != null)
            _aura.Suppressed = true;
        _modelRig = new GravekeeperModelRig(_grabber, Enemy);
        if (Enemy != null)
        {
            // Takes the flags before setting them to false. Tick then controls them, and OnDestroy
            // restores these saved values.
            _savedStinger = Enemy.SightingStinger;
            _savedNearMusic = Enemy.EnemyNearMusic;
            Enemy.SightingStinger = false;
            Enemy.EnemyNearMusic = false;
        }

        // Each preload uses the same key, clip getter and two factors that OnEvent later passes to
        // NativeSounds.Variant. Change both places together.
        NativeSounds.Preload("gravekeeper.lure", () => _grabber.anim?.soundFootstepLight, .86f, .9f);
        NativeSounds.Preload("gravekeeper.snatch", () => _grabber.anim?.soundGrabHead, 1.18f, .72f);
        NativeSounds.Preload("gravekeeper.ritual", () => _grabber.anim?.soundReleaseHeadStart, .76f, .85f);
        NativeSounds.Preload("gravekeeper.revive", () => _grabber.anim?.soundReleaseHeadEnd, .72f, 1.05f);
        NativeSounds.Preload("gravekeeper.ambush", () => _grabber.anim?.soundDropkickHit, 1.15f, .95f);
        NativeSounds.Preload("gravekeeper.smoke", () => _grabber.anim?.soundTeleportOut, 1.12f, .82f);
    }

    /// <summary>
    /// Falls back to the transform when there is no rigidbody.
    /// </summary>
    private Vector3 BodyPos => _body != null ? _body.position : transform.position;

    protected override void Tick()
    {
        // Everything before the Host check runs on every instance, so aura, audio flags and model
        // animation follow the replicated Mode. Only the decision logic below is host-only.
        bool cloaked = IsSilenced;
        if (_aura != null)
            _aura.Suppressed = IsCloaked;
        if (Enemy != null)
        {
            // Hide the base "enemy near" soundscape while living as an unseen map actor.
            Enemy.SightingStinger = !cloaked && _savedStinger;
            // Near music stays off on every tick. OnDestroy restores the saved value.
            Enemy.EnemyNearMusic = false;
        }
        if (_modelRig != null)
        {
            _modelRig.ApplyActive(Active && Enemy?.IsStunned() != true);
            if (Active && Enemy?.IsStunned() != true)
                _modelRig.Animate(Time.deltaTime, IsCloaked, Mode == GravekeeperMode.Ritual || !IsCloaked);
        }
        // Non-host instances stop here and learn the mode only from StateEvent.
        if (!Host)
            return;

        double now = World.Now;
        // A ritual takes over the whole tick. No scanning, smoke or ambush can interrupt it from
        // here, though OnDamaged can still drop the orb.
        if (Mode == GravekeeperMode.Ritual) { StepRitual(now); return; }

        if (_carriedOrb != null && _carriedPb != null)
        {
            // An orb that turns invalid is dropped at once; for example, a player grabbing it
            // makes playerGrabbing non-empty. This runs every frame, before the 0.22 s decision
            // throttle.
            if (!ValidOrbForCarry(_carriedOrb, _carriedPb))
                DropCarriedOrb(true);
            else
            {
                // The orb is held at the grabber's head target when there is one. Otherwise it
                // sits 0.95 m above and 0.45 m in front of the body.
                Vector3 cradle = _grabber.headTargetPositionTransform != null
                    ? _grabber.headTargetPositionTransform.position
                    : BodyPos + Vector3.up * .95f + transform.forward * .45f;
                HoldCarriedOrb(_carriedPb, cradle);
            }
        }

        // Scans only while empty-handed and past the 14 s revival cooldown. The mode switches to
        // ApproachOrb only from Stalk or HideFreeze, and from ApproachOrb back to Stalk when no orb
        // is found; in other modes the target is updated and picked up by the next decision.
        if (now >= _nextOrbScanAt && _carriedOrb == null && now >= _nextRevivalAt)
        {
            // The scan repeats every 0.55 s. Each scan walks every EnemyValuable in the scene.
            _nextOrbScanAt = now + .55;
            _targetOrb = SelectBestOrb(out EnemyParent source);
            _reviveSource = source;
            if (_targetOrb != null && _reviveSource != null
                && Mode is GravekeeperMode.Stalk or GravekeeperMode.HideFreeze)
                SetMode(GravekeeperMode.ApproachOrb);
            else if (_targetOrb == null && Mode == GravekeeperMode.ApproachOrb)
                SetMode(GravekeeperMode.Stalk);
        }

        if (now < _nextDecisionAt)
            return;
        // Everything below runs at most every 0.22 s, in priority order: close-range smoke escape,
        // ongoing smoke, carrying, the target orb, ambush, hiding, then lure and wander.
        _nextDecisionAt = now + .22;
        bool exposed = IsExposedToAnyPlayer(BodyPos + Vector3.up * .9f, out PlayerAvatar watcher, out float watcherDistance);
        _wasExposed = exposed;

        // If a watching player's eye is within 5.2 m and the smoke cooldown has passed, the
        // Gravekeeper retreats, even while carrying or approaching.
        if (exposed && watcherDistance <= 5.2f && Mode != GravekeeperMode.SmokeEscape && now >= _nextSmokeAt)
        {
            TriggerSmokeEscape(now);
            return;
        }

        if (Mode == GravekeeperMode.SmokeEscape)
        {
            // When the 2.4 s smoke window ends, the mode returns to carrying, approaching or
            // stalking, depending on what it still holds or targets.
            if (now >= _smokeUntil)
                SetMode(_carriedOrb != null ? GravekeeperMode.CarryOrb
                    : _targetOrb != null ? GravekeeperMode.ApproachOrb : GravekeeperMode.Stalk);
            else if (now >= _nextStealthPlanAt)
                PlanStealthWaypoint(BodyPos, BodyPos, true, now);
            return;
        }

        if (_carriedOrb != null && _carriedPb != null)
        {
            if (Mode != GravekeeperMode.CarryOrb)
                SetMode(GravekeeperMode.CarryOrb);
            if (now >= _nextStealthPlanAt)
            {
                // Ritual site must stay reachable; pick/refresh hidden points near the body.
                if (_ritualSpot == Vector3.zero || Vector3.Distance(_ritualSpot, BodyPos) > 22f
                    || MinPlayerDistance(_ritualSpot) < 7.5f)
                    _ritualSpot = FindSecludedRitualSpot(BodyPos);
                // Example: standing 1.5 m from the spot with the nearest player 8 m away reaches
                // the pad. Carrying 12 s unseen with a player 6.6 m away starts the ritual by the
                // sustained-carry rule instead. These checks run only at the 0.38 s planning
                // cadence.
                float pad = Vector3.Distance(BodyPos, _ritualSpot);
                float ritualClearance = MinPlayerDistance(BodyPos);
                bool reachedPad = pad <= 1.85f && ritualClearance >= 7.5f;
                bool sustainedCarry = now - _carryStartedAt > 11.0 && !exposed && ritualClearance >= 6.5f;
                if ((reachedPad || sustainedCarry) && StartRevivalRitual(now))
                    return;
                // This is reached when the ritual could not start, so the Gravekeeper keeps moving
                // toward the spot through hidden ground.
                PlanStealthWaypoint(BodyPos, _ritualSpot, false, now);
            }
            return;
        }

        if (_targetOrb != null)
        {
            // The source is resolved again on each decision, so an orb whose source has gone is
            // dropped as a target.
            PhysGrabObject pb = _targetOrb.GetComponent<PhysGrabObject>();
            EnemyParent source = EnemyOrbRegistry.ResolveSource(_targetOrb, _parent);
            bool targetGone = pb == null || _targetOrb == null || pb.dead
                              || !_targetOrb.gameObject.activeInHierarchy || source == null
                              || ClaimedByOther(RailgunPhysics.Id(pb), this);
            if (targetGone)
            {
                _targetOrb = null;
                _reviveSource = null;
                SetMode(GravekeeperMode.Stalk);
            }
            else
            {
                _reviveSource = source;
                Vector3 pivot = pb.centerPoint;
                float distance = Vector3.Distance(BodyPos, pivot);
                bool watched = IsPointWatched(pivot, out PlayerAvatar targetWatcher);
                // A grab needs the orb within 1.65 m, free of players, and a clear line from 0.6 m
                // above the body to its centre.
                bool animaAccurate = distance <= 1.65f && !pb.grabbed && pb.playerGrabbing.Count == 0
                                     && !World.Blocked(BodyPos + Vector3.up * .6f, pivot, Root);
                if (animaAccurate)
                    GrabOrb(_targetOrb, pb, _reviveSource, now);
                else if (watched && distance < 6.5f)
                {
                    // When the orb is in a player's view and closer than 6.5 m, the Gravekeeper
                    // waits 5.5 m back and may cast a lure toward that watcher to pull them away.
                    SetMode(GravekeeperMode.WaitForOpening);
                    if (targetWatcher != null && now >= _nextDecoyAt)
                        TryCastPhantomLure(targetWatcher, now);
                    if (now >= _nextStealthPlanAt)
                        PlanStealthWaypoint(BodyPos, pivot, false, now, holdBackFromGoal: 5.5f);
                }
                else
                {
                    SetMode(GravekeeperMode.ApproachOrb);
                    if (now >= _nextStealthPlanAt)
                        PlanStealthWaypoint(BodyPos, pivot, false, now);
                }
                return;
            }
        }

        // The ambush is tried before hiding, so a nearby isolated player from behind is struck
        // even when the Gravekeeper is exposed.
        if (TryAmbushIsolatedPlayer(now))
            return;
        // On becoming exposed, it switches to HideFreeze once and plans a retreat point at once,
        // without waiting for the planning cooldown.
        if (exposed && Mode != GravekeeperMode.HideFreeze)
        {
            SetMode(GravekeeperMode.HideFreeze);
            PlanStealthWaypoint(BodyPos, BodyPos, true, now);
            return;
        }
        PlayerAvatar nearest = World.Players.Where(DeathlightRoute.Living)
            .OrderBy(p => (p.transform.position - BodyPos).sqrMagnitude).FirstOrDefault();
        // Conjure a phantom orb when the hunt needs to proceed but no real orb is available.
        if (nearest != null && now >= _nextDecoyAt)
        {
            float pursuitDistance = Vector3.Distance(BodyPos, nearest.transform.position);
            // A lure is cast only when the nearest living player is between 5.5 m and 15 m away.
            if (pursuitDistance is >= 5.5f and <= 15f)
                TryCastPhantomLure(nearest, now);
        }
        if (now >= _nextStealthPlanAt)
        {
            Vector3 goal = nearest != null ? nearest.transform.position : BodyPos;
            // The goal is the nearest player, kept 4.5 m back. With no living players the goal is
            // the body itself, so it effectively idles.
            PlanStealthWaypoint(BodyPos, goal, exposed, now, holdBackFromGoal: 4.5f);
        }
    }

    /// <summary>
    /// The base grabber states are overridden only when the AI is enabled, the Gravekeeper is
    /// active and not stunned, and the base grabber is not in Roam, Chase, BegPlayer or
    /// DropKickGrabbedPlayer. Those early exits return true. Otherwise the body runs through Guard
    /// and the Faulted flag is returned.
    /// </summary>
    internal bool StepNativeStealth()
    {
        if (!StealthAiEnabled || !Active || _grabber == null || Enemy == null || Enemy.IsStunned())
            return true;
        if (_grabber.currentState is EnemyHeadGrabber.State.Roam or EnemyHeadGrabber.State.Chase
            or EnemyHeadGrabber.State.BegPlayer or EnemyHeadGrabber.State.DropKickGrabbedPlayer)
            return true;

        if (!Host)
            return true;
        Guard("gravekeeper stealth drive", () =>
        {
            // During the ritual it stands still, faces the head target where the held orb hovers,
            // and reports Idle.
            if (Mode == GravekeeperMode.Ritual)
            {
                _nav.ResetPath();
                _nav.Stop(.15f);
                FaceDirection(_grabber.headTargetPositionTransform != null
                    ? _grabber.headTargetPositionTransform.position - BodyPos : transform.forward);
                _grabber.currentState = EnemyHeadGrabber.State.Idle;
                return;
            }

            // Speed by mode: SmokeEscape 6.5; ApproachOrb while unseen 4.2; CarryOrb 4.8 when
            // exposed or 3.4 when not; HideFreeze 2.8; any other case 2.9. That includes
            // ApproachOrb while exposed and WaitForOpening.
            float speed = Mode == GravekeeperMode.SmokeEscape
                ? 6.5f
                : Mode == GravekeeperMode.ApproachOrb && !_wasExposed
                    ? 4.2f
                    : Mode == GravekeeperMode.CarryOrb
                        ? (_wasExposed ? 4.8f : 3.4f)
                        : Mode == GravekeeperMode.HideFreeze
                            ? 2.8f
                            : 2.9f;
            // It stops within 0.45 m of the goal. A zero goal also means stop, because
            // PlanStealthWaypoint has not run yet.
            if (_stealthGoal != Vector3.zero && Vector3.Distance(BodyPos, _stealthGoal) > .45f)
            {
                _nav.SetDestination(_stealthGoal);
                _nav.OverrideAgent(speed, 14f, .25f);
                _rig.OverrideFollowPosition(.2f, speed);
                Vector3 moveDir = StatuesAmbush.Flat(_agent.velocity);
                if (moveDir.sqrMagnitude > .04f)
                    FaceDirection(moveDir);
                // Speeds of 4 or more report Persecuting (smoke, unseen approach, exposed carry).
                // Everything slower reports Approaching.
                _grabber.currentState = speed >= 4f ? EnemyHeadGrabber.State.Persecuting : EnemyHeadGrabber.State.Approaching;
            }
            else
            {
                _nav.Stop(.15f);
                _grabber.currentState = EnemyHeadGrabber.State.Idle;
            }
        });
        return Faulted;
    }

    private void FaceDirection(Vector3 dir)
    {
        // The rotation target is written into the grabber when that member is available. The
        // transform is also turned through the grabber's horizontal spring, so it turns smoothly
        // rather than snapping.
        Quaternion rotation = World.FlatLook(dir, transform.forward);
        Native.HeadGrabberRotationTarget?.SetValue(_grabber, rotation);
        transform.rotation = SemiFunc.SpringQuaternionGet(_grabber.horizontalRotationSpring, rotation);
    }

    /// <summary>Scores every free enemy orb and picks the best one.</summary>
    private EnemyValuable SelectBestOrb(out EnemyParent bestSource)
    {
        bestSource = null;
        EnemyValuable best = null;
        float bestScore = float.NegativeInfinity;
        Vector3 center = BodyPos;
        EnemyValuable[] valuables = FindObjectsByType<EnemyValuable>(FindObjectsSortMode.None);
        for (int i = 0; i < valuables.Length; i++)
        {
            EnemyValuable candidate = valuables[i];
            if (candidate == null || !candidate.gameObject.activeInHierarchy)
                continue;
            PhysGrabObject pb = candidate.GetComponent<PhysGrabObject>();
            if (pb == null || pb.dead || pb.rb == null || pb.rb.isKinematic || ClaimedByOther(RailgunPhysics.Id(pb), this))
                continue;
            EnemyParent source = EnemyOrbRegistry.ResolveSource(candidate, _parent);
            if (source == null)
                continue;

            float distance = Vector3.Distance(center, pb.centerPoint);
            bool watched = IsPointWatched(pb.centerPoint, out _);
            // An orb being held is still scored, with occupied passed to the rules, but Tick only
            // grabs it once it is free.
            bool occupied = pb.grabbed || pb.playerGrabbing.Count > 0;
            bool special = candidate.GetComponent<MutantOrbReward>() != null;
            float score = GravekeeperRules.ScoreOrbCandidate(
                EnemyOrbRegistry.InferDifficultyTier(candidate), special, distance, watched, occupied);
            if (score > bestScore)
            {
                bestScore = score;
                best = candidate;
                bestSource = source;
            }
        }
        return best;
    }

    /// <summary>
    /// Overwrites any existing claim for this orb id. A new ritual spot is chosen right away, so
    /// the carry branch has a destination on its first planning pass.
    /// </summary>
    internal void GrabOrb(EnemyValuable orb, PhysGrabObject pb, EnemyParent source, double now)
    {
        int orbId = RailgunPhysics.Id(pb);
        ClaimedOrbs[orbId] = this;
        _carriedOrb = orb;
        _carriedPb = pb;
        _carriedOrbId = orbId;
        _reviveSource = source;
        _targetOrb = null;
        _carryStartedAt = now;
        _ritualSpot = FindSecludedRitualSpot(BodyPos);
        SetMode(GravekeeperMode.CarryOrb);
        Broadcast(GrabOrbEvent, new Vector3[] { BodyPos }, new[] { orbId });
    }

    /// <summary>
    /// Removes the claim only if this instance owns it, so dropping never frees an orb another
    /// Gravekeeper holds. Only the host broadcasts the drop, and all carry state is reset.
    /// </summary>
    private void DropCarriedOrb(bool broadcast)
    {
        if (_carriedOrbId != 0 && ClaimedOrbs.TryGetValue(_carriedOrbId, out Gravekeeper claimant)
            && claimant == this)
            ClaimedOrbs.Remove(_carriedOrbId);
        if (broadcast && Host && _carriedOrbId != 0)
            Broadcast(DropOrbEvent, new Vector3[] { BodyPos }, new[] { _carriedOrbId });
        _carriedOrb = null;
        _carriedPb = null;
        _carriedOrbId = 0;
        _ritualSpot = Vector3.zero;
        // Leaving CarryOrb or Ritual returns to Stalk. Other modes, such as SmokeEscape, are kept.
        if (Mode is GravekeeperMode.CarryOrb or GravekeeperMode.Ritual)
            SetMode(GravekeeperMode.Stalk);
    }

    /// <summary>
    /// A held orb stays valid only while it is active, alive, dynamic and held by no player.
    /// </summary>
    private static bool ValidOrbForCarry(EnemyValuable orb, PhysGrabObject pb) =>
        orb != null && orb.gameObject.activeInHierarchy && pb != null && !pb.dead
        && pb.rb != null && !pb.rb.isKinematic && pb.playerGrabbing.Count == 0;

    /// <summary>
    /// Pulls the carried orb toward its hold point with zero gravity. Host-only physics;
    /// clients see the orb move through normal entity sync.
    /// </summary>
    private void HoldCarriedOrb(PhysGrabObject pb, Vector3 destination)
    {
        // A kinematic or missing body cannot be pushed, so nothing is done.
        if (pb.rb == null || pb.rb.isKinematic)
            return;
        // Gravity is cancelled even when the orb is too far to pull.
        pb.OverrideZeroGravity(.18f);
        Vector3 delta = destination - pb.centerPoint;
        // Pulling stops beyond sqrt(14), about 3.74 m, so a far-off orb is not dragged across the
        // level.
        if (delta.sqrMagnitude > 14f)
            return;
        // The target velocity is 8.5 times the offset, capped at 8 m/s. Example: 0.5 m away gives
        // 4.25 m/s, and 1 m away gives 8.5, capped to 8. The velocity gap is closed by 20 ×
        // deltaTime per frame, about a third at 60 fps.
        Vector3 wanted = Vector3.ClampMagnitude(delta * 8.5f, 8f);
        pb.rb.AddForce((wanted - pb.rb.linearVelocity) * (20f * Time.deltaTime), ForceMode.Acceleration);
    }

    internal bool StartRevivalRitual(double now)
    {
        if (_carriedOrb == null || _carriedPb == null || _reviveSource == null)
            return false;
        // Probes for floor under the body, passing 0.35 and 2.2 to FaultlinePaths.Floor, and uses
        // the hit point as the circle. If none is found it uses the body position.
        Vector3 circle = FaultlinePaths.Floor(BodyPos, Root, out RaycastHit floorHit, .35f, 2.2f)
            ? floorHit.point : BodyPos;
        _ritualStartAt = now;
        _ritualSpot = circle;
        // The reveal lasts the 4.5 s ritual plus 0.5 s. The 4.5 here, in the broadcast value and
        // in StepRitual must stay equal.
        _revealUntil = now + 4.5 + .5;
        SetMode(GravekeeperMode.Ritual);
        Broadcast(RitualStartEvent, new[] { circle }, new[] { _carriedOrbId },
            new[] { 4.5f });
        return true;
    }

    private void StepRitual(double now)
    {
        // The Equals(null) check catches an orb object destroyed elsewhere. Any invalid orb aborts
        // the ritual.
        if (_carriedOrb == null || _carriedPb == null || _carriedOrb.Equals(null) || !ValidOrbForCarry(_carriedOrb, _carriedPb))
        {
            AbortRitual();
            return;
        }
        float elapsed = (float)(now - _ritualStartAt);
        // The orb bobs 0.95 m above the circle by ±0.08 m at 3.8 rad/s.
        Vector3 hover = _ritualSpot + Vector3.up * (.95f + Mathf.Sin(elapsed * 3.8f) * .08f);
        HoldCarriedOrb(_carriedPb, hover);
        if (elapsed < 4.5f)
            return;
        CompleteRevival(now);
    }

    private void AbortRitual()
    {
        if (_ritualVisual != null)
        {
            Destroy(_ritualVisual.gameObject);
            _ritualVisual = null;
        }
        DropCarriedOrb(true);
    }

    private void CompleteRevival(double now)
    {
        // Orb and body are copied to locals before the carry fields are cleared. The source is
        // resolved again, falling back to the one saved at grab time.
        EnemyValuable orbComponent = _carriedOrb;
        PhysGrabObject pb = _carriedPb;
        EnemyParent source = orbComponent != null
            ? EnemyOrbRegistry.ResolveSource(orbComponent, _parent) : null;
        source ??= _reviveSource;
        if (_carriedOrbId != 0 && ClaimedOrbs.TryGetValue(_carriedOrbId, out Gravekeeper claimant)
            && claimant == this)
            ClaimedOrbs.Remove(_carriedOrbId);
        _carriedOrb = null;
        _carriedPb = null;
        _carriedOrbId = 0;

        if (pb != null)
        {
            // The orb is marked dead before it is destroyed, so any check on pb.dead rejects it.
            pb.dead = true;
            pb.DestroyPhysGrabObject();
        }
        else if (orbComponent != null)
            Destroy(orbComponent.gameObject);

        Vector3 spot = _ritualSpot;
        // The source is revived only when it is not currently spawned. Even so, the revival
        // counter, cooldown and broadcast below always run.
        if (source != null && !Native.Get(Native.ParentSpawned, source))
        {
            EnemyHealth health = source.GetComponentInChildren<EnemyHealth>(true);
            if (health != null)
            {
                Native.EnemyDead?.SetValue(health, false);
                Native.EnemyDeadImpulse?.SetValue(health, false);
                // Clears the dead flags and writes the component's own health value back as
                // current health before respawning.
                Native.EnemyHealthCurrent?.SetValue(health, health.health);
            }
            source.DespawnedTimer = 0f;
            // The ritual spot is recorded as the revive position before spawn is invoked.
            // Afterwards the enemy is teleported and its navigation warped there.
            MutationSelection.For(source).ReviveSpawnPosition = spot;
            Native.EnemyParentSpawn?.Invoke(source, null);
            Enemy respawned = source.GetComponentInChildren<Enemy>(true);
            if (respawned != null)
            {
                respawned.EnemyTeleported(spot);
                Native.Read<EnemyNavMeshAgent>(Native.EnemyNavigation, respawned)?.Warp(spot, true);
            }
            // The risen enemy cannot be stunned for 2.5 s and gets an 18 s buff. The buff
            // component is reused when one is already attached.
            source.GetComponentInChildren<EnemyStateStunned>(true)?.OverrideDisable(2.5f);
            GravekeeperRisenBuff buff = source.GetComponent<GravekeeperRisenBuff>()
                                        ?? source.gameObject.AddComponent<GravekeeperRisenBuff>();
            buff.Activate(now, 18f);
            PlayerAvatar noisy = World.Players.Where(DeathlightRoute.Living)
                .OrderBy(p => (p.transform.position - spot).sqrMagnitude).FirstOrDefault();
            // Sends the enemy director to investigate the position of the living player nearest
            // the ritual spot, for 18.
            if (noisy != null)
                EnemyDirector.instance?.SetInvestigate(noisy.transform.position, 18f, false);
        }

        RevivalsCompleted++;
        // Tick's orb scan is gated on this time, so no new orb is hunted for 14 s.
        _nextRevivalAt = now + 14.0; // cooldown so players can recover
        SetMode(GravekeeperMode.Stalk);
        Broadcast(ReviveDoneEvent, new[] { spot });
    }

    /// <summary>Phantom illusion flung away from the hunter until a real orb reaches her hands.</summary>
    private bool TryCastPhantomLure(PlayerAvatar towardPlayer, double now)
    {
        // Bails out while on cooldown. The cooldown is only started on success, so a failed cast
        // can be retried at the next decision.
        if (now < _nextDecoyAt)
            return false;
        Vector3 playerPos = towardPlayer.transform.position;
        // This is the direction from the Gravekeeper to the player, so lure points land beyond the
        // player relative to the Gravekeeper.
        Vector3 awayFromPlayer = StatuesAmbush.Flat(playerPos - BodyPos).normalized;
        if (awayFromPlayer.sqrMagnitude < .1f)
            awayFromPlayer = Vector3.forward;
        // The decoy pops up broadside from the hunter, never in her face — it's an
        // illusion meant to pull the searcher off the real trail. Bounded retries run
        // on whichever arc the nav mesh edge allows; nothing is spawned when there's
        // no safe footing (e.g. in confined passages).
        for (int attempt = 0; attempt < 6; attempt++)
        {
            // The angles alternate sides and widen: +55, -77, +99, -121, +143, -165 degrees, each
            // placed 6 to 10.5 m from the player.
            float yaw = (attempt % 2 == 0 ? 1f : -1f) * (55f + attempt * 22f);
            Vector3 sidestep = Quaternion.AngleAxis(yaw, Vector3.up) * awayFromPlayer;
            Vector3 candidate = playerPos + sidestep * UnityEngine.Random.Range(6f, 10.5f);
            if (!NavMesh.SamplePosition(candidate, out NavMeshHit hit, 1.5f, _navFilter))
                continue;
            // The decoy's end point is 1.6 m along world +X, snapped to the nav mesh when
            // possible. Otherwise it is left unsnapped.
            Vector3 arrival = hit.position + Vector3.right * 1.6f;
            if (NavMesh.SamplePosition(arrival, out NavMeshHit arrivalHit, 1.4f, _navFilter))
                arrival = arrivalHit.position;

            _nextDecoyAt = now + 9.5;
            DecoysCast++;
            Broadcast(DecoyEvent, new[] { hit.position, arrival });
            return true;
        }
        return false;
    }

    private bool TryAmbushIsolatedPlayer(double now)
    {
        // Golden moment: she is within striking distance of someone with nothing visible to
        // investigate, no teammate within the whispering radius. She flickers in from the
        // dark, strikes their flashlight, drains a sliver of health, and leaves in smoke.
        if (_carriedOrb != null || now < _nextAmbushAt)
            return false;
        // Living players are taken as an array once, so the isolation check and the nearest-first
        // loop see the same set.
        PlayerAvatar[] living = World.Players.Where(DeathlightRoute.Living).ToArray();
        foreach (PlayerAvatar target in living.OrderBy(pl => (pl.transform.position - BodyPos).sqrMagnitude))
        {
            float distance = Vector3.Distance(BodyPos, target.transform.position);
            // Only players within 3.25 m are considered. The receiving side accepts the hit up to
            // 4.75 m to allow for movement.
            if (distance > 3.25f)
                continue;
            // A target is isolated when no other living player is within 7 m (49 is 7 squared).
            bool isolated = !living.Any(other => other != target
                && (other.transform.position - target.transform.position).sqrMagnitude
                < 49f);
            Vector3 facing = PlayerLookForward(target);
            Vector3 awayFromGravekeeper = BodyPos - target.transform.position;
            if (!GravekeeperRules.CanAmbushFromBehind(facing.x, facing.z, awayFromGravekeeper.x,
                    awayFromGravekeeper.z, distance, isolated, false, now, _nextAmbushAt))
                continue;
            Vector3 goal = World.Chest(target);
            if (World.Blocked(BodyPos + Vector3.up * .6f, goal, Root))
                continue;

            // An 8 s ambush cooldown and a 1.4 s reveal. Damage 26 is sent in the ids and must
            // stay within the 1 to 45 range OnEvent accepts.
            _nextAmbushAt = now + 8.0;
            _revealUntil = now + 1.4;
            AmbushHits++;
            Broadcast(AmbushEvent, new[] { BodyPos, target.transform.position },
                new[] { World.Id(target), 26 });
            // The sprintOnly escape skips the smoke cooldown, the smoke broadcast and its
            // defensive effects, and only starts the 2.4 s retreat.
            TriggerSmokeEscape(now, true);
            return true;
        }
        return false;
    }

    internal void TriggerSmokeEscape(double now, bool sprintOnly = false)
    {
        if (now < _nextSmokeAt && !sprintOnly)
            return;
        // The full escape starts a 10 s cooldown and a reveal of at least 0.6 s. It shakes the
        // rig, disables grabbing it for 1.2 s, sets 0.45 damage resistance for 1.2 s, and
        // broadcasts the smoke visual.
        if (!sprintOnly)
        {
            _nextSmokeAt = now + 10.0;
            _revealUntil = Math.Max(_revealUntil, now + .6);
            SmokeEscapes++;
            Native.TriggerGrabReleaseShake(_rig);
            Native.Read<PhysGrabObject>(Native.RigPhysGrabObject, _rig)?.OverrideGrabDisable(1.2f);
            Health?.OverrideDamageResistance(.45f, 1.2f);
            Broadcast(SmokeEvent, new[] { BodyPos });
        }
        _smokeUntil = now + 2.4f;
        SetMode(GravekeeperMode.SmokeEscape);
        PlanStealthWaypoint(BodyPos, BodyPos, true, now);
    }

    /// <summary>Getting hit shatters relic concentration and forces a smoke retreat.</summary>
    internal void OnDamaged(int damage)
    {
        // Damage is handled only by the active host.
        if (!Host || !Active)
            return;
        // Being hit reveals the Gravekeeper for at least 1.6 s.
        _revealUntil = Math.Max(_revealUntil, World.Now + 1.6);
        if (_carriedOrb != null && GravekeeperRules.ShouldInterruptCarry(Enemy?.IsStunned() ?? false, Dead, damage))
            DropCarriedOrb(true);
        // Mid-ritual there is no smoke retreat, but the drop above can still end the ritual,
        // because StepRitual aborts once the orb is gone.
        if (!Dead && Enemy?.IsStunned() != true && Mode != GravekeeperMode.Ritual && World.Now >= _nextSmokeAt)
            TriggerSmokeEscape(World.Now);
    }

    private void PlanStealthWaypoint(Vector3 from, Vector3 strategicGoal, bool retreat, double now,
        float holdBackFromGoal = 0f)
    {
        // The next replan is due 0.38 s from now.
        _nextStealthPlanAt = now + .38;
        Vector3 best = from;
        float bestScore = float.NegativeInfinity;
        // Adaptive hunt: walk toward the player through the low-visibility side of the room,
        // but keep enough distance to remain unseen instead of stopping in their light.
        for (int attempt = 0; attempt < 10; attempt++)
        {
            Vector3 candidate;
            // Attempt 0 scores staying put, so a better candidate is needed to move.
            if (attempt == 0)
                candidate = from;
            else if (attempt <= 2 && !retreat && Vector3.Distance(from, strategicGoal) > holdBackFromGoal + 1f)
            {
                Vector3 toward = StatuesAmbush.Flat(strategicGoal - from).normalized;
                if (attempt == 2)
                    toward = Quaternion.AngleAxis(35f, Vector3.up) * toward;
                candidate = from + toward * Mathf.Min(5.5f,
                    Mathf.Max(2f, Vector3.Distance(from, strategicGoal) - holdBackFromGoal));
            }
            else
            {
                // Ring samples sit 3.2 to 7.5 m out, spaced by a seventh of a turn, with ±15
                // degrees of jitter.
                float yaw = (attempt - 2) * (360f / 7f) + UnityEngine.Random.Range(-15f, 15f);
                float distance = UnityEngine.Random.Range(3.2f, 7.5f);
                candidate = from + Quaternion.AngleAxis(yaw, Vector3.up) * Vector3.forward * distance;
            }
            if (!NavMesh.SamplePosition(candidate, out NavMeshHit hit, 1.8f, _navFilter))
                continue;
            // Only a computed path that is not complete rejects a candidate. A candidate whose
            // path cannot be computed is still scored.
            if (NavMesh.CalculatePath(from, hit.position, _navFilter, _pathCheck)
                && _pathCheck.status != NavMeshPathStatus.PathComplete)
                continue;
            Vector3 eye = hit.position + Vector3.up * 0.9f;
            bool exposed = IsExposedToAnyPlayer(eye, out PlayerAvatar watcher, out float watcherDistance);
            bool blockedFromWatcher = watcher != null && World.Blocked(World.Chest(watcher), eye, Root);
            float score = GravekeeperRules.ScoreStealthPoint(
                Vector3.Distance(hit.position, strategicGoal), watcherDistance, exposed, blockedFromWatcher, retreat);
            if (score > bestScore)
            {
                bestScore = score;
                best = hit.position;
            }
        }
        // If no candidate beats the start, the goal stays at the start, and StepNativeStealth
        // stops there.
        _stealthGoal = best;
    }

    private Vector3 FindSecludedRitualSpot(Vector3 near)
    {
        Vector3 best = near;
        float bestScore = float.NegativeInfinity;
        // Tries up to 24 random non-truck level path points that land on the nav mesh and have a
        // floor beneath. It falls back to the given point when none scores.
        List<LevelPoint> points = LevelGenerator.Instance != null ? LevelGenerator.Instance.LevelPathPoints : null;
        if (points != null)
        {
            int tried = 0;
            foreach (LevelPoint point in points.OrderBy(_ => UnityEngine.Random.value))
            {
                if (point == null || point.Truck)
                    continue;
                if (++tried > 24)
                    break;
                if (!NavMesh.SamplePosition(point.transform.position, out NavMeshHit hit, 1.5f, _navFilter))
                    continue;
                Vector3 center = hit.position;
                if (!FaultlinePaths.Floor(center, Root, out RaycastHit floorHit, .35f, 1.8f))
                    continue;
                Vector3 floorPoint = floorHit.point;
                float watcherGap = MinPlayerDistance(floorPoint);
                bool badSight = IsExposedToAnyPlayer(floorPoint + Vector3.up * .9f, out _, out _);
                // Scores the point as a retreat. It counts as blocked from the watcher exactly
                // when no player sees it.
                float score = GravekeeperRules.ScoreStealthPoint(
                    Vector3.Distance(near, floorPoint), watcherGap, badSight, !badSight, true);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = floorPoint;
                }
            }
        }
        return best;
    }

    private bool IsExposedToAnyPlayer(Vector3 point, out PlayerAvatar watcher, out float minDistance)
    {
        // Every living player whose head-vision cone contains the point makes it exposed;
        // players who are not alive are skipped.
        watcher = null;
        // minDistance is the true nearest eye distance. With no living players it is reported as
        // 30 m and watcher stays null.
        minDistance = float.MaxValue;
        bool exposed = false;
        foreach (PlayerAvatar player in World.Players)
        {
            if (!DeathlightRoute.Living(player))
                continue;
            Vector3 eye = PlayerEye(player);
            float distance = Vector3.Distance(eye, point);
            if (distance < minDistance)
            {
                minDistance = distance;
                // Without a viewer, watcher ends as the first living player iterated. Any player
                // whose view contains the point replaces it, and the last such player wins.
                watcher ??= player;
            }
            Vector3 forward = PlayerLookForward(player);
            bool hasSight = !World.Blocked(eye, point, Root);
            // Passes the eye, look direction, target, line of sight, and the limits 15.5 and 0.42
            // to the view test.
            if (!GravekeeperRules.IsInsidePlayerView(eye.x, eye.y, eye.z, forward.x, forward.y, forward.z,
                    point.x, point.y, point.z, hasSight, 15.5f, .42f))
                continue;
            watcher = player;
            exposed = true;
        }
        if (minDistance == float.MaxValue)
            minDistance = 30f;
        return exposed;
    }

    /// <summary>
    /// Tests a point 0.25 m above the given point.
    /// </summary>
    private bool IsPointWatched(Vector3 point, out PlayerAvatar watcher) =>
        IsExposedToAnyPlayer(point + Vector3.up * .25f, out watcher, out _);

    /// <summary>
    /// Uses player root positions, not eyes. Returns 30 m when nobody is alive.
    /// </summary>
    private float MinPlayerDistance(Vector3 point)
    {
        float nearest = float.MaxValue;
        foreach (PlayerAvatar player in World.Players)
            if (DeathlightRoute.Living(player))
                nearest = Mathf.Min(nearest, Vector3.Distance(player.transform.position, point));
        return nearest == float.MaxValue ? 30f : nearest;
    }

    private static Vector3 PlayerEye(PlayerAvatar player) =>
        player.PlayerVisionTarget?.VisionTransform != null
            ? player.PlayerVisionTarget.VisionTransform.position
            : World.Chest(player) + Vector3.up * .4f;

    /// <summary>
    /// Prefers the head look-at direction, then the vision transform, then the body forward.
    /// </summary>
    private static Vector3 PlayerLookForward(PlayerAvatar player)
    {
        PlayerAvatarVisuals visuals = Native.Read<PlayerAvatarVisuals>(Native.AvatarVisuals, player);
        if (visuals?.headLookAtTransform != null)
            return visuals.headLookAtTransform.forward;
        if (player.PlayerVisionTarget?.VisionTransform != null)
            return player.PlayerVisionTarget.VisionTransform.forward;
        return player.transform.forward;
    }

    private void SetMode(GravekeeperMode mode)
    {
        // Nothing happens when the mode is unchanged, so StateEvent is sent only on real
        // transitions.
        if (Mode == mode)
            return;
        Mode = mode;
        if (Host)
            Broadcast(StateEvent, ids: new[] { (int)mode });
    }

    protected override void OnEvent(in MutationEvent e)
    {
        if (e.Kind == ClearEvent)
        {
            ClearLocalState();
            return;
        }
        // Apart from ClearEvent, events are ignored while inactive or dead.
        if (!isActiveAndEnabled || Dead)
            return;
        switch (e.Kind)
        {
            case StateEvent when e.Ids.Length == 1 && Enum.IsDefined(typeof(GravekeeperMode), e.Ids[0]):
                Mode = (GravekeeperMode)e.Ids[0];
                break;
            case GrabOrbEvent when e.Points.Length == 1:
                NativeSounds.Play(NativeSounds.Variant("gravekeeper.snatch", () => _grabber.anim?.soundGrabHead, 1.18f, .72f), e.Points[0]);
                break;
            case DropOrbEvent:
                if (_ritualVisual != null)
                {
                    Destroy(_ritualVisual.gameObject);
                    _ritualVisual = null;
                }
                break;
            // Only rituals started within the last 2 s are shown. Any existing circle is replaced.
            case RitualStartEvent when e.Points.Length == 1 && e.Values.Length == 1
                                       && e.Age <= 2f: // drop/reset/abort invalidates older rituals
                if (_ritualVisual != null)
                    Destroy(_ritualVisual.gameObject);
                _ritualVisual = Spawn<GravekeeperRitualVisual>("resurrection circle");
                _ritualVisual.Begin(e.Points[0], e.Time, e.Values[0]);
                NativeSounds.Play(NativeSounds.Variant(
                    "gravekeeper.ritual", () => _grabber.anim?.soundReleaseHeadStart, .76f, .85f), e.Points[0]);
                break;
            case ReviveDoneEvent:
                if (_ritualVisual != null)
                {
                    Destroy(_ritualVisual.gameObject);
                    _ritualVisual = null;
                }
                if (e.Points.Length == 1)
                    NativeSounds.Play(NativeSounds.Variant(
                        "gravekeeper.revive", () => _grabber.anim?.soundReleaseHeadEnd, .72f, 1.05f), e.Points[0]);
                break;
            // Decoys, ambushes and smoke are skipped when older than 1.5 s, 1 s and 1 s, so late
            // events do not replay stale effects.
            case DecoyEvent when e.Points.Length == 2 && e.Age <= 1.5f:
                GravekeeperDecoyVisual decoy = Spawn<GravekeeperDecoyVisual>("phantom lure");
                decoy.Begin(e.Points[0], e.Points[1], e.Time, 2.2f);
                NativeSounds.Play(NativeSounds.Variant("gravekeeper.lure", () => _grabber.anim?.soundFootstepLight,
                    .86f, .9f), e.Points[0]);
                break;
            case AmbushEvent when e.Points.Length == 2 && e.Ids.Length == 2 && e.Age <= 1f:
                // Event data crosses the wire; reject out-of-range damage values.
                if (e.Ids[1] <= 0 || e.Ids[1] > 45)
                    break;
                PlayerAvatar victim = World.Player(e.Ids[0]);
                if (victim != null)
                {
                    // Every receiver flickers the victim's flashlight. Only the local victim takes
                    // the damage below.
                    victim.FlashlightFlicker(3.5f);
                    // Only the targeted local player applies the damage to themselves.
                    if (World.IsLocal(victim) && DeathlightRoute.Living(victim)
                        && Vector3.Distance(e.Points[0], victim.transform.position) <= 4.75f)
                    {
                        World.Hurt(victim, e.Ids[1], Enemy);
                        // Knock the victim over instead of disabling them outright.
                        PlayerTumble tumble = Native.Read<PlayerTumble>(Native.AvatarTumble, victim);
                        Rigidbody tumbleBody = tumble != null
                            ? Native.Read<Rigidbody>(Native.TumbleBody, tumble)
                            : null;
                        if (tumble != null && tumbleBody != null)
                        {
                            Vector3 push = StatuesAmbush.Flat(victim.transform.position - e.Points[0]).normalized;
                            if (push.sqrMagnitude < .05f)
                                push = transform.forward;
                            tumble.TumbleRequest(true, false);
                            tumble.TumbleOverrideTime(.95f);
                            // The push is away from the Gravekeeper, or along its forward when the
                            // two overlap. It is scaled by the tumble body's mass, so every victim
                            // gets the same velocity change.
                            tumble.TumbleForce((push * 5.2f + Vector3.up * 2.4f) * tumbleBody.mass);
                        }
                    }
                }
                NativeSounds.Play(NativeSounds.Variant(
                    "gravekeeper.ambush", () => _grabber.anim?.soundDropkickHit, 1.15f, .95f), e.Points[1]);
                break;
            case SmokeEvent when e.Points.Length == 1 && e.Age <= 1f:
                GravekeeperSmokeVisual smoke = Spawn<GravekeeperSmokeVisual>("soul smoke vanish");
                smoke.Begin(e.Points[0], e.Time);
                NativeSounds.Play(NativeSounds.Variant("gravekeeper.smoke", () => _grabber.anim?.soundTeleportOut,
                    1.12f, .82f), e.Points[0]);
                // Living players within 6.5 m of the smoke get a 2.5 s flashlight flicker.
                foreach (PlayerAvatar player in World.Players)
                    if (DeathlightRoute.Living(player)
                        && Vector3.Distance(player.transform.position, e.Points[0]) < 6.5f)
                        player.FlashlightFlicker(2.5f);
                break;
        }
    }

    private void ClearLocalState()
    {
        if (_ritualVisual != null)
        {
            Destroy(_ritualVisual.gameObject);
            _ritualVisual = null;
        }
        // Turns the model rig off. This instance's visual and model state are reset without
        // touching claims.
        _modelRig?.ApplyActive(false);
    }

    protected override void Interrupted()
    {
        // The host drops the orb and broadcasts the drop. Other instances only clear a claim they
        // own.
        if (Host && _carriedOrb != null)
            DropCarriedOrb(true);
        else if (_carriedOrbId != 0 && ClaimedOrbs.TryGetValue(_carriedOrbId, out Gravekeeper claimant)
                 && claimant == this)
            ClaimedOrbs.Remove(_carriedOrbId);
        _targetOrb = null;
        _reviveSource = null;
        // The mode is set directly rather than through SetMode, so no StateEvent is sent. The
        // ClearEvent below resets receivers instead.
        Mode = GravekeeperMode.Stalk;
        ClearLocalState();
        ClearEffects();
        if (Host)
            Broadcast(ClearEvent);
    }

    private void OnDestroy()
    {
        // Restores the aura and the saved audio flags. Any claim left in ClaimedOrbs is removed
        // later by Prune, since the destroyed instance then compares equal to null.
        if (_aura != null)
            _aura.Suppressed = false;
        if (Enemy != null)
        {
            Enemy.SightingStinger = _savedStinger;
            Enemy.EnemyNearMusic = _savedNearMusic;
        }
        _modelRig?.Dispose();
        _modelRig = null;
    }
}
