using System;

namespace Lorrato.MutantEnemies.Core
{
    // Monotonic route-list ownership: the cursor only moves forward through
    // the waypoint list.
    internal sealed class MimicWaypointCursor
    {
        internal int Index { get; private set; }
        internal void Reset(int startIndex = 0) { Index = Math.Max(0, startIndex); }

        internal int Advance(int count, Func<int, bool> reached)
        {
            // An empty list yields -1.
            if (count <= 0) return -1;
            // If the list shrank, the index is clamped to its last waypoint.
            if (Index >= count) Index = count - 1;
            while (Index < count - 1 && reached(Index)) ++Index;
            return Index;
        }

        internal static bool ReachedCorner(double deltaX, double deltaZ, double segmentX, double segmentZ, bool first)
        {
            double directSq = deltaX * deltaX + deltaZ * deltaZ;
            // These are squared radii: 0.7 m for the first corner and 0.35 m for later ones.
            if (directSq < (first ? 0.49d : 0.1225d)) return true;
            // The bot may already have passed the checkpoint while turning.
            // Treat being past it along the following segment, with a small
            // sideways miss, as arrival.
            double segmentSq = segmentX * segmentX + segmentZ * segmentZ;
            double projection = deltaX * segmentX + deltaZ * segmentZ;
            // The last term is the squared sideways offset from the segment line. The minimum
            // segment length avoids dividing by almost zero.
            return directSq < 1d && segmentSq > 0.001d && projection <= 0d &&
                   directSq - projection * projection / segmentSq < 0.1225d;
        }
    }
}
