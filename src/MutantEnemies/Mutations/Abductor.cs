/*
 * Turns an Oogly enemy into a player carrier. On the host, when the native wrestle grabs a living
 * player, it picks a carry plan and broadcasts a begin event; each receiver of that event marks
 * the carry active. While carrying, the host steers the body along the plan's corners in Tick, and
 * FixedUpdate pulls the victim's tumble body toward a grip point under it. The carry ends when
 * Finish broadcasts an end event, which ClearCarry handles by restoring collisions and native
 * timers. Outside a carry, it raises hearing to the Huntsman's range, scales dive force and hurt
 * damage, and walks a route toward a heard player when the direct line is blocked.
 */
using REPOLib.Modules;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Lorrato.MutantEnemies.Core;
using Photon.Pun;

namespace Lorrato.MutantEnemies.Mutations;

/// <summary>
/// Unity runs this script's callbacks after those of scripts with a lower execution order. Its
/// FixedUpdate forces and state writes therefore land after theirs in the same frame.
/// </summary>
[DefaultExecutionOrder(9000)]
public sealed class Abductor : Mutation
{
    /// <summary>
    /// These are the event kinds passed to Broadcast and matched in OnEvent. Begin carries one
    /// destination point plus victim id and goal; End carries an arrived flag.
    /// </summary>
    private const int BeginEvent = 1, EndEvent = 2;
    /// <summary>
    /// Speed caps carry steering and sets the deadline estimate of length / Speed * 3. HuntSpeed
    /// caps the approach toward a heard player.
    /// </summary>
    internal const float Speed = 8.8f, HuntSpeed = 9f;
    /// <summary>
    /// Besides scaling native moveForce, Drive also uses this value as the distance beyond which
    /// the final corner is approached at full speed.
    /// </summary>
    internal const float DiveForceMultiplier = 1.35f;
    private const float MinDamageCooldown = .65f;
    /// <summary>
    /// Above GripHold, steering slows and slip timing starts. Above GripBreak, the carry is
    /// released at once, once the first second has passed.
    /// </summary>
    private const float GripHold = 2.6f, GripBreak = 4.5f;
    /// <summary>
    /// Both values are grace periods in seconds, measured against World.Now.
    /// </summary>
    private const double GripSlipGrace = .8, TumbleGrace = .6;
    private const int MaxStuckReplans = 5;
    private EnemyOogly _oogly;
    private PlayerAvatar _victim;
    private CarryPlan _plan;
    private bool _carrying, _attempted;
    private int _corner, _stuckReplans;
    /// <summary>
    /// The times are World.Now seconds. A value of -1 in the two "Since" fields means that timer is
    /// not running.
    /// </summary>
    private double _began, _deadline, _nextCheck, _progressAt, _gripSlipSince = -1,
        _notTumblingSince = -1, _tumbleRetryAt, _heardUntil, _huntRepath;
    private Vector3 _destination;
    /// <summary>
    /// _bestRemaining is the shortest remaining route length seen so far, used to detect progress.
    /// _nativeDuration is the native wrestle timer max, restored on release.
    /// </summary>
    private float _bestRemaining, _gripError, _nativeDuration;
    private CarryGoal _goal;
    private EnemyStateInvestigate _ears;
    private float _originalHearing, _originalMoveForce;
    private PlayerAvatar _heard;
    private Vector3 _heardPosition;
    private CarryPlan _hunt;
    private int _huntCorner;
    /// <summary>
    /// Stores each hurt collider's original damage and cooldown, so that scaling always starts from
    /// native values and RestoreNativeStats can undo it.
    /// </summary>
    private readonly List<(HurtCollider collider, int damage, float cooldown)> _originalHurts = [];
    /// <summary>
    /// Records every collider pair ignored during a carry, along with whether the pair was already
    /// ignored before. ClearCarry restores exactly that prior state.
    /// </summary>
    private readonly List<(Collider part, Collider player, bool nativeIgnored)> _carryCollisions = [];
    internal string LastRelease { get; private set; } = "";
    internal string LastBrake { get; private set; } = "";
    public override string MutationName => "Abductor";
    protected override Color? AuraColor => new Color32(250, 133, 64, 255);
    internal bool Carrying => _carrying;
    internal PlayerAvatar Victim => _victim;
    internal CarryGoal Goal => _goal;
    internal Vector3 Destination => _destination;
    internal CarryPlan Plan => _plan;
    internal PlayerAvatar HeardPlayer => _heard;
    internal bool CarryCollisionAdjusted => _carryCollisions.Count > 0;
    internal float GripError => _gripError;
    internal float PeakGripError { get; private set; }
    internal int StuckReplans { get; private set; }
    internal static int ScaledDamage(int vanillaDamage)
    { return DeathlightRules.ScaledDamage(vanillaDamage); }

