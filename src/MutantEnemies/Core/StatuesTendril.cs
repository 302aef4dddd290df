/*
 * Draws a procedural tendril as one dynamic mesh. Init sets the topology once: a main tube, two
 * finger tubes and three short wall-mark strokes, split into a dark skin submesh and a lighter
 * seam submesh. Pose then rewrites only the vertex positions, stored as offsets from the knock
 * site's floor point where Init places the object. Each ring vertex is stored twice so every side
 * strip has its own vertices, which gives RecalculateNormals a faceted look. The two materials are
 * static and shared, so only the mesh is destroyed with the object.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Lorrato.MutantEnemies.Core
{
    /// <summary>A procedural two-fingered tendril rising from the floor and leaving knock marks on the wall.</summary>
    internal sealed class StatuesTendril : MonoBehaviour
    {
        private const int Sides = 6;
        private const int Rings = 19;
        private const int DigitRings = 7;
        private const int MarkRings = 3;
        /// <summary>
        /// There are 42 rings in all: 19 for the main tube, 7 per finger and 3 per mark stroke.
        /// With 6 sides and two copies per vertex, that makes 504 vertices.
        /// </summary>
        private const int Total = Rings + DigitRings * 2 + MarkRings * 3;
        private static Material _skin;
        private static Material _seam;
        private readonly Vector3[] _vertices = new Vector3[Total * Sides * 2];
        /// <summary>
        /// _centers and _radii are scratch space reused for every tube. The finger and mark passes
        /// fill only their first 7 or 3 entries, so each Tube call must run before the next tube
        /// refills them.
        /// </summary>
        private readonly Vector3[] _centers = new Vector3[Rings];
        private readonly float[] _radii = new float[Rings];
        private Mesh _mesh;
        private KnockSite _site;
        private Vector3 _normal;
        private Vector3 _across;
        internal int Marks { get; private set; }

        internal static void Prewarm()
        {
            // If neither shader name resolves, the materials stay null.
            if (_skin != null && _seam != null) return;
            var shader = Shader.Find("Standard") ?? Shader.Find("Semiwork/Standard");
            if (shader == null) return;
            // HideAndDontSave keeps these shared materials out of the hierarchy and out of saved
            // scenes.
            _skin = new Material(shader) { name = "Statues ink hide", color = new Color(0.092f, 0.073f, 0.16f), hideFlags = HideFlags.HideAndDontSave };
            _skin.SetFloat("_Glossiness", 0.48f);
            _seam = new Material(shader) { name = "Statues split cuticle", color = new Color(0.62f, 0.58f, 0.87f), hideFlags = HideFlags.HideAndDontSave };
            _seam.EnableKeyword("_EMISSION"); _seam.SetColor("_EmissionColor", new Color(0.28f, 0.22f, 0.52f));
        }

        internal void Init(KnockSite site)
        {
            _site = site; transform.position = site.Floor; _normal = site.WallNormal;
            // _across is horizontal and parallel to the wall. It sets the width direction of the
            // mark strokes and serves as the fallback side axis.
            _across = Vector3.Cross(Vector3.up, _normal); Prewarm();
            var black = new List<int>(); var light = new List<int>();
            void Stitch(int start, int count, bool mark = false)
            {
                for (var ring = 0; ring < count - 1; ring++)
                    for (var side = 0; side < Sides; side++)
                    {
                        // Mark strokes are all seam. On the tubes, side strip 2 is seam except on
                        // every fifth segment, and the last three finger segments are seam; a ring
                        // count of 7 is what marks a finger tube.
                        var seam = mark || (side == 2 && ring % 5 != 0) || (count == DigitRings && ring >= count - 3);
                        var triangles = seam ? light : black;
                        // a is this side's first vertex slot on this ring, a+1 the copy of the
                        // next side's vertex, and b the same slots one ring further on. Two
                        // triangles then make the quad.
                        var a = ((start + ring) * Sides + side) * 2; var b = a + Sides * 2;
                        triangles.Add(a); triangles.Add(a + 1); triangles.Add(b); triangles.Add(a + 1); triangles.Add(b + 1); triangles.Add(b);
                    }
            }
            Stitch(0, Rings, false); Stitch(Rings, DigitRings, false); Stitch(Rings + DigitRings, DigitRings, false);
            for (var i = 0; i < MarkRings; i++) Stitch(Rings + DigitRings * 2 + i * 3, 3, true);
            _mesh = new Mesh { name = "Statues bifurcated tendril", subMeshCount = 2 }; _mesh.MarkDynamic();
            _mesh.vertices = _vertices; _mesh.SetTriangles(black, 0); _mesh.SetTriangles(light, 1);
            gameObject.AddComponent<MeshFilter>().sharedMesh = _mesh;
            var renderer = gameObject.AddComponent<MeshRenderer>(); renderer.sharedMaterials = new[] { _skin, _seam };
        }

        internal void Pose(Vector3 hand, Vector3 end, float extension, float curl, int knocks, float time)
        {
            Marks = knocks;
            var root = hand - _site.Floor;
            var normal = end - hand;
            var tip = root + normal * extension;
            var arch = tip - root;
            // When the tip sits on the root, the tendril falls back to pointing against the wall
            // normal.
            var major = arch.sqrMagnitude > 0.0001f ? arch.normalized : -_normal;
            var side = Vector3.Cross(Vector3.up, major);
            // An arch pointing straight up has no horizontal cross product, so the wall-parallel
            // axis is used instead.
            if (side.sqrMagnitude < 0.001f) side = _across;
            side.Normalize();
            var split = Vector3.Cross(major, side).normalized;
            // The bow is 15% of the arch length, held between 6 and 68 cm; a 2 m arch bows 0.3 m.
            var offset = Mathf.Clamp(arch.magnitude * 0.15f, 0.06f, 0.68f);
            for (var ring = 0; ring < Rings; ring++)
            {
                var t = ring / (float)(Rings - 1);
                var bridge = Mathf.Sin(t * Mathf.PI);
                // sin(πt) is zero at both ends, so the root and tip stay put while the middle bows
                // along split and sways sideways over time.
                _centers[ring] = Vector3.Lerp(root, tip, t) + bridge * (split * (offset + 0.065f * Mathf.Sin(t * 9f - time * 5f))
                    + side * (offset * 0.52f * Mathf.Sin(t * 7f - time * 3f)));
                // The radius tapers from 11.5 to 4.8 cm, and rings 1, 5, 9, 13 and 17 are 23%
                // thicker as knuckles.
                _radii[ring] = Mathf.Lerp(0.115f, 0.048f, t) * (ring % 4 == 1 ? 1.23f : 1f);
            }
            Tube(0, Rings, side);
            for (var digit = 0; digit < 2; digit++)
            {
                var sign = digit == 0 ? 1f : -1f;
                for (var ring = 0; ring < DigitRings; ring++)
                {
                    var t = ring / (float)(DigitRings - 1);
                    // Each finger starts at the tip, spreads to its own side by sign, reaches 22
                    // cm forward less the curl bend, and droops along -split.
                    _centers[ring] = tip + major * (0.22f * t - curl * 0.2f * t * t)
                        + side * sign * (0.035f + 0.12f * Mathf.Sin(t * Mathf.PI * 0.84f)) - split * (0.12f * t * t);
                    _radii[ring] = Mathf.Lerp(0.046f, 0.003f, t);
                }
                Tube(Rings + digit * DigitRings, DigitRings, split);
            }
            for (var col = 0; col < MarkRings; col++)
            {
                for (var ring = 0; ring < 3; ring++)
                {
                    var t = ring * 0.5f;
                    // Each stroke sits 2.3 cm off the wall and slants 4.6 cm across while rising
                    // 26 cm. Column 0 spans -0.098 to -0.052 m across, and each later column sits
                    // 1.8 cm higher.
                    _centers[ring] = _site.Wall - _site.Floor + _normal * 0.023f + _across * ((col - 1) * 0.098f + t * 0.046f) + Vector3.up * ((t - 0.5f) * 0.26f + col * 0.018f);
                    // Columns at or beyond knocks get zero radius and collapse out of sight, so
                    // any knocks value of 3 or more shows all three marks.
                    _radii[ring] = col < knocks ? (ring == 1 ? 0.026f : 0.003f) : 0f;
                }
                Tube(Rings + DigitRings * 2 + col * 3, 3, _normal);
            }
            _mesh.vertices = _vertices; _mesh.RecalculateNormals(); _mesh.RecalculateBounds();
        }

        private void Tube(int start, int count, Vector3 reference)
        {
            for (var ring = 0; ring < count; ring++)
            {
                // The tangent is a central difference, and the end rings use a one-sided
                // difference.
                var tangent = (_centers[Mathf.Min(ring + 1, count - 1)] - _centers[Mathf.Max(0, ring - 1)]).normalized;
                var u = Vector3.Cross(tangent, reference).normalized;
                var v = Vector3.Cross(tangent, u);
                for (var side = 0; side < Sides; side++)
                {
                    var angle = side / (float)Sides * Mathf.PI * 2f;
                    var vertex = _centers[ring] + (u * Mathf.Cos(angle) + v * Mathf.Sin(angle)) * _radii[ring];
                    // The vertex goes into slot side*2 and also into the odd slot of the previous
                    // side. That way each side's pair holds its own vertex and the next one.
                    var index = (start + ring) * Sides * 2; _vertices[index + side * 2] = vertex; _vertices[index + (side + Sides - 1) % Sides * 2 + 1] = vertex;
                }
            }
        }

        /// <summary>
        /// Only the mesh belongs to this instance; the materials are static and shared.
        /// </summary>
        private void OnDestroy() { if (_mesh != null) Destroy(_mesh); }
    }
}
