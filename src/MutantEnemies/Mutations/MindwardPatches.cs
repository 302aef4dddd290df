/*
 * Lets each ward in Mindward.ActiveWards veto player grabs, gun shots, hurt-collider hits and
 * enemy damage or stun, through Harmony patches on the game's own methods. Every patch returns
 * early when no ward is active, and every catch logs once through Log.Once and lets the game's own
 * method go on as normal. The grab patches test the line from the player's camera to the target
 * with ShouldBlockGrab and call TriggerGrabZap on a block, and the gun patch cuts the shot off at
 * the nearest ward sphere. The EnemyHurt and OnCollisionStay prefixes raise the static counters
 * PitHurtDepth and InteriorAuthorizedDepth, their finalizers lower them again, and the
 * EnemyHealth.Hurt and stun guards read these counters to decide which damage gets through to a
 * warded enemy.
 */
using System;
using HarmonyLib;
using Lorrato.MutantEnemies.Core;
using UnityEngine;

namespace Lorrato.MutantEnemies.Mutations
{
    /// <summary>
    /// Four patches on PhysGrabber: starting a grab, a forced grab, the aim raycast and holding an
    /// object. In each of them the first ward in list order that blocks ends the loop.
    /// </summary>
    [HarmonyPatch]
    internal static class MindwardGrabPatches
    {
        /// <summary>
        /// Returning false skips StartGrabbingPhysObject, so the object is never picked up.
        /// Returning true lets the grab run unchanged.
        /// </summary>
        [HarmonyPatch(typeof(PhysGrabber), "StartGrabbingPhysObject")]
        [HarmonyPrefix]
        private static bool StartGrabPrefix(PhysGrabber __instance, RaycastHit hit, PhysGrabObject _physGrabObject)
        {
            try
            {
                // A null grabber or object falls through to the game's own code, since there is
                // nothing to test.
                if (Mindward.ActiveWards.Count == 0 || __instance == null || _physGrabObject == null)
                    return true;
                var avatar = __instance.playerAvatar;
                // The camera override transform is the origin when the avatar has a local camera,
                // and the grabber's own transform is used otherwise. The same fallback repeats in
                // the other grab patches.
                var cam = avatar != null && avatar.localCamera != null ? avatar.localCamera.GetOverrideTransform() : __instance.transform;
                var attemptOrigin = cam != null ? cam.position : __instance.transform.position;
                // The raycast hit point is used only when the hit has a collider. Otherwise the
                // object's centerPoint stands in as the target.
                var targetPoint = hit.collider != null ? hit.point : _physGrabObject.centerPoint;
                for (var i = 0; i < Mindward.ActiveWards.Count; i++)
                {
                    var ward = Mindward.ActiveWards[i];
                    if (ward == null)
                        continue;
                    if (!ward.ShouldBlockGrab(avatar, attemptOrigin, targetPoint, _physGrabObject, out var impact, out var normal))
                        continue;
                    // grabbed is cleared by hand because the original method is skipped and cannot
                    // set the grab state itself.
                    __instance.grabbed = false;
                    ward.TriggerGrabZap(__instance, impact, normal);
                    return false;
                }
            }
            catch (Exception error) { Log.Once("mindward-start-grab", "Mindward grab patch fallback: " + error.Message); }
            // The catch path also returns true, so a failing patch never blocks a grab.
            return true;
        }

        /// <summary>
        /// Works like StartGrabPrefix, except that the target is always centerPoint and grabbed is
        /// left as it is.
        /// </summary>
        [HarmonyPatch(typeof(PhysGrabber), "ForceGrabPhysObject")]
        [HarmonyPrefix]
        private static bool ForceGrabPrefix(PhysGrabber __instance, PhysGrabObject _physObject)
        {
            try
            {
                if (Mindward.ActiveWards.Count == 0 || __instance == null || _physObject == null)
                    return true;
                var avatar = __instance.playerAvatar;
                var cam = avatar != null && avatar.localCamera != null ? avatar.localCamera.GetOverrideTransform() : __instance.transform;
                var attemptOrigin = cam != null ? cam.position : __instance.transform.position;
                var targetPoint = _physObject.centerPoint;
                for (var i = 0; i < Mindward.ActiveWards.Count; i++)
                {
                    var ward = Mindward.ActiveWards[i];
                    if (ward == null)
                        continue;
                    if (!ward.ShouldBlockGrab(avatar, attemptOrigin, targetPoint, _physObject, out var impact, out var normal))
                        continue;
                    ward.TriggerGrabZap(__instance, impact, normal);
                    return false;
                }
            }
            catch (Exception error) { Log.Once("mindward-force-grab", "Mindward force-grab fallback: " + error.Message); }
            return true;
        }

