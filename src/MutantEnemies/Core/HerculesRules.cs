using System;

namespace Lorrato.MutantEnemies.Core
{
    /// <summary>
    /// Tuning constants and pure decision math for the Hercules enemy, kept free of Unity types.
    /// </summary>
    public static class HerculesRules
    {
        public const float MonsterSearchRadius = 15f;
        public const float MaxApproachPathLength = 18f;
        public const float PickupReach = 2f;
        public const float ApproachSpeed = 5.8f;
        public const float ChaseSpeed = 5.6f;
        public const float CarryLiftSeconds = .42f;
        public const float ThrowWindupSeconds = .65f;
        public const float ThrowFallbackSeconds = .48f;
        public const float ThrowCooldownPerVictim = 4.5f;
        public const float MinThrowSpeed = 10.5f;
        public const float MaxThrowSpeed = 22f;
        public const float ThrowGravity = 9.81f;
        public const int ThrowHitDamage = 16;
        public const float ThrowHitTumbleSeconds = 1.15f;
        public const float ThrowHitKnockback = 9.5f;
        public const float ThrowLandingGraceSeconds = .35f;
        public const float ThrowMaxFlightSeconds = 1.85f;
        public const float LeapCooldown = 4.2f;
        public const float LeapMinRange = 2.2f;
        public const float LeapMaxRange = 13.5f;
        public const float LeapWindupSeconds = .58f;
        public const float LeapGravity = 14.5f;
        public const float LeapMinFlight = .55f;
        public const float LeapMaxFlight = .92f;
        public const float LeapMaxTrackAccel = 11f;
        public const float LeapMaxHorizSpeed = 13.5f;
        public const float LeapTrackCutoffNorm = .65f;
        public const float SlamRadius = 2.85f;
        public const int SlamDamage = 22;
        public const float SlamTumbleSeconds = .95f;
        public const float SlamKnockback = 9f;
        public const float SlamRecoverySeconds = .65f;

