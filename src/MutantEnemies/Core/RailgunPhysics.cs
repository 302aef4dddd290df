/*
 * Static helpers that let an enemy choose, reach and carry physics objects. They identify objects
 * by network view or instance id, decide which objects may be carried, measure collider bounds,
 * test line of sight, find a navmesh standing point beside an object, remove players' grabs, and
 * steer a held object with forces. The Hits and CartOverlaps buffers are shared and overwritten by
 * each call. Hold applies one step of velocity change scaled by Time.deltaTime, so it only keeps
 * steering while it keeps being called.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace Lorrato.MutantEnemies.Core;

internal static class RailgunPhysics {
    /// <summary>
    /// Shared hit buffer for Clear. A full buffer of 64 hits counts as blocked, because any hits
    /// beyond it would be lost.
    /// </summary>
    private static readonly RaycastHit[] Hits = new RaycastHit[64];
    private static readonly Collider[] CartOverlaps = new Collider[32];
    /// <summary>
    /// Single-player memo of ids that Find failed to resolve, each mapped to the unscaled time
    /// until which lookups return null without scanning the scene.
    /// </summary>
    private static readonly Dictionary<int, float> Misses = new();
    internal static PhysGrabObjectImpactDetector Impact(PhysGrabObject obj) => Native.Read<PhysGrabObjectImpactDetector>(Native.ObjectImpact, obj);
    internal static int Id(PhysGrabObject obj) {
        var view = obj.GetComponent<PhotonView>();
        // Uses the Photon view id when one exists and is nonzero, otherwise the Unity instance id,
        // so Find must resolve ids the same way.
        return view != null && view.ViewID != 0 ? view.ViewID : obj.GetInstanceID();
    }
    internal static PhysGrabObject Find(int id) {
        // In multiplayer, ids are view ids and resolve directly through PhotonView.Find.
        if(SemiFunc.IsMultiplayer()) return PhotonView.Find(id)?.GetComponent<PhysGrabObject>();
        if(id == 0) return null; float now = Time.unscaledTime;
        // A miss recorded less than one second ago returns null without repeating the full scene
        // scan.
        if(Misses.TryGetValue(id, out float memo) && now < memo) return null;
        // Scans every PhysGrabObject and compares Id. A match clears any miss memo for that id.
        foreach(var a in Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None)) if(Id(a) == id) { Misses.Remove(id); return a; }
        // Clears the whole memo once it holds more than 256 entries, then records this miss for
        // one second.
        if(Misses.Count > 256) Misses.Clear(); Misses[id] = now + 1f; return null;
    }
    /// <summary>
    /// Carryable means live and enabled with a non-kinematic body, not an enemy, tumbling player,
    /// hinged object or part of a player avatar, and being a valuable, item, cart or vehicle.
    /// </summary>
    internal static bool Movable(PhysGrabObject obj) => obj != null && obj.isActiveAndEnabled && !obj.dead && obj.rb != null && !obj.rb.isKinematic &&
        obj.GetComponent<EnemyRigidbody>() == null && obj.GetComponent<PlayerTumble>() == null && obj.GetComponent<PhysGrabHinge>() == null && obj.GetComponentInParent<PlayerAvatar>() == null &&
        (obj.GetComponent<ValuableObject>() != null || obj.GetComponent<ItemAttributes>() != null || obj.GetComponent<PhysGrabCart>() != null || obj.GetComponent<ItemVehicle>() != null);
    /// <summary>
    /// A door counts as detached when its hinge is not marked dead and is either flagged broken or
    /// has no HingeJoint left.
    /// </summary>
    internal static bool IsDetachedDoor(PhysGrabObject obj) {
        if(obj == null || !obj.isActiveAndEnabled || obj.dead || obj.rb == null || obj.rb.isKinematic) return false;
        var hinge = obj.GetComponent<PhysGrabHinge>();
        if(hinge == null || Native.Get(Native.HingeDead, hinge)) return false;
        return Native.Get(Native.HingeBroken, hinge) || Native.Read<HingeJoint>(Native.HingeJoint, hinge) == null;
    }
    internal static bool CanCarry(PhysGrabObject obj) => Movable(obj) || IsDetachedDoor(obj);
    /// <summary>
    /// Union of the world bounds of enabled, non-trigger colliders attached to the object's own
    /// rigidbody. When none qualify, falls back to a 0.15-unit box at the transform position.
    /// </summary>
    internal static Bounds Bounds(PhysGrabObject obj) {
        Bounds bounds = new(obj.transform.position, Vector3.one * 0.15f); bool any = false;
        foreach(Transform t in obj.colliders) {
            Collider c = t == null ? null : t.GetComponent<Collider>();
            if(c == null || !c.enabled || c.isTrigger || c.attachedRigidbody != obj.rb) continue;
            if(!any) { bounds = c.bounds; any = true; } else bounds.Encapsulate(c.bounds);
        }
        return bounds;
    }
    /// <summary>
    /// True when nothing on the default and prop layers blocks the segment. Hits within 0.05 of the
    /// start or 0.06 of the end are ignored, as are the owner's hierarchy and the bodies of obj,
    /// the held shield and the held ammo.
    /// </summary>
    internal static bool Clear(Vector3 from, Vector3 to, Transform owner, PhysGrabObject obj = null, PhysGrabObject heldShield = null, PhysGrabObject heldAmmo = null) {
        Vector3 delta = to - from; float d = delta.magnitude; if(d < 0.05f) return true;
        int n = Physics.RaycastNonAlloc(from, delta / d, Hits, d, Layers.DefaultProps, QueryTriggerInteraction.Ignore);
        if(n >= Hits.Length) return false;
        for(int i = 0; i < n; i++) {
            RaycastHit h = Hits[i]; if(h.collider == null || h.distance < 0.05f || d - h.distance < 0.06f || h.collider.transform.IsChildOf(owner)) continue;
            if(obj != null && h.collider.attachedRigidbody == obj.rb || heldShield != null && h.collider.attachedRigidbody == heldShield.rb || heldAmmo != null && h.collider.attachedRigidbody == heldAmmo.rb) continue;
            return false;
        }
        return true;
    }
    /// <summary>
    /// Samples eight directions 45° apart around the bounds centre, starting on the side facing
    /// from. The radius is the larger horizontal extent plus 0.55, clamped to 0.6–3.5; extents 0.4
    /// and 1.0 give a radius of 1.55. Keeps the sample with the shortest complete path and returns
    /// false when from has no navmesh within 2 units or no sample is reachable.
    /// </summary>
    internal static bool Approach(Vector3 from, PhysGrabObject obj, out Vector3 point) {
        point = default; Bounds bounds = Bounds(obj); NavMeshPath path = new();
        if(!NavMesh.SamplePosition(from, out var origin, 2f, NavMesh.AllAreas)) return false;
        float clearance = Mathf.Clamp(Mathf.Max(bounds.extents.x, bounds.extents.z) + 0.55f, 0.6f, 3.5f);
        // When from is almost straight above or below the centre, falls back to forward so
        // normalising never sees a zero vector.
        Vector3 away = from - bounds.center; away.y = 0f; if(away.sqrMagnitude < 0.01f) away = Vector3.forward;
        float best = float.MaxValue;
        for(int i = 0; i < 8; i++) {
            Vector3 side = Quaternion.Euler(0f, i * 45f, 0f) * away.normalized * clearance; Vector3 sample = bounds.center + side; sample.y = origin.position.y;
            if(!NavMesh.SamplePosition(sample, out var hit, 0.8f, NavMesh.AllAreas) || !NavMesh.CalculatePath(origin.position, hit.position, NavMesh.AllAreas, path) || path.status != NavMeshPathStatus.PathComplete) continue;
            // Path length is the sum of the distances between consecutive corners.
            float length = 0f; var corners = path.corners; for(int j = 1; j < corners.Length; j++) length += Vector3.Distance(corners[j - 1], corners[j]);
            if(length < best) { best = length; point = hit.position; }
        }
        return best < float.MaxValue;
    }
    internal static void ReleasePlayers(PhysGrabObject obj) {
        int viewId = obj.GetComponent<PhotonView>()?.ViewID ?? -1;
        // Iterates over a copy because releasing can change playerGrabbing. Both branches pass the
        // view id, which is -1 when the object has no view.
        foreach(PhysGrabber grabber in new List<PhysGrabber>(obj.playerGrabbing)) { if(grabber == null) continue; if(SemiFunc.IsMultiplayer()) grabber.OverrideGrabRelease(viewId, 0.5f); else grabber.ReleaseObject(viewId, 0.5f); }
    }
    /// <summary>
    /// Returns false without steering when the object isn't carryable, when any player holds it, or
    /// when a blocker is found ahead.
    /// </summary>
    internal static bool Hold(PhysGrabObject obj, Vector3 destination, Quaternion rotation, Transform owner, bool allowDetachedDoor = false) {
        if(!(allowDetachedDoor ? CanCarry(obj) : Movable(obj)) || obj.playerGrabbing.Count != 0) return false;
        Bounds bounds = Bounds(obj); Vector3 center = bounds.center, force = destination - center;
        var impact = Impact(obj);
        // For objects in a cart, any cart whose bounds contain the object's centre raises the
        // target to the cart top plus the object's half-height plus 0.15. When that is more than
        // 0.05 above the centre, the target becomes a straight lift.
        if(impact != null && impact.inCart) {
            float cartY = center.y;
            int count = Physics.OverlapSphereNonAlloc(center, 3.2f, CartOverlaps, Layers.Grab, QueryTriggerInteraction.Ignore);
            for(int i = 0; i < count; i++) {
                var cart = CartOverlaps[i] == null ? null : CartOverlaps[i].GetComponentInParent<PhysGrabCart>(); if(cart == null) continue;
                var body = cart.GetComponent<PhysGrabObject>(); if(body == null) continue;
                Bounds b = Bounds(body);
                if(b.Contains(center)) cartY = Mathf.Max(cartY, b.max.y + bounds.extents.y + 0.15f);
            }
            if(cartY > center.y + 0.05f) { destination = new Vector3(center.x, cartY, center.z); force = destination - center; }
        }
        // Beyond 0.05 units from the target, sweeps up to 0.45 along the pull. A Default or
        // PhysGrabObject hit that is not owned and lies past 0.015 damps velocity and aborts,
        // instead of pushing into the obstacle.
        if(force.sqrMagnitude > 0.0025f) {
            float distance = Mathf.Min(force.magnitude, 0.45f);
            foreach(var hit in obj.rb.SweepTestAll(force.normalized, distance, QueryTriggerInteraction.Ignore)) {
                if(hit.collider == null || hit.distance < 0.015f || hit.collider.transform.IsChildOf(owner)) continue; int layer = hit.collider.gameObject.layer;
                if(layer != LayerMask.NameToLayer("Default") && layer != LayerMask.NameToLayer("PhysGrabObject")) continue;
                obj.rb.AddForce(-obj.rb.linearVelocity * 12f * Time.deltaTime, ForceMode.VelocityChange); return false;
            }
        }
        // Suspends gravity briefly. The suspension is renewed on every successful call.
        obj.OverrideZeroGravity(0.15f);
        // Target velocity is 6 times the offset, capped at 7; an offset of 0.5 gives 3 units/s.
        // Each step closes 18 × deltaTime of the gap toward it.
        Vector3 desired = Vector3.ClampMagnitude(force * 6f, 7f);
        obj.rb.AddForce((desired - obj.rb.linearVelocity) * (18f * Time.deltaTime), ForceMode.VelocityChange);
        // Rotation torque comes from the game's follow helper and is clamped to 25 before scaling.
        Vector3 torque = SemiFunc.PhysFollowRotation(obj.transform, rotation, obj.rb, 0.45f);
        obj.rb.AddTorque(Vector3.ClampMagnitude(torque, 25f) * (8f * Time.deltaTime), ForceMode.VelocityChange);
        return true;
    }
}
