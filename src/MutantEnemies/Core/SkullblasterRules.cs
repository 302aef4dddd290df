/*
 * Holds the tuning numbers for the Skullblaster and pure functions that turn timing and geometry
 * into beam strength, jaw angle and a score for a firing spot. None of them hold state, so any
 * caller can use them with any input.
 */
using System;

namespace Lorrato.MutantEnemies.Core
{
    internal static class SkullblasterRules
    {
        internal const float BodyScale = 1.48f;
        internal const float ColliderScale = 1.26f;
        internal const float ExtraHealthMultiplier = 3.1f;
        internal const float MassMultiplier = 4f;
        internal const float MinMass = 3.2f;
        internal const float HoverOffset = 0.36f;
        internal const float SightRange = 19.5f;
        internal const float BeamRange = 22f;
        internal const float BeamRadius = 0.42f;
        internal const int BeamDamage = 52;
        internal const float WindupFirst = 0.76f;
        internal const float WindupFollowup = 0.56f;
        internal const float BeamDuration = 0.64f;
        internal const float BeamHurtFraction = 0.78f;
        internal const int SalvoShots = 3;
        internal const float FlankPause = 0.14f;
        internal const float SalvoCooldown = 1.55f;
        internal const float SnapSpeed = 11f;
        internal const float RoamSpeed = 3.9f;
        internal const float MinStandoff = 3.8f;
        internal const float PreferredStandoff = 6.2f;
        internal const float MaxStandoff = 9.5f;
        internal const float RecoilImpulse = 4.8f;

        /// <summary>
        /// Outside the open range 0 to 1, or for NaN, the result is 0. The beam eases out to full
        /// over the first 12%: at 0.06, arrival is 0.5 and the result is 0.75. It holds at 1 until
        /// 0.72, then falls quadratically over the last 28%: at 0.86 the result is 0.25.
        /// </summary>
        internal static float BeamEnvelope(float normalizedTime)
        {
            if (double.IsNaN(normalizedTime) || normalizedTime <= 0f || normalizedTime >= 1f) return 0f;
            if (normalizedTime < 0.12f)
            {
                var arrival = normalizedTime / 0.12f;
                return arrival * (2f - arrival);
            }
            if (normalizedTime <= 0.72f) return 1f;
            var departure = 1f - (normalizedTime - 0.72f) / 0.28f;
            return Math.Max(0f, departure * departure);
        }

        /// <summary>
        /// Firing takes priority over charging. While firing the jaw stays at 48 until
        /// BeamHurtFraction, then closes linearly over the remaining 0.22: at 0.89 it is 24. While
        /// charging it eases from 8 toward 44: at 0.5 the result is 35.
        /// </summary>
        internal static float JawAngle(bool charging, bool firing, float progress)
        {
            var p = progress < 0f ? 0f : progress > 1f ? 1f : progress;
            if (firing)
                return p <= BeamHurtFraction ? 48f : 48f * Math.Max(0f, 1f - (p - BeamHurtFraction) / 0.22f);
            if (!charging) return 0f;
            var eased = 1f - (1f - p) * (1f - p);
            return 8f + 36f * eased;
        }

        internal static double ScoreStandoff(
            double distanceToTarget,
            double travelDistance,
            double dotWithPreviousShot,
            bool hasPreviousShot)
        {
            // The hard limits 3.3 and 10.5 are written out here, separate from the Min/MaxStandoff
            // constants.
            if (distanceToTarget < 3.3f || distanceToTarget > 10.5d)
                return double.NegativeInfinity;

            // Worked example: distance 8, travel 5 and a previous-shot dot of 0.2 give 12 - 2.07 -
            // 1.4 + 3.6 = 12.13.
            var idealDistance = Math.Abs(distanceToTarget - PreferredStandoff) * 1.15d;
            var travelCost = travelDistance * 0.28d;
            var consecutive = 0d;
            if (hasPreviousShot)
            {
                // A spot almost in line with the previous shot direction is penalised. A roughly
                // side-on angle earns the largest bonus. Anything else, such as opposite or partly
                // aligned, gets a small bonus.
                if (dotWithPreviousShot > 0.82d) consecutive -= 5.5d;
                else if (dotWithPreviousShot >= -0.35d && dotWithPreviousShot <= 0.55d) consecutive += 3.6d;
                else consecutive += 1.4d;
            }
            return 12d - idealDistance - travelCost + consecutive;
        }
    }
}
