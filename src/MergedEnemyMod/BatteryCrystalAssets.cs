/*
 * Creates a Battery Crystal item by cloning the first registered item that has an ItemOrbBattery
 * and no BatteryCrystal. It hides the clone's model, adds mutation art, and registers the result
 * through REPOLib. Registration is retried from scene loads, and from drops, until it succeeds.
 * The host spawns crystals carrying a given charge, and the BatteryCrystal component applies that
 * charge once the item has its instance name. Two Harmony prefixes replace TransferCharge for
 * crystals and skip their battery Update in the shop.
 */
using System.Collections;
using System.Linq;
using HarmonyLib;
using Lorrato.MutantEnemies.Core;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Lorrato.MergedEnemyMod;

internal static class BatteryCrystalAssets
{
    /// <summary>
    /// Stays null until registration has fully succeeded. Every retry path checks this field.
    /// </summary>
    static Item _item;
    /// <summary>
    /// Parent kept inactive for the whole game, so cloned templates placed under it stay inactive
    /// in the hierarchy even after SetActive(true).
    /// </summary>
    static Transform _templates;

    internal static void Install()
    {
        // Each scene load starts a retry routine only while the crystal is still unregistered.
        SceneManager.sceneLoaded += (scene, _) => { if (_item == null) MutationSceneRoutines.Run(Prepare(), scene); };
    }

    static IEnumerator Prepare()
    {
        // Up to 120 attempts 0.25 s apart, about 30 s of real time per scene load.
        for (int attempt = 0; attempt < 120 && _item == null; attempt++)
        {
            EnsureRegistered();
            if (_item == null) yield return new WaitForSecondsRealtime(0.25f);
        }
    }

    internal static bool EnsureRegistered()
    {
        if (_item != null) return true;
        // Excluding BatteryCrystal keeps the search from matching an already registered crystal.
        var recharge = REPOLib.Modules.Items.AllItems.FirstOrDefault(i =>
            i?.prefab?.Prefab != null &&
            i.prefab.Prefab.GetComponent<ItemOrbBattery>() != null &&
            i.prefab.Prefab.GetComponent<BatteryCrystal>() == null);
        if (recharge == null) return false;
        if (_templates == null)
        {
            var host = new GameObject("Mutant inactive item templates");
            host.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(host);
            _templates = host.transform;
        }
        // The clone is created under the inactive host. SetActive(true) only sets its own flag, so
        // it becomes active in instances spawned from it.
        var prefab = UnityEngine.Object.Instantiate(recharge.prefab.Prefab, _templates, false);
        prefab.name = "Item Mutant Battery Crystal";
        prefab.SetActive(true);
        // The definition and its value object are copied, so these edits never change the recharge
        // item they came from.
        var definition = UnityEngine.Object.Instantiate(recharge);
        definition.name = prefab.name;
        definition.itemName = "Battery Crystal";
        definition.itemNameLocalized = null;
        definition.description = "Recovered Power Leech charge. Hold and activate next to battery tools to recharge them. Finite charge; cannot be refilled.";
        definition.disabled = true;
        definition.maxAmount = 0;
        definition.maxAmountInShop = 0;
        definition.maxPurchase = false;
        definition.value = UnityEngine.Object.Instantiate(recharge.value);
        definition.value.valueMin = definition.value.valueMax = 0f;
        var attributes = prefab.GetComponent<ItemAttributes>();
        attributes.item = definition;
        var glow = prefab.transform.Find("sphere effect");
        // Hides every mesh renderer except those under the "sphere effect" child and those under a
        // BatteryVisualLogic. The glow and the battery indicator stay visible.
        foreach (var renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
        {
            if (glow != null && renderer.transform.IsChildOf(glow)) continue;
            if (renderer.GetComponentInParent<BatteryVisualLogic>() == null) renderer.enabled = false;
        }
        var physics = prefab.GetComponent<PhysGrabObject>();
        // Places the art at the physics midpoint when a PhysGrabObject exists, otherwise at the
        // prefab origin.
        var mesh = physics != null ? prefab.transform.TransformPoint(physics.midPointOffset) : prefab.transform.position;
        MutationArt.Create("batteryCrystal", prefab.transform, mesh, new Vector3(0.45f, 0.6f, 0.45f), PowerLeechFusion.AuraColor);
        var battery = prefab.GetComponent<ItemBattery>();
        // The same two settings are applied again in BatteryCrystal.Start on each spawned
        // instance.
        battery.autoDrain = false;
        battery.isUnchargable = true;
        prefab.AddComponent<BatteryCrystal>();
        definition.prefab = REPOLib.Modules.Items.RegisterItem(attributes);
        // The exception is thrown before _item is set, so a later call tries the whole
        // registration again.
        if (definition.prefab == null) throw new System.InvalidOperationException("Could not register the battery crystal");
        _item = definition;
        Plugin.Log.LogInfo("[PowerLeech] Registered modelled Battery Crystal using native Recharge Orb controls, inventory and battery sync.");
        return true;
    }

    internal static void Drop(Vector3 position, float charge)
    {
        // Only the host or single player drops crystals. Non-finite or non-positive charge is
        // ignored.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || float.IsNaN(charge) || float.IsInfinity(charge) || charge <= 0f) return;
        MutationSceneRoutines.Run(DropWhenReady(position, charge));
    }

    static IEnumerator DropWhenReady(Vector3 position, float charge)
    {
        // Splits the charge into crystals of at most 100 each. For example, 250 becomes 100, 100
        // and 50. The first crystal spawns at the position and later ones 0.22 out, each turned by
        // another 2.4 rad. A failed spawn waits 1 s and retries the same chunk without reducing
        // the charge. The loop stops if this client stops being host.
        int index = 0;
        while (charge > 0.0001f)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) yield break;
            float value = Mathf.Min(100f, charge);
            float angle = index * 2.4f;
            Vector3 offset = new Vector3(Mathf.Cos(angle), 0.2f, Mathf.Sin(angle)) * (index == 0 ? 0f : 0.22f);
            bool spawned = false;
            try
            {
                if (EnsureRegistered())
                {
                    var prefab = REPOLib.Modules.NetworkPrefabs.SpawnNetworkPrefab(_item.prefab, position + offset, Quaternion.identity);
                    if (prefab != null)
                    {
                        // Set before SetActive(true) so that Start finds the charge waiting.
                        prefab.GetComponent<BatteryCrystal>().PendingCharge = value;
                        prefab.SetActive(true);
                        spawned = true;
                    }
                }
            }
            catch (System.Exception exception) { Plugin.Log.LogWarning("[PowerLeech] Battery crystal spawn will retry: " + exception.Message); }
            if (!spawned) { yield return new WaitForSecondsRealtime(1f); continue; }
            charge -= value;
            index++;
        }
    }
}

