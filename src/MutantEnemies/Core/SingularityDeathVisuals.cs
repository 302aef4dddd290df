using HarmonyLib;
using UnityEngine;

namespace Lorrato.MutantEnemies.Core;

/// <summary>
/// Marks a Swallower death visual that gets the neutral Singularity tint. Clown keeps its own red
/// death color.
/// </summary>
public sealed class SingularityDeathTint : MonoBehaviour
{
    /// <summary>
    /// Passed straight to PonyDeathProjection.ApplyTint for this visual.
    /// </summary>
    internal bool Clown;
}

/// <summary>
/// Applies the Singularity death tint after the native palette setup, only on marked death visuals.
/// </summary>
[HarmonyPatch(typeof(EnemySnatcherDeathVisual), nameof(EnemySnatcherDeathVisual.PaletteSetup))]
internal static class SingularityDeathPalettePatch
{
    private static void Postfix(EnemySnatcherDeathVisual __instance)
    {
        SingularityDeathTint tint = __instance.GetComponent<SingularityDeathTint>();
        // Death visuals without the marker keep the native palette.
        if (tint == null)
        {
            return;
        }
        // Runs as a postfix so this tint replaces the colors PaletteSetup has just applied.
        PonyDeathProjection.ApplyTint(__instance, tint.Clown);
    }
}
