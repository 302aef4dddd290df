/*
 * Gives a thin-man enemy a thieving behaviour in its Stand state. While no living player looks at
 * it, the host picks the best-scoring valuable within range and snaps toward it a short path step
 * at a time. On reaching it, the host teleports both itself and the valuable away and cuts the
 * valuable's price. Every move, mark and theft is sent as a broadcast event, and OnEvent applies
 * it on each machine, so position snaps, beacons and sounds follow from events rather than from
 * Tick. Two prefixes suppress the native Stand and OnScreen states while the mutation is running.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Lorrato.MutantEnemies.Core;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
namespace Lorrato.MutantEnemies.Mutations;

[HarmonyLib.HarmonyPatch(typeof(EnemyThinMan), "StateStand")]
internal static class StatuesStandPatch
{
    /// <summary>
    /// Returns true, letting the native state run, when no Statues is attached or OverridesStand is
    /// false. The null-propagated comparison makes a missing component count as not overriding.
    /// </summary>
    private static bool Prefix(EnemyThinMan __instance)
        => __instance.GetComponent<Statues>()?.OverridesStand != true;
}

[HarmonyLib.HarmonyPatch(typeof(EnemyThinMan), "StateOnScreen")]
internal static class StatuesOnScreenPatch
{
    private static bool Prefix(EnemyThinMan __instance)
        => __instance.GetComponent<Statues>()?.OverridesStand != true;
}

/// <summary>Steals valuables only while nobody is looking at them.</summary>
public sealed class Statues : Mutation
{
    internal const int Id = 41;
    internal const string Title = "Pickpocket";
    internal static readonly Color32 Tint = new(130, 124, 224, 255);

    // Deliberate rather than the body's natural speed, so it is watchable.
    internal const float WatchCone = 0.71f; // cos(~45°)
    internal const float WatchRange = 24f;
    internal const float StepEvery = 1.05f;
    internal const float StepLength = 2.4f;
    internal const float FarApproach = 16f;
    internal const float StealReach = 1.6f;
    internal const float MarkRange = 9f;
    internal const float GiveUp = 7f;
    internal const float StealCooldown = 22f;
    internal const float LootRange = 32f;
    internal const float BeaconSeconds = 12f, MarkSeconds = 25f;
    internal const float ThiefCut = 0.25f;
    const int StepEvent = 1, MarkEvent = 2, StolenEvent = 3, ClearEvent = 4;

    static readonly FieldInfo OriginalPrice = AccessTools.Field(typeof(ValuableObject), "dollarValueOriginal");
    static readonly AccessTools.FieldRef<EnemyThinMan, Vector3> Destination =
        AccessTools.FieldRefAccess<EnemyThinMan, Vector3>("teleportPosition");
    static readonly AccessTools.FieldRef<EnemyThinMan, bool> Teleporting =
        AccessTools.FieldRefAccess<EnemyThinMan, bool>("teleporting");
    /// <summary>
    /// Roam wraps the native Teleport. Steal treats a false result as no destination found, and
    /// reads the chosen spot back through Destination.
    /// </summary>
    static readonly Func<EnemyThinMan, bool, bool, bool> Roam =
        AccessTools.MethodDelegate<Func<EnemyThinMan, bool, bool, bool>>(
            AccessTools.Method(typeof(EnemyThinMan), "Teleport"));
    static readonly Action<EnemyThinMan, EnemyThinMan.State> State =
        AccessTools.MethodDelegate<Action<EnemyThinMan, EnemyThinMan.State>>(
            AccessTools.Method(typeof(EnemyThinMan), "UpdateState"));
    static readonly Action<EnemyThinMan, PlayerAvatar> TargetSet =
        AccessTools.MethodDelegate<Action<EnemyThinMan, PlayerAvatar>>(
            AccessTools.Method(typeof(EnemyThinMan), "SetTarget"));

    EnemyThinMan _child;
    readonly NavMeshPath _path = new();
    NavMeshQueryFilter _filter;
    PhysGrabObject _loot;
    /// <summary>
    /// -1 means not currently watched; otherwise it is the World.Now time at which the current
    /// unbroken gaze began.
    /// </summary>
    double _watchedSince = -1;
    bool _marked;
    /// <summary>
    /// _ready gates all of Tick's thieving work, while _nextStep, _nextPick and _nextRoam pace
    /// stepping, re-picking and idle roaming.
    /// </summary>
    double _ready, _nextStep, _nextPick, _nextRoam;
    /// <summary>The last accepted steal's face value before and after its tip to the thief.</summary>
    internal float LastStolenFrom { get; private set; }
    internal float LastStolenTo { get; private set; }

    public override string MutationName => Title;
    protected override Color? AuraColor => Tint;
    /// <summary>
    /// The two prefixes read this, so once the mutation is faulted, dead or disabled, or has no
    /// Brain, the native Stand and OnScreen states run again.
    /// </summary>
    internal bool OverridesStand => isActiveAndEnabled && Brain != null && !Faulted && !Dead;
    /// <summary>
    /// The point 1.35 units above the pivot that players must be able to see for the body to count
    /// as watched.
    /// </summary>
    Vector3 Body => transform.position + Vector3.up * 1.35f;

    protected override void Setup()
    {
        _child = GetComponent<EnemyThinMan>();
        var agent = Root.GetComponentInChildren<NavMeshAgent>(true);
        _filter = new NavMeshQueryFilter
        { agentTypeID = agent != null ? agent.agentTypeID : 0, areaMask = agent != null ? agent.areaMask : -1 };
        // Nothing happens for three seconds after setup, and idle roaming waits twelve.
        _ready = World.Now + 3; _nextRoam = World.Now + 12;
    }

    protected override void Tick()
    {
        // Only the Stand and Zoom states are taken over, and only the host decides moves; other
        // machines follow through OnEvent. A Zoom is cancelled back to Stand with no target.
        if (_child.currentState != EnemyThinMan.State.Stand
            && _child.currentState != EnemyThinMan.State.Zoom) return;
        if (!Host) return;
        if (_child.currentState == EnemyThinMan.State.Zoom)
        { TargetSet(_child, null); State(_child, EnemyThinMan.State.Stand); }

        var now = World.Now;
        if (SemiFunc.EnemyForceLeave(Enemy))
        {
            // A forced leave drops the loot, teleports away, then rests four seconds.
            Drop(); Roam(_child, false, true); _ready = now + 4; return;
        }
        if (now < _ready || Teleporting(_child) || SemiFunc.EnemySpawnIdlePause()) return;

        if (Watched())
        {
            // Only an unbroken gaze drives it out.
            if (_watchedSince < 0) { _watchedSince = now; return; }
            // Example: if it is watched from t=10, the gaze must last until t=17 before it leaves,
            // and it then rests twelve seconds. Any unwatched tick resets the timer below.
            if (now - _watchedSince < GiveUp) return;
            Drop(); Roam(_child, false, true);
            _ready = now + 12; _watchedSince = -1;
            return;
        }
        _watchedSince = -1;

        // The target is re-scored every three seconds, or at once when Valid rejects it.
        if (now >= _nextPick || !Valid(_loot)) { _nextPick = now + 3; Pick(); }
        if (_loot == null)
        {
            if (now >= _nextRoam) { _nextRoam = now + 10; Roam(_child, false, false); }
            return;
        }

        var pos = _loot.rb.worldCenterOfMass;
        var toLoot = pos - transform.position; toLoot.y = 0;
        // Reach is measured on the horizontal plane only, with a separate 2-unit height limit so
        // loot on a floor above or below is not taken.
        if (toLoot.magnitude <= StealReach
            && Mathf.Abs(pos.y - transform.position.y) < 2f)
        {
            Steal(now); return;
        }

        // The mark is broadcast once per target, the first time it comes within 9 units; Drop and
        // Steal reset the flag.
        if (!_marked && toLoot.magnitude <= MarkRange)
        { _marked = true; Broadcast(MarkEvent, new[] { pos }, new[] { RailgunPhysics.Id(_loot) }); }
        if (now < _nextStep) return;
        _nextStep = now + StepEvery;
        // Beyond 16 units it jumps straight to an unseen path point near the loot; otherwise it
        // takes one 2.4-unit step along the navmesh path. Points[1] carries the facing direction.
        // Ids[1] set to 1, which only marked near steps send, makes OnEvent play the giggle.
        if (toLoot.magnitude > FarApproach && HiddenSpotNear(pos, out var spot))
        { Broadcast(StepEvent, new[] { spot, pos - spot }, new[] { 1, 0 }); return; }
        if (NextStep(pos, out var step))
            Broadcast(StepEvent, new[] { step, pos - step }, new[] { 0, _marked ? 1 : 0 });
    }

    bool Watched() => WatchedFrom(Body);

    bool WatchedFrom(Vector3 point)
    {
        foreach (var player in World.Players)
        {
            if (!DeathlightRoute.Living(player)) continue;
            var vision = player.PlayerVisionTarget?.VisionTransform;
            // Without a vision transform, the chest position and body facing are used as the eye.
            var eye = vision != null ? vision.position : World.Chest(player);
            var forward = vision != null ? vision.forward : player.transform.forward;
            var toBody = point - eye;
            var dist = toBody.magnitude;
            // Players further than 24 units away, or so close that the direction is undefined, are
            // ignored.
            if (dist > WatchRange || dist < 0.05f) continue;

            // Up close a body always registers somewhere in the cone.
            if (dist > StealReach && Vector3.Dot(forward, toBody / dist) < WatchCone) continue;
            // The first player who passes the range, cone and line test makes the whole check
            // true.
            if (StatuesMotion.Clear(eye, point, Root))
                return true;
        }
        return false;
    }

    static bool Valid(PhysGrabObject obj)
        => obj != null && obj.isActiveAndEnabled && !obj.dead && obj.rb != null && !obj.rb.isKinematic;

    void Pick()
    {
        // Preferring the loot it already has keeps the steal deterministic about which item goes,
        // and stops it switching between two near-equal ones every few seconds.
        PhysGrabObject best = null;
        var bestScore = float.NegativeInfinity;
        var current = float.NegativeInfinity;
        var spawn = SemiFunc.LevelPointsGetInStartRoom();

        foreach (var valuable in UnityEngine.Object.FindObjectsByType<ValuableObject>(
            FindObjectsSortMode.None))
        {
            if (valuable == null || valuable.GetComponent<EnemyValuable>() != null) continue;
            if (!valuable.TryGetComponent<PhysGrabObject>(out var obj) || !Valid(obj)) continue;
            var pos = obj.rb.worldCenterOfMass;
            var dist = Vector3.Distance(pos, transform.position);
            if (dist > LootRange) continue;

            var inSpawn = false;
            // Anything within 8 units (squared distance 64) of a start-room level point is left
            // alone.
            foreach (var point in spawn)
                if (point != null && (point.transform.position - pos).sqrMagnitude < 64f)
                { inSpawn = true; break; }
            if (inSpawn) continue;

            var value = StatuesMotion.Price(obj);
            if (value <= 0) continue;
            var inCart = RailgunPhysics.Impact(obj)?.inCart == true;
            // Example: a 2000 valuable 10 units away scores 2000 − 400 = 1600; in a cart it scores
            // 2800 − 400 = 2400.
            var score = value * (inCart ? 1.4f : 1f) - dist * 40f;
            if (obj == _loot) current = score;
            if (score > bestScore) { bestScore = score; best = obj; }
        }

        // The current target is kept unless the best rival beats 1.5 times its score plus 200.
        // With the current target at 1000, a rival needs at least 1700.
        if (Valid(_loot) && current > float.NegativeInfinity
            && bestScore < current * 1.5f + 200f)
            return;

        // Switching targets goes through Drop, so any mark on the old one is cleared for everyone.
        if (best != _loot) Drop();
        _loot = best;
    }

    // A valuable sits a little off the navmesh, and a point it is not on is not a path end.
    bool Nav(Vector3 point, float radius, out Vector3 nav)
    {
        nav = default;
        var filter = _filter;
        // If the current agent type finds nothing within the radius, the other registered agent
        // types are tried in order. The first that works replaces _filter for all later queries.
        if (NavMesh.SamplePosition(point, out var hit, radius, filter)) { nav = hit.position; return true; }

        for (var index = 0; index < NavMesh.GetSettingsCount(); index++)
        {
            filter.agentTypeID = NavMesh.GetSettingsByIndex(index).agentTypeID;
            if (filter.agentTypeID == _filter.agentTypeID) continue;
            if (!NavMesh.SamplePosition(point, out hit, radius, filter)) continue;
            _filter = filter;
            nav = hit.position;
            return true;
        }
        return false;
    }

    bool NextStep(Vector3 loot, out Vector3 step)
    {
        step = default;
        if (!Nav(transform.position, 2.2f, out var from)
            || !Nav(loot, 2.5f, out var to)
            || !NavMesh.CalculatePath(from, to, _filter, _path) || _path.status != NavMeshPathStatus.PathComplete)
            return false;

        var corners = _path.corners;
        var left = StepLength;
        // The path is walked from its first corner, spending the 2.4-unit budget segment by
        // segment. Example: corners 1.5 and 3 units apart leave 0.9 after the first segment, so
        // the step lands 0.3 of the way along the second.
        var at = corners[0];
        for (var i = 1; i < corners.Length && left > 0; i++)
        {
            var seg = Vector3.Distance(at, corners[i]);
            if (seg <= left) { left -= seg; at = corners[i]; }
            else { at = Vector3.Lerp(at, corners[i], left / seg); left = 0; }
        }

        // Never on top of the valuable.
        var toLoot = loot - at; toLoot.y = 0;
        // Pulled back to 1.1 units horizontally from the loot along the approach; a point within
        // 0.1 units horizontally keeps its place.
        if (toLoot.magnitude < 1.1f && toLoot.sqrMagnitude > 0.01f) at = loot - toLoot.normalized * 1.1f;
        if (!Nav(at, 1f, out at)) return false;

        // Stand on the ground at that spot, not at nav-mesh height.
        step = FaultlinePaths.Floor(at, Root, out var hit, 1.1f, 3f) ? hit.point : at;
        // Steps shorter than 0.2 units count as no step, so nothing is broadcast.
        return (step - transform.position).sqrMagnitude > 0.04f;
    }

    /// <summary>A close-up navmesh spot that is outside every living player's cone.</summary>
    bool HiddenSpotNear(Vector3 loot, out Vector3 spot)
    {
        spot = default;
        var generator = LevelGenerator.Instance;
        if (generator == null) return false;
        var best = float.MaxValue;
        foreach (var point in generator.LevelPathPoints)
        {
            if (point == null) continue;
            var pos = point.transform.position;
            var dist = Vector3.Distance(pos, loot);
            // Only path points 4 to 11 units from the loot, within 2.5 units of its height and
            // nearer than the best so far are considered.
            if (dist < 4f || dist > 11f || Mathf.Abs(pos.y - loot.y) > 2.5f || dist >= best)
                continue;
            if (!Nav(pos, 1.5f, out var nav)
                || WatchedFrom(nav + Vector3.up * 1.35f))
                continue;

            // A living player within 5 units of the spot (squared distance under 25) rules it out.
            var claimed = false;
            foreach (var player in World.Players)
                if (DeathlightRoute.Living(player)
                    && (player.transform.position - nav).sqrMagnitude < MarkSeconds)
                { claimed = true; break; }
            if (claimed) continue;
            best = dist; spot = nav;
        }
        return best < float.MaxValue;
    }

    void Steal(double now)
    {
        var loot = _loot;
        var at = loot.rb.worldCenterOfMass;
        RailgunPhysics.ReleasePlayers(loot);
        // The thief teleports first, and the valuable follows to the chosen spot 0.55 units up
        // with its velocities zeroed. A failed teleport or a non-finite destination retries after
        // two seconds and keeps the target.
        if (!Roam(_child, false, true)) { _ready = now + 2; return; }
        var dest = Destination(_child) + Vector3.up * 0.55f;
        if (!World.Finite(dest)) { _ready = now + 2; return; }

        loot.Teleport(dest, loot.rb.rotation);
        loot.rb.linearVelocity = loot.rb.angularVelocity = Vector3.zero;
        TakeCut(loot);
        Broadcast(StolenEvent, new[] { at, dest }, new[] { RailgunPhysics.Id(loot) });
        _loot = null; _marked = false;
        _ready = now + StealCooldown;
    }

    /// <summary>Tips the stolen valuable's face value to the escaped thief.</summary>
    void TakeCut(PhysGrabObject loot)
    {
        var valuable = loot.GetComponentInParent<ValuableObject>();
        if (valuable == null || Native.ValuableCurrentPrice == null || OriginalPrice == null) return;
        var price = (float)Native.ValuableCurrentPrice.GetValue(valuable);
        // The price drops to three quarters, and never below 1: 1000 becomes 750. When rounding
        // leaves the price unchanged, as with a price of 1, nothing is recorded or sent.
        var cut = Mathf.Max(1, Mathf.Round(price * 0.75f));
        if (!World.Finite(new Vector3(price, cut, 0)) || cut >= price) return;
        LastStolenFrom = price; LastStolenTo = cut;

        // Both values, so the tag updates too.
        var view = valuable.GetComponent<PhotonView>();
        // In multiplayer the change goes out as an RPC to all clients; otherwise both fields are
        // written directly.
        if (SemiFunc.IsMultiplayer() && view != null)
        { view.RPC("DollarValueSetRPC", RpcTarget.All, cut); return; }
        OriginalPrice.SetValue(valuable, cut);
        Native.ValuableCurrentPrice.SetValue(valuable, cut);
    }

    void Drop()
    {
        // A ClearEvent is only needed when a mark went out for this loot.
        if (_loot != null && _marked)
            Broadcast(ClearEvent, null, new[] { RailgunPhysics.Id(_loot) });
        _loot = null; _marked = false;
    }

    protected override void OnEvent(in MutationEvent e)
    {
        switch (e.Kind)
        {
            // Each case checks its expected Ids and Points counts and its age, so malformed or
            // stale events fall through without effect.
            case StolenEvent when e.Ids.Length == 1 && e.Points.Length == 2 && e.Age < BeaconSeconds:
                var stolen = RailgunPhysics.Find(e.Ids[0]);
                if (stolen != null) StatuesBeacon.Mark(stolen, e.Time + BeaconSeconds);
                // The beacon lasts until 12 seconds after the event time, but smoke and sound play
                // only within the event's first second.
                if (e.Age < 1f)
                {
                    _child.SmokeEffect(e.Points[0]);
                    NativeSounds.Play(NativeSounds.Variant("statues.steal",
                        () => _child.anim.zoom, 1.25f, .6f), e.Points[0]);
                }
                return;
            case MarkEvent when e.Ids.Length == 1 && e.Age < MarkSeconds:
                var target = RailgunPhysics.Find(e.Ids[0]);
                if (target != null) StatuesBeacon.Target(target, e.Time + MarkSeconds);
                return;
            case ClearEvent when e.Ids.Length == 1:
                var clear = RailgunPhysics.Find(e.Ids[0]);
                if (clear != null) StatuesBeacon.Unmark(clear);
                return;
            case StepEvent when e.Ids.Length == 2 && e.Points.Length == 2 && e.Age < 1.5f:
                if (!isActiveAndEnabled || Dead
                    || Phase == Phase.Stunned || Phase == Phase.Gone) return;
                var dest = e.Points[0];
                // Snap, never interpolate.
                if ((dest - transform.position).sqrMagnitude > 60 * 60) return;
                // Clearing teleporting and setting teleportPosition keeps the native thin-man
                // fields in line with the new position.
                Teleporting(_child) = false;
                Destination(_child) = dest;
                transform.position = dest;
                var face = e.Points[1]; face.y = 0;
                if (face.sqrMagnitude > .01f) transform.rotation = Quaternion.LookRotation(face.normalized, Vector3.up);
                if (Host) Enemy.EnemyTeleported(dest);
                if (e.Ids[1] == 1 && e.Age < .5f)
                    NativeSounds.Play(NativeSounds.Variant("statues.giggle",
                        () => _child.anim.notice, 1.45f, .38f), dest + Vector3.up);
                return;
        }
    }

    protected override void Interrupted()
    {
        // On interruption the host drops its target and waits eight seconds, and every machine
        // forgets any gaze in progress.
        if (Host) { Drop(); _ready = World.Now + 8; }
        _watchedSince = -1;
    }
}
