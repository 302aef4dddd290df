/*
 * Spawns networked grenades from the game's native grenade prefab, tagged through Photon
 * instantiation data so every client can recognise them, then arms and throws them from the host.
 * These grenades ignore collisions with, and blast damage to, the enemy that threw them, and
 * players cannot equip or toggle them. Harmony patches route the native grenade start, equip,
 * toggle and explosion methods through BigBangBomb.IsOurs. BigBangDeath plays an enemy's last
 * stand: it bakes the visible meshes into a static model and shakes it for three seconds. It then
 * fires a blast and shockwave, and on the host throws a ring of these grenades. Once they are gone
 * it invokes a reward and destroys itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Lorrato.MergedEnemyMod;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Lorrato.MutantEnemies.Core;

/// <summary>
/// A high execution order makes this component's Update run after scripts with a lower order in the
/// same frame.
/// </summary>
[DefaultExecutionOrder(1000)]
public sealed class BigBangBomb : MonoBehaviour
{
    /// <summary>
    /// Stored at index 3 of the instantiation data; IsOurs and Awake both compare against it.
    /// </summary>
    internal const string Tag = "lorrato.bigbang.grenade.v2";
    /// <summary>
    /// Private fields of native types, read and written by reflection. They hold the toggle
    /// disabled, detect when spawning has finished, adjust the fuse timer and point the cached
    /// blast emitter at its prefab.
    /// </summary>
    private static readonly FieldInfo ToggleDisabled = AccessTools.Field(typeof(ItemToggle), "disabled");
    private static readonly FieldInfo Spawned = AccessTools.Field(typeof(PhysGrabObject), "spawned");
    private static readonly FieldInfo GrenadeTimer = AccessTools.Field(typeof(ItemGrenade), "grenadeTimer");
    private static readonly FieldInfo ExplosionPrefab = AccessTools.Field(typeof(ParticleScriptExplosion), "explosionPrefab");
    /// <summary>
    /// One emitter shared by every bomb and by the last-stand blast, built lazily in Explode.
    /// </summary>
    private static ParticleScriptExplosion? _explosion;
    private ItemGrenade? _grenade;
    private ItemToggle? _toggle;
    private PhysGrabObject? _body;
    private Transform? _source;
    /// <summary>
    /// This grenade's own colliders, including inactive ones, gathered once in Awake.
    /// </summary>
    private Collider[] _colliders = Array.Empty<Collider>();
    /// <summary>
    /// Source colliders already ignored, so the periodic rescan only pairs colliders that appeared
    /// since.
    /// </summary>
    private readonly HashSet<Collider> _ignored = new();
    private Vector3 _velocity;
    /// <summary>
    /// Default fuse, kept when the instantiation data is missing or fails validation.
    /// </summary>
    private float _fuse = 3f;
    private float _ignoreAt;
    /// <summary>
    /// Time.time when the grenade became active; zero until then. Feeds the impact grace period.
    /// </summary>
    private float _armedAt;
    private int _sourceId;
    /// <summary>
    /// Set only by Launch, so only the spawning host instance runs Arm.
    /// </summary>
    private bool _launch;
    private bool _impactSnap;
    private bool _snapped;

    internal bool Launched { get; private set; }

    /// <summary>
    /// Matches either an attached BigBangBomb or a room view carrying 6 or 7 data entries with Tag
    /// at index 3. The second test lets clients recognise a grenade before the Start prefix has
    /// added the component.
    /// </summary>
    internal static bool IsOurs(Component part)
    {
        if (part.GetComponentInParent<BigBangBomb>() != null)
            return true;
        var view = part.GetComponentInParent<PhotonView>();
        return view != null && view is { IsRoomView: true, InstantiationData: { Length: >= 6 and <= 7 } data } &&
               data[3] as string == Tag;
    }

    internal static BigBangBomb? Launch(Vector3 position, Vector3 velocity, Transform source, float fuse,
        bool impactSnap = false)
    {
        // The 1 to 5 second fuse range is the same one Awake accepts, so a fuse that passes here
        // is read back on every client.
        if (!World.Host || !World.Finite(position) || !World.Finite(velocity) || fuse is < 1f or > 5f)
            return null;
        var item = Lorrato.MergedEnemyMod.Plugin.GetGrenadeItem();
        if (item?.prefab?.Prefab == null)
        {
            Log.Once("bigbang:grenade", "Big Bang could not find the native grenade.");
            return null;
        }
        // With no PhotonView on the source the id is 0, and clients then have no source to
        // resolve.
        var id = source.GetComponent<PhotonView>()?.ViewID ?? 0;
        var scale = item.prefab.Prefab.transform.localScale;
        // Layout: 0 to 2 prefab scale, 3 tag, 4 source view id, 5 fuse, 6 impact-snap flag.
        var data = new object[] { scale.x, scale.y, scale.z, Tag, id, fuse, impactSnap };
        var instance = REPOLib.Modules.NetworkPrefabs.SpawnNetworkPrefab(item.prefab, position, Quaternion.identity,
            0, data);
        if (instance == null)
            return null;
        // Reuses a BigBangBomb already on the instance, otherwise adds one. The fields set below
        // exist only on the host's instance.
        var bomb = instance.GetComponent<BigBangBomb>() ?? instance.AddComponent<BigBangBomb>();
        bomb._source = source;
        bomb._sourceId = id;
        bomb._velocity = velocity;
        bomb._fuse = fuse;
        bomb._impactSnap = impactSnap;
        bomb._launch = true;
        // Ignores the thrower's colliders right away so the grenade does not hit it before the
        // first Update rescan.
        bomb.IgnoreSource();
        return bomb;
    }

    private void Awake()
    {
        _grenade = GetComponent<ItemGrenade>();
        _toggle = GetComponent<ItemToggle>();
        _body = GetComponent<PhysGrabObject>();
        _colliders = GetComponentsInChildren<Collider>(true);
        var view = GetComponent<PhotonView>();
        // Reads the source id, fuse and snap flag on every machine. Invalid data leaves the 3
        // second fuse and no snap.
        if (view is { InstantiationData: { Length: >= 6 and <= 7 } data } &&
            data[3] as string == Tag && data[4] is int id && data[5] is float fuse &&
            fuse is >= 1f and <= 5f)
        {
            _sourceId = id;
            _fuse = fuse;
            // Snap is on only when a seventh entry exists and is true; six-entry data means no
            // snap.
            _impactSnap = data.Length >= 7 && data[6] is true;
        }
        if (_grenade is not null)
        {
            _grenade.isSpawnedGrenade = true;
            _grenade.tickTime = _fuse;
        }
        if (_toggle is not null)
        {
            _toggle.autoTurnOffWhenEquipped = false;
            // Players are locked out of the toggle; Update reasserts this every frame.
            ToggleDisabled.SetValue(_toggle, true);
        }
        // Marks the item as blocked from extraction when the Native handle resolved.
        Native.ItemBlockExtraction?.SetValue(GetComponent<ItemAttributes>(), true);
        var equip = GetComponent<ItemEquippable>();
        if (equip) equip.enabled = false;
    }

    private void Start()
    {
        // The arm coroutine runs through MutationSceneRoutines, tied to this object's scene.
        if (World.Host && _launch)
            MutationSceneRoutines.Run(Arm(), gameObject.scene);
    }

    private IEnumerator Arm()
    {
        // Waits at most 3 real-time seconds for a non-kinematic rigidbody and the native spawned
        // flag.
        var deadline = Time.realtimeSinceStartup + 3f;
        while (this && _body && Time.realtimeSinceStartup < deadline &&
               (!_body!.rb || _body.rb.isKinematic || !(bool)Spawned.GetValue(_body)))
            yield return null;
        if (!this || _body?.rb == null || !World.Host)
            yield break;
        // If the body is still not ready at the deadline, the grenade is destroyed instead of
        // thrown.
        if (_body.rb.isKinematic || !(bool)Spawned.GetValue(_body))
        {
            GetComponent<PhysGrabObjectImpactDetector>().DestroyObject(false, true);
            yield break;
        }
        // The fuse is written again before toggling on.
        _grenade!.tickTime = _fuse;
        _grenade.isSpawnedGrenade = true;
        // Player -1 from the host is the only toggle the toggle patches let through for these
        // grenades.
        _toggle!.ToggleItem(true, -1);
        _body.rb.linearVelocity = _velocity;
        // Fixed spin so the throw tumbles.
        _body.rb.angularVelocity = new Vector3(2.3f, -3.1f, 1.7f);
        _armedAt = Time.time;
        Launched = true;
    }

    private void OnCollisionEnter(Collision collision)
    {
        // Acts only for impact-snap bombs, only once, and only while the native grenade reports
        // active.
        if (!_impactSnap || _snapped || !Native.Get(Native.GrenadeActive, _grenade, false))
            return;
        if (_source != null && collision.collider != null &&
            collision.collider.transform.IsChildOf(_source))
            return;
        // A 0.14 second grace after arming ignores contacts made right at launch.
        if (Time.time - _armedAt < 0.14f)
            return;
        _snapped = true;
        // Only the host changes the rigidbody: it keeps a quarter of the linear speed and 30
        // percent of the spin.
        if (World.Host && _body?.rb != null && !_body.rb.isKinematic)
        {
            _body.rb.linearVelocity *= 0.25f;
            _body.rb.angularVelocity *= 0.3f;
        }
        if (World.Host && GrenadeTimer is not null)
        {
            // Keeps the timer at or above tickTime minus 0.65. With tickTime 2.5 and a stored 1.2
            // it becomes 1.85, and a value of 2.0 stays. The same 0.65 is the duration given to
            // the ring marker below.
            float remaining = (float)GrenadeTimer.GetValue(_grenade!);
            GrenadeTimer.SetValue(_grenade, Mathf.Max(remaining,
                _grenade!.tickTime - 0.65f));
        }
        // Looks for floor from 0.4 above the grenade, ignoring the source, and falls back to the
        // grenade's own position.
        var contact = BigBangGround.Floor(
            transform.position + Vector3.up * 0.4f,
            _source != null ? _source : transform,
            out var floor) ? floor : transform.position;
        // The ring is created without a host check, on each machine that registers the collision.
        var marker = new GameObject("Big Bang impact snap ring");
        marker.AddComponent<BigBangMarker>().Configure(contact, 2.3f, World.Now, 0.65f, Vector3.zero,
            false);
    }

    private void Update()
    {
        ToggleDisabled.SetValue(_toggle, true);
        // Clients never run Arm, so this is where they record the arming time once the grenade
        // turns active.
        if (Native.Get(Native.GrenadeActive, _grenade, false) && _armedAt <= 0f)
            _armedAt = Time.time;
        // Throttles the collider rescan to every 0.3 unscaled seconds. This catches source
        // colliders that appear later and lets clients resolve the source once its view exists.
        if (Time.unscaledTime < _ignoreAt)
            return;
        _ignoreAt = Time.unscaledTime + 0.3f;
        IgnoreSource();
    }

    private void IgnoreSource()
    {
        // Clients resolve the source lazily from the networked view id.
        if (_source == null && _sourceId != 0)
            _source = PhotonView.Find(_sourceId)?.transform;
        if (_source == null)
            return;
        foreach (var collider in _source.GetComponentsInChildren<Collider>(true))
        {
            // HashSet.Add returns false for a collider already paired, so each source collider is
            // ignored only once.
            if (collider == null || !_ignored.Add(collider))
                continue;
            foreach (var mine in _colliders)
                if (mine != null) Physics.IgnoreCollision(mine, collider, true);
        }
    }

    /// <summary>
    /// Called by the explosion patch when this grenade's own emitter spawns a blast.
    /// </summary>
    internal void Protect(ParticlePrefabExplosion? explosion)
    {
        if (_source == null && _sourceId != 0)
            _source = PhotonView.Find(_sourceId)?.transform;
        ProtectSource(explosion, _source, _source?.GetComponentInChildren<Enemy>(true));
    }

    private static void ProtectSource(ParticlePrefabExplosion? explosion, Transform? source, Enemy? enemy)
    {
        var cone = explosion?.HurtCollider;
        if (cone == null || source == null)
            return;
        // The source enemy becomes the blast's host, and each of the source's grab objects is
        // added to the ignore list so the blast spares it. Nothing changes when there is no hurt
        // collider or source.
        cone.enemyHost = enemy;
        foreach (var grab in source.GetComponentsInChildren<PhysGrabObject>(true))
            cone.ignoreObjects?.Add(grab);
    }

    internal static ParticlePrefabExplosion? Explode(Vector3 point, float size, Transform source,
        Enemy? enemy, int playerDamage = 50, int enemyDamage = 100)
    {
        // Builds the shared emitter from the grenade's explosion preset and the Resources
        // explosion prefab. If either is missing it returns null, and the next call tries again.
        if (_explosion is null)
        {
            var preset = Lorrato.MergedEnemyMod.Plugin.GetGrenadeItem()?.prefab?.Prefab?.GetComponentInChildren<ParticleScriptExplosion>(true);
            var prefab = Resources.Load<GameObject>("Effects/Part Prefab Explosion");
            if (preset?.explosionPreset is null || prefab is null)
                return null;
            var holder = new GameObject("Big Bang native grenade blast");
            // Survives scene loads, so later calls reuse it.
            Object.DontDestroyOnLoad(holder);
            _explosion = holder.AddComponent<ParticleScriptExplosion>();
            _explosion.explosionPreset = preset.explosionPreset;
            ExplosionPrefab.SetValue(_explosion, prefab);
        }
        var spawned = _explosion.Spawn(point, size, playerDamage, enemyDamage, 2f, false, false, 1f, 0f);
        ProtectSource(spawned, source, enemy);
        return spawned;
    }
}

[HarmonyPatch(typeof(ItemGrenade), "Start")]
internal static class BigBangRemoteBombPatch
{
    /// <summary>
    /// Runs before ItemGrenade.Start, so remote copies of a tagged grenade get a BigBangBomb before
    /// the native start logic runs.
    /// </summary>
    private static void Prefix(ItemGrenade __instance)
    {
        if (BigBangBomb.IsOurs(__instance) &&
            __instance.GetComponent<BigBangBomb>() == null)
            __instance.gameObject.AddComponent<BigBangBomb>();
    }
}

[HarmonyPatch]
internal static class BigBangBombEquipPatch
{
    private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(ItemEquippable), "RequestEquip");
        yield return AccessTools.Method(typeof(ItemEquippable), "RPC_RequestEquip");
    }

    /// <summary>
    /// Returning false skips equip requests for these grenades; every other item proceeds.
    /// </summary>
    private static bool Prefix(ItemEquippable __instance) => !BigBangBomb.IsOurs(__instance);
}

[HarmonyPatch(typeof(ItemEquippable), "RPC_UpdateItemState")]
internal static class BigBangBombEquipStatePatch
{
    /// <summary>
    /// For these grenades, state updates 1 and 2 are dropped and other states pass.
    /// </summary>
    private static bool Prefix(ItemEquippable __instance, int state) =>
        !BigBangBomb.IsOurs(__instance) || state is not 1 and not 2;
}

[HarmonyPatch(typeof(ItemToggle), "ToggleItem")]
internal static class BigBangBombTogglePatch
{
    /// <summary>
    /// For these grenades only a turn-on with a negative player on the host is allowed, matching
    /// the call made in Arm.
    /// </summary>
    private static bool Prefix(ItemToggle __instance, bool toggle, int player) =>
        !BigBangBomb.IsOurs(__instance) || toggle && player < 0 && World.Host;
}

[HarmonyPatch(typeof(ItemToggle), "ToggleItemRPC")]
internal static class BigBangBombToggleRpcPatch
{
    /// <summary>
    /// The RPC path applies the same rule but also requires the sender to be the master client.
    /// </summary>
    private static bool Prefix(ItemToggle __instance, bool toggle, int player,
        Photon.Pun.PhotonMessageInfo _info) =>
        !BigBangBomb.IsOurs(__instance) || toggle && player < 0 && SemiFunc.MasterOnlyRPC(_info);
}

[HarmonyPatch(typeof(ParticleScriptExplosion), "Spawn")]
internal static class BigBangBombExplosionPatch
{
    private static void Postfix(ParticleScriptExplosion __instance, ParticlePrefabExplosion __result)
    {
        // Applies source protection when the emitter sits under the object recorded in
        // BoomdayExplosion.Detonating and that object carries a BigBangBomb.
        var owner = BoomdayExplosion.Detonating;
        if (owner != null && __instance.transform.IsChildOf(owner.transform))
            owner.GetComponent<BigBangBomb>()?.Protect(__result);
    }
}

public sealed class BigBangDeath : MonoBehaviour
{
    private Lorrato.MutantEnemies.Mutations.BigBang? _source;
    private Transform? _model;
    /// <summary>
    /// Meshes baked from skinned renderers. This object owns them and frees them in OnDestroy;
    /// shared meshes are never added.
    /// </summary>
    private readonly List<Mesh> _baked = new();
    /// <summary>
    /// Filled only on the host; clients keep this empty.
    /// </summary>
    private readonly List<BigBangBomb> _bombs = new();
    private Vector3 _floor;
    private double _born;
    private bool _fired;
    private bool _settled;
    /// <summary>
    /// Supplied through ReleaseOrb, invoked once, then cleared.
    /// </summary>
    private Action? _reward;
    private Sound? _tell;
    private Sound? _collapse;
    private NativeSoundLoop? _fuseLoop;
    internal bool LastStandFired => _fired;
    internal bool Settled => _settled;
    internal int ModelCount { get; private set; }
    internal int BombCount => _bombs.Count;
    internal int LaunchedCount => _bombs.Count(b => b != null && b.Launched);

    internal static BigBangDeath Create(Lorrato.MutantEnemies.Mutations.BigBang source, Vector3 floor,
        double born)
    {
        var go = new GameObject("Big Bang last stand");
        // Lives in the dying enemy's scene rather than the active one.
        SceneManager.MoveGameObjectToScene(go, source.gameObject.scene);
        go.transform.position = floor;
        var controller = go.AddComponent<BigBangDeath>();
        controller._source = source;
        controller._floor = floor;
        controller._born = born;
        var model = new GameObject("Baked native raid skull");
        model.transform.SetParent(go.transform, false);
        controller._model = model.transform;
        // Copies only enabled renderers on active objects, excluding particle and line renderers.
        foreach (var renderer in source.OwnerRoot.GetComponentsInChildren<Renderer>(false))
        {
            if (!renderer.enabled || !renderer.gameObject.activeInHierarchy ||
                renderer is ParticleSystemRenderer or LineRenderer)
                continue;
            Mesh? mesh = null;
            // Skinned renderers are baked into a new mesh that freezes the current pose; plain
            // meshes are shared as they are.
            if (renderer is SkinnedMeshRenderer skinned)
            {
                mesh = new Mesh { name = "Big Bang death pose" };
                skinned.BakeMesh(mesh);
                controller._baked.Add(mesh);
            }
            else if (renderer.GetComponent<MeshFilter>() is { sharedMesh: { } shared })
                mesh = shared;
            if (mesh == null)
                continue;
            var copy = new GameObject("Native death mesh");
            copy.transform.SetParent(model.transform, false);
            copy.transform.position = renderer.transform.position;
            copy.transform.rotation = renderer.transform.rotation;
            // The parent chain is unscaled, so the world scale can be used as the local scale.
            copy.transform.localScale = renderer.transform.lossyScale;
            copy.AddComponent<MeshFilter>().sharedMesh = mesh;
            Renderer destination = copy.AddComponent<MeshRenderer>();
            destination.sharedMaterials = renderer.sharedMaterials;
            // Copying the property block keeps per-renderer overrides on the clone.
            MaterialPropertyBlock block = new();
            renderer.GetPropertyBlock(block);
            destination.SetPropertyBlock(block);
            destination.shadowCastingMode = renderer.shadowCastingMode;
            controller.ModelCount++;
            // Originals are hidden and recorded so their owner can restore them.
            source.DeathHiddenRenderers.Add(renderer);
            renderer.enabled = false;
        }
        var bang = source.GetComponent<EnemyBang>();
        controller._tell = NativeSounds.Variant("bigbang:death-fuse",
            () => bang.anim.soundExplosionTell, 0.6f, 1.3f);
        controller._collapse = NativeSounds.Variant("bigbang:death-collapse",
            () => bang.anim.soundDeathSFX, 0.6f, 1.3f);
        controller._fuseLoop = new NativeSoundLoop("bigbang:last-stand", () => bang.anim.soundFuseLoop);
        NativeSounds.Play(controller._tell, floor, 1f);
        var marker = new GameObject("Last stand warning");
        marker.transform.SetParent(go.transform, false);
        // The warning ring's radius is the enemy radius plus 13 and lasts 3 seconds, the length of
        // the shaking phase.
        marker.AddComponent<BigBangMarker>().Configure(floor, source.Radius + 13f, born, 3f, Vector3.zero,
            false);
        BigBangHud.NotifyMeltdown(floor, 6.5f);
        return controller;
    }

    /// <summary>
    /// The first reward given is kept and later ones are ignored.
    /// </summary>
    internal void ReleaseOrb(Action reward) => _reward ??= reward;

    private void Update()
    {
        var age = (float)(World.Now - _born);
        if (age < 3f)
        {
            // Shake amplitude rises from 0.03 at age 0 to 0.075 at age 3 while the model tips
            // forward up to 25 degrees.
            _fuseLoop?.Update(true, _floor + Vector3.up, 0.75f + age * 0.5f, 1.25f);
            var shake = 0.03f + age * 0.015f;
            _model!.localPosition = new Vector3(Mathf.Sin(age * 47f) * shake, 0f,
                Mathf.Cos(age * 41f) * shake);
            _model.localRotation = Quaternion.Euler(
                Mathf.SmoothStep(0f, 25f, age / 3f), 0f, Mathf.Sin(age * 24f) * (1.5f + age));
        }
        else
        {
            // The blast, shockwave and grenade ring fire once, on the first frame at or after 3
            // seconds.
            if (!_fired)
            {
                _fuseLoop?.Stop();
                _fired = true;
                NativeSounds.Play(_collapse, _floor, 1f);
                GameDirector.instance?.CameraShake?.ShakeDistance(11f, 8f, 26f, _floor, 0.7f);
                if (_source != null)
                {
                    BigBangBomb.Explode(_floor + Vector3.up * 1f, 1.8f, _source.OwnerRoot,
                        _source.GetComponent<Enemy>(), 55, 100);
                    var wave = new GameObject("Big Bang meltdown shockwave");
                    SceneManager.MoveGameObjectToScene(wave, gameObject.scene);
                    wave.AddComponent<BigBangShockwave>().Begin(_floor, 16f, 14f, 35, World.Now,
                        _source.OwnerRoot, _source.GetComponent<Enemy>());
                }
                if (World.Host && _source != null)
                {
                    // Twelve directions 30 degrees apart starting at 15: 15, 45, and so on up to
                    // 345.
                    for (int i = 0; i < 12; i++)
                    {
                        var direction = Quaternion.Euler(0f, i * 30f + 15f, 0f) * Vector3.forward;
                        var blocked = _floor + Vector3.up * 1.6f;
                        var bomb = _floor + Vector3.up * 1.6f + direction *
                            (_source.Radius + 0.35f);
                        // A spawn point with geometry between it and the centre is skipped, so
                        // fewer than twelve grenades may be thrown.
                        if (World.Blocked(blocked, bomb, _source.OwnerRoot))
                            continue;
                        // Each grenade goes out at 6.5 horizontally and 5 upward, with a 2.5
                        // second fuse.
                        var launched = BigBangBomb.Launch(bomb, direction * 6.5f + Vector3.up * 5f,
                            _source.OwnerRoot, 2.5f);
                        if (launched != null)
                            _bombs.Add(launched);
                    }
                }
            }
            // Over 0.9 seconds the model topples from 25 to 83 degrees and sinks by 0.5.
            _model!.localRotation = Quaternion.Euler(Mathf.SmoothStep(25f, 83f, (age - 3f) / .9f),
                0f, 0f);
            _model.localPosition = Vector3.down * Mathf.SmoothStep(0f, .5f, (age - 3f) / .9f);
            // Shrinks to nothing between 6 and 6.5 seconds; at 6.25 the scale is 0.5.
            if (age > 6f)
                _model.localScale = Vector3.one * Mathf.Clamp01(1f - (age - 6f) * 2f);
            // Clients settle at 6.5 seconds; the host also waits until every thrown grenade is
            // destroyed.
            if (age >= 6.5f && (!World.Host || _bombs.All(b => !b)))
                _settled = true;
        }
        // After 12 seconds any remaining grenades are destroyed so the sequence cannot hang.
        if (age > 12f && !_settled)
        {
            foreach (var bomb in _bombs)
                if (bomb)
                    bomb.GetComponent<PhysGrabObjectImpactDetector>().DestroyObject(false, true);
            _settled = true;
        }
        // The host stays alive until a reward is supplied; clients finish after 7 seconds once
        // settled.
        if (_settled && (World.Host ? _reward is not null : age > 7f))
        {
            var reward = _reward;
            _reward = null;
            reward?.Invoke();
            Destroy(gameObject);
        }
    }

    private void OnDestroy()
    {
        // Stops the fuse sound and frees only the baked meshes; shared meshes stay untouched.
        _fuseLoop?.Stop();
        foreach (var mesh in _baked)
            if (mesh != null) Destroy(mesh);
    }
}