        /// <summary>
        /// Runs after the aim raycast, only for the local player's grabber while it holds nothing.
        /// When an object is being aimed at and a ward blocks it, the aim target is cleared and the
        /// crosshair is cancelled, and the zap fires only if _grab is set.
        /// </summary>
        [HarmonyPatch(typeof(PhysGrabber), "RayCheck")]
        [HarmonyPostfix]
        private static void RayCheckPostfix(PhysGrabber __instance, bool _grab)
        {
            try
            {
                if (Mindward.ActiveWards.Count == 0 || __instance == null || __instance.grabbed)
                    return;
                var avatar = __instance.playerAvatar;
                if (avatar == null || !World.IsLocal(avatar))
                    return;
                var cam = avatar.localCamera != null ? avatar.localCamera.GetOverrideTransform() : __instance.transform;
                var rayOrigin = cam != null ? cam.position : __instance.transform.position;
                var rayForward = cam != null ? cam.forward : __instance.transform.forward;
                // This is null when the ray found no grabbable object. In that case the ward is
                // probed at a point along the view instead.
                var phys = Native.Read<PhysGrabObject>(MindwardNative.GrabberLookingAt, __instance);
                // With no object, the probe point lies along forward at the grab range capped at
                // 8. For example, a grabRange of 12 gives a point 8 units out, and a grabRange of
                // 3 gives 3.
                var targetPoint = phys != null
                    ? phys.centerPoint
                    : rayOrigin + rayForward * Mathf.Min(__instance.grabRange, 8.0f);

                for (var i = 0; i < Mindward.ActiveWards.Count; i++)
                {
                    var ward = Mindward.ActiveWards[i];
                    if (ward == null)
                        continue;

                    // impact and normal are declared outside the branches because only the object
                    // branch reaches the shared handling below. The empty-space branch returns or
                    // continues on its own.
                    Vector3 impact, normal;
                    if (phys != null)
                    {
                        if (!ward.ShouldBlockGrab(avatar, rayOrigin, targetPoint, phys, out impact, out normal))
                            continue;
                    }
                    else if (_grab && ward.ShouldBlockGrab(avatar, rayOrigin, targetPoint, null, out var blockPoint, out var blockNormal))
                    {
                        // Grabbing at empty space behind a ward still zaps, but only on an actual
                        // grab press.
                        Aim.instance?.SetState(Aim.State.Cancel);
                        ward.TriggerGrabZap(__instance, blockPoint, blockNormal);
                        return;
                    }
                    else
                    {
                        continue;
                    }

                    // Clearing the aimed-at object stops the grabber from treating the blocked
                    // object as its target.
                    MindwardNative.GrabberLookingAt?.SetValue(__instance, null);
                    Aim.instance?.SetState(Aim.State.Cancel);
                    if (_grab)
                        ward.TriggerGrabZap(__instance, impact, normal);
                    return;
                }
            }
            catch (Exception error) { Log.Once("mindward-raycheck", "Mindward RayCheck fallback: " + error.Message); }
        }

