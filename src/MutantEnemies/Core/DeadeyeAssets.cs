/*
 * Registers one Deadeye field network prefab and spawns it from the host for a hunter. The
 * hunter's view id, clamped damage and enemy slot travel as instantiation data and are also bound
 * locally.
 */
namespace Lorrato.MutantEnemies.Core {
using System;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using Object = UnityEngine.Object;

internal static class DeadeyeAssets {
    internal const string FieldId = "lorrato.deadeye.field.v2";
    private static PrefabRef _prefab;

    internal static void Install() {
        // Later calls return early. The holder stays inactive and persists across scene loads, and
        // a failed registration throws.
        if (_prefab != null) return;
        var holder = new GameObject("Deadeye inactive network templates");
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);
        var prefab = new GameObject(FieldId);
        prefab.transform.SetParent(holder.transform, false);
        prefab.AddComponent<PhotonView>();
        prefab.AddComponent<DeadeyeField>();
        _prefab = NetworkPrefabs.RegisterNetworkPrefab(FieldId, prefab)
            ?? throw new InvalidOperationException("Deadeye field network registration failed.");
    }

    internal static DeadeyeField Create(EnemyHunter hunter) {
        // Only the host may call this. A missing PhotonView gives view id 0, and damage is clamped
        // to 1..100000, so 0 becomes 1.
        if (!World.Host) throw new InvalidOperationException("Only the host may create a Deadeye field.");
        Install();
        var viewId = hunter.GetComponent<PhotonView>()?.ViewID ?? 0;
        var damage = Mathf.Clamp(hunter.hurtCollider.playerDamage, 1, 100000);
        var slot = SemiFunc.EnemyGetIndex(hunter.GetComponent<Enemy>());
        var instance = NetworkPrefabs.SpawnNetworkPrefab(_prefab, hunter.transform.position, Quaternion.identity, 0,
            new object[] { "deadeye2", viewId, damage, slot });
        if (instance == null) throw new InvalidOperationException("Deadeye field spawn failed.");
        instance.SetActive(true);
        var field = instance.GetComponent<DeadeyeField>();
        // The field is bound to the enemy's parent transform, not to the hunter component's own
        // transform.
        field.Bind(viewId, damage, slot, hunter.GetComponentInParent<EnemyParent>().transform);
        return field;
    }
}
}
