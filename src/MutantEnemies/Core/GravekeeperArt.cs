/*
 * Builds the gravekeeper enemy's visuals from an embedded OBJ/MTL model and animates them.
 * GravekeeperArt parses the model once into named meshes and bakes a palette atlas and an emission
 * atlas into one shared material; Piece then creates renderer objects from those meshes under a
 * given parent. GravekeeperModelRig attaches cowl, visor and lantern pieces to an enemy and pulses
 * their emission each frame. The ritual, decoy and smoke MonoBehaviours are short-lived effects:
 * Begin stores a start time on the World.Now clock plus positions, and Update derives every pose
 * from the time elapsed since then.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
namespace Lorrato.MutantEnemies.Core
{
    /// <summary>
    /// Owns every piece it creates: ApplyActive shows or hides them, Animate drives their glow and
    /// the lantern bob, and Dispose destroys them.
    /// </summary>
    internal sealed class GravekeeperModelRig
    {
        /// <summary>
        /// Resolved once so the per-frame property-block write avoids a string lookup.
        /// </summary>
        private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
        private readonly Transform _headAnchor;
        private readonly Transform _cowl, _visor, _lantern;
        /// <summary>
        /// Accumulated animation time; it only advances while the rig is attached.
        /// </summary>
        private float _phase;
        /// <summary>
        /// Last state passed to ApplyActive; starts false, and Animate does nothing while it is
        /// false.
        /// </summary>
        private bool _attached;
        private readonly List<GameObject> _parts = new List<GameObject>();
        /// <summary>
        /// Subset of _parts that have a Renderer, the only objects Animate needs to touch.
        /// </summary>
        private readonly List<Renderer> _renderers = new List<Renderer>();
        /// <summary>
        /// One block is reused for all renderers, so the emission override never creates
        /// per-renderer material copies.
        /// </summary>
        private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
        internal GravekeeperModelRig(EnemyHeadGrabber grabber, Enemy enemy)
        {
            // Falls back to the grabber's own transform when there is no enemy or the enemy has no
            // center transform.
            Transform anchor = enemy != null && enemy.CenterTransform != null ? enemy.CenterTransform : grabber.transform;
            // Cowl and visor follow the look-at parent when the animator has one, so they turn
            // with the head.
            _headAnchor = grabber.anim != null && grabber.anim.lookAtParentTransform != null ? grabber.anim.lookAtParentTransform : anchor;
            _cowl = GravekeeperArt.Piece("ShroudCowl", _headAnchor);
            _cowl.localPosition = new Vector3(0f, -0.02f, -0.02f);
            _cowl.localRotation = Quaternion.identity;
            _cowl.localScale = Vector3.one * 0.98f;
            Register(_cowl.gameObject);
            _visor = GravekeeperArt.Piece("SkullVisor", _headAnchor);
            _visor.localPosition = new Vector3(0f, 0.01f, 0.22f);
            _visor.localRotation = Quaternion.identity;
            _visor.localScale = Vector3.one * 0.95f;
            Register(_visor.gameObject);
            // The lantern is parented to the body anchor, not the head, so head turns do not swing
            // it.
            Transform lanternParent = anchor;
            _lantern = GravekeeperArt.Piece("SoulLantern", lanternParent);
            _lantern.localPosition = new Vector3(0.44f, 0.18f, 0.10f);
            _lantern.localScale = Vector3.one * 0.88f;
            Register(_lantern.gameObject);
            // Because _attached starts false, this call takes effect and sets the flag that
            // Animate checks before doing anything.
            ApplyActive(true);
            // With zero time and cloaked set, this applies the dim 0.04 emission and the lantern's
            // rest pose right away.
            Animate(0, true, false);
        }
        private void Register(GameObject go)
        {
            _parts.Add(go);
            Renderer r = go.GetComponent<Renderer>();
            if (r != null)
                _renderers.Add(r);
        }
        /// <summary>
        /// Does nothing when the state is unchanged, and skips parts that have already been
        /// destroyed.
        /// </summary>
        internal void ApplyActive(bool active)
        {
            if (_attached == active)
                return;
            _attached = active;
            for (int i = 0; i < _parts.Count; i++)
                if (_parts[i] != null)
                    _parts[i].SetActive(active);
        }
        /// <summary>
        /// The glow level is picked by precedence: activeGlow gives 1.85 ± 0.45 at 7.5 rad/s, i.e.
        /// 1.4 to 2.3; otherwise cloaked gives a flat 0.04; otherwise it idles at 0.65 ± 0.18, i.e.
        /// 0.47 to 0.83.
        /// </summary>
        internal void Animate(float dt, bool cloaked, bool activeGlow)
        {
            if (!_attached)
                return;
            _phase += dt;
            float pulse = activeGlow ? 1.85f + 0.45f * Mathf.Sin(_phase * 7.5f) : cloaked ? 0.04f : 0.65f + 0.18f * Mathf.Sin(_phase * 3f);
            // White times the pulse replaces the material's own 0.65 emission color on these
            // renderers only.
            _block.SetColor(EmissionColorId, Color.white * pulse);
            for (int i = 0; i < _renderers.Count; i++)
                if (_renderers[i] != null)
                    _renderers[i].SetPropertyBlock(_block);
            if (_lantern != null)
            {
                // Vertical bob of ±0.04 that also drives a tilt of up to 0.04 × 140 = 5.6 degrees.
                float bub = Mathf.Sin(_phase * 2.4f) * 0.04f;
                // Overwrites the constructor's position each frame, so the base offset here must
                // match the one set there.
                _lantern.localPosition = new Vector3(0.44f, 0.18f + bub, 0.10f);
                // The spin angle grows with _phase, at 95 degrees per unit while glowing and 28
                // otherwise.
                _lantern.localRotation = Quaternion.Euler(bub * 140f, _phase * (activeGlow ? 95f : 28f), 0f);
            }
        }
        internal void Dispose()
        {
            // Hides the parts first and clears _attached, so a later Animate call returns early.
            ApplyActive(false);
            for (int i = 0; i < _parts.Count; i++)
                if (_parts[i] != null)
                    UnityEngine.Object.Destroy(_parts[i]);
            // After clearing, a later ApplyActive(true) only flips the flag, because there are no
            // parts left to show.
            _parts.Clear();
            _renderers.Clear();
        }
    }
    /// <summary>
    /// Process-wide cache of the gravekeeper meshes and materials. They are built lazily and marked
    /// HideAndDontSave, so they persist across scene loads.
    /// </summary>
    internal static class GravekeeperArt
    {
        /// <summary>
        /// Start color of the ritual tethers, which fade toward PaleSoul at the apex.
        /// </summary>
        internal static readonly Color Jade = new Color(0.28f, 0.92f, 0.62f, 0.92f);
        internal static readonly Color PaleSoul = new Color(0.72f, 1f, 0.85f, 0.98f);
        private static Material _cryptMaterial, _tetherMaterial, _smokeMaterial;
        private static Mesh _sphere;
        private static readonly Dictionary<string, Mesh> ObjMeshes = new Dictionary<string, Mesh>();
        /// <summary>
        /// Reading this triggers the model load and can throw if the embedded model or the shader
        /// is unavailable.
        /// </summary>
        internal static IReadOnlyDictionary<string, Mesh> Parts { get { EnsureLoaded(); return ObjMeshes; } }
        internal static Material CryptMaterial { get { EnsureLoaded(); return _cryptMaterial; } }
        /// <summary>
        /// Built on first access, independently of the OBJ model, so tethers work even when the
        /// model failed to load.
        /// </summary>
        internal static Material TetherMaterial => _tetherMaterial != null ? _tetherMaterial : (_tetherMaterial = MakeMat("Gravekeeper soul tether", Jade, true));
        internal static Material SmokeMaterial => _smokeMaterial != null ? _smokeMaterial : (_smokeMaterial = MakeMat("Gravekeeper soul smoke", new Color(.11f, .24f, .19f, .62f), false));
        internal static Mesh SphereMesh => _sphere != null ? _sphere : (_sphere = BuildLowSphere());
        /// <summary>
        /// Only inspects what already exists and never triggers a load; it is true after
        /// EnsureLoaded has succeeded and SphereMesh has been read.
        /// </summary>
        internal static bool AssetsHealthy => _cryptMaterial != null && ObjMeshes.ContainsKey("ShroudCowl") && ObjMeshes.ContainsKey("SkullVisor") && ObjMeshes.ContainsKey("SoulLantern") && ObjMeshes.ContainsKey("RitualRunePillar") && ObjMeshes.ContainsKey("RitualRingSegment") && _sphere != null;
        /// <summary>
        /// The model is loaded only when one of the shaders EnsureLoaded falls back to exists, so a
        /// missing shader does not throw here; the tether, smoke and sphere assets are built either
        /// way.
        /// </summary>
        internal static void Prewarm()
        {
            if (Shader.Find("Standard") != null || Shader.Find("Semiwork/Standard") != null ||
                Shader.Find("Sprites/Default") != null)
            {
                EnsureLoaded();
            }
            _ = TetherMaterial;
            _ = SmokeMaterial;
            _ = SphereMesh;
        }
        internal static Transform Piece(string partName, Transform parent)
        {
            // Loads on demand; a name that is not in the model makes the dictionary indexer throw
            // KeyNotFoundException.
            EnsureLoaded();
            GameObject go = new GameObject("Gravekeeper " + partName);
            // worldPositionStays is false, so the piece starts at the parent's origin and callers
            // set local offsets afterwards.
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = ObjMeshes[partName];
            Renderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = _cryptMaterial;
            // Ring segments lie flat on the floor, so they neither cast nor receive shadows; every
            // other piece does.
            bool ritual = partName == "RitualRingSegment";
            r.shadowCastingMode = ritual ? ShadowCastingMode.Off : ShadowCastingMode.On;
            r.receiveShadows = !ritual;
            r.lightProbeUsage = LightProbeUsage.Off;
            r.reflectionProbeUsage = ReflectionProbeUsage.Off;
            r.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            return go.transform;
        }
        private static string ReadEmbedded(string ext)
        {
            const string Prefix = "Lorrato.MutantEnemies." + "gravekeeper" + ".";
            // Looks up the manifest resource by the assembly namespace prefix plus "mtl" or "obj"
            // and throws when it is absent.
            using (Stream s = typeof(GravekeeperArt).Assembly.GetManifestResourceStream(Prefix + ext) ?? throw new InvalidOperationException("Gravekeeper model missing: " + ext))
            using (StreamReader r = new StreamReader(s)) return r.ReadToEnd();
        }
        /// <summary>
        /// Parses with the invariant culture so a decimal point like "0.5" reads the same under any
        /// system locale.
        /// </summary>
        private static float F(string value) => float.Parse(value, CultureInfo.InvariantCulture);
        private static void EnsureLoaded()
        {
            // Painterly crypt colors with tiny deterministic pixel grain: smooth stone,
            // weathered bone, brass and animated jade runes without external textures.
            Texture2D AtlasTex(List<Color> values, string texName, bool emitMap)
            {
                // Each palette entry becomes a 24×24 tile placed left to right; for example, five
                // colors give a 120×24 texture.
                int width = values.Count * 24, height = 24;
                Texture2D tex = new Texture2D(width, height, TextureFormat.RGBA32, false) { name = texName };
                tex.filterMode = FilterMode.Point;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.hideFlags = HideFlags.HideAndDontSave;
                Color[] px = new Color[width * height];
                for (int tile = 0; tile < values.Count; tile++)
                {
                    Color c = values[tile];
                    // In the emission atlas only the last two tiles carry light; every other tile
                    // is written black.
                    bool locked = tile >= values.Count - 2;
                    for (int y = 0; y < height; y++)
                        for (int x = 0; x < 24; x++)
                        {
                            unchecked
                            {
                                // An integer hash of tile, x and y whose overflow wraps inside
                                // unchecked, so the grain pattern is the same on every run; grain
                                // ends up in -0.5..0.5.
                                int h = tile * 73856093 ^ x * 19349663 ^ y * 83492791;
                                h = (h ^ (int)((uint)h >> 13)) * 1540483477;
                                float grain = ((h ^ (int)((uint)h >> 15)) & 255) / 255f - .5f;
                                if (emitMap)
                                    px[y * width + tile * 24 + x] = locked ? c * (.85f + .25f * grain) : Color.black;
                                else
                                {
                                    // Scales the base color by 1 ± 0.055, clamped to 0..1, with
                                    // alpha forced opaque.
                                    float painterly = 1f + grain * .11f;
                                    px[y * width + tile * 24 + x] = new Color(
                                        Mathf.Clamp01(c.r * painterly), Mathf.Clamp01(c.g * painterly),
                                        Mathf.Clamp01(c.b * painterly), 1f);
                                }
                            }
                        }
                }
                // Uploads without mipmaps and marks the texture no longer readable, which frees
                // its CPU copy.
                tex.SetPixels(px); tex.Apply(false, true);
                return tex;
            }

            // Load and validate the model completely before publishing a partially parsed mesh dictionary.
            if (_cryptMaterial != null) return;
            // Discards meshes stored by an earlier attempt that threw partway through.
            ObjMeshes.Clear();
            Dictionary<string, int> matIndex = new Dictionary<string, int>();
            List<Color> colors = new List<Color>();
            List<Color> emissions = new List<Color>();
            string mtl = ReadEmbedded("mtl");
            string material = "";
            // newmtl sets the current material name; each Kd line records that material's diffuse
            // color as the next palette tile, and matIndex maps the name to the tile index.
            foreach (string raw in mtl.Split('\n'))
            {
                string[] p = raw.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 2 && p[0] == "newmtl") material = p[1];
                if (p.Length == 4 && p[0] == "Kd")
                {
                    matIndex[material] = colors.Count;
                    colors.Add(new Color(F(p[1]), F(p[2]), F(p[3])));
                    // Only SoulCore and JadeGlow get an emission color; every other material emits
                    // black.
                    emissions.Add(material == "SoulCore" ? new Color(.68f, 1f, .84f) : material == "JadeGlow" ? new Color(.20f, .84f, .52f) : Color.black);
                }
            }
            List<Vector3> verts = new List<Vector3>(), vn = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> tris = new List<int>();
            string partName = "";
            // Flushes the triangles gathered since the last "o" line into a mesh named after that
            // object, and skips the flush when nothing was gathered or no object name is set.
            void Save()
            {
                if (verts.Count == 0 || string.IsNullOrEmpty(partName)) return;
                Mesh mesh = new Mesh { name = "Gravekeeper " + partName, hideFlags = HideFlags.HideAndDontSave };
                mesh.SetVertices(verts); mesh.SetNormals(vn); mesh.SetUVs(0, uv); mesh.SetTriangles(tris, 0);
                mesh.RecalculateBounds(); mesh.UploadMeshData(false);
                // Only the per-object lists are cleared; the p0, u0 and n0 pools below are kept
                // because OBJ indices count across the whole file.
                ObjMeshes[partName] = mesh; verts.Clear(); vn.Clear(); uv.Clear(); tris.Clear();
            }
            // Palette tile chosen by the latest usemtl line; faces that come before any usemtl use
            // tile 0.
            int materialLocation = 0;
            // File-wide pools of positions, texture coordinates and normals, addressed by OBJ's
            // 1-based indices.
            List<Vector3> p0 = new List<Vector3>(), n0 = new List<Vector3>();
            List<Vector2> u0 = new List<Vector2>();
            foreach (string raw in ReadEmbedded("obj").Split('\n'))
            {
                string[] parts = raw.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) continue;
                switch (parts[0])
                {
                    case "o":
                        Save();
                        partName = parts[1];
                        break;
                    case "v":
                        p0.Add(new Vector3(F(parts[1]), F(parts[2]), F(parts[3])));
                        break;
                    case "vt":
                        u0.Add(new Vector2(F(parts[1]), F(parts[2])));
                        break;
                    case "vn":
                        n0.Add(new Vector3(F(parts[1]), F(parts[2]), F(parts[3])));
                        break;
                    case "usemtl":
                        // A material name that the MTL did not define throws KeyNotFoundException.
                        materialLocation = matIndex[parts[1]];
                        break;
                    case "f":
                        // Only three-corner faces are accepted, because each face adds exactly one
                        // triangle.
                        if (parts.Length != 4)
                            throw new InvalidOperationException("Gravekeeper model must be triangulated.");
                        // Every corner becomes its own vertex, with index tris.Count, so no
                        // vertices are shared and the triangle list is simply 0, 1, 2 and so on.
                        for (int j = 1; j <= 3; j++)
                        {
                            string[] idx = parts[j].Split('/');
                            verts.Add(p0[int.Parse(idx[0], NumberStyles.Integer, CultureInfo.InvariantCulture) - 1]);
                            // When a corner has no texture coordinate, its UV points at the center
                            // of the material's palette tile; for example, tile 2 of 5 gives u =
                            // 2.5 / 5 = 0.5 and v = 0.5, and point filtering then shows the tile's
                            // flat color.
                            uv.Add(idx.Length >= 2 && !string.IsNullOrEmpty(idx[1])
                                ? u0[int.Parse(idx[1], NumberStyles.Integer, CultureInfo.InvariantCulture) - 1]
                                : new Vector2((materialLocation + .5f) / colors.Count, .5f));
                            // Expects the normal in the third slot, as in "v/vt/vn" or "v//vn".
                            vn.Add(n0[int.Parse(idx[2], NumberStyles.Integer, CultureInfo.InvariantCulture) - 1]);
                            tris.Add(tris.Count);
                        }

                        break;
                }
            }

            // The last object has no following "o" line, so it must be flushed here.
            Save();
            // Checked before the material is published, so a missing part throws and leaves the
            // cache in its retryable unloaded state.
            foreach (string requiredPart in new[] { "ShroudCowl", "SkullVisor", "SoulLantern", "RitualRunePillar", "RitualRingSegment" })
                if (!ObjMeshes.ContainsKey(requiredPart))
                    throw new InvalidOperationException("Gravekeeper model incomplete: " + requiredPart);
            // Tries the shaders in order and throws when none of them exists.
            Shader cryptShader = Shader.Find("Standard") ?? Shader.Find("Semiwork/Standard") ??
                                 Shader.Find("Sprites/Default") ??
                                 throw new InvalidOperationException("Gravekeeper shader unavailable.");
            _cryptMaterial = new Material(cryptShader)
            { name = "Gravekeeper shroud, bone and jade soul runes", mainTexture = AtlasTex(colors, "Gravekeeper palette atlas", false), enableInstancing = true, hideFlags = HideFlags.HideAndDontSave };
            // Each property is checked because the fallback shaders may not define it.
            if (_cryptMaterial.HasProperty("_Glossiness")) _cryptMaterial.SetFloat("_Glossiness", .16f);
            if (_cryptMaterial.HasProperty("_Metallic")) _cryptMaterial.SetFloat("_Metallic", .12f);
            // The emission atlas and keyword are set only when the shader supports an emission
            // map; 0.65 matches the rig's idle glow midpoint.
            if (_cryptMaterial.HasProperty("_EmissionMap"))
            { _cryptMaterial.SetTexture("_EmissionMap", AtlasTex(emissions, "Gravekeeper emission atlas", true)); _cryptMaterial.EnableKeyword("_EMISSION"); _cryptMaterial.SetColor("_EmissionColor", Color.white * .65f); }
        }
        /// <summary>
        /// Configures blending only for the particle shader: additive uses a One destination,
        /// otherwise standard alpha blending, with depth writes off and the transparent queue 3000.
        /// Other shaders get only the color.
        /// </summary>
        private static Material MakeMat(string name, Color color, bool additive)
        {
            Shader shader = Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Standard");
            Material m = new Material(shader) { name = name, color = color, hideFlags = HideFlags.HideAndDontSave };
            if (shader.name == "Particles/Standard Unlit")
            {
                m.SetFloat("_Mode", additive ? 1f : 2f); m.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                m.SetInt("_DstBlend", (int)(additive ? BlendMode.One : BlendMode.OneMinusSrcAlpha));
                m.SetInt("_ZWrite", 0); m.renderQueue = 3000;
            }

            return m;
        }
        /// <summary>
        /// Copies the built-in sphere mesh, so the temporary primitive can be destroyed in the same
        /// frame without losing the mesh.
        /// </summary>
        private static Mesh BuildLowSphere()
        {
            GameObject temp = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Mesh m = UnityEngine.Object.Instantiate(temp.GetComponent<MeshFilter>().sharedMesh);
            m.name = "Gravekeeper smoke puff"; m.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DestroyImmediate(temp);
            return m;
        }
    }
    /// <summary>
    /// Floor ritual: six rune pillars circle the center at radius 1.45, each with a tether to a
    /// floating apex, inside eight rotating ring segments.
    /// </summary>
    public sealed class GravekeeperRitualVisual : MonoBehaviour
    {
        private const int PillarCount = 6;
        private const int SegmentCount = 8;
        private readonly Transform[] _pillars = new Transform[PillarCount];
        private readonly Transform[] _segments = new Transform[SegmentCount];
        private readonly LineRenderer[] _tethers = new LineRenderer[PillarCount];
        private Vector3 _center;
        private double _start;
        private float _duration;
        internal void Begin(Vector3 floorCenter, double start, float duration)
        {
            // The duration has a floor of 0.5 seconds, which keeps the normalized progress divisor
            // away from zero.
            _center = floorCenter; _start = start; _duration = Mathf.Max(.5f, duration);
            transform.position = floorCenter;
            for (int i = 0; i < PillarCount; i++)
            {
                // Spaces the pillars 60 degrees apart.
                float a = i * Mathf.PI * 2 / PillarCount;
                Vector3 local = new Vector3(Mathf.Cos(a) * 1.45f, 0, Mathf.Sin(a) * 1.45f);
                Transform pillar = GravekeeperArt.Piece("RitualRunePillar", transform);
                // Each pillar faces the ring's center; Update recomputes this every frame.
                pillar.localPosition = local; pillar.localRotation = Quaternion.LookRotation(-local.normalized, Vector3.up);
                pillar.localScale = Vector3.one * .85f;
                _pillars[i] = pillar;
                GameObject tether = new GameObject("Ritual soul tether " + i); tether.transform.SetParent(transform, false);
                LineRenderer line = tether.AddComponent<LineRenderer>(); line.sharedMaterial = GravekeeperArt.TetherMaterial;
                // Tethers use world space because Update writes world positions into them.
                line.positionCount = 2; line.useWorldSpace = true; line.widthMultiplier = .045f; line.startColor = GravekeeperArt.Jade; line.endColor = GravekeeperArt.PaleSoul;
                line.shadowCastingMode = ShadowCastingMode.Off; line.receiveShadows = false;
                _tethers[i] = line;
            }
            for (int i = 0; i < SegmentCount; i++)
            {
                Transform ring = GravekeeperArt.Piece("RitualRingSegment", transform);
                // Eight segments 45 degrees apart cover the full circle, raised 0.02 to sit just
                // above the floor.
                ring.localPosition = Vector3.up * .02f; ring.localRotation = Quaternion.Euler(0, i * 45, 0); ring.localScale = Vector3.one * 1.35f;
                _segments[i] = ring;
            }
        }
        private void Update()
        {
            // normalized goes from 0 to 1 over _duration and then holds at 1.
            float elapsed = (float)(World.Now - _start), normalized = Mathf.Clamp01(elapsed / _duration);
            // SmoothStep clamps its parameter, so pillars grow from 5% to full height in about 1 /
            // 2.2 ≈ 0.45 seconds.
            float ascent = Mathf.SmoothStep(.05f, 1f, elapsed * 2.2f);
            // The apex floats 0.95 above the center, bobs ±0.08, and rises another 0.25 by the end
            // of the ritual.
            Vector3 apex = _center + Vector3.up * (.95f + Mathf.Sin(elapsed * 3.8f) * .08f + normalized * .25f);
            for (int i = 0; i < PillarCount; i++)
            {
                if (_pillars[i] == null) continue;
                // The pillar ring turns at 0.22 radians per second of elapsed time.
                float a = i * Mathf.PI * 2 / PillarCount + elapsed * .22f;
                Vector3 base0 = _center + new Vector3(Mathf.Cos(a) * 1.45f, 0, Mathf.Sin(a) * 1.45f);
                _pillars[i].position = base0; _pillars[i].rotation = Quaternion.LookRotation((_center - base0).normalized, Vector3.up);
                _pillars[i].localScale = new Vector3(.85f, .85f * ascent, .85f);
                // Each tether starts at the top of its pillar, scaled by the same ascent so it
                // climbs as the pillar grows.
                _tethers[i].SetPosition(0, base0 + Vector3.up * (.62f * ascent)); _tethers[i].SetPosition(1, apex);
                // Widens from 0.03 at the start to 0.07 at the end.
                _tethers[i].widthMultiplier = .03f + normalized * .04f;
            }

            for (int i = 0; i < SegmentCount; i++)
            {
                if (_segments[i] == null) continue;
                _segments[i].localRotation = Quaternion.Euler(0, i * 45f + elapsed * 46f, 0);
                // The segments spin at 46 degrees per second while their scale pulses between 1.14
                // and 1.42.
                _segments[i].localScale = Vector3.one * (1.28f + .14f * Mathf.Sin(elapsed * 5f));
            }
        }
    }
    /// <summary>
    /// A lantern wisp that drifts between two points and destroys itself once its lifetime has
    /// passed.
    /// </summary>
    public sealed class GravekeeperDecoyVisual : MonoBehaviour
    {
        private Vector3 _startPos, _endPos;
        private double _start;
        private float _life;
        private Transform _wisp;
        internal void Begin(Vector3 from, Vector3 to, double start, float life = 2.2f)
        {
            // Both endpoints are raised 0.8 above the given positions.
            _startPos = from + Vector3.up * .8f; _endPos = to + Vector3.up * .8f; _start = start; _life = life;
            transform.position = _startPos;
            _wisp = GravekeeperArt.Piece("SoulLantern", transform);
            _wisp.localScale = Vector3.one * .72f;
        }
        private void Update()
        {
            float t = (float)(World.Now - _start);
            if (t >= _life)
            {
                Destroy(gameObject);
                return;
            }

            float n = t / _life;
            // Moves linearly along the path with a ±0.12 vertical wobble at 5 radians per second.
            transform.position = Vector3.Lerp(_startPos, _endPos, n) + Vector3.up * (Mathf.Sin(t * 5f) * .12f);
            if (_wisp != null)
            {
                _wisp.localRotation = Quaternion.Euler(0f, t * 140f, 0f);
                // Shrinks from 0.72 toward 0.72 × 0.55 ≈ 0.40 as n approaches 1.
                _wisp.localScale = Vector3.one * (.72f * (1f - n * .45f));
            }
        }
    }
    /// <summary>
    /// A burst of seven puffs that spread outward, swell and shrink, then destroy themselves after
    /// 1.35 seconds.
    /// </summary>
    public sealed class GravekeeperSmokeVisual : MonoBehaviour
    {
        private const int PuffCount = 7;
        private readonly Transform[] _puffs = new Transform[PuffCount];
        private readonly Vector3[] _dirs = new Vector3[PuffCount];
        private double _start;
        internal void Begin(Vector3 origin, double start)
        {
            _start = start; transform.position = origin + Vector3.up * .65f;
            for (int i = 0; i < PuffCount; i++)
            {
                float a = i * Mathf.PI * 2 / PuffCount;
                // Directions are 360/7 degrees apart, with an upward part of 0.25, 0.43 or 0.61
                // (cycling by i % 3) before normalizing.
                _dirs[i] = new Vector3(Mathf.Cos(a), .25f + (i % 3) * .18f, Mathf.Sin(a)).normalized;
                GameObject go = new GameObject("Smoke puff " + i); go.transform.SetParent(transform, false);
                // All puffs share one cached mesh and one cached material, so no per-puff assets
                // are created.
                go.AddComponent<MeshFilter>().sharedMesh = GravekeeperArt.SphereMesh;
                Renderer r = go.AddComponent<MeshRenderer>(); r.sharedMaterial = GravekeeperArt.SmokeMaterial;
                r.shadowCastingMode = ShadowCastingMode.Off; r.receiveShadows = false;
                _puffs[i] = go.transform;
            }
        }
        private void Update()
        {
            float t = (float)(World.Now - _start);
            if (t > 1.35f) { Destroy(gameObject); return; }
            // The radius eases from 0.15 to 1.95, while the size follows a sine hump: 0.15 at the
            // start, 1.30 at the midpoint, and back to 0.15 at the end.
            float n = t / 1.35f, radius = Mathf.SmoothStep(.15f, 1.95f, n), size = Mathf.Sin(n * Mathf.PI) * 1.15f + .15f;
            for (int i = 0; i < PuffCount; i++)
            {
                if (_puffs[i] == null) continue;
                _puffs[i].localPosition = _dirs[i] * radius; _puffs[i].localScale = Vector3.one * size;
            }
        }
    }
}