        /// <summary>
        /// Rechecks a held object each time PhysGrabLogic runs. If the grab point has moved behind
        /// a ward, the player is zapped and the object is dropped.
        /// </summary>
        [HarmonyPatch(typeof(PhysGrabber), "PhysGrabLogic")]
        [HarmonyPostfix]
        private static void PhysGrabLogicPostfix(PhysGrabber __instance)
        {
            try
            {
                if (Mindward.ActiveWards.Count == 0 || __instance == null || !__instance.grabbed)
                    return;
                var phys = Native.Read<PhysGrabObject>(MindwardNative.GrabberHeld, __instance);
                if (phys == null)
                    return;
                var avatar = __instance.playerAvatar;
                var cam = avatar != null && avatar.localCamera != null ? avatar.localCamera.GetOverrideTransform() : __instance.transform;
                var attemptOrigin = cam != null ? cam.position : __instance.transform.position;
                // The live grab point is tested when present, so moving the hold point across a
                // ward triggers the block even if the object's center has not crossed it.
                var targetPoint = __instance.physGrabPoint != null ? __instance.physGrabPoint.position : phys.centerPoint;
                for (var i = 0; i < Mindward.ActiveWards.Count; i++)
                {
                    var ward = Mindward.ActiveWards[i];
                    if (ward == null)
                        continue;
                    if (!ward.ShouldBlockGrab(avatar, attemptOrigin, targetPoint, phys, out var impact, out var normal))
                        continue;
                    ward.TriggerGrabZap(__instance, impact, normal);
                    // When the object has no PhotonView, -1 is passed as its view id.
                    var objectViewId = phys.GetComponent<Photon.Pun.PhotonView>()?.ViewID ?? -1;
                    // Multiplayer games release the object through OverrideGrabRelease, and
                    // single-player games call ReleaseObject directly, each with its own delay
                    // value.
                    if (SemiFunc.IsMultiplayer())
                        __instance.OverrideGrabRelease(objectViewId, 0.5f);
                    else
                        __instance.ReleaseObject(objectViewId, 0.25f);
                    return;
                }
            }
            catch (Exception error) { Log.Once("mindward-grablogic", "Mindward PhysGrabLogic fallback: " + error.Message); }
        }
    }

    /// <summary>
    /// Edits the by-ref shot endpoint and hit flags before ShootBullet runs, so the bullet stops at
    /// the nearest ward it would enter.
    /// </summary>
    [HarmonyPatch(typeof(ItemGun), "ShootBullet")]
    internal static class MindwardGunDeflectPatch
    {
        private static void Prefix(ItemGun __instance, ref Vector3 _endPosition, ref bool _hit, ref bool _surfaceHit)
        {
            try
            {
                if (Mindward.ActiveWards.Count == 0 || __instance == null || __instance.gunMuzzle == null)
                    return;
                var origin = __instance.gunMuzzle.position;
                var targetPoint = _endPosition;
                var delta = targetPoint - origin;
                // For an endpoint closer than 0.01 units to the muzzle, where the squared length
                // is under 0.0001, the muzzle's forward vector is used as the direction.
                var rayDirection = delta.sqrMagnitude > 0.0001f ? delta.normalized : __instance.gunMuzzle.forward;
                var held = Native.Read<PhysGrabObject>(MindwardNative.GunPhysObj, __instance);
                // The holder is taken from the last grabber field, with the first entry in
                // playerGrabbing as a fallback. It is only needed for the Expanded-mode exemption
                // below.
                var holder = held != null ? Native.Read<PlayerAvatar>(MindwardNative.PhysLastGrabber, held) : null;
                if (holder == null && held != null && held.playerGrabbing != null && held.playerGrabbing.Count > 0)
                    holder = held.playerGrabbing[0]?.playerAvatar;

                // Keeps the ward with the smallest entry value along the segment. The >= test
                // means that on a tie the ward earlier in the list wins.
                var bestEnter = float.MaxValue;
                Mindward blocker = null;
                var blockPoint = targetPoint;
                var blockNormal = Vector3.up;
                for (var i = 0; i < Mindward.ActiveWards.Count; i++)
                {
                    var ward = Mindward.ActiveWards[i];
                    if (ward == null)
                        continue;
                    var mode = ward.EvaluateMode();
                    if (mode == MindwardBarrierMode.Neutralized)
                        continue;
                    // An Expanded ward lets through shots fired by a holder who stands inside it.
                    if (mode == MindwardBarrierMode.Expanded && holder != null && ward.IsPlayerInside(holder))
                        continue;
                    // The sphere is padded by 0.08 beyond EffectiveRadius, so shots that only
                    // graze the edge are also caught.
                    var radius = ward.EffectiveRadius + 0.08f;
                    var center = ward.Center;
                    if (!MindwardRules.TrySegmentSphereEntry(
                            origin.x, origin.y, origin.z, targetPoint.x, targetPoint.y, targetPoint.z,
                            center.x, center.y, center.z, radius,
                            out var enter, out var hx, out var hy, out var hz, out var nx, out var ny, out var nz))
                        continue;
                    if (enter >= bestEnter)
                        continue;
                    bestEnter = enter;
                    blocker = ward;
                    blockPoint = new Vector3(hx, hy, hz);
                    blockNormal = new Vector3(nx, ny, nz);
                }
                if (blocker == null)
                    return;
                // The new endpoint sits 0.14 outside the entry point along the normal. For
                // example, entry (0,1,2) with normal (0,0,-1) gives (0,1,1.86).
                _endPosition = blockPoint + blockNormal * 0.14f;
                _hit = true;
                _surfaceHit = true;
                blocker.TriggerDeflectFeedback(blockPoint, blockNormal, rayDirection, true, true, 28.0f, true);
            }
            catch (Exception error) { Log.Once("mindward-gun", "Mindward gun deflect fallback: " + error.Message); }
        }
    }

