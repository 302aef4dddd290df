/*
 * Registers a networked copy of the native bomb thrower head and uses it as a short-lived death
 * head. After a scene load, Prepare retries registration for up to 30 seconds, and
 * EnsureRegistered reuses an existing registration or clones the native head from an enemy prefab.
 * The host spawns instances with seven items of instantiation data, binds them to the source enemy
 * and starts the native develop state a frame later, while clients bind from that data. Harmony
 * postfixes report the native spawn and explosion back, and the host removes each head 0.7 s after
 * exploding or 20 s after creation.
 */
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using System;
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace Lorrato.MutantEnemies.Core;

internal static class MeltdownDeathHeads
{
    internal const string Id = "lorrato.meltdown.death-head.v2";
    private static PrefabRef _prefab;
    private static Transform _templates;
    internal static void Install()
    {
        // Registration is attempted only until a prefab exists; later scene loads do nothing.
        SceneManager.sceneLoaded += ((scene, _) =>
        {
            if (_prefab == null) MutationSceneRoutines.Run(Prepare(), scene);
        });
    }
    private static IEnumerator Prepare()
    {
        // At most 120 attempts 0.25 s of real time apart, about 30 s in all.
        for (int i = 0; i < 120 && _prefab == null; i++)
        {
            if (EnsureRegistered()) yield break;
            yield return new WaitForSecondsRealtime(0.25f);
        }
    }
    internal static bool EnsureRegistered()
    {
        if (_prefab != null) return true;
        if (NetworkPrefabs.TryGetNetworkPrefabRef(Id, out PrefabRef existing)) { _prefab = existing; return true; }
        // Prefers enemy setups whose name or a spawn prefab name contains "Bomb", and otherwise
        // searches every setup for a thrower that has a head.
        EnemyBombThrower template = Enemies.AllEnemies.Where(setup => setup?.spawnObjects != null
            && (!string.IsNullOrEmpty(setup.name) && setup.name.IndexOf("Bomb", StringComparison.OrdinalIgnoreCase) >= 0
                || setup.spawnObjects.Any(p => !string.IsNullOrEmpty(p?.PrefabName) && p.PrefabName.IndexOf("Bomb", StringComparison.OrdinalIgnoreCase) >= 0)))
            .SelectMany(setup => setup.spawnObjects)
            .Select(entry => entry?.Prefab?.GetComponentInChildren<EnemyBombThrower>(true))
            .FirstOrDefault(enemy => enemy?.head != null)
            ?? Enemies.AllEnemies.SelectMany(setup => setup.spawnObjects)
                .Select(entry => entry?.Prefab?.GetComponentInChildren<EnemyBombThrower>(true))
                .FirstOrDefault(enemy => enemy?.head != null);
        if (template?.head == null) return false;
        if (_templates == null)
        {
            // The anchor stays inactive and survives scene loads, so the template copy persists
            // without running in the scene.
            GameObject anchor = new GameObject("Meltdown inactive native head templates");
            anchor.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(anchor);
            _templates = anchor.transform;
        }
        GameObject copy = UnityEngine.Object.Instantiate(template.head.gameObject, _templates, false);
        copy.name = Id;
        copy.SetActive(true);
        // The native head logic is disabled in the template; each instance enables it through Bind
        // or Launch.
        copy.GetComponent<EnemyBombThrowerHead>().enabled = false;
        copy.AddComponent<MeltdownDeathHead>();
        _prefab = NetworkPrefabs.RegisterNetworkPrefab(Id, copy);
        if (_prefab == null)
        {
            UnityEngine.Object.Destroy(copy);
            // A failed registration destroys the copy and throws instead of returning false.
            throw new InvalidOperationException("Meltdown native death-head registration failed.");
        }
        return true;
    }
    internal static MeltdownDeathHead Spawn(EnemyBombThrower source, Vector3 at, Quaternion rotation)
    {
        // Returns null on clients, when no prefab can be registered, or when spawning fails.
        if (!World.Host || !EnsureRegistered()) return null;
        PhotonView view = source.GetComponent<PhotonView>();
        Vector3 scale = _prefab.Prefab.transform.localScale;
        GameObject instance = NetworkPrefabs.SpawnNetworkPrefab(_prefab, at, rotation, 0,
            new object[] { scale.x, scale.y, scale.z, Id, view != null ? view.ViewID : 0, at, rotation });
        if (instance == null) return null;
        instance.SetActive(true);
        MeltdownDeathHead head = instance.GetComponent<MeltdownDeathHead>();
        // Bind ignores calls once a source is set, so binding here and from the instantiation
        // callback binds only once.
        head.Bind(source, at, rotation);
        return head;
    }
}

