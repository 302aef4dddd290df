/*
 * Holds one planting site: a floor point, a level facing built from a direction, and the doll kind
 * to plant.
 */
using UnityEngine;
using UnityEngine.AI;

namespace Lorrato.MutantEnemies.Core;

internal readonly struct RobeSite {
    internal readonly Vector3 Floor;
    internal readonly Quaternion Facing;
    internal readonly RobeSiteKind Kind;

    internal RobeSite(Vector3 floor, Vector3 toward, RobeSiteKind kind) {
        Floor = floor;
        toward.y = 0f;
        // Direction is flattened, and a direction shorter than 0.1 falls back to the identity
        // rotation.
        Facing = toward.sqrMagnitude > 0.01f
            ? Quaternion.LookRotation(toward)
            : Quaternion.identity;
        Kind = kind;
    }
}
