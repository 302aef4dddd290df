/*
 * Holds the tuning constants and pure decision math for the switchblade attacks. It covers dash
 * timing, flat reflection of a heading off a surface normal, and the checks for reversal, parry
 * and allowed attack damage.
 */
namespace Lorrato.MutantEnemies.Core;

using System;

internal static class SwitchbladeRules
{
    internal const float IaiDrawSeconds = .62f, IaiMinRange = 2.1f, IaiMaxRange = 11f;
    internal const float DashSpeed = 15.5f, MinDashDistance = 2.4f, MaxDashDistance = 7.4f;
    internal const float ReversalTellSeconds = .38f, ReversalMaxTargetRange = 9.5f, ReversalMaxDashDistance = 6.2f;
    internal const int DashDamage = 28, ReversalDamage = 26;
    internal const float XWaveTellSeconds = .48f, XWaveSpeed = 11.5f, XWaveMaxRange = 7.2f;
    internal const int WhirlwindDamage = 20;
    internal const float WhirlwindRadius = 2.85f;
    internal const int XWaveDamage = 24;
    internal const float ParryCooldown = 4.5f; internal const int ParryMaxLightDamage = 30;
    internal const float ParryDamageResistance = .5f, ParryResistanceSeconds = .35f, ParryRiposteDelay = .35f;

    internal static float ComputeDashDuration(float distance, float speed = DashSpeed)
    {
        // The distance is clamped to 2.4–7.4 and the speed floored at 4. Example: distance 10 at
        // 15.5 gives 7.4/15.5 ≈ 0.477 s. Distance 1 gives 0.155, which is raised to 0.18.
        var safe = Math.Max(MinDashDistance, Math.Min(MaxDashDistance, distance));
        var safeSpeed = Math.Max(4f, speed);
        return Math.Max(.18f, Math.Min(.65f, safe / safeSpeed));
    }
    internal static (float nx, float nz) ReflectFlatDirection(float inX, float inZ, float normX, float normZ)
    {
        // A zero normal reverses the input. A zero input returns the normal.
        var normLen = normX * normX + normZ * normZ; if (normLen < 1e-6f) return (-inX, -inZ);
        var invN = 1f / (float)Math.Sqrt(normLen); var nx = normX * invN; var nz = normZ * invN;
        var inLen = inX * inX + inZ * inZ; if (inLen < 1e-6f) return (nx, nz);
        var invI = 1f / (float)Math.Sqrt(inLen); var ix = inX * invI; var iz = inZ * invI;
        // This is r = i − 2(i·n)n on unit vectors. Example: input (1,0) against normal (−1,0)
        // gives dot −1 and output (−1,0).
        var dot = ix * nx + iz * nz; var reflX = ix - 2f * dot * nx; var reflZ = iz - 2f * dot * nz;
        var outLen = (float)Math.Sqrt(reflX * reflX + reflZ * reflZ);
        // If the reflection cancels to near zero, the normal is returned.
        return outLen < 1e-4f ? (nx, nz) : (reflX / outLen, reflZ / outLen);
    }
    internal static bool ShouldTriggerReversal(bool hitWallOrDoor, bool targetAlive, bool targetVisible,
        float targetDistance, bool stunned)
    {
        if (stunned || !targetAlive) return false;
        // After a wall or door hit, visibility is not required, and the distance limit is the
        // XWaveSpeed value, 11.5.
        if (hitWallOrDoor) return targetDistance <= XWaveSpeed;
        return targetVisible && targetDistance <= ReversalMaxTargetRange;
    }
    internal static bool CanParry(bool active, bool stunned, bool midCombo, int incomingDamage,
        double now, double nextParryAt)
        => active && !stunned && !midCombo && incomingDamage > 0 &&
           incomingDamage <= ParryMaxLightDamage && now >= nextParryAt;
    /// <summary>
    /// Accepts 1 to 35 inclusive. Zero and negative values fail.
    /// </summary>
    internal static bool ValidAttackDamage(int damage) => damage is > 0 and <= 35;
}