    /// <summary>
    /// Checks every native handle the carry relies on and throws if one is missing. Records native
    /// hearing, move force and hurt values before applying mutant stats, so later restores have
    /// originals to return to.
    /// </summary>
    protected override void Setup()
    {
        _oogly = GetComponent<EnemyOogly>();
        if (Native.OoglyGrabbed == null || Native.OoglyStateTimerMax == null || Native.OoglyStateStart == null ||
            Native.OoglyAttacksRemaining == null || Native.OoglyWrestle == null || Native.OoglyWrestlePhysics == null ||
            Native.OoglySetTarget == null || Native.InvestigatePosition == null || Native.InvestigatePathOnly == null ||
            _oogly.rb == null || _oogly.physicsController == null)
        { throw new InvalidOperationException("The native Oogly carry API has changed."); }
        _ears        = GetComponent<EnemyStateInvestigate>();
        EnemyStateInvestigate huntsman = NativeSounds.EnemyPart<EnemyHunter>()?.GetComponent<EnemyStateInvestigate>();
        if (_ears == null || huntsman == null) throw new InvalidOperationException("The native Huntsman hearing settings are unavailable.");
        _originalHearing = _ears.rangeMultiplier;
        _originalMoveForce = _oogly.moveForce;
        _originalHurts.Clear();
        // The main hurtCollider can also turn up among the children, so the set keeps each
        // collider to a single record.
        HashSet<HurtCollider> seen = [];
        if (_oogly.hurtCollider != null && seen.Add(_oogly.hurtCollider))
            _originalHurts.Add((_oogly.hurtCollider, _oogly.hurtCollider.playerDamage, _oogly.hurtCollider.playerDamageCooldown));
        foreach (HurtCollider hurt in _oogly.GetComponentsInChildren<HurtCollider>(true))
        {
            // Only colliders that hurt players with positive damage are scaled.
            if (hurt != null && hurt.playerLogic && hurt.playerDamage > 0 && seen.Add(hurt))
                _originalHurts.Add((hurt, hurt.playerDamage, hurt.playerDamageCooldown));
        }
        ApplyMutantStats();
    }

    /// <summary>
    /// Every value is computed from the stored originals, so calling this again on OnEnable does
    /// not compound. For example, damage 1 with cooldown 0.5 gives cooldown max(0.75, 0.65) = 0.75,
    /// and damage 10 with cooldown 0.3 gives 0.65.
    /// </summary>
    private void ApplyMutantStats()
    {
        if (_ears != null)
        {
            EnemyStateInvestigate huntsman = NativeSounds.EnemyPart<EnemyHunter>()?.GetComponent<EnemyStateInvestigate>();
            if (huntsman != null) _ears.rangeMultiplier = huntsman.rangeMultiplier;
        }
        if (_oogly != null)
            _oogly.moveForce = _originalMoveForce * DiveForceMultiplier;
        foreach ((HurtCollider hurt, int damage, float cooldown) in _originalHurts)
        {
            if (hurt == null) continue;
            hurt.playerDamage = ScaledDamage(damage);
            hurt.playerDamageCooldown = damage <= 1
                ? Mathf.Max(cooldown * 1.5f, MinDamageCooldown) : Mathf.Max(cooldown, MinDamageCooldown);
        }
    }

    private void RestoreNativeStats()
    {
        if (_ears != null) _ears.rangeMultiplier = _originalHearing;
        if (_oogly != null) _oogly.moveForce = _originalMoveForce;
        foreach ((HurtCollider hurt, int damage, float cooldown) in _originalHurts)
        {
            if (hurt == null) continue;
            hurt.playerDamage = damage;
            hurt.playerDamageCooldown = cooldown;
        }
    }

    /// <summary>
    /// Runs from native hearing, on the host only. It acts only when not carrying, not in path-only
    /// investigation, and in idle or an investigate state. It targets the living player whose body
    /// or vision point is closest to the heard position, within 1.5 units.
    /// </summary>
    internal void Heard()
    {
        Guard("native hearing", () =>
        {
            Brain.Refresh();
            if (!Host || !Active || _carrying ||
                Native.Get(Native.InvestigatePathOnly, _ears) ||
                _oogly.currentState is not (EnemyOogly.State.Idle or EnemyOogly.State.InvestigateStuck or EnemyOogly.State.InvestigateSmell
                    or EnemyOogly.State.InvestigateSee or EnemyOogly.State.InvestigateHear)) return;
            Vector3 ear = (Vector3)Native.InvestigatePosition.GetValue(_ears);
            if (World.Players.Where(DeathlightRoute.Living).Select(p => (p, Mathf.Min(
                    Vector3.Distance(p.transform.position, ear),
                    Vector3.Distance(p.PlayerVisionTarget.VisionTransform.position, ear))))
                .Where(p => p.Item2 <= 1.5f).OrderBy(p => p.Item2).Select(p => p.p).FirstOrDefault() is not { } target) return;
            // While the Oogly already sees or hears someone, a sound from a different player is
            // ignored, so focus does not jump between players.
            bool aware = _oogly.currentState is EnemyOogly.State.InvestigateSee or EnemyOogly.State.InvestigateHear;
            if (aware && Target != target) return;
            // A new player, or a sound more than 1 unit from the last one, clears the hunt route
            // so that NativeDive replans it.
            bool changedSound = _heard != target || (_heardPosition - ear).sqrMagnitude > 1f;
            _heard = target;
            _heardPosition = ear;
            _heardUntil = World.Now + 12;
            if (changedSound)
            {
                _huntRepath = 0;
                _hunt = null;
            }
            Native.OoglySetTarget.Invoke(_oogly, [target]);
            // If not already aware, the state is chosen by line of sight: InvestigateSee when the
            // target is visible, otherwise InvestigateHear.
            if (!aware) _oogly.StateSet(CanSee(target) ? EnemyOogly.State.InvestigateSee : EnemyOogly.State.InvestigateHear);
        });
    }

