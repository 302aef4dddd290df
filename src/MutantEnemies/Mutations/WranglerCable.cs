using Lorrato.MutantEnemies.Core;
using UnityEngine;
using Material = UnityEngine.Material;

namespace Lorrato.MutantEnemies.Mutations
{
    /// <summary>
    /// One cable of a Wrangler volley. Every peer runs the same timeline from the event times:
    /// the tell line while she winds up, the cast flying out over CastSeconds, then either pinned
    /// to the surface it struck for AnchorSeconds or reeled straight back, a bound survivor held
    /// until HoldUntil, and the reel-in to her mouth, after which it is Gone.
    /// </summary>
    public sealed class WranglerCable : MonoBehaviour
    {
        internal const float RetractSeconds = 0.30f;
        /// <summary>Half the thickness of a body the line can wrap round.</summary>
        internal const float CatchRadius = 0.32f;
        internal const float CutRadius = 0.12f;
        private const int CablePoints = 14;

        private Transform _mouth;
        private LineRenderer _tell, _line;
        private Vector3 _origin, _normal, _from, _retractFrom;
        private double _castAt, _pinnedUntil, _retractAt, _tellAt;
        private bool _launched, _retracting;

        internal CablePhase Phase { get; private set; } = CablePhase.Casting;
        internal int Index { get; private set; }
        internal PlayerAvatar Victim { get; private set; }
        /// <summary>Where the end of the line is now.</summary>
        internal Vector3 Tip { get; private set; }
        /// <summary>Where the cast stops: the surface it struck, or full reach.</summary>
        internal Vector3 End { get; private set; }
        /// <summary>The point the tell aims at.</summary>
        internal Vector3 Aim { get; private set; }
        internal double HoldUntil { get; private set; }
        /// <summary>A line in flight or pinned across the way wraps whoever it touches.</summary>
        internal bool CanCatch => _launched && !_retracting && (Phase == CablePhase.Casting || Phase == CablePhase.Pinned);
        internal bool CanCut => _launched && !_retracting && Phase != CablePhase.Gone;

        internal void Initialize(Transform mouth, int index, Vector3 aim, double time, SemiTentacle whip, Material skin, Material warning)
        {
            _mouth = mouth;
            Index = index;
            Aim = aim;
            _tellAt = time;
            Tip = _from = mouth.position;
            _tell = NewLine("Wrangler cable tell", warning, 0.02f);
            _line = NewLine("Wrangler cable", skin, Mathf.Clamp(whip.radius * 2f, 0.03f, 0.12f));
            _line.positionCount = CablePoints;
            _line.enabled = false;
        }

        internal void Launch(Vector3 origin, Vector3 end, Vector3 normal, double time)
        {
            _launched = true;
            _origin = origin;
            End = end;
            _normal = normal;
            _castAt = time;
            Tip = origin;
            Phase = CablePhase.Casting;
            if (_tell != null) _tell.enabled = false;
        }

        internal void Advance(double now)
        {
            if (!_launched || Phase == CablePhase.Gone) return;
            if (_retracting)
            {
                if (now >= _retractAt + RetractSeconds) Finish();
                return;
            }
            double arrived = _castAt + Wrangler.CastSeconds;
            if (Phase == CablePhase.Casting && now >= arrived)
            {
                // Only a solid surface gives a normal (Wrangler.Clip); anything else, open air
                // or a loose body, sends the line straight back.
                if (_normal.sqrMagnitude > 0.5f)
                {
                    Phase = CablePhase.Pinned;
                    _pinnedUntil = arrived + Wrangler.AnchorSeconds;
                }
                else Reel(End, arrived);
            }
            else if (Phase == CablePhase.Pinned && now >= _pinnedUntil) Reel(End, _pinnedUntil);
            else if (Phase == CablePhase.Bound && now >= HoldUntil) Reel(Tip, HoldUntil);
        }

        internal void Bind(PlayerAvatar victim, Vector3 point, double time, float seconds)
        {
            Victim = victim;
            Tip = point;
            HoldUntil = time + seconds;
            _retracting = false;
            Phase = CablePhase.Bound;
        }

        internal void Retract(Vector3 point, double time)
        {
            if (Phase == CablePhase.Gone) return;
            Reel(point, time);
        }

