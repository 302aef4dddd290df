/*
 * Drives a spawned battery crystal item and overrides how crystals hand charge to other batteries.
 * Start waits until the item has an instance name, then on the host applies the charge queued by
 * the spawner, stops the battery from draining or being recharged, and sets Initialized.
 * LateUpdate tints the crystal mesh and item light by the charge fraction. The Harmony prefix
 * takes over TransferCharge for crystals only and refuses transfers until Initialized is set.
 */
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace Lorrato.MutantEnemies.Core;

public sealed class BatteryCrystal : MonoBehaviour
{
    internal bool Initialized;
    /// <summary>
    /// -1 means there is no charge left to apply; a spawner sets this before activating the object.
    /// </summary>
    internal float PendingCharge = -1f;
    private ItemBattery? _battery;
    private MeshRenderer? _model;
    private Light? _itemLight;
    private readonly MaterialPropertyBlock _tint = new();

    private IEnumerator Start()
    {
        _battery = GetComponent<ItemBattery>();
        var attributes = GetComponent<ItemAttributes>();
        while (string.IsNullOrEmpty(Native.ItemInstanceName?.GetValue(attributes) as string)) yield return null;

        if (SemiFunc.IsMasterClientOrSingleplayer() && PendingCharge >= 0f)
        {
            // Life is zeroed first, so only the queued amount is received, not the prefab's
            // starting charge.
            _battery.SetBatteryLife(0);
            _battery.ReceiveCharge(PendingCharge);
            // Reset so the queued charge is never applied a second time.
            PendingCharge = -1f;
        }
        _battery.autoDrain = false;
        _battery.isUnchargable = true;
        _model = transform.Find("Recovered battery crystal")?.GetComponent<MeshRenderer>();
        _itemLight = GetComponent<ItemLight>()?.itemLight;
        Initialized = true;
    }

    private void LateUpdate()
    {
        if (_battery == null) return;
        // batteryLife runs from 0 to 100, so a life of 40 gives a fraction of 0.4.
        float fraction = Mathf.Clamp01(_battery.batteryLife / 100f);
        if (_model != null) CrystalModel.Tint(_model, _tint, fraction);
        if (_itemLight != null) _itemLight.color = CrystalModel.ChargeColor * fraction;
    }
}

[HarmonyPatch(typeof(ItemBattery), "TransferCharge")]
internal static class BatteryCrystalTransferPatch
{
    private static readonly System.Func<ItemBattery, ItemBattery, bool>
        CanTransfer = AccessTools.MethodDelegate<System.Func<ItemBattery, ItemBattery, bool>>(Native.BatteryCanTransfer);
    private static readonly System.Action<ItemBattery, float, float>
        Drain = AccessTools.MethodDelegate<System.Action<ItemBattery, float, float>>(Native.BatteryDrain);
    /// <summary>
    /// Non-crystal batteries run the original method; for crystals the original never runs, and
    /// __result stays 0 when a transfer is refused.
    /// </summary>
    private static bool Prefix(ItemBattery __instance, ItemBattery _target, float _chargeRate, ref float __result)
    {
        if (__instance.GetComponent<BatteryCrystal>() == null) return true;
        __result = 0;
        if (!__instance.GetComponent<BatteryCrystal>().Initialized ||
            !SemiFunc.IsMasterClientOrSingleplayer() || SemiFunc.RunIsShop() ||
            !CanTransfer(__instance, _target) || float.IsNaN(_chargeRate) ||
            float.IsInfinity(_chargeRate) || _chargeRate <= 0f || Time.deltaTime <= 0f)
            return false;
        // Example: rate 10 and deltaTime 0.02 give 0.4, capped by the crystal's remaining life and
        // the target's headroom, so a target at 99.8 takes only 0.2.
        float amount = Mathf.Min(_chargeRate * 2f * Time.deltaTime, __instance.batteryLife, 100f - _target.batteryLife);
        if (amount <= 0) return false;
        __result = _target.ReceiveCharge(amount);
        // Drain is passed half of the amount the target reports receiving.
        Drain(__instance, __result * 0.5f, 1f);
        return false;
    }
}
