/*
 * Replaces the Spinny wheel's stock face with a generated roulette face, one coloured wedge per
 * mutation slot, plus a brass pointer. Build measures the stock pieces in wheel-local space to
 * find the face plane, its facing side, radius and centre, and the start bearing. Unless there is
 * no graphics device, it then creates the palette texture, face mesh, pointer mesh and materials
 * and hides the stock renderers. Present rotates the pointer about the face centre and tints it
 * for the current result. OnDisable restores the stock renderers and OnDestroy frees the generated
 * assets.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Lorrato.MutantEnemies.Core {
    public sealed class HouseEdgeWheel : MonoBehaviour {
        /// <summary>
        /// Number of quads each wedge is split into along its arc, which keeps the curved edge
        /// smooth.
        /// </summary>
        private const int ArcSections = 7;
        private static readonly Color IdlePointerEmission = new Color(0.15f, 0.1f, 0.035f);
        /// <summary>
        /// Holds each hidden stock renderer with its original enabled flag, so OnDisable can put it
        /// back exactly.
        /// </summary>
        private readonly List<(MeshRenderer Renderer, bool Enabled)> _stock = new List<(MeshRenderer, bool)>();
        private Mesh _mesh;
        private Mesh _pointerMesh;
        private Material _faceMaterial;
        private Material _pointerMaterial;
        private Texture2D _palette;
        private Transform _pointer;
        private Vector3 _center;
        /// <summary>
        /// Unit direction in the wheel's XY plane from the face centre toward the slice the enemy
        /// reports at angle 0. All wedge and pointer angles are measured from it.
        /// </summary>
        private Vector2 _bearing;
        private float _radius;
        /// <summary>
        /// +1 or -1: the local Z side of the wheel that faces the player lock point. Heights and
        /// triangle winding follow this sign.
        /// </summary>
        private float _front;
        private MutationDefinition _lastResult;

        /// <summary>
        /// Slot i covers angle i·d ± d/2, where d = 360/count. With count 4 (d = 90), angle 44
        /// gives 89/90, slot 0. Angle 50 gives 95/90, slot 1. Angle -45 wraps to 0, slot 0. Min
        /// keeps float rounding from returning count.
        /// </summary>
        internal static int IndexAt(float angle, int count) { float degrees = 360f / count; return Mathf.Min(count - 1, Mathf.FloorToInt(Mathf.Repeat(angle + degrees * 0.5f, 360f) / degrees)); }
        /// <summary>
        /// Centre angle of a slot. For example, index 2 of 4 gives 180.
        /// </summary>
        internal static float StopAt(int index, int count) => index * (360f / count);

        internal void Build(EnemySpinny enemy, IReadOnlyList<MutationDefinition> slots) {
            transform.SetParent(enemy.spinnyWheel, false);
            Bounds bounds = new Bounds();
            bool found = false;
            foreach (Transform piece in enemy.pieces) {
                if (piece == null) continue;
                MeshRenderer renderer = piece.GetComponent<MeshRenderer>(); if (renderer == null) continue;
                Mesh source = piece.GetComponent<MeshFilter>()?.sharedMesh; if (source == null) continue;
                _stock.Add((renderer, renderer.enabled)); Bounds b = source.bounds;
                // The eight corners come from the three low bits of i: bit 0 picks the x sign, bit
                // 1 the y sign and bit 2 the z sign. Each corner is carried into wheel space so
                // pieces with different transforms share one bounds.
                for (int i = 0; i < 8; i++) {
                    Vector3 point = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 local = enemy.spinnyWheel.InverseTransformPoint(piece.TransformPoint(point));
                    if (found) bounds.Encapsulate(local); else { bounds = new Bounds(local, Vector3.zero); found = true; }
                }
            }
            _front = enemy.spinnyWheel.InverseTransformPoint(enemy.playerLockPoint.position).z - bounds.center.z >= 0f ? 1f : -1f;
            // The smaller of the X and Y half extents keeps the circle inside the measured face.
            // With no usable piece, 0.5 is used.
            _radius = found ? Mathf.Min(bounds.extents.x, bounds.extents.y) : 0.5f;
            if (_radius < 0.025f) throw new InvalidOperationException("Gambit's stock wheel face has no usable bounds.");
            // The centre sits on the front face of the bounds, pushed outward by 1.6% of the
            // radius so the new face lies just in front of the stock geometry.
            _center = new Vector3(bounds.center.x, bounds.center.y, (_front > 0f ? bounds.max.z : bounds.min.z) + _front * _radius * 0.016f);
            Transform start = enemy.pieces[enemy.GetSliceAndColour(0f).Item1];
            Mesh startMesh = start.GetComponent<MeshFilter>()?.sharedMesh;
            Vector3 local2 = enemy.spinnyWheel.InverseTransformPoint(start.TransformPoint(startMesh != null ? startMesh.bounds.center : Vector3.zero)) - _center;
            _bearing = new Vector2(local2.x, local2.y).normalized;
            // A start piece centred on _center normalises to zero, so the bearing falls back to
            // up.
            if (_bearing.sqrMagnitude < .5f) _bearing = Vector2.up;
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return; // batch-mode server: no GPU to upload the face to.
            Shader shader = Shader.Find("Standard");
            // Uses one column per slot and five rows. Row 0 is the hub, row 1 the dimmed colour,
            // row 2 the full colour, row 3 the colour blended toward a light tone, and row 4 the
            // rim. Bilinear filtering blends rows along the V ranges that MakeFace assigns.
            _palette = new Texture2D(slots.Count, 5, TextureFormat.RGBA32, false) { name = "House Edge roulette enamel", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            for (int slot = 0; slot < slots.Count; slot++) {
                Color color = (Color)slots[slot].Color;
                _palette.SetPixel(slot, 0, new Color(.075f, .065f, .058f));
                _palette.SetPixel(slot, 1, color * .54f);
                _palette.SetPixel(slot, 2, color);
                _palette.SetPixel(slot, 3, Color.Lerp(color, new Color(.95f, .83f, .57f), .26f));
                _palette.SetPixel(slot, 4, new Color(.34f, .27f, .17f));
            }
            // Builds no mipmaps and marks the texture no longer readable, which releases its
            // CPU-side copy.
            _palette.Apply(false, true);
            _faceMaterial = new Material(shader) { name = "House Edge enamel face", mainTexture = _palette }; _faceMaterial.SetFloat("_Metallic", .15f); _faceMaterial.SetFloat("_Glossiness", .46f);
            _faceMaterial.EnableKeyword("_EMISSION"); _faceMaterial.SetTexture("_EmissionMap", _palette); _faceMaterial.SetColor("_EmissionColor", new Color(.30f, .28f, .25f));
            // The face takes the stock pieces' layer, so it is rendered and culled like them.
            if (_stock.Count > 0) gameObject.layer = _stock[0].Renderer.gameObject.layer;
            _mesh = MakeFace(slots.Count); AddMesh(gameObject, _mesh, _faceMaterial);
            GameObject pointer = new GameObject("Roulette pointer") { layer = gameObject.layer }; pointer.transform.SetParent(transform, false); _pointer = pointer.transform;
            _pointerMaterial = new Material(shader) { name = "House Edge pointer", color = new Color(.92f, .81f, .59f) }; _pointerMaterial.EnableKeyword("_EMISSION");
            _pointerMaterial.SetColor("_EmissionColor", IdlePointerEmission);
            _pointerMesh = new Mesh { name = "House Edge brass pointer" };
            // Half-width is in radius units and never wider than the slot allows. With 8 slots,
            // 0.64·tan(22.5°) ≈ 0.265, so the 0.094 cap applies. With 40 slots it is about 0.050.
            Vector2 side = new Vector2(-_bearing.y, _bearing.x); float halfWidth = Mathf.Min(.094f, .64f * Mathf.Tan(Mathf.PI / slots.Count));
            _pointerMesh.vertices = new[] { Point(_bearing, .76f, .05f), Point(_bearing + side * halfWidth, 1.01f, .05f), Point(_bearing - side * halfWidth, 1.01f, .05f) };
            // Winding is flipped by _front so the triangle faces the same side as the wheel face.
            _pointerMesh.triangles = _front > 0f ? new[] { 0, 2, 1 } : new[] { 0, 1, 2 }; _pointerMesh.RecalculateNormals();
            AddMesh(pointer, _pointerMesh, _pointerMaterial);
            // The stock pieces are hidden only after the replacement is fully built.
            foreach (var stock in _stock) stock.Renderer.enabled = false;
        }

        /// <summary>
        /// Rotates _bearing counter-clockwise by angle degrees in the wheel plane.
        /// </summary>
        private Vector2 Direction(float angle) { float radians = angle * Mathf.Deg2Rad, sine = Mathf.Sin(radians), cosine = Mathf.Cos(radians); return new Vector2(_bearing.x * cosine - _bearing.y * sine, _bearing.x * sine + _bearing.y * cosine); }
        /// <summary>
        /// Radius and height are fractions of _radius. Height is measured along _front, so positive
        /// values rise toward the viewer.
        /// </summary>
        private Vector3 Point(Vector2 bearing, float radius, float height) => _center + new Vector3(bearing.x * radius, bearing.y * radius, _front * height) * _radius;

        /// <summary>
        /// Wedge i is centred at -StopAt(i) and spans 95.6% of its share, leaving thin gaps.
        /// Because Present also rotates the pointer by -angle, a pointer at StopAt(i) points at
        /// wedge i, which matches IndexAt. Each wedge has three rings: hub 0–0.20, body 0.20–0.87,
        /// and rim 0.87–0.99 set back slightly.
        /// </summary>
        private Mesh MakeFace(int count) {
            var vertices = new List<Vector3>(); var uv = new List<Vector2>(); var triangles = new List<int>();
            // Corners a and d are on the inner edge and b and c on the outer edge. U is fixed per
            // slot and V runs from inner to outer, so each ring samples its own band of palette
            // rows.
            void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float u, float inner, float outer) {
                int start = vertices.Count;
                vertices.Add(a); vertices.Add(b); vertices.Add(c); vertices.Add(d);
                uv.Add(new Vector2(u, inner)); uv.Add(new Vector2(u, outer)); uv.Add(new Vector2(u, outer)); uv.Add(new Vector2(u, inner));
                triangles.Add(start); triangles.Add(start + (_front > 0f ? 2 : 1)); triangles.Add(start + (_front > 0f ? 1 : 2));
                triangles.Add(start); triangles.Add(start + (_front > 0f ? 3 : 2)); triangles.Add(start + (_front > 0f ? 2 : 3));
            }
            float degrees = 360f / count;
            for (int slot = 0; slot < count; slot++) {
                float centre = -StopAt(slot, count), leading = centre + degrees * .478f, trailing = centre - degrees * .478f;
                // U lands on the centre of texel column slot, so neighbouring slot colours do not
                // bleed in.
                float u = (slot + .5f) / count;
                for (int section = 0; section < ArcSections; section++) {
                    Vector2 bearingA = Direction(Mathf.Lerp(leading, trailing, section / (float)ArcSections));
                    Vector2 bearingB = Direction(Mathf.Lerp(leading, trailing, (section + 1) / (float)ArcSections));
                    Quad(Point(bearingA, 0f, 0f), Point(bearingA, .20f, 0f), Point(bearingB, .20f, 0f), Point(bearingB, 0f, 0f), u, .10f, .10f);
                    Quad(Point(bearingA, .20f, 0f), Point(bearingA, .87f, 0f), Point(bearingB, .87f, 0f), Point(bearingB, .20f, 0f), u, .31f, .55f);
                    Quad(Point(bearingA, .87f, 0f), Point(bearingA, .99f, -.008f), Point(bearingB, .99f, -.008f), Point(bearingB, .87f, 0f), u, .68f, .89f);
                }
            }
            var mesh = new Mesh { name = "House Edge roulette sectors" }; mesh.SetVertices(vertices); mesh.SetUVs(0, uv); mesh.SetTriangles(triangles, 0); mesh.RecalculateNormals(); return mesh;
        }

        private static void AddMesh(GameObject target, Mesh mesh, Material material) { target.AddComponent<MeshFilter>().sharedMesh = mesh; Renderer renderer = target.AddComponent<MeshRenderer>(); renderer.sharedMaterial = material; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; }

        internal void Present(float angle, MutationDefinition result) {
            // The pointer is null when Build returned early without a graphics device, and nothing
            // is drawn.
            if (_pointer == null) return;
            Quaternion rotation = Quaternion.Euler(0f, 0f, -angle);
            _pointer.localRotation = rotation;
            // Pointer vertices are stored relative to the wheel origin, so this offset makes the
            // rotation pivot on _center instead.
            _pointer.localPosition = _center - rotation * _center;
            // The material colour changes only when the result changes. A null result returns the
            // pointer to the idle glow.
            if (result == _lastResult) return;
            _pointerMaterial.SetColor("_EmissionColor", result == null ? IdlePointerEmission : (Color)result.Color * .55f); _lastResult = result;
        }

        private void OnDisable() { foreach ((MeshRenderer renderer, bool enabled) in _stock) if (renderer != null) renderer.enabled = enabled; }
        private void OnDestroy() { if (_mesh != null) Destroy(_mesh); if (_pointerMesh != null) Destroy(_pointerMesh); if (_faceMaterial != null) Destroy(_faceMaterial); if (_pointerMaterial != null) Destroy(_pointerMaterial); if (_palette != null) Destroy(_palette); }
    }
}
