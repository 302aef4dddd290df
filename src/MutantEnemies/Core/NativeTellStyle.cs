/*
 * Builds brightened copies of a game line material taken from enemy or item prefabs. Source finds
 * the material, preferring the Ceiling Eye line, then mine trigger lines, then any enemy or item
 * that has either. A found material is kept for good, and a failed search is not repeated for 2 s
 * of real time. NewMaterial copies it, brightens the copy and registers it with
 * NativeTellScroller.
 */
using System;
using UnityEngine;

namespace Lorrato.MutantEnemies.Core
{
    internal static class NativeTellStyle
    {
        private static Material _source;
        private static float _nextSearch;
        private static Material Source()
        {
            if (_source != null) return _source;
            // The throttle uses real time, so it still advances while game time is paused or
            // scaled.
            if (Time.realtimeSinceStartup < _nextSearch) return null;
            _nextSearch = Time.realtimeSinceStartup + 2f;
            foreach (EnemySetup setup in REPOLib.Modules.Enemies.AllEnemies)
            {
                foreach (PrefabRef prefab in (setup?.spawnObjects ?? new System.Collections.Generic.List<PrefabRef>()))
                {
                    // The fragment must appear in the prefab name or the setup name. If a name is
                    // null, its lifted comparison is false, so a null name never causes the entry
                    // to be skipped.
                    if (prefab == null || (prefab.PrefabName?.IndexOf("Ceiling Eye", StringComparison.OrdinalIgnoreCase) < 0 && setup.name?.IndexOf("Ceiling Eye", StringComparison.OrdinalIgnoreCase) < 0)) continue;
                    CeilingEyeLine line = prefab.Prefab != null ? prefab.Prefab.GetComponentInChildren<CeilingEyeLine>(true) : null;
                    LineRenderer renderer = line != null ? line.GetComponent<LineRenderer>() : null;
                    if (Usable(renderer)) return _source = renderer.sharedMaterial;
                }
            }
            foreach (Item item in REPOLib.Modules.Items.AllItems)
            {
                // Only items whose name or prefab name contains "Mine" are tried in this pass. The
                // same null rule applies as above.
                if (item == null || item.prefab == null || (item.name?.IndexOf("Mine", StringComparison.OrdinalIgnoreCase) < 0 && item.prefab.PrefabName?.IndexOf("Mine", StringComparison.OrdinalIgnoreCase) < 0)) continue;
                ItemMine mine = item.prefab.Prefab != null ? item.prefab.Prefab.GetComponentInChildren<ItemMine>(true) : null;
                if (Usable(mine?.triggerLine)) return _source = mine.triggerLine.sharedMaterial;
            }
            // The fallback passes drop the name filters and take the first usable line of either
            // kind.
            foreach (EnemySetup setup in REPOLib.Modules.Enemies.AllEnemies)
                foreach (PrefabRef prefab in (setup?.spawnObjects ?? new System.Collections.Generic.List<PrefabRef>()))
                {
                    CeilingEyeLine line = prefab?.Prefab != null ? prefab.Prefab.GetComponentInChildren<CeilingEyeLine>(true) : null;
                    LineRenderer renderer = line != null ? line.GetComponent<LineRenderer>() : null;
                    if (Usable(renderer)) return _source = renderer.sharedMaterial;
                }
            foreach (Item item in REPOLib.Modules.Items.AllItems)
            {
                ItemMine mine = item != null && item.prefab != null && item.prefab.Prefab != null ? item.prefab.Prefab.GetComponentInChildren<ItemMine>(true) : null;
                if (Usable(mine?.triggerLine)) return _source = mine.triggerLine.sharedMaterial;
            }
            return null;
        }
        /// <summary>
        /// Returns true only when the renderer has a material whose shader exists and is supported
        /// on the current platform.
        /// </summary>
        private static bool Usable(LineRenderer line)
        {
            return line != null && line.sharedMaterial != null && line.sharedMaterial.shader != null && line.sharedMaterial.shader.isSupported;
        }
        internal static Material NewMaterial()
        {
            Material source = Source();
            // Returns null while no source has been found. Callers such as NativeElectricVisual
            // then fall back to another material.
            if (source == null) return null;
            Material material = new Material(source) { name = "Mutant native tell" };
            // Components above 1 make the copy brighter than the source's plain white. The copy is
            // set only where the material has the color property.
            Color bright = new Color(1.8f, 1.8f, 1.8f, 1f);
            if (material.HasProperty("_Color")) material.SetColor("_Color", bright);
            if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", bright);
            // The copy is handed to NativeTellScroller before it is returned.
            NativeTellScroller.Track(material);
            return material;
        }
    }
}
