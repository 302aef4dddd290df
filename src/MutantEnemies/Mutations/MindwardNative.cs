/*
 * Caches reflection handles for non-public fields, and one method, of several game types so other
 * code can read, write or invoke them without repeated lookups. Each handle is a static readonly
 * value resolved once, before the class is first used. AccessTools returns null when a member
 * cannot be found, so a renamed or removed member leaves its handle null rather than throwing;
 * callers need to check before use.
 */
using System.Reflection;
using HarmonyLib;
using Lorrato.MutantEnemies.Core;
using UnityEngine;

namespace Lorrato.MutantEnemies.Mutations;

internal static class MindwardNative
{
    internal static readonly FieldInfo RigBody = AccessTools.Field(typeof(EnemyRigidbody), "rb");
    internal static readonly FieldInfo RigPhysObj = AccessTools.Field(typeof(EnemyRigidbody), "physGrabObject");
    internal static readonly FieldInfo TkState = AccessTools.Field(typeof(FloaterAttackLogic), "state");
    internal static readonly FieldInfo TkRange = AccessTools.Field(typeof(FloaterAttackLogic), "range");
    internal static readonly FieldInfo TkPlayers = AccessTools.Field(typeof(FloaterAttackLogic), "capturedPlayerAvatars");
    internal static readonly FieldInfo TkObjects = AccessTools.Field(typeof(FloaterAttackLogic), "capturedPhysGrabObjects");
    internal static readonly FieldInfo TumblePhysObj = AccessTools.Field(typeof(PlayerTumble), "physGrabObject");
    internal static readonly FieldInfo PhysLastGrabber = AccessTools.Field(typeof(PhysGrabObject), "lastPlayerGrabbing");
    internal static readonly FieldInfo HurtColliderField = AccessTools.Field(typeof(HurtCollider), "Collider");
    internal static readonly FieldInfo HurtPlayer = AccessTools.Field(typeof(HurtCollider), "playerCausingHurt");
    internal static readonly FieldInfo HurtPlayerOverride = AccessTools.Field(typeof(HurtCollider), "playerCausingHurtOverride");
    internal static readonly FieldInfo HurtParentPhys = AccessTools.Field(typeof(HurtCollider), "parentPhysGrabObject");
    internal static readonly FieldInfo GunPhysObj = AccessTools.Field(typeof(ItemGun), "physGrabObject");
    internal static readonly FieldInfo GrabberLookingAt = AccessTools.Field(typeof(PhysGrabber), "currentlyLookingAtPhysGrabObject");
    internal static readonly FieldInfo GrabberHeld = AccessTools.Field(typeof(PhysGrabber), "grabbedPhysGrabObject");
    /// <summary>
    /// The lookup asks for the overload taking a single Vector3, so only that signature is matched.
    /// </summary>
    internal static readonly MethodInfo GrabberZap = AccessTools.Method(typeof(PhysGrabber), "GrabDisableZapTrigger", [typeof(Vector3)]);
    internal static readonly FieldInfo ImpactPhysObj = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "physGrabObject");
}