    /// <summary>
    /// Returns true to let the native dive run, and false when this method drove the body itself
    /// because the heard player's chest is blocked. With Faulted set, or with no fresh heard
    /// player, native behavior takes over.
    /// </summary>
    internal bool NativeDive()
    {
        if (!Host || Faulted || _heard == null || World.Now >= _heardUntil) return true;
        bool native = true;
        Guard("heard-player approach", () =>
        {
            if (!DeathlightRoute.Living(_heard)) { _heard = null; return; }
            if (!World.Blocked(_oogly.rb.position, World.Chest(_heard), Root)) return;
            native = false;
            if (World.Now >= _huntRepath)
            {
                // Replans at most every 0.5 s. Both ends are projected to the floor; if either
                // projection or the path fails, the hunt is dropped and the state goes to
                // InvestigateStuck.
                _huntRepath = World.Now + .5;
                _hunt = DeathlightRoute.Below(_oogly.rb.position, Root, out Vector3 start) &&
                        DeathlightRoute.Below(_heardPosition + Vector3.up * .35f, Root, out Vector3 end)
                    ? DeathlightRoute.Path(start, end, Root, CarryGoal.Isolation) : null;
                _huntCorner = 0;
                if (_hunt == null) { _heard = null; _oogly.StateSet(EnemyOogly.State.InvestigateStuck); return; }
            }
            if (_hunt == null) return;
            Vector3 floor = FloorPosition;
            while (_huntCorner < _hunt.Corners.Length - 1 && CanAdvance(floor, _hunt.Corners, _huntCorner)) _huntCorner++;
            bool final = _huntCorner == _hunt.Corners.Length - 1;
            Vector3 target = _hunt.Corners[_huntCorner] + Vector3.up * 1.55f;
            // Within 1.35 units of a corner that has a clear segment onward, the next corner
            // becomes the facing point, so turns start early.
            Vector3? nextTarget = !final && HorizontalSqr(target - _oogly.rb.position) < 1.35f * 1.35f &&
                                  DeathlightRoute.ClearSegment(floor, _hunt.Corners[_huntCorner + 1], Root)
                ? _hunt.Corners[_huntCorner + 1] + Vector3.up * 1.55f : null;
            Drive(target, nextTarget, final, HuntSpeed);
            _oogly.handPose.SetPoseByName("attack", .5f);
            // Reaching the final corner within 0.75 units ends the hunt.
            if (final && (target - _oogly.rb.position).sqrMagnitude < .75f * .75f)
            { _heard = null; _oogly.StateSet(EnemyOogly.State.InvestigateStuck); }
        });
        return Faulted || native;
    }

    /// <summary>
    /// Both the rigidbody and the vision transform need a clear line to the player's vision point,
    /// or to the chest if there is no vision point. If the Oogly has no vision transform, only the
    /// rigidbody check applies.
    /// </summary>
    internal bool CanSee(PlayerAvatar player)
    {
        Transform vision = player.PlayerVisionTarget?.VisionTransform;
        Vector3 target = vision != null ? vision.position : World.Chest(player);
        if (World.Blocked(_oogly.rb.position, target, Root)) return false;
        return _oogly.visionTransform == null || !World.Blocked(_oogly.visionTransform.position, target, Root);
    }

