/*
 * Finds the chef's two cleaver meshes by shared mesh name among every MeshFilter under the
 * tumbler's animator object, inactive ones included. Each becomes a Knife that also holds its
 * sleeve mesh, the blade's local direction and its reach along that direction. Construction throws
 * if either cleaver or its sleeve is missing.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Lorrato.MutantEnemies.Core
{
    /// <summary>The chef's two native cleaver meshes, their sleeves and the animator.</summary>
    internal sealed class SwitchbladeBlades
    {
        internal sealed class Knife
        {
            internal readonly MeshFilter Filter; internal readonly MeshRenderer Renderer;
            internal readonly MeshFilter Sleeve; internal readonly MeshRenderer SleeveRenderer;
            internal readonly Vector3 Axis; internal readonly float Length;
            internal Knife(MeshFilter filter)
            {
                Filter = filter; Renderer = filter.GetComponent<MeshRenderer>();
                // The search starts at the cleaver's parent and walks upward, so the first
                // MeshFilter found must be an arm_sleeve mesh.
                Sleeve = filter.transform.parent.GetComponentInParent<MeshFilter>(true);
                if (Sleeve == null || !Sleeve.sharedMesh.name.StartsWith("arm_sleeve", StringComparison.Ordinal))
                    throw new InvalidOperationException("Missing Chef sleeve for " + filter.name);
                SleeveRenderer = Sleeve.GetComponent<MeshRenderer>();
                var tip = filter.transform.childCount > 0 ? filter.transform.GetChild(0) : null;
                var bounds = filter.sharedMesh.bounds;
                // Axis points from the cleaver's origin to its first child, taken as the tip, or
                // else to the mesh bounds centre. A zero vector normalizes to zero, which sends it
                // to the fallback of up.
                Axis = (tip != null ? filter.transform.InverseTransformPoint(tip.position) : bounds.center).normalized;
                if (Axis.sqrMagnitude < 0.8f) Axis = Vector3.up;
                var e = bounds.extents;
                // This is the farthest reach of the bounds box along Axis: the centre's projection
                // plus the box's extent along that axis. Example: Axis up, centre y 0.1 and extent
                // y 0.15 give 0.25; the result never goes below 0.02.
                Length = Mathf.Max(0.02f, Vector3.Dot(bounds.center, Axis) + Mathf.Abs(Axis.x) * e.x + Mathf.Abs(Axis.y) * e.y + Mathf.Abs(Axis.z) * e.z);
            }
        }

        internal readonly Knife Left;
        internal readonly Knife Right;
        internal readonly Animator Animator;

        internal SwitchbladeBlades(EnemyTumbler chef)
        {
            var all = chef.enemyTumblerAnim.GetComponentsInChildren<MeshFilter>(true);
            Animator = chef.enemyTumblerAnim.GetComponent<Animator>();
            Left = Find("cleaver_L_TELL", all); Right = Find("cleaver_R_TELL", all);
        }

        private static Knife Find(string name, MeshFilter[] all)
        {
            return new Knife(Array.Find(all, f => f.sharedMesh != null && f.sharedMesh.name == name)
                ?? throw new InvalidOperationException("Missing native Chef cleaver " + name));
        }
    }
}
