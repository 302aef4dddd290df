/*
 * Builds the Eye-Stalker's meshes and armour material from an OBJ model and MTL palette embedded
 * in the assembly, and hands them to callers. EnsureLoaded reads the palette into matching colour
 * and emission lists, builds one Mesh per named OBJ object, then bakes both lists into
 * point-filtered atlas textures on one shared armour material. Parts and Piece call it first, so
 * loading happens on first use or during Prewarm. The wave and sigil materials are separate
 * sprite-shader materials, created lazily on first access. All assets live in static fields and
 * are marked HideAndDontSave, so every rig shares them.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace Lorrato.MutantEnemies.Core;

internal static class EyeStalkerArt
{
    internal static readonly Color Violet = new(0.69f, 0.24f, 0.95f, 0.94f);
    internal static readonly Color PaleViolet = new(0.92f, 0.72f, 1.00f, 0.98f);
    internal static readonly Color CrimsonCore = new(0.98f, 0.22f, 0.56f, 0.96f);
    /// <summary>
    /// Keyed by OBJ object name. It is only emptied by the Clear at the start of a load attempt.
    /// </summary>
    private static readonly Dictionary<string, Mesh> ObjMeshes = new();
    /// <summary>
    /// Doubles as the loaded flag. It is assigned only after every mesh is parsed and checked, so a
    /// load that throws leaves it null and the next call starts over.
    /// </summary>
    private static Material _armorMaterial;
    private static Material _waveMaterial;
    private static Material _sigilMaterial;

    internal static IReadOnlyDictionary<string, Mesh> Parts { get { EnsureLoaded(); return ObjMeshes; } }
    internal static Material WaveMaterial => _waveMaterial != null ? _waveMaterial : _waveMaterial = MakeSpritesMat("EyeStalker wave material");
    internal static Material SigilMaterial => _sigilMaterial != null ? _sigilMaterial : _sigilMaterial = MakeSpritesMat("EyeStalker sigil material");
    /// <summary>
    /// Does not trigger loading, so it reports false until EnsureLoaded has succeeded. Reading
    /// WaveMaterial and SigilMaterial here does create those two materials.
    /// </summary>
    internal static bool AssetsHealthy => _armorMaterial != null
        && ObjMeshes.ContainsKey("SocketRing") && ObjMeshes.ContainsKey("IrisPetal") && ObjMeshes.ContainsKey("FocusLens")
        && WaveMaterial != null && SigilMaterial != null;

    internal static void Prewarm()
    {
        // Loads only when one of the three shaders the armour material can use exists, so the
        // shader-unavailable throw is not reached from here. Parse errors can still propagate.
        if (Shader.Find("Standard") != null || Shader.Find("Semiwork/Standard") != null || Shader.Find("Sprites/Default") != null)
            EnsureLoaded();
        _ = WaveMaterial;
        _ = SigilMaterial;
    }

    internal static Transform Piece(string partName, Transform parent)
    {
        EnsureLoaded();
        var go = new GameObject("EyeStalker " + partName);
        go.transform.SetParent(parent, false);
        // A name absent from the model throws KeyNotFoundException. Mesh and material are assigned
        // as shared assets, so every piece draws the same ones.
        go.AddComponent<MeshFilter>().sharedMesh = ObjMeshes[partName];
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = _armorMaterial;
        renderer.shadowCastingMode = ShadowCastingMode.On;
        renderer.receiveShadows = true;
        renderer.lightProbeUsage = LightProbeUsage.Off;
        renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
        renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
        return go.transform;
    }

    private static string ReadEmbedded(string ext)
    {
        // The resource name is the fixed prefix plus the extension, "mtl" or "obj". A missing
        // resource throws instead of yielding an empty model.
        using var stream = typeof(EyeStalkerArt).Assembly.GetManifestResourceStream("Lorrato.MutantEnemies.eyestalker." + ext)
            ?? throw new System.InvalidOperationException("Eye-Stalker model missing: " + ext);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
    /// <summary>
    /// Invariant culture keeps decimal points parsing the same on locales that write a comma.
    /// </summary>
    private static float F(string value) => float.Parse(value, CultureInfo.InvariantCulture);

    private static void EnsureLoaded()
    {
        if (_armorMaterial != null) return;
        ObjMeshes.Clear();
        var materialIndex = new Dictionary<string, int>();
        var values = new List<Color>();
        var emission = new List<Color>();
        var material = "";
        foreach (var line in ReadEmbedded("mtl").Split('\n'))
        {
            var p = line.Trim().Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            // Each Kd line is filed under the most recent newmtl name. Its position in values
            // becomes that material's atlas cell index.
            if (p.Length == 2 && p[0] == "newmtl")
                material = p[1];
            if (p.Length == 4 && p[0] == "Kd")
            {
                materialIndex[material] = values.Count;
                values.Add(new Color(F(p[1]), F(p[2]), F(p[3])));
                // values and emission always grow together, so one index addresses both atlases.
                // Materials outside this name table get black emission and stay dark.
                emission.Add(material switch { "PaleIris" => new Color(.92f,.8f,1f), "CrimsonCore" => new Color(.96f,.22f,.56f), "PsychicGlow" => new Color(.76f,.34f,1f), "VioletTrim" => new Color(.42f,.14f,.65f), _ => Color.black });
            }
        }
        // positions, uvs and normals are file-wide pools that are never cleared, because OBJ face
        // indices are 1-based into the whole file. verts, vn, uv and triangles hold only the
        // object being built.
        var positions = new List<Vector3>();
        var normals = new List<Vector3>();
        var uvs = new List<Vector2>();
        var vn = new List<Vector3>();
        var uv = new List<Vector2>();
        var verts = new List<Vector3>();
        var triangles = new List<int>();
        var partName = "";
        var currentMaterial = 0;
        void Save()
        {
            // Faces read before the first named object are not cleared here, so they end up in
            // that first object's mesh.
            if (verts.Count == 0 || string.IsNullOrEmpty(partName)) return;
            var mesh = new Mesh { name = "EyeStalker " + partName, hideFlags = HideFlags.HideAndDontSave };
            mesh.SetVertices(verts); mesh.SetNormals(vn); mesh.SetUVs(0, uv); mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            // Passing false keeps the CPU-side mesh data readable after the upload.
            mesh.UploadMeshData(markNoLongerReadable: false);
            ObjMeshes[partName] = mesh;
            verts.Clear(); vn.Clear(); uv.Clear(); triangles.Clear();
        }
        foreach (var raw in ReadEmbedded("obj").Split('\n'))
        {
            var parts = raw.Trim().Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;
            switch (parts[0])
            {
                // Finishes the previous object before the name changes, since Save stores under
                // partName.
                case "o": Save(); partName = parts[1]; break;
                case "v": positions.Add(new Vector3(F(parts[1]), F(parts[2]), F(parts[3]))); break;
                case "vt": uvs.Add(new Vector2(F(parts[1]), F(parts[2]))); break;
                case "vn": normals.Add(new Vector3(F(parts[1]), F(parts[2]), F(parts[3]))); break;
                // An unknown material name throws. The index is only used for faces that lack
                // texture coordinates.
                case "usemtl": currentMaterial = materialIndex[parts[1]]; break;
                case "f":
                    // A face line must hold exactly three vertex references, so quads and larger
                    // polygons are rejected.
                    if (parts.Length != 4) throw new System.InvalidOperationException("Eye-Stalker model must be triangulated.");
                    for (var k = 1; k <= 3; k++)
                    {
                        var pieces = parts[k].Split('/');
                        verts.Add(positions[int.Parse(pieces[0], CultureInfo.InvariantCulture) - 1]);
                        // Without a vt index, the corner samples the centre of its material's
                        // atlas cell. For example, with 4 materials and material 2, u = 2.5 / 4 =
                        // 0.625, inside cell 2's span of 0.5–0.75.
                        uv.Add(pieces.Length >= 2 && !string.IsNullOrEmpty(pieces[1]) ? uvs[int.Parse(pieces[1], CultureInfo.InvariantCulture) - 1] : new Vector2((currentMaterial + .5f) / values.Count, .5f));
                        // Needs a normal index in the third slot, as in v/vt/vn or v//vn. A plain
                        // v or v/vt reference throws.
                        vn.Add(normals[int.Parse(pieces[2], CultureInfo.InvariantCulture) - 1]);
                        // Every corner gets its own vertex, so its index is just its position in
                        // verts; the two lists grow in step within each object.
                        triangles.Add(triangles.Count);
                    }
                    break;
            }
        }
        // Flushes the last object, which no later o line would save.
        Save();
        foreach (var expected in new[] { "SocketRing", "IrisPetal", "FocusLens" })
            if (!ObjMeshes.ContainsKey(expected)) throw new System.InvalidOperationException("Eye-Stalker model incomplete: " + expected);
        _armorMaterial = new Material(Shader.Find("Standard") ?? Shader.Find("Semiwork/Standard") ?? Shader.Find("Sprites/Default")
            ?? throw new System.InvalidOperationException("Eye-Stalker shader unavailable."))
        {
            name = "EyeStalker obsidian socket, iron shutters and psychic iris",
            mainTexture = AtlasTex(values, "EyeStalker palette atlas", false),
            enableInstancing = true,
            hideFlags = HideFlags.HideAndDontSave
        };
        // Fallback shaders may lack these properties, so each one is set only when present.
        if (_armorMaterial.HasProperty("_Glossiness")) _armorMaterial.SetFloat("_Glossiness", 0.34f);
        if (_armorMaterial.HasProperty("_Metallic")) _armorMaterial.SetFloat("_Metallic", 0.42f);
        if (_armorMaterial.HasProperty("_EmissionMap"))
        {
            _armorMaterial.SetTexture("_EmissionMap", AtlasTex(emission, "EyeStalker emission atlas", true));
            _armorMaterial.EnableKeyword("_EMISSION");
            // Each rig's property block overrides this shared emission colour per renderer.
            _armorMaterial.SetColor("_EmissionColor", Color.white * 0.75f);
        }

        Texture2D AtlasTex(List<Color> colors, string texName, bool emitMap)
        {
            // Each colour gets a 24×24 cell placed side by side, so 5 materials give a 120×24
            // texture. Point filtering and clamping keep neighbouring cells from blending.
            var width = colors.Count * 24;
            var texture = new Texture2D(width, 24, TextureFormat.RGBA32, false) { name = texName, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            var pixels = new Color[width * 24];
            for (var atlasIndex = 0; atlasIndex < colors.Count; atlasIndex++)
            {
                var source = colors[atlasIndex];
                var metallic = emitMap && source.maxColorComponent > .01f;
                for (var py = 0; py < 24; py++)
                    for (var px = 0; px < 24; px++)
                    {
                        // A deterministic hash of cell and pixel coordinates gives each texel a
                        // repeatable jitter in [-0.5, 0.5]. The texture therefore comes out
                        // identical on every load.
                        var h = atlasIndex * 73856093 ^ px * 19349663 ^ py * 83492791;
                        h = (h ^ (int)((uint)h >> 13)) * 1540483477;
                        var jitter = ((h ^ (int)((uint)h >> 15)) & 255) / 255f - .5f;
                        // In the emission map, cells with black emission stay black. Others are
                        // scaled by 0.74 to 0.96.
                        if (emitMap)
                            pixels[py * width + atlasIndex * 24 + px] = metallic ? source * (.85f + .22f * jitter) : Color.black;
                        else
                        {
                            // The base map varies brightness by up to ±5%, clamps each channel and
                            // forces alpha to 1.
                            var weld = 1f + jitter * .10f;
                            pixels[py * width + atlasIndex * 24 + px] = new Color(Mathf.Clamp01(source.r * weld), Mathf.Clamp01(source.g * weld), Mathf.Clamp01(source.b * weld), 1f);
                        }
                    }
            }
            texture.SetPixels(pixels);
            // Pixel data is released from CPU memory after upload, so the texture cannot be read
            // back later.
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            return texture;
        }
    }

    private static Material MakeSpritesMat(string name)
    {
        // Tries three shaders, preferring Sprites/Default. Unlike the armour material, nothing
        // here throws when none is found.
        return new Material(Shader.Find("Sprites/Default") ?? Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Standard"))
        {
            name = name,
            hideFlags = HideFlags.HideAndDontSave
        };
    }
}
