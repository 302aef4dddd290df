/*
 * Fits decorative armor onto an enemy's existing model and then drives the armor's visibility and
 * emission glow. The constructor scans every transform under the animation root once. It matches
 * transform names by tokens through ContainsAll. It then places each piece with AttachPiece, sized
 * and offset from the matched mesh's bounds. AttachPiece records the piece, its renderer and a
 * text line that DescribeAnchors joins. Gauntlets on the arm pose meshes become pose links, and
 * SyncPoseLinks shows or hides each one to follow its mesh. While attached, Animate runs each
 * frame. ApplyActive toggles every piece, and Dispose deactivates and destroys them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Lorrato.MutantEnemies.Core
{
    /// <summary>
    /// Hercules' visible armor: a laurel crown, a belted waist, TitanPauldron shoulder plates and
    /// PowerGauntlet fists.
    ///
    /// Only the game's *_straight/*_bent arm meshes are tracked as pose links; every piece is
    /// parented to a transform of the game model and placed by local offset, so the game's own
    /// parts are never reparented.
    /// </summary>
    internal sealed class HerculesModelRig
    {
        /// <summary>
        /// Root of the name scan and the space used to judge arm side: the anim's transform, else
        /// the enemy's, else null (then nothing is found).
        /// </summary>
        private readonly Transform _animRoot;
        private readonly List<GameObject> _parts = new List<GameObject>();
        private readonly List<Renderer> _renderers = new List<Renderer>();
        /// <summary>
        /// Each entry holds a gauntlet, the renderer of the pose mesh it sits on and that mesh's
        /// transform, so SyncPoseLinks can mirror the mesh's visibility.
        /// </summary>
        private readonly List<(GameObject Obj, Renderer Rend, Transform BoneTx)> _poseLinks = new List<(GameObject Obj, Renderer Rend, Transform BoneTx)>();
        private readonly List<string> _anchorReport = new List<string>();
        /// <summary>
        /// One block is reused: Animate sets its emission colour and pushes it to every tracked
        /// renderer.
        /// </summary>
        private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
        private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

        /// <summary>
        /// Starts false, so the constructor's ApplyActive(true) passes the early return and really
        /// activates the pieces.
        /// </summary>
        private bool _attached;
        /// <summary>
        /// Accumulated time that feeds the breathing sine; it only advances while attached.
        /// </summary>
        private float _phase;

        internal HerculesModelRig(EnemyValuableThrowerAnim anim, Enemy enemy)
        {
            _animRoot = anim != null ? anim.transform :
                enemy != null ? enemy.transform : null;

            // Fallback anchor when no head or body transform is matched by name.
            Transform head = enemy != null && enemy.CenterTransform != null ? enemy.CenterTransform : _animRoot;
            // Includes inactive children, so pose meshes hidden at construction time are still
            // found; the array is captured once, before any piece is added.
            var all = _animRoot != null ? _animRoot.GetComponentsInChildren<Transform>(true) : Array.Empty<Transform>();

            // Returns the first transform in hierarchy order whose name holds every token and that
            // carries a mesh; the bone helper below returns the first name match whether or not it
            // has a mesh. Both skip anything named with the "Hercules " prefix, which AttachPiece
            // gives to every armor piece.
            MeshFilter meshPiece(params string[] tokens)
            {
                for (int i = 0; i < all.Length; i++)
                {
                    var t = all[i];
                    if (t == null || t.name.StartsWith("Hercules ", StringComparison.Ordinal) || !ContainsAll(t.name, tokens)) continue;
                    var mf = t.GetComponent<MeshFilter>();
                    if (mf != null && mf.sharedMesh != null) return mf;
                }
                return null;
            }
            Transform bone(params string[] tokens)
            {
                for (int i = 0; i < all.Length; i++)
                {
                    var t = all[i];
                    if (t == null || t.name.StartsWith("Hercules ", StringComparison.Ordinal)) continue;
                    if (ContainsAll(t.name, tokens)) return t;
                }
                return null;
            }

            // ------- laurel crown (heroic) -------
            var headMesh = meshPiece("mesh", "head") ?? meshPiece("head");
            // With no head mesh, falls back to a "head" bone, then the anim root, then the centre
            // transform.
            Transform headTx = headMesh != null ? headMesh.transform : (bone("head") ?? _animRoot ?? head);
            if (headMesh != null && headMesh.sharedMesh != null)
            {
                Bounds hb = headMesh.sharedMesh.bounds;
                // Scale follows head width, clamped to 1.15..1.4; e.g. extents x 0.2, z 0.18 give
                // 0.18 / 0.165 * 0.96 ≈ 1.05, which clamps up to 1.15.
                float hs = Mathf.Clamp(Mathf.Min(hb.extents.x, hb.extents.z) / 0.165f * 0.96f, 1.15f, 1.4f);
                // Bounds are in the mesh's local space, matching the crown's parent, so it sits
                // 38% of the half-height above the mesh centre.
                var local = hb.center + new Vector3(0f, hb.extents.y * 0.38f, hb.extents.z * 0.01f);
                AttachPiece("LaurelCrown", headTx, local, Quaternion.Euler(-10f, 0f, 0f), Vector3.one * hs, "Head");
            }
            else if (headTx != null)
            {
                // No head mesh: a fixed offset and a larger fixed scale are used instead.
                AttachPiece("LaurelCrown", headTx, new Vector3(0f, 0.22f, 0.02f), Quaternion.Euler(-12f, 0f, 0f), Vector3.one * 1.45f, "HeadFallback");
            }

            // ------- hero belt -------
            var bodyMesh = meshPiece("mesh", "body") ?? meshPiece("body");
            Transform bodyTx = bodyMesh != null ? bodyMesh.transform : (bone("body") ?? head);
            if (bodyMesh != null && bodyMesh.sharedMesh != null)
            {
                Bounds bb = bodyMesh.sharedMesh.bounds;
                // Each axis is scaled separately from the body bounds; e.g. extents x 0.2 give 0.2
                // / 0.155 * 0.97 ≈ 1.25, and extents y 0.3 give 0.3 / 0.24 * 0.92 = 1.15.
                float bs = Mathf.Clamp(bb.extents.x / 0.155f * 0.97f, 0.9f, 2f);
                float bz = Mathf.Clamp(bb.extents.z / 0.155f * 0.97f, 0.9f, 2f);
                float by = Mathf.Clamp(bb.extents.y / 0.24f * 0.92f, 0.85f, 1.6f);
                // Lowered 16% of the body's half-height below its centre.
                var local = bb.center + new Vector3(0f, -bb.extents.y * 0.16f, 0f);
                AttachPiece("HeroBelt", bodyTx, local, Quaternion.identity, new Vector3(bs, by, bz), "Torso");
            }
            else if (bodyTx != null)
            {
                AttachPiece("HeroBelt", bodyTx, new Vector3(0f, 0.02f, 0f), Quaternion.identity, Vector3.one * 1.18f, "TorsoFallback");
            }

            // ------- arms: a TitanPauldron on the arm bone, a PowerGauntlet on each straight and bent mesh -------
            var armL = bone("arm", "l");
            var armR = bone("arm", "r");
            // Single-character side tokens must be delimited (see ContainsAll), case-insensitive.
            var strL = meshPiece("arm", "l", "straight");
            var bentL = meshPiece("arm", "l", "bent");
            var strR = meshPiece("arm", "r", "straight");
            var bentR = meshPiece("arm", "r", "bent");
            // With no arm bone found, the pauldron anchors to the body transform or the head
            // fallback.
            AttachArmArmor("L", true, armL ?? bodyTx ?? head, strL, bentL);
            AttachArmArmor("R", false, armR ?? bodyTx ?? head, strR, bentR);
            // Diagnostic report: every mesh the matcher saw, whether it is active and whether its
            // renderer is enabled.
            var meshScan = all
                .Where(t => t != null && !t.name.StartsWith("Hercules ", StringComparison.Ordinal))
                .Select(t => new { t, mf = t.GetComponent<MeshFilter>() })
                .Where(x => x.mf != null && x.mf.sharedMesh != null)
                .Select(x =>
                {
                    var b = x.mf.sharedMesh.bounds;
                    var r = x.t.GetComponent<Renderer>();
                    return $"{x.t.name}(act={x.t.gameObject.activeInHierarchy},ren={r?.enabled},lp={x.t.localPosition:F2},c={b.center:F2},s={b.size:F2})";
                });
            // One summary line listing every mesh seen, with its active state, renderer enabled
            // flag, local position and bounds.
            _anchorReport.Add("Meshes: " + string.Join("; ", meshScan));

            // Visible by default.
            ApplyActive(true);
            Animate(0f, false, false, false);
        }

        /// <summary>
        /// Adds one pauldron on the arm bone. It adds one gauntlet per pose mesh found and
        /// registers each as a pose link. When the straight mesh is null and no bent mesh exists,
        /// it adds a single static gauntlet on the bone.
        /// </summary>
        private void AttachArmArmor(string sideTag, bool isLeft, Transform armBone, MeshFilter straightMesh, MeshFilter bentMesh)
        {
            if (armBone == null) return;

            // Side sign comes first from the straight mesh's bounds centre x (if beyond 0.01).
            // Next it comes from the bone's x in anim-root space (if beyond 0.005). Otherwise it
            // is -1 for left and +1 for right.
            float side;
            if (straightMesh != null && straightMesh.sharedMesh != null && Mathf.Abs(straightMesh.sharedMesh.bounds.center.x) > 0.01f)
                side = Mathf.Sign(straightMesh.sharedMesh.bounds.center.x);
            else if (_animRoot != null && Mathf.Abs(_animRoot.InverseTransformPoint(armBone.position).x) > 0.005f)
                side = Mathf.Sign(_animRoot.InverseTransformPoint(armBone.position).x);
            else
                side = isLeft ? -1f : 1f;

            // Pauldrons on the negative side are turned 180° about Y; both keep the same 10° roll.
            bool clear = side > 0f;
            Vector3 pauldronLocal = Vector3.zero;
            float pauldronSize = 0.8f;
            if (straightMesh != null && straightMesh.sharedMesh != null)
            {
                Bounds b = straightMesh.sharedMesh.bounds;
                // Placed just below the top of the straight mesh's bounds, nudged 0.02 toward its
                // side.
                pauldronLocal = new Vector3(side * 0.02f, b.max.y - 0.025f, b.center.z);
                // Size is clamped to a narrow 0.72..0.86; without a straight mesh it stays 0.8 at
                // the bone origin.
                pauldronSize = Mathf.Clamp(Mathf.Max(b.extents.x, b.extents.z) / 0.095f * 0.78f, 0.72f, 0.86f);
            }
            // The offset comes from mesh space while the pauldron is parented to the bone, so the
            // mesh's localPosition is added as a shift.
            if (straightMesh != null && straightMesh.transform != armBone)
                pauldronLocal += straightMesh.transform.localPosition;

            var clearRot = clear ? Quaternion.Euler(0f, 0f, 10f) : Quaternion.Euler(0f, 180f, 10f);
            AttachPiece("TitanPauldron", armBone, pauldronLocal, clearRot, Vector3.one * pauldronSize, "Pauldron" + sideTag);

            if (straightMesh != null && straightMesh.sharedMesh != null)
            {
                Bounds b = straightMesh.sharedMesh.bounds;
                // Fist width follows the thinner of the x/z extents, clamped 0.78..0.96; the
                // height scale is fixed at 0.95.
                float fist = Mathf.Clamp(Mathf.Min(b.extents.x, b.extents.z) / 0.088f * 0.86f, 0.78f, 0.96f);
                // Sits 34% of the mesh height up from its bottom, nudged 0.015 outward and 0.01
                // along z.
                Vector3 gauntletLocal = new Vector3(b.center.x + side * 0.015f, b.min.y + b.size.y * 0.34f, b.center.z + 0.01f);

                var straightGauntlet = AttachPiece("PowerGauntlet", straightMesh.transform, gauntletLocal, Quaternion.identity,
                    new Vector3(fist, 0.95f, fist), "Gauntlet" + sideTag + "_Straight");
                _poseLinks.Add((straightGauntlet.gameObject, straightMesh.GetComponent<Renderer>(), straightMesh.transform));
            }

            if (bentMesh != null && bentMesh.sharedMesh != null)
            {
                Bounds bentBounds = bentMesh.sharedMesh.bounds;
                // The bent pose measures x/y instead of x/z and is tilted 85° about X. Its scale
                // is clamped 0.82..1.02 and it is pushed 35% of the half-depth along z.
                float bentFist = Mathf.Clamp(Mathf.Min(bentBounds.extents.x, bentBounds.extents.y) / 0.092f * 0.86f, 0.82f, 1.02f);
                Vector3 bentLocal = new Vector3(
                    bentBounds.center.x,
                    bentBounds.center.y,
                    bentBounds.center.z + bentBounds.extents.z * 0.35f);
                var bentGauntlet = AttachPiece("PowerGauntlet", bentMesh.transform, bentLocal, Quaternion.Euler(85f, 0f, 0f),
                    new Vector3(bentFist, 0.92f, bentFist), "Gauntlet" + sideTag + "_Bent");
                _poseLinks.Add((bentGauntlet.gameObject, bentMesh.GetComponent<Renderer>(), bentMesh.transform));
            }
            else if (straightMesh == null)
            {
                // No pose meshes at all: fall back to a static gauntlet on the bone.
                AttachPiece("PowerGauntlet", armBone, new Vector3(0f, -0.26f, 0f), Quaternion.identity, Vector3.one * 1.15f, "Gauntlet" + sideTag + "_Fallback");
            }
        }

        /// <summary>Parent an armor piece to a game transform and place it by local offset.
        /// `localPos` is expressed in the parent's local space.</summary>
        private Transform AttachPiece(string partName, Transform parent, Vector3 localPos, Quaternion localRot, Vector3 localScale, string slotLabel)
        {
            // The name set below carries the "Hercules " prefix that every scan here skips.
            var piece = HerculesArt.Piece(partName, parent);
            piece.name = "Hercules " + slotLabel + " (" + partName + ")";
            piece.localPosition = localPos;
            piece.localRotation = localRot;
            piece.localScale = localScale;
            _parts.Add(piece.gameObject);
            var rend = piece.GetComponent<Renderer>();
            if (rend != null) _renderers.Add(rend);
            // Uses parent.name, so callers must pass a non-null parent; each call site checks its
            // anchor first.
            _anchorReport.Add($"{slotLabel}->'{parent.name}'@({localPos.x:F2},{localPos.y:F2},{localPos.z:F2}) s=({localScale.x:F2},{localScale.y:F2},{localScale.z:F2})");
            return piece;
        }

        /// <summary>Case-insensitive mesh-name matcher. A single-character token must be delimited
        /// by spaces or underscores instead of matching as a plain substring.</summary>
        private static bool ContainsAll(string source, params string[] tokens)
        {
            // Example: "Arm_R_Bent" lowers to "arm_r_bent", where "arm" and "bent" match as
            // substrings and "r" matches as "_r_". An empty token list returns true.
            string lower = source.ToLowerInvariant();
            for (int i = 0; i < tokens.Length; i++)
            {
                string token = tokens[i];
                if (token.Length == 1)
                {
                    // A single letter needs a leading delimiter, so "r_arm" fails for "r" while
                    // "arm_r" passes by EndsWith.
                    if (!lower.Contains(" " + token + " ") && !lower.EndsWith(" " + token)
                        && !lower.Contains("_" + token + "_") && !lower.EndsWith("_" + token))
                        return false;
                }
                else if (!lower.Contains(token))
                    return false;
            }
            return true;
        }

        internal int PartCount => _parts.Count;
        /// <summary>
        /// Counts colliders on inactive children too.
        /// </summary>
        internal int ColliderCount => _parts.Sum(p => p != null ? p.GetComponentsInChildren<Collider>(true).Length : 0);

        internal string DescribeAnchors()
        {
            return string.Join(" | ", _anchorReport);
        }

        internal void ApplyActive(bool active)
        {
            // Repeated calls with the same value do nothing, which also keeps the pose links
            // unsynced in that case.
            if (_attached == active) return;
            _attached = active;
            for (int i = 0; i < _parts.Count; i++)
                if (_parts[i] != null) _parts[i].SetActive(active);
            // Snap pose links to their current state right away.
            SyncPoseLinks();
        }

        /// <summary>Each gauntlet is shown only while the rig is attached and its arm mesh is active,
        /// its renderer (if any) is enabled and its scale is not collapsed, so only the gauntlet of
        /// the pose actually shown is drawn.</summary>
        private void SyncPoseLinks()
        {
            for (int i = 0; i < _poseLinks.Count; i++)
            {
                var (gauntlet, mesh, meshTx) = _poseLinks[i];
                if (gauntlet == null) continue;
                // A pose mesh counts as shown only if it is active, its renderer is missing or
                // enabled, and its world scale length exceeds 0.02 (0.0004 squared).
                bool armed = _attached && meshTx != null && meshTx.gameObject.activeInHierarchy
                             && (mesh == null || mesh.enabled) && meshTx.lossyScale.sqrMagnitude > 0.0004f;
                // SetActive is called only when the state changes.
                if (gauntlet.activeSelf != armed) gauntlet.SetActive(armed);
            }
        }

        /// <summary>Breathing emission glow; faster and brighter while carrying, winding up or
        /// leaping, with an amber tint during windup and leap.</summary>
        internal void Animate(float dt, bool carrying, bool windup, bool leaping)
        {
            // While detached the phase does not advance, so the glow resumes from where it
            // stopped.
            if (!_attached) return;
            // Synced every frame so gauntlets follow the game swapping between straight and bent
            // arm meshes.
            SyncPoseLinks();
            _phase += dt;
            // Leaping takes priority over windup, and windup over carrying. The rates are 11, 9, 6
            // and 2.8 rad/s, so idle breathing has a period of about 2.24 s and leaping about 0.57
            // s.
            float breathe = 0.5f + 0.5f * Mathf.Sin(_phase * (leaping ? 11f : windup ? 9f : carrying ? 6f : 2.8f));
            // Intensity ranges: idle 0.45–0.59, carrying 1.25–1.60, windup 1.95–2.50, leaping
            // 2.25–2.80.
            float intensity = leaping ? 2.25f + 0.55f * breathe : windup ? 1.95f + 0.55f * breathe
                              : carrying ? 1.25f + 0.35f * breathe : 0.45f + 0.14f * breathe;
            // The amber tint works out to about (1, 0.874, 0.766) before intensity scales it.
            Color tint = leaping || windup ? Color.Lerp(Color.white, new Color(1f, 0.72f, 0.48f), 0.45f) : Color.white;
            _block.SetColor(EmissionColorId, tint * intensity);
            for (int i = 0; i < _renderers.Count; i++)
                if (_renderers[i] != null) _renderers[i].SetPropertyBlock(_block);
        }

        /// <summary>
        /// Pieces are deactivated before being destroyed, and the lists are cleared. After this,
        /// ApplyActive loops over nothing and Animate returns early because _attached stays false.
        /// </summary>
        internal void Dispose()
        {
            ApplyActive(false);
            for (int i = 0; i < _parts.Count; i++)
                if (_parts[i] != null) UnityEngine.Object.Destroy(_parts[i]);
            _parts.Clear();
            _renderers.Clear();
            _poseLinks.Clear();
        }
    }
}
