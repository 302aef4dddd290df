/*
 * Creates and registers the Battery Crystal item by cloning an existing recharge-orb item and its
 * prefab, and spawns crystals that carry a given charge. Registration is retried after each scene
 * load until it succeeds, and the result is cached in _item. The cloned prefab lives under an
 * inactive, persistent holder, gets a crystal model, colours and a capped light, and receives a
 * BatteryCrystal component. Drop splits a charge into crystals of at most 100 each and keeps
 * spawning them while this client remains the host.
 */
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using REPOLib.Modules;
using Object = UnityEngine.Object;

namespace Lorrato.MutantEnemies.Core;

internal static class BatteryCrystalAssets
{
    private static Item? _item;
    private static Transform? _templates;

    internal static void Install()
    {
        // Prefab surgery belongs after active catalogues have settled. Level
        // routines bypass a deactivated persistent host behind the loading screen.
        SceneManager.sceneLoaded += (scene, _) =>
        {
            // Each scene load starts another attempt until an item has been registered.
            if (_item == null) MutationSceneRoutines.Run(Prepare(), scene);
        };
    }

    private static IEnumerator Prepare()
    {
        // Up to 120 attempts spaced 0.25 s in real time, about 30 s per scene load.
        for (int attempt = 0; attempt < 120 && _item == null; attempt++)
        {
            EnsureRegistered();
            if (_item == null) yield return new WaitForSecondsRealtime(0.25f);
        }
    }

    internal static bool EnsureRegistered()
    {
        if (_item != null) return true;
        // The first search prefers items whose name or prefab name contains "Orb", or whose prefab
        // name contains "Battery"; both searches need an ItemOrbBattery and skip prefabs that
        // already carry BatteryCrystal, so a clone never becomes the source.
        Item? source = Items.AllItems.FirstOrDefault(i => i?.prefab is { } prefab &&
            ((!string.IsNullOrEmpty(i.name) && i.name.IndexOf("Orb", System.StringComparison.OrdinalIgnoreCase) >= 0) ||
             (!string.IsNullOrEmpty(prefab.PrefabName) && prefab.PrefabName.IndexOf("Orb", System.StringComparison.OrdinalIgnoreCase) >= 0) ||
             (!string.IsNullOrEmpty(prefab.PrefabName) && prefab.PrefabName.IndexOf("Battery", System.StringComparison.OrdinalIgnoreCase) >= 0)) &&
            prefab.Prefab != null && prefab.Prefab.GetComponent<ItemOrbBattery>() != null && prefab.Prefab.GetComponent<BatteryCrystal>() == null);
        source ??= Items.AllItems.FirstOrDefault(i => i?.prefab?.Prefab != null &&
            i.prefab.Prefab.GetComponent<ItemOrbBattery>() != null && i.prefab.Prefab.GetComponent<BatteryCrystal>() == null);
        if (source == null) return false;
        // Clones parented under this inactive holder stay dormant; SetActive(true) on the clone
        // only sets its own flag, so instances spawned from it start active.
        if (_templates == null)
        {
            var holder = new GameObject("Mutant inactive item templates");
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
            _templates = holder.transform;
        }
        var prefabObject = Object.Instantiate(source.prefab.Prefab, _templates, false);
        prefabObject.name = "Item Mutant Battery Crystal";
        prefabObject.SetActive(true);

        // The item and its value asset are cloned before they are edited, so the source item's
        // data is left unchanged.
        var item = Object.Instantiate(source);
        item.name = prefabObject.name;
        item.itemName = "Battery Crystal";
        MutantLanguage.ItemName(item, "Battery Crystal", "Recovered Power Leech charge. Hold and activate next to battery tools to recharge them. Finite charge; cannot be refilled.");
        item.disabled = true;
        item.maxAmount = 0;
        item.maxAmountInShop = 0;
        item.maxPurchase = false;
        item.value = Object.Instantiate(source.value);
        item.value.valueMin = item.value.valueMax = 0;
        var attributes = prefabObject.GetComponent<ItemAttributes>();
        attributes.item = item;

        var body = prefabObject.GetComponent<PhysGrabObject>();
        Vector3 origin = body != null ? prefabObject.transform.TransformPoint(body.midPointOffset) : prefabObject.transform.position;

        // When the crystal model is built, every other mesh renderer is hidden except the new
        // crystal, battery visuals and anything under "sphere effect".
        if (CrystalModel.TryCreate(prefabObject.transform, origin))
        {
            // Only the visible recharge casing is replaced. The
            // Orb effect is the item's native charge light and stays tied
            // to real battery charge.
            var native = prefabObject.transform.Find("sphere effect");
            foreach (var renderer in prefabObject.GetComponentsInChildren<MeshRenderer>(true))
                if (renderer.name != "Recovered battery crystal" &&
                    renderer.GetComponentInParent<BatteryVisualLogic>() == null &&
                    !(native != null && renderer.transform.IsChildOf(native))) renderer.enabled = false;
        }
        else
        {
            Log.Warn("[PowerLeech] Native power crystal mesh unavailable. Using the visible Recharge Orb model.");
        }

        // The colour preset is cloned for the same reason before its colours are changed.
        var colors = Object.Instantiate(item.colorPreset);
        colors.colorMain = CrystalModel.ChargeColor;
        colors.colorLight = CrystalModel.ChargeHighlight;
        colors.colorDark = new Color(0.035f, 0.20f, 0.24f);
        item.colorPreset = colors;
        Light? leechLight = prefabObject.GetComponent<ItemLight>()?.itemLight;
        // Range is capped at 1.4 and intensity at 0.7; values already lower are kept.
        if (leechLight != null) { leechLight.range = Mathf.Min(leechLight.range, 1.4f); leechLight.intensity = Mathf.Min(leechLight.intensity, 0.7f); }

        // The native recharge orb already implements held conversion,
        // network sync and inventory behaviour.
        var battery = prefabObject.GetComponent<ItemBattery>();
        battery.autoDrain = false;
        battery.isUnchargable = true;
        prefabObject.AddComponent<BatteryCrystal>();

        // _item is assigned only after registration succeeds; a null result throws instead.
        PrefabRef? prefab = Items.RegisterItem(attributes);
        if (prefab == null) throw new System.InvalidOperationException("Could not register the battery crystal");
        item.prefab = prefab;
        _item = item;
        Log.Info("[PowerLeech] Registered modelled Battery Crystal using native Recharge Orb controls, inventory and battery sync.");
        return true;
    }

