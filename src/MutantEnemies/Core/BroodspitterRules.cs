using System;

namespace Lorrato.MutantEnemies.Core
{
    /// <summary>Broodspitter tuning values and pure rules: body scale, mass and health, drip
    /// cadence, vomit and infection, larva limits, and the sac pulse curve.</summary>
    internal static class BroodspitterRules
    {
        /// <summary>Body scale uplift.</summary>
        internal const float BodyScale = 1.38f;
        /// <summary>Collider scale uplift.</summary>
        internal const float ColliderScale = 1.2f;
        internal const float MassMultiplier = 2.4f;
        internal const float MinMass = 2.2f;
        internal const float ExtraHealthMultiplier = 2f;

        /// <summary>Drip cadence while roaming and while hunting, and the shortest path that
        /// allows a drip.</summary>
        internal const float RoamDropInterval = 6.2f;
        internal const float HuntDropInterval = 4f;
        internal const float MinPathDropDistance = 1.8f;

        /// <summary>Hold before the spit is released.</summary>
        internal const float TellLeadSeconds = 0.65f;
        /// <summary>Larvae released per vomit when free and when attached.</summary>
        internal const int VomitLarvaCount = 2;
        internal const int AttachedVomitLarvaCount = 1;
        internal const float InfectionDuration = 16f;
        internal const float InfectionDropInterval = 3.2f;

        /// <summary>Grace window after spawning before attacks are allowed.</summary>
        internal const float SpawnAttackGraceSeconds = 1.1f;

        /// <summary>Larva population caps per mutant and overall, and the larva lifespan.</summary>
        internal const int MaxActiveLarvaePerMutant = 6;
        internal const int MaxActiveLarvaeGlobal = 10;
        internal const float LarvaLifespanSeconds = 42f;

        /// <summary>Sac scale over normalized progress: a gentle wobble, then a quadratic swell.</summary>
        internal static float SacPulse(float normalizedProgress)
        {
            // NaN and non-positive progress return the resting scale 1, and progress above 1 is
            // clamped.
            if (double.IsNaN(normalizedProgress) || normalizedProgress <= 0f) return 1f;
            float p = normalizedProgress >= 1f ? 1f : normalizedProgress;
            if (p < 0.72f)
            {
                float wobble = 0.5f + 0.5f * (float)Math.Sin(p * 14.0);
                return 1f + 0.06f * wobble + 0.08f * p;
            }
            // The swell runs over the last 28% of progress: p = 0.86 gives 1.145 and p = 1 gives
            // 1.34.
            float ease = (p - 0.72f) / 0.28f;
            return 1.08f + 0.26f * ease * ease;
        }

        internal static float PathInterval(bool hunting) => hunting ? HuntDropInterval : RoamDropInterval;

        /// <summary>Number of whole drip intervals that fit into a duration.</summary>
        internal static int ExpectedPostDetachDrops(float duration, float interval)
        {
            // NaN, non-positive durations and intervals of 0.05 or less yield 0, which also avoids
            // dividing by zero or by a tiny interval.
            if (double.IsNaN(duration) || double.IsNaN(interval) || duration <= 0f || interval <= 0.05f) return 0;
            // Partial intervals are dropped: 10 s at a 4 s interval gives 2.
            return (int)Math.Floor(duration / interval);
        }
    }
}
