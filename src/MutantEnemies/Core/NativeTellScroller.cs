/*
 * Scrolls the main texture of every tracked material sideways, by two units per second of game
 * time, from one hidden host object that persists across scenes and is created on the first Track
 * call. Destroyed materials are dropped during the update.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Lorrato.MutantEnemies.Core {
    internal sealed class NativeTellScroller : MonoBehaviour {
        private static readonly List<Material> Materials = new();
        private static NativeTellScroller _instance;

        internal static void Track(Material material) {
            if (_instance == null) {
                var host = new GameObject("Mutant native tell scroller");
                DontDestroyOnLoad(host);
                host.hideFlags = HideFlags.HideAndDontSave;
                _instance = host.AddComponent<NativeTellScroller>();
            }
            Materials.Add(material);
        }
        private void Update() {
            var offset = new Vector2(Time.time * 2f, 0f);
            // Walks backwards so that RemoveAt does not shift entries not yet visited; the offset
            // is absolute, so a material tracked twice gets the same value.
            for (var i = Materials.Count - 1; i >= 0; i--) {
                if (Materials[i] == null) Materials.RemoveAt(i);
                else Materials[i].mainTextureOffset = offset;
            }
        }
    }
}