    /// <summary>
    /// Runs once per native wrestle on the host, gated by _attempted. The random fraction runs from
    /// 0 to 0.9999 in steps of 0.0001. If no plan is found, the native wrestle continues unchanged.
    /// </summary>
    internal void NativeWrestle()
    {
        Guard("native catch", () =>
        {
            if (!Host || Faulted || _attempted || _carrying) return;
            Brain.Refresh();
            PlayerAvatar victim = Native.Read<PlayerAvatar>(Native.OoglyGrabbed, _oogly);
            if (!Active || !DeathlightRoute.Living(victim)) return;
            _attempted = true;
            CarryGoal victimGoal = DeathlightRules.Choose(
                World.Players.FindAll(DeathlightRoute.Living).Count, UnityEngine.Random.Range(0, 10000) / 10000d);
            // The route starts on the floor below the victim's chest when such a floor exists, and
            // at the victim's position otherwise.
            Vector3 garden = DeathlightRoute.Below(World.Chest(victim), Root, out Vector3 basementPoint)
                ? basementPoint : victim.transform.position;
            _plan = DeathlightRoute.Pick(garden, Root, victim, victimGoal);
            if (_plan == null) return;
            _nativeDuration = (float)Native.OoglyStateTimerMax.GetValue(_oogly);
            _heard = null;
            _hunt = null;
            Broadcast(BeginEvent, [_plan.Destination],
                [World.Id(victim), (int)_plan.Goal], null);
        });
    }

    /// <summary>
    /// A freshly started native state re-enables an attempt. While carrying on the host, the timer
    /// max is pushed to 3600 so the wrestle does not time out. The native out-of-range and
    /// line-of-sight timers are zeroed while the grip stays within 4.5 units and has a clear line.
    /// </summary>
    internal void ExtendNativeWrestle()
    {
        if (!_carrying && Native.Get(Native.OoglyStateStart, _oogly)) _attempted = false;
        if (!Host || !_carrying || Faulted) return;
        Native.OoglyStateTimerMax.SetValue(_oogly, 3600f);
        if (_victim == null) return;
        PlayerTumble tumble = Native.Read<PlayerTumble>(Native.AvatarTumble, _victim);
        Rigidbody gripBody = tumble != null ? Native.Read<Rigidbody>(Native.TumbleBody, tumble) : null;
        if (gripBody == null || gripBody.isKinematic) return;
        if ((_oogly.rb.position - Vector3.up * .65f - gripBody.position).sqrMagnitude <= 4.5f * 4.5f)
            Native.OoglyWrestleOutOfRangeTimer?.SetValue(_oogly, 0f);
        if (!DeathlightRoute.BlockedBetweenPair(_oogly.rb.position, gripBody.worldCenterOfMass, Root))
            Native.OoglyWrestleLosTimer?.SetValue(_oogly, 0f);
    }

    /// <summary>
    /// Any phase change outside WrestlePlayer clears the attempt flag and ends an active carry.
    /// </summary>
    protected override void OnPhase(Phase from, Phase to)
    {
        if (_oogly.currentState != EnemyOogly.State.WrestlePlayer)
        {
            _attempted = false;
            if (_carrying && Host) Finish(false, "phase change");
        }
    }

