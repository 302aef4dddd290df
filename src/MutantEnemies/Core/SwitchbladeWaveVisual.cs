/*
 * Plays one Switchblade wave attack: a warning ring on the ground, a spin strike around the origin
 * when the tell ends, then two crescent blades travelling forward that damage players they touch.
 * Begin must be called once after the component is added; it snaps the origin to the ground and
 * builds the ring and blades. Update then runs from the start time. It destroys the object when
 * the owner is gone or faulted, the owner can no longer wave during the tell, the wave passes its
 * range, or geometry blocks its path. Damage goes only to players World reports as local and
 * living.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Lorrato.MutantEnemies.Core
{
    public sealed class SwitchbladeWaveVisual : MonoBehaviour
    {
        Mutations.Switchblade _owner;
        Vector3 _origin;
        Vector3 _forward;
        double _start;
        bool _launched;
        /// <summary>
        /// Ids already hit by the travelling wave, so each player takes that damage once per wave;
        /// the spin does not use this set.
        /// </summary>
        readonly HashSet<int> _waveHitClients = new HashSet<int>();
        LineRenderer _ring;
        Transform _bladeA, _bladeB;
        readonly Vector3[] _ringPts = new Vector3[36];
        float _range, _speed, _tell;
        bool _hostDamagedSpin;

        internal void Begin(Mutations.Switchblade owner, Vector3 origin, Vector3 forward,
            double start, float range, float speed, float tell)
        {
            _owner = owner;
            _origin = origin;
            _forward = StatuesAmbush.Flat(forward).normalized;
            // A forward with no horizontal part normalizes to near zero, so plain world forward is
            // used instead.
            if (_forward.sqrMagnitude < 0.1f) { _forward = Vector3.forward; }
            _start = start;
            _range = range;
            _speed = speed;
            _tell = tell;
            RaycastHit hit;
            // Snaps to ground found up to about 2.1 m below the given point, ignoring triggers;
            // with no hit the original origin is kept.
            if (Physics.Raycast(origin + Vector3.up * 0.4f, Vector3.down, out hit, 2.5f,
                    Layers.Default, QueryTriggerInteraction.Ignore))
            {
                _origin = hit.point + Vector3.up * 0.06f;
            }
            transform.position = _origin;
            _ring = SwitchbladeArt.Ribbon(transform, "Whirlwind warning ring", 0.07f,
                new Color(1f, 0.35f, 0.18f, 0.88f));
            _ring.loop = true; _ring.useWorldSpace = true; _ring.positionCount = _ringPts.Length;
            // Radius 2.85 sits just inside the 3.1 spin reach checked in StrikeWhirlwind.
            DrawRing(2.85f);
            _bladeA = SwitchbladeArt.Piece("SlashCrescent", transform);
            _bladeB = SwitchbladeArt.Piece("SlashCrescent", transform);
            _bladeA.GetComponent<Renderer>().sharedMaterial = SwitchbladeArt.WaveMaterial;
            _bladeB.GetComponent<Renderer>().sharedMaterial = SwitchbladeArt.WaveMaterial;
            _bladeA.localScale = _bladeB.localScale = new Vector3(1.1f, 0.9f, 1f);
            // Blades stay hidden until the launch step in Update.
            _bladeA.gameObject.SetActive(false); _bladeB.gameObject.SetActive(false);
        }

        void DrawRing(float radius)
        {
            for (int i = 0; i < _ringPts.Length; i++)
            {
                // 36 points give 10-degree steps; loop closes the last segment back to the first.
                float angle = i * Mathf.PI * 2f / _ringPts.Length;
                _ringPts[i] = _origin + new Vector3(Mathf.Cos(angle) * radius, 0.04f,
                    Mathf.Sin(angle) * radius);
            }
            _ring.SetPositions(_ringPts);
        }

        void Update()
        {
            if (_owner == null || _owner.Faulted)
            {
                Object.Destroy(gameObject);
                return;
            }
            float age = (float)(World.Now - _start);
            // During the tell the ring widens from 0.05 to 0.15 with a fast flicker of up to 0.03.
            if (age < _tell)
            {
                if (!_owner.CanWave) { Object.Destroy(gameObject); return; }
                float t = Mathf.Clamp01(age / _tell);
                _ring.widthMultiplier = 0.05f + t * 0.1f + Mathf.Abs(Mathf.Sin(age * 24f)) * 0.03f;
                return;
            }
            if (!_launched)
            {
                _launched = true;
                _owner.PlayWaveSound(_origin);
                // The spin hits everyone around the origin once, right as the
                // tell ends; the travelling wave is handled below.
                if (age < _tell + 0.32f && !_hostDamagedSpin)
                {
                    _hostDamagedSpin = true;
                    StrikeWhirlwind();
                }
                if (_bladeA != null && _bladeB != null)
                { _bladeA.gameObject.SetActive(true); _bladeB.gameObject.SetActive(true); }
            }
            float live = age - _tell;
            // The ring fades out over the first quarter second after launch.
            float fade = 1f - Mathf.Clamp01(live / 0.25f);
            _ring.enabled = fade > 0.02f;
            _ring.widthMultiplier = 0.22f * fade;
            float travelled = live * _speed;
            // Speed 12 and range 9 end the wave once live exceeds 9.4 / 12, about 0.78 s.
            if (travelled > _range + 0.4f) { Object.Destroy(gameObject); return; }
            Vector3 standing = _origin + Vector3.up * 0.72f;
            var position = standing + _forward * travelled;
            transform.position = position;
            // Checked from the fixed start point to the current blade position, so any wall
            // between them ends the wave.
            if (World.Blocked(standing, position, _owner.OwnerRoot))
            { Object.Destroy(gameObject); return; }
            if (_bladeA != null && _bladeB != null)
            {
                var rotation = Quaternion.LookRotation(_forward, Vector3.up);
                // Both crescents face the travel heading, tilted ±26 degrees about it to form a
                // cross.
                _bladeA.SetPositionAndRotation(position, rotation * Quaternion.Euler(0f, 0f, 26f));
                _bladeB.SetPositionAndRotation(position, rotation * Quaternion.Euler(0f, 0f, -26f));
            }
            StrikeWaveSegment(position);
        }

        void StrikeWhirlwind()
        {
            foreach (var player in World.Players)
            {
                // Hits within 3.1 m horizontally and from 0.5 m below to 2 m above the origin,
                // with line of sight from 0.8 m up; the same player can also take the wave damage.
                if (!World.IsLocal(player) || !DeathlightRoute.Living(player)) { continue; }
                var point = ClownPhysics.PlayerPoint(player);
                var away = StatuesAmbush.Flat(point - _origin);
                float heightDelta = point.y - _origin.y;
                if (away.magnitude <= 3.1f && heightDelta >= -0.5f && heightDelta <= 2f &&
                    !World.Blocked(_origin + Vector3.up * 0.8f, point, _owner.OwnerRoot))
                { World.Hurt(player, 20, _owner.NativeEnemy); }
            }
        }

        void StrikeWaveSegment(Vector3 waveCenter)
        {
            foreach (var player in World.Players)
            {
                if (!World.IsLocal(player) || !DeathlightRoute.Living(player)) { continue; }
                int id = World.Id(player);
                // Runs every frame, so the id set stops a player standing in the path from being
                // hit again.
                if (_waveHitClients.Contains(id)) { continue; }
                var point = ClownPhysics.PlayerPoint(player);
                var hit = point - waveCenter;
                float heightDelta = hit.y;
                hit.y = 0f; // Horizontal reach and vertical band are checked separately.
                // Reach is 0.92 m horizontally and ±0.95 m vertically from the blade centre, which
                // rides 0.72 m above the snapped ground.
                if (hit.magnitude <= 0.92f && Mathf.Abs(heightDelta) <= 0.95f
                    && !World.Blocked(waveCenter, point, _owner.OwnerRoot))
                {
                    _waveHitClients.Add(id);
                    World.Hurt(player, 24, _owner.NativeEnemy);
                }
            }
        }
    }
}
