/*
 * Provides the shared runtime for reworked enemy mutations: reflection and lookup helpers, a base
 * behaviour that relays numbered host events to every client, Harmony patches on enemy damage,
 * disposable visual effects, breakable targets, and a ricochet attack for the hunter enemy. The
 * host decides everything: mutations call Send, which reaches Receive on every client through one
 * RPC, and the host itself goes through the same RPC path. Health is scaled once at setup and
 * pushed through FusionShared before the first hit lands. Spawned effect objects are tracked by
 * their owners and destroyed when those owners are disabled.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using Photon.Realtime;
using HarmonyLib;
using UnityEngine;

namespace Lorrato.MergedEnemyMod;

internal static class ReworkAccess
{
    /// <summary>
    /// Sets the spring's stored rotation and zeroes its velocity, so it starts at the given
    /// rotation with no leftover swing; it does nothing if the object is not a SpringQuaternion or
    /// a field was not found.
    /// </summary>
    internal static void SnapSpring(object spring, Quaternion rotation)
    {
        if (spring is not SpringQuaternion s) return;
        SpringLastRotation?.SetValue(s, rotation);
        SpringVelocity?.SetValue(s, Vector3.zero);
    }

    /// <summary>
    /// Caches the FieldInfo under the type's full name plus the field name, and a failed lookup is
    /// cached as null too. It returns fallback for a null owner, a missing field or a value that is
    /// not a T, so Read&lt;bool&gt; on a missing field yields false.
    /// </summary>
    internal static T Read<T>(object owner, string name, T fallback = default)
    {
        if (owner == null) return fallback;
        var key = owner.GetType().FullName + "." + name;
        if (!Fields.TryGetValue(key, out var field)) Fields[key] = field = AccessTools.Field(owner.GetType(), name);
        return field?.GetValue(owner) is T value ? value : fallback;
    }

    internal static void Write(object owner, string name, object value)
    { AccessTools.Field(owner.GetType(), name)?.SetValue(owner, value); }

    internal static void Call(object owner, string name, params object[] args)
    { AccessTools.Method(owner.GetType(), name)?.Invoke(owner, args); }

    /// <summary>
    /// Looks on the component's own object, then its parents, then all children of the enclosing
    /// EnemyParent including inactive ones, and falls back to the component's own children. The
    /// object cast tests for a plain null reference rather than Unity's destroyed-object equality.
    /// </summary>
    internal static T Find<T>(Component component) where T : Component
    {
        var parent = component.GetComponentInParent<EnemyParent>();
        var direct = component.GetComponent<T>()
            ?? component.GetComponentInParent<T>();
        if ((object)direct != null) return direct;
        return parent != null ? parent.GetComponentInChildren<T>(true) : component.GetComponentInChildren<T>(true);
    }

    /// <summary>
    /// Linear search over every player, matching the same id scheme that PlayerId produces.
    /// </summary>
    internal static PlayerAvatar Player(int id)
    {
        foreach (var player in FusionShared.AllPlayers())
        {
            if (player != null && PlayerId(player) == id) return player;
        }
        return null;
    }

    internal static bool Alive(PlayerAvatar player) => player != null && !FusionShared.IsPlayerDisabled(player);
    internal static Vector3 Chest(PlayerAvatar player) => player.transform.position + Vector3.up * 0.8f;

    /// <summary>
    /// In multiplayer this is Photon's shared clock, so event timestamps sent by the host mean the
    /// same instant on every client; otherwise it uses local game time.
    /// </summary>
    internal static double Now => SemiFunc.IsMultiplayer() ? PhotonNetwork.Time : Time.time;

    /// <summary>
    /// Uses the network view id when one is assigned, so the id agrees across clients; otherwise it
    /// falls back to the instance id, which only holds locally.
    /// </summary>
    internal static int PlayerId(PlayerAvatar player)
    {
        return player.photonView != null && player.photonView.ViewID != 0
            ? player.photonView.ViewID
            : player.GetInstanceID();
    }

    internal static bool Clear(Vector3 a, Vector3 b, Transform ignore = null)
    {
        return !FusionShared.HasDefaultCover(a, b, ignore, 0.08f, 0.18f);
    }

    /// <summary>
    /// Casts down from 0.4 above the point for up to 4 units against Default geometry. For p at y=1
    /// over a floor at y=0, the ray starts at 1.4, hits 0 and returns y=0.08. With no hit, p is
    /// returned unchanged.
    /// </summary>
    internal static Vector3 Floor(Vector3 p)
    {
        return Physics.Raycast(p + Vector3.up * 0.4f, Vector3.down, out var hit, 4f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore)
            ? hit.point + Vector3.up * 0.08f
            : p;
    }

    /// <summary>
    /// Only the client that owns the avatar applies the push, so each player moves their own body
    /// exactly once.
    /// </summary>
    internal static void Impulse(PlayerAvatar player, Vector3 impulse)
    {
        if (FusionShared.IsLocalPlayer(player) && Alive(player)) player.ForceImpulse(impulse);
    }

    private static readonly Dictionary<string, FieldInfo> Fields = new Dictionary<string, FieldInfo>();
    private static readonly FieldInfo SpringLastRotation = AccessTools.Field(typeof(SpringQuaternion), "lastRotation");
    private static readonly FieldInfo SpringVelocity = AccessTools.Field(typeof(SpringQuaternion), "springVelocity");
}

/// <summary>
/// Base for mutation behaviours: subclasses call Setup once, send host decisions with Send and
/// react to them in Receive, which runs on every client in serial order.
/// </summary>
public abstract class ReworkedMutation : MonoBehaviour
{
    internal Enemy Enemy;
    internal EnemyHealth Health;
    internal PhotonView View;
    internal Transform Root;
    internal PhysGrabObject Body;
    private readonly ReworkSequence _sequence = new ReworkSequence();
    protected readonly List<GameObject> Effects = new List<GameObject>();

    internal bool Host => SemiFunc.IsMasterClientOrSingleplayer();
    internal bool Living => isActiveAndEnabled && (Enemy == null || Enemy.CurrentState != EnemyState.Despawn) && (Health == null || (!ReworkAccess.Read<bool>(Health, "dead") && !ReworkAccess.Read<bool>(Health, "deadImpulse")));
    internal bool Stunned => Enemy != null && Enemy.IsStunned();
    private Color _color;
    private float _glow;
    private bool _healthReady;
    /// <summary>
    /// Serial of the last accepted event, checked by ReworkRules.ValidEvent to reject stale or
    /// repeated events.
    /// </summary>
    private int _received;

    protected abstract void Receive(int kind, Vector3[] points, int[] ids, double time, float value);

    /// <summary>
    /// Call once, because each call scales health again on the host. If the multiplier returns 1.5,
    /// a health of 100 becomes 150, and the result is never below 1.
    /// </summary>
    protected void Setup(Color color)
    {
        _color = color;
        Enemy = ReworkAccess.Find<Enemy>(this);
        Health = ReworkAccess.Find<EnemyHealth>(this);
        View = GetComponent<PhotonView>();
        if (View != null) View.RefreshRpcMonoBehaviourCache();
        Root = GetComponentInParent<EnemyParent>()?.transform ?? transform;
        Body = ReworkAccess.Find<PhysGrabObject>(this);
        if (Host && Health != null) Health.health = Mathf.Max(1, Mathf.RoundToInt(Health.health * Plugin.CurrentHealthMultiplier(Health.health)));
        FusionShared.ApplyMutationGlow(transform, color);
    }

    /// <summary>
    /// One-shot. Whichever comes first, Update or the Hurt prefix, pushes the scaled health as the
    /// current value. The flag is set before the host check, so a non-host never retries.
    /// </summary>
    internal void PrepareHealthForDamage()
    {
        if (_healthReady) return;
        _healthReady = true;
        if (Host && Health != null) FusionShared.SetHealthCurrent(Health, Health.health);
    }

    /// <summary>
    /// _glow starts at 0, so the glow is applied on the first frame and then every 2 seconds;
    /// destroyed effects are pruned from the list.
    /// </summary>
    protected virtual void Update()
    {
        PrepareHealthForDamage();
        if ((_glow -= Time.deltaTime) <= 0f)
        {
            _glow = 2f;
            FusionShared.ApplyMutationGlow(transform, _color);
        }
        Effects.RemoveAll(effect => effect == null);
    }

    /// <summary>
    /// Host only. The serial and the shared timestamp are fixed here, and the rule snapshot travels
    /// with each event. RpcTarget.All includes the host, and without a view or outside multiplayer
    /// the handler is called directly, so Receive runs the same way everywhere.
    /// </summary>
    protected void Send(int kind, Vector3[] points = null, int[] ids = null, float value = 0f)
    {
        if (!Host) return;
        int serial = _sequence.Next();
        double time = ReworkAccess.Now;
        points ??= Array.Empty<Vector3>();
        ids ??= Array.Empty<int>();
        if (SemiFunc.IsMultiplayer() && View != null)
        {
            View.RPC(nameof(ReworkEventRPC), RpcTarget.All, serial, kind, points, ids, time, value, ReworkRules.Snapshot());
            return;
        }
        ReworkEventRPC(serial, kind, points, ids, time, value, ReworkRules.Snapshot());
    }

    /// <summary>
    /// Accepts only master-sent events in multiplayer. The serial is recorded only after the rule
    /// snapshot applies, so a rejected snapshot leaves the event unconsumed and Receive does not
    /// run.
    /// </summary>
    [PunRPC]
    public void ReworkEventRPC(int serial, int kind, Vector3[] points, int[] ids, double time, float value, float[] rules, PhotonMessageInfo info = default)
    {
        if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)) return;
        if (points == null || ids == null || !ReworkRules.ValidEvent(serial, _received, points.Length, ids.Length)) return;
        if (!ReworkRules.ApplySnapshot(rules)) return;
        _received = serial;
        _sequence.Observe(serial);
        Receive(kind, points, ids, time, value);
    }

    /// <summary>
    /// Tracked in Effects so ClearEffects and OnDisable remove it with the mutation.
    /// </summary>
    protected T Effect<T>(string name) where T : Component
    {
        var effect = new GameObject(name);
        Effects.Add(effect);
        return effect.AddComponent<T>();
    }

    /// <summary>
    /// Deactivation hides each effect at once, because Destroy only takes effect at the end of the
    /// frame.
    /// </summary>
    protected void ClearEffects()
    {
        foreach (var effect in Effects)
        {
            if (effect == null) continue;
            effect.SetActive(false);
            Destroy(effect);
        }
        Effects.Clear();
    }

    protected virtual void OnDisable() => ClearEffects();
}

[HarmonyPatch(typeof(EnemyHealth), "Hurt")]
internal static class ReworkDamageInitializationPatch
{
    /// <summary>
    /// On the host, makes sure a living mutated enemy has its scaled health pushed before this
    /// first damage is applied; dead enemies are skipped.
    /// </summary>
    private static void Prefix(EnemyHealth __instance)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || ReworkAccess.Read<bool>(__instance, "dead") || ReworkAccess.Read<bool>(__instance, "deadImpulse")) return;
        var mutation = ReworkAccess.Find<ReworkedMutation>(__instance);
        if (mutation != null && mutation.isActiveAndEnabled) mutation.PrepareHealthForDamage();
    }
}

internal static class ReworkVisual
{
    /// <summary>
    /// Uses world-space points, so moving the parent does not move the line. The material left by
    /// DressLine is handed to ReworkMaterial and is destroyed with the object.
    /// </summary>
    internal static LineRenderer Line(Transform parent, Color color, float width, params Vector3[] points)
    {
        var go = new GameObject("Mutation world tell");
        go.transform.SetParent(parent, false);
        var line = go.AddComponent<LineRenderer>();
        line.useWorldSpace = true;
        line.positionCount = points.Length;
        line.SetPositions(points);
        line.startColor = line.endColor = color;
        line.widthMultiplier = width;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        MutationArt.DressLine(line);
        go.AddComponent<ReworkMaterial>().Material = line.sharedMaterial;
        return line;
    }

    internal static GameObject Shape(Transform parent, PrimitiveType type, Vector3 position, Vector3 scale, Color color)
    {
        return MutationArt.Create(type == PrimitiveType.Sphere ? "round" : "block", parent, position, scale, color);
    }

    internal static void Sound(Component source, string field, Vector3 position)
    {
        ReworkAccess.Read<Sound>(source, field)?.Play(position);
    }

    internal static void Burst(Vector3 point, Color color, float radius = 1.5f)
    {
        MutationArt.Burst(point, color, radius);
    }

    private static GameObject _explosion;
    private static ParticleScriptExplosion _explosionSound;

    /// <summary>
    /// The prefab is loaded once and cached; if it is missing, a plain burst is shown instead. It
    /// is spawned under an inactive container so that its hurt colliders and colliders are switched
    /// off before anything activates, leaving only visuals. The container is removed after 5
    /// seconds. Sound borrows an existing ParticleScriptExplosion from the scene, found once.
    /// </summary>
    internal static void HarmlessExplosion(Vector3 position, bool sound)
    {
        _explosion ??= Resources.Load<GameObject>("Effects/Part Prefab Explosion");
        if (_explosion == null)
        {
            Burst(position, Color.red, 1.5f);
            return;
        }
        var container = new GameObject("Redline VFX only");
        container.SetActive(false);
        var instance = UnityEngine.Object.Instantiate(_explosion, position, Quaternion.identity, container.transform);
        var particles = instance.GetComponent<ParticlePrefabExplosion>();
        if (particles != null)
        {
            particles.onlyParticleEffect = true;
            ReworkAccess.Write(particles, "explosionSize", 0.45f);
        }
        foreach (var hurt in instance.GetComponentsInChildren<HurtCollider>(true)) { hurt.enabled = false; hurt.gameObject.SetActive(false); }
        foreach (var collider in instance.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
        container.SetActive(true);
        UnityEngine.Object.Destroy(container, 5f);
        if (!sound) return;
        if (_explosionSound == null) _explosionSound = UnityEngine.Object.FindFirstObjectByType<ParticleScriptExplosion>(FindObjectsInactive.Include);
        if (_explosionSound != null && _explosionSound.explosionPreset != null) _explosionSound.PlayExplosionSoundMedium(position);
    }

    /// <summary>
    /// Freezes the enemy's current pose. Skinned meshes are baked into new meshes, and each part is
    /// placed relative to the original's rotation, so the ghost shows the same pose at the new
    /// position. Baked meshes and created materials are owned by ReworkMaterial and freed with the
    /// part.
    /// </summary>
    internal static GameObject Silhouette(Transform parent, Transform original, Vector3 position, Color color)
    {
        var ghost = new GameObject("Mutation afterimage");
        ghost.transform.SetParent(parent, false);
        ghost.transform.position = position;
        ghost.transform.rotation = original.rotation;
        foreach (var renderer in (original.GetComponentInParent<EnemyParent>()?.transform ?? original).GetComponentsInChildren<Renderer>(true))
        {
            Mesh mesh = null;
            bool baked = false;
            if (renderer is SkinnedMeshRenderer s) { mesh = new Mesh(); s.BakeMesh(mesh); baked = true; }
            else if (renderer is MeshRenderer) mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh == null) continue;
            var part = new GameObject("Spectral body");
            part.transform.SetParent(ghost.transform, false);
            part.transform.localPosition = Quaternion.Inverse(original.rotation) * (renderer.transform.position - original.position);
            part.transform.localRotation = Quaternion.Inverse(original.rotation) * renderer.transform.rotation;
            part.transform.localScale = renderer.transform.lossyScale;
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            var shader = Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default");
            if (shader == null) { if (baked) UnityEngine.Object.Destroy(mesh); UnityEngine.Object.Destroy(part); continue; }
            var material = new Material(shader) { color = color };
            part.AddComponent<MeshRenderer>().sharedMaterial = material;
            var ownedMaterial = part.AddComponent<ReworkMaterial>();
            ownedMaterial.Material = material;
            if (baked) ownedMaterial.Mesh = mesh;
        }
        return ghost;
    }
}

/// <summary>
/// Destroys runtime-created assets with their object, since Unity does not free them when the
/// GameObject goes.
/// </summary>
public sealed class ReworkMaterial : MonoBehaviour
{
    internal Material Material;
    internal Mesh Mesh;
    private void OnDestroy()
    {
        if (Material != null) UnityEngine.Object.Destroy(Material);
        if (Mesh != null) UnityEngine.Object.Destroy(Mesh);
    }
}

/// <summary>
/// Breakable object tracked in a static list while enabled. Damage goes through ReworkDurability
/// per source and cooldown, starting at 20 points; assigning HitPoints replaces the durability with
/// a fresh one.
/// </summary>
public sealed class ReworkTarget : MonoBehaviour
{
    internal static readonly List<ReworkTarget> All = new List<ReworkTarget>();
    internal int HitPoints { get => _durability.Remaining; set => _durability = new ReworkDurability(value); }
    internal Action Broken;
    internal float Radius = 0.35f;
    internal bool Host => SemiFunc.IsMasterClientOrSingleplayer();
    internal Collider Hitbox;
    private ReworkDurability _durability = new ReworkDurability(20);

    private void OnEnable() => All.Add(this);
    private void OnDisable() => All.Remove(this);

    /// <summary>
    /// The burst plays only for hits that durability accepted. At 0 it disables itself first, so
    /// further hits are ignored, then raises Broken, then destroys the object unless the handler
    /// already did.
    /// </summary>
    internal void Hit(int source, int damage, float cooldown)
    {
        if (!isActiveAndEnabled || !_durability.Hit(Host, source, damage, Time.time, cooldown)) return;
        ReworkVisual.Burst(transform.position, Color.white, 0.45f);
        if (HitPoints > 0) return;
        enabled = false;
        Broken?.Invoke();
        if (this != null) Destroy(gameObject);
    }

    /// <summary>
    /// Box hitboxes use an exact penetration test. Other shapes compare the weapon's closest point
    /// with the centre against Radius: with Radius 0.35, a point 0.3 away gives 0.09 &lt;= 0.1225,
    /// a hit. A sphere contributes only its centre, not its own radius.
    /// </summary>
    internal bool Touches(Collider weapon, out Vector3 center)
    {
        center = transform.position;
        if (Hitbox == null) return false;

        if (Hitbox is BoxCollider box)
        {
            center = box.transform.TransformPoint(box.center);
            return Physics.ComputePenetration(
                weapon,
                weapon.transform.position,
                weapon.transform.rotation,
                box,
                box.transform.position,
                box.transform.rotation,
                out _,
                out _);
        }

        if (Hitbox is SphereCollider sphere) center = sphere.transform.TransformPoint(sphere.center);
        Vector3 delta = weapon.ClosestPoint(center) - center;
        return delta.sqrMagnitude <= Radius * Radius;
    }

    /// <summary>
    /// Host only, for rigidbodies moving at least 2 units per second, ignoring enemies and players.
    /// Damage is ceil(speed*8), so 2.5 gives 20, enough for a default target. Each collider has its
    /// own 0.5 second cooldown.
    /// </summary>
    private void OnCollisionEnter(Collision collision)
    {
        if (!Host || collision.rigidbody == null || collision.relativeVelocity.magnitude < 2f ||
            collision.collider.GetComponentInParent<EnemyParent>() != null ||
            collision.collider.GetComponentInParent<PlayerAvatar>() != null) return;
        Hit(collision.collider.GetInstanceID(), Mathf.CeilToInt(collision.relativeVelocity.magnitude * 8f), 0.5f);
    }
}

[HarmonyPatch(typeof(HurtCollider), "Update")]
internal static class ReworkTargetWeaponPatch
{
    private static readonly MethodInfo CanHit = AccessTools.Method(typeof(HurtCollider), "CanHit");

    /// <summary>
    /// Lets enemy-damaging hurt colliders that have no enemyHost hit ReworkTargets on the host.
    /// enemyKill turns into 9999 damage, and hurt colliders without an enemy cooldown are skipped.
    /// </summary>
    private static void Postfix(HurtCollider __instance)
    {
        if (ReworkTarget.All.Count == 0 || !SemiFunc.IsMasterClientOrSingleplayer() ||
            !__instance.isActiveAndEnabled || !__instance.enemyLogic || __instance.enemyHost != null ||
            __instance.enemyDamageCooldown <= 0f) return;
        int damage = __instance.enemyKill ? 9999 : __instance.enemyDamage;
        if (damage <= 0) return;
        var weapon = __instance.GetComponent<Collider>();
        if (weapon == null || !weapon.enabled) return;
        // Iterates backwards with a bounds check because a hit can destroy targets, and Broken
        // handlers can change the list during the loop.
        for (int i = ReworkTarget.All.Count - 1; i >= 0; i--)
        {
            if (i >= ReworkTarget.All.Count) continue;
            var target = ReworkTarget.All[i];
            if (target == null || !target.isActiveAndEnabled || !target.Host) continue;
            if (!target.Touches(weapon, out var hitPoint)) continue;
            // The game's own CanHit applies its cooldown and raycast rules; only an exact boolean
            // true counts as a hit.
            if (CanHit.Invoke(__instance, new object[] { target.gameObject, __instance.enemyDamageCooldown, __instance.enemyRayCast, hitPoint, HurtCollider.HitType.Enemy }) is not true) continue;
            target.Hit(__instance.GetInstanceID(), damage, __instance.enemyDamageCooldown);
        }
    }
}

/// <summary>
/// On the host, each time the hunter enters its Attack state it traces a bouncing shot path. The
/// path goes to every client through an RPC, and each client spawns a RicochetVolley to play it
/// out.
/// </summary>
public sealed class RicochetFusion : MonoBehaviour
{
    internal static readonly Color Color = new Color(1f, .65f, .08f);
    private readonly List<RicochetVolley> _volleys = new List<RicochetVolley>();
    private EnemyHunter _hunter;
    private EnemyHealth _health;
    private PhotonView _view;
    private EnemyHunter.State _previous;
    private bool _hpReady;

    internal bool Living => isActiveAndEnabled && _hunter != null && (_hunter.enemy == null || _hunter.enemy.CurrentState != EnemyState.Despawn) && (_health == null || (!ReworkAccess.Read<bool>(_health, "dead") && !ReworkAccess.Read<bool>(_health, "deadImpulse")));

    /// <summary>
    /// Health scaling happens here on the host. _previous starts at the current state, so a hunter
    /// that is already attacking does not fire straight away.
    /// </summary>
    private void Awake()
    {
        _hunter = GetComponent<EnemyHunter>();
        _health = GetComponentInParent<EnemyHealth>() ?? GetComponentInChildren<EnemyHealth>();
        _view = GetComponent<PhotonView>();
        _previous = _hunter.currentState;
        if (SemiFunc.IsMasterClientOrSingleplayer() && _health != null) _health.health = Mathf.Max(1, Mathf.RoundToInt(_health.health * Plugin.CurrentHealthMultiplier(_health.health)));
        FusionShared.ApplyMutationGlow(transform, Color);
    }

    /// <summary>
    /// Clearing runs on every client once the enemy dies or despawns; health push and firing are
    /// host only.
    /// </summary>
    private void Update()
    {
        if (!Living) { ClearVolleys(); return; }
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (!_hpReady && _health != null) { _hpReady = true; FusionShared.SetHealthCurrent(_health, _health.health); }
        var state = _hunter.currentState;
        if (state == EnemyHunter.State.Attack && state != _previous) Fire();
        _previous = state;
    }

    /// <summary>
    /// Targets the nearest active player within 60 units, since 3600 is 60 squared, aiming 0.8
    /// above their feet. Each of up to 4 raycasts adds a point, so the path has 2 to 5 points,
    /// matching the RPC's limit.
    /// </summary>
    private void Fire()
    {
        Vector3 origin = _hunter.gunTipTransform != null ? _hunter.gunTipTransform.position : transform.position + Vector3.up;
        PlayerAvatar target = null;
        float best = 3600f;
        foreach (var player in FusionShared.AllPlayers())
        {
            if (player == null || FusionShared.IsPlayerDisabled(player)) continue;
            float d = (player.transform.position - origin).sqrMagnitude;
            if (d < best) { best = d; target = player; }
        }
        if (target == null) return;

        Vector3 direction = ((target.transform.position + Vector3.up * 0.8f) - origin).normalized;
        var points = new List<Vector3> { origin };
        float remaining = 60f;
        for (int bounce = 0; bounce < 4 && remaining > 0.1f; bounce++)
        {
            if (!Physics.Raycast(origin, direction, out var hit, remaining, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore)) { points.Add(origin + direction * remaining); break; }
            points.Add(hit.point);
            // The 0.03 nudge off each surface stops the next ray from hitting the same wall. A
            // first hit at 20 leaves 39.97.
            remaining -= hit.distance + .03f;
            direction = Vector3.Reflect(direction, hit.normal).normalized;
            origin = hit.point + direction * .03f;
        }
        if (points.Count < 2) return;
        var path = points.ToArray();
        // Warning is at least 0.25 seconds and damage at least 0; the receiver clamps both again.
        float warning = Mathf.Max(.25f, Plugin.RicochetWarningSeconds.Value);
        int damage = Mathf.Max(0, Plugin.RicochetDamage.Value);
        if (SemiFunc.IsMultiplayer() && _view != null) _view.RPC(nameof(RicochetRPC), RpcTarget.All, path, warning, damage);
        else RicochetRPC(path, warning, damage);
    }

    [PunRPC]
    private void RicochetRPC(Vector3[] points, float warning, int damage, PhotonMessageInfo info = default)
    {
        if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)) return;
        if (points == null || points.Length < 2 || points.Length > 5) return;
        _volleys.RemoveAll(volley => volley == null);
        if (_volleys.Count >= 4) return;
        RicochetVolley volley = new GameObject("LorratoRicochetVolley").AddComponent<RicochetVolley>();
        volley.Initialize(points, this, GetComponent<Enemy>(), Mathf.Max(.25f, warning), Mathf.Max(0, damage));
        _volleys.Add(volley);
    }

    private void ClearVolleys()
    {
        foreach (var volley in _volleys)
        {
            if (volley == null) continue;
            volley.gameObject.SetActive(false);
            Destroy(volley.gameObject);
        }
        _volleys.Clear();
    }

    private void OnDisable() => ClearVolleys();
}
