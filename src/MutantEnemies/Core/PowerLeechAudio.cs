/*
 * Builds named sound variants from existing game sounds and plays them at world positions for the
 * leech's events: latch, warning, shot, cancel and death. Each variant is fetched through
 * NativeSounds.Variant by a string key and a source getter, and each event method plays one or two
 * variants at the given point. Hum tries a primary source and then a fallback, HumPitch maps
 * charge onto pitch, and Describe runs every lookup before reporting each key's status.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Lorrato.MutantEnemies.Core;

/// <summary>
/// Palette of stolen electric warmth rather than reused enemy pitch sets.
/// </summary>
internal static class PowerLeechAudio
{
    internal static Sound HumTemplate() => NativeSounds.Variant("leech.hum", () => NativeSounds.ItemPart<ItemStaffTorque>()?.chargeUpSoundLoop, 0.55f, 0.75f);
    internal static Sound HumFallback() =>
        NativeSounds.Variant("leech.hum.fallback", () => NativeSounds.EnemyPart<EnemyFloaterAnim>()?.sfxChargeAttackLoop, 1.6f, 0.4f);

    /// <summary>
    /// The fallback is used only when the template lookup yields null. Describe relies on the two
    /// separate keys to tell these cases apart.
    /// </summary>
    internal static Sound Hum() => HumTemplate() ?? HumFallback();
    private static Sound Latch() => NativeSounds.Variant("leech.latch", () => NativeSounds.ItemPart<ItemStaffTorque>()?.lightning01Sound, 1.7f, 0.35f);
    private static Sound WarnCharge() => NativeSounds.Variant("leech.warn.charge", () => NativeSounds.ItemPart<ItemStaffTorque>()?.chargeUpSound, 1.2f, 0.9f);
    private static Sound WarnBeep() => NativeSounds.Variant("leech.warn.beep", () => NativeSounds.Asset(static a => a.batteryLowWarning), 0.8f, 0.8f);
    private static Sound ShotCrack() => NativeSounds.Variant("leech.shot.crack", () => NativeSounds.ItemPart<ItemStaffTorque>()?.lightning01Sound, 0.75f, 1f);
    private static Sound ShotDrain() => NativeSounds.Variant("leech.shot.drain", () => NativeSounds.Asset(static a => a.batteryDrainSound), 0.6f, 1f);
    private static Sound Fizzle() => NativeSounds.Variant("leech.fizzle", () => NativeSounds.Asset(static a => a.batteryDrainSound), 0.45f, 0.7f);
    private static Sound Discharge() => NativeSounds.Variant("leech.discharge", () => NativeSounds.ItemPart<ItemMineStun>()?.soundElectricity, 0.65f, 1f);
    private static Sound CrystalChime() => NativeSounds.Variant("leech.crystal", () => NativeSounds.Asset(static a => a.batteryChargeSound), 1.45f, 1f);

    internal static void Latched(Vector3 battery) => NativeSounds.Play(Latch(), battery);
    internal static void Warning(Vector3 origin)
    {
        NativeSounds.Play(WarnCharge(), origin);
        NativeSounds.Play(WarnBeep(), origin);
    }
    internal static void Shot(Vector3 origin)
    {
        NativeSounds.Play(ShotCrack(), origin);
        NativeSounds.Play(ShotDrain(), origin);
    }
    internal static void Cancelled(Vector3 origin) => NativeSounds.Play(Fizzle(), origin);
    internal static void Died(Vector3 origin)
    {
        NativeSounds.Play(Discharge(), origin);
        NativeSounds.Play(CrystalChime(), origin);
    }
    /// <summary>
    /// Charge is divided by 300 and clamped before interpolating. Zero or less gives 0.85, 150
    /// gives 1.1, and 300 or more gives 1.35.
    /// </summary>
    internal static float HumPitch(float charge) => Mathf.Lerp(0.85f, 1.35f, Mathf.Clamp01(charge / 300f));

    /// <summary>Resolves every named source and reports which ones fell back or are missing.</summary>
    internal static string Describe()
    {
        // Each factory is called first so that its key has been looked up before Resolved is asked
        // about it. The returned sounds are discarded.
        Hum();
        Latch();
        WarnCharge();
        WarnBeep();
        ShotCrack();
        ShotDrain();
        Fizzle();
        Discharge();
        CrystalChime();
        string[] names =
        {
            "leech.hum", "leech.latch", "leech.warn.charge", "leech.warn.beep", "leech.shot.crack",
            "leech.shot.drain", "leech.fizzle", "leech.discharge", "leech.crystal"
        };
        List<string> state = new();
        foreach (string n in names)
        {
            // A resolved key gets no suffix. Only the hum key can show (fallback), when its own
            // source failed but the fallback key resolved. Any other unresolved key shows
            // (missing), giving output such as leech.hum(fallback),leech.latch.
            state.Add(n + (NativeSounds.Resolved(n) ? "" : (n == "leech.hum" && NativeSounds.Resolved("leech.hum.fallback") ? "(fallback)" : "(missing)")));
        }
        return string.Join(",", state);
    }
}
