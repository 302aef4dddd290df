using System;

namespace Lorrato.MutantEnemies.Core
{
    // Mathematical policy is isolated from Unity transforms.
    internal static class MimicBotRules
    {
        internal static bool Finite(double x) { return !double.IsNaN(x) && !double.IsInfinity(x); }

        /// <summary>
        /// Returns negative infinity for non-finite input, a negative route, or mass outside (0,
        /// 6.5]. Example with a delivery point: value 300, route 10 m, mass 3.5 gives 300 / (3.5 +
        /// 10 * 1.5) ≈ 16.2.
        /// </summary>
        internal static double LootUtility(double value, double routeMetres, double mass, bool fragile, bool hasDeliverySink)
        {
            if (!Finite(value) || !Finite(routeMetres) || !Finite(mass) || routeMetres < 0 || mass <= 0f || mass > 6.5f) return double.NegativeInfinity;
            // Value is floored at 150, so cheap items still rank by distance and mass.
            double v = Math.Max(150d, value);
            if (!hasDeliverySink)
            {
                // Without a delivery point only light, nearby items are worth
                // carrying.
                if (mass > 4.2d || routeMetres > 11d) return double.NegativeInfinity;
                v *= 0.65d;   // below any ordinary deposit score; opportunistic only
            }
            double fragileFactor = fragile ? 1.22d : 1d;
            return v / ((3.5d + routeMetres * (1d + mass / 7d)) * fragileFactor);
        }

        internal static double FrontierScore(int unseenCells, int visits, double routeMetres,
            bool unwalkedDoorway, double teammateDistance, bool claimedBySibling)
        {
            if (!Finite(routeMetres) || !Finite(teammateDistance) || routeMetres < 0 || unseenCells < 0 || visits < 0)
                return double.NegativeInfinity;
            // Visits 0 gives 1 and visits 2 gives about 0.43. This scales the unseen-cell and
            // doorway terms.
            double recency = 1d / (1d + visits * 0.65d);
            double doorway = unwalkedDoorway ? 42d * recency : 0d;
            // Spread teammates: penalise frontiers too close to a teammate,
            // favour a moderate distance and penalise frontiers far away.
            double teammate = teammateDistance < 2.8d ? -(2.8d - teammateDistance) * 9d :
                teammateDistance <= 14.5d ? 6d - Math.Abs(teammateDistance - 7.5d) * 0.45d :
                -(teammateDistance - 14.5d) * 1.6d;
            double siblingPenalty = claimedBySibling ? 28d : 0d;
            // The flat visit penalty is capped at 30 visits.
            return unseenCells * 2.2d * recency + 35d / (1d + visits) - Math.Min(visits, 30) * 2.1d
                   - routeMetres * 0.35d + doorway + teammate - siblingPenalty;
        }
    }
}
