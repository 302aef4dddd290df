/*
 * Finds what lies along a line, pulls bodies toward points, and runs a networked floor trap. Trace
 * sphere-casts between two points and keeps the nearest wall, player or pullable object, then
 * tests players again as spheres around PlayerPoint. BeamTargets reports every unblocked player
 * and pullable object along a segment, ZipPoint picks a walkable landing beside a wall, and
 * ReelPlayer, ReelObject and the trap's FixedUpdate all steer rigidbodies through Drive.
 * ClownSnare is spawned by the host, arms after a delay, scans for a player every 0.05 s and
 * broadcasts its closing to every client. The static buffers and the Objects set are shared by all
 * callers, so a second query overwrites the first one's results.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Lorrato.MutantEnemies.Mutations;
using UnityEngine;
using UnityEngine.AI;

namespace Lorrato.MutantEnemies.Core;

internal static class ClownPhysics
{
    /// <summary>
    /// A cast that touches more colliders than this reports only 48 of them, so more distant hits
    /// can be dropped.
    /// </summary>
    private static readonly RaycastHit[] Hits = new RaycastHit[48];
    private static readonly Collider[] Overlaps = new Collider[96];
    /// <summary>
    /// BeamTargets clears and refills this set to report each object once; Prune drops entries
    /// whose objects Unity has destroyed.
    /// </summary>
    private static readonly HashSet<PhysGrabObject> Objects = new();
    /// <summary>
    /// Private cart and controller fields are bound by name once, when the class is first used.
    /// </summary>
    private static readonly AccessTools.FieldRef<PhysGrabCart, List<PhysGrabObject>> Cargo = AccessTools.FieldRefAccess<PhysGrabCart, List<PhysGrabObject>>("itemsInCart");
    private static readonly AccessTools.FieldRef<PlayerController, float> InputTimer = AccessTools.FieldRefAccess<PlayerController, float>("InputDisableTimer");

    internal static void Prune() => Objects.RemoveWhere(o => !o);
    private static int _mask = -1;
    /// <summary>
    /// -1 marks the mask as not yet computed, so the layer lookup runs only on first use.
    /// </summary>
    internal static int Mask => _mask == -1 ? _mask = Layers.Grab | Layers.ClownTrace : _mask;

    /// <summary>
    /// A tumbling player is aimed at the tumble body's centre of mass. Otherwise the point is 65%
    /// of the way from 0.32 m above the feet to the vision transform; with feet at y 0 and vision
    /// at y 1.6 that gives y 1.152. World.Chest is used when there is no vision transform or it
    /// lies over 2.25 m (5.0625 squared) from the feet.
    /// </summary>
    internal static Vector3 PlayerPoint(PlayerAvatar player)
    {
        if (Native.Get(Native.PlayerTumbling, player))
        {
            var body = Native.Read<Rigidbody>(Native.TumbleBody, Native.Read<PlayerTumble>(Native.AvatarTumble, player));
            if (body is not null) return body.worldCenterOfMass;
        }
        var feet = player.transform.position;
        var visual = player.PlayerVisionTarget?.VisionTransform;
        return !visual || (visual.position - feet).sqrMagnitude > 5.0625f ? World.Chest(player)
            : Vector3.Lerp(feet + Vector3.up * 0.32f, visual.position, 0.65f);
    }

    /// <summary>
    /// An object can be pulled only if it is live and enabled, has a non-kinematic rigidbody, and
    /// is not a hinge, a tumble body, part of a player or a RobeDoll.
    /// </summary>
    internal static bool Pullable(PhysGrabObject obj) => obj && obj.isActiveAndEnabled && !obj.dead && obj.rb && !obj.rb.isKinematic
        && !obj.GetComponent<PhysGrabHinge>() && !obj.GetComponent<PlayerTumble>() && !obj.GetComponentInParent<PlayerAvatar>() && !obj.GetComponent<RobeDoll>();

    /// <summary>
    /// Hits from the cast are not taken in order, so each accepted hit shrinks range and only
    /// nearer hits can replace the contact. With wallsOnly set, players and pullable objects are
    /// passed through, and only other geometry can stop the line.
    /// </summary>
    internal static bool Trace(Vector3 from, Vector3 to, float radius, Transform owner, bool wallsOnly, out ClownContact contact)
    {
        contact = default;
        var delta = to - from;
        var length = delta.magnitude;
        // Segments shorter than 1.5 cm report no hit, which avoids dividing by a near-zero length.
        if (length < 0.015f) return false;
        var direction = delta / length;
        var count = Physics.SphereCastNonAlloc(from, radius, direction, Hits, length, Mask, QueryTriggerInteraction.Ignore);
        // Range starts just past the length so a hit at the very end still counts; the final range
        // check tells whether anything was kept.
        var range = length + 0.001f;
        for (var index = 0; index < count; index++)
        {
            var hit = Hits[index];
            var collider = hit.collider;
            // A distance of zero is what Unity reports for colliders already overlapping the
            // sphere at the start, so those are skipped along with the owner's own colliders.
            if (!collider || collider.transform.IsChildOf(owner) || hit.distance <= 0.001f || hit.distance >= range) continue;
            var player = DeadeyePhysics.Player(collider);
            if (player && (wallsOnly || !World.Alive(player))) continue;
            var obj = player ? null : collider.GetComponentInParent<PhysGrabObject>();
            if (obj && obj.GetComponent<PlayerTumble>()) continue;
            var pullable = Pullable(obj);
            if (pullable && wallsOnly) continue;
            range = hit.distance;
            contact = new ClownContact(hit.point, hit.normal, player, pullable ? obj : null);
        }
        // Players are tested again as spheres of radius plus 0.34 m around PlayerPoint, which
        // catches players whose colliders the cast missed.
        if (!wallsOnly)
            foreach (var player in World.Players)
            {
                if (!World.Alive(player)) continue;
                var point = PlayerPoint(player);
                // This is ray-sphere entry. With radius 0.1 (size 0.44) and a player 5 m ahead and
                // 0.2 m off the line, separation is 0.04 and entry is 5 minus √0.1536, about 4.61
                // m. A centre up to 0.35 m beyond range is still tested because the sphere's
                // surface can lie inside range.
                var along = Vector3.Dot(point - from, direction);
                if (along <= 0f || along > range + 0.35f) continue;
                var size = radius + 0.34f;
                var separation = (point - (from + direction * along)).sqrMagnitude;
                var distance = along - Mathf.Sqrt(Mathf.Max(0f, size * size - separation));
                if (separation > size * size || distance >= range || World.Blocked(from, point, owner)) continue;
                range = distance;
                contact = new ClownContact(point, Vector3.zero, player, null);
            }
        // This is true only when some contact pulled range down to the segment length or less.
        return range <= length;
    }

    /// <summary>
    /// Players count when PlayerPoint is within 0.5 m of the segment and unobstructed; playerHit is
    /// always invoked, so it must not be null. Objects are found with a 0.23 m capsule only when
    /// objectHit is given.
    /// </summary>
    internal static void BeamTargets(Vector3 from, Vector3 to, Transform owner, Action<PlayerAvatar> playerHit, Action<PhysGrabObject> objectHit)
    {
        foreach (var player in World.Players)
        {
            if (!World.Alive(player)) continue;
            var point = PlayerPoint(player);
            if (World.DistanceToSegment(point, from, to) <= 0.5f && !World.Blocked(from, point, owner)) playerHit(player);
        }
        if (objectHit == null) return;
        var count = Physics.OverlapCapsuleNonAlloc(from, to, 0.23f, Overlaps, Mask, QueryTriggerInteraction.Ignore);
        Objects.Clear();
        for (var index = 0; index < count; index++)
        {
            var collider = Overlaps[index];
            if (!collider || collider.transform.IsChildOf(owner)) continue;
            var obj = collider.GetComponentInParent<PhysGrabObject>();
            // The object is added to the set before the line-of-sight check, so if its first
            // collider is blocked, its other colliders are not tried.
            if (!Pullable(obj) || !Objects.Add(obj) || World.Blocked(from, collider.bounds.center, owner)) continue;
            objectHit(obj);
        }
    }

    /// <summary>
    /// Returns the rigidbody position lowered by the foot offset, or the fallback transform's
    /// position when either value cannot be read.
    /// </summary>
    internal static Vector3 Foot(EnemyRigidbody body, Transform fallback)
    {
        var rb = Native.Read<Rigidbody>(Native.RigBody, body);
        return rb is not null && Native.RigFootOffset?.GetValue(body) is float offset ? rb.position - Vector3.up * offset : fallback.position;
    }

    /// <summary>
    /// Only near-vertical walls (|normal.y| at most 0.7) qualify. The candidate lies 0.97 m out
    /// from the wall at the caller's height. It must sit on the navmesh, be at least 2.2 m away,
    /// lie within 1.25 m in height, and be reachable by an unbroken navmesh ray and a physics line
    /// at 0.7 m.
    /// </summary>
    internal static bool ZipPoint(NavMeshAgent agent, Vector3 from, ClownContact wall, Transform owner, out Vector3 floor)
    {
        floor = default;
        if (!wall.Wall || Mathf.Abs(wall.Normal.y) > 0.7f) return false;
        var filter = new NavMeshQueryFilter { agentTypeID = agent.agentTypeID, areaMask = agent.areaMask };
        var edge = wall.Point + wall.Normal * 0.97f;
        edge.y = from.y;
        if (!NavMesh.SamplePosition(edge, out var landing, 1.35f, filter)
            || !NavMesh.SamplePosition(from, out var self, 1.65f, filter)
            || Vector3.Distance(from, landing.position) < 2.2f
            || Mathf.Abs(landing.position.y - from.y) > 1.25f
            || NavMesh.Raycast(self.position, landing.position, out _, filter)
            || World.Blocked(from + Vector3.up * 0.7f, landing.position + Vector3.up * 0.7f, owner))
            return false;
        floor = landing.position;
        return true;
    }

    /// <summary>
    /// The host drives a tumbling player's tumble body, and the local client drives its own
    /// controller body; any other case returns false without moving anything.
    /// </summary>
    internal static bool ReelPlayer(PlayerAvatar player, Vector3 toward, Transform owner, bool immobilize)
    {
        if (!World.Alive(player) || World.Blocked(toward, PlayerPoint(player), owner)) return false;
        var tumbling = Native.Get(Native.PlayerTumbling, player);
        var body = tumbling && World.Host ? Native.Read<Rigidbody>(Native.TumbleBody, Native.Read<PlayerTumble>(Native.AvatarTumble, player))
            : !tumbling && World.IsLocal(player) ? PlayerController.instance?.rb : null;
        if (!body || body.isKinematic) return false;
        if (immobilize && World.IsLocal(player)) LockInput(player, .12f);
        Drive(body, toward, 15f, 76f, 0.94f);
        return true;
    }

    /// <summary>
    /// The timer is only ever raised to at least the given seconds, never shortened, and players
    /// who are not local are ignored.
    /// </summary>
    internal static void LockInput(PlayerAvatar player, float seconds)
    {
        if (!World.IsLocal(player)) return;
        var controller = PlayerController.instance;
        if (controller is not null) InputTimer(controller) = Mathf.Max(InputTimer(controller), seconds);
    }

    /// <summary>
    /// Runs only on the host. Enemies take 28 damage along the source-to-centre direction and a
    /// 0.65 s stun. Valuable and non-valuable items break at medium strength, and other objects
    /// take a medium impact of 75. A cart also lightly breaks each live valuable it carries.
    /// </summary>
    internal static void HitObject(PhysGrabObject obj, Vector3 source, Vector3 point)
    {
        if (!World.Host) return;
        var enemy = obj.GetComponent<EnemyRigidbody>();
        if (enemy)
        {
            enemy.enemy.GetComponent<EnemyHealth>()?.Hurt(28, (obj.centerPoint - source).normalized);
            enemy.enemy.GetComponent<EnemyStateStunned>()?.Set(0.65f);
            return;
        }
        var impact = RailgunPhysics.Impact(obj);
        if (!impact) return;
        if (obj.GetComponent<ValuableObject>() || obj.GetComponent<NotValuableObject>()) impact.BreakMedium(point, false);
        else impact.ImpactMedium(75f, point);
        var cart = obj.GetComponent<PhysGrabCart>();
        if (!cart) return;
        // The loop runs over a copy, so the cart's list can change during the loop without
        // breaking enumeration.
        foreach (var item in Cargo(cart).ToArray())
            if (item && !item.dead && item.GetComponent<ValuableObject>())
                RailgunPhysics.Impact(item)?.BreakLight(item.centerPoint, false);
    }

    /// <summary>
    /// The grab, gravity and follow overrides last about 0.14 to 0.15 s, so the pull holds only
    /// while this keeps being called.
    /// </summary>
    internal static void ReelObject(PhysGrabObject obj, Vector3 toward, Transform owner)
    {
        if (!World.Host || !Pullable(obj) || !RailgunPhysics.Clear(toward, obj.centerPoint, owner, obj)) return;
        obj.GetComponent<EnemyRigidbody>()?.DeactivateFollowTargetPhysics(.14f);
        obj.OverrideGrabDisable(.15f);
        obj.OverrideZeroGravity(.14f);
        Drive(obj.rb, toward, 13f, 72f, 1.12f);
    }

    /// <summary>
    /// Vertical offset is clamped to ±0.65 and scaled by 0.45, and vertical velocity is weighted at
    /// 10%, so pulls are mostly horizontal. For delta (3, 2, 0), y becomes 0.2925, the magnitude is
    /// about 3.01, and delta×8 is capped at speed. The correction is multiplied by 11, capped at
    /// acceleration, and applied as mass-independent acceleration.
    /// </summary>
    internal static void Drive(Rigidbody body, Vector3 toward, float speed, float acceleration, float stoppingDistance)
    {
        var delta = toward - body.position;
        delta.y = Mathf.Clamp(delta.y, -0.65f, 0.65f) * 0.45f;
        var desired = delta.magnitude > stoppingDistance ? Vector3.ClampMagnitude(delta * 8f, speed) : Vector3.zero;
        var current = body.linearVelocity;
        current.y *= .1f;
        body.AddForce(Vector3.ClampMagnitude((desired - current) * 11f, acceleration), ForceMode.Acceleration);
    }
}

public sealed class ClownSnare : MonoBehaviour, Photon.Pun.IPunInstantiateMagicCallback
{
    /// <summary>
    /// This id is the network prefab key and must also be the first instantiation value, or the
    /// snare never binds.
    /// </summary>
    internal const string PrefabId = "lorrato.kaleidoscope.trap.v2";
    internal const float LockSeconds = 2.6f;
    internal const int Damage = 18;
    /// <summary>
    /// This is the most unspent snares a single owner may have at once.
    /// </summary>
    internal const int Limit = 3;
    private static readonly List<ClownSnare> Live = new();
    private static PrefabRef _prefab;
    private Photon.Pun.PhotonView _view;
    private Ringmaster _owner;
    private int _ownerId;
    private int _victimId;
    private Transform _left, _right, _indicator;
    private LineRenderer _signal;
    private double _armedAt, _scanAt;
    /// <summary>
    /// A negative time means the snare has not closed; Spent is derived from this field.
    /// </summary>
    private double _caughtAt = -1d;
    private Vector3 _caughtPoint;
    private bool _bound;
    internal bool Spent => _caughtAt >= 0d;

    /// <summary>
    /// The template sits under an inactive holder, so its components do not wake up, and it
    /// survives scene loads. It is registered only once.
    /// </summary>
    internal static void Install()
    {
        if (_prefab != null) return;
        var holder = new GameObject("Kaleidoscope trap template holder");
        holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(holder);
        var template = new GameObject(PrefabId);
        template.transform.SetParent(holder.transform, false);
        template.AddComponent<Photon.Pun.PhotonView>();
        template.AddComponent<ClownSnare>();
        _prefab = REPOLib.Modules.NetworkPrefabs.RegisterNetworkPrefab(PrefabId, template);
    }

    /// <summary>
    /// Refuses when any unspent snare lies within 4.4 m, or when the source already owns Limit
    /// unspent ones. With two existing, the count reaches 2 and planting is allowed; with three, it
    /// reaches 3 and planting is refused.
    /// </summary>
    internal static bool CanPlant(Ringmaster source, Vector3 floor)
    {
        var count = 0;
        foreach (var snare in Live)
        {
            if (!snare || snare.Spent) continue;
            if ((snare.transform.position - floor).sqrMagnitude < 4.4f * 4.4f) return false;
            if (snare.Owner == source && ++count >= Limit) return false;
        }
        return true;
    }

    /// <summary>
    /// Only the host plants. The snare arms 0.85 s after planting, and the owner's view id and arm
    /// time travel as instantiation data. Outside multiplayer, the owner and binding are set here
    /// directly.
    /// </summary>
    internal static ClownSnare Plant(Ringmaster source, Vector3 floor, Quaternion rotation)
    {
        if (!World.Host || !CanPlant(source, floor)) return null;
        Install();
        if (_prefab == null) return null;
        var owner = source.GetComponent<Photon.Pun.PhotonView>().ViewID;
        var ready = World.Now + 0.85d;
        var spawned = REPOLib.Modules.NetworkPrefabs.SpawnNetworkPrefab(_prefab, floor, rotation, 0, new object[] { PrefabId, owner, ready });
        if (!spawned) return null;
        var snare = spawned.GetComponent<ClownSnare>();
        if (!SemiFunc.IsMultiplayer()) { snare._owner = source; snare.Bind(owner, ready); }
        return snare;
    }

    /// <summary>
    /// The Ringmaster is looked up from its view id the first time it is needed and then cached.
    /// </summary>
    private Ringmaster Owner
    {
        get
        {
            if (!_owner && _ownerId != 0) _owner = Photon.Pun.PhotonView.Find(_ownerId)?.GetComponent<Ringmaster>();
            return _owner;
        }
    }

    private void Awake()
    {
        _view = GetComponent<Photon.Pun.PhotonView>();
        (_left, _right, _indicator) = ClownArt.Trap(transform);
        Live.Add(this);
    }

    /// <summary>
    /// Only room views sent by the master with a well-formed [id, owner, time] payload bind;
    /// anything else leaves the snare inert.
    /// </summary>
    public void OnPhotonInstantiate(Photon.Pun.PhotonMessageInfo info)
    {
        if (!_view.IsRoomView || !SemiFunc.MasterOnlyRPC(info)) return;
        var data = _view.InstantiationData;
        if (data is not { Length: 3 } || data[0] as string != PrefabId || data[1] is not int id || id <= 0
            || data[2] is not double time || !RobeActors.ValidTime(time, World.Now + 2d)) return;
        Bind(id, time);
    }

    private void Bind(int id, double ready) { _ownerId = id; _armedAt = ready; _bound = true; }

    /// <summary>
    /// Once closed, the jaws swing to ±77° over 0.13 s and the flare pulses until the lock ends.
    /// The host then removes the snare 1.2 s later. Before that, the indicator blinks for 0.25 s in
    /// every 1.9 s once armed.
    /// </summary>
    private void Update()
    {
        if (!_bound) return;
        var now = World.Now;
        if (Spent)
        {
            var fired = UnityEngine.Mathf.Clamp01((float)(now - _caughtAt) / .13f);
            _left.localRotation = UnityEngine.Quaternion.Euler(0f, 0f, -77f * fired);
            _right.localRotation = UnityEngine.Quaternion.Euler(0f, 0f, 77f * fired);
            if (_signal) _signal.widthMultiplier = now < _caughtAt + LockSeconds
                ? .04f + .045f * UnityEngine.Mathf.Sin(fired * 3f + UnityEngine.Time.time * 13f)
                : 0f;
            if (World.Host && now >= _caughtAt + LockSeconds + 1.2d) RobeActors.Remove(gameObject);
            return;
        }
        var armed = now >= _armedAt && UnityEngine.Mathf.Repeat(UnityEngine.Time.time, 1.9f) < .25f;
        if (_indicator.gameObject.activeSelf != armed) _indicator.gameObject.SetActive(armed);
        // Only the host scans for players, after arming, in a level, and at most every 0.05 s.
        if (!World.Host || now < _armedAt || now < _scanAt || !RobeHaunt.InLevel) return;
        _scanAt = now + .05d;
        var point = transform.position;
        foreach (var player in World.Players)
        {
            if (!World.Alive(player)) continue;
            var target = Native.Get(Native.PlayerTumbling, player)
                ? ClownPhysics.PlayerPoint(player) - UnityEngine.Vector3.up * .24f : player.transform.position;
            var delta = target - point; var height = delta.y; delta.y = 0f;
            // A player is caught within 0.57 m horizontally and between 0.28 m below and 0.61 m
            // above the snare, with a clear line at 0.18 m height. The first match ends the scan.
            if (delta.sqrMagnitude > .57f * .57f || height < -.28f || height > .61f || World.Blocked(point + UnityEngine.Vector3.up * .18f, target + UnityEngine.Vector3.up * .18f)) continue;
            Catch(player); return;
        }
    }

    private void Catch(PlayerAvatar player)
    {
        var at = player.transform.position;
        Owner?.TrapAlert(player, at);
        if (EnemyDirector.instance != null) EnemyDirector.instance.SetInvestigate(at, 13f, true);
        // The RPC is buffered for everyone, so players who join later also receive the closed
        // state.
        if (SemiFunc.IsMultiplayer()) _view.RPC(nameof(TrapCloseRPC), Photon.Pun.RpcTarget.AllBuffered, World.Id(player), at, World.Now);
        else TrapCloseRPC(World.Id(player), at, World.Now);
    }

    [Photon.Pun.PunRPC]
    public void TrapCloseRPC(int id, UnityEngine.Vector3 point, double time, Photon.Pun.PhotonMessageInfo info = default)
    {
        // Rejects a second close, messages from anyone but the master, and points that are not
        // finite or lie more than 3.5 m from the snare.
        if (!_bound || Spent || SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)
            || !World.Finite(point) || (point - transform.position).sqrMagnitude > 3.5f * 3.5f
            || !RobeActors.ValidTime(time, World.Now + .7d)) return;
        _caughtAt = time; _victimId = id; _caughtPoint = point;
        // Damage, input lock and sound apply only within 0.9 s of the catch, so a late buffered
        // replay only shows the closed trap.
        if (World.Now - time < .9d)
        {
            var player = World.Player(id);
            if (player)
            {
                World.Hurt(player, Damage, Owner?.NativeEnemy);
                ClownPhysics.LockInput(player, LockSeconds);
            }
            NativeSounds.Play(NativeSounds.Variant("kaleidoscope.trap-snap", () => NativeSounds.ItemPart<ItemMine>()?.soundTriggereringBeep, .74f, 1f), transform.position);
        }
        _signal = ClownArt.Line(transform, "Trap position flare", .085f, ClownArt.Copper);
        _signal.SetPosition(0, transform.position + UnityEngine.Vector3.up * .19f);
        _signal.SetPosition(1, transform.position + UnityEngine.Vector3.up * 2.7f);
    }

    /// <summary>
    /// For LockSeconds after the catch, each physics step refreshes a short input lock and slowly
    /// drags the victim's body back to the catch point. The body is chosen by the same host/local
    /// rule as ReelPlayer.
    /// </summary>
    private void FixedUpdate()
    {
        if (!Spent || World.Now >= _caughtAt + LockSeconds) return;
        var player = World.Player(_victimId);
        if (!World.Alive(player)) return;
        ClownPhysics.LockInput(player, .12f);
        var tumbling = Native.Get(Native.PlayerTumbling, player);
        var body = tumbling && World.Host ? Native.Read<UnityEngine.Rigidbody>(Native.TumbleBody, Native.Read<PlayerTumble>(Native.AvatarTumble, player))
            : !tumbling && World.IsLocal(player) ? PlayerController.instance?.rb : null;
        if (body && !body.isKinematic) ClownPhysics.Drive(body, _caughtPoint, 5f, 42f, .07f);
    }

    private void OnDestroy() => Live.Remove(this);
}
