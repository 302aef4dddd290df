/*
 * Draws warning and impact effects as world-space LineRenderers. HerculesTelegraphVisual is
 * created under a parent with Create. Each call to ShowThrowArc or ShowLeapRing creates its three
 * lines if they don't exist yet, enables only the ones it needs and refills their points from
 * fixed buffers. HideAll turns them all off. HerculesSlamBurst is a one-shot: Spawn makes an
 * unparented object, and its Update grows and fades two rings over Duration before the object
 * destroys itself.
 */
using UnityEngine;

namespace Lorrato.MutantEnemies.Core
{
    /// <summary>
    /// The windup's warning layer: a quadratic arc from start to end for THROW phases, and a
    /// floor ring pair (a static outer ring plus a pulsing inner ring) for LEAP phases. The leap
    /// rings turn from gold to crimson once the leap is locked.
    /// </summary>
    internal sealed class HerculesTelegraphVisual : MonoBehaviour
    {
        private LineRenderer _arc;
        private LineRenderer _outerRing;
        private LineRenderer _innerRing;
        /// <summary>
        /// Fixed sample counts; the buffers are refilled on every show call instead of being
        /// reallocated.
        /// </summary>
        private readonly Vector3[] _arcPts = new Vector3[18];
        private readonly Vector3[] _outerPts = new Vector3[36];
        private readonly Vector3[] _innerPts = new Vector3[24];

        internal static HerculesTelegraphVisual Create(Transform parent)
        {
            var go = new GameObject("Hercules Telegraph Visual");
            go.transform.SetParent(parent, false);
            return go.AddComponent<HerculesTelegraphVisual>();
        }

        internal void ShowThrowArc(Vector3 start, Vector3 apex, Vector3 end, float progress)
        {
            // Hiding the rings and enabling the arc makes the two modes mutually exclusive.
            EnsureLines();
            _outerRing.enabled = false;
            _innerRing.enabled = false;
            _arc.enabled = true;

            // Progress is clamped, so colour moves from 25% to 90% of the way toward PaleSolar;
            // alpha flickers between 0.60 and 0.96.
            Color c = Color.Lerp(HerculesArt.BronzeGold, HerculesArt.PaleSolar, 0.25f + 0.65f * Mathf.Clamp01(progress));
            c.a = 0.78f + 0.18f * Mathf.Sin(Time.time * 16f);
            _arc.startColor = c;
            _arc.endColor = HerculesArt.CrimsonLock;
            // Width grows from 0.045 to 0.075 with progress and tapers to 65% at the end.
            float w = 0.045f + 0.03f * Mathf.Clamp01(progress);
            _arc.startWidth = w;
            _arc.endWidth = w * 0.65f;

            int n = _arcPts.Length;
            for (int i = 0; i < n; i++)
            {
                // Quadratic Bézier with apex as control point: u=0 gives start and u=1 gives end.
                // At u=0.5 the point is 0.25·start + 0.5·apex + 0.25·end, so the curve peaks below
                // the apex.
                float u = i / (float)(n - 1);
                float q = 1f - u;
                _arcPts[i] = q * q * start + 2f * q * u * apex + u * u * end;
            }
            _arc.positionCount = n;
            _arc.SetPositions(_arcPts);
        }

        internal void ShowLeapRing(Vector3 groundCenter, float radius, bool locked, float pulsePhase)
        {
            EnsureLines();
            _arc.enabled = false;
            _outerRing.enabled = true;
            _innerRing.enabled = true;

            Color outerC = locked ? HerculesArt.CrimsonLock : HerculesArt.BronzeGold;
            outerC.a = 0.78f + 0.18f * Mathf.Sin(pulsePhase * 12f);
            Color innerC = locked ? HerculesArt.PaleSolar : new Color(1f, 0.72f, 0.24f, 0.85f);
            _outerRing.startColor = _outerRing.endColor = outerC;
            _innerRing.startColor = _innerRing.endColor = innerC;
            _outerRing.startWidth = _outerRing.endWidth = locked ? 0.11f : 0.08f;
            _innerRing.startWidth = _innerRing.endWidth = 0.06f;

            // The outer ring is lifted 0.05 above the ground point, and the inner ring 0.015
            // higher still.
            Vector3 c = groundCenter + Vector3.up * 0.05f;
            FillCircle(_outerPts, c, radius);
            // Inner ring pulses inside the outer one.
            float innerRadius = Mathf.Max(0.25f, radius * (0.28f + 0.18f * Mathf.Abs(Mathf.Sin(pulsePhase * 6f))));
            FillCircle(_innerPts, c + Vector3.up * 0.015f, innerRadius);

            _outerRing.positionCount = _outerPts.Length;
            _outerRing.SetPositions(_outerPts);
            _innerRing.positionCount = _innerPts.Length;
            _innerRing.SetPositions(_innerPts);
        }

        /// <summary>
        /// Null checks allow hiding before either show method has created the lines.
        /// </summary>
        internal void HideAll()
        {
            if (_arc != null) _arc.enabled = false;
            if (_outerRing != null) _outerRing.enabled = false;
            if (_innerRing != null) _innerRing.enabled = false;
        }

