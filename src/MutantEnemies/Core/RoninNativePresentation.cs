/*
 * Presents a charging fusion enemy whose charge runs through numbered phases. RedlineSamurai sits
 * beside a RedlineFusion and is driven by Bind, Begin, Aim, Dash, End and Cancel: it leans and
 * lowers the animator's transform, keeps a RedlineCutField warning line during aiming and spawns
 * RedlineEcho afterimages during phase 2. RedlineCutField reuses a pool of stamp segments, laid
 * out along a ground-probed preview line or a recorded trail of points, and Slash turns them into
 * a fired, fading cut. Harmony patches apply the animator flags after EnemyRunnerAnim.Update and
 * mute its native slash and grunt sounds while a charge is active. Bind must run before Begin,
 * which reads the bound source and runner.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Lorrato.MergedEnemyMod;
using UnityEngine;

namespace Lorrato.MutantEnemies.Core
{
    /// <summary>
    /// Restores the pose captured in Begin whenever the charge stops, is disabled or is cancelled,
    /// so posing never drifts between charges.
    /// </summary>
    public sealed class RedlineSamurai : MonoBehaviour
    {
        private RedlineFusion _source;
        private EnemyRunner _runner;
        /// <summary>
        /// Set only when the animator transform is neither the fusion's own transform nor an
        /// ancestor of its Body; otherwise it stays null and no posing or echoes happen.
        /// </summary>
        private Transform _visual;
        private Vector3 _basePosition;
        private Quaternion _baseRotation;
        /// <summary>
        /// True while _basePosition and _baseRotation hold a captured rest pose that Cancel must
        /// restore.
        /// </summary>
        private bool _posed;
        private bool _dash;
        /// <summary>
        /// _wall and _endTime drive the decaying recoil lean in phase 3.
        /// </summary>
        private bool _wall;
        private double _endTime;
        private double _nextEcho;
        private readonly List<GameObject> _echoes = new List<GameObject>();
        internal RedlineCutField Warning { get; private set; }

        internal void Bind(RedlineFusion source, EnemyRunner runner)
        {
            _source = source;
            _runner = runner;
            Transform animator = runner.animator.transform;
            if (animator != source.transform && (source.Body == null || !source.Body.transform.IsChildOf(animator)))
                _visual = animator;
        }

        internal void Begin(Vector3 origin, Vector3 direction, double time)
        {
            // Cancel first restores the previous rest pose, so a still-leaning visual is never
            // captured as the new base.
            Cancel();
            _dash = false;
            _wall = false;
            if (_visual != null)
            {
                _basePosition = _visual.localPosition;
                _baseRotation = _visual.localRotation;
                _posed = true;
            }
            Warning = new GameObject("Ronin iai direction preview").AddComponent<RedlineCutField>();
            Warning.Preview(_source, origin, direction, time);
            NativeSounds.Play(NativeSounds.Variant("ronin.draw", () => _runner.animator.sfxMoveShort, .7f, .55f), origin);
            NativeSounds.Play(NativeSounds.Variant("ronin.breath", () => _runner.animator.sfxAttackGrunt, .72f, .38f), origin);
        }

        internal void Aim(Vector3 origin, Vector3 direction, double time)
        {
            // Does nothing once Dash or End has removed the warning.
            if (Warning != null) Warning.Preview(_source, origin, direction, time);
        }

        internal void Dash()
        {
            // Guards against repeated calls replaying the step and slash sounds.
            if (_dash) return;
            _dash = true;
            // Setting the echo time to now makes the first afterimage spawn on the next LateUpdate
            // in phase 2.
            _nextEcho = World.Now;
            if (Warning != null) UnityEngine.Object.Destroy(Warning.gameObject);
            Warning = null;
            NativeSounds.Play(NativeSounds.Variant("ronin.step", () => _runner.animator.sfxFootstepFast, .85f, .8f), _runner.feetTransform.position);
            NativeSounds.Play(NativeSounds.Variant("ronin.draw-slash", () => _runner.animator.sfxAttackSlash, 1.22f, .9f), _runner.feetTransform.position);
        }

        internal void End(bool wall)
        {
            if (Warning != null) UnityEngine.Object.Destroy(Warning.gameObject);
            Warning = null;
            // The pose itself is left in place; LateUpdate cancels it once ChargePhase returns to
            // 0.
            _wall = wall;
            _endTime = World.Now;
            NativeSounds.Play(NativeSounds.Variant(wall ? "ronin.wall" : "ronin.stop",
                () => wall ? _runner.animator.sfxHurt : _runner.animator.sfxFootstepSlow, .75f, .75f), _runner.feetTransform.position);
        }

        internal void AnimatorPose()
        {
            // Runs from the postfix after the native animator update each frame, so these flags
            // override whatever that update set.
            if (_source == null || _source.ChargePhase == 0 || !_source.Living || _source.Stunned) return;
            // Reads the private animator field by reflection on every call.
            if (AccessTools.Field(typeof(EnemyRunnerAnim), "animator").GetValue(_runner.animator) is Animator animator)
            {
                animator.SetBool("moving", false);
                animator.SetBool("seeking", _source.ChargePhase == 1);
                animator.SetBool("attacking", _source.ChargePhase == 2);
            }
            // The hurt collider is switched off every frame the charge is active.
            _runner.hurtCollider.gameObject.SetActive(false);
        }

        private void LateUpdate()
        {
            if (_source == null) return;
            // Cancel is cheap to repeat because it clears _posed and the lists on its first run.
            if (!_source.Living || _source.Stunned || _source.ChargePhase == 0) { Cancel(); return; }
            if (_posed && _visual != null)
            {
                // Phase 1 leans 12 degrees, phase 2 leans 18; phase 3 after a wall hit starts at
                // -10 and decays as exp(-9t), so 0.1 s later it is about -4.07 degrees.
                float lean = _source.ChargePhase == 1 ? 12f :
                    _source.ChargePhase == 2 ? 18f :
                    (_wall ? -10f * Mathf.Exp(-(float)(World.Now - _endTime) * 9f) : 0f);
                // The offset is added to the captured base each frame rather than to the current
                // position, so it never accumulates; phase 3 drops 0.05 and the others 0.13.
                _visual.localPosition = _basePosition + Vector3.down * (_source.ChargePhase == 3 ? .05f : .13f);
                _visual.localRotation = _baseRotation * Quaternion.Euler(lean, 0f, 0f);
            }
            // Afterimages destroy themselves on their own timer, leaving null entries that are
            // pruned here.
            _echoes.RemoveAll(echo => echo == null);
            if (_source.ChargePhase == 2 && World.Now >= _nextEcho)
            {
                // One afterimage every 0.13 s at most, and no more than three alive at once.
                _nextEcho = World.Now + .13;
                if (_visual != null && _echoes.Count < 3) _echoes.Add(RedlineEcho.Create(_visual));
            }
        }

        internal void Cancel()
        {
            if (Warning != null)
            {
                // Destroy is deferred to the end of the frame, so the object is also deactivated
                // to hide it at once.
                Warning.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(Warning.gameObject);
            }
            Warning = null;
            foreach (GameObject echo in _echoes) if (echo != null) UnityEngine.Object.Destroy(echo);
            _echoes.Clear();
            if (_posed && _visual != null) { _visual.localPosition = _basePosition; _visual.localRotation = _baseRotation; }
            _posed = false;
            _dash = false;
        }

        private void OnDisable() => Cancel();
    }

    public sealed class RedlineCutField : MonoBehaviour
    {
        private RedlineFusion _source;
        private double _time;
        private bool _preview;
        private bool _fired;
        /// <summary>
        /// Stamps are created on demand and never removed; StampCount says how many leading entries
        /// are in use, and HideUnused hides the rest.
        /// </summary>
        private readonly List<(Transform root,Transform cut,Transform a,Transform b,Transform sliceA,Transform sliceB,Transform shard)> _stamps =
            new List<(Transform,Transform,Transform,Transform,Transform,Transform,Transform)>();
        /// <summary>
        /// Fixed buffer of 32 hits for the non-allocating sphere cast in Preview.
        /// </summary>
        private readonly RaycastHit[] _hits = new RaycastHit[32];
        internal int StampCount { get; private set; }
        internal bool Fired => _fired;

        private void Stamp(int index, Vector3 point, Vector3 direction)
        {
            // Grows the pool up to index; slash and shard pieces start hidden and are only shown
            // by Slash.
            while (_stamps.Count <= index)
            {
                Transform root = new GameObject("Ronin cut segment").transform;
                root.SetParent(transform, false);
                Transform cut = RedlineArt.Piece("Cut", root);
                Transform a = RedlineArt.Piece("Boundary", root);
                Transform b = RedlineArt.Piece("Boundary", root);
                Transform sliceA = RedlineArt.Piece("Slash", root);
                Transform sliceB = RedlineArt.Piece("Slash", root);
                Transform shard = RedlineArt.Piece("Shard", root);
                sliceA.gameObject.SetActive(false); sliceB.gameObject.SetActive(false); shard.gameObject.SetActive(false);
                _stamps.Add((root, cut, a, b, sliceA, sliceB, shard));
            }
            var stamp = _stamps[index];
            stamp.root.gameObject.SetActive(true);
            stamp.root.position = point;
            // A near-zero direction falls back to world forward so LookRotation gets a usable
            // vector.
            if (direction.sqrMagnitude < .001f) direction = Vector3.forward;
            Vector3 side = Vector3.Cross(Vector3.up, direction).normalized;
            // The up vector is perpendicular to both the direction and its sideways axis, so a
            // level direction gives an upright segment.
            stamp.root.rotation = Quaternion.LookRotation(direction.normalized, Vector3.Cross(direction, side).normalized);
            float width = ReworkRules.TrailHalfWidth;
            stamp.a.localPosition = Vector3.left * width;
            stamp.b.localPosition = Vector3.right * width;
            // Each boundary marker is hidden if the line from the centre to it, 0.12 above the
            // ground, is blocked by anything outside the fusion's Root.
            stamp.a.gameObject.SetActive(!World.Blocked(point + Vector3.up * .12f, stamp.a.position + Vector3.up * .12f, _source.Root));
            stamp.b.gameObject.SetActive(!World.Blocked(point + Vector3.up * .12f, stamp.b.position + Vector3.up * .12f, _source.Root));
            // The negative x scale mirrors sliceA onto the left side.
            stamp.sliceA.localScale = new Vector3(-width, width, 1f);
            stamp.sliceB.localScale = new Vector3(width, width, 1f);
        }

        internal void Preview(RedlineFusion source, Vector3 foot, Vector3 direction, double time)
        {
            _source = source; _preview = true; _time = time; direction.y = 0f; direction.Normalize();
            Vector3 flat;
            if (!source.Ground(foot, out flat)) flat = foot;
            Vector3 flatOrigin = flat;
            float max = 19.5f;
            // Sweeps a 0.4 radius sphere 0.7 above the ground up to 19.5; each hit not under the
            // fusion's Root shortens the line to 0.1 before it. A hit at 6.0 gives max 5.9 and
            // stamps at 0, 0.85 through 5.1, seven in all.
            int blockerHits = Physics.SphereCastNonAlloc(flatOrigin + Vector3.up * .7f, .4f, direction, _hits,
                max, Layers.Default, QueryTriggerInteraction.Ignore);
            // A full buffer means hits may have been dropped, so the line is cut to a single stamp
            // at the origin.
            if (blockerHits >= _hits.Length) max = 0f;
            for (int i = 0; i < blockerHits; i++)
                if (_hits[i].collider != null && !_hits[i].collider.transform.IsChildOf(source.Root))
                    max = Mathf.Min(max, Mathf.Max(0f, _hits[i].distance - .1f));
            StampCount = 0;
            for (float d = 0f; d <= max; d += .85f)
            {
                Vector3 p = flatOrigin + direction * d; p.y = flat.y;
                Vector3 grounded;
                // Stops at the first point with no ground; each probe starts at the last ground
                // height, so the line follows slopes.
                if (!source.Ground(p, out grounded)) break; flat = grounded;
                Stamp(StampCount++, grounded + Vector3.up * .018f, direction);
            }
            HideUnused();
        }

        internal void Trail(RedlineFusion source, Vector3[] points, double time)
        {
            _source = source; _preview = false; _time = time; StampCount = 0;
            float distance = 0f;
            for (int i = 0; i < points.Length; i++)
            {
                if (i > 0) distance += Vector3.Distance(points[i], points[i - 1]);
                // The first and last points are always stamped, and inner points only once 0.8 has
                // built up since the last stamp: with points 0.3 apart, the third one after a
                // stamp is the next.
                if (i != 0 && i != points.Length - 1 && distance < .8f) continue;
                // Central difference of the neighbours gives the tangent; a single point yields
                // zero and Stamp falls back to forward.
                Vector3 tangent = points[Mathf.Min(i + 1, points.Length - 1)] - points[Mathf.Max(0, i - 1)];
                Stamp(StampCount++, points[i] + Vector3.down * .055f, tangent); distance = 0f;
            }
            HideUnused();
        }

        private void HideUnused()
        {
            for (int i = StampCount; i < _stamps.Count; i++) _stamps[i].root.gameObject.SetActive(false);
        }

        internal void Slash()
        {
            // Fires only once per field.
            if (_fired) return;
            _fired = true;
            for (int i = 0; i < StampCount; i++)
            {
                var stamp = _stamps[i];
                // Slash pieces show on even stamps and shards on every third.
                stamp.sliceA.gameObject.SetActive(i % 2 == 0);
                stamp.sliceB.gameObject.SetActive(i % 2 == 0);
                stamp.shard.gameObject.SetActive(i % 3 == 0);
                float width = ReworkRules.TrailHalfWidth;
                // Each slash side is trimmed to how far World.Reach gets from 0.3 above the stamp
                // along its right axis, capped at the trail half width.
                float left = Vector3.Distance(stamp.root.position + Vector3.up * .3f, World.Reach(stamp.root.position + Vector3.up * .3f, -stamp.root.right, width, _source.Root));
                float right = Vector3.Distance(stamp.root.position + Vector3.up * .3f, World.Reach(stamp.root.position + Vector3.up * .3f, stamp.root.right, width, _source.Root));
                stamp.sliceA.localScale = new Vector3(-left, width, 1f);
                stamp.sliceB.localScale = new Vector3(right, width, 1f);
                // One sound per eight stamps: 17 stamps play at indices 0, 8 and 16.
                if (i % 8 == 0)
                    NativeSounds.Play(NativeSounds.Variant("ronin.delayed-cut", () => _source.GetComponent<EnemyRunner>().animator.sfxAttackSlash, .63f, .65f), stamp.root.position);
            }
        }

        private void Update()
        {
            // The field removes itself as soon as its fusion is gone, dead or stunned.
            if (_source == null || !_source.Living || _source.Stunned) { gameObject.SetActive(false); Destroy(gameObject); return; }
            float age = (float)(World.Now - _time);
            // The glow ramp runs over ChargeWarning for a preview and TrailDelay for a trail,
            // while fade always counts from TrailDelay.
            float ramp = Mathf.Clamp01(age / (_preview ? ReworkRules.ChargeWarning : ReworkRules.TrailDelay));
            float fade = Mathf.Max(0f, age - ReworkRules.TrailDelay);
            for (int i = 0; i < StampCount; i++)
            {
                var stamp = _stamps[i];
                // Fired strength falls to 0 a third of a second after TrailDelay; unfired strength
                // rises from 0.12 to 0.77 with a 0.08 pulse that speeds up from 5 to 19 radians
                // per second.
                float strength = _fired
                    ? Mathf.Clamp01(1f - fade * 3f)
                    : .12f + ramp * .65f + Mathf.Sin(age * (5f + ramp * 14f)) * .08f;
                RedlineArt.Glow(stamp.cut, strength); RedlineArt.Glow(stamp.a, strength * .65f); RedlineArt.Glow(stamp.b, strength * .65f);
                if (_fired)
                {
                    stamp.sliceA.localPosition = stamp.sliceB.localPosition = Vector3.up * (.65f + fade * .3f);
                    RedlineArt.Glow(stamp.sliceA, strength); RedlineArt.Glow(stamp.sliceB, strength);
                    // Every fourth stamp tilts the opposite way, and the tilt widens as the fade
                    // goes on.
                    stamp.sliceA.localRotation = stamp.sliceB.localRotation = Quaternion.Euler(0f, 0f, (i % 4 == 0 ? 1f : -1f) * (18f + fade * 35f));
                    // The shard rises and falls as 1.6f - 3f², peaking near 0.21 at fade about
                    // 0.27.
                    stamp.shard.localPosition = new Vector3(Mathf.Sin(i) * fade, fade * 1.6f - fade * fade * 3f, 0f);
                    stamp.shard.localRotation = Quaternion.Euler(fade * 230f, i * 37f, fade * 160f);
                }
            }
        }
    }

    public sealed class RedlineEcho : MonoBehaviour
    {
        /// <summary>
        /// Lifetime end in Time.time, 0.22 s after creation.
        /// </summary>
        private float _end;
        /// <summary>
        /// Meshes baked from skinned renderers belong to this echo and are destroyed with it;
        /// shared meshes are not in this list.
        /// </summary>
        private readonly List<Mesh> _owned = new List<Mesh>();
        /// <summary>
        /// One shared material, built on first use, for all afterimages.
        /// </summary>
        private static Material _material;

        internal static void Prewarm()
        {
            if (_material != null) return;
            Shader shader = Shader.Find("Standard");
            if (shader == null) return;
            _material = new Material(shader)
            {
                name = "Ronin ink afterimage", color = new Color(.18f, .015f, .025f, .16f),
                renderQueue = 3000, hideFlags = HideFlags.HideAndDontSave
            };
            // These settings put the Standard shader into alpha-blended transparent mode without
            // depth writes.
            _material.SetFloat("_Mode", 3f); _material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            _material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            _material.SetInt("_ZWrite", 0); _material.EnableKeyword("_ALPHABLEND_ON");
        }

        internal static GameObject Create(Transform visual)
        {
            Prewarm();
            GameObject go = new GameObject("Ronin native-pose afterimage");
            RedlineEcho echo = go.AddComponent<RedlineEcho>();
            echo._end = Time.time + .22f;
            foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>())
            {
                if (!renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                Mesh mesh = null;
                if (renderer is SkinnedMeshRenderer skin)
                {
                    mesh = new Mesh();
                    // BakeMesh freezes the skinned pose of this frame into a new mesh.
                    skin.BakeMesh(mesh);
                    echo._owned.Add(mesh);
                }
                else if (renderer is MeshRenderer) mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) continue;
                GameObject ghost = new GameObject("Ronin silhouette");
                ghost.transform.SetParent(go.transform, false);
                ghost.transform.position = renderer.transform.position;
                ghost.transform.rotation = renderer.transform.rotation;
                // The root object stays at the world origin, unrotated and unscaled, so the world
                // pose copied here equals the child's local pose.
                ghost.transform.localScale = renderer.transform.lossyScale;
                ghost.AddComponent<MeshFilter>().sharedMesh = mesh;
                Renderer rendered = ghost.AddComponent<MeshRenderer>();
                rendered.sharedMaterial = _material;
                rendered.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            return go;
        }

        private void Update()
        {
            if (Time.time >= _end) Destroy(gameObject);
        }

        private void OnDestroy()
        {
            foreach (Mesh mesh in _owned) if (mesh != null) Destroy(mesh);
        }
    }

    [HarmonyPatch(typeof(EnemyRunnerAnim), "Update")]
    internal static class RoninAnimatorPatch
    {
        /// <summary>
        /// Only enemies whose controller also carries a RedlineSamurai get the charge pose.
        /// </summary>
        private static void Postfix(EnemyRunnerAnim __instance)
            => __instance.controller?.GetComponent<RedlineSamurai>()?.AnimatorPose();
    }

    // Ronin presents its own silence, draw, step and strike. Other fusions keep native voices.
    [HarmonyPatch(typeof(EnemyRunnerAnim), nameof(EnemyRunnerAnim.SfxAttackSlash))]
    internal static class RoninNativeSlashSoundPatch
    {
        /// <summary>
        /// Returning false skips the native sound; the pattern is null when there is no controller
        /// or no RedlineFusion, so other enemies keep their sound.
        /// </summary>
        private static bool Prefix(EnemyRunnerAnim __instance)
            => __instance.controller?.GetComponent<RedlineFusion>()?.ChargePhase is null or 0;
    }

    [HarmonyPatch(typeof(EnemyRunnerAnim), nameof(EnemyRunnerAnim.SfxAttackGrunt))]
    internal static class RoninNativeGruntSoundPatch
    {
        private static bool Prefix(EnemyRunnerAnim __instance)
            => __instance.controller?.GetComponent<RedlineFusion>()?.ChargePhase is null or 0;
    }
}
