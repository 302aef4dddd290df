/*
 * Marks enemy reward orbs with the mutation of the enemy that dropped them, and makes those orbs
 * worth more. A transpiler on EnemyParent.Despawn reroutes the native local and Photon orb spawns
 * through SpawnFor. SpawnFor works out the mutation id, can hold the drop back until a death
 * effect settles, tags the orb and records it. Remote clients read the id back from Photon
 * instantiation data in EnemyValuable.Start. The host scales the price once in a late
 * DollarValueSetLogic postfix. A weak table, cleared on SpawnRPC, lets each enemy life drop a
 * native orb only once.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using Lorrato.MutantEnemies.Mutations;
using Photon.Pun;
using UnityEngine;

namespace Lorrato.MutantEnemies.Core
{
    /// <summary>
    /// Holds the mutation id on one orb and records whether the price boost was applied. It carries
    /// the static helpers that tag orbs and build or read their network data.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MutantOrbReward : MonoBehaviour
    {
        internal const float ValueMultiplier = 1.5f;
        internal const float RaidBossValueMultiplier = 2.5f;
        internal const string DataTag = "lorrato.mutant-orb.v2";

        /// <summary>
        /// Set only by MutantOrbPricePatch, so the multiplier is applied at most once per orb even
        /// if the price logic runs again.
        /// </summary>
        internal bool PriceApplied { get; set; }
        /// <summary>
        /// Zero means the orb is not marked yet. Mark refuses to overwrite a different non-zero id.
        /// </summary>
        internal int MutationId { get; private set; }

        /// <summary>
        /// BigBangPopulation orbs get 2.5x and every other mutation gets 1.5x. For example, a 1000
        /// orb becomes 2500 or 1500.
        /// </summary>
        internal static float MultiplierFor(int mutationId)
        {
            return mutationId == BigBangPopulation.Id ? RaidBossValueMultiplier : ValueMultiplier;
        }

        /// <summary>
        /// Only orbs with an EnemyValuable and an id known to MutationCatalog get marked. Calling
        /// again with the same id just reconfigures the effect. The orb passed in is always
        /// returned, so callers can wrap a spawn call with it.
        /// </summary>
        internal static GameObject Mark(GameObject orb, int mutationId)
        {
            if (MutationCatalog.Find(mutationId) != null && orb != null && orb.GetComponent<EnemyValuable>() != null)
            {
                var reward = orb.GetComponent<MutantOrbReward>() ?? orb.AddComponent<MutantOrbReward>();
                if (reward.MutationId != 0 && reward.MutationId != mutationId) return orb;
                reward.MutationId = mutationId;
                var effect = orb.GetComponent<MutantOrbEffect>() ?? orb.AddComponent<MutantOrbEffect>();
                effect.Configure(mutationId);
            }
            return orb;
        }

        /// <summary>
        /// The payload is sent as Photon instantiation data. The tag lets ApplyData tell it apart
        /// from data the game itself passes.
        /// </summary>
        internal static object[] Data(int mutationId)
        {
            return new object[] { DataTag, mutationId };
        }

        /// <summary>
        /// Any payload that is not exactly the tag plus an int id is ignored, so foreign
        /// instantiation data leaves the orb unmarked.
        /// </summary>
        internal static void ApplyData(GameObject orb, object[] data)
        {
            if (data == null || data.Length != 2 || data[0] as string != DataTag || !(data[1] is int mutationId)) return;
            Mark(orb, mutationId);
        }
    }

    /// <summary>
    /// Patches Despawn, where the game drops the enemy's orb.
    /// </summary>
    [HarmonyPatch(typeof(EnemyParent), nameof(EnemyParent.Despawn))]
    internal static class MutantOrbSpawnPatch
    {
        /// <summary>
        /// Resolved from delegates so the exact overloads are matched: Instantiate(GameObject,
        /// Vector3, Quaternion) and InstantiateRoomObject with group and data.
        /// </summary>
        private static readonly System.Reflection.MethodInfo NativeSoloSpawn =
            new Func<GameObject, Vector3, Quaternion, GameObject>(UnityEngine.Object.Instantiate).Method;
        private static readonly System.Reflection.MethodInfo NativeRoomSpawn =
            new Func<string, Vector3, Quaternion, byte, object[], GameObject>(PhotonNetwork.InstantiateRoomObject).Method;

        /// <summary>
        /// Each matched call is replaced by ldarg_0 plus a call to SpawnSolo or SpawnRoom. The
        /// spawn arguments stay on the stack and the EnemyParent becomes the extra last parameter.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            int solo = 0, room = 0;
            var code = new List<CodeInstruction>(instructions);
            for (int i = 0; i < code.Count; i++)
            {
                var instruction = code[i];
                System.Reflection.MethodInfo replacement = null;
                if (instruction.Calls(NativeSoloSpawn))
                {
                    replacement = AccessTools.Method(typeof(MutantOrbSpawnPatch), nameof(SpawnSolo));
                    solo++;
                }
                else if (instruction.Calls(NativeRoomSpawn))
                {
                    replacement = AccessTools.Method(typeof(MutantOrbSpawnPatch), nameof(SpawnRoom));
                    room++;
                }
                if (replacement == null)
                {
                    yield return instruction;
                    continue;
                }
                // The replacements can return null when a drop is deferred, so the native result
                // must be discarded straight away by a Pop.
                if (i + 1 >= code.Count || code[i + 1].opcode != OpCodes.Pop)
                    throw new InvalidOperationException("The native orb spawn result is now used immediately.");
                // The call's labels and exception blocks move onto the new first instruction, so
                // branches that targeted the call still run the full replacement.
                var source = new CodeInstruction(OpCodes.Ldarg_0);
                source.labels.AddRange(instruction.labels);
                source.blocks.AddRange(instruction.blocks);
                yield return source;
                yield return new CodeInstruction(OpCodes.Call, replacement);
            }
            // Exactly one call of each kind must be found, otherwise patching fails rather than
            // changing only part of the drop logic.
            if (solo != 1 || room != 1)
                throw new InvalidOperationException("Native orb spawn changed (solo calls: " + solo + ", room calls: " + room + ").");
        }

        /// <summary>
        /// An entry means this enemy already dropped an orb during its current life. Entries are
        /// weak, so despawned enemies that get collected leave nothing behind.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<EnemyParent, object> Dropped =
            new System.Runtime.CompilerServices.ConditionalWeakTable<EnemyParent, object>();

        private static readonly System.Reflection.FieldInfo HealthCurrent = AccessTools.Field(typeof(EnemyHealth), "healthCurrent");
        private static readonly System.Reflection.FieldInfo SpawnCurrent = AccessTools.Field(typeof(EnemyHealth), "spawnValuableCurrent");
        private static readonly System.Reflection.FieldInfo SpawnMax = AccessTools.Field(typeof(EnemyHealth), "spawnValuableMax");

        internal static void ResetLife(EnemyParent parent) { Dropped.Remove(parent); }

        /// <summary>
        /// Acts only when health is at or below zero. A missing health field counts as alive. The
        /// first death despawn records the enemy. Later ones raise spawnValuableCurrent to
        /// spawnValuableMax for the rest of Despawn and keep the old value in __state.
        /// </summary>
        private static void Prefix(EnemyParent __instance, out (EnemyHealth health, int current)? __state)
        {
            __state = null;
            try
            {
                var health = __instance.GetComponentInChildren<EnemyHealth>(true);
                if (health == null || (int)(HealthCurrent?.GetValue(health) ?? 1) > 0) return;
                if (Dropped.TryGetValue(__instance, out _))
                {
                    if (SpawnCurrent != null && SpawnMax != null)
                    {
                        int current = (int)(SpawnCurrent.GetValue(health) ?? 0);
                        int max = (int)(SpawnMax.GetValue(health) ?? 0);
                        __state = (health, current);
                        SpawnCurrent.SetValue(health, max);
                    }
                    return;
                }
                Dropped.Add(__instance, new object());
            }
            catch (Exception ex) { Log.Warn("Orb drop guard skipped: " + ex.Message); }
        }

        /// <summary>
        /// Puts back the counter that Prefix overwrote. A null state means Prefix changed nothing.
        /// </summary>
        private static void Postfix((EnemyHealth health, int current)? __state)
        {
            if (__state == null) return;
            var saved = __state.Value;
            SpawnCurrent?.SetValue(saved.health, saved.current);
        }

        private static GameObject SpawnSolo(GameObject prefab, Vector3 position, Quaternion rotation, EnemyParent source)
        {
            return SpawnFor(source, id => MutantOrbReward.Mark(UnityEngine.Object.Instantiate(prefab, position, rotation), id));
        }

        /// <summary>
        /// When a mutation id exists, the original instantiation data is replaced by the tagged
        /// payload, so clients can mark the orb in Start.
        /// </summary>
        private static GameObject SpawnRoom(string prefab, Vector3 position, Quaternion rotation, byte group, object[] data, EnemyParent source)
        {
            return SpawnFor(source, id => MutantOrbReward.Mark(PhotonNetwork.InstantiateRoomObject(
                prefab,
                position,
                rotation,
                group,
                id > 0 ? MutantOrbReward.Data(id) : data), id));
        }

        /// <summary>
        /// Counts as mutated only with a non-faulted Mutation component or a legacy selection, and
        /// only if the catalog matches the enemy. Otherwise the id is 0. For Deathgaze, Singularity
        /// or Ringmaster with an unsettled death effect, the spawn runs later as a routine in the
        /// enemy's scene and null is returned now.
        /// </summary>
        private static GameObject SpawnFor(EnemyParent source, Func<int, GameObject> spawn)
        {
            var mutation = source.GetComponentInChildren<Mutation>(true);
            var definition = Core.MutationCatalog.Match(source);
            bool mutated = (mutation != null && !mutation.Faulted) || (source.GetComponent<MutationSelection>()?.HasLegacyMutation == true);
            int id = mutated && definition != null ? definition.Id : 0;
            var blast = (mutation as Deathgaze)?.DeathBlast;
            if (blast != null && !blast.Settled)
            {
                MutationSceneRoutines.Run(blast.ReleaseOrb(() => ValidatedSpawn(source, spawn, id)), source.gameObject.scene);
                return null;
            }
            if (mutation is Singularity singularity && (object)singularity.DeathPulse != null &&
                !singularity.DeathPulse.Settled)
            {
                MutationSceneRoutines.Run(
                    singularity.DeathPulse.ReleaseOrb(() => ValidatedSpawn(source, spawn, id)),
                    source.gameObject.scene);
                return null;
            }
            if (mutation is Ringmaster ringmaster && (object)ringmaster.DeathDisplay != null &&
                !ringmaster.DeathDisplay.Settled)
            {
                MutationSceneRoutines.Run(
                    ringmaster.DeathDisplay.ReleaseOrb(() => ValidatedSpawn(source, spawn, id)),
                    source.gameObject.scene);
                return null;
            }
            return ValidatedSpawn(source, spawn, id);
        }

        /// <summary>
        /// Every spawn, immediate or deferred, goes through here so the orb is registered with its
        /// source enemy.
        /// </summary>
        private static GameObject ValidatedSpawn(EnemyParent source, Func<int, GameObject> spawn, int id)
        {
            var orb = spawn(id);
            EnemyOrbRegistry.Record(orb, source);
            return orb;
        }
    }

    /// <summary>
    /// A respawned enemy begins a new life and may drop an orb again.
    /// </summary>
    [HarmonyPatch(typeof(EnemyParent), "SpawnRPC")]
    internal static class MutantOrbLifeResetPatch
    {
        private static void Postfix(EnemyParent __instance)
        {
            MutantOrbSpawnPatch.ResetLife(__instance);
        }
    }

    /// <summary>
    /// Runs on every client before Start. Only room objects can carry the payload built by Data.
    /// </summary>
    [HarmonyPatch(typeof(EnemyValuable), "Start")]
    internal static class MutantOrbRemoteStartPatch
    {
        private static void Prefix(EnemyValuable __instance)
        {
            var view = __instance.GetComponent<PhotonView>();
            if (view != null && view.IsRoomView) MutantOrbReward.ApplyData(__instance.gameObject, view.InstantiationData);
        }
    }

    /// <summary>
    /// Last priority puts this after other postfixes on the price logic. Only the host changes the
    /// price, and only after the game's price-set flag is true. Original and current prices are
    /// both scaled by the same factor.
    /// </summary>
    [HarmonyPatch(typeof(ValuableObject), "DollarValueSetLogic")]
    internal static class MutantOrbPricePatch
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ValuableObject __instance)
        {
            if (!__instance.TryGetComponent(out MutantOrbReward reward) || reward.PriceApplied ||
                !World.Host || !Native.Get(Native.ValuablePriceSet, __instance, false)) return;
            if (!(Native.ValuableOriginalPrice?.GetValue(__instance) is float original) ||
                !(Native.ValuableCurrentPrice?.GetValue(__instance) is float current)) return;
            float multiplier = MutantOrbReward.MultiplierFor(reward.MutationId);
            Native.ValuableOriginalPrice.SetValue(__instance, original * multiplier);
            Native.ValuableCurrentPrice.SetValue(__instance, current * multiplier);
            reward.PriceApplied = true;
        }
    }
}
