/*
 * Looks up private fields of EnemySlowMouth, EnemySlowMouthAnim and PhysGrabObject once, when the
 * class initializes, and binds three private EnemySlowMouth methods as delegates that outside code
 * can call. A lookup that finds nothing leaves null instead of throwing, so Ready reports whether
 * the core set resolved. Eyes, HeadTransform, AnimOwner, MassOriginal and LeaveCheck are not part
 * of that check, so callers must guard them on their own.
 */
namespace Lorrato.MutantEnemies.Mutations;

using System;
using System.Reflection;
using HarmonyLib;

/// <summary>
/// Cached reflection access into <see cref="EnemySlowMouth"/>'s private internals. The native enemy
/// ships with the game, so binding by name is stable; it is also what lets the mutation reuse the
/// vanilla script's state changes, target updates, leave checks and jaw animator instead
/// of carrying its own copies of them.
/// </summary>
internal static class SkullblasterNative {
    /// <summary>
    /// The ! only silences nullability warnings. A field missing at runtime still stores null here.
    /// </summary>
    internal static readonly FieldInfo Visuals = AccessTools.Field(typeof(EnemySlowMouth), "enemyVisuals")!;
    internal static readonly FieldInfo EnemyCollider = AccessTools.Field(typeof(EnemySlowMouth), "enemyCollider")!;
    internal static readonly FieldInfo MouthTransform = AccessTools.Field(typeof(EnemySlowMouth), "mouthTransform")!;
    internal static readonly FieldInfo FollowTarget = AccessTools.Field(typeof(EnemySlowMouth), "followTarget")!;
    internal static readonly FieldInfo Anim = AccessTools.Field(typeof(EnemySlowMouth), "enemySlowMouthAnim")!;

    /// <summary>
    /// This is the animator's back-reference to its enemy, so code that starts from an animator can
    /// reach the owning EnemySlowMouth.
    /// </summary>
    internal static readonly FieldInfo AnimOwner = AccessTools.Field(typeof(EnemySlowMouthAnim), "enemySlowMouth")!;
    internal static readonly FieldInfo UpperJaw = AccessTools.Field(typeof(EnemySlowMouthAnim), "upperJaw")!;
    internal static readonly FieldInfo LowerJaw = AccessTools.Field(typeof(EnemySlowMouthAnim), "lowerJaw")!;
    internal static readonly FieldInfo UpperJawStartRot =
        AccessTools.Field(typeof(EnemySlowMouthAnim), "upperJawStartRot")!;
    internal static readonly FieldInfo LowerJawStartRot =
        AccessTools.Field(typeof(EnemySlowMouthAnim), "lowerJawStartRot")!;
    internal static readonly FieldInfo Eyes = AccessTools.Field(typeof(EnemySlowMouthAnim), "eyes")!;
    internal static readonly FieldInfo HeadTransform = AccessTools.Field(typeof(EnemySlowMouthAnim), "headTransform")!;

    internal static readonly FieldInfo MassOriginal = AccessTools.Field(typeof(PhysGrabObject), "massOriginal")!;

    /// <summary>
    /// These are open-instance delegates: the first argument is the enemy whose private method
    /// runs, as in SetState(enemy, State.Idle).
    /// </summary>
    internal static readonly Action<EnemySlowMouth, EnemySlowMouth.State>? SetState =
        Bind<Action<EnemySlowMouth, EnemySlowMouth.State>>("UpdateState");
    internal static readonly Action<EnemySlowMouth, PlayerAvatar>? SetTarget =
        Bind<Action<EnemySlowMouth, PlayerAvatar>>("UpdatePlayerTarget");
    internal static readonly Action<EnemySlowMouth>? LeaveCheck =
        Bind<Action<EnemySlowMouth>>("LeaveCheck");

    /// <summary>
    /// Re-evaluated on every access, though the values it reads are fixed after initialization.
    /// </summary>
    internal static bool Ready =>
        Visuals != null && EnemyCollider != null && MouthTransform != null && FollowTarget != null &&
        Anim != null && UpperJaw != null && LowerJaw != null &&
        UpperJawStartRot != null && LowerJawStartRot != null &&
        SetState != null && SetTarget != null;

    /// <summary>
    /// Returns null if EnemySlowMouth has no method by that name, so only that delegate is lost.
    /// </summary>
    private static T? Bind<T>(string name) where T : Delegate {
        MethodInfo? method = AccessTools.Method(typeof(EnemySlowMouth), name);
        return method == null ? null : AccessTools.MethodDelegate<T>(method);
    }
}