    /// <summary>
    /// Gates HurtCollider hits and the EnemyHurt call by the ward's mode and by whether the
    /// collider is authorized inside the ward.
    /// </summary>
    [HarmonyPatch(typeof(HurtCollider))]
    internal static class MindwardHurtColliderPatches
    {
        /// <summary>
        /// A blocked hit sets __result to false and returns false, so CanHit reports no hit without
        /// running. Colliders from the pit pass through untouched.
        /// </summary>
        [HarmonyPatch("CanHit")]
        [HarmonyPrefix]
        private static bool CanHitPrefix(HurtCollider __instance, GameObject hitObject, Vector3 hitPosition, HurtCollider.HitType hitType, ref bool __result)
        {
            try
            {
                if (Mindward.ActiveWards.Count == 0 || __instance == null || hitObject == null)
                    return true;
                if (Mindward.IsPitHurtCollider(__instance))
                    return true;
                var sphere = Native.Read<Collider>(MindwardNative.HurtColliderField, __instance);
                // The attack's source is the hurt collider's bounds center while that collider is
                // enabled and active. Otherwise the component's transform position is used.
                var sourcePoint = sphere != null && sphere.enabled && sphere.gameObject.activeInHierarchy
                    ? sphere.bounds.center
                    : __instance.transform.position;
                // The check point starts as the raw hit position and is replaced by the chest of a
                // hit player or the centerPoint of a hit prop.
                var checkPoint = hitPosition;
                Enemy targetEnemy = null;
                PlayerAvatar targetPlayer = null;
                PhysGrabObject targetPhys = null;

                if (hitType == HurtCollider.HitType.Enemy)
                {
                    // Enemies are found through their EnemyRigidbody first, then through an Enemy
                    // component higher in the parent hierarchy.
                    targetEnemy = hitObject.GetComponentInParent<EnemyRigidbody>()?.enemy ?? hitObject.GetComponentInParent<Enemy>();
                }
                else if (hitType == HurtCollider.HitType.Player)
                {
                    targetPlayer = hitObject.GetComponentInParent<PlayerAvatar>() ?? hitObject.GetComponentInParent<PlayerTumble>()?.playerAvatar;
                    if (targetPlayer != null)
                        checkPoint = World.Chest(targetPlayer);
                }
                else if (hitType == HurtCollider.HitType.Prop)
                {
                    targetPhys = hitObject.GetComponentInParent<PhysGrabObject>();
                    if (targetPhys != null)
                        checkPoint = targetPhys.centerPoint;
                }

                for (var i = 0; i < Mindward.ActiveWards.Count; i++)
                {
                    var ward = Mindward.ActiveWards[i];
                    if (ward == null)
                        continue;
                    var mode = ward.EvaluateMode();
                    if (mode == MindwardBarrierMode.Neutralized)
                        continue;
                    // A collider hosted by the ward's own enemy is skipped for that ward, so the
                    // ward never blocks its own attacks.
                    if (__instance.enemyHost != null && __instance.enemyHost == ward.NativeEnemy)
                        continue;

                    var approved = ward.IsHurtColliderAuthorizedInside(__instance);
                    var targetingWardEnemy = targetEnemy != null && targetEnemy == ward.NativeEnemy;
                    // Hits on the ward's own enemy go through only when CanDamageOrStunWard allows
                    // the current mode and authorization.
                    if (targetingWardEnemy)
                    {
                        if (MindwardRules.CanDamageOrStunWard(mode, false, approved))
                            continue;
                        // The hit is refused even when the cooldown gate below fails. The gate
                        // only limits how often the feedback effect plays.
                        __result = false;
                        if (ward.TryCooldownGate(__instance, 0.26f))
                        {
                            var wardCenter = ward.Center;
                            // The effect direction points from the ward center toward the attack's
                            // source, and falls back to up when the two points almost coincide.
                            var incomingDir = (sourcePoint - wardCenter).sqrMagnitude > 0.0001f
                                ? (sourcePoint - wardCenter).normalized
                                : Vector3.up;
                            var feedbackPoint = wardCenter + incomingDir * ward.EffectiveRadius;
                            // The push force is the collider's enemyHitForce when it is positive
                            // and 22 otherwise.
                            ward.TriggerDeflectFeedback(feedbackPoint, incomingDir, -incomingDir, false, true,
                                __instance.enemyHitForce > 0f ? __instance.enemyHitForce : 22.0f, true);
                        }
                        return false;
                    }

                    // Inside tests differ by target: players use their position, props use the
                    // check point, and anything else uses a bare point with a 0.05 margin.
                    var interior = targetPlayer != null
                        ? ward.IsPlayerInside(targetPlayer)
                        : targetPhys != null
                            ? ward.IsPhysObjectInside(targetPhys, checkPoint)
                            : ward.IsPointInside(checkPoint, 0.05f);
                    if (MindwardRules.CanAffectInteriorTarget(mode, interior, approved))
                        continue;
                    __result = false;
                    if (ward.TryCooldownGate(__instance, 0.26f))
                    {
                        var wardCenter = ward.Center;
                        var incomingDir = (sourcePoint - wardCenter).sqrMagnitude > 0.0001f
                            ? (sourcePoint - wardCenter).normalized
                            : Vector3.up;
                        // Blocks on targets other than the ward's enemy play the effect with zero
                        // force.
                        ward.TriggerDeflectFeedback(wardCenter + incomingDir * ward.EffectiveRadius, incomingDir, -incomingDir, false, false, 0f, true);
                    }
                    return false;
                }
            }
            catch (Exception error) { Log.Once("mindward-canhit", "Mindward CanHit fallback: " + error.Message); }
            return true;
        }