    internal static void Drop(Vector3 position, float charge)
    {
        // Only the host drops crystals, and NaN, infinite or non-positive charges are ignored.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || float.IsNaN(charge) ||
            float.IsInfinity(charge) || charge <= 0) return;
        // If spawning is refused, keep retrying while still the host.
        MutationSceneRoutines.Run(DropWhenReady(position, charge));
    }

    private static IEnumerator DropWhenReady(Vector3 position, float charge)
    {
        int index = 0;
        // Splits the charge into crystals of at most 100 each, so 250 becomes 100, 100 and 50.
        while (charge > 0.0001f)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) yield break;
            float amount = Mathf.Min(100f, charge);
            // The first crystal spawns at position; later ones sit 0.22 out on a ring, each 2.4
            // radians further round, with a small lift.
            float angle = index * 2.4f;
            Vector3 offset = new(Mathf.Cos(angle), 0.2f, Mathf.Sin(angle));
            bool spawned = false;
            try
            {
                if (EnsureRegistered())
                {
                    var crystal = NetworkPrefabs.SpawnNetworkPrefab(_item!.prefab!, position + (index == 0 ? Vector3.zero : offset * 0.22f), Quaternion.identity);
                    if (crystal != null)
                    {
                        // Set before activation so BatteryCrystal.Start sees the queued charge.
                        crystal.GetComponent<BatteryCrystal>().PendingCharge = amount;
                        crystal.SetActive(true);
                        spawned = true;
                    }
                }
            }
            catch (System.Exception exception) { Log.Warn("[PowerLeech] Battery crystal spawn will retry: " + exception.Message); }
            // A failed spawn retries the same amount after 1 s without advancing index, and the
            // loop stops once this client is no longer the host.
            if (!spawned) { yield return new WaitForSecondsRealtime(1f); continue; }
            charge -= amount;
            index++;
        }
    }
}
