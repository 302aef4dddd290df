/*
 * Four short-lived hazards each warn players of an attack, then damage them once the warning ends:
 * a shrinking pulse ring, a cross of two beams, three lanes fired in turn, and a tether the marked
 * player must break. Initialize must run first. It stores the parameters and builds the visuals
 * from a material the component creates and later destroys in OnDestroy. Update then advances an
 * age counter, resolves the attack once the age reaches the warning time, and destroys the object
 * a short moment later. Damage only goes to the local player, and cover checks can block it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    /// <summary>
    /// Pulse around a point. The ring shrinks during the warning, then fires once. Each local,
    /// enabled player inside the horizontal radius and not behind cover is damaged and pushed away
    /// from the center.
    /// </summary>
    public sealed class WesleyScramblerHazard : MonoBehaviour
    {
        /// <summary>
        /// Shared by every instance and taken from the mutation's aura color; a fired ring switches
        /// to white instead.
        /// </summary>
        private static readonly Color Color = WesleyMutationFusion.AuraColor(WesleyMutationKind.Scrambler);
        private Enemy _source;
        private Material _material;
        private LineRenderer _ring;
        private Vector3 _center;
        private float _age, _warning, _radius, _force;
        private int _damage;
        private bool _fired;

        /// <summary>
        /// Must run before the first Update, because Update reads _ring and divides by _warning.
        /// The material created here belongs to this component.
        /// </summary>
        internal void Initialize(Vector3 center, Enemy source, float warning, float radius, float force, int damage)
        {
            _center = center; _source = source; _warning = warning; _radius = radius; _force = force; _damage = damage;
            _material = WesleyHazardVisuals.CreateMaterial();
            _ring = WesleyHazardVisuals.CreateRing(gameObject, "ScramblerPulse", _material, center, radius, 0.08f, Color);
        }

        private void Update()
        {
            _age += Time.deltaTime;
            if (_ring != null)
            {
                // Shrinks from the full radius down to 0.2 and then holds. For example, with
                // radius 4 and warning 1 s, at age 0.5 the scale is Lerp(4, 0.2, 0.5) = 2.1.
                var scale = Mathf.Lerp(_radius, 0.2f, Mathf.Clamp01(_age / _warning));
                _ring.transform.localScale = new Vector3(scale, 1f, scale);
                WesleyHazardVisuals.SetColor(_ring, _fired ? Color.white : Color);
            }
            // _fired makes the pulse resolve once, even though the age stays past the warning for
            // the remaining frames.
            if (!_fired && _age >= _warning)
                Fire();
            // The object lives 0.35 s past the warning so the white flash is visible. Fire is
            // checked first, so a long frame that passes both limits still fires before
            // destruction.
            if (_age >= _warning + 0.35f)
                Destroy(gameObject);
        }

        private void Fire()
        {
            _fired = true;
            foreach (var player in FusionShared.AllPlayers())
            {
                // Only the local, enabled player is processed; every other avatar is skipped.
                if (player == null || !FusionShared.IsLocalPlayer(player) || FusionShared.IsPlayerDisabled(player))
                    continue;
                // This is the player's root position. The range test below ignores height, and the
                // cover test raises both ends by 0.7.
                var chest = player.transform.position;
                // Distance is horizontal only, so players above or below the ring are still inside
                // it.
                if (WesleyHazardVisuals.HorizontalDistance(chest, _center) > _radius)
                    continue;
                if (FusionShared.HasDefaultCover(_center + Vector3.up * 0.7f, chest + Vector3.up * 0.7f,
                        _source?.transform, 0.08f, 0.18f))
                    continue;
                // Damage is applied before the knockback impulse.
                FusionShared.HurtOwnedPlayer(player, _damage, _center, _source);
                // The horizontal offset gets a fixed upward component of 0.35, so the push always
                // lifts. For a player 3 units east, (3, 0.35, 0) normalizes to about (0.993,
                // 0.116, 0).
                var impulse = chest - _center;
                impulse.y = 0.35f;
                if (impulse.sqrMagnitude < 0.01f)
                    impulse = Vector3.up;
                // An exception from one player's impulse is swallowed so the loop still reaches
                // the remaining players.
                try { player.ForceImpulse(impulse.normalized * _force); }
                catch { }
            }
        }

        /// <summary>
        /// Runtime-created materials are not freed with the GameObject, so the one from Initialize
        /// is destroyed here.
        /// </summary>
        private void OnDestroy()
        {
            if (_material != null)
                Destroy(_material);
        }
    }

    /// <summary>
    /// Two beams cross at a point, one along the forward direction and one perpendicular to it.
    /// They flash during the warning. On firing they are re-clipped to cover, and any local player
    /// within the width of either beam takes damage once.
    /// </summary>
    public sealed class WesleyCrossfireHazard : MonoBehaviour
    {
        private static readonly Color Color = WesleyMutationFusion.AuraColor(WesleyMutationKind.Crossfire);
        private readonly LineRenderer[] _lines = new LineRenderer[2];
        /// <summary>
        /// Beam endpoints written by RebuildLines and read by Fire.
        /// </summary>
        private readonly Vector3[] _starts = new Vector3[2], _ends = new Vector3[2];
        private Enemy _source;
        private Material _material;
        private Vector3 _center, _forward;
        private float _age, _warning, _length, _width;
        private int _damage;
        private bool _fired;

        internal void Initialize(Vector3 center, Vector3 forward, Enemy source, float warning,
            float length, float width, int damage)
        {
            // Raised 0.55, the same offset Fire adds to the player's position, so the beams sit at
            // chest height.
            _center = center + Vector3.up * 0.55f;
            // Flattened to the horizontal plane. A nearly vertical or zero direction falls back to
            // world forward, which avoids normalizing a zero vector.
            _forward = forward; _forward.y = 0f;
            if (_forward.sqrMagnitude < 0.01f) _forward = Vector3.forward;
            _forward.Normalize();
            _source = source; _warning = warning; _length = length; _width = width; _damage = damage;
            _material = WesleyHazardVisuals.CreateMaterial();
            for (var i = 0; i < 2; i++)
            {
                var child = new GameObject(i == 0 ? "CrossfireForward" : "CrossfireSide");
                child.transform.SetParent(transform, false);
                // The line is drawn twice the width because Fire treats _width as the largest
                // allowed distance from the beam's center line.
                _lines[i] = WesleyHazardVisuals.CreateLine(child, _material, width * 2f);
            }
            // Runs here for the warning preview and again in Fire, so hits use the cover present
            // at the moment of firing.
            RebuildLines();
        }

        private void RebuildLines()
        {
            for (var i = 0; i < 2; i++)
            {
                // Cross(up, forward) gives the horizontal perpendicular. For forward (0, 0, 1) it
                // yields (1, 0, 0).
                var direction = i == 0 ? _forward : Vector3.Cross(Vector3.up, _forward).normalized;
                // Each beam reaches half the length on each side of the center, and each side is
                // clipped against cover separately.
                _starts[i] = FusionShared.ClipToDefaultCover(_center, -direction, _length * 0.5f,
                    _source?.transform, 0.08f, 0.18f);
                _ends[i] = FusionShared.ClipToDefaultCover(_center, direction, _length * 0.5f,
                    _source?.transform, 0.08f, 0.18f);
                _lines[i].SetPosition(0, _starts[i]);
                _lines[i].SetPosition(1, _ends[i]);
                WesleyHazardVisuals.SetColor(_lines[i], _fired ? Color.white : Color);
            }
        }

        private void Update()
        {
            _age += Time.deltaTime;
            // Fire runs before the flash block, so the white set by RebuildLines is not
            // overwritten in the firing frame.
            if (!_fired && _age >= _warning)
                Fire();
            if (!_fired)
            {
                var flash = Color;
                // Alpha swings between 0.35 and 0.85, repeating about every 0.31 s (pi / 10).
                flash.a = 0.35f + 0.5f * Mathf.Abs(Mathf.Sin(_age * 10f));
                foreach (var line in _lines)
                    WesleyHazardVisuals.SetColor(line, flash);
            }
            if (_age >= _warning + 0.35f)
                Destroy(gameObject);
        }

        private void Fire()
        {
            _fired = true;
            RebuildLines();
            foreach (var player in FusionShared.AllPlayers())
            {
                if (player == null || !FusionShared.IsLocalPlayer(player) || FusionShared.IsPlayerDisabled(player))
                    continue;
                var chest = player.transform.position + Vector3.up * 0.55f;
                for (var i = 0; i < 2; i++)
                {
                    var segment = _ends[i] - _starts[i];
                    // ClosestFraction gives the position along the segment nearest the chest. The
                    // nearest point is then start + segment * fraction.
                    var fraction = AttackGeometry.ClosestFraction(chest.x, chest.y, chest.z,
                        _starts[i].x, _starts[i].y, _starts[i].z, _ends[i].x, _ends[i].y, _ends[i].z);
                    var closest = _starts[i] + segment * fraction;
                    if (Vector3.Distance(chest, closest) > _width)
                        continue;
                    // Any Default-layer collider between the beam and the chest shields the
                    // player.
                    if (Physics.Linecast(closest, chest, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                        continue;
                    FusionShared.HurtOwnedPlayer(player, _damage, _center, _source);
                    // The break stops a player at the crossing from being damaged by both beams.
                    break;
                }
            }
        }

        private void OnDestroy()
        {
            if (_material != null)
                Destroy(_material);
        }
    }

    /// <summary>
    /// Three lanes fan out from an origin. After the warning they fire one at a time, 0.22 s apart.
    /// Each lane damages local players along it, but a player is hit at most once per hazard.
    /// </summary>
    public sealed class WesleyBarrageHazard : MonoBehaviour
    {
        private static readonly Color Color = WesleyMutationFusion.AuraColor(WesleyMutationKind.Barrage);
        private readonly LineRenderer[] _lines = new LineRenderer[3];
        private readonly Vector3[] _ends = new Vector3[3];
        /// <summary>
        /// Instance IDs of players already damaged; later lanes skip them.
        /// </summary>
        private readonly HashSet<int> _hitPlayers = new HashSet<int>();
        private Enemy _source;
        private Material _material;
        private Vector3 _origin;
        private float _age, _nextShot, _width;
        private int _damage;
        private int _nextLane;

        internal void Initialize(Vector3 origin, Vector3 forward, Enemy source, float warning,
            float length, float width, int damage)
        {
            _origin = origin;
            _source = source;
            // The first lane fires at the warning time; Update schedules each later lane.
            _nextShot = warning;
            _width = width; _damage = damage;
            _material = WesleyHazardVisuals.CreateMaterial();
            // Unlike the crossfire, the direction keeps any vertical tilt. A near-zero vector
            // falls back to world forward.
            var direction = forward.sqrMagnitude > 0.01f ? forward.normalized : Vector3.forward;
            for (var i = 0; i < 3; i++)
            {
                // The lanes sit at -11, 0 and +11 degrees around the aim direction for i = 0, 1
                // and 2.
                var angled = Quaternion.AngleAxis((i - 1) * 11f, Vector3.up) * direction;
                _ends[i] = FusionShared.ClipToDefaultCover(origin, angled, length,
                    source?.transform, 0.15f, 0.1f);
                var child = new GameObject($"BarrageLane{i + 1}");
                child.transform.SetParent(transform, false);
                _lines[i] = WesleyHazardVisuals.CreateLine(child, _material, width * 2f);
                _lines[i].SetPosition(0, origin);
                _lines[i].SetPosition(1, _ends[i]);
                WesleyHazardVisuals.SetColor(_lines[i], Color);
            }
        }

        private void Update()
        {
            _age += Time.deltaTime;
            // At most one lane fires per frame, and the next one is scheduled 0.22 s after the
            // current age.
            if (_nextLane < 3 && _age >= _nextShot)
            {
                FireLane(_nextLane);
                _nextLane++;
                _nextShot = _age + 0.22f;
            }
            // Only lanes not yet fired keep flashing. The +i term puts each lane's pulse out of
            // phase.
            for (var i = _nextLane; i < 3; i++)
            {
                var color = Color;
                color.a = 0.3f + 0.55f * Mathf.Abs(Mathf.Sin(_age * 11f + i));
                WesleyHazardVisuals.SetColor(_lines[i], color);
            }
            // After the third lane, _nextShot sits 0.22 s ahead, so the object is removed 0.42 s
            // after the last lane fired.
            if (_nextLane >= 3 && _age >= _nextShot + 0.2f)
                Destroy(gameObject);
        }

        private void FireLane(int lane)
        {
            WesleyHazardVisuals.SetColor(_lines[lane], Color.white);
            // The fired lane widens to 2.8 times the width, up from 2 times during the warning.
            _lines[lane].widthMultiplier = _width * 2.8f;
            var rawEnd = _ends[lane];
            var segment = rawEnd - _origin;
            // A near-zero lane deals no damage but still counts as fired, because Update advances
            // _nextLane regardless.
            if (segment.sqrMagnitude < 0.01f)
                return;
            // Re-clips along the stored lane. Cover that appeared since setup can shorten it, but
            // it never grows past the stored end.
            var end = FusionShared.ClipToDefaultCover(_origin, segment.normalized, segment.magnitude,
                _source?.transform, 0.15f, 0.1f);
            _ends[lane] = end;
            _lines[lane].SetPosition(1, end);
            foreach (var player in FusionShared.AllPlayers())
            {
                if (player == null || !FusionShared.IsLocalPlayer(player) || FusionShared.IsPlayerDisabled(player))
                    continue;
                var id = player.GetInstanceID();
                if (_hitPlayers.Contains(id))
                    continue;
                // Chest height is 0.8 above the root for this hazard.
                var chest = player.transform.position + Vector3.up * 0.8f;
                var fraction = AttackGeometry.ClosestFraction(chest.x, chest.y, chest.z,
                    _origin.x, _origin.y, _origin.z, end.x, end.y, end.z);
                var closest = Vector3.Lerp(_origin, end, fraction);
                if (Vector3.Distance(chest, closest) > _width)
                    continue;
                if (Physics.Linecast(closest, chest, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                    continue;
                // The player is recorded before taking damage, so later lanes skip them.
                _hitPlayers.Add(id);
                FusionShared.HurtOwnedPlayer(player, _damage, _origin, _source);
            }
        }

        private void OnDestroy()
        {
            if (_material != null)
                Destroy(_material);
        }
    }

    /// <summary>
    /// Marks one player with a doll, an escape ring, a shrinking timer ring and a tether. The
    /// target escapes by leaving the horizontal escape distance, moving more than 1.5 units in
    /// height, or breaking sight to the source. Otherwise the target is damaged when the warning
    /// ends.
    /// </summary>
    public sealed class WesleyEffigyHazard : MonoBehaviour
    {
        private static readonly Color Color = WesleyMutationFusion.AuraColor(WesleyMutationKind.Effigy);
        private Enemy _source;
        private Material _material;
        private LineRenderer _ring, _tether, _timer;
        private GameObject _doll;
        private PlayerAvatar _target;
        private Vector3 _center;
        private float _age, _warning, _escapeDistance;
        /// <summary>
        /// Kept so the target can be looked up again if it was not found during Initialize.
        /// </summary>
        private int _targetViewId;
        private int _damage;
        private bool _resolved;

        internal void Initialize(int targetViewId, Vector3 center, Enemy source, float warning,
            float escapeDistance, int damage)
        {
            _targetViewId = targetViewId;
            _center = center;
            _source = source;
            _warning = warning;
            _escapeDistance = escapeDistance;
            _damage = damage;
            _target = WesleyHazardVisuals.FindPlayer(targetViewId);
            _material = WesleyHazardVisuals.CreateMaterial();
            _ring = WesleyHazardVisuals.CreateRing(gameObject, "EffigyEscapeRing", _material, center,
                escapeDistance, 0.18f, Color);
            _timer = WesleyHazardVisuals.CreateRing(gameObject, "EffigyClosingTimer", _material, center,
                escapeDistance, 0.12f, Color.white);
            _doll = new GameObject("Effigy warning doll");
            _doll.transform.SetParent(transform, false);
            _doll.transform.position = center;
            // The doll has a sphere head 1.35 up and a capsule body 0.7 up. Its white crossbar is
            // placed in local space at height 0.95.
            ReworkVisual.Shape(_doll.transform, PrimitiveType.Sphere, center + Vector3.up * 1.35f,
                Vector3.one * 0.4f, Color);
            ReworkVisual.Shape(_doll.transform, PrimitiveType.Capsule, center + Vector3.up * 0.7f,
                new Vector3(0.3f, 0.5f, 0.3f), Color);
            ReworkVisual.Line(_doll.transform, Color.white, 0.12f,
                new Vector3(-0.5f, 0.95f, 0f), new Vector3(0.5f, 0.95f, 0f)).useWorldSpace = false;
            var tetherObject = new GameObject("EffigyTether");
            tetherObject.transform.SetParent(transform, false);
            _tether = WesleyHazardVisuals.CreateLine(tetherObject, _material, 0.16f);
            UpdateTether();
        }

        private void Update()
        {
            // When disabled or when the source has stopped, the object is hidden at once, because
            // Destroy only takes effect at the end of the frame.
            if (!isActiveAndEnabled || WesleyHazardVisuals.SourceStopped(_source))
            {
                gameObject.SetActive(false);
                Destroy(gameObject);
                return;
            }
            _age += Time.deltaTime;
            // ReferenceEquals looks only for a true null, so the lookup is retried only if the
            // target was never found. A destroyed avatar fails the == check below and ends the
            // hazard instead.
            if (ReferenceEquals(_target, null))
                _target = WesleyHazardVisuals.FindPlayer(_targetViewId);
            if (_target == null || FusionShared.IsPlayerDisabled(_target))
            {
                Destroy(gameObject);
                return;
            }
            UpdateTether();
            var progress = Mathf.Clamp01(_age / _warning);
            if (_timer != null)
                _timer.transform.localScale = new Vector3(_escapeDistance * (1f - progress), 1f,
                    _escapeDistance * (1f - progress));
            if (_doll != null)
                _doll.transform.localScale = Vector3.one * (1f + progress * 0.5f);
            var horizontal = WesleyHazardVisuals.HorizontalDistance(_target.transform.position, _center);
            var vertical = Mathf.Abs(_target.transform.position.y - _center.y);
            // Counts as an escape when the target is still in range but the line from the source
            // is blocked. That line starts at the fusion's SourcePosition if present, otherwise at
            // the source transform, raised 0.6, and ignores the enemy's own parent.
            var clearBreak = _source != null && !_resolved && horizontal < _escapeDistance &&
                vertical <= 1.5f && !ReworkAccess.Clear(
                    (_source.GetComponentInParent<WesleyMutationFusion>()?.SourcePosition ??
                     _source.transform.position) + Vector3.up * 0.6f,
                    ReworkAccess.Chest(_target), _source.GetComponentInParent<EnemyParent>()?.transform);
            // Escape is checked before the timeout, so escaping in the same frame as the timeout
            // wins.
            if (!_resolved && (horizontal >= _escapeDistance || vertical > 1.5f || clearBreak))
            {
                _resolved = true;
                if (_ring != null)
                    WesleyHazardVisuals.SetColor(_ring, Color.green);
                if (_tether != null)
                    WesleyHazardVisuals.SetColor(_tether, Color.green);
            }
            if (!_resolved && _age >= _warning)
            {
                _resolved = true;
                if (_ring != null)
                    WesleyHazardVisuals.SetColor(_ring, Color.white);
                if (_tether != null)
                    WesleyHazardVisuals.SetColor(_tether, Color.white);
                // Damage is applied only on the machine where the target is the local player.
                if (FusionShared.IsLocalPlayer(_target))
                    FusionShared.HurtOwnedPlayer(_target, _damage, _center, _source);
            }
            // && binds tighter than ||, so the object is removed 0.35 s after the warning once
            // resolved, or 1 s after it in any case.
            if (_resolved && _age >= _warning + 0.35f || _age >= _warning + 1f)
                Destroy(gameObject);
        }

        private void UpdateTether()
        {
            if (_tether == null || _target == null)
                return;
            // Runs from 0.25 above the center to 0.8 above the target. Until resolved, its color
            // blends toward red as the warning runs out.
            _tether.SetPosition(0, _center + Vector3.up * 0.25f);
            _tether.SetPosition(1, _target.transform.position + Vector3.up * 0.8f);
            if (!_resolved)
                WesleyHazardVisuals.SetColor(_tether, Color.Lerp(Color, Color.red, Mathf.Clamp01(_age / _warning)));
        }

        private void OnDestroy()
        {
            if (_material != null)
                Destroy(_material);
        }
    }
}
