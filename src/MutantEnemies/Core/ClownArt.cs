/*
 * Builds and caches the materials and procedural meshes for the ringmaster visuals, and assembles
 * them into child GameObject hierarchies for a hook head, a wall socket and a trap. Each material
 * or mesh is created on first access by a property or method that stores it in a static field, so
 * every part built afterwards shares the same instance; Prewarm forces that creation ahead of
 * time. Meshes come from Arc (a bevelled ring sector), a hand-built helix and a faceted tooth, all
 * finished by the Mesh helper. Node and Part parent, place and scale every piece.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Lorrato.MutantEnemies.Core;

internal static class ClownArt
{
    /// <summary>
    /// Shared colour: the hot enamel material is built from it, and ClownCast uses it for the wall
    /// chain's direction line.
    /// </summary>
    internal static readonly Color Copper = new Color(1f, .32f, .105f);
    internal static readonly Color Violet = new Color(.75f, .15f, .6f);

    /// <summary>
    /// Null until first use; Unity's bool conversion also treats a destroyed object as missing, so
    /// a destroyed cached asset is rebuilt on its next access.
    /// </summary>
    private static Material _steel, _cutSteel, _brass, _hot, _light;
    private static Mesh _plate, _jaw, _tooth, _pin, _spring;

    /// <summary>
    /// The conditional returns the cached material while it is alive, otherwise creates one with
    /// Metal, stores it and returns it.
    /// </summary>
    private static Material CutSteel => _cutSteel ? _cutSteel : _cutSteel = Metal("exposed steel edges", new Color(.47f, .43f, .39f), .32f, false);
    private static Material Brass => _brass ? _brass : _brass = Metal("worn copper", new Color(.48f, .225f, .105f), .64f, false);
    private static Material Hot => _hot ? _hot : _hot = Metal("hot copper enamel", Copper, .35f, true);
    /// <summary>
    /// Uses a sprite or unlit shader instead of Standard and puts it in render queue 3000, the
    /// transparent range, for line tracers.
    /// </summary>
    private static Material LightMaterial => _light ? _light : _light = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color"))
    {
        name = "Ringmaster beam tracer", renderQueue = 3000, hideFlags = HideFlags.HideAndDontSave
    };
    internal static Material Steel => _steel ? _steel : _steel = Metal("scuffed blue steel", new Color(.24f, .22f, .28f), .73f, false);

    internal static void Prewarm()
    {
        // Without either Standard-family shader Metal has nothing to build from, so nothing is
        // created.
        if (!Shader.Find("Standard") && !Shader.Find("Semiwork/Standard")) return;
        // Reading each property runs its getter, which creates and caches the material; the array
        // only serves to trigger those reads.
        var touch = new Material[] { Steel, CutSteel, Brass, Hot };
        if (Shader.Find("Sprites/Default") || Shader.Find("Unlit/Color")) _ = LightMaterial;
        // Same parameters as the plate in Trap, so whichever runs first creates the one shared
        // mesh.
        if (!_plate) _plate = Arc("bevelled trap footing", 360f, .17f, .48f, .075f);
        Jaw(); Pin(); Spring(); Tooth();
    }

    /// <summary>
    /// Metallic comes from the argument and smoothness is fixed at .38; with emit, the emission
    /// colour is the base colour times .85, e.g. Copper (1, .32, .105) gives (.85, .272, .089) in
    /// RGB.
    /// </summary>
    private static Material Metal(string name, Color color, float metal, bool emit = false)
    {
        var material = new Material(Shader.Find("Standard") ?? Shader.Find("Semiwork/Standard"))
        {
            name = "Ringmaster " + name, color = color, hideFlags = HideFlags.HideAndDontSave
        };
        material.SetFloat("_Metallic", metal);
        material.SetFloat("_Glossiness", .38f);
        if (emit)
        {
            // The Standard shader ignores _EmissionColor unless this keyword is enabled.
            material.EnableKeyword("_EMISSION");
            material.SetColor("_EmissionColor", color * .85f);
        }
        return material;
    }

    /// <summary>
    /// Creates a child with a two-point LineRenderer; callers must set both positions. The end
    /// alpha is 75% of the start, so alpha 1 fades to .75.
    /// </summary>
    internal static LineRenderer Line(Transform owner, string name, float width, Color color)
    {
        var go = new GameObject(name);
        go.transform.SetParent(owner, false);
        var line = go.AddComponent<LineRenderer>();
        line.sharedMaterial = LightMaterial;
        line.positionCount = 2;
        line.widthMultiplier = width;
        line.startColor = color;
        line.endColor = new Color(color.r, color.g, color.b, color.a * .75f);
        line.shadowCastingMode = ShadowCastingMode.Off;
        line.receiveShadows = false;
        return line;
    }

    private static Transform Node(Transform owner, string name, Vector3 at)
    {
        var node = new GameObject(name).transform;
        // worldPositionStays false makes the later localPosition relative to the owner.
        node.SetParent(owner, false);
        node.localPosition = at;
        return node;
    }

    private static Transform Part(Transform parent, string name, Mesh mesh, Material material, Vector3 at, Vector3 scale)
    {
        var node = Node(parent, name, at);
        node.localScale = scale;
        node.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = node.gameObject.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        return node;
    }

    /// <summary>
    /// Root sits at the parent's origin; ClownChainModel later moves and turns it to face along the
    /// chain.
    /// </summary>
    internal static Transform Hook(Transform parent)
    {
        var root = Node(parent, "Ringmaster hook head", Vector3.zero);
        Part(root, "copper hook collar", Pin(), Brass, Vector3.zero, new Vector3(.082f,.16f,.082f)).localRotation = Quaternion.Euler(90f,0,0);
        for (var i = 0; i < 3; i++)
        {
            var arm = Node(root, "jointed claw", Vector3.zero);
            // Three arms rotated 0, 120 and 240 degrees about local Z, each with a blade pitched
            // 40 degrees.
            arm.localRotation = Quaternion.Euler(0f, 0f, i * 120f);
            Part(arm, "claw blade", Tooth(), Steel, new Vector3(0, .085f, .09f), new Vector3(.07f, .13f, .24f)).localRotation = Quaternion.Euler(40f, 0, 0);
        }
        return root;
    }

    internal static Transform Socket(Transform parent, Vector3 point, Vector3 normal)
    {
        var root = Node(parent, "Ringmaster wall hook", Vector3.zero);
        // LookRotation makes the root's local +Z point along the surface normal.
        root.SetPositionAndRotation(point, Quaternion.LookRotation(normal));
        var clamp = Part(root, "wall clamp", Jaw(), Brass, Vector3.zero, new Vector3(.37f, .28f, .37f));
        // Rotating 90 degrees about X maps the arc mesh's up axis (+Y) onto +Z, so the clamp faces
        // out along the normal; the shutter reuses that rotation and sits .035 further out.
        clamp.localRotation = Quaternion.Euler(90, 0, 0);
        Part(root, "heated shutter", Pin(), Hot, new Vector3(0f,0f,.035f), new Vector3(.13f, .059f, .13f)).localRotation = clamp.localRotation;
        return root;
    }

    /// <summary>
    /// Returns the two hinge pivots, which the caller can rotate to open or close the jaws, and the
    /// armed indicator.
    /// </summary>
    internal static (Transform left, Transform right, Transform arm) Trap(Transform parent)
    {
        Transform HalfJaw(float side)
        {
            var hinge = Node(parent, "trap jaw pivot", new Vector3(side*.27f, .095f, 0));
            // The jaw is offset back by the hinge offset, so its arc stays centred on the trap
            // while it swings around the hinge.
            var half = Node(hinge, "curved jaw", new Vector3(-side*.27f, 0, 0));
            // Arc meshes are centred on local +X, so the left half is turned 180 degrees to face
            // -X.
            if (side < 0) half.localRotation = Quaternion.Euler(0, 180f, 0f);
            Part(half, "tempered steel jaw", Jaw(), Steel, Vector3.zero, Vector3.one);
            for (var i = 0; i < 6; i++)
            {
                // Six teeth from -68 to +68 degrees in 27.2-degree steps, at radius .333 between
                // the jaw's inner .29 and outer .47, each facing outward along its direction.
                var a = (-68 + i * 27.2f) * Mathf.Deg2Rad;
                var dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                Part(half, "sharpened tooth", Tooth(), CutSteel, dir*.333f + Vector3.up*.042f, new Vector3(.101f,.17f,.2f)).localRotation = Quaternion.LookRotation(dir);
            }
            // Axle and spring are parented to the trap root, not the hinge, so they stay put while
            // the jaws rotate.
            Part(parent, "copper hinge axle", Pin(), Brass, new Vector3(side*.27f,.108f,-.145f), new Vector3(.056f,.31f,.056f)).localRotation = Quaternion.Euler(90,0,0);
            Part(parent, "coiled steel spring", Spring(), CutSteel, new Vector3(side*.27f,.108f,-.125f), Vector3.one);
            return hinge;
        }
        // Repeats the Prewarm creation so Trap also works when Prewarm never ran.
        if (!_plate) _plate = Arc("bevelled trap footing", 360f, .17f, .48f, .075f);
        Part(parent, "weighted plate", _plate, Brass, Vector3.up * .05f, Vector3.one);
        Part(parent, "pressure pad", Pin(), CutSteel, Vector3.up*.092f, new Vector3(.167f,.04f,.217f));
        var arm = Part(parent, "armed indicator", Pin(), Hot, new Vector3(0,.092f,.38f), new Vector3(.054f,.061f,.054f));
        return (HalfJaw(-1f), HalfJaw(1f), arm);
    }

    private static Mesh Jaw() => _jaw ? _jaw : _jaw = Arc("cast curved jaw", 166f, .29f, .47f, .065f);
    /// <summary>
    /// Full ring with a tiny hole and unit radius and height; callers scale it into caps, collars
    /// and pads.
    /// </summary>
    private static Mesh Pin() => _pin ? _pin : _pin = Arc("bevelled metal cap", 360f, .015f, 1f, 1f);
    private static Mesh Spring()
    {
        if (_spring) return _spring;
        // 41 rings of 5 vertices; segments + 1 rings are needed so the last segment has a closing
        // ring.
        var vertices = new Vector3[41*5];
        var triangles = new List<int>(1200);
        const float radius = .074f;
        const float depth = .184f;
        const float halfTurns = 8f;
        const int segments = 40;
        const int profile = 5;
        for (var i = 0; i <= segments; i++)
        {
            float t = i / (float)segments;
            // halfTurns times pi gives 8 pi, i.e. four full turns across a depth of .184 along +Z.
            float angle = t * halfTurns * Mathf.PI;
            var axis = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
            var origin = axis * radius + Vector3.forward * (depth * t);
            int row = i * profile;
            for (var p = 0; p < profile; p++)
            {
                float around = p * Mathf.PI * 2f / profile;
                // Each ring is a tube cross-section of radius .015 in the plane spanned by the
                // radial direction and +Z.
                vertices[row + p] = origin + .015f * (axis * Mathf.Cos(around) + Vector3.forward * Mathf.Sin(around));
                // The last ring only closes the previous segment and starts no quads, giving 40 ×
                // 5 × 6 = 1200 indices.
                if (i == segments) continue;
                // a and b are neighbours on this ring (b wraps by modulo), c and d the same
                // positions on the next ring.
                int a = row + p, b = row + (p + 1) % profile, c = a + profile, d = b + profile;
                triangles.Add(a); triangles.Add(c); triangles.Add(d);
                triangles.Add(a); triangles.Add(d); triangles.Add(b);
            }
        }
        return _spring = Mesh("steel spring", vertices, triangles.ToArray());
    }
    private static Mesh Tooth()
    {
        if (_tooth) return _tooth;
        // A unit square base on y = 0 with an apex that leans back past the base edge.
        var vertices = new[]
        {
            new Vector3(-.5f,0,-.5f), new Vector3(.5f,0,-.5f), new Vector3(.5f,0,.5f), new Vector3(-.5f,0,.5f),
            new Vector3(0,.85f,-.55f)
        };
        int[] source = { 0,1,2, 0,2,3, 0,4,1, 1,4,2, 2,4,3, 3,4,0 };
        // Every triangle gets its own three vertices (18 in all), so RecalculateNormals gives flat
        // faces instead of smoothing across shared corners.
        var duplicated = new Vector3[source.Length];
        var duplicateTriangles = new int[source.Length];
        for (var i = 0; i < source.Length; i++)
        {
            duplicated[i] = vertices[source[i]];
            duplicateTriangles[i] = i;
        }
        return _tooth = Mesh("forged tooth", duplicated, duplicateTriangles);
    }

    /// <summary>
    /// Ring sector centred on angle 0 and spanning angle degrees in 14 steps; e.g. 166 runs from
    /// -83 to +83 degrees. The top slopes from height at the inner radius down to .72 × height at
    /// the outer one.
    /// </summary>
    private static Mesh Arc(string name, float angle, float inner, float outer, float height)
    {
        Vector3 At(float r, float a, float y) => new Vector3(Mathf.Cos(a) * r, y, Mathf.Sin(a) * r);
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            int i = vertices.Count;
            // Each quad adds four fresh vertices, so faces share no vertices and shade flat.
            vertices.AddRange(new[] { a, b, c, d });
            triangles.AddRange(new[] { i, i+1, i+2, i, i+2, i+3 });
        }
        const int segments = 14;
        for (var i = 0; i < segments; i++)
        {
            float a0 = (-.5f + i / (float)segments) * angle * Mathf.Deg2Rad;
            float a1 = (-.5f + (i + 1) / (float)segments) * angle * Mathf.Deg2Rad;
            var bl = At(inner, a0, 0); var br = At(inner, a1, 0); var fl = At(outer, a0, 0); var fr = At(outer, a1, 0);
            var tl = At(inner, a0, height); var tr = At(inner, a1, height); var ol = At(outer, a0, height*.72f); var orr = At(outer, a1, height*.72f);
            Quad(tl, tr, orr, ol); Quad(fl, ol, orr, fr);
            Quad(bl, br, tr, tl); Quad(bl, fl, fr, br);
            // End caps only on the first and last segment; for a 360-degree ring they meet at the
            // seam.
            if (i == 0) Quad(bl, tl, ol, fl);
            if (i == segments - 1) Quad(br, fr, orr, tr);
        }
        return Mesh(name, vertices.ToArray(), triangles.ToArray());
    }
    private static Mesh Mesh(string name, Vector3[] vertices, int[] triangles)
    {
        // Hidden and never saved with the scene; normals and bounds must be recomputed after the
        // triangles are assigned.
        var mesh = new Mesh { name = "Ringmaster " + name, vertices = vertices, triangles = triangles, hideFlags = HideFlags.HideAndDontSave };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }
}
