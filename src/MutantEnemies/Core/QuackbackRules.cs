using System;

namespace Lorrato.MutantEnemies.Core;

/// <summary>
/// All tunable numbers for the Quackback, in one dependency-free place.
/// </summary>
internal static class QuackbackRules
{
    internal const float ExtraHealthMultiplier = 1.5f;

    // Normal quack.
    internal const float QuackRadius = 9.5f;
    internal const float AlarmRadius = 8.5f;
    internal const float PredatorRoarRadius = 8.5f;
    internal const float PredatorPulseRadius = 6.8f;
    internal const float QuackAlertRadius = 16f;

    // Cadence: slow while walking, faster while the target sprints or a bystander or cart is near.
    internal const float WalkQuackInterval = 3.8f;
    internal const float PressuredQuackInterval = 2.4f;
    internal const float PredatorPulseInterval = 2.6f;
    internal const float MinQuackCooldown = 1.15f;
    /// <summary>
    /// Either condition alone selects the 2.4 s interval; otherwise it is 3.8 s.
    /// </summary>
    internal static float ActiveCadence(bool targetSprinting, bool bystanderOrCartNear) =>
        targetSprinting || bystanderOrCartNear ? PressuredQuackInterval : WalkQuackInterval;

    // Chase.
    internal const float SprintChargeTime = 1.65f;
    internal const float AlarmWarningSeconds = 1.1f;
    internal const float AlarmCooldownSeconds = 6.5f;
    internal const float HearRunnerDistance = 10.5f;

    // Hearing.
    internal const float AlarmHearing = 22.5f;
    internal const float PredatorHearing = 20f;

    // Only the followed player is exempt, and nobody is in predator mode.
    internal static bool IsPlayerExempt(int playerId, int followedId, bool predatorMode) =>
        !predatorMode && followedId != 0 && playerId == followedId;

    // The push of a quack grows weaker towards its rim; close in, players also tumble.
    internal const float CloseTumbleRadius = 3.6f;
    internal const float AlarmTumbleRadius = 4.8f;

    /// <summary>
    /// Speed falls linearly from far at the origin to near at the limit and beyond. With limit 9.5
    /// and distance 4.75, t is 0.5 and the speed is 9.2 + (4.0 - 9.2) * 0.5 = 6.6.
    /// </summary>
    internal static float BystanderPushSpeed(float distance, float limit, bool amplified)
    {
        // An invalid or negative distance counts as the origin, which gives the strongest push.
        if (double.IsNaN(distance) || double.IsInfinity(distance) || distance < 0f)
        {
            distance = 0f;
        }

        // A limit of 0.1 or less would give a tiny divisor, so QuackRadius is used instead.
        float safeLimit = double.IsNaN(limit) || double.IsInfinity(limit) || limit <= 0.1f ? QuackRadius : limit;
        float t = Math.Min(1f, distance / safeLimit);
        float near = amplified ? 4.8f : 4.0f;
        float far = amplified ? 11.2f : 9.2f;
        return far + (near - far) * t;
    }

    /// <summary>
    /// A negative or NaN distance never tumbles, unlike the push, which clamps it to zero.
    /// </summary>
    internal static bool ShouldTumbleBystander(float distance, bool amplified) =>
        distance >= 0f && distance <= (amplified ? AlarmTumbleRadius : CloseTumbleRadius);

    // Props are pushed less the heavier and the farther away they are, clamped to a fixed range.
    internal static float PropPushSpeed(float mass, float distance, float limit, bool amplified)
    {
        if (double.IsNaN(distance) || double.IsInfinity(distance) || distance < 0f)
        {
            distance = 0f;
        }

        // Masses under 0.6 are raised to 0.6 so a near-weightless prop cannot get an enormous
        // push.
        float safeMass = double.IsNaN(mass) || double.IsInfinity(mass) || mass < 0.6f ? 0.6f : mass;
        float safeLimit = double.IsNaN(limit) || double.IsInfinity(limit) || limit <= 0.1f ? QuackRadius : limit;
        float t = Math.Min(1f, distance / safeLimit);
        // At the rim the push is 48% of its value at the origin. A 4 kg prop at the origin gets
        // 4.2 / 2 = 2.1.
        float basis = (amplified ? 5.6f : 4.2f) * (1f - 0.52f * t) / (float)Math.Sqrt(safeMass);
        // Clamped to 1.5..5.2. A 0.6 kg prop at the origin computes about 5.4 and is cut to 5.2.
        return basis < 1.5f ? 1.5f : (basis > 5.2f ? 5.2f : basis);
    }
}