        /// <summary>
        /// Records in __state which counter it raised, 0b01 for the pit and 0b10 for interior
        /// authorization, so that the finalizer lowers exactly those. The pit branch returns before
        /// the interior branch, so only one bit is ever set.
        /// </summary>
        [HarmonyPatch("EnemyHurt")]
        [HarmonyPrefix]
        private static void EnemyHurtPrefix(HurtCollider __instance, Enemy _enemy, out int __state)
        {
            // __state must be assigned before the try, because the finalizer reads it even when
            // the prefix returns early or throws.
            __state = 0;
            try
            {
                if (__instance == null || _enemy == null)
                    return;
                if (Mindward.IsPitHurtCollider(__instance))
                {
                    Mindward.PitHurtDepth++;
                    __state |= 0b01;
                    return;
                }
                var ward = Mindward.FindWardFor(_enemy);
                if (ward != null
                    && ward.EvaluateMode() == MindwardBarrierMode.Expanded
                    && ward.IsHurtColliderAuthorizedInside(__instance))
                {
                    Mindward.InteriorAuthorizedDepth++;
                    __state |= 0b10;
                }
            }
            catch (Exception error) { Log.Once("mindward-eh-pre", "Mindward EnemyHurt prefix fallback: " + error.Message); }
        }

        /// <summary>
        /// Runs whether EnemyHurt finishes or throws. Returning __exception unchanged passes any
        /// error on, and the &gt; 0 checks keep the counters from going below zero.
        /// </summary>
        [HarmonyPatch("EnemyHurt")]
        [HarmonyFinalizer]
        private static Exception EnemyHurtFinalizer(int __state, Exception __exception)
        {
            if ((__state & 0b01) != 0 && Mindward.PitHurtDepth > 0)
                Mindward.PitHurtDepth--;
            if ((__state & 0b10) != 0 && Mindward.InteriorAuthorizedDepth > 0)
                Mindward.InteriorAuthorizedDepth--;
            return __exception;
        }
    }

