/*
 * Builds animatronic head models from a fixed table of recipes and rebuilds them on demand under
 * any parent. Each recipe names a map, an owner-name prefix and the part names to keep, with "*"
 * keeping every part. Reading Kinds calls Load first on every access, and Prewarm lets callers
 * trigger that same call earlier. Build copies a Kind's parts into fresh GameObjects, scales and
 * centres them to a requested size, and returns the renderers flagged as face parts.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Lorrato.MutantEnemies.Core;

internal static partial class AnimatronicHeads
{
    private const string HeadMesh = "aimatronic head";
    private static bool _tried;
    internal static string Status { get; private set; } = "not loaded";

    /// <summary>
    /// One mesh piece of a head, recorded with its local transform so Build can recreate it as a
    /// child of the model; Face marks pieces that cast shadows and are returned through Build's
    /// face output.
    /// </summary>
    internal sealed class Part
    {
        internal string Name = "";
        internal Mesh Mesh = null!;
        internal Material[] Materials = System.Array.Empty<Material>();
        internal Vector3 Position, Scale;
        internal Quaternion Rotation;
        internal bool Face;
    }

    /// <summary>
    /// A complete head variant; Build applies Face as the model rotation and uses Centre and Size
    /// to put the head's centre on the group origin and normalise its size.
    /// </summary>
    internal sealed class Kind
    {
        internal string Name = "";
        internal readonly List<Part> Parts = new();
        internal Quaternion Face = Quaternion.identity;
        internal Vector3 Centre;
        internal float Size;
    }

    // "*" lifts the whole vanilla miner-head prop intact.
    private static readonly (string Map, string Owner, string[] Keep)[] Recipes =
    {
        ("Miner Head", "Animatronic head PROP", new[] { "*" }),
        ("Park Entrance", "Animatronic Man", new[] { "aimatronic eyebrows", "cowboy hat animatronic", "animatronic beard small" }),
        ("Park Entrance", "Animatronic woman", new[] { "ponytail", "bangs 1" }),
        ("Park Entrance", "Animatronic woman", new[] { "open hair", "bangs 2", "miner hat animatronic" })
    };

    private static readonly List<Kind> Loaded = new();
    internal static IReadOnlyList<Kind> Kinds { get { Load(); return Loaded; } }
    internal static void Prewarm() => Load();

    /// <summary>
    /// Yields every non-null prefab reference from the level's module lists in a fixed order,
    /// skipping lists that are null.
    /// </summary>
    private static IEnumerable<PrefabRef> References(Level level)
    {
        foreach (var list in new[] { level.StartRooms, level.ModulesNormal1, level.ModulesNormal2,
            level.ModulesNormal3, level.ModulesPassage1, level.ModulesPassage2, level.ModulesPassage3,
            level.ModulesDeadEnd1, level.ModulesDeadEnd2, level.ModulesDeadEnd3, level.ModulesExtraction1,
            level.ModulesExtraction2, level.ModulesExtraction3, level.ModulesMega1, level.ModulesMega2,
            level.ModulesMega3, level.ModulesSpecial })
            if (list != null) foreach (var reference in list) if (reference is not null) yield return reference;
    }

    /// <summary>
    /// Walks upward from head itself through its parents and returns the first transform whose name
    /// starts with prefix (ordinal, case-sensitive); returns null when no ancestor matches.
    /// </summary>
    private static Transform? Owner(Transform head, string prefix)
    {
        for (Transform? t = head; t != null; t = t.parent)
            if (t.name.StartsWith(prefix, System.StringComparison.Ordinal)) return t;
        return null;
    }
    /// <summary>
    /// "*" keeps everything; otherwise a part is kept when it, or any ancestor strictly below head,
    /// has a name exactly equal to an entry in keep.
    /// </summary>
    private static bool Kept(Transform part, Transform head, string[] keep)
    {
        if (keep.Contains("*")) return true;
        for (Transform? t = part; t != null && t != head; t = t.parent)
            if (keep.Contains(t.name)) return true;
        return false;
    }

    internal static Transform Build(int variant, Transform parent, float size, out Renderer[] face)
    {
        // variant wraps around the loaded kinds, so 5 with 3 kinds picks index 2; with no kinds
        // loaded the modulo throws DivideByZeroException.
        var kind = Kinds[variant % Kinds.Count];
        var group = new GameObject("Dullahan animatronic head (" + kind.Name + ")").transform;
        group.SetParent(parent, false);
        var model = new GameObject("model").transform;
        model.SetParent(group, false);
        // Example: a kind recorded with Size 0.5 built at size 1 gets scale 2.
        float scale = size / kind.Size;
        model.localRotation = kind.Face;
        model.localScale = Vector3.one * scale;
        // Offsets the rotated, scaled centre so it lands on the group origin; Centre (0,1,0) with
        // identity Face and scale 2 gives localPosition (0,-2,0).
        model.localPosition = -(kind.Face * kind.Centre) * scale;
        var faces = new List<Renderer>();
        foreach (var part in kind.Parts)
        {
            var child = new GameObject(part.Name);
            child.transform.SetParent(model, false);
            child.transform.localPosition = part.Position;
            child.transform.localRotation = part.Rotation;
            child.transform.localScale = part.Scale;
            child.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
            var renderer = child.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = part.Materials;
            // Only face parts cast shadows; every other part has shadows switched off.
            renderer.shadowCastingMode = part.Face ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
            if (part.Face) faces.Add(renderer);
        }
        face = faces.ToArray();
        return group;
    }
}
