/*
 * Holds the transforms and renderers of reusable faultline pieces. A segment has a wall flag, rock
 * and vein parts, and caches its last glow values so that FaultlineArt.Glow runs only when a value
 * moves more than 0.02. A tooth is just a root with its renderer.
 */
using Photon.Pun;
using UnityEngine;

namespace Lorrato.MutantEnemies.Core
{
    internal sealed class FaultlinePooledSegment
    {
        internal readonly bool Wall;
        internal readonly Transform Root;
        internal readonly Transform Rock;
        internal readonly MeshRenderer RockRenderer;
        internal readonly Transform Vein;
        internal readonly MeshRenderer VeinRenderer;
        /// <summary>
        /// A value of -1 means nothing has been written yet. Any heat more than 0.02 away from it
        /// is written on the next Glow.
        /// </summary>
        private float _rockHeat = -1f;
        private float _veinHeat = -1f;

        internal FaultlinePooledSegment(bool wall, Transform root, Transform rock, MeshRenderer rockRenderer,
                                        Transform vein, MeshRenderer veinRenderer)
        {
            Wall = wall;
            Root = root;
            Rock = rock;
            RockRenderer = rockRenderer;
            Vein = vein;
            VeinRenderer = veinRenderer;
        }

        /// <summary>Writes only changed part colours.</summary>
        internal void Glow(float rock, float vein)
        {
            // Changes of 0.02 or less are skipped, so a slow drift updates only in steps.
            if (Mathf.Abs(rock - _rockHeat) > .02f)
            {
                _rockHeat = rock;
                FaultlineArt.Glow(RockRenderer, rock);
            }
            if (Mathf.Abs(vein - _veinHeat) > .02f)
            {
                _veinHeat = vein;
                FaultlineArt.Glow(VeinRenderer, vein);
            }
        }

        /// <summary>Forces the next Glow call to write both colours again.</summary>
        internal void ResetGlow() { _rockHeat = _veinHeat = -1f; }
    }

    /// <summary>
    /// Bare pair of a pooled tooth's root transform and its renderer.
    /// </summary>
    internal sealed class FaultlinePooledTooth
    {
        internal readonly Transform Root;
        internal readonly MeshRenderer Renderer;
        internal FaultlinePooledTooth(Transform root, MeshRenderer renderer) { Root = root; Renderer = renderer; }
    }
}