        private void EnsureLines()
        {
            // _arc stands in for all three lines, since all are made together.
            if (_arc != null) return;
            _arc = MakeLine("Hercules Throw Arc", loop: false, HerculesArt.ArcMaterial, 0.06f);
            _outerRing = MakeLine("Hercules Leap Outer Ring", loop: true, HerculesArt.RingMaterial, 0.09f);
            _innerRing = MakeLine("Hercules Leap Inner Ring", loop: true, HerculesArt.RingMaterial, 0.06f);
        }

        private LineRenderer MakeLine(string objName, bool loop, Material mat, float width)
        {
            var go = new GameObject(objName);
            go.transform.SetParent(transform, false);
            var lr = go.AddComponent<LineRenderer>();
            // World-space points mean the parent's movement does not drag the drawn arc or rings.
            lr.useWorldSpace = true;
            lr.loop = loop;
            lr.sharedMaterial = mat;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.startWidth = width;
            lr.endWidth = width;
            lr.enabled = false;
            return lr;
        }

        private static void FillCircle(Vector3[] buffer, Vector3 center, float radius)
        {
            int n = buffer.Length;
            // 36 points give 10° steps; the first point is not repeated because the renderers are
            // set to loop.
            float step = Mathf.PI * 2f / n;
            for (int i = 0; i < n; i++)
            {
                float a = i * step;
                buffer[i] = new Vector3(center.x + Mathf.Cos(a) * radius, center.y, center.z + Mathf.Sin(a) * radius);
            }
        }
    }

    /// <summary>
    /// One-shot expanding floor rings when the leap lands: a bright primary ring racing to the
    /// radius plus a rising crest ring, both fading and thinning over ~0.44s, then it destroys
    /// its own GameObject.
    /// </summary>
    internal sealed class HerculesSlamBurst : MonoBehaviour
    {
        private LineRenderer _ringA;
        private LineRenderer _ringB;
        private Vector3 _center;
        private float _maxRadius;
        private float _elapsed;
        private const float Duration = 0.44f;
        private readonly Vector3[] _pts = new Vector3[36];

        internal static void Spawn(Vector3 floorPoint, float maxRadius)
        {
            // Unparented, so the burst stays where it landed while the enemy moves on.
            var go = new GameObject("Hercules Slam Shockwave");
            var burst = go.AddComponent<HerculesSlamBurst>();
            burst.Init(floorPoint, maxRadius);
        }

        private void Init(Vector3 center, float maxRadius)
        {
            _center = center + Vector3.up * 0.06f;
            // Radius is floored at 1 so tiny or zero values still draw a visible wave.
            _maxRadius = Mathf.Max(1f, maxRadius);
            _ringA = CreateRing("ShockRingPrimary", 0.22f);
            _ringB = CreateRing("ShockRingCrest", 0.12f);
            // Drawn once at t=0 so the first rendered frame already has the start state.
            UpdateRings(0f);
        }

        private LineRenderer CreateRing(string objName, float width)
        {
            var go = new GameObject(objName);
            go.transform.SetParent(transform, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.loop = true;
            lr.sharedMaterial = HerculesArt.ShockMaterial;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.startWidth = width;
            lr.endWidth = width;
            return lr;
        }

        private void Update()
        {
            _elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(_elapsed / Duration);
            UpdateRings(t);
            // The last frame is drawn at t=1, which is fully transparent, before the object
            // destroys itself.
            if (_elapsed >= Duration) Destroy(gameObject);
        }

        private void UpdateRings(float t)
        {
            // Ease-out: t=0.5 gives 0.75, so the rings race outward early and slow near the end.
            float eased = 1f - (1f - t) * (1f - t);
            // Example with maxRadius 4 at t=0.5: ring A is 0.35 + 0.75·3.65 ≈ 3.09, and ring B is
            // 0.15 + 0.75·(3.2 − 0.15) ≈ 2.44.
            float radiusA = Mathf.Lerp(0.35f, _maxRadius, eased);
            float radiusB = Mathf.Lerp(0.15f, _maxRadius * 0.8f, eased);
            float fade = 1f - t;

            Color cA = Color.Lerp(HerculesArt.PaleSolar, HerculesArt.BronzeGold, t);
            cA.a = fade * 0.95f;
            _ringA.startColor = _ringA.endColor = cA;
            _ringA.startWidth = _ringA.endWidth = Mathf.Lerp(0.24f, 0.04f, t);

            Color cB = Color.Lerp(Color.white, HerculesArt.CrimsonLock, t);
            cB.a = fade * 0.85f;
            _ringB.startColor = _ringB.endColor = cB;
            _ringB.startWidth = _ringB.endWidth = Mathf.Lerp(0.14f, 0.02f, t);

            SetCircle(_ringA, _center, radiusA);
            // The crest ring rises from 0.1 to 0.45 above the primary ring's plane as the ease
            // grows.
            SetCircle(_ringB, _center + Vector3.up * (0.1f + 0.35f * eased), radiusB);
        }

        /// <summary>
        /// One point buffer is shared by both rings, filled and submitted one ring at a time.
        /// </summary>
        private void SetCircle(LineRenderer lr, Vector3 center, float radius)
        {
            int n = _pts.Length;
            float step = Mathf.PI * 2f / n;
            for (int i = 0; i < n; i++)
            {
                float a = i * step;
                _pts[i] = new Vector3(center.x + Mathf.Cos(a) * radius, center.y, center.z + Mathf.Sin(a) * radius);
            }
            lr.positionCount = n;
            lr.SetPositions(_pts);
        }
    }
}
