using UnityEngine;

namespace Lorrato.MutantEnemies.Core {
	public sealed partial class FaultlineWave {
		internal const int FloorDamage = 25, WallDamage = 30;
		/// <summary>How far past a segment's half width the eruption still reaches a body.</summary>
		internal const float ContactMargin = 0.45f;

		/// <summary>
		/// One segment erupting under whoever stands on it. Only the host decides: a player gets
		/// one floor hit and one wall hit per wave at most (phase 0 floor, 1 wall, sent through
		/// PlayerWaveHit), and each loose object is thrown once per phase. Floor segments throw
		/// up and along the rupture, wall segments out of the wall.
		/// </summary>
		internal void Contact(FaultlineNode node) {
			if (!World.Host || _source == null) return;
			int phase = node.Wall ? 1 : 0;
			float reach = node.Width * 0.5f + ContactMargin;
			Vector3 force = node.Wall ? node.Normal * 6f + Vector3.up * 3f : Vector3.up * 6.5f + node.Direction * 3f;
			foreach (PlayerAvatar player in World.Players) {
				if (!World.Alive(player) || !Reaches(node, player.transform.position, reach)) continue;
				if (!_players.Add((phase, World.Id(player)))) continue;
				_source.PlayerWaveHit(Key, phase, player, node.Point, force, node.Wall ? WallDamage : FloorDamage);
			}
			Vector3 centre = node.Point + Vector3.up * (node.Wall ? 0.7f : 0.4f);
			int count = Physics.OverlapSphereNonAlloc(centre, reach, _hits, Layers.PropsCart, QueryTriggerInteraction.Ignore);
			for (int index = 0; index < count; index++) {
				Collider collider = _hits[index];
				if (collider == null || collider.transform.IsChildOf(_source.OwnerRoot)) continue;
				PhysGrabObject body = collider.GetComponentInParent<PhysGrabObject>();
				if (body == null || body.rb == null || body.rb.isKinematic || !_bodies.Add((phase, body.GetInstanceID()))) continue;
				// Heavy things move less: the impulse scales with mass, clamped to 0.5–4.
				body.rb.AddForce(force * 0.6f * Mathf.Clamp(body.rb.mass, 0.5f, 4f), ForceMode.Impulse);
			}
		}

		/// <summary>
		/// Across the floor the feet must be within reach of the segment; up and down, from 0.4 m
		/// below it to 1.2 m above it (a wall segment stands 0.7 m up, so 1.6 m there).
		/// </summary>
		internal static bool Reaches(FaultlineNode node, Vector3 feet, float reach) {
			float height = feet.y - node.Point.y;
			if (height < -0.4f || height > (node.Wall ? 1.6f : 1.2f)) return false;
			Vector3 flat = feet - node.Point; flat.y = 0f;
			return flat.sqrMagnitude <= reach * reach;
		}
	}
}
