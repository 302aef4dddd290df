/*
 * Harmony prefixes hand several state methods of EnemyValuableThrower over to a Hercules component
 * on the same object. A prefix that returns false stops the original method from running. Each
 * prefix first looks up Hercules, and if there is none the original runs unchanged. Most prefixes
 * also fall back to the original while Hercules is not Ready, though the follow and throw patches
 * do not. A separate landing sensor component passes its collision events on to a Hercules.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;
using Object = UnityEngine.Object;

namespace Lorrato.MutantEnemies.Mutations
{
    public sealed class HerculesLandingSensor : MonoBehaviour
    {
        /// <summary>
        /// When Source is unset, the null-conditional calls below make no call.
        /// </summary>
        internal Hercules Source;
        /// <summary>
        /// Enter and Stay both forward, so ContactGround hears about the first touch and then again
        /// on each physics step while contact lasts.
        /// </summary>
        void OnCollisionEnter(Collision collision) { Source?.ContactGround(collision); }
        void OnCollisionStay(Collision collision) { Source?.ContactGround(collision); }
    }

    [HarmonyPatch(typeof(EnemyValuableThrower), "StateGetValuable")]
    static class HerculesGetPatch
    {
        static bool Prefix(EnemyValuableThrower __instance)
        {
            Hercules source = __instance.GetComponent<Hercules>();
            // Returning true lets the original StateGetValuable run, so a Hercules that is not
            // Ready still gets the native behaviour.
            if (source == null || !source.Ready) return true;
            source.NativeAction(source.ChooseAction);
            return false;
        }
    }

    [HarmonyPatch(typeof(EnemyValuableThrower), "StateGoToTarget")]
    static class HerculesApproachPatch
    {
        static bool Prefix(EnemyValuableThrower __instance)
        {
            Hercules source = __instance.GetComponent<Hercules>();
            if (source == null || !source.Ready) return true;
            source.NativeAction(source.ApproachMonster);
            return false;
        }
    }

    [HarmonyPatch(typeof(EnemyValuableThrower), "ValuableFailsafe")]
    static class HerculesValuableFailsafePatch
    {
        /// <summary>
        /// ValuableFailsafe runs only when no Hercules is attached to this thrower.
        /// </summary>
        static bool Prefix(EnemyValuableThrower __instance) { return __instance.GetComponent<Hercules>() == null; }
    }

    [HarmonyPatch(typeof(EnemyValuableThrower), "StatePickUpTarget")]
    static class HerculesPickupPatch
    {
        static bool Prefix(EnemyValuableThrower __instance)
        {
            Hercules source = __instance.GetComponent<Hercules>();
            if (source == null || !source.Ready) return true;
            source.NativeAction(source.LiftMonster);
            return false;
        }
    }

    [HarmonyPatch(typeof(EnemyValuableThrower), "ValuableTargetFollow")]
    static class HerculesFollowPatch
    {
        static bool Prefix(EnemyValuableThrower __instance)
        {
            Hercules source = __instance.GetComponent<Hercules>();
            // Unlike the other state patches, this returns false even when Hercules is not Ready,
            // so the original target-follow never runs while a Hercules is attached.
            if (source == null) return true;
            if (source.Ready) source.NativeAction(source.HoldMonster);
            return false;
        }
    }

    [HarmonyPatch(typeof(EnemyValuableThrower), "StateTargetPlayer")]
    static class HerculesAimPatch
    {
        static bool Prefix(EnemyValuableThrower __instance)
        {
            Hercules source = __instance.GetComponent<Hercules>();
            if (source == null || !source.Ready) return true;
            source.NativeAction(source.AimMonster);
            return false;
        }
    }

    [HarmonyPatch(typeof(EnemyValuableThrower), "StateThrow")]
    static class HerculesThrowStatePatch
    {
        static bool Prefix(EnemyValuableThrower __instance)
        {
            Hercules source = __instance.GetComponent<Hercules>();
            if (source == null || !source.Ready) return true;
            source.NativeAction(source.StepThrowState);
            return false;
        }
    }

    [HarmonyPatch(typeof(EnemyValuableThrower), "Throw")]
    static class HerculesThrowPatch
    {
        static bool Prefix(EnemyValuableThrower __instance)
        {
            Hercules source = __instance.GetComponent<Hercules>();
            // Ready is not checked here, so every Throw call on a thrower with Hercules goes to
            // RequestThrow.
            if (source == null) return true;
            source.NativeAction(source.RequestThrow);
            return false;
        }
    }

    [HarmonyPatch(typeof(EnemyValuableThrower), "PlayerLookAt")]
    static class HerculesLookAtPatch
    {
        static bool Prefix(EnemyValuableThrower __instance)
        {
            Hercules source = __instance.GetComponent<Hercules>();
            // The original look-at runs only when there is no Hercules or its LeapStage is 0; any
            // other stage skips it.
            return source == null || source.LeapStage == 0;
        }
    }

    [HarmonyPatch(typeof(EnemyValuableThrower), "DropOnStun")]
    static class HerculesDropOnStunPatch
    {
        /// <summary>
        /// Stun never triggers the original drop logic while a Hercules is attached.
        /// </summary>
        static bool Prefix(EnemyValuableThrower __instance) { return __instance.GetComponent<Hercules>() == null; }
    }
}
