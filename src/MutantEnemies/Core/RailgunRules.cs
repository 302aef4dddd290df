/*
 * Pure tuning rules for the railgun AI: when to flee without ammo, and how to score scavenge
 * targets and escape points, where higher scores are preferred.
 */
using System;

namespace Lorrato.MutantEnemies.Core;

internal static class RailgunRules {
    internal const float BurstFleeTriggerDistance = 13f;
    internal const float BurstFleeSpeed = 7.2f;
    internal const float BurstFleeAcceleration = 24f;
    internal const float ScavengeScanRadius = 18f;

    /// <summary>
    /// Flees only when out of ammo and a living player is within 13 units.
    /// </summary>
    internal static bool ShouldBurstFlee(bool hasAmmo, bool playerAlive, float nearestPlayerDistance) =>
        !hasAmmo && playerAlive && nearestPlayerDistance <= BurstFleeTriggerDistance;

    internal static float ScoreScavengeCandidate(RailgunScavengeKind kind, float distanceFromRugrat,
        float distanceFromNearestPlayer, bool heldByPlayer) {
        float objectValue = kind switch {
            RailgunScavengeKind.Weapon => 8.5f,
            RailgunScavengeKind.Valuable => 6f,
            RailgunScavengeKind.DetachedDoor => 4.5f,
            _ => 2.5f
        };
        // Player distance earns up to 17.6 (capped at 16) and each unit from the rugrat costs
        // 1.35. Being within 3 units of a player costs up to 13.5, and a held object costs 12. A
        // valuable 10 units away with a player 5 units away scores 6 + 5.5 − 13.5 = −2.
        float separation = Math.Min(distanceFromNearestPlayer, 16f) * 1.1f;
        float nearPlayerRisk = distanceFromNearestPlayer < 3f ? (3f - distanceFromNearestPlayer) * 4.5f : 0f;
        float grappleRisk = heldByPlayer ? 12f : 0f;
        return objectValue + separation - distanceFromRugrat * 1.35f - nearPlayerRisk - grappleRisk;
    }

    internal static float ScoreEscapePoint(float distanceFromNearestPlayer, float travelDistance, bool movesAwayFromPlayer) {
        // Player distance counts up to 22 at 2.2 per unit, travel costs 0.4 per unit, and moving
        // away adds 6.
        float score = Math.Min(distanceFromNearestPlayer, 22f) * 2.2f - travelDistance * 0.4f;
        if(movesAwayFromPlayer) score += 6f;
        return score;
    }
}