        /// <summary>Whether a monster species may be thrown; a few controller types are excluded.</summary>
        public static bool IsSpeciesThrowable(string controllerTypeName)
        {
            if (string.IsNullOrWhiteSpace(controllerTypeName)) return false;
            switch (controllerTypeName)
            {
                case "EnemyCeilingEye":
                case "EnemyOogly":
                case "EnemyThinMan":
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>Combines the species gate with the per-monster exclusions.</summary>
        public static bool CanTargetMonster(
            string controllerTypeName,
            bool isSelf,
            bool isBigBang,
            bool isClaimedOrBusyHercules,
            bool isMindwardShielded,
            bool isHiddenAmbushBug,
            bool isRobeEcho,
            bool isDeadOrDespawned,
            bool isKinematic,
            bool onCooldown)
        {
            // The species gate runs first, so an excluded or blank controller name is rejected
            // whatever the other flags say.
            if (!IsSpeciesThrowable(controllerTypeName)) return false;
            return !isSelf && !isBigBang && !isClaimedOrBusyHercules && !isMindwardShielded
                && !isHiddenAmbushBug && !isRobeEcho && !isDeadOrDespawned && !isKinematic && !onCooldown;
        }

        /// <summary>Monster candidate priority. Highest wins.
        /// Returns <see cref="float.NegativeInfinity"/> for an unreachable or invalid candidate.</summary>
        public static float ScoreMonsterCandidate(float distToHercules, float distToPlayer, float pathCost, float approxMass, bool grabbedByPlayer)
        {
            // Paths that are invalid, negative, or longer than 18 m are unreachable and score
            // -infinity.
            if (float.IsNaN(pathCost) || float.IsInfinity(pathCost) || pathCost < 0f || pathCost > MaxApproachPathLength) return float.NegativeInfinity;
            if (float.IsNaN(distToHercules) || float.IsInfinity(distToHercules) || distToHercules < 0f) return float.NegativeInfinity;
            // An unknown player distance counts as 25 m, which costs min(10, 9 * .45) = 4.05
            // points.
            float playerDist = float.IsNaN(distToPlayer) || float.IsInfinity(distToPlayer) || distToPlayer < 0f ? 25f : distToPlayer;
            // An unknown or non-positive mass counts as 2, which earns the light-monster bonus.
            float mass = float.IsNaN(approxMass) || float.IsInfinity(approxMass) || approxMass <= 0f ? 2f : approxMass;
            // The path weight reuses ThrowHitTumbleSeconds (1.15), so changing that constant also
            // changes target choice. Example: path 8, distance to Hercules 6, player distance 10,
            // mass 3 gives 26 - 9.2 - 2.7 + 1.8 + 2.2 = 18.1.
            float score = 26f - pathCost * ThrowHitTumbleSeconds - distToHercules * .45f;
            // The bonus for monsters near the player goes up to 4.8 at 0 m. The penalty beyond 16
            // m caps at 10, which is reached at about 38.2 m.
            score += playerDist <= 16f ? (16f - playerDist) * .3f : -Math.Min(10f, (playerDist - 16f) * .45f);
            // Mass up to 6 earns a flat +2.2. Each unit above 6 costs .35, capped at 6, which is
            // reached at about 23.1.
            score += mass <= 6f ? 2.2f : -Math.Min(6f, (mass - 6f) * .35f);
            if (grabbedByPlayer) score -= 2.5f;
            return score;
        }

        /// <summary>Attack precedence: throw whenever a throwable monster exists, leap when the
        /// player is in the 2.2-13.5 m band with no usable monster, otherwise close distance.</summary>
        public static HerculesAttackMode ChooseAttackMode(bool hasThrowableMonster, bool hasTargetPlayer, float playerDistance, bool leapReady)
        {
            // With no target player the result is Idle even when a throwable monster is available.
            if (!hasTargetPlayer) return HerculesAttackMode.Idle;
            if (hasThrowableMonster) return HerculesAttackMode.ThrowMonster;
            // A NaN or infinite distance falls through to CloseDistance.
            if (leapReady && !float.IsNaN(playerDistance) && playerDistance >= LeapMinRange && playerDistance <= LeapMaxRange) return HerculesAttackMode.LeapSlam;
            return HerculesAttackMode.CloseDistance;
        }

        /// <summary>Launch velocity for a ballistic arc over the given offset.
        /// Flight time grows with distance and is clamped to 0.28-1.35 s; under a low ceiling the
        /// flight is shortened so the arc stays below it. The launch speed is kept within
        /// <paramref name="minSpeed"/>-<paramref name="maxSpeed"/> and the vertical speed within
        /// the ceiling's ascent limit.</summary>
        public static void ComputeBallisticVelocity(float dx, float dy, float dz, float gravity, float minSpeed, float maxSpeed, float ceilingClearanceY, out float vx, out float vy, out float vz, out float flightTime)
        {
            // Gravity at or below .5, or NaN, falls back to 9.81.
            float g = gravity > .5f ? gravity : ThrowGravity;
            float speedLow = Math.Max(.5f, minSpeed);
            // This keeps speedHigh at or above speedLow even when the bounds are passed in the
            // wrong order.
            float speedHigh = Math.Max(speedLow, maxSpeed);
            float horizOnly = (float)Math.Sqrt(dx * dx + dz * dz);
            // Example: 10 m horizontal with 2 m rise gives 10/13.5 + .09 + .14 ≈ 0.97 s. A drop
            // (negative dy) never shortens the flight.
            float flight = horizOnly / 13.5f + Math.Max(0f, dy) * .045f + .14f;
            if (flight < .28f) flight = .28f;
            if (flight > 1.35f) flight = 1.35f;

            float ceiling = float.IsNaN(ceilingClearanceY) || ceilingClearanceY <= 0f ? 6f : ceilingClearanceY;
            // ThrowLandingGraceSeconds is reused here as a 0.35 m headroom margin. Example: a 6 m
            // ceiling gives 5.65, so maxAscent = sqrt(2 * 9.81 * 5.65) ≈ 10.5 m/s.
            float launchCeiling = float.IsPositiveInfinity(ceiling) ? 50f : Math.Max(.45f, ceiling - ThrowLandingGraceSeconds);
            float maxAscent = (float)Math.Sqrt(2f * g * launchCeiling);
            // This solves dy = vy*t - g*t²/2 for vy at the chosen flight time.
            float impliedVy = (dy + .5f * g * flight * flight) / flight;
            if (impliedVy > maxAscent && dy <= launchCeiling)
            {
                float remaining = Math.Max(0f, maxAscent * maxAscent - 2f * g * dy);
                // This is the earlier root of the same equation with vy fixed at maxAscent, so the
                // target is reached while the arc is still rising. For dy ≤ 0 the result is
                // non-positive and gets rejected below.
                float shortFlight = (maxAscent - (float)Math.Sqrt(remaining)) / g;
                if (shortFlight >= .16f && shortFlight < flight)
                {
                    flight = shortFlight;
                    impliedVy = (dy + .5f * g * flight * flight) / flight;
                }
            }
            // If shortening did not help, the vertical speed is capped and the arc no longer lands
            // exactly on the offset.
            if (impliedVy > maxAscent) impliedVy = maxAscent;
            float outVx = dx / flight;
            float outVz = dz / flight;

            float total = (float)Math.Sqrt(outVx * outVx + impliedVy * impliedVy + outVz * outVz);
            // A zero offset gets a fixed small launch along +z.
            if (total < .001f)
            {
                vx = 0f; vy = Math.Min(speedLow, maxAscent); vz = speedLow;
                flightTime = flight;
                return;
            }
            // Scaling down keeps the direction, but flightTime is still the value computed before
            // scaling.
            if (total > speedHigh)
            {
                float scale = speedHigh / total;
                outVx *= scale; impliedVy *= scale; outVz *= scale;
            }
            else if (total < speedLow)
            {
                // Below the minimum speed: stretch the horizontal component so the launch speed
                // reaches the minimum while the vertical lift stays as it is.
                float horizMag = (float)Math.Sqrt(outVx * outVx + outVz * outVz);
                if (horizMag > .01f)
                {
                    // Because total < speedLow, |vy| < speedLow here, so the lift is positive.
                    float lift = (float)Math.Sqrt(Math.Max(0f, speedLow * speedLow - impliedVy * impliedVy));
                    float horizScale = lift / horizMag;
                    outVx *= horizScale; outVz *= horizScale;
                }
                else
                {
                    // No horizontal direction to stretch along: scale the whole vector up to the
                    // minimum speed, keeping the vertical part within the ascent limit.
                    float scale = speedLow / total;
                    outVx *= scale; impliedVy = Math.Min(maxAscent, impliedVy * scale); outVz *= scale;
                }
            }
            vx = outVx;
            vy = Math.Min(impliedVy, maxAscent);
            vz = outVz;
            flightTime = flight;
        }

        /// <summary>Horizontal target tracking for the telegraphed leap. Past the tracking cutoff or
        /// without line of sight it returns the incoming velocity unchanged. Otherwise it steers the
        /// horizontal velocity toward the player under an acceleration and speed cap.</summary>
        public static void SteerLeapVelocity(float vx, float vz, float targetDx, float targetDz, float tNorm, float dt, float maxAccel, float maxHorizSpeed, bool hasLineOfSight, out float nextVx, out float nextVz)
        {
            // A negative tNorm still steers and is treated as 0 below.
            if (!hasLineOfSight || float.IsNaN(tNorm) || tNorm > LeapTrackCutoffNorm || dt <= 0f)
            {
                nextVx = vx; nextVz = vz;
                return;
            }
            float distSq = targetDx * targetDx + targetDz * targetDz;
            // Already over the target, so there is no direction to steer toward.
            if (distSq < .000001f)
            {
                nextVx = vx; nextVz = vz;
                return;
            }
            float dist = (float)Math.Sqrt(distSq);
            // tNorm is clamped to 0-0.8, and the remaining time never goes below 0.18 s. Example:
            // tNorm .5 gives .36 s, so a 6 m gap wants 16.7 m/s, which maxHorizSpeed then caps.
            float timeLeft = Math.Max(.18f, (1f - Math.Min(.8f, Math.Max(0f, tNorm))) * .72f);
            float desired = Math.Min(maxHorizSpeed, Math.Max(3.5f, dist / timeLeft));
            float wantVx = targetDx / dist * desired;
            float wantVz = targetDz / dist * desired;
            float deltaX = wantVx - vx;
            float deltaZ = wantVz - vz;
            float deltaMag = (float)Math.Sqrt(deltaX * deltaX + deltaZ * deltaZ);
            // The change per step is limited to maxAccel*dt. For example, 11 * 0.02 allows 0.22
            // m/s per 50 Hz step.
            float maxBump = Math.Max(0f, maxAccel * dt);
            if (deltaMag > maxBump && deltaMag > .000001f)
            {
                float scale = maxBump / deltaMag;
                deltaX *= scale; deltaZ *= scale;
            }
            float outX = vx + deltaX;
            float outZ = vz + deltaZ;
            float speed = (float)Math.Sqrt(outX * outX + outZ * outZ);
            // Applied after the acceleration step, because adding the bump to the incoming speed
            // can exceed the cap.
            if (speed > maxHorizSpeed && speed > .000001f)
            {
                float scale = maxHorizSpeed / speed;
                outX *= scale; outZ *= scale;
            }
            nextVx = outX;
            nextVz = outZ;
        }

        /// <summary>Damage policy for a thrown monster: death-pit damage always applies, any other
        /// damage only while the monster is not throw-protected.</summary>
        public static bool ShouldAllowMonsterDamage(bool isDeathPit, bool isThrowProtected)
        {
            return isDeathPit || !isThrowProtected;
        }

        /// <summary>Slam damage for a target at the given distance; none when blocked by cover or
        /// outside the slam radius.</summary>
        public static int SlamDamageForTarget(float distance, bool blockedByCover)
        {
            // A target exactly at SlamRadius still takes full damage. There is no falloff with
            // distance.
            if (blockedByCover || float.IsNaN(distance) || distance < 0f || distance > SlamRadius) return 0;
            return SlamDamage;
        }
    }
}
