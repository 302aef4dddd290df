/*
 * Keeps a cart steady while the statues hold it, and picks what the statues chase by how much it
 * moves. A Harmony transpiler sends every MoveRotation and angularVelocity write in
 * PhysGrabCart.FixedUpdate through checks that skip held bodies. Hold and Release count the
 * holders, and they strip and then restore the cart's X/Z rotation freezes. StatuesMotion.Sample
 * is called once per frame to scan grab-layer bodies in a 12 m view cone and add up how far each
 * cart or loose valuable moves over consecutive frames. Choose then reads the result, and the
 * static helpers pick the richest cargo, find a rim grip point and apply lift and uprighting
 * forces.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Lorrato.MutantEnemies.Core
{
    /// <summary>Stops the cart's own levelling while the statues grip it.</summary>
    [HarmonyPatch(typeof(PhysGrabCart), "FixedUpdate")]
    internal static class StatuesCartGrip
    {
        /// <summary>
        /// Count is how many holders grip the body at the moment. OriginalTilt keeps only the X/Z
        /// rotation-freeze bits the body had before the first Hold, so Release puts back those bits
        /// and nothing else.
        /// </summary>
        private sealed class Grip { internal int Count; internal RigidbodyConstraints OriginalTilt; }
        private const RigidbodyConstraints TiltAxes = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
        /// <summary>
        /// An entry lives from the first Hold until Release brings its count to zero or Prune drops
        /// a destroyed body.
        /// </summary>
        private static readonly Dictionary<Rigidbody, Grip> Held = new Dictionary<Rigidbody, Grip>();
        internal static void Prune()
        {
            var dead = new List<Rigidbody>();
            // Under Unity's overloaded operator a destroyed body compares equal to null but still
            // works as a dictionary key. Such keys are gathered first and removed after the loop,
            // because removing entries while enumerating the dictionary throws.
            foreach (var held in Held) if (held.Key == null) dead.Add(held.Key);
            for (var i = 0; i < dead.Count; i++) Held.Remove(dead[i]);
        }
        internal static void Hold(Rigidbody cart)
        {
            // Only the first Hold on a body records and clears the freezes; later calls just raise
            // the count. Example: constraints FreezeRotationX | FreezePositionY store
            // FreezeRotationX, FreezePositionY is left in place, and two Holds give Count 2.
            if (!Held.TryGetValue(cart, out var grip))
            {
                grip = new Grip { OriginalTilt = cart.constraints & TiltAxes };
                Held.Add(cart, grip);
                if (grip.OriginalTilt != 0) cart.constraints &= ~TiltAxes;
            }
            grip.Count++;
        }
        internal static void Release(Rigidbody cart)
        {
            // An unknown body returns at once. Otherwise the count drops, and only the Release
            // that reaches zero removes the entry and ORs the stored freezes back in. The null
            // check covers a cart destroyed while held; its entry is still removed.
            if (!Held.TryGetValue(cart, out var grip) || --grip.Count > 0) return;
            Held.Remove(cart);
            if (cart != null && grip.OriginalTilt != 0) cart.constraints |= grip.OriginalTilt;
        }
        private static void LevelBody(Rigidbody cart, Quaternion level)
        {
            // Replaces the instance call to MoveRotation. The rerouted call leaves the body and
            // the quaternion on the stack in that order, so this static signature takes them as
            // they are. A held body keeps whatever rotation the statues give it.
            if (!Held.ContainsKey(cart)) cart.MoveRotation(level);
        }
        private static void LevelSpin(Rigidbody cart, Vector3 yaw)
        {
            // Replaces the angularVelocity setter in the same way, with the body and the new value
            // as arguments, so a held body's spin is left alone.
            if (!Held.ContainsKey(cart)) cart.angularVelocity = yaw;
        }
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var level = AccessTools.Method(typeof(Rigidbody), nameof(Rigidbody.MoveRotation), new System.Type[] {typeof(Quaternion)});
            var spin = AccessTools.PropertySetter(typeof(Rigidbody), nameof(Rigidbody.angularVelocity));
            var levelBody = AccessTools.Method(typeof(StatuesCartGrip), nameof(LevelBody));
            var levelSpin = AccessTools.Method(typeof(StatuesCartGrip), nameof(LevelSpin));
            foreach (var instruction in instructions)
            {
                // An instance call becomes a plain static call, and swapping the operand is enough
                // because the argument layout stays the same. Every body the method passes to
                // these members is rerouted, not just one cart, but only held bodies are skipped.
                if (instruction.Calls(level)) { instruction.opcode = OpCodes.Call; instruction.operand = levelBody; }
                else if (instruction.Calls(spin)) { instruction.opcode = OpCodes.Call; instruction.operand = levelSpin; }
                yield return instruction;
            }
        }
    }

    /// <summary>Tracks how far visible carts and valuables move so the statues can pick a quarry.</summary>
    internal sealed class StatuesMotion
    {
        /// <summary>
        /// Movement record for one object. Frame is the _frame of the last sighting, Last and
        /// Rotation the pose at that time, Point the aim point, and Distance the movement added up
        /// over an unbroken run of frames.
        /// </summary>
        private sealed class Track
        {
            internal StatuesQuarry Kind;
            internal int Id, Frame;
            internal Vector3 Last, Point;
            internal float Distance;
            internal Quaternion Rotation;
        }

        /// <summary>
        /// Keyed by PhysGrabObject. Only Reset clears entries; Choose skips keys that have been
        /// destroyed.
        /// </summary>
        private readonly Dictionary<Component, Track> _tracks = new Dictionary<Component, Track>();
        private readonly HashSet<Rigidbody> _seen = new HashSet<Rigidbody>();
        /// <summary>
        /// Overlap results are limited to 192 colliders; any beyond that go unseen for the frame.
        /// </summary>
        private readonly Collider[] _nearby = new Collider[192];
        /// <summary>
        /// Static, so every instance's Clear shares this one buffer.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[48];
        private static readonly int Cover = Layers.DefaultStaticHingePropsCart;
        private static readonly AccessTools.FieldRef<PhysGrabCart, List<PhysGrabObject>> Cargo =
            AccessTools.FieldRefAccess<PhysGrabCart, List<PhysGrabObject>>("itemsInCart");
        private int _frame;
        internal const float Range = 12f;

        internal void Reset() { _tracks.Clear(); _frame = 0; }

        /// <summary>The tumbling player's body, or null when the player is not tumbling.</summary>
        internal static Rigidbody TumbleBody(PlayerAvatar player)
        {
            if (!Native.Get(Native.PlayerTumbling, player, false)) return null;
            return Native.Read<Rigidbody>(Native.TumbleBody, Native.Read<PlayerTumble>(Native.AvatarTumble, player));
        }

        internal static bool Clear(Vector3 eye, Vector3 point, Transform owner, Rigidbody target = null)
        {
            var delta = point - eye;
            var distance = delta.magnitude;
            // Points within 8 cm of the eye count as clear without a cast, which also avoids
            // dividing by a near-zero distance.
            if (distance < 0.08f) return true;
            var count = Physics.RaycastNonAlloc(eye, delta / distance, Hits, distance, Cover, QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped hits, so it is treated as blocked.
            if (count == Hits.Length) return false;
            for (var i = 0; i < count; i++)
            {
                var hit = Hits[i];
                // Hits within 3.5 cm of the eye or within 7 cm of the point are ignored, as are
                // the owner's own colliders and the target's body. This keeps surfaces touching
                // either end from blocking the line.
                if (hit.distance < 0.035f || hit.distance > distance - 0.07f) continue;
                if (hit.collider.transform.IsChildOf(owner) || (target != null && hit.rigidbody == target)) continue;
                return false;
            }
            return true;
        }

        private static bool Visible(Vector3 eye, Vector3 watch, Vector3 point, Transform owner, Rigidbody target)
        {
            var delta = point - eye;
            // The point must lie within 12 m (checked as a squared distance) and, when watch has
            // unit length, within about 66° of it (cos 0.40). Both cheap checks run before the
            // costlier raycast.
            return delta.sqrMagnitude <= Range * Range && Vector3.Dot(watch, delta.normalized) >= 0.40f && Clear(eye, point, owner, target);
        }

        internal void Sample(Vector3 eye, Vector3 watch, Transform owner)
        {
            // Observe and Choose use this counter to tell this frame's sightings from last
            // frame's.
            _frame++;
            _seen.Clear();
            var count = Physics.OverlapSphereNonAlloc(eye, Range, _nearby, Layers.Grab, QueryTriggerInteraction.Ignore);
            for (var i = 0; i < count; i++)
            {
                var body = _nearby[i].attachedRigidbody;
                // _seen lets each rigidbody through once even when it has several colliders.
                if (body == null || !_seen.Add(body) || !body.TryGetComponent<PhysGrabObject>(out var obj) || !RailgunPhysics.Movable(obj)) continue;
                var cart = obj.TryGetComponent<PhysGrabCart>(out _);
                // Anything that is not a cart must be a valuable and must not be an EnemyValuable.
                // Valuables reported as in a cart are left to the cart itself.
                if (!cart && (!obj.TryGetComponent<ValuableObject>(out _) || obj.GetComponent<EnemyValuable>() != null)) continue;
                if (!cart && RailgunPhysics.Impact(obj)?.inCart == true) continue;
                // Carts are aimed 0.26 m above their centre of mass, but the unraised centre is
                // what gets tracked for movement.
                var point = body.worldCenterOfMass + (cart ? Vector3.up * 0.26f : Vector3.zero);
                if (!Visible(eye, watch, point, owner, body)) continue;
                Observe(obj, cart ? StatuesQuarry.Cart : StatuesQuarry.Valuable, RailgunPhysics.Id(obj), body.worldCenterOfMass, body.rotation, point);
            }
        }

        private void Observe(Component key, StatuesQuarry kind, int id, Vector3 position, Quaternion rotation, Vector3 point)
        {
            // A new track starts at Frame -1 so its first sighting can never count as consecutive.
            if (!_tracks.TryGetValue(key, out var track)) _tracks.Add(key, track = new Track { Kind = kind, Id = id, Frame = -1 });
            var move = Vector3.Distance(position, track.Last);
            // Missing a frame, or jumping more than 2.6 m, restarts the total at zero, so
            // reappearing or teleported objects add no movement.
            if (track.Frame != _frame - 1 || move > 2.6f) track.Distance = 0f;
            else
            {
                // For carts, turning counts as movement: degrees become radians times 0.65, so 10°
                // gives about 0.113. The larger of move and turn, less 0.009 per frame, is added;
                // a 0.02 m step adds 0.011.
                var turn = kind == StatuesQuarry.Cart ? Quaternion.Angle(rotation, track.Rotation) * Mathf.Deg2Rad * 0.65f : 0f;
                track.Distance += Mathf.Max(0f, Mathf.Max(move, turn) - 0.009f);
            }
            track.Frame = _frame; track.Last = position; track.Rotation = rotation; track.Point = point;
        }

        /// <summary>The object seen this frame that moved at least 19 cm over consecutive observations; ties go to the lower id.</summary>
        internal bool Choose(out StatuesQuarry kind, out int id, out Vector3 point)
        {
            kind = StatuesQuarry.Player; id = 0; point = default;
            // Tracks below 0.19 are never picked. A higher Distance replaces the current pick, and
            // an equal one does so only when a pick already exists and its id is lower.
            var best = 0.19f;
            foreach (var pair in _tracks)
            {
                var track = pair.Value;
                if (pair.Key == null || track.Frame != _frame || track.Distance < best) continue;
                if (track.Distance == best && (id == 0 || track.Id >= id)) continue;
                best = track.Distance; kind = track.Kind; id = track.Id; point = track.Point;
            }
            // Success is judged by id, so a track whose id is 0 can never be reported.
            return id != 0;
        }

        internal static float Price(PhysGrabObject obj)
        {
            // Reads the current price through the Native accessor. The result is 0 for
            // non-valuables or when that accessor is null.
            return obj.TryGetComponent<ValuableObject>(out var valuable) && Native.ValuableCurrentPrice?.GetValue(valuable) is float price ? price : 0f;
        }

        /// <summary>The most valuable item in the cart that lies within range of the eye.</summary>
        internal static PhysGrabObject RichestCargo(PhysGrabObject cart, Vector3 eye, Transform owner)
        {
            if (!cart.TryGetComponent<PhysGrabCart>(out var wagon)) return null;
            PhysGrabObject best = null;
            var bestPrice = 0f;
            // Cargo reads the cart's private itemsInCart list.
            foreach (var obj in Cargo(wagon))
            {
                if (obj == null || obj.dead || obj.rb == null || obj.GetComponent<EnemyValuable>() != null) continue;
                var price = Price(obj);
                // Only a strictly higher price replaces the pick. Ties keep the earlier item,
                // zero-priced items are never chosen, and null means nothing qualified.
                if (price <= bestPrice || (obj.rb.worldCenterOfMass - eye).sqrMagnitude > Range * Range) continue;
                bestPrice = price; best = obj;
            }
            return best;
        }

        /// <summary>The top of the wall collider nearest the hand, otherwise a point on the side of the cart's bounds.</summary>
        internal static Vector3 CartRim(PhysGrabObject cart, Vector3 hand)
        {
            // Works in cart-local space and returns a cart-local point, which is the form Lift
            // expects.
            var handLocal = cart.transform.InverseTransformPoint(hand);
            var best = float.PositiveInfinity; var point = default(Vector3);
            foreach (Transform child in cart.transform)
            {
                if (!child.name.StartsWith("Cart Wall Collider", System.StringComparison.Ordinal)) continue;
                var wall = child.GetComponentInChildren<BoxCollider>();
                if (wall == null || !wall.enabled || wall.isTrigger) continue;
                var bounds = default(Bounds);
                // Builds the wall box's cart-local bounds from its eight corners, with bits 0, 1
                // and 2 of c picking the sign on x, y and z.
                for (var c = 0; c < 8; c++)
                {
                    var corner = new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1);
                    var vertex = cart.transform.InverseTransformPoint(wall.transform.TransformPoint(wall.center + Vector3.Scale(wall.size * 0.5f, corner)));
                    if (c == 0) bounds = new Bounds(vertex, Vector3.zero); else bounds.Encapsulate(vertex);
                }
                // The hand is raised to the box's top face before clamping, so the grip lands on
                // the top edge nearest the hand's horizontal position.
                var target = bounds.ClosestPoint(new Vector3(handLocal.x, bounds.max.y, handLocal.z));
                var d = (handLocal - target).sqrMagnitude;
                if (d < best) { best = d; point = target; }
            }
            if (best < float.PositiveInfinity) return point;
            var half = SnatcherRoute.HalfSize(cart);
            var center = cart.transform.InverseTransformPoint(RailgunPhysics.Bounds(cart).center);
            var away = handLocal - center;
            // Without walls, the side is chosen by comparing |x|/half.x with |z|/half.z,
            // cross-multiplied to avoid dividing. Example: half (0.5, h, 1) and away (0.4, y, 0.6)
            // give 0.4 ≥ 0.3, which picks the +x side with z = 0.6 × 0.32 = 0.192 at height 0.86h.
            return Mathf.Abs(away.x) * half.z >= Mathf.Abs(away.z) * half.x
                ? center + new Vector3(Mathf.Sign(away.x) * half.x, half.y * 0.86f, Mathf.Clamp(away.z, -half.z, half.z) * 0.32f)
                : center + new Vector3(Mathf.Clamp(away.x, -half.x, half.x) * 0.32f, half.y * 0.86f, Mathf.Sign(away.z) * half.z);
        }

        /// <summary>A bounded upward pull at the rim that fades out as the cart tilts toward 38°.</summary>
        internal static void Lift(PhysGrabObject cart, Vector3 localRim)
        {
            var body = cart.rb;
            var incline = Vector3.Angle(cart.transform.up, Vector3.up);
            var rim = cart.transform.TransformPoint(localRim);
            // The base lift of 25 falls linearly to zero at 38° of tilt. Five times the rim's
            // upward speed is then subtracted, and the result is clamped to 0–25. Example: 19° of
            // tilt with the rim rising at 1 m/s gives 12.5 − 5 = 7.5.
            var force = Mathf.Clamp(25f * (1f - incline / 38f) - body.GetPointVelocity(rim).y * 5f, 0f, 25f);
            // Multiplying by mass makes the rim force act as an acceleration. The whole-body
            // downward share of 0.66 leaves about a third as net lift while keeping the tilting
            // torque. The last line damps horizontal spin.
            body.AddForceAtPosition(Vector3.up * (force * body.mass), rim, ForceMode.Force);
            body.AddForce(Vector3.down * (force * 0.66f), ForceMode.Acceleration);
            body.AddTorque(-Vector3.ProjectOnPlane(body.angularVelocity, Vector3.up) * 4f, ForceMode.Acceleration);
        }

        internal static void Settle(Rigidbody body)
        {
            // The cross of the body's up with world up points along the axis that rights the body,
            // and its length grows with the sine of the tilt. Horizontal spin is damped with a
            // factor of 12.
            var torque = Vector3.Cross(body.transform.up, Vector3.up);
            body.AddTorque(torque * 86f - Vector3.ProjectOnPlane(body.angularVelocity, Vector3.up) * 12f, ForceMode.Acceleration);
        }
    }
}
