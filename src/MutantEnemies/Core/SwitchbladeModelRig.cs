/*
 * Puts forged cleaver meshes over a chef's two blade renderers and a crest on its hat or head,
 * hiding the original blade meshes while the rig is shown. The constructor records each blade's
 * prior forceRenderingOff, attaches and registers the pieces, then activates them and sets an
 * initial glow. ApplyActive toggles the pieces and blade visibility together. Pulse drives
 * emission only while active, and Dispose restores the blades before destroying the pieces.
 */
using UnityEngine;

namespace Lorrato.MutantEnemies.Core
{
    // Decorative forged-steel rig: painted cleavers over the existing blade
    // renderers and a chef crest on the hat or head. The original blade
    // renderers are hidden while the rig is attached and restored afterwards.
    internal sealed class SwitchbladeModelRig
    {
        readonly SwitchbladeBlades _blades;
        /// <summary>
        /// Hidden state the blades had before the rig, so turning the rig off restores it instead
        /// of forcing the blades visible.
        /// </summary>
        readonly bool _oldLeft, _oldRight;
        bool _attached;
        readonly System.Collections.Generic.List<GameObject> _parts =
            new System.Collections.Generic.List<GameObject>();
        readonly System.Collections.Generic.List<Renderer> _renderers =
            new System.Collections.Generic.List<Renderer>();
        readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
        static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

        /// <summary>
        /// Reads both blade renderers directly, so both must exist here. ApplyActive must follow
        /// the attach calls to reach the new pieces, and Pulse must follow ApplyActive because
        /// Pulse does nothing while detached.
        /// </summary>
        internal SwitchbladeModelRig(EnemyTumbler chef, SwitchbladeBlades blades)
        {
            _blades = blades;
            _oldLeft = blades.Left.Renderer.forceRenderingOff;
            _oldRight = blades.Right.Renderer.forceRenderingOff;

            AttachCleaver(blades.Left, "ForgedCleaverL");
            AttachCleaver(blades.Right, "ForgedCleaverR");
            AttachCrest(chef);
            ApplyActive(true);
            Pulse(0.45f);
        }

        void AttachCleaver(SwitchbladeBlades.Knife knife, string label)
        {
            var go = SwitchbladeArt.Piece("ForgedCleaver", knife.Filter.transform).gameObject;
            go.name = "Switchblade " + label;
            var axis = knife.Axis;
            // Turns the cleaver's up axis onto the knife axis, then shifts it by 45% of the mesh
            // centre's offset across that axis: centre (0.1, 0.5, 0) with axis up gives side (0.1,
            // 0, 0) and position (0.045, 0, 0).
            go.transform.localRotation = Quaternion.FromToRotation(Vector3.up, axis);
            var center = knife.Filter.sharedMesh != null ? knife.Filter.sharedMesh.bounds.center : Vector3.zero;
            var side = center - axis * Vector3.Dot(center, axis);
            go.transform.localPosition = side * 0.45f;
            // Length 0.5 gives scale 0.64; length 1 gives 1.28, clamped to 0.95; width and depth
            // are then narrowed slightly.
            var scale = Mathf.Clamp(knife.Length * 1.28f, 0.22f, 0.95f);
            go.transform.localScale = new Vector3(scale * 0.88f, scale, scale * 0.95f);
            Register(go);
        }

        void AttachCrest(EnemyTumbler chef)
        {
            Transform head = chef.hatTransform != null ? chef.hatTransform
                : chef.headTransform;
            // With neither transform set there is no crest, but the cleavers stay attached.
            if (head == null) { return; }
            var crest = SwitchbladeArt.Piece("ChefCrest", head).gameObject;
            var headMesh = head.GetComponentInChildren<MeshFilter>(true);
            float scale = 0.2f; Vector3 localOffset = Vector3.zero;
            if (headMesh != null && headMesh.sharedMesh != null)
            {
                var b = headMesh.sharedMesh.bounds;
                // The widest horizontal half-extent sets the size: 0.2 gives 0.216, clamped to
                // 0.12..0.36. With no head mesh the defaults of 0.2 and zero offset remain.
                scale = Mathf.Clamp(Mathf.Max(b.extents.x, b.extents.z) * 1.08f,
                    0.12f, 0.36f);
                // A mesh on the head transform itself uses its bounds centre lowered by 35% of the
                // half height; a child mesh's centre is carried through world space into head
                // space and lowered 0.04.
                localOffset = headMesh.transform == head ? b.center
                    - Vector3.up * (b.extents.y * 0.35f)
                    : head.InverseTransformPoint(headMesh.transform.TransformPoint(b.center))
                      - Vector3.up * 0.04f;
            }
            crest.transform.localPosition = localOffset;
            crest.transform.localRotation = Quaternion.identity;
            crest.transform.localScale = Vector3.one * scale;
            Register(crest);
        }

        void Register(GameObject go)
        {
            _parts.Add(go);
            var rend = go.GetComponent<Renderer>();
            if (rend != null) { _renderers.Add(rend); }
        }

        /// <summary>
        /// Repeated calls with the same value return early, so Dispose after a deactivation changes
        /// nothing twice.
        /// </summary>
        internal void ApplyActive(bool active)
        {
            if (_attached == active) { return; }
            _attached = active;
            if (_blades.Left.Renderer != null)
            {
                // Keep prefab ownership of the original colliders, but avoid
                // showing an old blade floating inside the painted cleaver.
                _blades.Left.Renderer.forceRenderingOff = active || _oldLeft;
            }
            if (_blades.Right.Renderer != null)
            {
                _blades.Right.Renderer.forceRenderingOff = active || _oldRight;
            }
            for (int i = 0; i < _parts.Count; i++)
            {
                if (_parts[i] != null) { _parts[i].SetActive(active); }
            }
        }

        internal void Pulse(float emissionIntensity)
        {
            if (!_attached) { return; }
            // The property block sets emission per renderer and leaves the shared forged material
            // unchanged; intensity is clamped to 0.2..2.8.
            _block.SetColor(EmissionColorId, Color.white *
                Mathf.Clamp(emissionIntensity, 0.2f, 2.8f));
            for (int i = 0; i < _renderers.Count; i++)
            {
                if (_renderers[i] != null) { _renderers[i].SetPropertyBlock(_block); }
            }
        }

        internal void Dispose()
        {
            // Deactivating first restores the blades' original visibility before the pieces are
            // destroyed.
            ApplyActive(false);
            for (int i = 0; i < _parts.Count; i++)
            {
                if (_parts[i] != null) { UnityEngine.Object.Destroy(_parts[i]); }
            }
            _parts.Clear(); _renderers.Clear();
        }
    }
}
