/*
 * Harmony patches that let an attached Trickster govern a valuable-thrower and a gnome enemy. The
 * Trickster gates throws and is told when its carried loot has been thrown. The native state RPC
 * name is chosen per instance. Exceptions from the thrower's Update go to the Trickster. Once it
 * is Ready, the gnome's spawn, vision, investigate, Start and pack registration are replaced or
 * skipped. Enemies without a Trickster run unchanged.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using Lorrato.MutantEnemies.Core;
using UnityEngine;

namespace Lorrato.MutantEnemies.Mutations;

[HarmonyPatch(typeof(EnemyValuableThrower), "Throw")]
internal static class TricksterThrowAuthorityPatch
{
    private static bool Prefix(EnemyValuableThrower __instance, out PhysGrabObject __state)
    {
        __state = null;
        var trickster = __instance.GetComponent<Trickster>();
        if (trickster == null) return true;
        // A refused throw skips native Throw. __state stays null on every skipped or non-Trickster
        // path, so the postfix, which Harmony still runs, does nothing.
        if (!trickster.AllowLoadedThrow()) return false;
        __state = trickster.CarriedLoot;
        return true;
    }
    private static void Postfix(EnemyValuableThrower __instance, PhysGrabObject __state)
    {
        if (__state != null) __instance.GetComponent<Trickster>()?.ClearOwnThrow(__state);
    }
}

[HarmonyPatch]
internal static class TricksterStatePatch
{
    internal static bool Ready { get; private set; }
    /// <summary>
    /// If the target method cannot be resolved, the patch is not applied and Ready stays false.
    /// </summary>
    private static bool Prepare() => Native.RugratUpdateState != null;
    private static System.Reflection.MethodBase TargetMethod() => Native.RugratUpdateState;
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        int replaced = 0;
        foreach (var c in instructions)
        {
            // Each ldstr of this name becomes ldarg_0 plus a call to RpcName, so the name is
            // picked from the patched instance at run time. The string's labels and blocks move to
            // the load so branches and try regions still reach it.
            if (c.opcode != OpCodes.Ldstr || !object.Equals(c.operand, "UpdateStateRPC")) { yield return c; continue; }
            var load = new CodeInstruction(OpCodes.Ldarg_0);
            load.labels.AddRange(c.labels); load.blocks.AddRange(c.blocks);
            yield return load;
            yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(TricksterStatePatch), nameof(RpcName)));
            replaced++;
        }
        // Exactly one replacement is required; this lazy iterator throws only after Harmony has
        // read every instruction, failing the patch.
        Ready = replaced == 1;
        if (!Ready) throw new System.InvalidOperationException("Rugrat's native state RPC changed.");
    }
    private static string RpcName(EnemyValuableThrower controller) =>
        controller.GetComponent<Trickster>() != null ? "TricksterStateRPC" : "UpdateStateRPC";
}

[HarmonyPatch(typeof(EnemyValuableThrower), "Update")]
internal static class TricksterNativeFailurePatch
{
    private static System.Exception Finalizer(EnemyValuableThrower __instance, System.Exception __exception)
    {
        // Returning null swallows the exception, so a Trickster's thrower keeps updating; without
        // a Trickster the exception is returned and still thrown.
        if (__exception == null) return null;
        var trickster = __instance.GetComponent<Trickster>();
        if (trickster == null) return __exception;
        trickster.NativeFailed(__exception);
        return null;
    }
}

[HarmonyPatch(typeof(EnemyGnome), "OnSpawn")]
internal static class TricksterSpawnPatch
{
    private static bool Prefix(EnemyGnome __instance)
    {
        var trickster = __instance.GetComponent<Trickster>();
        // Once the Trickster is Ready its Controller handles the event and the gnome's own handler
        // is skipped; until then the native one runs.
        if (trickster == null || !trickster.Ready) return true;
        trickster.Controller.OnSpawn();
        return false;
    }
}

[HarmonyPatch(typeof(EnemyGnome), "OnVision")]
internal static class TricksterVisionPatch
{
    private static bool Prefix(EnemyGnome __instance)
    {
        var trickster = __instance.GetComponent<Trickster>();
        if (trickster == null || !trickster.Ready) return true;
        trickster.Controller.OnVisionTriggered();
        return false;
    }
}

[HarmonyPatch(typeof(EnemyGnome), "OnInvestigate")]
internal static class TricksterInvestigatePatch
{
    private static bool Prefix(EnemyGnome __instance)
    {
        var trickster = __instance.GetComponent<Trickster>();
        if (trickster == null || !trickster.Ready) return true;
        trickster.Controller.OnInvestigate();
        return false;
    }
}

[HarmonyPatch(typeof(EnemyGnome), "Start")]
internal static class TricksterGnomeStartPatch
{
    private static bool Prefix(EnemyGnome __instance) => __instance.GetComponent<Trickster>()?.Ready != true;
}

[HarmonyPatch(typeof(EnemyGnomeDirector), "SetupSingle")]
internal static class TricksterPackRegistrationPatch
{
    /// <summary>
    /// A null gnome still goes through native registration; only a gnome with a Ready Trickster is
    /// kept out.
    /// </summary>
    private static bool Prefix(EnemyGnome _gnome) => _gnome == null || _gnome.GetComponent<Trickster>()?.Ready != true;
}