    protected override void Tick()
    {
        // Heard-player memory expires after 12 s or on death. An Oogly left investigating is then
        // moved to InvestigateStuck.
        if (_heard != null && (World.Now >= _heardUntil || !DeathlightRoute.Living(_heard)))
        {
            _heard = null;
            _hunt = null;
            if (Host && !_carrying && _oogly.currentState is EnemyOogly.State.InvestigateSee or EnemyOogly.State.InvestigateHear)
                _oogly.StateSet(EnemyOogly.State.InvestigateStuck);
        }
        if (!_carrying) return;
        // Runs on every instance. The host ends the carry through Finish so that clients receive
        // the end event, while other instances only clear their local state.
        if (!DeathlightRoute.Living(_victim) || _oogly.currentState != EnemyOogly.State.WrestlePlayer)
        {
            if (Host) Finish(false, "victim gone or state left WrestlePlayer");
            else ClearCarry(false);
            return;
        }
        _oogly.OverrideEvilEyes(.15f);
        PrepareCarryCollision();
        // On the victim's own client, special grab powers are disabled for 1 s, and this is
        // renewed every tick of the carry.
        if (World.IsLocal(_victim)) _victim.physGrabber.OverrideDisableSpecialGrabPowers(1f);
        if (!Host) return;
        // Without a plan, a path to the stored destination is rebuilt; if none exists, the carry
        // ends.
        if (_plan == null && !Replan(DeathlightRoute.Path(FloorPosition, _destination, Root, _goal))) { Finish(false, "no route"); return; }
        double now = World.Now;
        if (now >= _deadline || Native.Read<PlayerAvatar>(Native.OoglyGrabbed, _oogly) != _victim)
        { Finish(false, "deadline or grab lost"); return; }
        ExtendNativeWrestle();
        // Route checks run every 0.35 s. For the Garden goal, a dead target enemy triggers a
        // fallback goal with no enemy. A live enemy that has moved more than 1.85 units from the
        // destination triggers a reroute to it.
        if (now >= _nextCheck)
        {
            _nextCheck = now + .35;
            if (_goal == CarryGoal.Garden)
            {
                if (!DeathlightRoute.EnemyAlive(_plan.Enemy, Root))
                {
                    CarryGoal fallback = DeathlightRules.WithoutEnemy(World.Players.FindAll(DeathlightRoute.Living).Count,
                        UnityEngine.Random.value);
                    if (!Replan(DeathlightRoute.Pick(FloorPosition, Root, _victim, fallback)))
                    { Finish(false, "enemy target gone"); return; }
                }
                else if (DeathlightRoute.EnemyFloor(_plan.Enemy, Root, out Vector3 live) &&
                         (live - _destination).sqrMagnitude > 1.85f * 1.85f &&
                         !Replan(DeathlightRoute.ToEnemy(FloorPosition, Root, _plan.Enemy)))
                { Finish(false, "enemy moved, no route"); return; }
            }
            // Progress means the remaining distance dropped by more than 0.35 units. After 1.8 s
            // without progress, even-numbered attempts pick a fresh plan first, falling back to a
            // goal with no enemy and then a path to the same destination. Odd-numbered attempts
            // try that path first, then a fresh pick. The sixth consecutive stuck attempt ends the
            // carry.
            float remaining = RemainingDistance();
            if (remaining < _bestRemaining - .35f) { _bestRemaining = remaining; _progressAt = now; _stuckReplans = 0; }
            else if (now - _progressAt > 1.8)
            {
                bool pullInitial = ++_stuckReplans % 2 == 0;
                StuckReplans = Mathf.Max(StuckReplans, _stuckReplans);
                bool replaced = false;
                if (_stuckReplans <= MaxStuckReplans)
                {
                    if (pullInitial)
                        replaced = Replan(DeathlightRoute.Pick(FloorPosition, Root, _victim, _goal)) ||
                            Replan(DeathlightRoute.Pick(FloorPosition, Root, _victim,
                                DeathlightRules.WithoutEnemy(World.Players.FindAll(DeathlightRoute.Living).Count,
                                    UnityEngine.Random.value)));
                    replaced = replaced || Replan(DeathlightRoute.Path(FloorPosition, _destination, Root, _goal, _plan.Enemy));
                    if (!replaced && !pullInitial) replaced = Replan(DeathlightRoute.Pick(FloorPosition, Root, _victim, _goal));
                }
                if (!replaced) { Finish(false, "no progress"); return; }
                // Restarts the progress clock, so the next stuck check waits another 1.8 s.
                _progressAt = now;
            }
        }
        Steer();
    }

    /// <summary>
    /// Keeps the body's x and z at the detected floor height. If no floor is found, it assumes the
    /// 1.55-unit hover offset that corners are raised by.
    /// </summary>
    private Vector3 FloorPosition => DeathlightRoute.Below(_oogly.rb.position, Root, out Vector3 floor) 
        ? new Vector3(_oogly.rb.position.x, floor.y, _oogly.rb.position.z)
        : _oogly.rb.position - Vector3.up * 1.55f;

    private static float HorizontalSqr(Vector3 v) => v.x * v.x + v.z * v.z;
    /// <summary>
    /// A null plan returns false and keeps the current plan. A plan with the same goal and a
    /// destination within about 0.32 units keeps the best remaining distance, so progress tracking
    /// does not reset. A new destination can only extend the deadline: for example, a length of 22
    /// gives now + 22/8.8*3 + 8 = now + 15.5 s.
    /// </summary>
    private bool Replan(CarryPlan plan)
    {
        if (plan == null) return false;
        bool sameProgress = _goal == plan.Goal && (_destination - plan.Destination).sqrMagnitude < .10f;
        _plan = plan;
        _corner = 0;
        _bestRemaining = sameProgress ? Mathf.Min(_bestRemaining, plan.Length) : plan.Length;
        _destination = plan.Destination;
        _goal = plan.Goal;
        if (!sameProgress && _carrying) _deadline = Math.Max(_deadline, World.Now + plan.Length / Speed * 3 + 8);
        return true;
    }

