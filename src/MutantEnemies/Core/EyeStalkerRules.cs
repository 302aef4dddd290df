/*
 * Holds engine-free tuning values and formulas for the Eye-Stalker: sight range by stance, a stalk
 * meter kept within 0–100, the hurt penalty and relocation threshold, wave count, knockback speeds
 * and when the aura stays hidden. Methods that take float measurements replace NaN, infinite or
 * negative values with a default before computing.
 */
using System;

namespace Lorrato.MutantEnemies.Core;

public static class EyeStalkerRules
{
    public const float StandingSightRange = 18f, CrouchingSightRange = 11.5f, CrawlingSightRange = 7.5f;
    public const float SinglePlayerStalkRate = 8.5f, ExtraPlayerStalkBonus = 7f, MaxStalkRate = 36f;
    public const float DecayDelay = 4f, DecayRate = 3.5f, FinalExtractionAutoFillRate = 38f;
    public const float WaveRadius = 8.5f, WaveSpeed = 14.5f, WaveTumbleSeconds = 1.15f;
    public const int WaveDamage = 12, NormalWaveCount = 3, FinalExtractionWaveCount = 4;
    public const float WaveInterval = 1.85f, WakeupTellSeconds = 0.75f, AuraRevealStalkPercent = 60f;
    public const int HurtFlinchDamageThreshold = 20, HurtRelocateDamageThreshold = 40;
    public const float HurtStalkPenalty = 35f;

    /// <summary>
    /// When both flags are set, crawling takes precedence over crouching.
    /// </summary>
    public static float SightRange(bool crouching, bool crawling) => crawling ? CrawlingSightRange : crouching ? CrouchingSightRange : StandingSightRange;

    public static float StalkGainRate(int visiblePlayers)
    {
        if (visiblePlayers <= 0)
            return 0f;
        // One viewer gives 8.5 per second, and each extra viewer adds 7. Two viewers give 15.5 and
        // four give 29.5; five would give 36.5 but are capped at 36.
        return Math.Min(MaxStalkRate, SinglePlayerStalkRate + (visiblePlayers - 1) * ExtraPlayerStalkBonus);
    }

    public static float AdvanceStalk(float current, int visiblePlayers, float secondsSinceSeen, bool finalExtraction, float dt)
    {
        if (float.IsNaN(current) || float.IsInfinity(current) || current < 0f)
            current = 0f;
        // A zero, negative or non-finite dt only caps the current value at 100.
        if (float.IsNaN(dt) || float.IsInfinity(dt) || dt <= 0f)
            return Math.Min(current, 100f);
        var value = current;
        // Only one source applies per step, in this order: final extraction fills whether or not
        // anyone is seen, then visible players, then decay once nobody has been seen for 4 s.
        // Between 0 and 4 s unseen the meter holds. For example, 50 with 5 s unseen and dt 0.1
        // becomes 49.65.
        if (finalExtraction)
            value += FinalExtractionAutoFillRate * dt;
        else if (visiblePlayers > 0)
            value += StalkGainRate(visiblePlayers) * dt;
        else if (!float.IsNaN(secondsSinceSeen) && secondsSinceSeen >= DecayDelay)
            value -= DecayRate * dt;
        return Math.Max(0f, Math.Min(100f, value));
    }

    public static float StalkAfterHurt(float current, int damage)
    {
        if (float.IsNaN(current) || float.IsInfinity(current) || current < 0f)
            current = 0f;
        if (damage <= 0)
            return Math.Min(current, 100f);
        // Hits of 20 or more cost a flat 35, and smaller hits cost their damage. For example, 30
        // after a 25-damage hit drops to 0.
        var spend = damage >= HurtFlinchDamageThreshold ? HurtStalkPenalty : damage;
        var next = current - spend;
        return next < 0f ? 0f : Math.Min(100f, next);
    }

    public static bool ShouldForceRelocateOnHurt(int cumulativeDamage)
    {
        // The caller supplies the running damage total; a total of 40 or more asks for a
        // relocation.
        return cumulativeDamage >= HurtRelocateDamageThreshold;
    }

    public static int WaveCount(bool finalExtraction) => finalExtraction ? FinalExtractionWaveCount : NormalWaveCount;

    public static float PlayerPushSpeed(float distance, float limit, bool finalExtraction)
    {
        if (float.IsNaN(distance) || float.IsInfinity(distance) || distance < 0f) distance = 0f;
        // A non-finite limit, or one of 0.1 or less, falls back to the wave radius.
        var denominator = float.IsNaN(limit) || float.IsInfinity(limit) || limit <= .1f ? WaveRadius : limit;
        var progress = Math.Min(1f, distance / denominator);
        // Speed falls linearly from 11.5 at the centre to 7.2 at the limit and beyond, plus 1.2
        // during final extraction. Halfway out gives 9.35.
        return 11.5f + (7.2f - 11.5f) * progress + (finalExtraction ? 1.2f : 0f);
    }

    public static float PropPushSpeed(float mass, float distance, float limit, bool isCart)
    {
        if (float.IsNaN(distance) || float.IsInfinity(distance) || distance < 0f) distance = 0f;
        var denominator = float.IsNaN(limit) || float.IsInfinity(limit) || limit <= .1f ? WaveRadius : limit;
        var progress = Math.Min(1f, distance / denominator);
        var safeMass = float.IsNaN(mass) || float.IsInfinity(mass) ? 1f : mass;
        if (isCart)
        {
            // Cart speed scales by mass relative to 2.5. A 10-mass cart at the centre gets scale 2
            // and moves at 7.8 / 2 = 3.9.
            var scale = (float)Math.Sqrt(Math.Max(.5, safeMass) / 2.5);
            if (scale < WakeupTellSeconds) scale = WakeupTellSeconds;
            return (7.8f + (5.2f - 7.8f) * progress) / scale;
        }
        // Other props slow with the square root of mass, with mass below 0.5 treated as 0.5 and
        // the divisor floored at 0.85. Mass 4 at the centre gives 6 / 2 = 3.
        var independentScale = (float)Math.Sqrt(Math.Max(.5f, safeMass));
        if (independentScale < .85f) independentScale = .85f;
        return (6f + (3.6f - 6f) * progress) / independentScale;
    }

    /// <summary>
    /// The aura is hidden while dormant, and also while not ambushing with stalk below 60. An
    /// ambush always shows it unless dormant.
    /// </summary>
    public static bool ShouldSuppressAura(bool dormant, bool ambushing, float stalkPercent) =>
        dormant || (!ambushing && stalkPercent < AuraRevealStalkPercent);
}
