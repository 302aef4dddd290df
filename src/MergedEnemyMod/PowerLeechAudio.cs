/*
 * Defines Power Leech's sound cues as keyed variants of sounds the game already has, each built
 * through NativeSounds.Variant from a source selector and two parameters. The event methods
 * Latched, Warning, Shot, Cancelled and Died each play one or two cues at a given position. Hum
 * prefers the torque staff's charge-up loop and falls back to the floater's charge attack loop.
 * HumPitch maps charge to a pitch, and Describe builds a resolution report for every cue.
 */
using System.Collections.Generic;
using Lorrato.MutantEnemies.Core;
using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    // Power Leech's sound palette, all resolved from objects the game already carries.
    internal static class PowerLeechAudio
    {
        // The vanilla charge-up hum; when it is absent the floater's charge attack loop is the fallback.
        internal static Sound HumTemplate() => NativeSounds.Variant("leech.hum", () => NativeSounds.ItemPart<ItemStaffTorque>()?.chargeUpSoundLoop, 0.55f, 0.75f);
        internal static Sound HumFallback() => NativeSounds.Variant("leech.hum.fallback", () => NativeSounds.EnemyPart<EnemyFloaterAnim>()?.sfxChargeAttackLoop, 1.6f, 0.4f);

        /// <summary>
        /// HumTemplate is used when it is non-null; otherwise the floater-based fallback variant is
        /// returned instead.
        /// </summary>
        internal static Sound Hum() { return HumTemplate() ?? HumFallback(); }
        /// <summary>
        /// Latch and ShotCrack both come from lightning01Sound, but their distinct keys and
        /// parameters make them separate variants.
        /// </summary>
        private static Sound Latch() => NativeSounds.Variant("leech.latch", () => NativeSounds.ItemPart<ItemStaffTorque>()?.lightning01Sound, 1.7f, 0.35f);
        private static Sound WarnCharge() => NativeSounds.Variant("leech.warn.charge", () => NativeSounds.ItemPart<ItemStaffTorque>()?.chargeUpSound, 1.2f, 0.9f);
        private static Sound WarnBeep() => NativeSounds.Variant("leech.warn.beep", () => NativeSounds.Asset(a => a.batteryLowWarning), 0.8f, 0.8f);
        private static Sound ShotCrack() => NativeSounds.Variant("leech.shot.crack", () => NativeSounds.ItemPart<ItemStaffTorque>()?.lightning01Sound, 0.75f, 1f);
        /// <summary>
        /// ShotDrain and Fizzle share batteryDrainSound and differ only in key and parameters.
        /// </summary>
        private static Sound ShotDrain() => NativeSounds.Variant("leech.shot.drain", () => NativeSounds.Asset(a => a.batteryDrainSound), 0.6f, 1f);
        private static Sound Fizzle() => NativeSounds.Variant("leech.fizzle", () => NativeSounds.Asset(a => a.batteryDrainSound), 0.45f, 0.7f);
        private static Sound Discharge() => NativeSounds.Variant("leech.discharge", () => NativeSounds.ItemPart<ItemMineStun>()?.soundElectricity, 0.65f, 1f);
        // Final crystal cue: the battery charge chime.
        private static Sound CrystalChime() => NativeSounds.Variant("leech.crystal", () => NativeSounds.Asset(a => a.batteryChargeSound), 1.45f, 1f);

        internal static void Latched(Vector3 battery) { NativeSounds.Play(Latch(), battery); }
        /// <summary>
        /// Both warning cues play at the same origin, so they are heard layered together.
        /// </summary>
        internal static void Warning(Vector3 origin) { NativeSounds.Play(WarnCharge(), origin); NativeSounds.Play(WarnBeep(), origin); }
        internal static void Shot(Vector3 origin) { NativeSounds.Play(ShotCrack(), origin); NativeSounds.Play(ShotDrain(), origin); }
        internal static void Cancelled(Vector3 origin) { NativeSounds.Play(Fizzle(), origin); }
        internal static void Died(Vector3 origin) { NativeSounds.Play(Discharge(), origin); NativeSounds.Play(CrystalChime(), origin); }

        // The hum's pitch rises with charge.
        internal static float HumPitch(float charge) { return Mathf.Lerp(0.85f, 1.35f, Mathf.Clamp01(charge / 300f)); }

        // Resolves every cue and reports which ones are missing or on the fallback.
        internal static string Describe()
        {
            // Every getter runs first so each key has been looked up before Resolved is asked
            // about it; Hum only touches the fallback when the template comes back null.
            Hum(); Latch(); WarnCharge(); WarnBeep(); ShotCrack(); ShotDrain(); Fizzle(); Discharge(); CrystalChime();
            // These names must match the keys used in the getters; the fallback key is left out
            // and reported only through the hum entry.
            string[] names = { "leech.hum", "leech.latch", "leech.warn.charge", "leech.warn.beep", "leech.shot.crack",
                "leech.shot.drain", "leech.fizzle", "leech.discharge", "leech.crystal" };
            var parts = new List<string>();
            foreach (string n in names)
                parts.Add(n + (NativeSounds.Resolved(n) ? "" : n == "leech.hum" && NativeSounds.Resolved("leech.hum.fallback") ? "(fallback)" : "(missing)"));
            // The result is a single comma-joined line, for example
            // "leech.hum(fallback),leech.latch,...".
            return string.Join(",", parts);
        }
    }
}