    /// <summary>
    /// Arrival needs the final corner within 0.42 units horizontally and 0.55 vertically, and more
    /// than 0.85 s since the carry began.
    /// </summary>
    private void Steer()
    {
        if (_plan == null) return;
        Vector3[] corners = _plan.Corners; Vector3 floor = FloorPosition;
        while (_corner < corners.Length - 1 && CanAdvance(floor, corners, _corner)) _corner++;
        bool final = _corner == corners.Length - 1;
        Vector3 target = corners[_corner] + Vector3.up * 1.55f;
        Vector3 delta = target - _oogly.rb.position; float horizontal = HorizontalSqr(delta);
        if (final && horizontal < .42f * .42f && Mathf.Abs(delta.y) < .55f && World.Now - _began > .85) { Finish(true); return; }
        Vector3? next = null; float gripFactor;
        if (!final && horizontal < 1.35f * 1.35f && DeathlightRoute.ClearSegment(floor, corners[_corner + 1], Root))
            next = corners[_corner + 1] + Vector3.up * 1.55f;
        else if (final && horizontal < 1.8f * 1.8f)
        {
            // Near the final corner, the Garden goal faces the enemy's live floor position. The
            // Pit goal faces past the brink by twice the brink vector, unless PitBrinkDistance
            // reports infinity.
            if (_goal == CarryGoal.Garden && _plan.Enemy != null &&
                DeathlightRoute.EnemyFloor(_plan.Enemy, Root, out Vector3 live))
                next = live + Vector3.up * 1.55f;
            else if (_goal == CarryGoal.Pit &&
                     !float.IsInfinity(DeathlightRoute.PitBrinkDistance(_destination, out Vector3 brink)))
                next = target + brink * 2f;
        }
        // Speed scales from 1 at a grip error of 1.1 or less down to 0.4 at GripHold. An error of
        // 1.85 is halfway, giving 0.7 × 8.8 = 6.16.
        gripFactor = Mathf.Lerp(1, .4f, Mathf.InverseLerp(1.1f, GripHold, _gripError));
        Drive(target, next, final, Speed * gripFactor);
    }

    /// <summary>
    /// Adds the distance from the floor to the current corner and every later segment length.
    /// </summary>
    private float RemainingDistance()
    {
        if (_plan == null) return 0;
        float total = Vector3.Distance(FloorPosition, _plan.Corners[_corner]);
        for (int i = _corner + 1; i < _plan.Corners.Length; i++) total += Vector3.Distance(_plan.Corners[i - 1], _plan.Corners[i]);
        return total;
    }

    private bool CanAdvance(Vector3 floor, Vector3[] corners, int corner) =>
        HorizontalSqr(corners[corner] - floor) < 1.15f * 1.15f && DeathlightRoute.ClearStep(floor, corners[corner + 1], Root);

    /// <summary>
    /// Sets a target velocity and pushes toward it. On intermediate corners, the speed scales with
    /// how much the turn bends: a full reversal gives 62%, a right angle 81%, and straight ahead
    /// 100%. On the final corner, full speed applies beyond 1.35 units, and closer than that the
    /// speed is distance × 4.6 clamped to at least 1.45, so 0.5 units gives 2.3.
    /// </summary>
    private void Drive(Vector3 target, Vector3? face = null, bool finalCorner = true, float maxSpeed = Speed)
    {
        Vector3 start = FloorPosition;
        Vector3 delta = target - _oogly.rb.position; float distance = delta.magnitude;
        Vector3 desired;
        if (distance < .001f) desired = Vector3.zero;
        else if (!finalCorner)
        {
            float approachSpeed = maxSpeed;
            if (face.HasValue)
            {
                Vector3 approach = new Vector3(delta.x, 0, delta.z);
                Vector3 onward = new Vector3(face.Value.x - target.x, 0, face.Value.z - target.z);
                if (approach.sqrMagnitude > .001f && onward.sqrMagnitude > .001f)
                    approachSpeed = Mathf.Lerp(maxSpeed * .62f, maxSpeed,
                        Mathf.Clamp01((Vector3.Dot(approach.normalized, onward.normalized) + 1) * .5f));
            }
            desired = delta / distance * approachSpeed;
        }
        else desired = delta / distance * (distance > DiveForceMultiplier ? maxSpeed : Mathf.Clamp(distance * 4.6f, 1.45f, maxSpeed));
        // Deflect only the horizontal component.
        if (DeathlightRoute.DeflectHorizontal(
            start, new Vector3(desired.x, 0, desired.z), Root, 0.16f, out Vector3 horizontal))
        { desired.x = horizontal.x; desired.z = horizontal.z; }
        else
        {
            // When no deflected direction exists, horizontal motion stops and the blocker is kept
            // in LastBrake.
            desired.x = 0;
            desired.z = 0;
            LastBrake = DeathlightRoute.LastBlocker;
        }
        // Uses a velocity error gain of 12 capped at 95. For example, a 5-unit velocity gap gives
        // a force magnitude of 60.
        Vector3 force = Vector3.ClampMagnitude((desired - _oogly.rb.linearVelocity) * 12f, 95f);
        _oogly.physicsController.PhysMoveTowards(force, force.magnitude, 0.15f);
        Vector3 facing = (face ?? target) - _oogly.rb.position; facing.y = 0;
        if (facing.sqrMagnitude > .01f) _oogly.physicsController.PhysRotateTowards(facing.normalized, 95f, 16f, 0.15f);
    }

