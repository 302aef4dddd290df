/*
 * Immutable description of one wave node: surface point, normal, travel direction, start delay,
 * width and whether it is a wall.
 */
using UnityEngine;

namespace Lorrato.MutantEnemies.Core;

internal readonly struct FaultlineNode(Vector3 point, Vector3 normal, Vector3 direction, float delay, float width, bool wall)
{
  internal readonly Vector3 Point = point, Normal = normal, Direction = direction;
  internal readonly float Delay = delay, Width = width; internal readonly bool Wall = wall;
}
