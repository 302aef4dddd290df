/*
 * Turns ice tiles into physical slipperiness in three ways. IceContacts keeps an immutable
 * snapshot of tiles, floor collider ids and exempt bodies, and in the contact-modification
 * callbacks it lowers friction for near-horizontal contacts that fall inside a tile on the same
 * collider. IcePlayerMotion scales the local controller's MoveFriction while it stands on ice and
 * for 0.45 s after. IceEnemyMotion rewrites enemy rigidbody steering so that the follow result
 * loses most of its horizontal push on ice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using HarmonyLib;
using Unity.Collections;
using UnityEngine;

namespace Lorrato.MutantEnemies.Core
{
    /// <summary>Lowers friction for floor contacts on iced cells.</summary>
    internal sealed class IceContacts : IDisposable
    {
        /// <summary>
        /// The whole snapshot is swapped, never edited, and it is accessed with Volatile because
        /// the contact callback may run outside the main thread.
        /// </summary>
        private Snapshot _snapshot;
        internal void Subscribe()
        {
            Physics.ContactModifyEvent += Modify;
            Physics.ContactModifyEventCCD += Modify;
        }
        /// <summary>
        /// An empty tile set publishes null, and the callback then returns at once.
        /// </summary>
        internal void Publish(IReadOnlyDictionary<Vector3Int, IceTile> tiles, IEnumerable<int> floors, IEnumerable<int> fenrir)
            => Volatile.Write(ref _snapshot, tiles.Count == 0 ? null : new Snapshot(tiles, floors, fenrir));
        public void Dispose()
        {
            Physics.ContactModifyEvent -= Modify;
            Physics.ContactModifyEventCCD -= Modify;
            Volatile.Write(ref _snapshot, null);
        }

        private void Modify(PhysicsScene scene, NativeArray<ModifiableContactPair> pairs)
        {
            Snapshot snap = Volatile.Read(ref _snapshot);
            if (snap == null) return;
            for (int p = 0; p < pairs.Length; p++)
            {
                ModifiableContactPair pair = pairs[p];
                // A contact pair can list the floor on either side, so each side is tried, and the
                // body on the opposite side is the one checked for exemption.
                int floor = pair.colliderInstanceID, body = pair.otherBodyInstanceID;
                if (!snap.Floors.Contains(floor))
                {
                    floor = pair.otherColliderInstanceID;
                    if (!snap.Floors.Contains(floor)) continue;
                    body = pair.bodyInstanceID;
                }
                if (snap.FenrirBodies.Contains(body)) continue;
                for (int i = 0; i < pair.contactCount; i++)
                {
                    // Only contacts with normal y of at least 0.66 in size, at points within 0.11
                    // of a tile on this same floor, get the near-zero friction.
                    if (Math.Abs(pair.GetNormal(i).y) < .66f || !snap.Slippery(floor, pair.GetPoint(i))) continue;
                    pair.SetStaticFriction(i, .015f);
                    pair.SetDynamicFriction(i, .009f);
                }
            }
        }

        private sealed class Snapshot
        {
            /// <summary>
            /// Copies surfaces and ids so later changes in FenrirIce cannot alter a snapshot the
            /// callback is using.
            /// </summary>
            internal readonly Dictionary<Vector3Int, IceSurface> Tiles = [];
            internal readonly HashSet<int> Floors, FenrirBodies;
            internal Snapshot(IReadOnlyDictionary<Vector3Int, IceTile> tiles, IEnumerable<int> floors, IEnumerable<int> fenrir)
            {
                foreach (KeyValuePair<Vector3Int, IceTile> entry in tiles) Tiles.Add(entry.Key, entry.Value.Surface);
                Floors = [.. floors];
                FenrirBodies = [.. fenrir];
            }
            /// <summary>
            /// Uses the same three-layer search as TileUnder, but with a tighter 0.11 margin and a
            /// required collider match.
            /// </summary>
            internal bool Slippery(int floor, Vector3 point)
            {
                Vector3Int key = FenrirIce.Key(point);
                if (Matches(key, floor, point)) return true;
                key.y--;
                if (Matches(key, floor, point)) return true;
                key.y += 2;
                return Matches(key, floor, point);
            }
            private bool Matches(Vector3Int key, int floor, Vector3 point) =>
                Tiles.TryGetValue(key, out IceSurface tile) && tile.FloorId == floor && tile.Contains(point, .11f);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(PlayerController), "FixedUpdate")]
    internal static class IcePlayerMotion
    {
        /// <summary>
        /// Grip multiplies MoveFriction on ice; CarrySeconds keeps it slippery after stepping off.
        /// </summary>
        internal const float Grip = .07f, CarrySeconds = .45f;
        /// <summary>
        /// Starts far in the past, so no carry applies before the first touch of ice.
        /// </summary>
        private static float _lastOnIce = -10;
        private static void Prefix(PlayerController __instance, out float? __state)
        {
            __state = null;
            FenrirIce field = FenrirIce.Instance;
            if (field == null || field.Tiles.Count == 0) return;
            bool present = FenrirIce.PlayerFoot(__instance, out Vector3 foot);
            if (present && field.HasIce(foot)) _lastOnIce = Time.fixedTime;
            else if (!present || Time.fixedTime - _lastOnIce > CarrySeconds) return;
            __state = __instance.MoveFriction;
            __instance.MoveFriction *= Grip;
        }
        /// <summary>
        /// A finalizer runs even if FixedUpdate throws, so the saved friction always comes back.
        /// </summary>
        private static void Finalizer(PlayerController __instance, float? __state)
        {
            if (__state.HasValue) __instance.MoveFriction = __state.Value;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(EnemyRigidbody), "FixedUpdate")]
    internal static class IceEnemyMotion
    {
        /// <summary>
        /// True only once the steering call has been rewritten.
        /// </summary>
        internal static bool SteeringReady { get; private set; }

        /// <summary>Routes the enemy's follow steering through the ice check.</summary>
        private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions)
        {
            System.Collections.Generic.List<HarmonyLib.CodeInstruction> code = [.. instructions];
            System.Reflection.MethodInfo follow = HarmonyLib.AccessTools.Method(typeof(SemiFunc), nameof(SemiFunc.PhysFollowPosition),
                [typeof(UnityEngine.Vector3), typeof(UnityEngine.Vector3), typeof(UnityEngine.Vector3), typeof(float)]);
            // Leaves the method untouched unless there is exactly one call to PhysFollowPosition,
            // in which case only contact friction acts on enemies.
            if (follow is null || code.Count(op => op.Calls(follow)) != 1)
            {
                Log.Once("fenrir-enemy-drive", "Fenrir: native enemy steering changed, ice contact friction remains active.");
                return code;
            }
            int source = code.FindIndex(op => op.Calls(follow));
            // Loads this EnemyRigidbody as a fifth argument; moving labels and blocks onto the
            // load keeps branches and exception regions intact.
            HarmonyLib.CodeInstruction body = new HarmonyLib.CodeInstruction(
                System.Reflection.Emit.OpCodes.Ldarg_0).MoveLabelsFrom(code[source]).MoveBlocksFrom(code[source]);
            code[source] = new(System.Reflection.Emit.OpCodes.Call,
                HarmonyLib.AccessTools.Method(typeof(IceEnemyMotion), nameof(Follow)));
            code.Insert(source, body);
            SteeringReady = true;
            return code;
        }

        private static UnityEngine.Vector3 Follow(UnityEngine.Vector3 position, UnityEngine.Vector3 target,
            UnityEngine.Vector3 velocity, float strength, EnemyRigidbody body)
        {
            UnityEngine.Vector3 steered = SemiFunc.PhysFollowPosition(position, target, velocity, strength);
            FenrirIce field = FenrirIce.Instance;
            if (field == null || field.Tiles.Count == 0 || field.IsFenrir(Native.Read<UnityEngine.Rigidbody>(Native.RigBody, body))
                || !FenrirIce.EnemyFoot(body.enemy, out UnityEngine.Vector3 foot) || !field.HasIce(foot)) return steered;
            // On ice, the horizontal steering drops to 18 percent, so 10 becomes 1.8; vertical
            // steering is kept.
            return new(steered.x * .18f, steered.y, steered.z * .18f);
        }
    }
}
