/*
 * Builds a standalone copy of a player's visual rig under a given parent. It mirrors the transform
 * hierarchy, rebinds skinned meshes to the copied bones and reuses the player's shared meshes and
 * materials. Health-bar colours and overlays are set only through per-renderer property blocks, so
 * the shared materials stay untouched. It then attaches an animator running the player's
 * controller and lifts the rig so its lowest visible renderer sits at the parent's height. Callers
 * then drive it each frame through Pose, Look and Arm, which ease toward their targets using
 * Time.deltaTime, and Reveal tints it once; everything created lives under Root.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Lorrato.MutantEnemies.Core;

// A disposable visual copy of a player: the native rig, skin, health shader and animation controller.
internal sealed class MimicAvatar
{
    /// <summary>
    /// Shader property ids are resolved once. All colour changes below go into property blocks
    /// rather than into the materials the real player also renders with.
    /// </summary>
    private static readonly int ColorId = Shader.PropertyToID("_AlbedoColor");
    private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
    private static readonly int OverlayAmountId = Shader.PropertyToID("_ColorOverlayAmount");
    private static readonly int OverlayColorId = Shader.PropertyToID("_ColorOverlay");
    private static readonly int HealthOffsetId = Shader.PropertyToID("_OffsetX");

    internal readonly GameObject Root;
    internal readonly Animator Animator;
    internal readonly Vector3 GroundOffset; // copy-local lift so the lowest renderer meets the parent's origin
    /// <summary>
    /// Every renderer under Root, including inactive ones; Reveal walks this list.
    /// </summary>
    private readonly Renderer[] _renderers;
    /// <summary>
    /// A single reusable block: each GetPropertyBlock call overwrites it, so every use reads into
    /// it before writing.
    /// </summary>
    private readonly MaterialPropertyBlock _block = new();
    /// <summary>
    /// Parameter name to type for the copied controller, so writes to names the controller lacks
    /// are skipped.
    /// </summary>
    private readonly Dictionary<string, AnimatorControllerParameterType> _parameters;
    private readonly Transform _head;
    /// <summary>
    /// Copied joints. Each is null when the player's rig lacks it or it lies outside the copied
    /// hierarchy, and every use checks for null.
    /// </summary>
    private readonly Transform _headUp, _headSide, _bodyUp, _bodySide, _lean, _tilt;
    private readonly Transform _eyeLeft, _eyeRight, _arm, _armParent, _grabber, _grabberTarget, _claws, _orb;
    private readonly Transform[] _clawFingers = Array.Empty<Transform>();
    /// <summary>
    /// Euler arm poses copied from the player's arm; both stay zero when the rig has no arm.
    /// </summary>
    private readonly Vector3 _basePose, _grabPose;
    private Quaternion _armPose = Quaternion.identity;
    private Quaternion _armSteer = Quaternion.identity; // settled turn of the rig's parent mount
    /// <summary>
    /// _revealed latches Reveal. _sprinting holds the previous call's sprint state, so the impulse
    /// trigger fires only on the change into sprinting.
    /// </summary>
    private bool _revealed, _sprinting;
    /// <summary>
    /// Smoothed head angles in degrees, carried between Look calls.
    /// </summary>
    private float _pitch, _yaw;

    // World position of the copied grabber, if the rig has one.
    internal Vector3? HandPosition => _grabber != null ? _grabber.position : null;

    /// <summary>
    /// Throws InvalidOperationException when the rig or controller is missing, when a skin uses
    /// bones outside the rig, or when the copy has no renderer or no visible renderer.
    /// </summary>
    internal MimicAvatar(PlayerAvatar appearance, Transform parent)
    {
        var visuals = Native.Read<PlayerAvatarVisuals>(Native.AvatarVisuals, appearance)
            ?? throw new InvalidOperationException("The player's native visual rig is unavailable.");
        var sourceAnimator = visuals.GetComponent<Animator>();
        if (sourceAnimator == null || sourceAnimator.runtimeAnimatorController == null)
            throw new InvalidOperationException("The player's native animation controller is unavailable.");

        // Maps each original transform to its copy; skin rebinding and joint lookup both depend on
        // it.
        var map = new Dictionary<Transform, Transform>();
        // Copies depth-first, keeping local transforms and each object's own active flag, and puts
        // every copy on the Enemy layer. Components are not copied here; renderers are added in
        // the loop below.
        Transform CopyTransform(Transform original, Transform copiedParent)
        {
            var copied = new GameObject(original.name).transform;
            copied.SetParent(copiedParent, false);
            copied.localPosition = original.localPosition;
            copied.localRotation = original.localRotation;
            copied.localScale = original.localScale;
            copied.gameObject.layer = LayerMask.NameToLayer("Enemy");
            copied.gameObject.SetActive(original.gameObject.activeSelf);
            map.Add(original, copied);
            foreach (Transform child in original) CopyTransform(child, copied);
            return copied;
        }
        // Null input, or a transform outside the copied tree, gives null.
        Transform Copied(Transform original) =>
            original != null && map.TryGetValue(original, out var copied) ? copied : null;
        // The copied root is activated even if the player's visuals are not, and is reset to the
        // parent's origin while keeping its scale.
        var rigRoot = CopyTransform(visuals.transform, parent);
        Root = rigRoot.gameObject; Root.name = $"Native SEMI appearance for {World.Id(appearance)}";
        Root.SetActive(true);
        rigRoot.localPosition = Vector3.zero;
        rigRoot.localRotation = Quaternion.identity;
        rigRoot.localScale = visuals.transform.localScale;

        var health = appearance.playerHealth;
        var material = health != null ? Native.Read<Material>(Native.PlayerHealthMaterial, health) : null;
        var healthGradient = health != null ? Native.Read<Gradient>(Native.PlayerHealthGradient, health) : null;
        // Counts as dead when World reports the player not alive, or when the hit-point field
        // yields an int of 0 or less.
        var dead = !World.Alive(appearance) || health != null && Native.PlayerHitPoints?.GetValue(health) is int hp && hp <= 0;
        foreach (KeyValuePair<Transform, Transform> pair in map)
        {
            Renderer copiedRenderer = null;
            var original = pair.Key.GetComponent<Renderer>();
            if (original is SkinnedMeshRenderer skinned)
            {
                // A bone outside the copied tree has no copy to rebind to, so construction stops
                // rather than leave the skin bound to the real player's bones.
                if (skinned.bones.Any(bone => bone != null && !map.ContainsKey(bone))) throw new InvalidOperationException("The native SEMI skin has bones outside its visual rig.");
                var copied = pair.Value.gameObject.AddComponent<SkinnedMeshRenderer>();
                copied.sharedMesh = skinned.sharedMesh;
                // Null bones stay null, so the bone indices still line up with the mesh's bind
                // poses.
                copied.bones = skinned.bones.Select(bone => bone == null ? null : map[bone]).ToArray();
                // A root bone outside the map falls back to the rig root.
                copied.rootBone = skinned.rootBone != null && map.TryGetValue(skinned.rootBone, out var root) ? root : rigRoot;
                copied.localBounds = skinned.localBounds;
                // Keeps the skin updating, and its bounds computed, even while off camera.
                copied.updateWhenOffscreen = true;
                // Copies the current blend-shape weights onto the copy.
                for (var shape = 0; shape < (skinned.sharedMesh?.blendShapeCount ?? 0); shape++)
                    copied.SetBlendShapeWeight(shape, skinned.GetBlendShapeWeight(shape));
                copiedRenderer = copied;
            }
            else if (original is MeshRenderer && pair.Key.GetComponent<MeshFilter>() is MeshFilter filter && filter.sharedMesh != null)
            {
                pair.Value.gameObject.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                copiedRenderer = pair.Value.gameObject.AddComponent<MeshRenderer>();
            }
            if (copiedRenderer == null || original == null) continue;
            copiedRenderer.sharedMaterials = original.sharedMaterials;
            copiedRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            copiedRenderer.receiveShadows = true;
            copiedRenderer.enabled = original.enabled;
            // The whole-renderer block is taken from the player with the colour overlay zeroed, so
            // an overlay active at copy time does not carry over.
            original.GetPropertyBlock(_block);
            _block.SetFloat(OverlayAmountId, 0f);
            _block.SetColor(OverlayColorId, Color.clear);
            copiedRenderer.SetPropertyBlock(_block);

            // The material is shared; copy the renderer's per-material state before changing health fields.
            for (var material_ = 0; material_ < original.sharedMaterials.Length; material_++)
            {
                var source = original.sharedMaterials[material_];
                // Each material slot gets the player's per-slot block, with the overlay cleared
                // again.
                original.GetPropertyBlock(_block, material_);
                _block.SetFloat(OverlayAmountId, 0f);
                _block.SetColor(OverlayColorId, Color.clear);
                // A health material is recognised either as the same object as the health
                // component's material or by its name prefix.
                if (source != null && (material != null && source == material || source.name.StartsWith("Player Avatar - Health", StringComparison.Ordinal)) && source != null)
                {
                    if (dead && healthGradient != null)
                    {
                        // Dead copies show the gradient's end colour with offset 0. The emission
                        // takes that colour's RGB but keeps the material's own emission alpha.
                        var healthColor = healthGradient.Evaluate(1f);
                        if (source.HasProperty(HealthOffsetId)) _block.SetFloat(HealthOffsetId, 0f);
                        if (source.HasProperty(ColorId)) _block.SetColor(ColorId, healthColor);
                        if (source.HasProperty(EmissionColorId)) _block.SetColor(EmissionColorId, new Color(healthColor.r, healthColor.g, healthColor.b, source.GetColor(EmissionColorId).a));
                    }
                    else
                    {
                        // Living copies replace whatever the player's slot block held with the
                        // shared material's own current values.
                        if (source.HasProperty(HealthOffsetId)) _block.SetFloat(HealthOffsetId, source.GetFloat(HealthOffsetId));
                        if (source.HasProperty(ColorId)) _block.SetColor(ColorId, source.GetColor(ColorId));
                        if (source.HasProperty(EmissionColorId)) _block.SetColor(EmissionColorId, source.GetColor(EmissionColorId));
                    }
                }
                // Every slot gets a block, non-health materials included, so the overlay is
                // cleared on all of them.
                copiedRenderer.SetPropertyBlock(_block, material_);
            }
        }
        // The animator goes on the copied root, where the player's animator sits on the original.
        // The copied transforms keep their names, so the controller's bindings resolve the same
        // hierarchy.
        Animator = Root.AddComponent<Animator>();
        Animator.runtimeAnimatorController = sourceAnimator.runtimeAnimatorController;
        Animator.avatar = sourceAnimator.avatar;
        // Animation must not move the root; its position comes from the parent and GroundOffset.
        Animator.applyRootMotion = false;
        Animator.fireEvents = false; // clip events belong to the real player
        Animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        // Binds the animator to the freshly created transforms.
        Animator.Rebind();
        Animator.Update(0f); // settle on the idle/default states before we drive it
        // Layer weights are copied from the player's animator as they are at this moment.
        for (var layer = 0; layer < Animator.layerCount; layer++)
            Animator.SetLayerWeight(layer, sourceAnimator.GetLayerWeight(layer));
        _parameters = Animator.parameters.ToDictionary(p => p.name, p => p.type);
        _renderers = Root.GetComponentsInChildren<Renderer>(true);
        if (_renderers.Length == 0) throw new InvalidOperationException("The native SEMI appearance contains no renderable meshes.");
        var visibleRenderers = _renderers.Where(renderer => renderer.enabled && renderer.gameObject.activeInHierarchy).ToArray();
        if (visibleRenderers.Length == 0) throw new InvalidOperationException("The native SEMI appearance is entirely hidden.");
        // Bounds are measured while the rig sits at local zero. Example: parent at y 1.0 and
        // lowest visible bound at y 0.6 give GroundOffset (0, 0.4, 0), which raises the rig by
        // 0.4.
        var lowestRendererPoint = visibleRenderers.Min(renderer => renderer.bounds.min.y);
        GroundOffset = Vector3.up * (parent.position.y - lowestRendererPoint);
        rigRoot.localPosition = GroundOffset;

        if (visuals.headLookAtTransform != null && map.TryGetValue(visuals.headLookAtTransform, out var head)) _head = head;

        // The search includes inactive children.
        var arm = visuals.GetComponentInChildren<PlayerAvatarRightArm>(true);
        _headUp = Copied(visuals.headUpTransform); _headSide = Copied(visuals.headSideTransform);
        _bodyUp = Copied(visuals.bodyTopUpTransform); _bodySide = Copied(visuals.bodyTopSideTransform);
        _lean = Copied(visuals.leanTransform); _tilt = Copied(visuals.tiltTransform);
        _eyeLeft = Copied(visuals.playerEyes != null ? visuals.playerEyes.eyeLeft : null);
        _eyeRight = Copied(visuals.playerEyes != null ? visuals.playerEyes.eyeRight : null);
        if (arm != null) { _arm = Copied(arm.rightArmTransform); _armParent = Copied(arm.rightArmParentTransform); _grabber = Copied(arm.grabberTransform); _grabberTarget = Copied(arm.grabberTransformTarget); _claws = Copied(arm.grabberClawParent); _basePose = arm.basePose; _grabPose = arm.grabberPose; _orb = Copied(arm.grabberOrb);
        // Finger transforms outside the copied rig are dropped.
        _clawFingers = arm.grabberClawChildren.Select(Copied).Where(finger => finger != null).Cast<Transform>().ToArray();
        _armPose = Quaternion.Euler(_basePose); }
        // These calls use the same per-frame easing as later calls, so the copy ends construction
        // in a neutral pose, looking 3 units ahead of and 1 unit above the parent, with the arm at
        // rest.
        Pose(false, false, false, false);
        Look(parent.position + parent.forward * 3f + Vector3.up);
        Arm(null);
    }

    // Writes only bool parameters the controller declares.
    private void Flag(string name, bool value)
    {
        // A parameter that is missing, or declared as a trigger, float or int, is left alone.
        if (_parameters.TryGetValue(name, out var type) && type == AnimatorControllerParameterType.Bool) Animator.SetBool(name, value);
    }

    // Drives the movement flags, the sprint impulse and the body lean/tilt.
    internal void Pose(bool moving, bool grabbing, bool crouched, bool attacking, Vector3 velocity = default)
    {
        // The speed check compares squares to avoid a square root. Example: velocity (2, 0, 2) has
        // a length of about 2.83, so moving and standing up counts as sprinting; crouching never
        // does.
        var sprinting = moving && !crouched && (attacking || velocity.sqrMagnitude > 2.75f * 2.75f);
        Flag("Moving", moving); Flag("Grabbing", grabbing); Flag("Crouching", crouched);
        // These states are never driven by the mimic and are forced off on every call.
        Flag("Crawling", false); Flag("Tumbling", false); Flag("TumblingMove", false);
        Flag("Sprinting", sprinting); Flag("Sliding", false); Flag("Jumping", false); Flag("Falling", false);
        Flag("Turning", false);
        if (sprinting && !_sprinting && _parameters.TryGetValue("SprintingImpulse", out var impulseType) && impulseType == AnimatorControllerParameterType.Trigger)
            Animator.SetTrigger("SprintingImpulse"); // native start-of-sprint leg pop
        _sprinting = sprinting;
        // Velocity is taken in the parent's frame: forward speed pitches the lean and sideways
        // speed rolls it, both at 1.4 degrees per unit, clamped to ±5. Example: forward speed 3
        // gives 4.2°, while 4 gives 5.6°, clamped to 5.
        var localVelocity = Root.transform.parent.InverseTransformDirection(velocity);
        if (_lean != null) _lean.localRotation = Quaternion.Slerp(_lean.localRotation, Quaternion.Euler(Mathf.Clamp(localVelocity.z * 1.4f, -5f, 5f), 0f, Mathf.Clamp(-localVelocity.x * 1.4f, -5f, 5f)), Time.deltaTime * 8f);
        // Tilt is always eased back to rest.
        if (_tilt != null) _tilt.localRotation = Quaternion.Slerp(_tilt.localRotation, Quaternion.identity, Time.deltaTime * 8f);
    }

    // Turns the head, upper body and eyes toward a world target.
    internal void Look(Vector3 target)
    {
        // Eye aims directly through SemiFunc.ClampDirection, relative to the body's forward, then
        // wraps the local yaw to ±180 and clamps it to ±30. It finally blends from the previous
        // rotation, so only part of the turn applies per frame.
        void Eye(Transform eye)
        {
            // Targets closer than about 0.14 units (square root of 0.02) are ignored, since their
            // direction is unstable.
            if (eye == null || (target - eye.position).sqrMagnitude < 0.02f) return;
            var previous = eye.localRotation;
            eye.rotation = Quaternion.LookRotation(SemiFunc.ClampDirection(target - eye.position, Root.transform.forward, 50f));
            var local = eye.localEulerAngles; local.y = Mathf.Clamp(Mathf.DeltaAngle(0f, local.y), -30f, 30f);
            var limited = Quaternion.Euler(local);
            eye.localRotation = Quaternion.Slerp(previous, limited, Mathf.Clamp01(Time.deltaTime * 15f));
        }

        // Without a head joint, or with a target this close, nothing turns, eyes and body
        // included.
        if (_head == null || (target - _head.position).sqrMagnitude < 0.02f) return;
        // Direction is taken in the body's local space. Yaw is atan2(x, z), clamped to ±90. Pitch
        // is −asin(y), clamped to ±70, so upward targets give negative pitch. Example: a target
        // 45° above gives y ≈ 0.707 and down = −45.
        var direction = Root.transform.InverseTransformDirection((target - _head.position).normalized);
        var left = Mathf.Clamp(Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg, -90f, 90f);
        var down = Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(direction.y, -1f, 1f)) * Mathf.Rad2Deg, -70f, 70f);
        // LerpAngle eases across the 0/360 wrap at a rate of 7 per second, capped at a full step.
        _pitch = Mathf.LerpAngle(_pitch, down, Mathf.Clamp01(Time.deltaTime * 7f));
        _yaw = Mathf.LerpAngle(_yaw, left, Mathf.Clamp01(Time.deltaTime * 7f));
        _head.localRotation = Quaternion.Euler(_pitch, _yaw, 0f);
        // Head and upper body share the turn: half for the head joints, a quarter for the body.
        if (_headUp != null) _headUp.localRotation = Quaternion.Euler(_pitch * 0.5f, 0f, 0f);
        if (_bodyUp != null) _bodyUp.localRotation = Quaternion.Euler(_pitch * 0.25f, 0f, 0f);
        if (_headSide != null) _headSide.localRotation = Quaternion.Euler(0f, _yaw * 0.5f, 0f);
        if (_bodySide != null) _bodySide.localRotation = Quaternion.Euler(0f, _yaw * 0.25f, 0f);
        Eye(_eyeLeft); Eye(_eyeRight);
    }

    // Blends the right arm between its base and grab poses and points it at the target, if any.
    internal void Arm(Vector3? target)
    {
        // Eases toward the grab pose while there is a target and back to the base pose otherwise,
        // at rate 12.
        _armPose = Quaternion.Slerp(_armPose, Quaternion.Euler(target.HasValue ? _grabPose : _basePose), Mathf.Clamp01(Time.deltaTime * 12f));
        if (_arm != null) _arm.localRotation = _armPose;
        if (_armParent != null)
        {
            var point = Quaternion.identity;
            // Targets within 0.1 units are treated as no target, and the mount eases back to rest.
            if (target.HasValue && (target.Value - _armParent.position).sqrMagnitude > 0.01f)
            {
                // LookAt only computes the aim. The local rotation is read and then replaced at
                // once by the smoothed steer.
                _armParent.LookAt(target.Value);
                point = _armParent.localRotation;
            }
            _armSteer = Quaternion.Slerp(_armSteer, point, Mathf.Clamp01(Time.deltaTime * 12f));
            _armParent.localRotation = _armSteer;
            // Resets the mount's scale to one.
            _armParent.localScale = Vector3.one;
        }
        if (_grabber != null && _grabberTarget != null)
        {
            // Snaps the grabber onto its target transform on every call.
            _grabber.SetPositionAndRotation(_grabberTarget.position, _grabberTarget.rotation);
            _grabber.localScale = _grabberTarget.localScale;
        }
        // The claws show only while there is a target; they spin and their fingers sway.
        if (_claws != null)
        {
            // With no target the claws are hidden, and the spin and sway below do not run.
            _claws.gameObject.SetActive(target.HasValue);
            if (target.HasValue)
            {
                _claws.localScale = Vector3.one;
                // Spins 260 degrees per second about the local forward axis. The fingers swing
                // between 60° and 80° with a period of about 1.26 s.
                _claws.Rotate(Vector3.forward, Time.deltaTime * 260f, Space.Self);
                foreach (var finger in _clawFingers)
                    finger.localRotation = Quaternion.Euler(70f + Mathf.Sin(Time.time * 5f) * 10f, 0f, 0f);
                if (_orb != null) _orb.gameObject.SetActive(true);
            }
        }
    }

    // Recolors the body once when the mimic is revealed.
    internal void Reveal(bool revealed)
    {
        // One-way: false, or any repeat call, does nothing, and no code here clears the tint.
        if (!revealed || _revealed) return;
        _revealed = true;
        foreach (var renderer in _renderers)
        {
            var materials = renderer.sharedMaterials;
            for (var material_ = 0; material_ < materials.Length; material_++)
            {
                // Slots whose material has no albedo colour are skipped.
                if (materials[material_] == null || !materials[material_].HasProperty(ColorId)) continue;
                renderer.GetPropertyBlock(_block, material_); // keep the mimic's per-material identity
                _block.SetFloat(OverlayAmountId, 0f);
                _block.SetColor(OverlayColorId, Color.clear);
                // Sets a fixed purple-grey while keeping each material's own alpha.
                _block.SetColor(ColorId, new Color(0.45f, 0.35f, 0.6f, materials[material_].GetColor(ColorId).a));
                renderer.SetPropertyBlock(_block, material_);
            }
        }
    }
}
