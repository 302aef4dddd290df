using System;

namespace Lorrato.MutantEnemies.Core;

/// <summary>Pure Mindward rules (mode selection, radii, precedence). No Unity.</summary>
internal static class MindwardRules
{
    internal const float IdleRadius = 1.65f;
    /// <summary>Wider than core TK reach so the wand can hit the shell first.</summary>
    internal const float MinExpandedRadius = 3.9f;
    internal const float ExpandedRangeMultiplier = 1.08f;
    internal const float ExpandSpeed = 14f;
    internal const float ContractSpeed = 9f;
    /// <summary>Scales TK/running push force down to a shoulder-check feel.</summary>
    internal const float MinKnockbackImpulse = 2.4f;
    internal const float MaxKnockbackImpulse = 10.5f;
    /// <summary>Impulse applied to a thrown valuable when its world path enters the ward.</summary>
    internal const float ThrowRepelSpeed = 8.5f;

    /// <summary>
    /// Collapse wins over every other flag. Otherwise attack phase or telekinesis expands the ward,
    /// and anything else gives personal mode.
    /// </summary>
    internal static MindwardBarrierMode ResolveMode(bool alive, bool stunned, bool goneOrUnknown, bool inAttackPhase, bool telekinesisActive)
    {
        if (!alive || stunned || goneOrUnknown) return MindwardBarrierMode.Collapsed;
        return (inAttackPhase || telekinesisActive) ? MindwardBarrierMode.Expanded : MindwardBarrierMode.Personal;
    }

    internal static float TargetRadius(MindwardBarrierMode mode, float telekinesisRange)
    {
        if (mode == MindwardBarrierMode.Collapsed) return 0f;
        if (mode == MindwardBarrierMode.Personal) return IdleRadius;
        // A non-finite or non-positive range falls back to 4, giving 4 × 1.08 = 4.32. A range of 3
        // gives 3.24, which is lifted to 3.9.
        var baseR = double.IsNaN(telekinesisRange) || double.IsInfinity(telekinesisRange) || telekinesisRange <= 0f ? 4f : telekinesisRange;
        return Math.Max(MinExpandedRadius, baseR * ExpandedRangeMultiplier);
    }

    internal static float StepRadius(float current, float target, float dt)
    {
        // A zero target snaps to 0 at once, so a collapse never animates down.
        if (target <= 0f) return 0f;
        if (double.IsNaN(current) || double.IsInfinity(current) || current < 0f) current = 0f;
        // An invalid dt leaves the radius unchanged.
        if (double.IsNaN(dt) || double.IsInfinity(dt) || dt <= 0f) return current;
        var speed = target > current ? ExpandSpeed : ContractSpeed;
        var max = speed * dt;
        // Snapping when within one step avoids overshoot. At dt 0.02 the radius grows 0.28 per
        // step, so 1.65 → 4.32 takes about 0.19 s.
        if (Math.Abs(target - current) <= max) return target;
        return current + Math.Sign(target - current) * max;
    }

    /// <summary>Inside the sphere (margin outward for body scan); false if no ward.</summary>
    internal static bool IsInside(float dx, float dy, float dz, float radius, float margin = 0f)
    {
        if (radius <= 0f) return false;
        var r = radius + margin;
        if (r <= 0f) return false;
        // A point exactly on the surface counts as inside. A negative margin can shrink r to
        // nothing, which returns false above.
        return dx * dx + dy * dy + dz * dz <= r * r;
    }

    /// <summary>Whether a hostile hit can damage/stun the ward (player drives expanded + attacker inside).</summary>
    internal static bool CanDamageOrStunWard(MindwardBarrierMode mode, bool isPit, bool attackerInside)
    {
        // Pit hits always land. Personal mode blocks all other hits, and expanded mode lets
        // through only attackers who are inside.
        if (mode == MindwardBarrierMode.Collapsed || isPit) return true;
        if (mode == MindwardBarrierMode.Personal) return false;
        return attackerInside;
    }