/// <summary>Networked copy of the native bomb thrower head, launched by the host and removed
/// shortly after its native explosion.</summary>
[DefaultExecutionOrder(-1000)]
public sealed class MeltdownDeathHead : MonoBehaviour, IPunInstantiateMagicCallback
{
    internal EnemyBombThrowerHead Head { get; private set; }
    internal EnemyBombThrower Source { get; private set; }
    internal bool Launched { get; private set; }
    internal bool Exploded { get; private set; }
    private PhysGrabObject _body;
    private Vector3 _spawn; private Quaternion _rotation;
    private bool _started, _corrected; private float _expires, _removeAt;
    private void Awake()
    {
        Head = GetComponent<EnemyBombThrowerHead>();
        _body = GetComponent<PhysGrabObject>();
        Head.enabled = false;
        // A head removes itself 20 s after Awake even if it never explodes.
        _expires = Time.time + 20f;
    }
    public void OnPhotonInstantiate(PhotonMessageInfo info)
    {
        PhotonView view = GetComponent<PhotonView>();
        var data = view.InstantiationData;
        // Binds only when the view is a room view sent by the master client, all seven items have
        // the expected types, the id matches and the position is finite.
        if (!view.IsRoomView || !SemiFunc.MasterOnlyRPC(info)
            || data == null || data.Length != 7 || !(data[3] as string == MeltdownDeathHeads.Id)
            || !(data[4] is int sourceView) || !(data[5] is Vector3 position)
            || !(data[6] is Quaternion rotation) || !World.Finite(position)) return;
        var source = PhotonView.Find(sourceView)?.GetComponent<EnemyBombThrower>();
        if (source != null) Bind(source, position, rotation);
    }
    internal void Bind(EnemyBombThrower source, Vector3 position, Quaternion rotation)
    {
        if (Source != null) return;
        Source = source; _spawn = position; _rotation = rotation;
        Head.controller = source;
        // Clients run the native head at once; the host enables it one frame later in Launch.
        Head.enabled = !World.Host;
        GetComponent<PhotonView>()?.RefreshRpcMonoBehaviourCache();
        if (World.Host && !_started) { _started = true; StartCoroutine(Launch()); }
    }
    private IEnumerator Launch()
    {
        yield return null;
        // Stops if the head was destroyed, host authority is gone, or there is no bound source or
        // rigidbody.
        if (this == null || !World.Host || Source == null || _body?.rb == null) yield break;
        Launched = true;
        Head.enabled = true;
        Head.UpdateState(EnemyBombThrowerHead.State.Develop);
    }
    internal void AfterNativeSpawn()
    {
        // Runs once on the host after the native spawn state, putting the body back at the
        // recorded spawn pose.
        if (!World.Host || !Launched || _corrected) return;
        _corrected = true;
        _body.Teleport(_spawn, _rotation);
    }
    internal void AfterNativeExplosion()
    {
        if (!Exploded) { Exploded = true; _removeAt = Time.time + 0.7f; }
    }
    private void Update()
    {
        if (!World.Host) return;
        // && binds before ||, so removal happens 0.7 s after the explosion or once the 20 s
        // lifetime ends.
        if (Exploded && Time.time >= _removeAt || Time.time > _expires)
        {
            if (SemiFunc.IsMultiplayer()) PhotonNetwork.Destroy(gameObject);
            else UnityEngine.Object.Destroy(gameObject);
        }
    }
}

[HarmonyPatch(typeof(EnemyBombThrowerHead), "StateSpawn")]
internal static class MeltdownNativeHeadSpawnPatch
{
    private static void Postfix(EnemyBombThrowerHead __instance)
    {
        __instance.GetComponent<MeltdownDeathHead>()?.AfterNativeSpawn();
    }
}

[HarmonyPatch(typeof(EnemyBombThrowerHead), "ExplodeRPC")]
internal static class MeltdownNativeHeadExplosionPatch
{
    private static void Postfix(EnemyBombThrowerHead __instance, PhotonMessageInfo _info)
    {
        // In multiplayer only an explosion RPC from the master client counts; offline every call
        // does.
        if (!SemiFunc.IsMultiplayer() || SemiFunc.MasterOnlyRPC(_info))
            __instance.GetComponent<MeltdownDeathHead>()?.AfterNativeExplosion();
    }
}
