using System;

namespace Lorrato.MutantEnemies.Core
{
    // The Big Bang's banishment carry, as pure decisions so the chance and the
    // range are proven rather than described. While another enemy still lives,
    // 40% of carries go to that enemy, and the pit, the dump truck and
    // isolation take a fifth each. The last living enemy walks to the pit or
    // the truck, or to an enemy a quarter of the time.
    internal static class DeathlightRules
    {
        /// <summary>
        /// Carry and hunt speeds are in Unity units per second for the custom carry, and 1.35
        /// multiplies the dive's force.
        /// </summary>
        internal const float CarrySpeed = 8.8f;
        internal const float HuntSpeed = 9f;
        internal const float DiveForceMultiplier = 1.35f;

        // The factor is relative to Enemy Bang's own striking force.
        internal const float DamageScale = 0.25f;

        internal const float MinDamageCooldown = 0.65f;

        // The scaled strike never drops below 1 and always leaves at least 1
        // below the vanilla blow.
        internal static int ScaledDamage(int vanillaDamage)
        {
            // Inputs of 1 or less, including zero and negatives, return 1.
            if (vanillaDamage <= 1) return 1;
            const float factor = DamageScale;
            // Example: 10 gives 2.5, which rounds away from zero to 3; 2 gives 0.5, which rounds
            // to 1.
            var scaled = (int)Math.Round(vanillaDamage * factor, MidpointRounding.AwayFromZero);
            return Math.Max(1, Math.Min(scaled, vanillaDamage - 1));
        }

        /// <summary>
        /// The roll must lie in [0, 1); NaN or anything outside throws rather than falling through
        /// to the last goal.
        /// </summary>
        internal static CarryGoal Choose(int living, double roll)
        {
            if (double.IsNaN(roll) || roll < 0 || roll >= 1) throw new ArgumentOutOfRangeException(nameof(roll));
            if (living >= 2)
                return roll < .4 ? CarryGoal.Enemy : roll < .6 ? CarryGoal.Pit : roll < .8 ? CarryGoal.Truck : CarryGoal.Isolation;
            return roll < .25 ? CarryGoal.Enemy : roll < .625 ? CarryGoal.Pit : CarryGoal.Truck;
        }

        // The road a failed handoff declines to: with another enemy still
        // living it goes to isolation; otherwise the pit or the dump truck,
        // even odds.
        internal static CarryGoal WithoutEnemy(int living, double roll)
        {
            return living < 2 ? roll < .5 ? CarryGoal.Pit : CarryGoal.Truck : CarryGoal.Isolation;
        }
    }
}
