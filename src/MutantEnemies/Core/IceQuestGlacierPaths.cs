/*
 * Describes a sloped rectangular floor patch built from a ray hit, plus tiles carrying a strength
 * count.
 */
using System;
using UnityEngine;

namespace Lorrato.MutantEnemies.Core {
	internal readonly struct IceSurface {
		internal readonly Vector3 Center, Normal; internal readonly float Left, Right, Back, Front; internal readonly int FloorId;
		internal IceSurface(RaycastHit hit, float left, float right, float back, float front) { Center = hit.point; Normal = hit.normal; FloorId = hit.collider.GetInstanceID(); Left = left; Right = right; Back = back; Front = front; }
		/// <summary>
		/// Solves the plane through Center with Normal for y at (x, z); normal (0,1,0) gives
		/// Center.y everywhere.
		/// </summary>
		internal float Height(float x, float z) { return Center.y - (Normal.x * (x - Center.x) + Normal.z * (z - Center.z)) / Normal.y; }
		/// <summary>
		/// Left/Right bound world x and Back/Front bound z, plus a vertical tolerance from the
		/// plane.
		/// </summary>
		internal bool Contains(Vector3 point, float heightTolerance) { return point.x >= Left && point.x <= Right && point.z >= Back && point.z <= Front && Math.Abs(point.y - Height(point.x, point.z)) <= heightTolerance; }
	}
	internal sealed class IceTile {
		internal readonly IceSurface Surface; internal int Strength;
		internal IceTile(IceSurface surface, int strength) { Surface = surface; Strength = strength; }
	}
}
