/*
 * Replaces a slow-mouth enemy's native attack with a flanking beam attack. Setup reads the native
 * component's fields, enlarges the collider, raises the mass and attaches a skull model;
 * RestoreNativeBody undoes these on disable or fault. On the host, Tick senses a combat target,
 * pins the native state machine and steps a mode machine: SnapFlank, Charging, Firing and
 * Cooldown. The host broadcasts Charge, Fire and Cancel events. Every peer handles them in OnEvent
 * to show effects and to arm damage, which UpdateActiveBeamDamage applies only to local players.
 * DriveNativeChase and ApplyJawAndEyePose are internal entry points that steer navigation and pose
 * the jaws from the shared mode and beam state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Lorrato.MutantEnemies.Core;
using UnityEngine;
using UnityEngine.AI;

namespace Lorrato.MutantEnemies.Mutations
{
    /// <summary>
    /// The high execution order makes Unity run this component's LateUpdate after components with
    /// lower order. The scale and jaw pose written there therefore land after scripts at the
    /// default order 0.
    /// </summary>
    [DefaultExecutionOrder(9000)]
    public sealed class Skullblaster : Mutation
    {
        internal static readonly Color32 Tint = new Color32(150, 232, 255, 255);
        internal const int Id = 43;
        internal const string Title = "Skullblaster";
        /// <summary>
        /// Event kinds sent through Broadcast and dispatched in OnEvent. A charge and its fire
        /// share one shot id taken from _shotSerial.
        /// </summary>
        private const int ChargeEvent = 1;
        private const int FireEvent = 2;
        private const int CancelEvent = 3;
        /// <summary>
        /// A fire event can only hurt on a client that saw the matching charge at least this many
        /// unscaled seconds earlier. For example, a charge seen at 10.00 and a fire received at
        /// 10.20 gives a visible beam that deals no damage.
        /// </summary>
        private const float MinWarningOnClient = 0.25f;
        /// <summary>
        /// The damage window in UpdateActiveBeamDamage is about 0.5 s, shorter than this cooldown.
        /// One beam can therefore hit a given player at most once.
        /// </summary>
        private const float HitCooldownSeconds = 0.72f;
        /// <summary>
        /// Radii in metres around the target's feet. PickStandoffGoal probes 16 directions on each
        /// ring, which gives 48 candidates.
        /// </summary>
        private static readonly float[] StandoffRings = { 4.8f, 6.2f, 7.8f };
        /// <summary>
        /// Layer mask used by the overlap query in PushBeamObjects.
        /// </summary>
        private static readonly int LooseItems = Layers.PropsHingeCart;
        /// <summary>
        /// Static and keyed weakly by avatar, so every Skullblaster instance shares one hit
        /// cooldown per player. An entry disappears once its avatar is garbage collected.
        /// </summary>
        private static readonly ConditionalWeakTable<PlayerAvatar, HitGate> PlayerHits =
            new ConditionalWeakTable<PlayerAvatar, HitGate>();

        /// <summary>
        /// Holds the unscaled time before which the player cannot be hit again.
        /// </summary>
        private sealed class HitGate { internal float Until; }

        private EnemySlowMouth _mouth;
        private EnemySlowMouthAnim _anim;
        private EnemyRigidbody _rig;
        private EnemyNavMeshAgent _navigation;
        private NavMeshAgent _agent;
        private NavMeshQueryFilter _filter;
        private Transform _visuals;
        private Transform _mouthOrigin;
        private Transform _followTarget;
        private Transform _upperJaw;
        private Transform _lowerJaw;
        private float _upperJawBase;
        private float _lowerJawBase;
        private Collider _scaledCollider;
        private PhysGrabObject _grabObject;
        /// <summary>
        /// The original collider, mass and grab-force values are captured once by
        /// CaptureOriginalCollider. ApplyMutantBody scales from them, and RestoreNativeBody writes
        /// them back.
        /// </summary>
        private float _origSphereRadius;
        private Vector3 _origBoxSize;
        private float _origCapsuleRadius;
        private float _origMass;
        private float _origMassOriginal;
        private GrabForce _origGrabForce;
        private Vector3 _baseVisualScale = Vector3.one;
        /// <summary>
        /// The last scale this component wrote to _visuals. LateUpdate compares against it to
        /// notice when other code changed the scale.
        /// </summary>
        private Vector3 _lastAppliedScale = Vector3.one;
        /// <summary>
        /// Mutated mass divided by original mass, clamped to 1..8. It multiplies the follow
        /// strengths so the heavier body still tracks its target.
        /// </summary>
        private float _massRatio = 1f;
        private SkullblasterModelRig _skullModel;

        private SkullblasterMode _mode;
        private PlayerAvatar _combatTarget;
        private Vector3 _standoffGoal;
        private Vector3 _lockedAimPoint;
        private Vector3 _lastShotDir;
        private bool _hasLastShotDir;
        private int _salvoFired;
        private int _shotSerial;
        /// <summary>
        /// The host's combat timestamps in this block are World.Now seconds.
        /// </summary>
        private double _nextSense;
        private double _nextRepath;
        private double _modeStartedAt;
        private double _modeEndsAt;
        private double _snapDeadline;
        private double _lastTargetSeenAt;
        private float _activeWindup;
        private SkullblasterBeamEffect _beamEffect;
        private NativeSoundLoop _beamAudioLoop;
        private bool _wasFiringAudio;
        /// <summary>
        /// Client-side state filled from broadcast events and used for damage, audio and jaw
        /// animation on every peer.
        /// </summary>
        private int _warnedShotId;
        private double _seenWarningAt;
        private double _localChargeStart;
        private float _localChargeDuration;
        private double _localFireStart;
        private Vector3 _activeBeamStart;
        private Vector3 _activeBeamEnd;
        private bool _activeBeamCanHurt;
        /// <summary>
        /// The non-allocating overlap query stores at most 64 colliders, so hits past that count
        /// are not pushed.
        /// </summary>
        private readonly Collider[] _overlapBuffer = new Collider[64];
        /// <summary>
        /// Stops a body that owns several colliders from being pushed once per collider.
        /// </summary>
        private readonly HashSet<Rigidbody> _pushedBodies = new HashSet<Rigidbody>();

        private Rigidbody _bodyCache;
        /// <summary>
        /// Looked up lazily and cached. Unity's null check on a destroyed Rigidbody makes it look
        /// the body up again.
        /// </summary>
        private Rigidbody Body => _bodyCache != null ? _bodyCache : (_bodyCache = _rig != null ? _rig.GetComponent<Rigidbody>() : null);

        public override string MutationName { get { return Title; } }
        protected override Color? AuraColor { get { return Tint; } }
        protected override float HealthScale { get { return 3.1f; } }
        internal SkullblasterMode Mode { get { return _mode; } }
        /// <summary>
        /// DriveNativeChase uses this to decide whether the mutation takes over the native
        /// behaviour.
        /// </summary>
        internal bool SuppressesNativeSpewer { get { return isActiveAndEnabled && !Faulted; } }
        internal bool IsChargingVisual { get { return _beamEffect != null && _beamEffect.IsCharging; } }
        internal bool IsFiringVisual { get { return _beamEffect != null && _beamEffect.IsFiring; } }
        internal int EyeRingCount { get { return _skullModel != null ? _skullModel.EyeRuneCount : 0; } }
        internal Vector3 MouthOrigin
        {
            get
            {
                // Falls back from the mouth transform to the enemy's centre, then to a point 0.9 m
                // above this object.
                if (_mouthOrigin != null) return _mouthOrigin.position;
                if (Enemy != null && Enemy.CenterTransform != null) return Enemy.CenterTransform.position;
                return transform.position + Vector3.up * 0.9f;
            }
        }

        /// <summary>
        /// Setup throws when any required native piece is missing. The original collider values are
        /// captured before ApplyMutantBody scales them; reversing that order would record the
        /// already scaled sizes as originals.
        /// </summary>
        protected override void Setup()
        {
            _mouth = GetComponent<EnemySlowMouth>();
            if (_mouth == null || !SkullblasterNative.Ready || Enemy == null)
            {
                throw new InvalidOperationException("Native Spewer API is unavailable for Skullblaster.");
            }

            _rig = Native.Read<EnemyRigidbody>(Native.EnemyBody, Enemy);
            _navigation = Native.Read<EnemyNavMeshAgent>(Native.EnemyNavigation, Enemy);
            _agent = Native.Read<NavMeshAgent>(Native.NavigationAgent, _navigation);
            if (_rig == null || Body == null || _navigation == null || _agent == null)
            {
                throw new InvalidOperationException("Native Spewer navigation or rigidbody is missing.");
            }

            // Copies the agent's type and area mask, so standoff probes only snap to navmesh this
            // agent can walk.
            _filter = new NavMeshQueryFilter { agentTypeID = _agent.agentTypeID, areaMask = _agent.areaMask };
            _visuals = SkullblasterNative.Visuals.GetValue(_mouth) as Transform;
            _mouthOrigin = SkullblasterNative.MouthTransform.GetValue(_mouth) as Transform;
            _followTarget = SkullblasterNative.FollowTarget.GetValue(_mouth) as Transform;
            _anim = SkullblasterNative.Anim.GetValue(_mouth) as EnemySlowMouthAnim;
            _scaledCollider = SkullblasterNative.EnemyCollider.GetValue(_mouth) as Collider;
            if (_visuals != null)
            {
                // A scale whose squared length is 0.01 or less counts as unset and is replaced by
                // one. For example, (0.05,0.05,0.05) has a squared length of 0.0075.
                _baseVisualScale = _visuals.localScale.sqrMagnitude > 0.01f
                    ? _visuals.localScale
                    : Vector3.one;
                _lastAppliedScale = _baseVisualScale;
            }
            if (_anim != null)
            {
                _upperJaw = SkullblasterNative.UpperJaw.GetValue(_anim) as Transform;
                _lowerJaw = SkullblasterNative.LowerJaw.GetValue(_anim) as Transform;
                // The cast unboxes the reflected value and throws if the field does not hold a
                // float.
                _upperJawBase = (float)SkullblasterNative.UpperJawStartRot.GetValue(_anim);
                _lowerJawBase = (float)SkullblasterNative.LowerJawStartRot.GetValue(_anim);
            }
            CaptureOriginalCollider();
            // Scene art and audio are warmed here so the first charge does not load them
            // mid-fight.
            SkullblasterArt.WarmScene(gameObject.scene, Root.position);
            PreloadSkullblasterAudio();
            ApplyMutantBody();
        }
        private void PreloadSkullblasterAudio()
        {
            SkullblasterArt.WarmAudio();
            // The loop is created once. Its lambda resolves the borrowed clip only when the sound
            // is first needed.
            if (_beamAudioLoop == null)
                _beamAudioLoop = new NativeSoundLoop("skullblaster.beam.loop",
                    () => NativeSounds.Variant("skullblaster.beam.loop",
                        () => NativeSounds.EnemyPart<EnemyBeamer>()?.laser?.soundLaserLoop, 1.14f, 0.85f));
        }
        private void CaptureOriginalCollider()
        {
            // Only a sphere, box or capsule collider is recorded; a collider of any other type
            // keeps its size.
            if (_scaledCollider is SphereCollider sphere) _origSphereRadius = sphere.radius;
            else if (_scaledCollider is BoxCollider box) _origBoxSize = box.size;
            else if (_scaledCollider is CapsuleCollider capsule) _origCapsuleRadius = capsule.radius;
            _grabObject = _rig.GetComponent<PhysGrabObject>();
            // Clamped to at least 0.1 because ApplyMutantBody divides by this value.
            _origMass = Body != null ? Mathf.Max(0.1f, Body.mass) : 1f;
            if (_grabObject != null && SkullblasterNative.MassOriginal != null)
                _origMassOriginal = Mathf.Max(0.1f, (float)SkullblasterNative.MassOriginal.GetValue(_grabObject));
            else _origMassOriginal = _origMass;
            _origGrabForce = _rig.grabForceNeeded;
        }

        private void ApplyMutantBody()
        {
            // Each supported collider grows by 1.26 times, but only if a positive original size
            // was captured.
            if (_scaledCollider is SphereCollider sphere && _origSphereRadius > 0f) sphere.radius = _origSphereRadius * 1.26f;
            else if (_scaledCollider is BoxCollider box && _origBoxSize.sqrMagnitude > 0f) box.size = _origBoxSize * 1.26f;
            else if (_scaledCollider is CapsuleCollider cap && _origCapsuleRadius > 0f) cap.radius = _origCapsuleRadius * 1.26f;

            // The new mass is four times the native original, with 3.2 as the lower limit. An
            // original of 2 gives 8 and a ratio of 4. An original of 0.5 gives 3.2 and a ratio of
            // 6.4. An original of 0.3 gives 3.2, whose ratio of 10.7 is clamped to 8.
            float extreme = Mathf.Max(_origMassOriginal * 4f, 3.2f);
            _massRatio = Mathf.Clamp(extreme / Mathf.Max(0.1f, _origMass), 1f, 8f);
            // The recorded original mass on the grab object is overwritten before ResetMass is
            // called on it.
            if (_grabObject != null && SkullblasterNative.MassOriginal != null)
                SkullblasterNative.MassOriginal.SetValue(_grabObject, extreme);
            if (Body != null) Body.mass = extreme;
            _grabObject?.ResetMass();

            // Borrows the grab force of a tumbler enemy part only when it needs more force than
            // the current one, so this step can only raise the requirement.
            EnemyRigidbody donor = NativeSounds.EnemyPart<EnemyTumbler>()?.GetComponentInChildren<EnemyRigidbody>(true);
            if (donor != null && donor.grabForceNeeded != null &&
                (_origGrabForce == null || donor.grabForceNeeded.amount > _origGrabForce.amount))
                _rig.grabForceNeeded = donor.grabForceNeeded;

            // Only the host tops health up to the mutant maximum, and it never lowers health.
            if (World.Host && Health != null)
            {
                MutantHealth hp = Health.GetComponent<MutantHealth>();
                if (hp != null && hp.MutantMaxHealth > 0 && Health.health < hp.MutantMaxHealth)
                    Health.health = hp.MutantMaxHealth;
            }
            // The skull model is attached once and kept across enable cycles. Later calls only
            // reactivate it.
            if (_skullModel == null && _visuals != null && _lowerJaw != null && _upperJaw != null)
            {
                IList<Transform> eyes = _anim != null ? SkullblasterNative.Eyes?.GetValue(_anim) as IList<Transform> : null;
                _skullModel = SkullblasterArt.AttachSkullModel(_visuals, _lowerJaw, _upperJaw, eyes);
            }
            _skullModel?.ApplyActive(true);
        }

        /// <summary>
        /// Each value is restored only when a positive original was captured, so an absent collider
        /// or grab object is left untouched.
        /// </summary>
        private void RestoreNativeBody()
        {
            if (_visuals != null) { _visuals.localScale = _baseVisualScale; _lastAppliedScale = _baseVisualScale; }
            if (_scaledCollider is SphereCollider sphere && _origSphereRadius > 0f) sphere.radius = _origSphereRadius;
            else if (_scaledCollider is BoxCollider box && _origBoxSize.sqrMagnitude > 0f) box.size = _origBoxSize;
            else if (_scaledCollider is CapsuleCollider cap && _origCapsuleRadius > 0f) cap.radius = _origCapsuleRadius;
            _massRatio = 1f;
            if (_grabObject != null && SkullblasterNative.MassOriginal != null && _origMassOriginal > 0f)
            {
                SkullblasterNative.MassOriginal.SetValue(_grabObject, _origMassOriginal);
                _grabObject.ResetMass();
            }
            if (Body != null && _origMass > 0f) Body.mass = _origMass;
            if (_rig != null && _origGrabForce != null) _rig.grabForceNeeded = _origGrabForce;
            _skullModel?.ApplyActive(false);
        }

        /// <summary>
        /// Beam audio and damage run on every peer before the host check. Sensing, state pinning
        /// and the mode machine run only on the host.
        /// </summary>
        protected override void Tick()
        {
            UpdateBeamAudio();
            UpdateActiveBeamDamage();
            if (!Host) return;

            // Outside a level, combat is dropped without broadcasting a cancel.
            if (!SemiFunc.RunIsLevel())
            {
                CancelCombat(false);
                return;
            }

            double now = World.Now;
            // Target sensing is throttled to once every 0.16 s.
            if (now >= _nextSense)
            {
                _nextSense = now + 0.16;
                SenseTargets();
            }
            if (!World.Alive(_combatTarget))
            {
                if (_mode != SkullblasterMode.Idle) CancelCombat(true);
                return;
            }

            // While a combat target exists, each listed native state is switched to Stunned with
            // the native target set to the combat target. States not listed here, such as Chase or
            // Hurt, are left unchanged.
            switch (_mouth.currentState)
            {
                case EnemySlowMouth.State.Spotted:
                case EnemySlowMouth.State.LookingAround:
                case EnemySlowMouth.State.Investigate:
                case EnemySlowMouth.State.InspectLost:
                case EnemySlowMouth.State.MoveToPlayer:
                case EnemySlowMouth.State.Attack:
                case EnemySlowMouth.State.Leave:
                    SkullblasterNative.SetTarget(_mouth, _combatTarget);
                    SkullblasterNative.SetState(_mouth, EnemySlowMouth.State.Stunned);
                    break;
            }

            StepTacticalBrain(now);
        }

        /// <summary>
        /// Picks a target in priority order. First it keeps the current target if seen within 22 m.
        /// Next it takes the base Target if unblocked within 22.5 m, with no height limit. Then it
        /// takes the nearest player seen within 19.5 m. Finally it holds the current target within
        /// 23.5 m for up to 2.4 s since last seen. Otherwise it clears the target. The widening
        /// ranges stop the target from flickering at range edges.
        /// </summary>
        private void SenseTargets()
        {
            Vector3 head = MouthOrigin;
            double now = World.Now;
            if (World.Alive(_combatTarget) && Sees(_combatTarget, head, 22f))
            {
                _lastTargetSeenAt = now;
                return;
            }

            PlayerAvatar locallySpotted = Target;
            if (World.Alive(locallySpotted) &&
                (World.Chest(locallySpotted) - head).sqrMagnitude <= 22.5f * 22.5f &&
                !World.Blocked(head, World.Chest(locallySpotted), Root))
            {
                _combatTarget = locallySpotted;
                _lastTargetSeenAt = now;
                return;
            }
            PlayerAvatar best = null;
            float bestSq = 19.5f * 19.5f;
            foreach (PlayerAvatar candidate in World.Players)
            {
                if (!Sees(candidate, head, 19.5f)) continue;
                float sq = (World.Chest(candidate) - head).sqrMagnitude;
                if (sq < bestSq) { bestSq = sq; best = candidate; }
            }
            if (best != null) { _combatTarget = best; _lastTargetSeenAt = now; return; }
            if (World.Alive(_combatTarget))
            {
                float currentSq = (World.Chest(_combatTarget) - head).sqrMagnitude;
                if (currentSq <= 23.5f * 23.5f && now - _lastTargetSeenAt <= 2.4) return;
            }
            _combatTarget = null;
        }

        /// <summary>
        /// A player counts as seen only if alive, not flagged dead, active, within range, no more
        /// than 3.4 m above or below, and not blocked from the given point.
        /// </summary>
        private bool Sees(PlayerAvatar player, Vector3 from, float range)
        {
            if (!World.Alive(player) || Native.Get(Native.PlayerDead, player, false) || !player.gameObject.activeInHierarchy) return false;
            Vector3 target = World.Chest(player);
            return (target - from).sqrMagnitude <= range * range &&
                Mathf.Abs(target.y - from.y) <= 3.4f &&
                !World.Blocked(from, target, Root);
        }

        /// <summary>
        /// Host mode machine, called only while _combatTarget is alive.
        /// </summary>
        private void StepTacticalBrain(double now)
        {
            PlayerAvatar target = _combatTarget;
            switch (_mode)
            {
                case SkullblasterMode.Idle:
                    _salvoFired = 0;
                    _hasLastShotDir = false;
                    BeginSnapFlank(now, target);
                    break;
                case SkullblasterMode.SnapFlank:
                    // Every 0.3 s the goal is checked and re-picked only if it no longer has a
                    // clear shot.
                    if (now >= _nextRepath)
                    {
                        _nextRepath = now + 0.30;
                        if (!HasClearShotFrom(_standoffGoal, target)) PickStandoffGoal(target);
                    }
                    // Arrival is judged on the horizontal plane within 0.95 m, which ignores
                    // navmesh height offsets.
                    bool arrived = HorizontalSqr(_rig.transform.position - _standoffGoal) <= 0.95f * 0.95f;
                    // After the snap deadline the enemy may fire from where it stands if it sees
                    // the target within 20.5 m. Either way it must see the target within 21 m to
                    // start charging.
                    bool framesAvailable = now >= _snapDeadline && Sees(target, MouthOrigin, 20.5f);
                    if ((arrived || framesAvailable) && Sees(target, MouthOrigin, 21f))
                    {
                        BeginAimCharge(now, target);
                    }
                    else if (now >= _snapDeadline + 1.5)
                    {
                        PickStandoffGoal(target);
                        _snapDeadline = now + 1.6;
                    }
                    break;
                case SkullblasterMode.Charging:
                    if (!World.Alive(target)) { CancelCombat(true); break; }
                    if (now >= _modeEndsAt) FireLockedBeam(now);
                    break;
                // FireLockedBeam has already counted the shot. After the first and second beams
                // the enemy flanks again, and after the third it enters a 1.55 s cooldown.
                case SkullblasterMode.Firing:
                    if (now >= _modeEndsAt)
                    {
                        if (_salvoFired < 3 && World.Alive(target)) BeginSnapFlank(now, target);
                        else
                        {
                            _salvoFired = 0;
                            _mode = SkullblasterMode.Cooldown;
                            _modeStartedAt = now;
                            _modeEndsAt = now + 1.55f;
                            PickStandoffGoal(target);
                        }
                    }
                    break;
                case SkullblasterMode.Cooldown:
                    if (now >= _modeEndsAt) { _salvoFired = 0; BeginSnapFlank(now, target); }
                    break;
            }
        }

        private void BeginSnapFlank(double now, PlayerAvatar target)
        {
            _mode = SkullblasterMode.SnapFlank; _modeStartedAt = now;
            _snapDeadline = now + 1.35; _nextRepath = now + 0.30; PickStandoffGoal(target);
        }

        /// <summary>
        /// Probes 16 directions 22.5 degrees apart on each ring and snaps each probe to navmesh
        /// within 1.6 m. It tests a head point 1.41 m above the hit, rejecting shots under 1.5 m or
        /// blocked. SkullblasterRules scores the rest from shot distance, travel and alignment with
        /// the last shot. If nothing scores, it uses the navmesh point within 2.5 m of the target,
        /// and otherwise keeps the enemy's own position.
        /// </summary>
        private void PickStandoffGoal(PlayerAvatar target)
        {
            Vector3 origin = target.transform.position, aim = World.Chest(target);
            Vector3 fallback = _rig.transform.position; double best = double.NegativeInfinity;
            for (int r = 0; r < StandoffRings.Length; r++)
            {
                float radius = StandoffRings[r];
                for (int s = 0; s < 16; s++)
                {
                    Vector3 probe = origin + Quaternion.Euler(0f, s * 22.5f, 0f) * Vector3.forward * radius;
                    if (!NavMesh.SamplePosition(probe, out NavMeshHit hit, 1.6f, _filter)) continue;
                    Vector3 head = hit.position + Vector3.up * 1.41f;
                    Vector3 lead = aim - head;
                    float shotDistance = lead.magnitude;
                    if (shotDistance < 1.5f || World.Blocked(head, aim, Root)) continue;
                    // The flattened direction toward the target is compared by dot product with
                    // the last shot's direction and passed to the scorer.
                    Vector3 toward = new Vector3(lead.x, 0f, lead.z).normalized;
                    double alignment = _hasLastShotDir && toward.sqrMagnitude > 0.01f
                        ? Vector3.Dot(toward, _lastShotDir) : 0.0;
                    double travel = Vector3.Distance(_rig.transform.position, hit.position);
                    double score = SkullblasterRules.ScoreStandoff(shotDistance, travel, alignment, _hasLastShotDir);
                    if (score > best) { best = score; fallback = hit.position; }
                }
            }
            if (double.IsNegativeInfinity(best) && NavMesh.SamplePosition(origin, out NavMeshHit center, 2.5f, _filter))
                fallback = center.position;
            _standoffGoal = fallback;
        }

        /// <summary>
        /// Uses the same 1.41 m head height as PickStandoffGoal. It accepts only shots from 2.85 to
        /// 11 m, so a goal can pass PickStandoffGoal yet fail this check and be re-picked.
        /// </summary>
        private bool HasClearShotFrom(Vector3 floorGoal, PlayerAvatar target)
        {
            Vector3 head = floorGoal + Vector3.up * 1.41f;
            Vector3 aim = World.Chest(target);
            float distance = Vector3.Distance(head, aim);
            return distance >= 2.85f &&
                distance <= 11f &&
                !World.Blocked(head, aim, Root);
        }

        /// <summary>
        /// Leads a moving, non-kinematic target by 0.14 s of its horizontal velocity, capped at
        /// 0.65 m. A velocity of (5,0,0) gives 0.7 m, which is clamped to 0.65. The first shot of a
        /// salvo winds up for 0.76 s and later shots for 0.56 s.
        /// </summary>
        private void BeginAimCharge(double now, PlayerAvatar target)
        {
            _navigation.ResetPath();
            Vector3 start = MouthOrigin;
            Vector3 aim = World.Chest(target);
            Rigidbody body = target.GetComponentInParent<Rigidbody>();
            if (body != null && !body.isKinematic)
            {
                Vector3 radialVelocity = new Vector3(body.linearVelocity.x, 0f, body.linearVelocity.z) * 0.14f;
                Vector3 lead = Vector3.ClampMagnitude(radialVelocity, 0.65f);
                // Only lead the shot when the led point is still in clear line of sight.
                if (!World.Blocked(start, aim + lead, Root)) aim += lead;
            }
            _lockedAimPoint = aim;
            _activeWindup = _salvoFired == 0 ? 0.76f : 0.56f;
            _mode = SkullblasterMode.Charging; _modeStartedAt = now; _modeEndsAt = now + _activeWindup;
            int shotId = ++_shotSerial;
            // The payload is the mouth point and locked aim, then the shot id and target id, then
            // the windup. OnEvent checks exactly these lengths.
            Broadcast(ChargeEvent, new[] { start, _lockedAimPoint }, new[] { shotId, World.Id(target) }, new[] { _activeWindup });
        }

        /// <summary>
        /// The direction runs from the current mouth position to the locked aim point and falls
        /// back to forward if the two coincide. The beam end is traced up to 22 m, and Firing lasts
        /// 0.64 + 0.14 = 0.78 s.
        /// </summary>
        private void FireLockedBeam(double now)
        {
            Vector3 start = MouthOrigin;
            Vector3 requestedAim = _lockedAimPoint - start;
            if (requestedAim.sqrMagnitude < 0.001f) requestedAim = transform.forward;
            Vector3 direction = requestedAim.normalized;
            Vector3 end = World.Reach(start, direction, 22f, Root);
            _salvoFired++;
            Vector3 flat = new Vector3(direction.x, 0f, direction.z);
            if (flat.sqrMagnitude > 0.001f) { _lastShotDir = flat.normalized; _hasLastShotDir = true; }
            _mode = SkullblasterMode.Firing; _modeStartedAt = now;
            _modeEndsAt = now + 0.64f + 0.14f;
            // Sends the same _shotSerial as the charge, so clients can match the fire to the
            // warning they saw.
            Broadcast(FireEvent, new[] { start, end }, new[] { _shotSerial }, null);

            // A 4.8 m/s velocity change pushes the enemy opposite the shot as recoil.
            if (Body != null && !Body.isKinematic) Body.AddForce(-direction * 4.8f, ForceMode.VelocityChange);
            PushBeamObjects(start, end, direction);
        }

        /// <summary>
        /// Returns false when the mutation is not in control. It returns true without acting in
        /// fixed updates and on clients. On the host it steers inside Guard and returns false only
        /// if Guard marked the mutation faulted.
        /// </summary>
        internal bool DriveNativeChase(bool fixedUpdate)
        {
            if (!SuppressesNativeSpewer || !Active) return false;
            if (fixedUpdate) return true;
            if (!Host) return true;
            Guard("skullblaster combat drive", () =>
            {
                // With no live target, the native leave check runs instead of steering.
                if (!World.Alive(_combatTarget)) { SkullblasterNative.LeaveCheck?.Invoke(_mouth); return; }
                Vector3 aim = _mode == SkullblasterMode.Charging || _mode == SkullblasterMode.Firing
                    ? _lockedAimPoint : World.Chest(_combatTarget);
                if (_followTarget != null)
                {
                    // While firing, the follow target moves back by up to 0.35 m, shaped by the
                    // beam envelope over the 0.64 s beam.
                    float recoil = 0f;
                    if (_mode == SkullblasterMode.Firing)
                        recoil = SkullblasterRules.BeamEnvelope(Mathf.Clamp01((float)(World.Now - _modeStartedAt) / 0.64f)) * 0.35f;
                    Vector3 outward = aim - MouthOrigin;
                    if (outward.sqrMagnitude > 0.004f)
                        _followTarget.rotation = Quaternion.Slerp(_followTarget.rotation,
                            Quaternion.LookRotation(outward.normalized, Vector3.up),
                            Time.deltaTime * (_mode == SkullblasterMode.Charging ? 22f : 14f));
                    _followTarget.localPosition = new Vector3(0f, 0.36f, -recoil);
                }
                // During charge and fire the path is cleared and the body holds position. Follow
                // strengths are scaled by _massRatio so the heavier body does not lag.
                if (_mode == SkullblasterMode.Charging || _mode == SkullblasterMode.Firing)
                {
                    _navigation.ResetPath();
                    _rig.OverrideFollowPosition(0.15f, 8f * _massRatio, 30f);
                    _rig.OverrideFollowRotation(0.15f, 10f * _massRatio);
                }
                else
                {
                    // Flanking moves at 11, and the slower speed applies in Idle and Cooldown.
                    float speed = _mode == SkullblasterMode.SnapFlank ? 11f : 5.265f;
                    _navigation.OverrideAgent(speed, 26f, 0.2f);
                    _navigation.SetDestination(_standoffGoal);
                    _rig.OverrideFollowPosition(0.15f, 9f * _massRatio, 28f);
                    _rig.OverrideFollowRotation(0.15f, 10f * _massRatio);
                }
            });
            return !Faulted;
        }

        protected override void OnEvent(in MutationEvent e)
        {
            // Cancel is handled before the Active check, so effects are cleared even on an
            // inactive instance.
            if (e.Kind == CancelEvent) { ClearLocalBlast(); return; }
            if (!Active) return;
            if (e.Kind == ChargeEvent)
            {
                if (e.Points.Length != 2 || e.Ids.Length < 1 || e.Values.Length != 1) return;
                // The windup is clamped to 0.35..2 s, and a charge older than windup + 0.15 s is
                // dropped. A 0.76 s windup is ignored after 0.91 s.
                float duration = Mathf.Clamp(e.Values[0], 0.35f, 2f);
                if (e.Age > duration + 0.15f) return;
                ClearLocalBlast();
                _warnedShotId = e.Ids[0];
                // Stored in unscaled time so the warning check in the fire branch is unaffected by
                // time scale.
                _seenWarningAt = Time.unscaledTimeAsDouble;
                _localChargeStart = e.Time;
                _localChargeDuration = duration;
                _lockedAimPoint = e.Points[1];
                _beamEffect = SkullblasterArt.RentBeam(gameObject.scene);
                _beamEffect.BeginCharge(() => MouthOrigin, Root, e.Points[1], e.Time, duration);
                NativeSounds.Play(NativeSounds.Variant("skullblaster.charge", () => NativeSounds.EnemyPart<EnemyCeilingEye>()?.eyeAnim?.sfxLaserBuildup, 1.24f, 0.95f), MouthOrigin);
            }
            else if (e.Kind == FireEvent)
            {
                // A fire event older than 0.74 s is ignored.
                if (e.Points.Length != 2 || e.Ids.Length != 1 ||
                    e.Age > 0.74f) return;
                Vector3 start = e.Points[0], end = e.Points[1];
                // A near-zero-length beam only clears local effects.
                if ((end - start).sqrMagnitude < 0.02f) { ClearLocalBlast(); return; }
                bool canHurt = e.Ids[0] == _warnedShotId && Time.unscaledTimeAsDouble - _seenWarningAt >= MinWarningOnClient;
                // A client that missed the charge still rents an effect to show the beam.
                // _activeBeamCanHurt stays false for it because the shot ids do not match.
                if (_beamEffect == null) _beamEffect = SkullblasterArt.RentBeam(gameObject.scene);
                _beamEffect.BeginFire(start, end, Root, e.Time, 0.64f);
                _localFireStart = e.Time;
                _activeBeamStart = start;
                _activeBeamEnd = end;
                _activeBeamCanHurt = canHurt;
                _wasFiringAudio = true;
                NativeSounds.Play(NativeSounds.Variant("skullblaster.fire", () => NativeSounds.EnemyPart<EnemyBeamer>()?.laser?.soundLaserStart, 1.16f, 1f), start);
                NativeSounds.Play(NativeSounds.Variant("skullblaster.beam.impact", () => NativeSounds.EnemyPart<EnemyBeamer>()?.laser?.soundLaserHitStart, 1.08f, 0.88f), end);
                _beamAudioLoop?.Update(true, start);
                GameDirector.instance?.CameraShake?.ShakeDistance(3.5f, 2f, 12f, start, 0.18f);
                GameDirector.instance?.CameraImpact?.ShakeDistance(5f, 2f, 12f, start, 0.1f);
            }
        }
        /// <summary>
        /// While the effect fires, the loop follows the beam start. On the first call after firing
        /// stops, the loop is stopped and the end sound plays once at the last beam start, or at
        /// the mouth when no start was stored.
        /// </summary>
        private void UpdateBeamAudio()
        {
            if (_beamEffect != null && _beamEffect.IsFiring) { _wasFiringAudio = true; _beamAudioLoop?.Update(true, _beamEffect.CurrentStart); return; }
            if (_wasFiringAudio)
            {
                _wasFiringAudio = false;
                _beamAudioLoop?.Update(false, MouthOrigin);
                _beamAudioLoop?.Stop();
                NativeSounds.Play(NativeSounds.Variant("skullblaster.beam.end", () => NativeSounds.EnemyPart<EnemyBeamer>()?.laser?.soundLaserEnd, 1.12f, 0.82f), _activeBeamStart != default(Vector3) ? _activeBeamStart : MouthOrigin);
            }
        }

        /// <summary>
        /// Damage lasts 0.4992 s from the fire time. Each peer checks only players that
        /// World.IsLocal accepts, so damage is dealt where the victim is controlled. The end is
        /// re-traced from the effect's current start each call, so the beam follows a moving mouth.
        /// </summary>
        private void UpdateActiveBeamDamage()
        {
            if (!_activeBeamCanHurt || _localFireStart <= 0.0) return;
            float age = (float)(World.Now - _localFireStart);
            if (age < 0f) return;
            if (age > 0.4992f) { _activeBeamCanHurt = false; return; }
            Vector3 start = _beamEffect != null ? _beamEffect.CurrentStart : _activeBeamStart;
            Vector3 requestedEnd = _activeBeamEnd;
            Vector3 direction = requestedEnd - _activeBeamStart;
            if (direction.sqrMagnitude < 0.001f) return;
            Vector3 end = World.Reach(start, direction, 22f, Root);
            float now = Time.unscaledTime;
            foreach (PlayerAvatar player in World.Players)
            {
                if (!World.Alive(player) || !World.IsLocal(player)) continue;
                Vector3 chest = World.Chest(player);
                // A player is hit if either the chest or a point 45% of the way from feet to chest
                // lies within 0.42 m of the beam.
                Vector3 center = Vector3.Lerp(player.transform.position, chest, 0.45f);
                float chestDistance = DistancePointToSegment(chest, start, end);
                float centerDistance = DistancePointToSegment(center, start, end);
                if (Mathf.Min(chestDistance, centerDistance) > 0.42f) continue;
                // The shared cooldown is checked before damage, so overlapping beams from several
                // enemies still hit a player once per 0.72 s.
                HitGate gate = PlayerHits.GetValue(player, _ => new HitGate());
                if (now < gate.Until) continue;
                gate.Until = now + HitCooldownSeconds;
                World.Hurt(player, 52, Enemy);
                Vector3 flat = direction; flat.y = 0f;
                flat = flat.sqrMagnitude > 0.001f ? flat.normalized : Vector3.forward;
                // Knockback of 8.5 m/s along the flattened beam plus 2.4 m/s upward is skipped
                // while the player is tumbling.
                if (PlayerController.instance != null && !Native.Get(Native.PlayerTumbling, player, false))
                    PlayerController.instance.rb.AddForce(flat * 8.5f + Vector3.up * 2.4f, ForceMode.VelocityChange);
            }
        }

        /// <summary>
        /// The sphere encloses the whole beam segment with a 0.92 m margin. Only bodies whose
        /// centre of mass lies within 0.92 m of the segment are pushed. Kinematic, duplicate,
        /// player-grabbed, enemy-owned and tumbling-player bodies are skipped.
        /// </summary>
        private void PushBeamObjects(Vector3 start, Vector3 end, Vector3 dir)
        {
            _pushedBodies.Clear();
            Vector3 center = (start + end) * 0.5f;
            float radius = Vector3.Distance(start, end) * 0.5f + 0.42f + 0.50f;
            int count = Physics.OverlapSphereNonAlloc(center, radius, _overlapBuffer, LooseItems, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider col = _overlapBuffer[i];
                PhysGrabObject obj = col != null ? col.GetComponentInParent<PhysGrabObject>() : null;
                Rigidbody body = obj?.rb;
                if (body == null || body.isKinematic || !_pushedBodies.Add(body)) continue;
                if (obj.playerGrabbing.Count > 0 || obj.GetComponentInParent<EnemyParent>() != null ||
                    obj.GetComponentInParent<PlayerTumble>() != null) continue;
                if (DistancePointToSegment(body.worldCenterOfMass, start, end) >
                    0.42f + 0.50f) continue;
                // Heavier bodies are pushed less.
                float push = Mathf.Clamp(5.6f / Mathf.Sqrt(Mathf.Max(1.0f, body.mass * 0.45f)), 1.6f, 5.2f);
                // A mass of 2 gives 0.9, raised to 1, which gives 5.6 and clamps to 5.2. A mass of
                // 20 gives sqrt(9)=3, so 1.87. A mass of 50 gives 1.18, which clamps to 1.6.
                body.AddForce(dir * push + Vector3.up * 0.45f, ForceMode.VelocityChange);
            }
            // Clearing the buffer drops collider references so the shared array keeps nothing from
            // this query.
            Array.Clear(_overlapBuffer, 0, count);
        }

        /// <summary>
        /// Jaw transforms and base angles are read again on each call, so native changes to them
        /// are picked up. Phase runs 0..1 over the local windup or the 0.64 s beam.
        /// SkullblasterRules supplies the opening, while tremor and eye pulse are added on top.
        /// When idle, only a slow pulse plays.
        /// </summary>
        internal void ApplyJawAndEyePose()
        {
            if (Faulted || !isActiveAndEnabled) return;
            Guard("skullblaster visuals", () =>
            {
                if (_anim != null)
                {
                    if (_upperJaw == null) _upperJaw = SkullblasterNative.UpperJaw?.GetValue(_anim) as Transform;
                    if (_lowerJaw == null) _lowerJaw = SkullblasterNative.LowerJaw?.GetValue(_anim) as Transform;
                    if (SkullblasterNative.UpperJawStartRot != null) _upperJawBase = (float)SkullblasterNative.UpperJawStartRot.GetValue(_anim);
                    if (SkullblasterNative.LowerJawStartRot != null) _lowerJawBase = (float)SkullblasterNative.LowerJawStartRot.GetValue(_anim);
                }
                bool charging = _beamEffect != null && _beamEffect.IsCharging;
                bool firing = _beamEffect != null && _beamEffect.IsFiring;
                if (charging || firing)
                {
                    float phase = charging
                        ? Mathf.Clamp01((float)(World.Now - _localChargeStart) / Mathf.Max(0.1f, _localChargeDuration))
                        : Mathf.Clamp01((float)(World.Now - _localFireStart) / 0.64f);
                    float opening = SkullblasterRules.JawAngle(charging, firing, phase);
                    // The jaws open symmetrically, upper by minus and lower by plus. Tremor grows
                    // with charge phase, up to 1.8 degrees, and is a fixed 1.2 degrees while
                    // firing.
                    float tremor = charging ? Mathf.Sin(Time.time * 65f) * (1.8f * phase) : Mathf.Sin(Time.time * 80f) * 1.2f;
                    if (_upperJaw != null) _upperJaw.localRotation = Quaternion.Euler(_upperJawBase - opening + tremor, 0f, 0f);
                    if (_lowerJaw != null) _lowerJaw.localRotation = Quaternion.Euler(_lowerJawBase + opening - tremor, 0f, 0f);
                    float pulse = firing ? 2.8f * SkullblasterRules.BeamEnvelope(phase) : Mathf.Lerp(0.75f, 2.35f, phase);
                    _skullModel?.Pulse(pulse, Time.time * (firing ? 680f : 340f), true);
                }
                else _skullModel?.Pulse(0.45f + 0.15f * Mathf.Sin(Time.time * 2.8f), Time.time * 45f, false);
            });
        }

        /// <summary>
        /// Keeps the visuals at 1.48 times size. In Chase or Hurt, a scale changed by other code
        /// since the last write is adopted and multiplied. In other states the base scale times
        /// 1.48 is written again, so a base of 1 gives 1.48.
        /// </summary>
        private void LateUpdate()
        {
            if (Faulted || !isActiveAndEnabled) return;
            Guard("skullblaster visuals", () =>
            {
                if (_visuals != null)
                {
                    if (_mouth.currentState == EnemySlowMouth.State.Chase || _mouth.currentState == EnemySlowMouth.State.Hurt)
                    {
                        if ((_visuals.localScale - _lastAppliedScale).sqrMagnitude > 0.0001f)
                            _lastAppliedScale = _visuals.localScale * 1.48f;
                        _visuals.localScale = _lastAppliedScale;
                    }
                    else
                    {
                        _lastAppliedScale = _baseVisualScale * 1.48f;
                        _visuals.localScale = _lastAppliedScale;
                    }
                }
            });
            ApplyJawAndEyePose();
        }

        /// <summary>
        /// Returns the rented effect to the pool and disarms damage. It runs on every peer when a
        /// cancel arrives.
        /// </summary>
        private void ClearLocalBlast()
        {
            _wasFiringAudio = false; _beamAudioLoop?.Stop();
            if (_beamEffect != null) { SkullblasterArt.ReturnBeam(_beamEffect); _beamEffect = null; }
            _activeBeamCanHurt = false; _localFireStart = 0.0; _warnedShotId = 0;
        }

        private void CancelCombat(bool broadcast)
        {
            // Whether a blast existed is read before the mode is reset, because the reset clears
            // both signals.
            bool hadBlast = _mode == SkullblasterMode.Charging || _mode == SkullblasterMode.Firing || _beamEffect != null;
            _mode = SkullblasterMode.Idle; _combatTarget = null; _salvoFired = 0;
            ClearLocalBlast();
            // Only the host broadcasts, only when asked and inside a level, and only if a charge,
            // fire or effect existed.
            if (Host && broadcast && hadBlast && SemiFunc.RunIsLevel()) Broadcast(CancelEvent, null, null, null);
        }

        protected override void Interrupted()
        {
            // Broadcasts a cancel only on a host that has not faulted. A faulted instance also
            // restores the native body.
            CancelCombat(Host && !Faulted);
            if (Faulted) RestoreNativeBody();
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            RestoreNativeBody();
        }
        /// <summary>
        /// _mouth is set only by Setup, so an enable before Setup or after a fault leaves the body
        /// unchanged.
        /// </summary>
        private void OnEnable() { if (_mouth != null && !Faulted) ApplyMutantBody(); }
        private void OnDestroy() { ClearLocalBlast(); _skullModel?.Dispose(); _skullModel = null; }
        /// <summary>
        /// Squared distance on the horizontal plane; height is ignored.
        /// </summary>
        private static float HorizontalSqr(Vector3 v) { return v.x * v.x + v.z * v.z; }

        /// <summary>
        /// Projects the point onto the segment and clamps to the ends. With a=(0,0,0), b=(10,0,0)
        /// and point (12,1,0), t=1.2 is clamped to 1 and the distance is sqrt(5)≈2.24. A segment
        /// shorter than 0.01 m is treated as the point a.
        /// </summary>
        internal static float DistancePointToSegment(Vector3 point, Vector3 a, Vector3 b)
        {
            Vector3 segment = b - a;
            float lengthSq = segment.sqrMagnitude;
            if (lengthSq < 0.0001f) return Vector3.Distance(point, a);
            float t = Mathf.Clamp01(Vector3.Dot(point - a, segment) / lengthSq);
            return Vector3.Distance(point, a + segment * t);
        }
    }
}
