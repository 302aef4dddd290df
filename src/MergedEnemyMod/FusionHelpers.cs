/*
 * Holds a game mod's fusion helpers: timed attack visuals, tuning constants, and a runner that
 * makes a loot item walk away from players. RicochetVolley draws a pulsing line along a bounce
 * path. Once its warning time runs out it cuts the path at the first wall and damages the local
 * player if they are near any remaining segment. The static rule classes hold constants and pure
 * contact or geometry tests. TricksterLootRunner puts a TricksterLootClaim on the item it drives,
 * so disabling the item stops the runner. The runner clears that claim's Owner field again when it
 * stops.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Lorrato.MergedEnemyMod
{
    public sealed class RicochetVolley : MonoBehaviour
    {
        /// <summary>
        /// Bounce path, with the start first; it is shortened in place when the shot fires.
        /// </summary>
        private Vector3[] _points;
        private RicochetFusion _mutation;
        private Enemy _source;
        private LineRenderer _line;
        private Material _material;
        private float _age;
        private float _warning;
        private int _damage;
        private bool _fired;

        public void Initialize(Vector3[] points, RicochetFusion mutation, Enemy source, float warning, int damage)
        {
            _points = points;
            _mutation = mutation;
            _source = source;
            _warning = warning;
            _damage = damage;
            // Bursts only mark the interior bounce points, not the start or the end.
            for (var i = 1; i < points.Length - 1; i++)
                ReworkVisual.Burst(points[i], RicochetFusion.Color, 0.5f);
            var hunter = source != null ? source.GetComponent<EnemyHunter>() : null;
            if (hunter != null)
                hunter.soundHit.Play(points[0], 1f, 1f, 1f, 1f);
            _line = gameObject.AddComponent<LineRenderer>();
            _line.useWorldSpace = true;
            _line.positionCount = points.Length;
            _line.SetPositions(points);
            _line.widthMultiplier = 0.06f;
            _line.startColor = _line.endColor = RicochetFusion.Color;
            _line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // If no material comes back, the LineRenderer keeps its default material; any material
            // created here is destroyed in OnDestroy.
            _material = MutationArt.NewTellMaterial();
            if (_material != null)
                _line.sharedMaterial = _material;
        }

        private void Update()
        {
            // Destroy is deferred to the end of the frame, so the object is also deactivated to
            // hide the tell at once when the mutation is gone or no longer living.
            if (_mutation == null || !_mutation.Living)
            {
                gameObject.SetActive(false);
                Destroy(gameObject);
                return;
            }

            _age += Time.deltaTime;
            if (!_fired && _line != null)
            {
                // Width swings between 0.04 and 0.10, and the colour reaches white exactly when
                // _age equals _warning.
                _line.widthMultiplier = 0.04f + 0.06f * Mathf.Abs(Mathf.Sin(_age * 16f));
                _line.startColor = _line.endColor = Color.Lerp(RicochetFusion.Color, Color.white, Mathf.Clamp01(_age / _warning));
            }

            // Runs once. Each ray starts 0.04 past the segment start and stops 0.08 short of its
            // end, so the surfaces at the bounce points are not counted. Segments of 0.08 or less
            // are skipped. On a hit, that point becomes the end: with 4 points and a hit on
            // segment i=2, the array shrinks to 3 points.
            if (!_fired && _age >= _warning)
            {
                _fired = true;
                for (var i = 1; i < _points.Length; i++)
                {
                    var delta = _points[i] - _points[i - 1];
                    var distance = delta.magnitude;
                    if (distance > 0.08f && Physics.Raycast(_points[i - 1] + delta.normalized * 0.04f, delta.normalized, out var hit, distance - 0.08f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                    {
                        _points[i] = hit.point;
                        Array.Resize(ref _points, i + 1);
                        if (_line != null)
                        {
                            _line.positionCount = _points.Length;
                            _line.SetPositions(_points);
                        }
                        break;
                    }
                }
                if (_line != null)
                {
                    _line.widthMultiplier = 0.25f;
                    _line.startColor = _line.endColor = Color.white;
                }
                // Each client only applies damage to its own local, enabled player.
                foreach (var p in FusionShared.AllPlayers())
                {
                    if (p == null || !FusionShared.IsLocalPlayer(p) || FusionShared.IsPlayerDisabled(p))
                        continue;
                    var center = p.transform.position + Vector3.up * 0.8f;
                    for (var i = 1; i < _points.Length; i++)
                    {
                        var a = _points[i - 1];
                        var delta = _points[i] - a;
                        var b = _points[i];
                        // The fraction from ClosestFraction gives the point along segment a→b
                        // nearest the player's chest. The player is hit if that point is within
                        // 0.55 and the line from the segment start to the chest is not blocked.
                        var fraction = AttackGeometry.ClosestFraction(center.x, center.y, center.z, a.x, a.y, a.z, b.x, b.y, b.z);
                        var nearest = a + delta * fraction;
                        if ((center - nearest).sqrMagnitude <= 0.55f * 0.55f && !Physics.Linecast(a + delta.normalized * 0.04f, center, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                        {
                            FusionShared.HurtOwnedPlayer(p, _damage, nearest, _source);
                            // The break means a player takes damage at most once per volley, even
                            // if several segments pass near them.
                            break;
                        }
                    }
                }
            }
            // Keeps the fired flash visible for 0.25 seconds before removal.
            if (_age >= _warning + 0.25f)
                Destroy(gameObject);
        }

        private void OnDestroy()
        {
            if (_material != null)
                Destroy(_material);
        }
    }

    internal static class SceneKey
    {
        /// <summary>
        /// Key derived from the currently active scene, used to tell one loaded scene from another.
        /// </summary>
        internal static int Active => UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetHashCode();
    }

    internal static class ResonanceRules
    {
        internal const float Radius = 4.5f;
        internal const float Warning = 1.5f;
        internal const float Duration = 5f;
        internal const float Cooldown = 8f;

        /// <summary>
        /// Stays 1 through the warning, then shrinks linearly by 0.72 over Duration down to a floor
        /// of 0.28. For example, age 4 gives 1 - 2.5/5*0.72 = 0.64, and age 6.5 or later gives
        /// 0.28.
        /// </summary>
        internal static float Scale(double age) =>
            age <= Warning ? 1f : Math.Max(0.28f, 1f - (float)(age - Warning) / Duration * 0.72f);

        /// <summary>
        /// Point-in-triangle test on the XZ plane. Both windings are accepted, points on an edge
        /// count as inside within 0.00001, and a zero-area triangle returns false.
        /// </summary>
        internal static bool InsideTriangle(float px, float pz, float ax, float az, float bx, float bz, float cx, float cz)
        {
            // Sign of the 2D cross product tells which side of edge u→v the point (x, z) lies on.
            float Cross(float x, float z, float ux, float uz, float vx, float vz) =>
                (vx - ux) * (z - uz) - (vz - uz) * (x - ux);
            var winding = Cross(cx, cz, ax, az, bx, bz);
            if (Math.Abs(winding) < 0.00001f)
                return false;
            var a = Cross(px, pz, ax, az, bx, bz);
            var b = Cross(px, pz, bx, bz, cx, cz);
            var c = Cross(px, pz, cx, cz, ax, az);
            return (a >= -0.00001f && b >= -0.00001f && c >= -0.00001f)
                || (a <= 0.00001f && b <= 0.00001f && c <= 0.00001f);
        }
    }

    internal static class JawTrapRules
    {
        internal const float Radius = 2f;
        internal const float ArmWarning = 1.5f;
        internal const float SnapWarning = 0.65f;
        internal const float Lifetime = 8f;
        internal const float Cooldown = 8f;
        internal const int Damage = 75;

        /// <summary>
        /// Contact needs a horizontal distance within 2 and a vertical offset within 0.85 in either
        /// direction.
        /// </summary>
        internal static bool Contact(float horizontal, float height) =>
            horizontal <= Radius && Math.Abs(height) <= 0.85f;
    }

    internal static class WesleyFeedbackRules
    {
        internal const float FlashpointWarning = 1.25f;
        internal const float FlashpointCooldown = 6f;
        internal const float EffigyWarning = 4f;
        internal const float EffigyCooldown = 8f;

        /// <summary>
        /// Uses the configured warning but never less than the kind's minimum: 4 for Effigy, 1.25
        /// for Flashpoint, 0.45 otherwise. For example, configured 2 gives 2 for Flashpoint and 4
        /// for Effigy.
        /// </summary>
        internal static float Warning(WesleyMutationKind kind, float configured) =>
            Math.Max(configured, kind == WesleyMutationKind.Effigy
                ? EffigyWarning
                : kind == WesleyMutationKind.Flashpoint ? FlashpointWarning : 0.45f);

        internal static bool GroundContact(float distance, float height, float radius) =>
            distance <= radius && Math.Abs(height) <= 1.5f;
    }

    public sealed class TricksterLootClaim : MonoBehaviour
    {
        /// <summary>
        /// Set by the runner driving this item; disabling the item stops that runner.
        /// </summary>
        internal TricksterLootRunner Owner;
        private void OnDisable()
        {
            if (Owner != null)
                Owner.Stop();
        }
    }

    public sealed class TricksterLootRunner : MonoBehaviour
    {
        /// <summary>
        /// Boot index layout: even indices go on the left and odd on the right, and indices 0–1 go
        /// at the back.
        /// </summary>
        private readonly GameObject[] _feet = new GameObject[4];
        /// <summary>
        /// Starting half-extents, which collider sizes can only widen.
        /// </summary>
        private float _halfWidth = 0.15f, _halfDepth = 0.15f;
        /// <summary>
        /// Escape directions tried in order: straight away from the player, then ±65°, then ±120°.
        /// </summary>
        private static readonly float[] EscapeAngles = { 0f, 65f, -65f, 120f, -120f };
        private TricksterFusion _source;
        private PhysGrabObject _item;
        private TricksterLootClaim _claim;
        private double _started;
        private float _footOffset;
        private bool _stopped;
        private LineRenderer _link;
        private bool Interrupted => _stopped || _source == null || !_source.Living || _source.Stunned
            || _source.Body != null && _source.Body.grabbed || _item == null || !_item.isActiveAndEnabled
            || _item.rb == null || _item.grabbed;

        internal void Initialize(TricksterFusion source, PhysGrabObject item, double time)
        {
            _source = source;
            _item = item;
            _started = time;
            // Reuses an existing claim, so an item carries one claim component; setting Owner
            // hands the claim to this runner.
            _claim = item.GetComponent<TricksterLootClaim>() ?? item.gameObject.AddComponent<TricksterLootClaim>();
            _claim.Owner = this;
            // Foot offset is the lowest solid collider bottom relative to the body, clamped to
            // [-4, 0]. For example, body y 1.0 and bounds min 0.7 give -0.3.
            var lowest = item.rb.position.y;
            foreach (var collider in item.GetComponentsInChildren<Collider>())
                if (collider.enabled && !collider.isTrigger)
                {
                    lowest = Mathf.Min(lowest, collider.bounds.min.y);
                    // Each collider's extent times 0.6 is clamped to 0.08–0.45, and the largest
                    // value wins.
                    _halfWidth = Mathf.Max(_halfWidth, Mathf.Clamp(collider.bounds.extents.x * 0.6f, 0.08f, 0.45f));
                    _halfDepth = Mathf.Max(_halfDepth, Mathf.Clamp(collider.bounds.extents.z * 0.6f, 0.08f, 0.45f));
                }
            _footOffset = Mathf.Clamp(lowest - item.rb.position.y, -4f, 0f);
            for (var i = 0; i < _feet.Length; i++)
                _feet[i] = MutationArt.Create("boot", transform, item.rb.position, new Vector3(0.28f, 0.65f, 0.38f), TricksterFusion.AuraColor);
            _link = ReworkVisual.Line(transform, TricksterFusion.AuraColor, 0.06f, source.transform.position, item.rb.position);
        }

        private void Update()
        {
            // The same interrupt and 12-second cap are checked in FixedUpdate as well.
            if (Interrupted || ReworkAccess.Now - _started >= 12)
            {
                Stop();
                return;
            }
            _link.SetPosition(0, _source.Body?.rb != null ? _source.Body.rb.position : _source.transform.position);
            _link.SetPosition(1, _item.rb.position);
            for (var i = 0; i < _feet.Length; i++)
            {
                // The i*π phase makes even and odd feet alternate. Lift stays within ±0.12 and the
                // tilt within ±12°.
                var lift = Mathf.Sin((float)(ReworkAccess.Now - _started) * 12f + i * Mathf.PI) * 0.12f;
                _feet[i].transform.position = _item.rb.position + new Vector3(i % 2 == 0 ? -_halfWidth : _halfWidth, _footOffset - 0.2f, (i < 2 ? -_halfDepth : _halfDepth) + lift * 0.5f);
                _feet[i].transform.rotation = Quaternion.Euler(lift * 100f, 0, 0);
            }
        }

        private void FixedUpdate()
        {
            if (Interrupted || ReworkAccess.Now - _started >= 12)
            {
                Stop();
                return;
            }
            // Runs on every client before the host check.
            FusionShared.BoostThrownImpact(_item, 0f, 0.2f);
            FusionShared.ProtectValuable(_item, 0.2f);
            // Only the host applies forces, and only while the body is simulated.
            if (!_source.Host || _item.rb.isKinematic)
                return;
            // The run ends if no living player is within 18.
            var player = FusionShared.NearestPlayer(_item.rb.position, 18f);
            if (!ReworkAccess.Alive(player))
            {
                Stop();
                return;
            }
            var bottom = _item.rb.position + Vector3.up * _footOffset;
            // The run ends if no floor is found under the item's bottom or the floor is more than
            // 1.2 away vertically.
            if (!GroundHazard.TryProject(bottom, bottom, _item.transform, out var floor))
            {
                Stop();
                return;
            }
            if (Mathf.Abs(bottom.y - floor.y) > 1.2f)
            {
                Stop();
                return;
            }
            var away = _item.rb.position - player.transform.position;
            away.y = 0f;
            // If the player stands almost exactly over the item, the trickster's facing is used
            // instead.
            if (away.sqrMagnitude < 0.01f)
                away = _source.transform.forward;
            away.Normalize();
            var travel = Vector3.zero;
            // Takes the first direction whose point 1.2 ahead has floor within 0.65 of the current
            // floor height and a clear path; if none qualifies, travel stays zero and the drive
            // only brakes.
            foreach (var angle in EscapeAngles)
            {
                var candidate = Quaternion.Euler(0f, angle, 0f) * away;
                if (GroundHazard.TryProject(bottom + candidate * 1.2f, floor, _item.transform, out var next)
                    && Mathf.Abs(next.y - floor.y) <= 0.65f
                    && ReworkAccess.Clear(_item.rb.position, _item.rb.position + candidate * 1.2f, _item.transform))
                {
                    travel = candidate;
                    break;
                }
            }
            var horizontal = _item.rb.linearVelocity;
            horizontal.y = 0f;
            // Steers horizontal velocity toward 5.8 along travel with gain 10, capped at 26. For
            // example, an item at rest gets 58, clamped to 26.
            var drive = Vector3.ClampMagnitude((travel * 5.8f - horizontal) * 10f, 26f);
            _item.rb.AddForce(drive, ForceMode.Acceleration);
            // Gravity is switched off for 0.15 seconds and renewed every step. The spring below
            // then holds the bottom 0.25 above the floor with gain 40 and damping 8, clamped to
            // ±18. At floor level at rest that gives 10 upward.
            _item.OverrideZeroGravity(0.15f);
            var support = Mathf.Clamp((floor.y + 0.25f - bottom.y) * 40f - _item.rb.linearVelocity.y * 8f, -18f, 18f);
            _item.rb.AddForce(Vector3.up * support, ForceMode.Acceleration);
        }

        /// <summary>
        /// Safe to call repeatedly; the claim is released before the object is deactivated and
        /// destroyed.
        /// </summary>
        internal void Stop()
        {
            if (_stopped)
                return;
            _stopped = true;
            ReleaseClaim();
            gameObject.SetActive(false);
            Destroy(gameObject);
        }

        private void ReleaseClaim()
        {
            // Only clears the claim if this runner still owns it, so a newer runner on the same
            // item keeps its claim.
            if (_claim != null && _claim.Owner == this)
                _claim.Owner = null;
        }

        /// <summary>
        /// Also covers the runner being disabled without Stop; once Stop has set _stopped, the
        /// repeated release here changes nothing.
        /// </summary>
        private void OnDisable()
        {
            _stopped = true;
            ReleaseClaim();
        }
    }
}
