/*
 * Stateless tuning constants and pure checks for a stealthy enemy: whether a point is visible from
 * a player's eye, how to score hiding spots and orb targets, when a rear ambush is allowed, and
 * when carrying an orb must stop. Each method reads only its arguments and these constants.
 */
using System;

namespace Lorrato.MutantEnemies.Core
{
    internal static class GravekeeperRules
    {
        internal const float StealthVisionDistance = 15.5f, ExposedFovDotThreshold = 0.42f, OrbGrabReach = 1.65f;
        internal const float RitualDurationSeconds = 4.5f, RevivalCooldownSeconds = 14f, RisenBuffSeconds = 18f;
        internal const float RisenStunImmunitySeconds = 2.5f, RisenSpeedMultiplier = 1.2f;
        internal const float SecludedMinPlayerDistance = 10f;
        internal const float DecoyCooldownSeconds = 9.5f;
        internal const float AmbushCooldownSeconds = 8f, AmbushMaxDistance = 3.25f, AmbushBehindDotMax = -0.1f;
        internal const int AmbushDamage = 26;
        internal const float SmokeVanishCooldownSeconds = 10f, SmokeCloseExposureDistance = 5.2f;
        internal const float SmokeSprintSpeed = 6.5f, SmokeSprintSeconds = 2.4f;
        internal const int CarryInterruptDamage = 25;
        /// <summary>
        /// Returns true only when the line of sight is clear, the target lies within maxDistance,
        /// and the target sits inside a view cone around the look direction. With the default 0.42
        /// cosine, that cone's half-angle is about 65°.
        /// </summary>
        internal static bool IsInsidePlayerView(float eyeX, float eyeY, float eyeZ, float lookX, float lookY, float lookZ,
            float targetX, float targetY, float targetZ, bool lineOfSightClear, float maxDistance = StealthVisionDistance,
            float fovDotThreshold = ExposedFovDotThreshold)
        {
            if (!lineOfSightClear) return false;
            float dx = targetX - eyeX, dy = targetY - eyeY, dz = targetZ - eyeZ;
            float distance2 = dx * dx + dy * dy + dz * dz;
            // Both bounds use squared lengths so no square root is taken. A target almost on the
            // eye (closer than 0.01 units) counts as unseen.
            if (distance2 < 0.0001f || distance2 > maxDistance * maxDistance) return false;
            float look2 = lookX * lookX + lookY * lookY + lookZ * lookZ;
            if (look2 < 0.000001f) return false;
            // Normalizing both vectors turns the dot product into the cosine of the angle between
            // the look direction and the eye-to-target direction.
            var inverseDistance = 1f / (float)Math.Sqrt(distance2);
            var inverseLook = 1f / (float)Math.Sqrt(look2);
            return (dx * lookX + dy * lookY + dz * lookZ) * inverseDistance * inverseLook >= fovDotThreshold;
        }
        /// <summary>
        /// Higher is better. Being seen costs 85 and being hidden from the nearest player adds 26.
        /// For retreat or ritual, this is an example: distance 4, goal 10, hidden, unseen gives 26
        /// + 9.6 - 36 - 4.5 = -4.9.
        /// </summary>
        internal static float ScoreStealthPoint(float distanceToGoal, float minPlayerDistance, bool exposedToAnyPlayer, bool occludedFromNearestPlayer, bool isRetreatOrRitual)
        {
            float score = 0f;
            if (exposedToAnyPlayer) score -= 85f;
            if (occludedFromNearestPlayer) score += 26f;
            if (isRetreatOrRitual)
            {
                score += Math.Min(minPlayerDistance, 22f) * 2.4f;
                if (minPlayerDistance < SecludedMinPlayerDistance) score -= (SecludedMinPlayerDistance - minPlayerDistance) * 6f;
                score -= distanceToGoal * 0.45f;
            }
            else
            {
                score -= distanceToGoal * 1.85f;
                // Outside retreat, players closer than 6 units cost 4.5 per unit, taken from the
                // ritual duration constant.
                if (minPlayerDistance < 6f) score -= (6f - minPlayerDistance) * RitualDurationSeconds;
            }
            return score;
        }
        internal static float ScoreOrbCandidate(int difficultyTier, bool isMutantOrb, float distanceToEnemy, bool watchedByPlayer, bool carriedByPlayer)
        {
            // Mutant orbs score 42 regardless of tier, and any tier below 2 falls to 12. Example:
            // tier 2, watched, 10 units away gives 22 - 32 - 11.5 = -21.5.
            float score = isMutantOrb ? 42f : difficultyTier >= 3 ? 34f : difficultyTier == 2 ? 22f : 12f;
            if (watchedByPlayer) score -= 32f;
            if (carriedByPlayer) score -= 55f;
            return score - distanceToEnemy * 1.15f;
        }
        internal static bool CanAmbushFromBehind(float targetLookX, float targetLookZ, float targetToEnemyX, float targetToEnemyZ,
            float distance, bool isolated, bool carryingOrb, double now, double nextAmbushAt)
        {
            // The cheap flag, cooldown and distance checks run before any vector math.
            if (carryingOrb || !isolated || now < nextAmbushAt || distance > AmbushMaxDistance) return false;
            float look2 = targetLookX * targetLookX + targetLookZ * targetLookZ;
            float planar2 = targetToEnemyX * targetToEnemyX + targetToEnemyZ * targetToEnemyZ;
            if (look2 < 0.00001f || planar2 < 0.00001f) return false;
            // Only the horizontal XZ plane counts. A cosine of -0.1 or less means the enemy is
            // more than about 96° from where the target faces, so it is slightly behind.
            return (targetLookX * targetToEnemyX + targetLookZ * targetToEnemyZ) / (float)Math.Sqrt(look2 * planar2) <= AmbushBehindDotMax;
        }
        /// <summary>
        /// Burst damage of exactly 25 already interrupts.
        /// </summary>
        internal static bool ShouldInterruptCarry(bool stunned, bool dead, int burstDamage) => stunned || dead || burstDamage >= CarryInterruptDamage;
    }
}
