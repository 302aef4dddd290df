/*
 * Geometry probes that plan and check a rupture path. Build fans rays from an origin, walks each
 * over floor in 1.05-unit steps until a wall or floor gap, emits floor nodes timed by distance and
 * records up to six distinct walls. FollowWall then walks each wall both ways, emitting wall
 * nodes. Floor and Wall, the shared ray tests, skip colliders under the owner and reuse one static
 * hit buffer, so each call overwrites the last one's hits.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace Lorrato.MutantEnemies.Core {
	internal static class FaultlinePaths {
		internal const int MaxNodes = 256;
		internal const float Range = 12f, Speed = 11f, WallSpeed = 13f, WallRange = 22f, Warning = 0.7f;
		private static int _solidMask;
		/// <summary>
		/// A zero mask is fetched again on every read.
		/// </summary>
		internal static int Solid { get { return _solidMask == 0 ? _solidMask = Layers.DefaultHingeStatic : _solidMask; } }
		internal static string LastArcBlock { get; private set; }
		private static readonly RaycastHit[] Hits = new RaycastHit[64];

		/// <summary>
		/// Keeps the nearest upward-facing hit (normal y at least 0.65) below near that is not part
		/// of owner.
		/// </summary>
		internal static bool Floor(Vector3 near, Transform owner, out RaycastHit floor, float up = 1.1f, float down = 3f) {
			floor = default(RaycastHit);
			float best = float.PositiveInfinity;
			int count = Physics.RaycastNonAlloc(near + Vector3.up * up, Vector3.down, Hits, down, Solid, QueryTriggerInteraction.Ignore);
			// A full buffer may hide hits, so it reports no floor.
			if (count >= Hits.Length) return false;
			for (int i = 0; i < count; i++) {
				RaycastHit h = Hits[i];
				if (h.collider == null || h.normal.y < 0.65f || (owner != null && h.transform.IsChildOf(owner))) continue;
				if (h.distance < best) { floor = h; best = h.distance; }
			}
			return floor.collider != null;
		}

		/// <summary>
		/// Returns the nearest steep hit between two points, ignoring the owner's colliders; a
		/// saturated buffer returns true with wall empty, so callers check wall.collider.
		/// </summary>
		internal static bool Wall(Vector3 from, Vector3 to, Transform owner, out RaycastHit wall) {
			wall = default(RaycastHit);
			Vector3 delta = to - from;
			float distance = delta.magnitude;
			if (distance < 0.005f) return false;
			int count = Physics.RaycastNonAlloc(from, delta / distance, Hits, distance, Solid, QueryTriggerInteraction.Ignore);
			float best = float.PositiveInfinity;
			if (count >= Hits.Length) return true; // saturated sweep: treat as blocked, never as clear
			for (int i = 0; i < count; i++) {
				RaycastHit h = Hits[i];
				if (h.collider == null || h.normal.y > 0.6f || (owner != null && h.transform.IsChildOf(owner))) continue;
				if (h.distance < best) { wall = h; best = h.distance; }
			}
			return wall.collider != null;
		}

		internal static List<FaultlineNode> Build(Vector3 origin, Vector3 forward, bool radial, Transform owner) {
			List<FaultlineNode> result = new List<FaultlineNode>(192);
			List<KeyValuePair<RaycastHit, float>> walls = new List<KeyValuePair<RaycastHit, float>>(6);
			// Radial mode uses 24 rays 15 degrees apart out to 9 units; otherwise 13 rays span -55
			// to 55 degrees out to 12.
			int rays = radial ? 24 : 13;
			float range = radial ? 9f : Range;
			forward = Vector3.ProjectOnPlane(forward, Vector3.up).normalized;
			if (forward.sqrMagnitude < 0.5f) forward = Vector3.forward;
			for (int ray = 0; ray < rays; ray++) {
				float angle = radial ? ray * 360f / rays : -55f + 110f * ray / (rays - 1);
				Vector3 direction = Quaternion.Euler(0f, angle, 0f) * forward;
				Vector3 previous = origin;
				// Samples at 0.8, 1.85, 2.9 and so on: 11 per cone ray (143 nodes at most), 8 per
				// radial ray (up to 192).
				for (float dist = 0.8f; dist <= range; dist += 1.05f) {
					Vector3 probe = origin + direction * dist;
					// Probes keep the last floor height so the path can follow gentle slopes.
					probe.y = previous.y;
					RaycastHit wall, floor;
					if (Wall(previous + Vector3.up * 0.65f, probe + Vector3.up * 0.65f, owner, out wall)) {
						// A wall within 2.5 units of a known one, or on the same collider facing
						// nearly the same way, is a duplicate; its arrival time is distance over
						// Speed.
						if (wall.collider != null && Mathf.Abs(wall.normal.y) < 0.4f && walls.Count < 6) {
							bool duplicate = false;
							for (int known = 0; known < walls.Count; known++) {
								RaycastHit old = walls[known].Key;
								if ((old.point - wall.point).sqrMagnitude < 6.25f || (old.collider == wall.collider && Vector3.Dot(old.normal, wall.normal) > 0.85f)) { duplicate = true; break; }
							}
							if (!duplicate) walls.Add(new KeyValuePair<RaycastHit, float>(wall, dist / Speed));
						}
						break;
					}
					if (!Floor(probe, owner, out floor, 0.75f, 1.5f) || Mathf.Abs(floor.point.y - previous.y) > 0.65f) break;
					// Spacing is the gap between neighbouring rays at this distance plus 12
					// percent, clamped to 0.45..2.7. For the cone at 2.9 that is about 2.9 × 0.16
					// × 1.12 ≈ 0.52, with delay 0.25 + 2.9/11 ≈ 0.51.
					float spacing = Mathf.Clamp(dist * (radial ? Mathf.PI * 2f / rays : 110f * Mathf.Deg2Rad / (rays - 1)) * 1.12f, 0.45f, 2.7f);
					result.Add(new FaultlineNode(floor.point, floor.normal, direction, 0.25f + dist / Speed, spacing, false));
					previous = floor.point;
				}
			}
			// Capping floor nodes at 190 leaves at least 66 of the MaxNodes slots for wall nodes.
			if (result.Count > 190) result.RemoveRange(190, result.Count - 190);
			HashSet<Vector3Int> usedCells = new HashSet<Vector3Int>();
			// Both directions share usedCells, so a stretch one walk emitted ends the other.
			for (int i = 0; i < walls.Count; i++) { FollowWall(walls[i].Key, walls[i].Value, -1, owner, result, usedCells); FollowWall(walls[i].Key, walls[i].Value, 1, owner, result, usedCells); }
			return result;
		}

		private static void FollowWall(RaycastHit first, float start, int sign, Transform owner, List<FaultlineNode> result, HashSet<Vector3Int> used) {
			Vector3 normal = Vector3.ProjectOnPlane(first.normal, Vector3.up).normalized;
			Vector3 point = first.point + normal * 0.2f;
			RaycastHit floor;
			if (!Floor(point, owner, out floor, 1.1f, 3f)) return;
			point.y = floor.point.y;
			float travelled = 0f;
			for (int iteration = 0; iteration < 30 && travelled < WallRange && result.Count < MaxNodes; iteration++) {
				// The point is pulled back to the wall and rounded on a one-third-unit grid.
				Vector3Int cell = Vector3Int.RoundToInt((point - normal * 0.2f) * 3f);
				bool emit = used.Add(cell);
				// The first cell may already belong to the opposite walk, so only later repeats
				// end this one.
				if (!emit && iteration > 0) return;
				// Wall nodes arrive 0.4 after the floor front reached the wall, plus travel time
				// at WallSpeed.
				if (emit) result.Add(new FaultlineNode(point, normal, normal, 0.4f + start + travelled / WallSpeed, 0.85f, true));
				Vector3 incoming = normal;
				Vector3 along = Vector3.Cross(Vector3.up, normal) * sign;
				Vector3 target = point + along * 0.8f;
				RaycastHit nextWall;
				// A wall ahead is an inner corner: adopt its normal and stand 0.22 off it.
				if (Wall(point + Vector3.up * 0.65f, target + Vector3.up * 0.65f, owner, out nextWall)) {
					if (nextWall.collider == null || Mathf.Abs(nextWall.normal.y) > 0.4f) break;
					normal = Vector3.ProjectOnPlane(nextWall.normal, Vector3.up).normalized;
					target = nextWall.point + normal * 0.22f;
				} else {
					RaycastHit outside;
					// Otherwise probe back toward the wall beyond the step; if no wall continues
					// there, the walk ends.
					if (!Wall(target + normal * 0.65f + Vector3.up * 0.65f, target - normal * 0.75f + Vector3.up * 0.65f, owner, out outside)) break;
					if (outside.collider == null || Mathf.Abs(outside.normal.y) >= 0.4f) break;
					normal = Vector3.ProjectOnPlane(outside.normal, Vector3.up).normalized;
					target = outside.point + normal * 0.22f;
				}
				// Concave corners must advance around the wall, not freeze at the same rim point.
				if (Vector3.Distance(new Vector3(target.x, point.y, target.z), point) < 0.16f && Vector3.Dot(incoming, normal) < 0.75f) target += Vector3.Cross(Vector3.up, normal) * sign * 0.3f;
				RaycastHit floorAfterTurn;
				// The walk ends on missing floor, a height change over 0.6, or a step outside
				// 0.03..1.3.
				if (!Floor(target, owner, out floorAfterTurn, 0.8f, 1.6f) || Mathf.Abs(floorAfterTurn.point.y - point.y) > 0.6f) break;
				target.y = floorAfterTurn.point.y;
				float distance = Vector3.Distance(target, point);
				if (distance < 0.03f || distance > 1.3f) break;
				travelled += distance;
				point = target;
			}
		}

		internal static bool Clear(Vector3 from, Vector3 to, Transform owner) {
			// A steep hit or a saturated buffer both count as blocked.
			RaycastHit hit; return !Wall(from, to, owner, out hit);
		}

		/// <summary>
		/// Samples 18 equal times under gravity (4.905 is half of 9.81) and capsule-casts each
		/// segment; the first steep hit outside owner fails the arc and LastArcBlock says where.
		/// </summary>
		internal static bool Arc(Vector3 from, Vector3 velocity, float duration, float radius, float height, Transform owner) {
			LastArcBlock = null; Vector3 prev = from;
			for (int step = 1; step <= 18; step++) {
				float elapsed = duration * step / 18f;
				Vector3 current = from + velocity * elapsed + Vector3.down * (4.905f * elapsed * elapsed);
				Vector3 delta = current - prev;
				int a = Mathf.Max(0, Physics.CapsuleCastNonAlloc(prev + Vector3.up * Mathf.Max(0f, height * 0.5f - radius), prev - Vector3.up * Mathf.Max(0f, height * 0.5f - radius), radius, delta.normalized, Hits, delta.magnitude, Solid, QueryTriggerInteraction.Ignore));
				if (a >= Hits.Length) { LastArcBlock = "full cast buffer"; return false; }
				for (int i = 0; i < a; i++) if (Hits[i].collider != null && !Hits[i].transform.IsChildOf(owner) && Hits[i].normal.y < 0.6f) { LastArcBlock = string.Format("step {0}, {1}, normal {2}, point {3}", step, Hits[i].collider.name, Hits[i].normal, Hits[i].point); return false; }
				prev = current;
			}
			return true;
		}

		internal static bool Landing(Vector3 near, int agentType, Transform owner, out Vector3 floor) {
			floor = default(Vector3);
			var filter = new NavMeshQueryFilter { agentTypeID = agentType, areaMask = NavMesh.AllAreas };
			NavMeshHit hit;
			RaycastHit actual;
			// The navmesh point must lie within 1.5 units and 2 vertically of near, with physical
			// floor just under it; floor gets that physics hit point.
			if (!NavMesh.SamplePosition(near, out hit, 1.5f, filter) || Mathf.Abs(hit.position.y - near.y) > 2f || !Floor(hit.position, owner, out actual, 0.5f, 1f)) return false;
			floor = actual.point;
			return true;
		}
	}
}
