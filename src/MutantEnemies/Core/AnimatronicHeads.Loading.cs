using UnityEngine;

namespace Lorrato.MutantEnemies.Core;

internal static partial class AnimatronicHeads
{
    /// <summary>
    /// Lifts each recipe's head out of the level modules once: every loaded level asset is
    /// searched for a module whose prefab name starts with the recipe's map, and in it for the
    /// head mesh under an owner of the recipe's name. The parts are copied (mesh, materials and
    /// pose relative to the head), so nothing of the module is instantiated. Before any level is
    /// loaded the load is tried again on the next read.
    /// </summary>
    private static void Load()
    {
        if (_tried) return;
        var levels = Resources.FindObjectsOfTypeAll<Level>();
        if (levels.Length == 0) { Status = "waiting for the levels"; return; }
        _tried = true;
        Loaded.Clear();
        foreach (var recipe in Recipes)
        {
            var kind = Lift(levels, recipe.Map, recipe.Owner, recipe.Keep);
            if (kind != null) Loaded.Add(kind);
        }
        Status = Loaded.Count > 0 ? "loaded " + Loaded.Count + " of " + Recipes.Length : "no animatronic heads found";
    }

    /// <summary>The first matching head wins; null when no module holds one.</summary>
    private static Kind? Lift(Level[] levels, string map, string ownerPrefix, string[] keep)
    {
        foreach (var level in levels)
        {
            if (level == null) continue;
            foreach (var reference in References(level))
            {
                if (reference.PrefabName == null || !reference.PrefabName.StartsWith(map, System.StringComparison.Ordinal)) continue;
                var module = reference.Prefab;
                if (module == null) continue;
                foreach (var head in module.GetComponentsInChildren<Transform>(true))
                {
                    if (head.name != HeadMesh) continue;
                    var owner = Owner(head, ownerPrefix);
                    if (owner == null) continue;
                    var kind = Copy(owner, head, keep);
                    if (kind.Parts.Count > 0) return kind;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// The head's own mesh is the face and always comes along; the rest of the owner comes as
    /// Kept allows. Centre and Size are those of the parts' bounds in head space, which Build
    /// uses to centre the copy and scale it to the size it is asked for.
    /// </summary>
    private static Kind Copy(Transform owner, Transform head, string[] keep)
    {
        var kind = new Kind { Name = owner.name };
        var inverse = Quaternion.Inverse(head.rotation);
        Vector3 headScale = head.lossyScale;
        bool any = false;
        var bounds = new Bounds();
        foreach (var filter in owner.GetComponentsInChildren<MeshFilter>(true))
        {
            var t = filter.transform;
            var renderer = filter.GetComponent<MeshRenderer>();
            if (filter.sharedMesh == null || renderer == null || (t != head && !Kept(t, head, keep))) continue;
            Vector3 scale = t.lossyScale;
            var part = new Part
            {
                Name = t.name,
                Mesh = filter.sharedMesh,
                Materials = renderer.sharedMaterials,
                Position = head.InverseTransformPoint(t.position),
                Rotation = inverse * t.rotation,
                Scale = new Vector3(scale.x / headScale.x, scale.y / headScale.y, scale.z / headScale.z),
                Face = t == head
            };
            kind.Parts.Add(part);
            // The eight corners of the mesh bounds, posed in head space.
            var local = part.Mesh.bounds;
            for (int corner = 0; corner < 8; corner++)
            {
                var offset = new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1);
                var point = part.Position + part.Rotation * Vector3.Scale(part.Scale, local.center + Vector3.Scale(local.extents, offset));
                if (!any) { bounds = new Bounds(point, Vector3.zero); any = true; }
                else bounds.Encapsulate(point);
            }
        }
        kind.Centre = bounds.center;
        // The largest side; a flat or empty copy still gets a usable size.
        kind.Size = Mathf.Max(0.01f, Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z)));
        return kind;
    }
}
