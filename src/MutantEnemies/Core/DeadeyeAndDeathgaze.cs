/*
 * Deadeye anchors pin a raycast hit to a grabbable object by storing its id and the hit in the
 * object's local space, and re-resolve the world point on every read; volley, mark and mine
 * classes hold per-shot state that a DeadeyeField drives. Deathgaze spawns a networked duct-taped
 * grenade that explodes on its first collision after Start. Harmony patches attach the impact
 * behaviour on other clients from the spawn tag, block equipping it, and credit the child grenades
 * spawned during its explosion to the same blast. The blast counts as Settled only after the
 * parent is resolved, a 0.65 s damage window has passed and no tracked child is still live, and
 * ReleaseOrb waits for that on the host before running its callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using REPOLib.Modules;
using Color = UnityEngine.Color;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Lorrato.MutantEnemies.Core;

/// <summary>
/// Target 0 marks a fixed world point; any other value is an object id whose transform the point
/// follows.
/// </summary>
internal sealed class DeadeyeAnchor {
    internal readonly int Target;
    internal readonly Vector3 Local;
    internal readonly Vector3 LocalNormal;
    private Vector3 _point;
    private Vector3 _normal;
    private PhysGrabObject _object;

    internal DeadeyeAnchor(Vector3 point, Vector3 normal, int target, Vector3 local, Vector3 localNormal) {
        _point = point;
        _normal = normal;
        Target = target;
        Local = local;
        LocalNormal = localNormal;
    }

    /// <summary>
    /// The local point and normal are only stored when the collider sits under a PhysGrabObject
    /// that has a rigidbody; otherwise only world values are kept.
    /// </summary>
    internal static DeadeyeAnchor Hit(RaycastHit hit) {
        var grab = hit.collider.GetComponentInParent<PhysGrabObject>();
        return grab == null || grab.rb == null
            ? new DeadeyeAnchor(hit.point, hit.normal, 0, Vector3.zero, Vector3.zero)
            : new DeadeyeAnchor(hit.point, hit.normal, RailgunPhysics.Id(grab), grab.transform.InverseTransformPoint(hit.point),
                grab.transform.InverseTransformDirection(hit.normal));
    }

    /// <summary>
    /// The object is looked up once by id and cached; while it is missing or inactive, the last
    /// good world point and normal stay in place.
    /// </summary>
    internal void Refresh() {
        if (Target == 0) return;
        if (_object == null) _object = RailgunPhysics.Find(Target);
        if (_object == null || !_object.gameObject.activeInHierarchy) return;
        var point = _object.transform.TransformPoint(Local);
        // Non-finite results, or points more than 10,000 units from the origin (sqrMagnitude above
        // 1e8), are dropped and the previous values kept.
        if (!World.Finite(point) || point.sqrMagnitude > 100000000f) return;
        _point = point;
        _normal = _object.transform.TransformDirection(LocalNormal).normalized;
    }

    /// <summary>
    /// Point and Normal both refresh on every read, so each access reflects the object's current
    /// pose.
    /// </summary>
    internal Vector3 Point {
        get { Refresh(); return _point; }
    }

    internal Vector3 Normal {
        get { Refresh(); return _normal; }
    }

    /// <summary>
    /// Lifted 0.067 units off the surface along the normal: a floor hit at y = 2 with normal
    /// (0,1,0) gives y = 2.067.
    /// </summary>
    internal Vector3 FlightPoint {
        get { return Point + Normal * 0.067f; }
    }
}

internal static class DeadeyePhysics {
    internal const float Speed = 20f;
    internal const float Radius = 0.055f;
    internal const float FlightLife = 20f;
    internal const float ReplayWarning = 0.8f;
    internal const float EchoLife = 12f;
    internal const int Bounces = 10;
    internal static int Mask => Layers.Grab | Layers.DefaultPlayerEnemy;

    /// <summary>
    /// Tries a PlayerTumble parent first, then a PlayerAvatar parent, then a PlayerController's
    /// avatar, then a PlayerPhysPusher on the collider itself, and returns null when none matches.
    /// </summary>
    internal static PlayerAvatar Player(Collider c) {
        var tumble = c.GetComponentInParent<PlayerTumble>();
        return tumble != null
            ? tumble.playerAvatar
            : c.GetComponentInParent<PlayerAvatar>() ??
              c.GetComponentInParent<PlayerController>()?.playerAvatarScript ??
              c.GetComponent<PlayerPhysPusher>()?.Player;
    }

    /// <summary>
    /// Null colliders, triggers, anything under the owner transform and anything under a
    /// DeadeyeField are all skipped.
    /// </summary>
    internal static bool Ignore(Collider c, Transform owner) {
        return c == null || c.isTrigger || (owner != null && c.transform.IsChildOf(owner)) ||
               c.GetComponentInParent<DeadeyeField>() != null;
    }

    /// <summary>
    /// Keeps the nearest hit that is not under the owner and whose normal has y above 0.65; returns
    /// false with default outputs when no hit qualifies.
    /// </summary>
    internal static bool Ground(Vector3 body, Transform owner, out Vector3 point, out Vector3 normal) {
        point = normal = default;
        // The ray starts 0.15 above the body, so a surface the body rests on is still hit, and it
        // reaches 2.35 below the body.
        var count = Physics.RaycastNonAlloc(body + Vector3.up * 0.15f, Vector3.down, GroundHits, 2.5f, Layers.Default,
            QueryTriggerInteraction.Ignore);
        var distance = float.PositiveInfinity;
        for (var i = 0; i < count; i++) {
            var hit = GroundHits[i];
            if (hit.collider != null && !hit.transform.IsChildOf(owner) && hit.normal.y > 0.65f && hit.distance < distance) {
                distance = hit.distance; point = hit.point; normal = hit.normal;
            }
        }
        return !float.IsInfinity(distance);
    }

    /// <summary>
    /// This single buffer is shared by all calls; RaycastNonAlloc fills at most 16 slots and drops
    /// further hits.
    /// </summary>
    private static readonly RaycastHit[] GroundHits = new RaycastHit[16];
}

/// <summary>
/// Mutable state for one shot: its bullet and line objects, the marks it placed, id sets for hits
/// during flight and during replay, and its phase and timing values.
/// </summary>
internal sealed class DeadeyeVolley {
    internal readonly int Id;
    internal readonly GameObject Bullet;
    internal readonly LineRenderer Line;
    internal readonly List<DeadeyeMark> Marks = new();
    internal readonly HashSet<int> FlightHits = new(), ReplayHits = new();
    internal int PulseIndex = 1;
    internal Vector3 Position, Direction;
    internal double Born, PhaseAt, Expires, VisualAt, DrawAt;
    internal int Phase;
    internal float PulseDistance, VisualReplayDistance;
    internal DeadeyeVolley(int id, GameObject bullet, LineRenderer line, Vector3 position, Vector3 direction, double born) {
        Id = id; Bullet = bullet; Line = line; Position = position; Direction = direction; Born = born;
    }
    /// <summary>
    /// Each object is null-checked because a Unity object may already have been destroyed.
    /// </summary>
    internal void Dispose() {
        if (Bullet != null) Object.Destroy(Bullet);
        if (Line != null) Object.Destroy(Line.gameObject);
        foreach (var mark in Marks) if (mark.Model != null) Object.Destroy(mark.Model.gameObject);
    }
}

internal sealed class DeadeyeMark {
    internal readonly DeadeyeAnchor Anchor;
    internal readonly Transform Model;
    internal Vector3 Previous;
    /// <summary>
    /// Reading anchor.Point runs Refresh, so Previous starts at the anchor's current world
    /// position.
    /// </summary>
    internal DeadeyeMark(DeadeyeAnchor anchor, Transform model) { Anchor = anchor; Model = model; Previous = anchor.Point; }
}

internal sealed class DeadeyeMine {
    internal readonly int Id;
    internal readonly GameObject Root;
    internal readonly DeadeyeMineModel Model;
    internal readonly Vector3 Point, Normal;
    internal readonly double Born;
    internal double Expires;
    internal int Beep;
    /// <summary>
    /// Starts at -1 until a trigger time is written.
    /// </summary>
    internal double TriggeredAt = -1d;
    internal DeadeyeMine(int id, GameObject root, DeadeyeMineModel model, Vector3 point, Vector3 normal, double born, double expires) {
        Id = id; Root = root; Model = model; Point = point; Normal = normal; Born = born; Expires = expires;
    }
}

/// <summary>
/// Ties one dropped grenade to the child grenades its explosion spawns, so follow-up work can wait
/// until all of them are done.
/// </summary>
internal sealed class DeathgazeBlast {
    internal const string SpawnTag = "lorrato.deathgaze.grenade.v2";
    internal int ChildCount { get; private set; }
    private bool _parentResolved;
    private float _safeAt;
    private readonly List<ItemGrenade> _children = new();

    internal bool Settled {
        get {
            // A child that is destroyed, inactive or equipped does not block settling.
            if (!_parentResolved || Time.time < _safeAt) return false;
            return !_children.Any(child => child != null && child.gameObject.activeInHierarchy &&
                child.GetComponent<ItemEquippable>()?.IsEquipped() != true);
        }
    }

    /// <summary>
    /// Takes the first registered item whose prefab has ItemGrenadeDuctTaped; it logs once and
    /// returns null when none is found, and also returns null when the network spawn fails.
    /// </summary>
    internal static DeathgazeBlast Drop(Vector3 position, Transform source) {
        var item = REPOLib.Modules.Items.AllItems.FirstOrDefault(candidate => candidate?.prefab?.Prefab != null &&
            candidate.prefab.Prefab.GetComponent<ItemGrenadeDuctTaped>() != null);
        if (item == null) {
            Log.Once("deathgaze:grenade", "Deathgaze could not find the native Duct Taped Grenade.");
            return null;
        }
        var orb = REPOLib.Modules.NetworkPrefabs.SpawnNetworkPrefab(item.prefab, position, Quaternion.identity,
            0, new object[] { SpawnTag });
        if (orb == null) return null;
        var blast = new DeathgazeBlast();
        orb.AddComponent<DeathgazeImpactGrenade>().Initialize(blast, source);
        return blast;
    }

    internal void ResolveParent(bool exploded) {
        _parentResolved = true;
        // Only a real explosion opens the damage wait; a removal or timeout resolves the parent
        // without delay.
        if (exploded) WaitForBlastDamage();
    }

    internal void TrackChild(ItemGrenadeHuman child) {
        var grenade = child.GetComponent<ItemGrenade>();
        // Duplicate calls for the same grenade are ignored, so ChildCount counts each child once.
        if (grenade == null || _children.Contains(grenade)) return;
        _children.Add(grenade);
        ChildCount++;
        grenade.onDetonate.AddListener(() => { _children.Remove(grenade); WaitForBlastDamage(); });
    }

    /// <summary>
    /// Max keeps the later deadline: with _safeAt at 10.0, a call at time 9.0 gives max(10.0, 9.65)
    /// = 10.0.
    /// </summary>
    private void WaitForBlastDamage() => _safeAt = Mathf.Max(_safeAt, Time.time + 0.65f);

    /// <summary>
    /// Polls once per frame; it stops without spawning if the host role or the level is lost, and
    /// runs spawn once the blast is settled.
    /// </summary>
    internal IEnumerator ReleaseOrb(Action spawn) {
        while (!Settled) {
            if (!World.Host || !SemiFunc.RunIsLevel()) yield break;
            yield return null;
        }
        if (World.Host && SemiFunc.RunIsLevel()) spawn();
    }
}

/// <summary>
/// Order 1000 runs this component's Awake, Start and Update after scripts at the default order 0.
/// </summary>
[DefaultExecutionOrder(1000)]
public sealed class DeathgazeImpactGrenade : MonoBehaviour {
    internal static bool NativeAvailable => Arm != null && DetonateNative != null && Native.ItemBlockExtraction != null;
    /// <summary>
    /// Built once from the reflected members; each is null when its lookup came back empty, and
    /// NativeAvailable reports whether all three were found.
    /// </summary>
    private static readonly Action<ItemGrenade> Arm = Native.GrenadeArm == null ? null : AccessTools.MethodDelegate<Action<ItemGrenade>>(Native.GrenadeArm);
    private static readonly Action<ItemGrenade> DetonateNative = Native.GrenadeDetonate == null ? null : AccessTools.MethodDelegate<Action<ItemGrenade>>(Native.GrenadeDetonate);
    internal DeathgazeBlast Blast { get; private set; }
    internal bool HitSurface { get; private set; }
    internal bool Detonated { get; private set; }
    private ItemGrenade _grenade;
    private PhysGrabObject _body;
    private bool _ready, _removed;
    private float _expires;

    private void Awake() {
        _grenade = GetComponent<ItemGrenade>();
        _body = GetComponent<PhysGrabObject>();
        _grenade.isSpawnedGrenade = true;
        _grenade.tickTime = float.MaxValue;
        Native.ItemBlockExtraction?.SetValue(GetComponent<ItemAttributes>(), true);
        // Grabbing is disabled for 0.3 s here, and Update renews it every frame until the grenade
        // detonates or is removed.
        _body.OverrideGrabDisable(0.3f);
    }

    /// <summary>
    /// Sets a 6 s lifetime and makes the grenade's solid colliders ignore the source's solid
    /// colliders. Remote copies never get this call, so their Blast stays null.
    /// </summary>
    internal void Initialize(DeathgazeBlast blast, Transform source) {
        Blast = blast; _expires = Time.time + 6f;
        foreach (var mine in GetComponentsInChildren<Collider>())
            foreach (var own in source.GetComponentsInChildren<Collider>())
                if (!mine.isTrigger && !own.isTrigger) Physics.IgnoreCollision(mine, own);
    }

    private void Start() {
        // Only the host arms the grenade. A collision that arrived before Start is held in
        // HitSurface and detonates here.
        if (World.Host && Blast != null) Arm?.Invoke(_grenade);
        _ready = true;
        if (HitSurface) Detonate();
    }

    private void Update() {
        if (_removed || Detonated) return;
        _body.OverrideGrabDisable(0.25f);
        // After 6 s on the host without a detonation, the parent is resolved as not exploded and
        // the object is destroyed.
        if (!World.Host || Blast == null || Time.time < _expires) return;
        _removed = true;
        Blast.ResolveParent(false);
        GetComponent<PhysGrabObjectImpactDetector>().DestroyObject(false, true);
    }

    private void OnCollisionEnter(Collision collision) {
        if (!World.Host || Blast == null || Detonated || _removed) return;
        HitSurface = true;
        // Collisions before Start only set HitSurface; Start then detonates.
        if (_ready) Detonate();
    }

    private void Detonate() {
        if (Blast == null || Detonated || _removed) return;
        Detonated = true;
        // The finally block resolves the parent even if the native call throws, so Settled cannot
        // stay false forever.
        try { DetonateNative?.Invoke(_grenade); } catch (Exception caught) { Log.Error("Deathgaze grenade detonation failed: " + caught); }
        finally { Blast.ResolveParent(true); }
    }

    /// <summary>
    /// A grenade destroyed before it detonated still resolves its blast, so ReleaseOrb is not left
    /// waiting.
    /// </summary>
    private void OnDestroy() { if (!Detonated) Blast?.ResolveParent(false); }
}

[HarmonyPatch(typeof(ItemGrenade), "Start")]
internal static class DeathgazeRemoteGrenadePatch {
    private static void Postfix(ItemGrenade __instance) {
        var data = __instance.GetComponent<PhotonView>()?.InstantiationData;
        // Matches only the exact tag on a duct-taped grenade that lacks the component, so the
        // host's own copy is not given a second one.
        if (data is { Length: 1 } && data[0] is string tag && tag == DeathgazeBlast.SpawnTag &&
            __instance.GetComponent<ItemGrenadeDuctTaped>() != null && __instance.GetComponent<DeathgazeImpactGrenade>() == null)
            __instance.gameObject.AddComponent<DeathgazeImpactGrenade>();
    }
}

[HarmonyPatch(typeof(ItemEquippable), "RPC_RequestEquip")]
internal static class DeathgazeGrenadeEquipPatch {
    /// <summary>
    /// Returning false skips the original RPC, so a grenade carrying the impact component cannot be
    /// equipped.
    /// </summary>
    private static bool Prefix(ItemEquippable __instance) => __instance.GetComponent<DeathgazeImpactGrenade>() == null;
}

[HarmonyPatch(typeof(ItemGrenadeDuctTaped), "Explosion")]
internal static class DeathgazeGrenadeChildren {
    internal static DeathgazeBlast Current { get; private set; }
    /// <summary>
    /// Prefix saves the previous Current in __state and sets it to this grenade's blast, or to null
    /// for an ordinary grenade.
    /// </summary>
    private static void Prefix(ItemGrenadeDuctTaped __instance, out DeathgazeBlast __state) {
        __state = Current;
        Current = __instance.GetComponent<DeathgazeImpactGrenade>()?.Blast;
    }
    /// <summary>
    /// Restores the saved value even when Explosion throws, then passes the same exception on.
    /// </summary>
    private static Exception Finalizer(DeathgazeBlast __state, Exception __exception) {
        Current = __state;
        return __exception;
    }
}

[HarmonyPatch(typeof(ItemGrenadeHuman), "Spawn")]
internal static class DeathgazeGrenadeChildPatch {
    /// <summary>
    /// Children spawned outside a Deathgaze explosion find Current null and are not tracked.
    /// </summary>
    private static void Postfix(ItemGrenadeHuman __instance) => DeathgazeGrenadeChildren.Current?.TrackChild(__instance);
}

public sealed class DeadeyeMineSensor : MonoBehaviour {
    internal DeadeyeField Field;
    internal int Id;
    /// <summary>
    /// Field must be assigned before physics events arrive, since both handlers call it without a
    /// check.
    /// </summary>
    private void OnTriggerEnter(Collider other) => Field.ContactMine(Id, other);
    private void OnTriggerStay(Collider other) => Field.ContactMine(Id, other);
}