    /// <summary>
    /// Runs on the host only and holds the victim in place. During the first 0.9 s a missing tumble
    /// is tolerated. After that, tumbling is requested again every 0.2 s, and the carry ends once
    /// the victim has gone 0.6 s without tumbling.
    /// </summary>
    private void FixedUpdate()
    {
        if (!_carrying || !Host || !Active || _victim == null) return;
        Guard("carry physics", () =>
        {
            PlayerTumble tumble = Native.Read<PlayerTumble>(Native.AvatarTumble, _victim);
            double now = World.Now;
            if (tumble == null || !Native.Get(Native.PlayerTumbling, _victim) || !tumble.gameObject.activeInHierarchy)
            {
                if (now - _began <= .9) return;
                if (_notTumblingSince < 0) _notTumblingSince = now;
                if (tumble != null && tumble.gameObject.activeInHierarchy && now >= _tumbleRetryAt)
                {
                    _tumbleRetryAt = now + .2;
                    tumble.TumbleRequest(true, false);
                    tumble.TumbleOverrideTime(1.5f);
                }
                if (now - _notTumblingSince > TumbleGrace) Finish(false, "victim not tumbling");
                return;
            }
            _notTumblingSince = -1;
            Rigidbody gripBody = Native.Read<Rigidbody>(Native.TumbleBody, tumble);
            if (gripBody == null || gripBody.isKinematic) return;
            // The grip point sits 0.65 units below the Oogly's body.
            Vector3 gripPoint = _oogly.rb.position - Vector3.up * .65f;
            Vector3 offset = gripPoint - gripBody.position;
            _gripError = offset.magnitude;
            PeakGripError = Mathf.Max(PeakGripError, _gripError);
            // Slip timing starts above 2.6 units of error. After the first second, the carry is
            // released when the error exceeds 4.5 or the slip lasts more than 0.8 s.
            if (_gripError > GripHold)
            {
                if (_gripSlipSince < 0) _gripSlipSince = now;
                if (now - _began > 1 && (_gripError > GripBreak || now - _gripSlipSince > GripSlipGrace))
                { Finish(false, "victim fell away from grip"); return; }
            }
            else _gripSlipSince = -1;
            // These 0.15 s overrides are renewed every physics step, so they run out shortly after
            // the carry stops.
            tumble.GetComponent<PhysGrabObject>().OverrideZeroGravity(.15f);
            tumble.OverrideEnemyHurt(.15f);
            _victim.FallDamageResetSet(.15f);
            // Works like a spring and damper, clamped to 190 acceleration. A 1-unit offset with
            // matching velocities gives 110.
            Vector3 accel = Vector3.ClampMagnitude(offset * 110f + (_oogly.rb.linearVelocity - gripBody.linearVelocity) * 18, 190f);
            gripBody.AddForce(accel, ForceMode.Acceleration);
        });
    }

    /// <summary>
    /// Runs once per carry, after the victim's tumble is active. It disables collision between the
    /// Oogly's solid colliders on its own rigidbody and the victim's tumble colliders, so the held
    /// body does not shove the carrier.
    /// </summary>
    private void PrepareCarryCollision()
    {
        if (_carryCollisions.Count > 0 || _victim == null) return;
        PlayerTumble tumble = Native.Read<PlayerTumble>(Native.AvatarTumble, _victim);
        if (tumble == null || !tumble.gameObject.activeInHierarchy) return;
        foreach (Collider part in _oogly.rb.GetComponentsInChildren<Collider>())
        {
            if (part.isTrigger || !part.enabled || part.attachedRigidbody != _oogly.rb) continue;
            foreach (Collider player in tumble.GetComponentsInChildren<Collider>())
            {
                if (player.isTrigger || !player.enabled) continue;
                bool nativeIgnored = Physics.GetIgnoreCollision(part, player);
                _carryCollisions.Add((part, player, nativeIgnored));
                if (!nativeIgnored) Physics.IgnoreCollision(part, player, true);
            }
        }
    }

    /// <summary>
    /// Does nothing when no carry is active. After broadcasting the end event, a living, unstunned
    /// Oogly that is still wrestling spends one attack. When attacks reach 0 or below, it goes to
    /// DeathBrink; otherwise it goes to InvestigateStuck.
    /// </summary>
    private void Finish(bool arrived, string reason = "arrived")
    {
        if (!_carrying) return;
        LastRelease = reason; Log.Debug("Abductor released its carry: " + reason + ".");
        Broadcast(EndEvent, null, null, [arrived ? 1 : 0]);
        if (_oogly.currentState != EnemyOogly.State.WrestlePlayer || Dead || Enemy?.IsStunned() == true) return;
        int attacks = (int)Native.OoglyAttacksRemaining.GetValue(_oogly) - 1;
        Native.OoglyAttacksRemaining.SetValue(_oogly, attacks);
        _oogly.StateSet(attacks <= 0 ? EnemyOogly.State.DeathBrink : EnemyOogly.State.InvestigateStuck);
    }