public sealed class BatteryCrystal : MonoBehaviour
{
    /// <summary>
    /// Read by the transfer patch. No charge moves until Start has finished.
    /// </summary>
    internal bool Initialized;
    /// <summary>
    /// Negative means no charge is waiting to be applied.
    /// </summary>
    internal float PendingCharge = -1f;
    ItemBattery _battery;
    MeshRenderer _model;
    readonly MaterialPropertyBlock _tint = new();

    IEnumerator Start()
    {
        _battery = GetComponent<ItemBattery>();
        var attributes = GetComponent<ItemAttributes>();
        while (string.IsNullOrEmpty(ReworkAccess.Read(attributes, "instanceName", ""))) yield return null;
        if (SemiFunc.IsMasterClientOrSingleplayer() && PendingCharge >= 0f)
        {
            // Zeroing first makes battery life equal the pending value. Resetting to -1 applies it
            // only once.
            _battery.SetBatteryLife(0);
            _battery.ReceiveCharge(PendingCharge);
            PendingCharge = -1f;
        }
        _battery.autoDrain = false;
        _battery.isUnchargable = true;
        // The renderer to tint is found by name. If none matches, LateUpdate does nothing.
        _model = GetComponentsInChildren<MeshRenderer>(true).FirstOrDefault(r => r.name == "Mutant art - batteryCrystal");
        Initialized = true;
    }

    void LateUpdate()
    {
        if (_model == null || _battery == null) return;
        // Battery life is scaled from 0 to 100 into 0 to 1, so 50 tints halfway between dark
        // grey-blue and white.
        float full = Mathf.Clamp01(_battery.batteryLife / 100f);
        MutationArt.Tint(_model, _tint, Color.Lerp(new Color(0.22f, 0.28f, 0.3f), Color.white, full));
    }
}

[HarmonyPatch(typeof(ItemBattery), nameof(ItemBattery.TransferCharge))]
static class BatteryCrystalTransferPatch
{
    /// <summary>
    /// Private ItemBattery methods are bound once as delegates, so each call avoids reflection.
    /// </summary>
    static readonly System.Func<ItemBattery, ItemBattery, bool> CanTransfer =
        AccessTools.MethodDelegate<System.Func<ItemBattery, ItemBattery, bool>>(
            AccessTools.Method(typeof(ItemBattery), "CanTransferChargeTo"));
    static readonly System.Action<ItemBattery, float, float> Drain =
        AccessTools.MethodDelegate<System.Action<ItemBattery, float, float>>(
            AccessTools.Method(typeof(ItemBattery), "DrainContinuous"));

    /// <summary>
    /// Returning false skips the original TransferCharge for crystals. Other batteries return true
    /// and run it unchanged. Every rejected case reports 0 transferred.
    /// </summary>
    static bool Prefix(ItemBattery __instance, ItemBattery _target, float _chargeRate, ref float __result)
    {
        var crystal = __instance.GetComponent<BatteryCrystal>();
        if (crystal == null) return true;
        __result = 0f;
        if (!crystal.Initialized || !SemiFunc.IsMasterClientOrSingleplayer() || SemiFunc.RunIsShop() ||
            !CanTransfer(__instance, _target) || float.IsNaN(_chargeRate) || float.IsInfinity(_chargeRate) ||
            _chargeRate <= 0f || Time.deltaTime <= 0f) return false;
        // Limited by twice the rate over this frame, by the crystal's own charge, and by the
        // target's headroom below 100. For example, rate 10 at 0.02 s gives 0.4, cut to 0.3 if the
        // crystal holds only 0.3.
        float amount = Mathf.Min(_chargeRate * 2f * Time.deltaTime, __instance.batteryLife, 100f - _target.batteryLife);
        if (amount <= 0f) return false;
        __result = _target.ReceiveCharge(amount);
        // DrainContinuous is given half of what the target reported receiving.
        Drain(__instance, __result * 0.5f, 1f);
        return false;
    }
}

[HarmonyPatch(typeof(ItemBattery), "Update")]
static class BatteryCrystalShopFinitePatch
{
    /// <summary>
    /// Skips ItemBattery.Update for crystals while the run is in the shop. Other batteries always
    /// run it.
    /// </summary>
    static bool Prefix(ItemBattery __instance) => __instance.GetComponent<BatteryCrystal>() == null || !SemiFunc.RunIsShop();
}