        /// <summary>
        /// Works out where the line runs now, from the mouth to the tip. With visual set the
        /// renderers follow; the host also poses without it before it tests for catches.
        /// </summary>
        internal void Pose(Wrangler owner, double now, bool visual = false)
        {
            Vector3 mouth = owner != null ? owner.Mouth : _mouth != null ? _mouth.position : _from;
            _from = mouth;
            if (!_launched)
            {
                Tip = mouth;
                if (!visual || _tell == null) return;
                // The tell grows in over the warning and stops at what it would strike.
                float grow = Mathf.Clamp01((float)(now - _tellAt) / Wrangler.WarningSeconds);
                Vector3 end = owner != null ? owner.Clip(mouth, Aim, out _) : Aim;
                _tell.enabled = true;
                _tell.SetPosition(0, mouth);
                _tell.SetPosition(1, Vector3.Lerp(mouth, end, grow));
                _tell.widthMultiplier = Mathf.Lerp(0.01f, 0.045f, grow);
                return;
            }
            if (_retracting)
                Tip = Vector3.Lerp(_retractFrom, mouth, Mathf.Clamp01((float)(now - _retractAt) / RetractSeconds));
            else if (Phase == CablePhase.Casting)
                Tip = Vector3.Lerp(_origin, End, Mathf.Clamp01((float)(now - _castAt) / Wrangler.CastSeconds));
            else if (Phase == CablePhase.Pinned) Tip = End;
            else if (Phase == CablePhase.Bound && Victim != null) Tip = Wrangler.Grip(Victim);
            transform.position = Tip;
            if (visual) Draw(mouth, now);
        }

        /// <summary>
        /// The body is the segment from foot to head. Depth is how far along the line, from her
        /// mouth, the touch lies, so the caller can keep the nearest.
        /// </summary>
        internal bool TouchesPlayer(Vector3 foot, Vector3 head, out float depth)
        {
            float distance = SegmentDistance(_from, Tip, foot, head, out float along);
            depth = along * Vector3.Distance(_from, Tip);
            return distance <= CatchRadius;
        }

        /// <summary>The line point nearest the weapon's bounds, if the bounds come within reach.</summary>
        internal bool TouchesWeapon(Collider weapon, out Vector3 contact)
        {
            Bounds bounds = weapon.bounds;
            // Two rounds of nearest points between the line and the box settle close enough for a
            // blade that is much shorter than the line.
            contact = Nearest(_from, Tip, bounds.center);
            Vector3 onWeapon = bounds.ClosestPoint(contact);
            contact = Nearest(_from, Tip, onWeapon);
            onWeapon = bounds.ClosestPoint(contact);
            return (onWeapon - contact).sqrMagnitude <= CutRadius * CutRadius;
        }

        private void Reel(Vector3 from, double time)
        {
            _retracting = true;
            _retractFrom = from;
            _retractAt = time;
            Victim = null;
            // A retracting line is still in the air until it is back, so the volley waits for it.
            Phase = CablePhase.Casting;
        }

        private void Finish()
        {
            Phase = CablePhase.Gone;
            Victim = null;
            if (_line != null) _line.enabled = false;
            if (_tell != null) _tell.enabled = false;
        }

        private void Draw(Vector3 mouth, double now)
        {
            if (_line == null) return;
            Vector3 axis = Tip - mouth;
            float length = axis.magnitude;
            _line.enabled = Phase != CablePhase.Gone && length > 0.12f;
            if (!_line.enabled) return;
            Vector3 side = Vector3.Cross(axis / length, Vector3.up);
            // Straight up or down the cross product vanishes, so a fixed side is used.
            if (side.sqrMagnitude < 0.01f) side = Vector3.right;
            side.Normalize();
            // A flying line whips; once pinned or bound it hangs nearly straight.
            float age = (float)(now - _castAt);
            float amplitude = (Phase == CablePhase.Casting && !_retracting ? Mathf.Lerp(0.3f, 0.05f, Mathf.Clamp01(age / 0.6f)) : 0.03f)
                * Mathf.Min(1f, length / 3f);
            float phase = age * 22f + Index * 1.7f;
            for (int i = 0; i < CablePoints; i++)
            {
                // sin(tπ) is zero at both ends, which keeps the line on the mouth and the tip.
                float t = i / (float)(CablePoints - 1), wave = Mathf.Sin(t * Mathf.PI);
                Vector3 sag = Vector3.down * (0.1f * wave * Mathf.Min(1f, length / 4f));
                _line.SetPosition(i, mouth + axis * t + side * (Mathf.Sin(t * 9f - phase) * amplitude * wave) + sag);
            }
        }

        private LineRenderer NewLine(string name, Material material, float width)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.sharedMaterial = material;
            line.widthMultiplier = width;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.enabled = false;
            return line;
        }

        private static Vector3 Nearest(Vector3 a, Vector3 b, Vector3 point)
        {
            Vector3 ab = b - a;
            float lengthSq = ab.sqrMagnitude;
            return lengthSq < 1e-6f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(point - a, ab) / lengthSq);
        }

        /// <summary>
        /// Shortest distance between segments p1–q1 and p2–q2; along is the fraction of the way
        /// from p1 to q1 where it is found.
        /// </summary>
        internal static float SegmentDistance(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out float along)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            float s, t;
            if (a < 1e-6f && e < 1e-6f) { along = 0f; return r.magnitude; }
            if (a < 1e-6f) { s = 0f; t = Mathf.Clamp01(f / e); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e < 1e-6f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float b = Vector3.Dot(d1, d2), denom = a * e - b * b;
                    // Parallel segments have no single nearest pair; the start of the first is
                    // as good as any.
                    s = denom > 1e-6f ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            along = s;
            return Vector3.Distance(p1 + d1 * s, p2 + d2 * t);
        }
    }
}