    /// <summary>
    /// The begin event is accepted only with one point, two ids, a goal from Garden to Isolation,
    /// and a living victim. Instances without a plan use a length of 30, giving a deadline of
    /// max(18, 30/8.8*3 + 10) = about 20.2 s.
    /// </summary>
    protected override void OnEvent(in MutationEvent e)
    {
        if (e.Kind == BeginEvent && e.Points.Length == 1 && e.Ids.Length == 2 &&
            e.Ids[1] is >= (int)CarryGoal.Garden and <= (int)CarryGoal.Isolation &&
            World.Player(e.Ids[0]) is { } victim && DeathlightRoute.Living(victim))
        {
            _victim = victim; _goal = (CarryGoal)e.Ids[1];
            _destination = e.Points[0]; _carrying = true; _corner = 0; _began = e.Time;
            _progressAt = World.Now;
            _bestRemaining = _plan?.Length ?? float.PositiveInfinity;
            _stuckReplans = 0;
            _nextCheck = World.Now + .35;
            _deadline = World.Now + Math.Max(18, (_plan?.Length ?? 30) / Speed * 3 + 10);
            _gripError = 0; PeakGripError = 0; StuckReplans = 0; _gripSlipSince = -1; _notTumblingSince = -1; _tumbleRetryAt = 0;
        }
        else if (e.Kind == EndEvent) { bool arrived = e.Values is { Length: > 0 } && e.Values[0] > .5f; ClearCarry(arrived); }
    }

    /// <summary>
    /// Collision ignores are restored even if no carry is active. On arrival, the host cuts the
    /// victim's horizontal velocity to 12% and removes upward velocity, and slows the Oogly to 10%,
    /// so both settle at the destination. The native timer max and grabbed player are then reset.
    /// </summary>
    private void ClearCarry(bool arrived)
    {
        foreach ((Collider part, Collider player, bool nativeIgnored) in _carryCollisions)
            if (part != null && player != null) Physics.IgnoreCollision(part, player, nativeIgnored);
        _carryCollisions.Clear();
        if (_carrying)
        {
            if (_victim != null)
            {
                _victim.FallDamageResetSet(0.2f);
                PlayerTumble tumble = Native.Read<PlayerTumble>(Native.AvatarTumble, _victim);
                if (Host && tumble != null)
                {
                    tumble.TumbleOverrideTime(.25f);
                    if (arrived)
                    {
                        Rigidbody body = Native.Read<Rigidbody>(Native.TumbleBody, tumble);
                        if (body != null && !body.isKinematic)
                        {
                            Vector3 velocity = body.linearVelocity;
                            body.linearVelocity = new Vector3(velocity.x * .12f, Mathf.Min(velocity.y, 0), velocity.z * .12f);
                        }
                    }
                }
            }
            if (arrived && Host && _oogly.rb != null && !_oogly.rb.isKinematic) _oogly.rb.linearVelocity *= .1f;
            if (_oogly.currentState == EnemyOogly.State.WrestlePlayer && Host)
                Native.OoglyStateTimerMax.SetValue(_oogly, _nativeDuration);
            Native.OoglyGrabbed.SetValue(_oogly, null);
            _oogly.physicsController?.PhysMoveTowards(Vector3.zero, 0f, 0f);
            if (_oogly.rb != null) NativeSounds.Play(_oogly.audioDropPlayer, _oogly.rb.position);
            if (_oogly.hurtCollider != null) _oogly.hurtCollider.gameObject.SetActive(false);
        }
        _carrying = false; _victim = null; _plan = null;
    }

    /// <summary>
    /// A host that is still carrying sets Stun if the Oogly is dead or stunned and InvestigateStuck
    /// otherwise. It then broadcasts the end event unless Faulted is set; in every other case the
    /// carry is cleared locally. When Faulted is set, native stats are restored as well.
    /// </summary>
    protected override void Interrupted()
    {
        if (Host && _carrying && _oogly.currentState == EnemyOogly.State.WrestlePlayer)
            _oogly.StateSet(Dead || Enemy?.IsStunned() == true ? EnemyOogly.State.Stun : EnemyOogly.State.InvestigateStuck);
        if (Host && _carrying && !Faulted) Broadcast(EndEvent, null, null, null);
        else ClearCarry(false);
        _attempted = false;
        _heard = null;
        _hunt = null;
        if (Faulted) RestoreNativeStats();
    }

    /// <summary>
    /// Disabling restores the native stats, and enabling reapplies mutant stats only after Setup
    /// has run and while Faulted is not set.
    /// </summary>
    protected override void OnDisable()
    {
        base.OnDisable();
        RestoreNativeStats();
    }

    private void OnEnable()
    {
        if (_ears != null && !Faulted) ApplyMutantStats();
    }
}
