/*
 * Drives a mutated EnemyUpscream through an ambush cycle. It picks a ceiling or wall spot near a
 * level point, walks there and climbs on, then hides cloaked until a player comes near, grabs it
 * or hurts it. After a short tell it leaps at that player in an arc and hands the target back to
 * the native AI. Tick runs only when Host is true and advances Mode; the hiss, cloak, reveal
 * flicker, leap and land sounds and leap damage go out through Broadcast and are applied in
 * OnEvent and LateUpdate. While the mutation is in control the native state stays Idle, and any
 * other native state, a forced leave or a timeout returns control through Release.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Lorrato.MutantEnemies.Core;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace Lorrato.MutantEnemies.Mutations;

/// <summary>One surface or doorway from which the bug lunges at reach.</summary>
internal struct AmbushSpot
{
    /// <summary>
    /// Floor point under the spot, where the bug stands before climbing and where Release puts it
    /// back.
    /// </summary>
    public Vector3 Stand;
    /// <summary>
    /// Body position while clinging, set 0.42 units off the surface along Normal by Cling; for a
    /// floor spot it equals Stand.
    /// </summary>
    public Vector3 Cling;
    /// <summary>
    /// Surface normal used as the body's up axis; Vector3.up for floor spots.
    /// </summary>
    public Vector3 Normal;
    public int Kind; // 0 floor, 1 wall surface, 2 ceiling
    /// <summary>
    /// Set from the level point's ModuleConnect flag and worth 2.5 extra score in FindSpot.
    /// </summary>
    public bool Doorway;

    /// <summary>False when no surface exists nearby, so the bug may try again.</summary>
    public bool Valid => Kind > 0;

    /// <summary>
    /// Builds a spot from values Cling has already checked; the constructor itself validates
    /// nothing.
    /// </summary>
    public AmbushSpot(Vector3 stand, Vector3 cling, Vector3 normal, int kind, bool doorway)
    {
        Stand = stand;
        Cling = cling;
        Normal = normal;
        Kind = kind;
        Doorway = doorway;
    }

    /// <summary>Orientation whose local up lies along the surface normal.</summary>
    public Quaternion Pose(Vector3 facing)
    {
        // Removes the part of facing along the normal, so the bug looks along the surface.
        // Example: on a ceiling with Normal (0,-1,0), facing (3,2,0) becomes (3,0,0), and the
        // returned rotation has local up pointing down, so the body hangs upside down.
        Vector3 forward = facing - Vector3.Project(facing, Normal);
        // A facing almost parallel to the normal leaves a near-zero remainder (squared length at
        // most 0.01), so world forward is used instead.
        return Quaternion.LookRotation(forward.sqrMagnitude > 0.01f ? forward.normalized : Vector3.forward, Normal);
    }
}

/// <summary>Ambush Bug: EnemyUpscream hiding cloaked on walls and ceilings, then leaping at players.</summary>
public sealed class AmbushBug : Mutation
{
    internal const int Id = 47;
    internal const string Title = "Ambush Bug";
    internal static readonly Color32 Tint = new Color32(150, 196, 82, 255);
    internal const string IdeaCredit = "IdeaContributor";

    /// <summary>
    /// Detection radius depends on the player's stance: 6.5 standing, 3.8 crouching, 2.6 crawling.
    /// DetectTouch plus 12 sets the search radius for a player to blame when the hidden bug is
    /// grabbed or hurt.
    /// </summary>
    internal const float DetectRange = 6.5f;
    internal const float DetectCrouch = 3.8f;
    internal const float DetectCrawl = 2.6f;
    internal const float DetectTouch = 2f;
    /// <summary>
    /// Length of the reveal flicker before the leap; Tell can shorten it to zero.
    /// </summary>
    internal const float TellSeconds = 0.55f;
    /// <summary>
    /// The leap duration is distance divided by LeapSpeed, clamped to 0.35–0.8 s.
    /// </summary>
    internal const float LeapSpeed = 11f;
    internal const float LeapMin = 0.35f;
    internal const float LeapMax = 0.8f;
    /// <summary>
    /// Horizontal distance within which a landing counts as a hit, and the minimum ceiling height
    /// Cling accepts above the stand point.
    /// </summary>
    internal const float AttackReach = 2.1f;
    internal const float ClimbSeconds = 0.7f;
    /// <summary>
    /// Seconds spent hidden with no detection before the bug moves to another spot, and seconds
    /// allowed to walk to a spot before climbing wherever it is.
    /// </summary>
    internal const float HideTimeout = 75f;
    internal const float SeekTimeout = 22f;
    internal const float AlertRadius = 18f;
    /// <summary>
    /// Level points closer than this to any living player are skipped when choosing a spot.
    /// </summary>
    internal const float PlayerClearance = 9f;
    internal const float AuraHidden = 0.35f;
    internal const float DustEvery = 2.6f;
    internal const int LeapDamage = 12;
    internal const float DazeSeconds = 2.6f;
    internal const float DazeWindow = 4f;
    /// <summary>
    /// Used three ways: as the value passed to the nav and rig overrides, as the radius of
    /// clearance and sweep spheres, and as the leap progress after which collisions are checked.
    /// </summary>
    internal const float LeaveSurface = 0.3f;

    /// <summary>
    /// Event kinds sent through Broadcast and matched in OnEvent; each case there also checks the
    /// array lengths its sender uses.
    /// </summary>
    private const int ClimbEvent = 1;
    private const int CloakEvent = 2;
    private const int RevealEvent = 3;
    private const int LeapEvent = 4;
    private const int LandEvent = 5;

    /// <summary>
    /// First Ids entry of a RevealEvent: a tell with a duration, or an immediate release.
    /// </summary>
    private const int RevealTell = 0;
    private const int RevealRelease = 1;

    /// <summary>
    /// Private members of game classes, reached through Harmony accessors built once per type: the
    /// upscream's target, its state setter, current enemy health and the rig's grab object.
    /// </summary>
    private static readonly AccessTools.FieldRef<EnemyUpscream, PlayerAvatar> TargetRef =
        AccessTools.FieldRefAccess<EnemyUpscream, PlayerAvatar>("targetPlayer");
    private static readonly Action<EnemyUpscream, EnemyUpscream.State> SetState =
        AccessTools.MethodDelegate<Action<EnemyUpscream, EnemyUpscream.State>>(
            AccessTools.Method(typeof(EnemyUpscream), "UpdateState"));
    private static readonly AccessTools.FieldRef<EnemyHealth, int> HealthNow =
        AccessTools.FieldRefAccess<EnemyHealth, int>("healthCurrent");
    private static readonly AccessTools.FieldRef<EnemyRigidbody, PhysGrabObject> GrabObject =
        AccessTools.FieldRefAccess<EnemyRigidbody, PhysGrabObject>("physGrabObject");

    private EnemyUpscream _bug;
    private EnemyNavMeshAgent _nav;
    private EnemyRigidbody _rig;
    private Animator _animator;
    /// <summary>
    /// Only mesh and skinned mesh renderers under the visual root; toggled by ApplyCloak and
    /// restored in OnDestroy.
    /// </summary>
    private Renderer[] _renderers = Array.Empty<Renderer>();
    private Light _aura;
    private float _auraIntensity;
    private NativeSoundLoop _hum;
    private Sound _hiss;
    private Sound _leapSound;
    private Sound _landSound;
    private ParticleSystem _dust;
    /// <summary>
    /// Cling points of the last four chosen spots; FindSpot takes 8 points off any candidate within
    /// 4 units of one of them.
    /// </summary>
    private readonly List<Vector3> _recent = new List<Vector3>();

    private PlayerAvatar _prey;
    /// <summary>
    /// Time the current mode began. StepSeek, StepClimb, StepHidden, the Tell case and StepLeap
    /// measure elapsed time from it.
    /// </summary>
    private double _since;
    private double _nextPath;
    /// <summary>
    /// Native state seen on the previous Tick, used to spot the move from Attack to Idle.
    /// </summary>
    private EnemyUpscream.State _lastNative;
    /// <summary>
    /// Health snapshot; a later lower reading while hidden counts as being hurt. The value -1 means
    /// no snapshot yet.
    /// </summary>
    private int _lastHealth = -1;
    private Vector3 _climbFacing = Vector3.forward;
    private Quaternion _climbStartRotation = Quaternion.identity;
    private Vector3 _leapFrom;
    private Vector3 _leapTo;
    private float _leapTime;
    private bool _cloaked;
    /// <summary>
    /// Time the reveal flicker ends, or -1 when no tell is running; set only from a RevealEvent.
    /// </summary>
    private double _revealAt = -1d;
    private double _nextDust;
    private Vector3 _humAt;
    /// <summary>
    /// End of the window in which Daze may tumble the target, or -1 when closed; opened only by a
    /// landing that hit.
    /// </summary>
    private double _dazeUntil = -1d;

    internal AmbushMode Mode { get; private set; }
    internal AmbushSpot Spot { get; private set; }
    internal string LastDetail { get; private set; } = "";
    internal int Reveals { get; private set; }
    internal int Leaps { get; private set; }
    internal int Alerts { get; private set; }
    internal int LeapHits { get; private set; }
    internal int Dazes { get; private set; }
    internal Vector3 LastAlert { get; private set; }
    internal bool Cloaked => _cloaked;
    internal IReadOnlyList<Renderer> BodyRenderers => _renderers;
    internal EnemyUpscream NativeBug => _bug;
    /// <summary>
    /// True while this mutation, rather than the native AI, decides where the bug goes.
    /// </summary>
    internal bool Controls => Active && Mode != AmbushMode.Native;
    public override string MutationName => Title;
    protected override Color? AuraColor => Tint;

    protected override void Setup()
    {
        // Setup gathers the native components, the renderers to hide, the borrowed sounds and the
        // dust emitter, then takes a first health snapshot.
        _bug = GetComponent<EnemyUpscream>();
        _nav = Native.Read<EnemyNavMeshAgent>(Native.EnemyNavigation, Enemy);
        _rig = Native.Read<EnemyRigidbody>(Native.EnemyBody, Enemy);
        _animator = _bug.upscreamAnim != null ? _bug.upscreamAnim.GetComponent<Animator>() : null;
        List<Renderer> renderers = new List<Renderer>();
        // Renderers are taken from the animation object if there is one, then from the rig, and
        // otherwise from this object. Inactive children are included so the cloak covers them too.
        Transform graphics = _bug.upscreamAnim != null ? _bug.upscreamAnim.transform :
            _rig != null ? _rig.transform : transform;
        foreach (Renderer renderer in graphics.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer is SkinnedMeshRenderer || renderer is MeshRenderer)
                renderers.Add(renderer);
        }
        _renderers = renderers.ToArray();
        EnemyUpscreamAnim anim = _bug.upscreamAnim;
        _hiss = NativeSounds.Variant("ambush.hiss", () => anim?.sfxIdleBreak, 1.35f, 0.8f);
        _leapSound = NativeSounds.Variant("ambush.leap", () => anim?.jumpSound, 1.2f, 1f);
        _landSound = NativeSounds.Variant("ambush.land", () => anim?.landSound, 0.9f, 1f);
        // The hum loop uses the ceiling-eye enemy's twitch loop. Its key includes the instance id
        // so each bug gets its own loop.
        _hum = new NativeSoundLoop("ambush.hum." + GetInstanceID(),
            () => NativeSounds.Variant("ambush.hum", () => NativeSounds.EnemyPart<EnemyCeilingEyeAnim>()?.sfxTwitchLoop,
                1.45f, 0.32f));
        _dust = MakeDust();
        if (Health != null)
            _lastHealth = HealthNow(Health);
    }

    protected override void Tick()
    {
        // Only the host steps the state machine; other peers follow through OnEvent.
        if (!Host)
            return;
        EnemyUpscream.State state = _bug.currentState;
        EnemyUpscream.State previous = _lastNative;
        _lastNative = state;

        // In Native mode the upscream runs itself, and this block only decides when to pull it
        // back into an ambush.
        if (Mode == AmbushMode.Native)
        {
            // Right after a native attack ends, the bug is sent to Leave instead of seeking a new
            // spot straight away.
            if (state == EnemyUpscream.State.Idle && previous == EnemyUpscream.State.Attack)
            {
                SetState(_bug, EnemyUpscream.State.Leave);
                return;
            }
            // Chase, attack and leave states are left alone; the four calm states are forced to
            // Idle before seeking.
            if (state is not (EnemyUpscream.State.Idle or EnemyUpscream.State.Roam
                or EnemyUpscream.State.Stun or EnemyUpscream.State.Investigate))
                return;
            if (state != EnemyUpscream.State.Idle)
                SetState(_bug, EnemyUpscream.State.Idle);
            // Seek is held off while the game's spawn idle pause is active.
            if (SemiFunc.EnemySpawnIdlePause())
                return;
            Seek();
            return;
        }

        // Any native state other than Idle means the game took over (for example a stun), so
        // control is given back without a reveal broadcast.
        if (state != EnemyUpscream.State.Idle)
        {
            Release(false);
            return;
        }
        // A forced leave drops the disguise with a reveal broadcast, then starts the native Leave
        // state.
        if (SemiFunc.EnemyForceLeave(Enemy))
        {
            Release(true);
            SetState(_bug, EnemyUpscream.State.Leave);
            return;
        }
        double now = World.Now;
        switch (Mode)
        {
            case AmbushMode.Seek:
                StepSeek(now);
                break;
            case AmbushMode.Climb:
                StepClimb(now);
                break;
            case AmbushMode.Hidden:
                StepHidden(now);
                break;
            case AmbushMode.Tell:
                // Keeps the body on the surface during the tell, turning it toward the prey each
                // tick.
                Hold(Spot.Cling, Spot.Pose(Facing()));
                // Tell sets _since back by the time it skipped, so a zero-length tell reaches the
                // leap on the next tick.
                if (now - _since >= TellSeconds)
                    Leap(now);
                break;
            case AmbushMode.Leap:
                StepLeap(now);
                break;
        }
    }

    /// <summary>
    /// Falls back to the current forward when no prey is set.
    /// </summary>
    private Vector3 Facing() => _prey != null ? _prey.transform.position - Spot.Cling : transform.forward;

    private void Seek()
    {
        // An invalid result leaves Mode at Native, and the next Tick tries again with a new random
        // start in FindSpot.
        AmbushSpot next = FindSpot(out string detail);
        LastDetail = detail;
        if (!next.Valid)
            return;
        Spot = next;
        Mode = AmbushMode.Seek;
        _since = World.Now;
        // Zero makes StepSeek issue a path on its first call.
        _nextPath = 0d;
        _recent.Add(next.Cling);
        if (_recent.Count > 4)
            _recent.RemoveAt(0);
    }

    private void StepSeek(double now)
    {
        // Checks from 0.8 above the feet, so a player met on the way triggers a tell right there,
        // on the floor.
        if (Detect(transform.position + Vector3.up * 0.8f, out PlayerAvatar prey))
        {
            Tell(prey, now);
            return;
        }
        Vector3 todo = Spot.Stand - transform.position;
        todo.y = 0f;
        // Climbs on arrival within 1 unit horizontally, or after SeekTimeout. On timeout the spot
        // is rebuilt around the current position, which may give a floor spot where the climb does
        // not move the bug.
        if (todo.magnitude < 1f || now - _since > SeekTimeout)
        {
            if (todo.magnitude >= 1f)
                Spot = Cling(transform.position, transform.forward, false);
            _nav?.ResetPath();
            // Saves the current heading; StepClimb, StepHidden and UprightRotation reuse it.
            _climbFacing = Flat(transform.forward).normalized;
            _climbStartRotation = Quaternion.LookRotation(_climbFacing, Vector3.up);
            Mode = AmbushMode.Climb;
            _since = now;
            // Sends stand, cling and normal points with the kind, and OnEvent plays a quiet hiss
            // at the cling point.
            Broadcast(ClimbEvent, new[] { Spot.Stand, Spot.Cling, Spot.Normal },
                new[] { Spot.Kind }, null);
            return;
        }
        // Re-paths every half second and raises the agent's own speed and acceleration by 1.5 and
        // 4, falling back to 3 and 8 when those values can't be read.
        if (now >= _nextPath && _nav != null)
        {
            _nextPath = now + 0.5f;
            _nav.SetDestination(Spot.Stand);
            float speed = Native.NavigationSpeed?.GetValue(_nav) is float s ? s : 3f;
            float accel = Native.NavigationAcceleration?.GetValue(_nav) is float a ? a : 8f;
            _nav.OverrideAgent(speed + 1.5f, accel + 4f, 0.6f);
        }
        Vector3 path = _nav != null && Native.NavigationVelocity?.GetValue(_nav) is Vector3 v ? v : Vector3.zero;
        path.y = 0f;
        // Turns toward the agent's velocity when it moves faster than 0.2 units/s, otherwise
        // toward the remaining flat offset to the stand point.
        Vector3 aim = path.sqrMagnitude > 0.04f ? path : todo;
        if (aim.sqrMagnitude > 0.01f)
            transform.rotation = Quaternion.Slerp(transform.rotation,
                Quaternion.LookRotation(aim.normalized, Vector3.up), Time.deltaTime * 6f);
    }

    private void StepClimb(double now)
    {
        // Progress from 0 to 1 over ClimbSeconds. Position follows a smoothstep ease, while
        // rotation turns linearly from upright to the surface pose.
        float p = Mathf.Clamp01((float)(now - _since) / ClimbSeconds);
        Quaternion pose = Spot.Pose(_climbFacing);
        Hold(Vector3.Lerp(Spot.Stand, Spot.Cling, Mathf.SmoothStep(0f, 1f, p)),
            Quaternion.Slerp(_climbStartRotation, pose, p));
        if (p < 1f)
            return;
        Mode = AmbushMode.Hidden;
        _since = now;
        // Health is sampled again at the moment of hiding, so damage taken on the way is not read
        // as being hurt while hidden.
        if (Health != null)
            _lastHealth = HealthNow(Health);
        // OnEvent turns on the cloak, hum and dust at the cling point.
        Broadcast(CloakEvent, new[] { Spot.Cling, Spot.Normal }, new[] { Spot.Kind }, null);
    }

    private void StepHidden(double now)
    {
        Hold(Spot.Cling, Spot.Pose(_climbFacing));
        // Being grabbed by any player, or losing health since the last tick, triggers an instant
        // reveal at the nearest living player within 14 units.
        var grabbing = _rig != null && GrabObject(_rig) is PhysGrabObject grab && grab.playerGrabbing.Count > 0;
        var hurt = Health != null && HealthNow(Health) < _lastHealth;
        if (Health != null)
            _lastHealth = HealthNow(Health);
        if (grabbing || hurt)
        {
            PlayerAvatar near = Nearest(Spot.Cling, DetectTouch + 12f);
            if (near != null)
            {
                LastDetail = grabbing ? "grabbed" : "hurt";
                // A tell length of 0 skips the flicker, so the leap follows on the next tick.
                Tell(near, now, 0f);
                return;
            }
        }
        if (Detect(Spot.Cling, out PlayerAvatar prey))
        {
            Tell(prey, now);
            return;
        }
        // After 75 s with no detection the bug drops down with a reveal and seeks a new spot; if
        // Seek finds none, Mode stays Native.
        if (now - _since > HideTimeout)
        {
            Release(true);
            Seek();
        }
    }

    private void Tell(PlayerAvatar prey, double now, float tell = TellSeconds)
    {
        // When the tell starts while still walking, the spot becomes a floor spot at the current
        // position, so the leap starts from where the bug stands.
        if (Mode == AmbushMode.Seek)
            Spot = new AmbushSpot(transform.position, transform.position, Vector3.up, 0, false);
        _prey = prey;
        Mode = AmbushMode.Tell;
        // Example: with tell 0, _since = now − 0.55, which already meets the TellSeconds check in
        // Tick.
        _since = now - (TellSeconds - tell);
        // Carries the prey's id and the tell length, so OnEvent can time the flicker.
        Broadcast(RevealEvent, new[] { Spot.Cling }, new[] { RevealTell, World.Id(prey) }, new[] { tell });
    }

    private void Leap(double now)
    {
        PlayerAvatar prey = _prey;
        // If the prey died or left during the tell, the bug drops back to native control instead
        // of leaping.
        if (prey == null || !Living(prey))
        {
            Release(true);
            Mode = AmbushMode.Native;
            return;
        }
        Vector3 reveal = prey.transform.position;
        // Lead the prey by part of its own velocity over the airtime, clamped to a short distance.
        float toNow = Vector3.Distance(Spot.Cling, reveal);
        // Example: 5.5 units to the prey gives 5.5 / 11 = 0.5 s; 2 units gives 0.18, raised to
        // 0.35.
        _leapTime = Mathf.Clamp(toNow / LeapSpeed, LeapMin, LeapMax);
        Vector3 lead = prey.GetComponent<Rigidbody>()?.linearVelocity ?? Vector3.zero;
        lead.y = 0f;
        // Example: prey moving 3 units/s sideways with a 0.5 s leap leads by 3 × 0.5 × 0.6 = 0.9
        // units; the lead never exceeds 2.5.
        Vector3 target = reveal + Vector3.ClampMagnitude(lead * _leapTime * 0.6f, 2.5f);
        // Stop a little short of the prey, on the side the bug comes from.
        Vector3 seam = Spot.Cling - target;
        seam.y = 0f;
        if (seam.sqrMagnitude > 0.01f)
            target += seam.normalized * ClimbSeconds;
        // Drops the target onto ground found below it, if any, so the arc ends on the floor.
        if (FaultlinePaths.Floor(target + Vector3.up, Root, out RaycastHit floor, 1.1f, 3f))
            target = floor.point;
        _leapFrom = Spot.Cling;
        _leapTo = target;
        Mode = AmbushMode.Leap;
        _since = now;
        if (_rig != null)
            _rig.gravity = true;
        Leaps++;
        Broadcast(LeapEvent, new[] { _leapFrom, _leapTo }, new[] { World.Id(prey) }, new[] { _leapTime });
    }

    private void StepLeap(double now)
    {
        // Progress along the arc for this leap; _leapTime is at least 0.35, so the division is
        // safe.
        float p = Mathf.Clamp01((float)(now - _since) / _leapTime);
        Vector3 before = transform.position;
        Vector3 point = Arc(_leapFrom, _leapTo, p);
        // After the first 30% of the arc, a 0.3 radius sphere is swept from the last position to
        // the next arc point; any hit outside the bug's own hierarchy stops the leap.
        bool blocked = p > LeaveSurface && (point - before).sqrMagnitude > 1e-4f &&
            Physics.SphereCast(before + Vector3.up * 0.5f, LeaveSurface, (point - before).normalized,
                out RaycastHit wall, (point - before).magnitude, Layers.Default, QueryTriggerInteraction.Ignore) &&
            !wall.collider.transform.IsChildOf(Root);
        if (blocked)
            point = before; // the arc clipped level geometry: land on the last clear ground instead
        Vector3 along = _leapTo - _leapFrom;
        along.y = 0f;
        HoldMoving(point, along.sqrMagnitude > 0.01f ? Quaternion.LookRotation(along.normalized, Vector3.up) : UprightRotation(_climbFacing));
        // Landing also ends the leap early once the body comes within 1.2 units of the prey.
        bool reached = _prey != null && Vector3.Distance(point, _prey.transform.position) < 1.2f;
        if (p >= 1f || blocked || reached)
        {
            // Recorded only for the landing detail text; a blocked leap that also reached the prey
            // counts as not blocked.
            _blocked = blocked && !reached;
            Land(point);
        }
    }

    private bool _blocked;

    /// <summary>
    /// Returns an upright rotation facing the flattened hint, then the flattened climb facing, then
    /// world forward, whichever is long enough first.
    /// </summary>
    private Quaternion UprightRotation(Vector3 hint)
    {
        Vector3 forward = hint;
        forward.y = 0f;
        if (forward.sqrMagnitude <= 0.01f)
        {
            Vector3 lastClimb = _climbFacing;
            lastClimb.y = 0f;
            forward = lastClimb.sqrMagnitude > 0.01f ? lastClimb.normalized : Vector3.forward;
        }
        return Quaternion.LookRotation(forward.normalized, Vector3.up);
    }

    private void Land(Vector3 at)
    {
        PlayerAvatar prey = _prey;
        // Settle onto the floor below the landing point.
        if (FaultlinePaths.Floor(at + Vector3.up * 0.6f, Root, out RaycastHit floor, 1.1f, 3f))
            at = floor.point;
        // Flattens the leap direction for the landing pose, so the bug ends upright whatever
        // surface it left.
        transform.SetPositionAndRotation(at, UprightRotation(_leapTo - _leapFrom));
        if (_rig != null)
        {
            _rig.gravity = true;
            _rig.OverrideFollowRotation(0.35f, AlertRadius);
        }
        _nav?.Warp(at);
        _nav?.Enable();
        Mode = AmbushMode.Native;
        // A hit needs the landing within 2.1 units horizontally and less than 1.8 vertically of
        // the prey.
        bool hit = prey != null && Living(prey) && Vector3.Distance(Flat(at), Flat(prey.transform.position))
            <= AttackReach && Mathf.Abs(at.y - prey.transform.position.y) < 1.8f;
        if (prey != null)
            LastDetail = $"landed {Vector3.Distance(Flat(at), Flat(prey.transform.position)):F1} m away; blocked {_blocked}; hit {hit}";
        // Damage is not applied here: the hit flag and prey id go out with LandEvent, and OnEvent
        // deals LeapDamage.
        Broadcast(LandEvent, new[] { at }, new[] { hit ? 1 : 0, prey != null ? World.Id(prey) : 0 }, null);
        if (prey == null || !Living(prey))
            return;

        // Hands the prey to the native AI as its target before choosing its next state.
        SetNativeTarget(prey);

        if (hit)
        {
            Alerts++;
            LastAlert = at;
            // Opens the 4 s daze window and sends nearby enemies to investigate within 18 units of
            // the landing.
            _dazeUntil = World.Now + DazeWindow;
            EnemyDirector.instance?.SetInvestigate(at, AlertRadius);
            SetState(_bug, EnemyUpscream.State.Attack);
        }
        else
        {
            SetState(_bug, EnemyUpscream.State.GoToPlayer);
        }
    }

    /// <summary>Tumbles the native target when called shortly after a landing that hit.</summary>
    internal void Daze()
    {
        // Works only once per hit: the window closes when a tumble is applied and expires 4 s
        // after the landing.
        if (!Active || World.Now > _dazeUntil || _bug == null)
            return;
        // Uses the native target, which Land set to the prey, rather than _prey.
        PlayerAvatar prey = TargetRef(_bug);
        PlayerTumble tumble = prey != null ? Native.Read<PlayerTumble>(Native.AvatarTumble, prey) : null;
        if (tumble == null)
            return;
        _dazeUntil = -1d;
        Dazes++;
        tumble.TumbleOverrideTime(DazeSeconds);
    }

    private void SetNativeTarget(PlayerAvatar prey)
    {
        TargetRef(_bug) = prey;
        // In multiplayer the target is also set on every peer through the upscream's own RPC.
        if (SemiFunc.IsMultiplayer())
            _bug.GetComponent<PhotonView>()?.RPC("TargetPlayerRPC", RpcTarget.All, prey.photonView.ViewID);
    }

    private void Release(bool tell)
    {
        // Does nothing when already native, so repeated calls are harmless.
        if (Mode == AmbushMode.Native)
            return;
        // Puts the bug back on the floor. From the surface it goes to the stand point; mid-leap it
        // goes to the floor below, or to the stand point if none is found. During Seek it already
        // walks on the navmesh, so only navigation is re-enabled.
        bool climbing = Mode is AmbushMode.Climb or AmbushMode.Hidden or AmbushMode.Tell;
        bool leaping = Mode == AmbushMode.Leap;
        Mode = AmbushMode.Native;
        transform.rotation = UprightRotation(climbing ? _climbFacing : transform.forward);
        if (_rig != null)
        {
            _rig.gravity = true;
            _rig.OverrideFollowRotation(0.35f, AlertRadius);
        }
        if (climbing)
        {
            transform.position = Spot.Stand;
            _nav?.Warp(Spot.Stand);
        }
        else if (leaping)
        {
            Vector3 ground = FaultlinePaths.Floor(transform.position + Vector3.up * 0.6f, Root,
                out RaycastHit floor, 1.1f, 3f)
                ? floor.point : Spot.Stand;
            transform.position = ground;
            _nav?.Warp(ground);
        }
        _nav?.Enable();
        // A release broadcast is sent when asked for, or whenever the cloak is still on, so every
        // peer shows the body again.
        if (tell || _cloaked)
            Broadcast(RevealEvent, new[] { Spot.Cling }, new[] { RevealRelease, 0 }, new[] { 0f });
    }

    // --- positions ------------------------------------------------------------------------------

    /// <summary>Hold a surface still with no simulation to pull it off the wall or ceiling.</summary>
    private void Hold(Vector3 position, Quaternion rotation)
    {
        // Disables navigation, switches off rig gravity and overrides the rig's follow and warp
        // with stiff settings, so the physics body stays stuck to the posed transform on a wall or
        // ceiling.
        _nav?.Disable(LeaveSurface);
        transform.SetPositionAndRotation(position, rotation);
        if (_rig == null)
            return;
        _rig.gravity = false;
        _rig.OverrideFollowPosition(LeaveSurface, 24f);
        _rig.OverrideFollowPositionGravityDisable(LeaveSurface);
        _rig.OverrideFollowRotation(LeaveSurface, 16f);
        Native.RigWarpDisable?.SetValue(_rig, LeaveSurface);
    }

    private void HoldMoving(Vector3 position, Quaternion rotation)
    {
        // Same as Hold but keeps the gravity that Leap turned on and follows position harder, so
        // the body tracks the arc point each tick.
        _nav?.Disable(LeaveSurface);
        transform.SetPositionAndRotation(position, rotation);
        if (_rig == null)
            return;
        _rig.OverrideFollowPosition(LeaveSurface, 40f);
        _rig.OverrideFollowPositionGravityDisable(LeaveSurface);
        _rig.OverrideFollowRotation(LeaveSurface, 12f);
        Native.RigWarpDisable?.SetValue(_rig, LeaveSurface);
    }

    internal static Vector3 Arc(Vector3 from, Vector3 to, float p)
    {
        // Apex height grows 0.06 per unit of distance, drops 0.25 per unit of descent and is kept
        // within 0.15–1.2. Example: from 3 units up to 4 units away (distance 5) gives 0.4 + 0.3 −
        // 0.75 = −0.05, raised to 0.15.
        float apex = Mathf.Clamp(0.4f + 0.06f * Vector3.Distance(from, to) - Mathf.Max(0f, from.y - to.y) * 0.25f,
            0.15f, 1.2f);
        // Parabola on top of a straight line: 4·apex·p·(1−p) is 0 at both ends and reaches apex at
        // p = 0.5.
        return Vector3.Lerp(from, to, p) + Vector3.up * (4f * apex * p * (1f - p));
    }

    // --- detection ------------------------------------------------------------------------------

    private static Vector3 Flat(Vector3 v)
    {
        v.y = 0f;
        // Drops height; a near-zero result becomes world forward, so callers can normalize it
        // safely.
        return v.sqrMagnitude > 1e-4f ? v : Vector3.forward;
    }

    private static bool Living(PlayerAvatar player) =>
        player != null && World.Alive(player) && player.playerHealth != null;

    internal bool Detect(Vector3 from, out PlayerAvatar seen)
    {
        seen = null;
        float best = float.MaxValue;
        // Keeps the closest living player in range; ties keep the earlier one.
        foreach (PlayerAvatar player in World.Players)
        {
            if (!Living(player))
                continue;
            Vector3 chest = World.Chest(player);
            float d = Vector3.Distance(from, chest);
            float range = Native.Get(Native.PlayerCrawling, player)
                ? DetectCrawl
                : Native.Get(Native.PlayerCrouching, player) ? DetectCrouch : DetectRange;
            if (d > range || d >= best)
                continue;
            // Line of sight is checked only beyond 2 units, so a player right beside the bug is
            // always noticed.
            if (d > 2f && World.Blocked(from, chest, Root))
                continue;
            best = d;
            seen = player;
        }
        if (seen != null)
            LastDetail = $"saw {World.Id(seen)} at {best:F1} m";
        return seen != null;
    }

    private PlayerAvatar Nearest(Vector3 from, float range)
    {
        PlayerAvatar best = null;
        // Starting best at the range limit also rejects anyone at or beyond it.
        float bestD = range;
        foreach (PlayerAvatar player in World.Players)
        {
            if (!Living(player))
                continue;
            float d = Vector3.Distance(from, World.Chest(player));
            if (d >= bestD)
                continue;
            bestD = d;
            best = player;
        }
        return best;
    }

    // --- spot choice ----------------------------------------------------------------------------

    /// <summary>
    /// Picks a level point outside the truck and the start room, clear of players, scored by the
    /// surface found there and kept away from recently used spots.
    /// </summary>
    internal AmbushSpot FindSpot(out string detail)
    {
        List<LevelPoint> points = SemiFunc.LevelPointsGetAll();
        HashSet<LevelPoint> spawn = new HashSet<LevelPoint>(SemiFunc.LevelPointsGetInStartRoom());
        AmbushSpot best = default;
        float bestScore = float.NegativeInfinity;
        int considered = 0;
        if (points != null)
        {
            // Begins at a random index and wraps, so different points come up first. It scores at
            // most 28 points that pass the filters.
            int start = UnityEngine.Random.Range(0, Math.Max(1, points.Count));
            for (int n = 0; n < points.Count && considered < 28; n++)
            {
                LevelPoint room = points[(n + start) % points.Count];
                if (room == null || spawn.Contains(room) || room.Truck)
                    continue;
                Vector3 at = room.transform.position;
                float toUs = Vector3.Distance(at, transform.position);
                // Only points 3 to 32 units from the bug are used.
                if (toUs < 3f || toUs > 32f)
                    continue;
                float playerDistance = float.MaxValue;
                foreach (PlayerAvatar player in World.Players)
                {
                    if (Living(player))
                        playerDistance = Mathf.Min(playerDistance, Vector3.Distance(player.transform.position, at));
                }
                if (playerDistance < PlayerClearance)
                    continue;
                // Points with no navmesh within 1.5 units are dropped, since the bug must walk to
                // Stand.
                if (!NavMesh.SamplePosition(at, out NavMeshHit floor, 1.5f, NavMesh.AllAreas))
                    continue;

                considered++;
                // Wall rays are aimed around the direction to the first non-null connected point,
                // falling back to the bug's own forward.
                Vector3 passage = transform.forward;
                if (room.ConnectedPoints != null)
                {
                    foreach (LevelPoint other in room.ConnectedPoints)
                    {
                        if (other != null) { passage = other.transform.position - at; break; }
                    }
                }
                AmbushSpot spot = Cling(floor.position, passage, room.ModuleConnect);
                if (!spot.Valid)
                    continue;
                // Scores a ceiling 4 and a wall 3, adds 2.5 for a doorway and a random 0–2, takes
                // off 0.04 per unit from the bug and adds 0.04 per unit from players up to 25.
                // Example: a wall doorway 10 units away with players 20 away scores 5.9 plus the
                // random part.
                float score = (spot.Kind == 2 ? 4f : spot.Kind == 1 ? 3f : 0f) + (spot.Doorway ? 2.5f : 0f) +
                    UnityEngine.Random.value * 2f - toUs * 0.04f + Mathf.Min(playerDistance, 25f) * 0.04f;
                foreach (Vector3 seen in _recent)
                {
                    if ((seen - spot.Cling).sqrMagnitude < 16f)
                        score -= 8f;
                }
                if (score > bestScore) { bestScore = score; best = spot; }
            }
        }
        // With no valid candidate, falls back to a surface above or beside the bug itself; that
        // can still be invalid.
        if (!best.Valid)
            best = Cling(transform.position, transform.forward, false);
        detail = $"tried {considered}; picked {(best.Kind == 2 ? "ceiling" : best.Kind == 1 ? "wall" : "floor")}{(best.Doorway ? " doorway" : "")} at {best.Cling}";
        return best;
    }

    /// <summary>
    /// Ceiling directly above if there is one, else the nearest wall around the passage at
    /// shoulder height, each only where the body's clearance is free.
    /// </summary>
    internal static AmbushSpot Cling(Vector3 stand, Vector3 passage, bool doorway, Transform ignore = null)
    {
        int mask = Layers.Default;
        // A ceiling counts only when the raycast from 0.3 up hits within 3.9, at least 2.1 above
        // the stand point, facing mostly downward (normal y below −0.7), with clearance free at
        // the cling point.
        if (Physics.Raycast(stand + Vector3.up * 0.3f, Vector3.up, out RaycastHit up, 3.9f, mask,
                QueryTriggerInteraction.Ignore) &&
            up.point.y - stand.y >= AttackReach && up.normal.y < -0.7f &&
            Free(up.point + up.normal * 0.42f, ignore))
            return new AmbushSpot(stand, up.point + up.normal * 0.42f, up.normal, 2, doorway);

        const float shoulder = 2.35f;
        RaycastHit best = default;
        float bestDistance = AttackReach;
        // Eight shoulder-height rays at 45° steps; each ray's length shrinks to the best hit so
        // far, so the nearest wall within 2.1 wins.
        for (int n = 0; n < 8; n++)
        {
            Vector3 direction = Quaternion.Euler(0f, n * 45f, 0f) * Flat(passage).normalized;
            if (!Physics.Raycast(stand + Vector3.up * shoulder, direction, out RaycastHit hit, bestDistance, mask,
                    QueryTriggerInteraction.Ignore))
                continue;
            // Sloped surfaces are skipped; only near-vertical walls, with normal y below 0.3 in
            // size, are accepted.
            if (Mathf.Abs(hit.normal.y) >= 0.3f)
                continue;
            if (ignore != null && hit.collider.transform.IsChildOf(ignore))
                continue;
            bestDistance = hit.distance;
            best = hit;
        }
        if (best.collider != null && Free(best.point + best.normal * 0.42f, ignore))
            return new AmbushSpot(stand, best.point + best.normal * 0.42f, best.normal, 1, doorway);
        // Kind 0 marks no surface, so the spot is invalid.
        return new AmbushSpot(stand, stand, Vector3.up, 0, doorway);
    }

    private static bool Free(Vector3 at, Transform ignore)
    {
        // Any collider in the 0.3 radius sphere blocks the point unless it lies under ignore; with
        // no ignore, every overlap blocks it.
        foreach (Collider hit in Physics.OverlapSphere(at, LeaveSurface, Layers.Default, QueryTriggerInteraction.Ignore))
        {
            if (ignore == null || !hit.transform.IsChildOf(ignore))
                return false;
        }
        return true;
    }

    // --- replication ----------------------------------------------------------------------------

    protected override void OnEvent(in MutationEvent e)
    {
        switch (e.Kind)
        {
            // Each case also checks array lengths, so an event with the wrong shape is ignored.
            case ClimbEvent when e.Points.Length == 3:
                NativeSounds.Play(_hiss, e.Points[1], 0.35f);
                break;
            case CloakEvent when e.Points.Length == 2:
                _cloaked = true;
                _revealAt = -1d;
                _humAt = e.Points[0];
                // The first dust puff comes half a second after cloaking.
                _nextDust = World.Now + 0.5d;
                break;
            case RevealEvent when e.Points.Length == 1 && e.Ids.Length == 2 && e.Values.Length == 1:
                if (e.Ids[0] == RevealTell)
                {
                    Reveals++;
                    // The flicker ends at the event's time plus the tell length; e.Time is used
                    // rather than the current time, so a late-arriving event still ends on
                    // schedule.
                    _revealAt = e.Time + e.Values[0];
                    // Sounds, animation and damage play only for events under a second old, while
                    // counters and cloak state always update.
                    if (e.Age < 1f)
                    {
                        NativeSounds.Play(_hiss, e.Points[0], 1f);
                        if (_animator != null)
                            _animator.SetTrigger("Notice");
                    }
                    // A zero-length tell, from being grabbed or hurt, shows the body at once.
                    if (e.Values[0] <= 0f)
                        Uncloak();
                }
                else
                    Uncloak();
                break;
            case LeapEvent when e.Points.Length == 2:
                Uncloak();
                if (e.Age < 1f)
                    NativeSounds.Play(_leapSound, e.Points[0], 1f);
                break;
            case LandEvent when e.Points.Length == 1:
                Uncloak();
                if (e.Age < 1f)
                    NativeSounds.Play(_landSound, e.Points[0], 1f);
                // Ids[0] is the hit flag from Land and Ids[1] the prey id; damage is applied only
                // to a player this peer can resolve.
                if (e.Ids.Length == 2 && e.Ids[0] == 1)
                {
                    LeapHits++;
                    if (e.Age < 1f)
                    {
                        PlayerAvatar player = World.Player(e.Ids[1]);
                        if (player != null)
                            World.Hurt(player, LeapDamage, Enemy);
                    }
                }
                break;
        }
    }

    private void Uncloak()
    {
        _cloaked = false;
        _revealAt = -1d;
        ApplyCloak(false);
    }

    private void LateUpdate()
    {
        // Runs every frame on every peer to draw the cloak, flicker, hum and dust from state set
        // in OnEvent.
        if (Faulted || Brain == null)
            return;
        double now = World.Now;
        bool hidden = _cloaked;
        if (hidden && _revealAt > 0d)
        {
            float left = (float)(_revealAt - now);
            if (left <= 0f)
            {
                Uncloak();
                hidden = false;
            }
            else
            {
                // A hurried twinkle of the body through the last of the tell.
                hidden = Mathf.Sin((float)(now * 38d % 6.283d)) < -1f + 2f * Mathf.Clamp01(left / TellSeconds);
            }
        }
        ApplyCloak(hidden);
        // The hum follows _cloaked rather than the flicker, so it keeps playing until the tell
        // ends.
        _hum?.Update(_cloaked, _humAt, 1f, 1f);
        if (_cloaked && _dust != null && now >= _nextDust)
        {
            // Puffs of 5 to 8 motes come every 2.6 s, give or take 20%.
            _nextDust = now + DustEvery * UnityEngine.Random.Range(0.8f, 1.2f);
            _dust.transform.position = _humAt;
            _dust.Emit(UnityEngine.Random.Range(5, 9));
        }
    }

    private void ApplyCloak(bool hidden)
    {
        foreach (Renderer renderer in _renderers)
        {
            // Writes only on a change, so calling this every frame touches nothing while the state
            // holds.
            if (renderer != null && renderer.forceRenderingOff != hidden)
                renderer.forceRenderingOff = hidden;
        }
        if (_aura == null && Enemy != null)
            _aura = Enemy.GetComponentInChildren<Aura>(true)?.GetComponent<Light>();
        if (_aura != null)
        {
            // The aura's brightness is cached the first time it reads above 0, then scaled to 35%
            // while hidden.
            if (_auraIntensity <= 0f)
                _auraIntensity = _aura.intensity;
            _aura.intensity = _auraIntensity * (hidden ? AuraHidden : 1f);
        }
    }

    /// <summary>
    /// Faint motes drifting down from the cling spot in world space, drawn with the droplet
    /// particle material.
    /// </summary>
    private ParticleSystem MakeDust()
    {
        GameObject dusty = new GameObject("Ambush Bug dust");
        dusty.transform.SetParent(transform, false);
        ParticleSystem dust = dusty.AddComponent<ParticleSystem>();
        // Not looping, with an emission rate of 0, so the system makes particles only through the
        // Emit calls in LateUpdate. World space keeps the motes in place if the bug moves.
        dust.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule main = dust.main;
        main.loop = false;
        main.playOnAwake = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = new ParticleSystem.MinMaxCurve(1.1f, 1.6f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.25f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.025f, 0.06f);
        main.gravityModifier = new ParticleSystem.MinMaxCurve(0.35f);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.55f, 0.52f, 0.45f, 0.8f),
            new Color(0.38f, 0.36f, 0.3f, 0.7f));
        main.maxParticles = 40;
        ParticleSystem.EmissionModule emission = dust.emission;
        emission.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
        ParticleSystem.ShapeModule shape = dust.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.3f;
        Renderer rendering = dust.GetComponent<ParticleSystemRenderer>();
        rendering.sharedMaterial = BroodspitterArt.DropletParticleMaterial;
        rendering.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        rendering.receiveShadows = false;
        return dust;
    }

    protected override void Interrupted()
    {
        // Only the host moves the body back to the floor; on every peer, prey, cloak and hum are
        // cleared.
        if (Host && Mode != AmbushMode.Native)
            Release(false);
        _prey = null;
        Uncloak();
        _hum?.Update(false, _humAt, 1f, 1f);
    }

    private void OnDestroy()
    {
        // Stops the hum and turns all body renderers back on, so a destroyed or removed mutation
        // doesn't leave the enemy invisible.
        _hum?.Stop();
        foreach (Renderer renderer in _renderers)
        {
            if (renderer != null)
                renderer.forceRenderingOff = false;
        }
    }
}
