/*
 * Geometry helpers for enemy attack hit tests, with no engine types. They cover projecting a point
 * onto a segment, the part of a path segment swept in one frame, whether an expanding ring passed
 * a target this frame, sweeps of angles, and clamping an orbit radius. Each takes plain floats,
 * clamps or rejects degenerate input instead of throwing, and keeps no state, so callers may
 * combine them freely.
 */
using System;

namespace Lorrato.MergedEnemyMod;

/// <summary>Pure movement math used by refreshed enemy attack shapes.</summary>
internal static class AttackGeometry
{
    /// <summary>
    /// Returns where P falls along segment AB as a fraction from 0 to 1, using the dot product of
    /// AP and AB over AB's squared length. For example, A=(0,0,0), B=(2,0,0) and P=(3,1,0) give
    /// 6/4=1.5, which clamps to 1. A segment shorter than about 0.001 returns 0.
    /// </summary>
    public static float ClosestFraction(float px, float py, float pz, float ax, float ay, float az, float bx, float by, float bz)
    {
        float abx = bx - ax;
        float aby = by - ay;
        float abz = bz - az;
        float denominator = abx * abx + aby * aby + abz * abz;
        if (denominator <= 1e-6f)
        {
            return 0f;
        }
        float fraction = ((px - ax) * abx + (py - ay) * aby + (pz - az) * abz) / denominator;
        return Math.Max(0f, Math.Min(1f, fraction));
    }

    /// <summary>
    /// Progress values count whole segments, so segment n covers progress n to n+1. For example,
    /// previous 1.4 and current 2.3 give segment 1 the local range 0.4 to 1 and segment 2 the range
    /// 0 to 0.3. Moving backwards, or missing the segment, returns false.
    /// </summary>
    public static bool SweptSegment(float previous, float current, int segment, out float start, out float end)
    {
        start = Math.Max(0f, previous - segment);
        end = Math.Min(1f, current - segment);
        return current >= previous && start <= end && start <= 1f && end >= 0f;
    }

    /// <summary>
    /// A hit needs a growing radius, a height inside the band, and a distance inside the swept band
    /// widened by halfWidth on both sides. The inner edge never goes below 0.
    /// </summary>
    public static bool ExpandingRingCrossed(float distance, float height, float previousRadius, float currentRadius, float halfWidth, float minimumHeight, float maximumHeight)
    {
        if (currentRadius < previousRadius || height < minimumHeight || height > maximumHeight)
        {
            return false;
        }
        halfWidth = Math.Max(0f, halfWidth);
        return distance >= Math.Max(0f, previousRadius - halfWidth) && distance <= currentRadius + halfWidth;
    }

    /// <summary>
    /// The C# remainder keeps the sign of the dividend, so a negative remainder gets one full turn
    /// added to land in the positive range.
    /// </summary>
    public static float NormalizeRadians(float angle)
    {
        var fullTurn = (float)(Math.PI * 2.0);
        angle %= fullTurn;
        return angle < 0f ? angle + fullTurn : angle;
    }

    /// <summary>
    /// The sweep runs counterclockwise from start by width = end - start, widened by the tolerance
    /// on both ends. A sweep whose widened width reaches a full turn accepts every angle. An angle
    /// just before start wraps to nearly a full turn, which is why the second comparison exists.
    /// </summary>
    public static bool AngleInPositiveSweep(float angle, float start, float end, float tolerance)
    {
        if (end < start)
        {
            return false;
        }

        var fullTurn = (float)(Math.PI * 2.0);
        var width = end - start;
        tolerance = Math.Max(0f, tolerance);
        if (width + tolerance * 2f >= fullTurn)
        {
            return true;
        }
        var relative = NormalizeRadians(angle - start);
        return relative <= width + tolerance || relative >= fullTurn - tolerance;
    }

    /// <summary>
    /// Keeps the orbit at least half a pocket from the centre and half a pocket inside the
    /// challenge edge. For example, distance 10, challenge 6 and pocket 2 give a minimum of 1, a
    /// maximum of 5 and a result of 5.
    /// </summary>
    public static float SafeOrbitRadius(float participantDistance, float challengeRadius, float pocketRadius)
    {
        participantDistance = Math.Max(0f, participantDistance);
        challengeRadius = Math.Max(0.5f, challengeRadius);
        pocketRadius = Math.Max(0.1f, pocketRadius);
        float minimum = Math.Max(0.5f, pocketRadius * 0.5f);
        float maximum = Math.Max(minimum, challengeRadius - pocketRadius * 0.5f);
        return Math.Max(minimum, Math.Min(maximum, participantDistance));
    }
}
