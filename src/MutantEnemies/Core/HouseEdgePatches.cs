/*
 * Harmony patches that move a freshly spawned or revived enemy to a position held on its
 * MutationSelection, for the host only. The SemiFunc.EnemySpawn prefix takes a pending revive
 * position, or else the first summon position, teleports the enemy there and skips the stock
 * spawn. For an Oogly it also stores that point as OoglyFirstCeilingOrigin. The Oogly prefix later
 * takes that origin and builds its ceiling roam points around it. The Thin Man transpiler rewires
 * the idle-pause check so a pending first position also counts.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Lorrato.MutantEnemies.Core {
    [HarmonyPatch(typeof(SemiFunc), "EnemySpawn")]
    internal static class HouseEdgeFirstPosition {
        private static bool Prefix(Enemy enemy, ref bool __result) {
            if (!World.Host) return true;
            MutationSelection selection = enemy.GetComponentInParent<MutationSelection>();
            if (selection is null) return true;
            Vector3 position;
            // A revive position wins over a first summon position and is cleared here, so it is
            // used only once.
            if (selection.ReviveSpawnPosition is Vector3 revive) { selection.ReviveSpawnPosition = null; position = revive; }
            else if (!selection.TakeFirstSummonPosition(out position)) return true;
            enemy.EnemyTeleported(position);
            if (enemy.TryGetComponent<EnemyOogly>(out _)) selection.OoglyFirstCeilingOrigin = position;
            // Returning false skips the stock EnemySpawn, and __result reports the spawn as done.
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(EnemyThinMan), "OnSpawn")]
    internal static class HouseEdgeThinManFirstPosition {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
            MethodInfo idlePause = AccessTools.Method(typeof(SemiFunc), "EnemySpawnIdlePause");
            MethodInfo useFirstPosition = AccessTools.Method(typeof(HouseEdgeThinManFirstPosition), "UseFirstPosition");
            foreach (CodeInstruction instruction in instructions) {
                // Every instruction except the idle-pause call passes through unchanged. That call
                // is dropped and replaced by the two instructions below.
                if (!instruction.Calls(idlePause)) { yield return instruction; continue; }
                // Ldarg_0 takes over the call's labels and exception blocks, so branches that
                // targeted the old call land on the replacement sequence.
                var load = new CodeInstruction(OpCodes.Ldarg_0);
                load.labels.AddRange(instruction.labels);
                load.blocks.AddRange(instruction.blocks);
                yield return load;
                yield return new CodeInstruction(OpCodes.Call, useFirstPosition);
            }
        }

        /// <summary>
        /// This short-circuits: while a first summon position is pending it returns true without
        /// calling EnemySpawnIdlePause.
        /// </summary>
        private static bool UseFirstPosition(EnemyThinMan controller) => controller.GetComponentInParent<MutationSelection>()?.HasFirstSummonPosition == true || SemiFunc.EnemySpawnIdlePause();
    }

    [HarmonyPatch(typeof(EnemyOogly), "FindLevelPointAndCreateCeilingRoamPoints")]
    internal static class HouseEdgeOoglyFirstCeiling {
        private static readonly MethodInfo HighestCeilingMethod = AccessTools.Method(typeof(EnemyOogly), "FindHighestCeilingPoint");
        private static readonly MethodInfo CreateRoamPointsMethod = AccessTools.Method(typeof(EnemyOogly), "CreateRoamPoints");

        /// <summary>
        /// If either private method cannot be found, Prepare returns false and Harmony does not
        /// apply this patch.
        /// </summary>
        private static bool Prepare() => HighestCeilingMethod != null && CreateRoamPointsMethod != null;

        private static bool Prefix(EnemyOogly __instance, ref Vector3 ___currentLevelPointPosition, ref Vector3 ___ceilingPoint, List<Vector3> ___ceilingRoamPoints, List<Vector3> ___roamPoints, ref bool ___firstSpawn) {
            MutationSelection selection = __instance.GetComponentInParent<MutationSelection>();
            if (!World.Host || !(selection?.OoglyFirstCeilingOrigin is Vector3 origin)) return true;
            // The origin is cleared before use, so it is consumed once even when the ceiling
            // search fails below.
            selection.OoglyFirstCeilingOrigin = null;
            ___currentLevelPointPosition = origin;
            // FindHighestCeilingPoint searches from the origin set just above. On failure the
            // stock method runs instead.
            if (!(bool)HighestCeilingMethod.Invoke(__instance, null)) {
                Log.Debug($"House Edge's Oogly ceiling at {origin} became blocked before arrival.");
                return true;
            }
            CreateRoamPointsMethod.Invoke(__instance, new object[] { ___ceilingPoint });
            ___ceilingRoamPoints.Clear();
            // The ceiling point goes first, followed by the roam points that CreateRoamPoints
            // generated around it.
            ___ceilingRoamPoints.Add(___ceilingPoint);
            ___ceilingRoamPoints.AddRange(___roamPoints);
            ___firstSpawn = false;
            return false;
        }
    }
}
