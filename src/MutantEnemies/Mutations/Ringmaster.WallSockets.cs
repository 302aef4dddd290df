using Lorrato.MutantEnemies.Core;
using UnityEngine;

namespace Lorrato.MutantEnemies.Mutations
{
    public sealed partial class Ringmaster
    {
        /// <summary>Sockets burned by one sweep stand at least this far apart.</summary>
        internal const float WallSocketSpacing = 2.2f;

        /// <summary>
        /// The sweeping beam burns a hook into the walls it crosses, up to WallSocketLimit per
        /// sweep and one every 0.15 s. Each hook throws a wall chain (a secondary cast, which waits
        /// its AnchorTell first) toward the nearest living player it can see in front of the
        /// wall, or straight out of the wall when there is none.
        /// </summary>
        private void TryWallSocket(ClownContact wall, double now)
        {
            if (!Host || !wall.Wall || now < _nextSocket || _wallSpots.Count >= WallSocketLimit) return;
            foreach (Vector3 spot in _wallSpots)
                if ((spot - wall.Point).sqrMagnitude < WallSocketSpacing * WallSocketSpacing) return;
            Vector3 normal = wall.Normal.normalized;
            // Lifted 5 cm off the wall so the chain's own trace does not start inside it.
            Vector3 origin = wall.Point + normal * 0.05f;
            Vector3 heading = normal;
            float best = ClownCast.Range * ClownCast.Range;
            foreach (PlayerAvatar player in World.Players)
            {
                if (!World.Alive(player)) continue;
                Vector3 toward = ClownPhysics.PlayerPoint(player) - origin;
                if (toward.sqrMagnitude >= best || Vector3.Dot(toward, normal) <= 0f
                    || World.Blocked(origin, origin + toward, Root)) continue;
                best = toward.sqrMagnitude;
                heading = toward.normalized;
            }
            _wallSpots.Add(wall.Point);
            _nextSocket = now + 0.15;
            Broadcast(ThrowEvent, new[] { origin, heading, normal }, new[] { ++_castId, 0 });
        }
    }
}