    /// <summary>
    /// While an enemy's rigidbody rests against an object that the ward authorizes inside,
    /// InteriorAuthorizedDepth is raised for the span of OnCollisionStay. The health guard then
    /// lets the resulting damage through.
    /// </summary>
    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "OnCollisionStay")]
    internal static class MindwardCollisionImpactPatch
    {
        private static void Prefix(PhysGrabObjectImpactDetector __instance, Collision collision, out int __state)
        {
            __state = 0;
            try
            {
                if (Mindward.ActiveWards.Count == 0 || __instance == null || collision == null || collision.transform == null)
                    return;
                var hitByEnemy = collision.transform.GetComponent<EnemyRigidbody>();
                if (hitByEnemy == null || hitByEnemy.enemy == null)
                    return;
                var ward = Mindward.FindWardFor(hitByEnemy.enemy);
                if (ward == null || ward.EvaluateMode() != MindwardBarrierMode.Expanded)
                    return;
                var phys = Native.Read<PhysGrabObject>(MindwardNative.ImpactPhysObj, __instance)
                           ?? __instance.GetComponent<PhysGrabObject>();
                // The first contact point is used when Unity reports one, and the detector's
                // position otherwise.
                var contactPoint = collision.contactCount > 0
                    ? collision.GetContact(0).point
                    : __instance.transform.position;
                if (ward.IsPhysObjectAuthorizedInside(phys, contactPoint))
                {
                    Mindward.InteriorAuthorizedDepth++;
                    __state = 1;
                }
            }
            catch (Exception error) { Log.Once("mindward-col-pre", "Mindward collision fallback: " + error.Message); }
        }

        /// <summary>
        /// Lowers the counter only when this call's prefix raised it, so calls nested inside other
        /// counted calls stay balanced.
        /// </summary>
        private static Exception Finalizer(int __state, Exception __exception)
        {
            if (__state == 1 && Mindward.InteriorAuthorizedDepth > 0)
                Mindward.InteriorAuthorizedDepth--;
            return __exception;
        }
    }

    /// <summary>
    /// The last check before damage or stun reaches an enemy that has a ward. It sees only the
    /// counters, not where the hit came from.
    /// </summary>
    [HarmonyPatch]
    internal static class MindwardHealthAndStunGuardPatch
    {
        /// <summary>
        /// Pit damage always passes. Other damage passes only for a ward in Expanded mode while
        /// InteriorAuthorizedDepth is above zero, and all other Hurt calls on a warded,
        /// non-neutralized enemy are skipped.
        /// </summary>
        [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
        [HarmonyPrefix]
        private static bool EnemyHurtGuardPrefix(EnemyHealth __instance)
        {
            try
            {
                if (Mindward.ActiveWards.Count == 0 || __instance == null)
                    return true;
                var ward = Mindward.FindWardFor(__instance);
                if (ward == null)
                    return true;
                var mode = ward.EvaluateMode();
                if (mode == MindwardBarrierMode.Neutralized)
                    return true;
                if (Mindward.PitHurtDepth > 0)
                    return true;
                if (mode == MindwardBarrierMode.Expanded && Mindward.InteriorAuthorizedDepth > 0)
                    return true;
                // Reached when no allowed path is in progress, so Hurt is skipped.
                return false;
            }
            catch (Exception error) { Log.Once("mindward-hurt-guard", "Mindward health guard fallback: " + error.Message); }
            // The catch path returns true, so an error lets the damage through.
            return true;
        }

        /// <summary>
        /// Applies the same rules as EnemyHurtGuardPrefix to stun, taking the enemy from this
        /// object or its parents.
        /// </summary>
        [HarmonyPatch(typeof(EnemyStateStunned), "Set")]
        [HarmonyPrefix]
        private static bool StunGuardPrefix(EnemyStateStunned __instance)
        {
            try
            {
                if (Mindward.ActiveWards.Count == 0 || __instance == null)
                    return true;
                var enemy = __instance.GetComponent<Enemy>() ?? __instance.GetComponentInParent<Enemy>();
                var ward = Mindward.FindWardFor(enemy);
                if (ward == null)
                    return true;
                var mode = ward.EvaluateMode();
                if (mode == MindwardBarrierMode.Neutralized)
                    return true;
                if (Mindward.PitHurtDepth > 0)
                    return true;
                if (mode == MindwardBarrierMode.Expanded && Mindward.InteriorAuthorizedDepth > 0)
                    return true;
                return false;
            }
            catch (Exception error) { Log.Once("mindward-stun-guard", "Mindward stun guard fallback: " + error.Message); }
            return true;
        }
    }
}
