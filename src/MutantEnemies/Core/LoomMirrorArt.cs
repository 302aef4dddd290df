/*
 * Supplies the shared art for mirror gates: a reflective glass material found at runtime, a tinted
 * metal material, and two octagonal meshes built in code (a bevelled surround and a flat glass
 * panel), each cached in a static field. The glass search tries a loaded shop-mirror prefab first,
 * then every loaded MirrorReflection, then every loaded material, and keeps the first material
 * exposing a _ReflectionTex property. Surface builds one mirror face under a parent with its own
 * copy of that glass and a configured MirrorReflection. Prewarm builds the meshes, and the metal
 * when a preferred shader exists, before first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Lorrato.MutantEnemies.Core;

internal static class LoomMirrorArt
{
    /// <summary>
    /// These caches are tested with Unity's implicit bool, so a destroyed asset counts as missing
    /// and is rebuilt or searched for again on the next access.
    /// </summary>
    private static Material? _metal;
    private static Material? _glass;
    private static Mesh? _frame, _panel;

    /// <summary>
    /// While nothing has been found, each read of this property repeats the whole search, because a
    /// null result is not cached.
    /// </summary>
    internal static bool NativeMirrorAvailable => Glass != null;
    private static Material? Glass
    {
        get
        {
            if (_glass) return _glass;
            GameObject? prefab = Resources.Load<GameObject>("level/shop/other/shop mirror");
            if (prefab)
                foreach (MirrorReflection candidate in prefab.GetComponentsInChildren<MirrorReflection>(true))
                {
                    Material? material = candidate.GetComponent<Renderer>()?.sharedMaterial;
                    // The assignment inside the return caches the first renderer whose shared
                    // material has a _ReflectionTex slot.
                    if (material != null && material.HasProperty("_ReflectionTex")) return _glass = material;
                }
            // FindObjectsOfTypeAll also returns inactive objects and loaded assets, so this can
            // find a mirror that is not in the active scene.
            foreach (MirrorReflection candidate in Resources.FindObjectsOfTypeAll<MirrorReflection>())
            {
                Material? material = candidate.GetComponent<Renderer>()?.sharedMaterial;
                if (material != null && material.HasProperty("_ReflectionTex")) return _glass = material;
            }
            // Last resort: any loaded material with a _ReflectionTex property is accepted,
            // whatever shader it uses.
            foreach (Material material in Resources.FindObjectsOfTypeAll<Material>())
                if (material.HasProperty("_ReflectionTex")) return _glass = material;
            return null;
        }
    }
    internal static Mesh Frame => _frame ? _frame! : _frame = BuildFrame();
    internal static Mesh Panel => _panel ? _panel! : _panel = BuildPanel();
    internal static void Prewarm()
    {
        _ = Frame;
        _ = Panel;
        // Metal is forced here only when one of the two preferred shaders exists; otherwise it is
        // built on first access with the fallback shader.
        if (Shader.Find("Standard") != null || Shader.Find("Semiwork/Standard") != null) _ = Metal;
    }

    internal static Material Metal
    {
        get
        {
            if (_metal) return _metal!;
            // The shader falls back from Standard to a second named shader and then to the shader
            // of HeartGardenArt.Material; HideAndDontSave keeps the material out of the hierarchy
            // and keeps it alive across scene loads.
            _metal = new Material(Shader.Find("Standard") ?? Shader.Find("Semiwork/Standard") ?? HeartGardenArt.Material.shader)
            {
                name = "Aftershock aged pewter",
                hideFlags = HideFlags.HideAndDontSave
            };
            _metal.SetColor("_Color", new Color(0.16f, 0.21f, 0.22f));
            // Metallic and glossiness are set only when the chosen shader exposes them.
            if (_metal.HasProperty("_Metallic")) _metal.SetFloat("_Metallic", 0.72f);
            if (_metal.HasProperty("_Glossiness")) _metal.SetFloat("_Glossiness", 0.35f);
            return _metal;
        }
    }

    internal static (Renderer renderer, MirrorReflection reflection, Material material) Surface(Transform parent,
        bool back)
    {
        // Callers can check NativeMirrorAvailable first to avoid this exception.
        Material glass = Glass ?? throw new InvalidOperationException("The native mirror material is not loaded.");
        GameObject surface = new(back ? "Mirror reverse face" : "Mirror face")
        {
            layer = LayerMask.NameToLayer("Water")
        };
        surface.transform.SetParent(parent, false);
        // The face sits 0.015 in front of or behind the parent along local Z, and the back face is
        // turned 180° about Y, so two calls give a mirror facing both ways.
        surface.transform.localPosition = new Vector3(0.0f, 0.0f, back ? -0.015f : 0.015f);
        if (back) surface.transform.localRotation = Quaternion.Euler(0.0f, 180.0f, 0.0f);
        surface.AddComponent<MeshFilter>().sharedMesh = Panel;
        Renderer renderer = surface.AddComponent<MeshRenderer>();
        // Each face gets its own material instance, which the caller owns and must destroy;
        // LoomMirrorGate does this in OnDestroy.
        var material = new Material(glass) { name = "Aftershock native mirror glass" };
        renderer.sharedMaterial = material;
        var reflection = surface.AddComponent<MirrorReflection>();
        reflection.surfaceNormal = MirrorReflection.NormalAxis.Z;
        reflection.textureSize = 512;
        reflection.resolutionScale = 1.0f;
        reflection.renderDistanceMax = 24.0f;
        reflection.renderEveryNthFrame = 2;
        // Every layer except Water is reflected, and the faces themselves are put on Water.
        reflection.reflectLayers = ~(1 << LayerMask.NameToLayer("Water"));
        reflection.clipBehindSurface = true;
        reflection.showLocalPlayer = true;
        return (renderer, reflection, material);
    }

    /// <summary>
    /// Returns eight corners of a rectangle with half-extents x and y and its corners cut by bevel,
    /// at depth z, counterclockwise seen from +Z; for x = 0.5 and bevel = 0.055 the bottom edge
    /// runs from -0.445 to 0.445.
    /// </summary>
    private static Vector3[] Outline(float x, float y, float bevel, float z) => new[]
    {
        new Vector3(-x + bevel, -y, z), new Vector3(x - bevel, -y, z), new Vector3(x, -y + bevel, z),
        new Vector3(x, y - bevel, z),
        new Vector3(x - bevel, y, z), new Vector3(-x + bevel, y, z), new Vector3(-x, y - bevel, z),
        new Vector3(-x, -y + bevel, z)
    };

    private static Mesh BuildFrame()
    {
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        var colors = new List<Color>();
        // The six rings trace the surround's cross-section: outer back, outer front, front lip,
        // inner lip, inner face, inner back; joining the last back to the first closes the profile
        // into a tube.
        var rings = new[]
        {
            Outline(0.500f, 0.500f, 0.055f, -0.07f),
            Outline(0.500f, 0.500f, 0.055f, 0.04f),
            Outline(0.474f, 0.482f, 0.050f, 0.075f),
            Outline(0.425f, 0.447f, 0.045f, 0.075f),
            Outline(0.414f, 0.438f, 0.040f, 0.015f),
            Outline(0.414f, 0.438f, 0.040f, -0.07f)
        };
        for (int ring = 0; ring < rings.Length; ring++)
        {
            int nextRing = (ring + 1) % rings.Length;
            for (int side = 0; side < 8; side++)
            {
                int nextSide = (side + 1) % 8;
                // Each quad gets four vertices of its own, so RecalculateNormals gives every facet
                // a flat normal and hard edges; 6 rings × 8 sides yields 192 vertices and 96
                // triangles.
                int start = vertices.Count;
                vertices.AddRange(new[]
                    { rings[ring][side], rings[ring][nextSide], rings[nextRing][nextSide], rings[nextRing][side] });
                triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
                // Quads leaving ring 2 (the front lip) are brightened to 1.15, those leaving ring
                // 3 (the inner lip) darkened to 0.70, and all others set to 0.90 in the vertex
                // colours.
                float light = ring == 2 ? 1.15f : ring == 3 ? 0.70f : 0.90f;
                for (int i = 0; i < 4; i++) colors.Add(new Color(light, light, light, 1.0f));
            }
        }

        var mesh = new Mesh
        {
            name = "Aftershock bevelled mirror surround",
            hideFlags = HideFlags.HideAndDontSave
        };
        mesh.SetVertices(vertices);
        mesh.SetTriangles(triangles, 0);
        mesh.SetColors(colors);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    private static Mesh BuildPanel()
    {
        Vector3[] ring = Outline(0.423f, 0.446f, 0.045f, 0.0f);
        var vertices = new List<Vector3> { Vector3.zero };
        vertices.AddRange(ring);
        var triangles = new List<int>();
        // Fans out from the centre vertex 0; for i = 7 the triangle is (0, 8, 1), which closes the
        // fan.
        for (int i = 0; i < 8; i++) triangles.AddRange(new[] { 0, i + 1, (i + 1) % 8 + 1 });
        var mesh = new Mesh
        {
            name = "Aftershock chamfered mirror glass",
            hideFlags = HideFlags.HideAndDontSave
        };
        mesh.SetVertices(vertices);
        mesh.SetTriangles(triangles, 0);
        // Planar UVs shift local x and y from about -0.5..0.5 into 0..1, so the corner (0.423,
        // 0.401) maps to (0.923, 0.901).
        mesh.SetUVs(0, vertices.Select(v => new Vector2(v.x + 0.5f, v.y + 0.5f)).ToList());
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }
}
