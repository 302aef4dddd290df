/*
 * Three small helpers. Layers builds each named physics layer mask on first read and caches it.
 * LeechEnergyBank keeps a charge capped at 300 that grows from falling readings, can be spent,
 * dropped once and restored from a snapshot. LegacyMutations defines four mutations backed by
 * Lorrato.MergedEnemyMod types, installs that library's patches, and attaches mutation components
 * to enemy controllers.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace Lorrato.MutantEnemies.Core {
    /// <summary>
    /// -1 marks a mask that has not been computed yet. Each property calls LayerMask.GetMask once
    /// and reuses the result.
    /// </summary>
    internal static class Layers {
        private static int _Grab = -1; internal static int Grab => _Grab == -1 ? _Grab = LayerMask.GetMask("PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "StaticGrabObject") : _Grab;
        private static int _ClownTrace = -1; internal static int ClownTrace => _ClownTrace == -1 ? _ClownTrace = LayerMask.GetMask("Default", "Player", "Enemy", "PlayerOnlyCollision", "StaticGrabObject", "IgnorePhysGrab") : _ClownTrace;
        private static int _Default = -1; internal static int Default => _Default == -1 ? _Default = LayerMask.GetMask("Default") : _Default;
        private static int _DefaultEnemyPlayerStatic = -1; internal static int DefaultEnemyPlayerStatic => _DefaultEnemyPlayerStatic == -1 ? _DefaultEnemyPlayerStatic = LayerMask.GetMask("Default", "Enemy", "Player", "PlayerOnlyCollision", "StaticGrabObject") : _DefaultEnemyPlayerStatic;
        private static int _DefaultHinge = -1; internal static int DefaultHinge => _DefaultHinge == -1 ? _DefaultHinge = LayerMask.GetMask("Default", "PhysGrabObjectHinge") : _DefaultHinge;
        private static int _DefaultHingeStatic = -1; internal static int DefaultHingeStatic => _DefaultHingeStatic == -1 ? _DefaultHingeStatic = LayerMask.GetMask("Default", "PhysGrabObjectHinge", "StaticGrabObject") : _DefaultHingeStatic;
        private static int _DefaultPlayerEnemy = -1; internal static int DefaultPlayerEnemy => _DefaultPlayerEnemy == -1 ? _DefaultPlayerEnemy = LayerMask.GetMask("Default", "Player", "Enemy", "PlayerOnlyCollision") : _DefaultPlayerEnemy;
        private static int _DefaultPlayerOnlyStatic = -1; internal static int DefaultPlayerOnlyStatic => _DefaultPlayerOnlyStatic == -1 ? _DefaultPlayerOnlyStatic = LayerMask.GetMask("Default", "PlayerOnlyCollision", "StaticGrabObject") : _DefaultPlayerOnlyStatic;
        private static int _DefaultProps = -1; internal static int DefaultProps => _DefaultProps == -1 ? _DefaultProps = LayerMask.GetMask("Default", "PhysGrabObject") : _DefaultProps;
        private static int _DefaultPropsHingeCartEnemyPlayer = -1; internal static int DefaultPropsHingeCartEnemyPlayer => _DefaultPropsHingeCartEnemyPlayer == -1 ? _DefaultPropsHingeCartEnemyPlayer = LayerMask.GetMask("Default", "PhysGrabObject", "PhysGrabObjectHinge", "PhysGrabObjectCart", "Enemy", "Player") : _DefaultPropsHingeCartEnemyPlayer;
        private static int _DefaultPropsHingeEnemy = -1; internal static int DefaultPropsHingeEnemy => _DefaultPropsHingeEnemy == -1 ? _DefaultPropsHingeEnemy = LayerMask.GetMask("Default", "PhysGrabObject", "PhysGrabObjectHinge", "Enemy") : _DefaultPropsHingeEnemy;
        private static int _DefaultStaticHingePropsCart = -1; internal static int DefaultStaticHingePropsCart => _DefaultStaticHingePropsCart == -1 ? _DefaultStaticHingePropsCart = LayerMask.GetMask("Default", "StaticGrabObject", "PhysGrabObjectHinge", "PhysGrabObject", "PhysGrabObjectCart") : _DefaultStaticHingePropsCart;
        private static int _Hinge = -1; internal static int Hinge => _Hinge == -1 ? _Hinge = LayerMask.GetMask("PhysGrabObjectHinge") : _Hinge;
        private static int _PhysGrabObject = -1; internal static int PhysGrabObject => _PhysGrabObject == -1 ? _PhysGrabObject = LayerMask.GetMask("PhysGrabObject") : _PhysGrabObject;
        private static int _PlayerPropsCart = -1; internal static int PlayerPropsCart => _PlayerPropsCart == -1 ? _PlayerPropsCart = LayerMask.GetMask("Player", "PlayerOnlyCollision", "PhysGrabObject", "PhysGrabObjectCart") : _PlayerPropsCart;
        private static int _PropsCart = -1; internal static int PropsCart => _PropsCart == -1 ? _PropsCart = LayerMask.GetMask("PhysGrabObject", "PhysGrabObjectCart") : _PropsCart;
        private static int _RoomVolume = -1; internal static int RoomVolume => _RoomVolume == -1 ? _RoomVolume = LayerMask.GetMask("RoomVolume") : _RoomVolume;
        private static int _PropsCartHinge = -1; internal static int PropsCartHinge => _PropsCartHinge == -1 ? _PropsCartHinge = LayerMask.GetMask("PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge") : _PropsCartHinge;
        private static int _PropsCartPlayerEnemy = -1; internal static int PropsCartPlayerEnemy => _PropsCartPlayerEnemy == -1 ? _PropsCartPlayerEnemy = LayerMask.GetMask("PhysGrabObject", "PhysGrabObjectCart", "Player", "Enemy") : _PropsCartPlayerEnemy;
        private static int _PropsHingeCart = -1; internal static int PropsHingeCart => _PropsHingeCart == -1 ? _PropsHingeCart = LayerMask.GetMask("PhysGrabObject", "PhysGrabObjectHinge", "PhysGrabObjectCart") : _PropsHingeCart;
    }

    internal sealed class LeechEnergyBank {
        internal const float Capacity = 300f;
        internal float Charge { get; private set; }
        internal bool Dropped { get; private set; }
        internal float Room => Math.Max(0f, Capacity - Charge);
        /// <summary>
        /// Only a drop counts. For example, before 80 and after 65 adds 15, but a rise, a before
        /// value above 100, a negative after, or any non-finite value adds nothing. The total is
        /// capped: 295 plus 15 gives 300. Nothing is absorbed while dropped.
        /// </summary>
        internal void Absorb(float before, float after) {
            if (!Dropped && Finite(before) && Finite(after) && before <= 100f && before > after && after >= 0f) Charge = Math.Min(Capacity, Charge + before - after);
        }
        /// <summary>
        /// On failure the charge is left unchanged. Spending exactly the current charge is allowed
        /// and leaves 0.
        /// </summary>
        internal bool Spend(float amount) { if (Dropped || !Finite(amount) || amount <= 0f || Charge < amount) return false; Charge -= amount; return true; }
        /// <summary>
        /// Overwrites both fields from outside. A dropped snapshot forces the charge to 0. An
        /// amount outside 0–300, or not finite, is ignored entirely.
        /// </summary>
        internal void Snapshot(float amount, bool dropped) { if (Finite(amount) && amount >= 0f && amount <= Capacity) { Charge = dropped ? 0f : amount; Dropped = dropped; } }
        /// <summary>
        /// Hands over the whole charge and marks the bank dropped. A second call returns 0 until
        /// NewLife.
        /// </summary>
        internal float TakeDrop() { if (Dropped) return 0f; float amount = Charge; Charge = 0f; Dropped = true; return amount; }
        /// <summary>
        /// Clears the dropped state with an empty charge. A bank that was never dropped keeps its
        /// charge.
        /// </summary>
        internal void NewLife() { if (Dropped) { Charge = 0f; Dropped = false; } }
        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }

    internal static class LegacyMutations {
        internal static readonly MutationDefinition[] Definitions = { Entry<EnemyBombThrower, Lorrato.MergedEnemyMod.CleanupCrewFusion>(12, "Blast Crew", 0xFAC328), Entry<EnemyBang, Lorrato.MergedEnemyMod.BangFusion>(16, "Big Bang", 0xFB438A), Entry<EnemyRunner, Lorrato.MergedEnemyMod.RedlineFusion>(21, "Ronin", 0xE62331), Entry<EnemyBowtie, Lorrato.MergedEnemyMod.SingularityFusion>(22, "Singularity", 0x5A328F) };
        /// <summary>
        /// rgb is packed as 0xRRGGBB. For example, 0x102030 gives red 16, green 32 and blue 48,
        /// with alpha fixed at 255.
        /// </summary>
        private static MutationDefinition Entry<TController, TAbility>(int id, string name, uint rgb) where TController : Component where TAbility : MonoBehaviour
            => new MutationDefinition(id, name, new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255), typeof(TController), typeof(TAbility), true);
        /// <summary>
        /// Success means definition.On returned an object that now carries the mutation component
        /// after TryAttach.
        /// </summary>
        internal static bool Roll(MutationDefinition definition, EnemyParent parent) { Lorrato.MergedEnemyMod.MutationAttach.TryAttach(parent); return definition.On(parent)?.GetComponent(definition.MutationType) != null; }
        internal static void Install(ConfigFile config, ManualLogSource logger, Harmony harmony) {
            // Abilities are initialised before any patch class is applied.
            Lorrato.MergedEnemyMod.Plugin.InitializeAbilities(config, logger);
            foreach (var type in new[] { typeof(Lorrato.MergedEnemyMod.EnemyParent_DespawnAura_Patch), typeof(Lorrato.MergedEnemyMod.NativeEnemyHurtRigidbodyInitializationGuard), typeof(Lorrato.MergedEnemyMod.PlayerAvatar_Start_Patch), typeof(Lorrato.MergedEnemyMod.EnemyBang_OnDeath_Patch), typeof(Lorrato.MergedEnemyMod.EnemyBang_ExplodeRPC_Patch), typeof(Lorrato.MergedEnemyMod.RedlineMovementPatch), typeof(Lorrato.MergedEnemyMod.ReplacedNativeAttackPatch), typeof(Lorrato.MergedEnemyMod.ReworkDamageInitializationPatch), typeof(Lorrato.MergedEnemyMod.ReworkTargetWeaponPatch) }) Plugin.PatchClass(harmony, type);
        }
        internal static Component Attach(MutationDefinition definition, Component controller, bool forced) {
            // A Bang squad marker is added for BangFusion only when none exists yet. When forced
            // is true, ConsumePackSpawn is not called, so no pack spawn is used up at the parent's
            // position.
            if (definition.MutationType == typeof(Lorrato.MergedEnemyMod.BangFusion) && (forced || Lorrato.MergedEnemyMod.BangFusion.ConsumePackSpawn(controller.GetComponentInParent<EnemyParent>().transform.position)) && controller.GetComponent<Lorrato.MergedEnemyMod.BangSquadMemberMarker>() == null) controller.gameObject.AddComponent<Lorrato.MergedEnemyMod.BangSquadMemberMarker>();
            Component mutation = controller.gameObject.AddComponent(definition.MutationType);
            var pv = controller.GetComponent<PhotonView>();
            // PUN caches a view's RPC components, so the cache is refreshed to include the
            // component just added.
            pv?.RefreshRpcMonoBehaviourCache();
            return mutation;
        }
    }
}