    /// <summary>Can we affect a target at feet/point that is inside the same ward as the attacker?</summary>
    internal static bool CanAffectInteriorTarget(MindwardBarrierMode mode, bool targetInside, bool attackerInside)
    {
        // Targets outside the ward are never shielded by it.
        if (mode == MindwardBarrierMode.Collapsed || !targetInside) return true;
        if (mode == MindwardBarrierMode.Personal) return false;
        return attackerInside;
    }

    /// <summary>Grab rays/spheres blocked by ward rules (personal protects player; expanded allows inside).</summary>
    internal static bool IsGrabBlocked(
        MindwardBarrierMode mode,
        bool targetIsWard,
        bool targetInside,
        bool rayHitsSphereFromOutside,
        bool playerInside)
    {
        if (mode == MindwardBarrierMode.Collapsed) return false;
        if (mode == MindwardBarrierMode.Personal)
            return targetIsWard || targetInside || rayHitsSphereFromOutside;
        // In expanded mode, a player inside the sphere is never blocked.
        return (!playerInside && (targetIsWard || targetInside || rayHitsSphereFromOutside));
    }

    /// <summary>Scales game TK push into a ranged shove.</summary>
    internal static float KnockbackImpulse(float rawForce, float mass)
    {
        // A bad or zero force means 20, and a bad mass or one below 0.25 means 1. Force 20 with
        // mass 1 gives (2.2 + 2.8) × 1.1 = 5.5, which is then clamped to 2.4–10.5.
        var force = double.IsNaN(rawForce) || double.IsInfinity(rawForce) || rawForce <= 0f ? 20f : rawForce;
        var m = double.IsNaN(mass) || double.IsInfinity(mass) || mass < 0.25f ? 1f : mass;
        var impulse = (2.2f + force * 0.14f) * (0.75f + m * 0.35f);
        if (impulse < MinKnockbackImpulse) return MinKnockbackImpulse;
        if (impulse > MaxKnockbackImpulse) return MaxKnockbackImpulse;
        return impulse;
    }

    /// <summary>First hit where segment crosses sphere boundary shrinking toward center.</summary>
    internal static bool TrySegmentSphereEntry(
        float ox, float oy, float oz,
        float ex, float ey, float ez,
        float cx, float cy, float cz,
        float radius,
        out float tHit,
        out float hx, out float hy, out float hz,
        out float nx, out float ny, out float nz)
    {
        // On false, the outputs hold the origin and an up normal.
        tHit = 0f;
        hx = ox;
        hy = oy;
        hz = oz;
        nx = 0f;
        ny = 1f;
        nz = 0f;
        if (radius <= 0.01f) return false;

        var ocx = ox - cx;
        var ocy = oy - cy;
        var ocz = oz - cz;
        var r2 = radius * radius;
        var c = ocx * ocx + ocy * ocy + ocz * ocz - r2;
        // An origin inside or on the sphere is not an entry.
        if (c <= 0f) return false;

        var dx = ex - ox;
        var dy = ey - oy;
        var dz = ez - oz;
        var a = dx * dx + dy * dy + dz * dz;
        if (a <= 1e-8f) return false;

        var b = ocx * dx + ocy * dy + ocz * dz;
        // A segment heading away from the center cannot enter.
        if (b > 0f) return false;

        var disc = b * b - a * c;
        if (disc < 0f) return false;

        // This is the nearer root. For example, origin (5,0,0), end (0,0,0), center 0 and radius 2
        // give a=25, b=−25, c=21, t=0.6, a hit at (2,0,0) and normal (1,0,0).
        var t = (-b - (float)Math.Sqrt(disc)) / a;
        // With the origin outside and b ≤ 0, this root is non-negative, so the clamp only absorbs
        // rounding.
        if (t < 0f) t = 0f;
        // Past 1, the sphere lies beyond the segment end.
        if (t > 1f) return false;

        tHit = t;
        hx = ox + dx * t;
        hy = oy + dy * t;
        hz = oz + dz * t;
        var rx = hx - cx;
        var ry = hy - cy;
        var rz = hz - cz;
        var len = (float)Math.Sqrt(rx * rx + ry * ry + rz * rz);
        if (len > 1e-5f)
        {
            nx = rx / len;
            ny = ry / len;
            nz = rz / len;
        }
        return true;
    }
}
