/*
 * Turns a Bomb Thrower's death into a burst of networked death heads and silences the fused volley
 * logic while the enemy is dead. The OnDeath prefix calls BeginDeath, which on the host spawns the
 * heads once per life, and the OnSpawn postfix clears that flag for the next life. While
 * SuppressVolley holds, the CleanupCrewFusion Update is skipped and its stored previous head state
 * is kept equal to the head's current state.
 */
using HarmonyLib;
using UnityEngine;
using System.Reflection;

namespace Lorrato.MutantEnemies.Core;

/// <summary>Suppresses the Bomb Thrower Head's recurring extra develop volley once dead.</summary>
public sealed class MeltdownCrewDeath : MonoBehaviour
{
    private static readonly FieldInfo Grown = AccessTools.Field(typeof(EnemyBombThrower), "headGrown");
    private static readonly FieldInfo Previous =
        AccessTools.Field(typeof(Lorrato.MergedEnemyMod.CleanupCrewFusion), "_prevHeadState");
    internal static readonly FieldInfo HeadState =
        AccessTools.Field(typeof(EnemyBombThrowerHead), "currentState");
    private EnemyBombThrower _controller;
    private EnemyHealth _health;
    internal bool DeathStarted { get; private set; }
    internal int CreatedHeads { get; private set; }
    /// <summary>
    /// True from BeginDeath onward, or when the health component reports either death flag, each
    /// read with false as the default.
    /// </summary>
    internal bool SuppressVolley => DeathStarted || _health != null && (Native.Get(Native.EnemyDead, _health, false) || Native.Get(Native.EnemyDeadImpulse, _health, false));
    private void Awake()
    {
        _controller = GetComponent<EnemyBombThrower>();
        _health = GetComponent<EnemyHealth>();
        MeltdownDeathHeads.EnsureRegistered();
    }
    internal void ResetSpawn() { DeathStarted = false; CreatedHeads = 0; SynchronizeVolley(); }
    internal void SynchronizeVolley()
    {
        var volley = GetComponent<Lorrato.MergedEnemyMod.CleanupCrewFusion>();
        if (volley != null && _controller?.head != null)
            Previous.SetValue(volley, (int)HeadState.GetValue(_controller.head));
    }
    internal void BeginDeath()
    {
        // Only the host spawns heads, and only once until ResetSpawn; the flag is set before
        // spawning, so a failure is not retried.
        if (!World.Host || DeathStarted || _controller == null) return;
        DeathStarted = true;
        try
        {
            // An already grown head means two extra heads, otherwise three.
            int count = (bool)Grown.GetValue(_controller) ? 2 : 3;
            Transform spawn = _controller.headSpawnTransform;
            for (int i = 0; i < count; i++)
            {
                // Offsets along the spawn point's right axis: two heads sit at -0.7 and 0.7, three
                // at -0.7, 0 and 0.7.
                float spread = count == 2 ? (i == 0 ? -0.7f : 0.7f) : (i - 1) * 0.7f;
                Vector3 at = spawn.position + spawn.right * spread;
                Transform parent = GetComponentInParent<EnemyParent>()?.transform;
                // If the offset position is blocked from the spawn point, the head spawns at the
                // spawn point itself.
                if (World.Blocked(spawn.position, at, parent)) at = spawn.position;
                if (MeltdownDeathHeads.Spawn(_controller, at, spawn.rotation) != null)
                    CreatedHeads++;
            }
            SynchronizeVolley();
        }
        catch (System.Exception exception) { Log.Error("Meltdown Crew death heads failed: " + exception); }
    }
}
[HarmonyPatch(typeof(EnemyBombThrower), "OnDeath")]
internal static class MeltdownCrewDeathPatch
{
    private static void Prefix(EnemyBombThrower __instance)
    {
        __instance.GetComponent<MeltdownCrewDeath>()?.BeginDeath();
    }
}

[HarmonyPatch(typeof(EnemyBombThrower), "OnSpawn")]
internal static class MeltdownCrewSpawnPatch
{
    private static void Postfix(EnemyBombThrower __instance)
    {
        __instance.GetComponent<MeltdownCrewDeath>()?.ResetSpawn();
    }
}

[HarmonyPatch(typeof(Lorrato.MergedEnemyMod.CleanupCrewFusion), "Update")]
internal static class MeltdownCrewVolleyPatch
{
    private static bool Prefix(Lorrato.MergedEnemyMod.CleanupCrewFusion __instance)
    {
        MeltdownCrewDeath owner = __instance.GetComponent<MeltdownCrewDeath>();
        if (owner == null || !owner.SuppressVolley) return true;
        owner.SynchronizeVolley();
        // Returning false skips the fusion's Update for this frame.
        return false;
    }
}
