/*
 * An immutable value for a place where an enemy can wait. It holds a feet position, a cling point,
 * a surface normal, a surface kind (floor, wall or ceiling) and a doorway flag, and Pose turns
 * these into a rotation whose up axis is the surface normal.
 */
using UnityEngine;
using Lorrato.MutantEnemies.Core;

namespace Lorrato.MutantEnemies.Mutations
{
    internal readonly struct AmbushSpot
    {
        internal const int Floor = 0;
        internal const int Wall = 1;
        internal const int Ceiling = 2;

        internal readonly Vector3 Stand;   // feet position
        internal readonly Vector3 Cling;
        internal readonly Vector3 Normal;
        internal readonly int Kind;
        internal readonly bool Doorway;

        internal AmbushSpot(Vector3 stand, Vector3 cling, Vector3 normal, int kind, bool doorway)
        {
            Stand = stand;
            Cling = cling;
            Normal = normal;
            Kind = kind;
            Doorway = doorway;
        }

        internal Quaternion Pose(Vector3 facing)
        {
            // On a wall, facing is ignored: forward points straight down and up follows the
            // normal.
            if (Kind == Wall) return Quaternion.LookRotation(Vector3.down, Normal);
            facing.y = 0f;
            // A facing shorter than 0.1 is replaced by world forward. For example, (0,5,0)
            // flattens to zero, which LookRotation cannot use.
            if (facing.sqrMagnitude < 0.01f) facing = Vector3.forward;
            return Quaternion.LookRotation(facing.normalized, Normal);
        }
    }
}
