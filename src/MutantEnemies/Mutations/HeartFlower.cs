/*
 * Adds a Heart Hugger variant's extra parts: vine flowers with a cuttable stem and their own copy
 * of the enemy's gas particles, props lifted on pink wings and pulled toward the lip, and Harmony
 * patches that hand the native gas cloud, gas guider, lure and aim logic over to the Heartbreak
 * component whenever one is present and not faulted. HeartFlower.Update passes each frame to
 * Source.FlowerTick while the source is usable and otherwise runs Step itself. Native gas clouds
 * gain a HeartbreakGasCloud that removes them when gassing stops, their flower wilts or cover
 * blocks them. The transpiler routes the checker's single cover raycast through
 * Heartbreak.Occluded.
 */
using HarmonyLib;
using Lorrato.MergedEnemyMod;
using Lorrato.MutantEnemies.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;

namespace Lorrato.MutantEnemies.Mutations;

/// <summary>
/// A vine-grown flower of a Heart Hugger. Its crown holds the native gas
/// emitter; cutting the vine stem removes the flower.
/// </summary>
internal sealed class HeartFlower : MonoBehaviour
{
    internal int Id { get; private set; }
    internal Heartbreak Source { get; private set; }
    internal bool Wilting { get; private set; }
    internal HeartGardenModel Model { get; private set; }
    /// <summary>
    /// Same point the gas copy sits at (local forward 0.13 on the crown), so emitted gas and the
    /// visible particles line up.
    /// </summary>
    internal Vector3 GasOrigin => Model.Crown.TransformPoint(Vector3.forward * 0.13f);

    private ParticleSystem _gas;
    private ReworkTarget _cut;
    private float _grewAt, _wiltedAt, _open;
    private double _nextGas;

    internal void Initialize(Heartbreak source, int id, double time)
    {
        Source = source;
        Id = id;
        // Backdates growth by the age of the given time, clamped to 0–1 s: a flower created 0.4 s
        // ago starts its grow pose 0.4 s in, and anything 0.9 s or older appears fully grown at
        // once.
        _grewAt = Time.time - Mathf.Clamp((float)(World.Now - time), 0f, 1f);
        Model = HeartGardenArt.Create(transform);

        // Trigger box on the PhysGrabObject layer with a kinematic, gravity-free body; after 15
        // hit points the ReworkTarget calls CutFlower with this flower's id.
        var cutPart = new GameObject("Cuttable vine stem");
        cutPart.transform.SetParent(transform, false);
        cutPart.layer = LayerMask.NameToLayer("PhysGrabObject");
        var hitbox = cutPart.AddComponent<BoxCollider>();
        hitbox.center = Vector3.up * 0.7f;
        hitbox.size = new Vector3(0.8f, 1.4f, 0.8f);
        hitbox.isTrigger = true;
        var body = cutPart.AddComponent<Rigidbody>();
        body.isKinematic = true;
        body.useGravity = false;
        _cut = cutPart.AddComponent<ReworkTarget>();
        _cut.HitPoints = 15;
        _cut.Hitbox = hitbox;
        _cut.Broken = () => source.CutFlower(id);

        // The copy is stopped and cleared so it emits only when Step plays it; lights are off and
        // every subsystem is capped at 64 particles, with size at 65%, lifetime at 80% and
        // emission at 35% of the native values.
        _gas = UnityEngine.Object.Instantiate(source.Controller.gasParticles, Model.Crown);
        _gas.name = "Native Heart Hugger flower gas";
        _gas.transform.localPosition = Vector3.forward * 0.13f;
        _gas.transform.localRotation = Quaternion.identity;
        _gas.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        foreach (var light in _gas.GetComponentsInChildren<Light>(true)) light.enabled = false;
        foreach (var particles in _gas.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = particles.main;
            main.maxParticles = Mathf.Min(main.maxParticles, 64);
            main.startSizeMultiplier *= 0.65f;
            main.startLifetimeMultiplier *= 0.8f;
            var emission = particles.emission;
            emission.rateOverTimeMultiplier *= 0.35f;
            emission.rateOverDistanceMultiplier *= 0.35f;
            var lights = particles.lights;
            lights.enabled = false;
        }
        NativeSounds.Play(source.Controller.soundGrow, transform.position, 0.4f);
    }

    internal void Wither()
    {
        // Repeat calls do nothing; the wilt start time is recorded only once.
        if (Wilting) return;
        Wilting = true;
        _wiltedAt = Time.time;
        // StopEmitting without clearing lets particles already in the air fade out during the
        // wilt.
        if (_gas != null) _gas.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        // Removing the stem means a wilting flower can no longer be cut; the flower itself is
        // destroyed later by Step.
        if (_cut != null) { _cut.enabled = false; UnityEngine.Object.Destroy(_cut.gameObject); }
    }

    private void Update()
    {
        if (Model == null) return;
        // Withers but still carries on below, so the wilt animation keeps playing.
        if (Source == null || Source.Faulted || !Source.isActiveAndEnabled || Source.Dead) Wither();
        // A missing or faulted source means nobody else will drive the flower, so it steps itself
        // toward destruction.
        if (Source != null && !Source.Faulted) Source.FlowerTick(this); else Step();
    }

    internal void Step()
    {
        bool feeding = !Wilting && Source != null && Source.GasActive;
        bool luring = !Wilting && Source != null && Source.Active
            && Source.Controller.currentState == EnemyHeartHugger.State.Lure;
        // Source is non-null here, because both flags require it.
        if ((feeding || luring) && Source.Target != null)
        {
            Vector3 direction = World.Chest(Source.Target) - Model.Crown.position;
            // Skips aiming when the crown is within 0.1 units of the chest, where LookRotation
            // would be unstable; otherwise turns at most 140° per second in the flower's local
            // space.
            if (direction.sqrMagnitude > 0.01f)
                Model.Aim = Quaternion.RotateTowards(Model.Aim, Quaternion.LookRotation(
                    transform.InverseTransformDirection(direction)), Time.deltaTime * 140f);
        }
        // Openness targets 1 when feeding, 0.7 when luring and 0 otherwise, at 1.7 per second;
        // from closed, reaching 0.9 takes about 0.53 s. Luring never reaches 0.9, so it never
        // releases gas.
        _open = Mathf.MoveTowards(_open, feeding ? 1f : luring ? 0.7f : 0f, Time.deltaTime * 1.7f);
        if (_gas != null)
        {
            if (feeding && _open >= 0.9f && !_gas.isEmitting) _gas.Play(true);
            // Emission is stopped whenever feeding ends or the crown falls below 0.9 open,
            // mirroring the start condition above.
            if ((!feeding || _open < 0.9f) && _gas.isEmitting)
                _gas.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }
        // Gas is emitted at most every 0.25 s of World.Now, and only once the flower has been
        // growing for more than 0.9 s.
        if (feeding && _open >= 0.9f && World.Now >= _nextGas && Time.time - _grewAt > 0.9f)
        {
            _nextGas = World.Now + 0.25;
            Source.EmitFlowerGas(this);
        }
        // The pose takes growth progress over 0.9 s, openness, wilt progress over 0.85 s, and the
        // current time.
        Model.Pose((Time.time - _grewAt) / 0.9f, _open, Wilting ? (Time.time - _wiltedAt) / 0.85f : 0f, Time.time);
        // Destroyed 1.1 s after wilting began, which is after the wilt progress passes 1.
        if (Wilting && Time.time - _wiltedAt >= 1.1f) UnityEngine.Object.Destroy(gameObject);
    }
}

/// <summary>A prop lifted on copied pink wings and pulled toward the Heart Hugger's lip.</summary>
internal sealed class HeartCharmedObject
{
    internal readonly PhysGrabObject Object;
    /// <summary>
    /// Pose hides the wings after this time; it is the only writable timing field, so callers can
    /// change it. It starts at 3 s after creation.
    /// </summary>
    internal double Expires;
    private readonly Heartbreak _source;
    private readonly GameObject _visual;
    private readonly Transform _left, _right;
    private readonly Collider[] _colliders;
    private readonly Vector3 _start;
    private readonly double _began;
    private readonly float _size;
    internal Vector3 Center => Object.centerPoint;
    internal Transform Wings => _visual.transform;

    internal HeartCharmedObject(Heartbreak source, PhysGrabObject prop, ItemUpgradePlayerTumbleWingsLogic wings)
    {
        _source = source;
        Object = prop;
        _start = Center;
        _began = World.Now;
        Expires = World.Now + 3.0;
        // Only solid colliders on the prop's own rigidbody count, both for sizing and for
        // NearPoint.
        _colliders = prop.GetComponentsInChildren<Collider>(true)
            .Where(c => !c.isTrigger && c.attachedRigidbody == prop.rb).ToArray();
        var bounds = new Bounds(Center, Vector3.one * 0.3f);
        foreach (Collider probe in _colliders) bounds.Encapsulate(probe.bounds);
        // Wing size is the larger horizontal half-extent, starting from a 0.3 cube at the centre
        // and clamped to 0.45–1.2: extents of x 0.2 and z 0.3 give 0.45, and x 2 gives 1.2.
        _size = Mathf.Clamp(Mathf.Max(bounds.extents.x, bounds.extents.z), 0.45f, 1.2f);
        // The wing root is not parented to the prop; Pose moves it there every call.
        _visual = new GameObject("Heartbreak native pink wings on " + prop.name);
        _left = CopyWing(wings.transformWingLeft, _visual.transform);
        _right = CopyWing(wings.transformWingRight, _visual.transform);
        Pose();
    }

    /// <summary>
    /// Recursively rebuilds the wing hierarchy, copying only transforms, meshes and renderers.
    /// Shared meshes and materials are reused, and the pink tint goes into a per-renderer property
    /// block, so the source wings keep their look.
    /// </summary>
    private static Transform CopyWing(Transform source, Transform parent)
    {
        var copy = new GameObject(source.name);
        var t = copy.transform;
        t.SetParent(parent, false);
        t.localPosition = source.localPosition;
        t.localRotation = source.localRotation;
        t.localScale = source.localScale;
        var filter = source.GetComponent<MeshFilter>();
        if (filter != null) copy.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
        var renderer = source.GetComponent<MeshRenderer>();
        if (renderer != null)
        {
            var visible = copy.AddComponent<MeshRenderer>();
            visible.sharedMaterials = renderer.sharedMaterials;
            var pink = new MaterialPropertyBlock();
            pink.SetColor("_BaseColor", new Color(0.5f, 0.1f, 0.4f));
            pink.SetColor("_FresnelColor", new Color(1f, 0.1f, 0.4f));
            visible.SetPropertyBlock(pink);
        }
        foreach (Transform child in source) CopyWing(child, t);
        return t;
    }

    /// <summary>
    /// Starts from the centre and returns the closest point on any enabled collider that lies
    /// nearer than it; with no usable colliders the result is the centre.
    /// </summary>
    internal Vector3 NearPoint(Vector3 point)
    {
        Vector3 best = Center;
        float distance = (best - point).sqrMagnitude;
        foreach (Collider collider in _colliders)
        {
            if (collider == null || !collider.enabled) continue;
            Vector3 candidate = collider.ClosestPoint(point);
            float candidateDistance = (candidate - point).sqrMagnitude;
            if (candidateDistance < distance) { best = candidate; distance = candidateDistance; }
        }
        return best;
    }

    internal void Pull()
    {
        // Does nothing for a missing or kinematic body, or while the source is not gassing.
        if (Object.rb == null || Object.rb.isKinematic || !_source.GasActive) return;
        // The target slides from the start point to the lip over 4 s: after 2 s it is halfway
        // along.
        float pull = Mathf.Clamp01((float)(World.Now - _began) / 4f);
        Vector3 destination = Vector3.Lerp(_start, _source.Lip, pull);
        Object.OverrideZeroGravity(0.1f);
        Object.rb.WakeUp();
        Vector3 force = SemiFunc.PhysFollowPosition(Center, destination, Object.rb.linearVelocity, 5f);
        // The follow force is capped at an acceleration of 25 so heavy lag cannot fling the prop.
        Object.rb.AddForce(Vector3.ClampMagnitude(force, 25f), ForceMode.Acceleration);
    }

    internal void Pose()
    {
        if (_visual == null) return;
        // A destroyed, inactive, bodiless or natively dead prop hides its wings but keeps them
        // until Dispose.
        if (Object == null || !Object.isActiveAndEnabled || Object.rb == null
            || Native.Get(Native.PhysObjectDead, Object, false))
        {
            _visual.SetActive(false);
            return;
        }
        bool visible = _source.GasActive && World.Now <= Expires;
        _visual.SetActive(visible);
        if (!visible) return;
        _visual.transform.position = Center + Vector3.up * (_size * 0.25f);
        // Faces the wings along the flat direction to the mouth, leaving rotation unchanged when
        // the mouth is almost straight above or below.
        Vector3 outward = Vector3.ProjectOnPlane(_source.Mouth.position - Center, Vector3.up);
        if (outward.sqrMagnitude > 0.01f) _visual.transform.rotation = Quaternion.LookRotation(outward);
        // Scale grows from 0 to full size within 0.25 s of creation.
        _visual.transform.localScale = Vector3.one * (_size * Mathf.Clamp01((float)(World.Now - _began) * 4f));
        // Wings flap ±23° around a 34° spread, mirrored left and right.
        float beat = Mathf.Sin(Time.time * 16f) * 23f;
        _left.localRotation = Quaternion.Euler(0f, -34f - beat, 0f);
        _right.localRotation = Quaternion.Euler(0f, 34f + beat, 0f);
    }

    internal void Dispose()
    {
        // Removes only the wing visual; the prop itself is left alone.
        if (_visual != null) UnityEngine.Object.Destroy(_visual);
    }
}

/// <summary>
/// Follows a native gas cloud. Removes it once its source stops gassing, its flower
/// wilts or cover blocks it, and otherwise scans it every tenth of a second.
/// </summary>
internal sealed class HeartbreakGasCloud : MonoBehaviour
{
    internal Heartbreak Source;
    internal HeartFlower Flower;
    internal Vector3 Origin;
    private float _next;

    private void Update()
    {
        if (Source == null || !Source.GasActive
            || (Flower != null && Flower.Wilting)
            || Source.Occluded(Origin, transform.position)) { Destroy(gameObject); return; }
        // Scans are limited to one every 0.1 s of game time.
        if (Time.time < _next) return;
        _next = Time.time + 0.1f;
        Source.ScanCloud(GetComponent<EnemyHeartHuggerGasChecker>(), Origin);
    }
}

[HarmonyPatch(typeof(EnemyHeartHuggerGasChecker), "Update")]
internal static class HeartbreakNativeGasPatch
{
    internal static bool CoverHookReady;

    /// <summary>
    /// Replaces the five-argument Physics.Raycast call with GasRay, loading the checker as an extra
    /// argument; labels and exception blocks move to the new first instruction so branches still
    /// land on it.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var raycast = AccessTools.Method(typeof(Physics), nameof(Physics.Raycast), new[]
        {
            typeof(Vector3), typeof(Vector3), typeof(float), typeof(int), typeof(QueryTriggerInteraction)
        });
        var replacement = AccessTools.Method(typeof(HeartbreakNativeGasPatch), nameof(GasRay));
        int replaced = 0;
        foreach (var instruction in instructions)
        {
            if (instruction.Calls(raycast))
            {
                var owner = new CodeInstruction(OpCodes.Ldarg_0);
                owner.labels.AddRange(instruction.labels);
                instruction.labels.Clear();
                owner.blocks.AddRange(instruction.blocks);
                instruction.blocks.Clear();
                yield return owner;
                yield return new CodeInstruction(OpCodes.Call, replacement);
                replaced++;
            }
            else yield return instruction;
        }
        // Exactly one replacement is required; any other count leaves CoverHookReady false and
        // makes the patch fail.
        CoverHookReady = replaced == 1;
        if (!CoverHookReady) throw new InvalidOperationException("The Heart Hugger native gas cover test has changed.");
    }

    /// <summary>
    /// Returns true when blocked, matching the raycast it replaces. Without a usable Heartbreak the
    /// native raycast runs unchanged; otherwise Occluded tests the segment from the start to the
    /// ray's end point.
    /// </summary>
    private static bool GasRay(Vector3 from, Vector3 direction, float distance, int mask,
        QueryTriggerInteraction triggers, EnemyHeartHuggerGasChecker cloud)
    {
        var enemy = Native.Read<EnemyHeartHugger>(Native.HeartGasOwner, cloud);
        var heartbreak = enemy != null ? enemy.GetComponent<Heartbreak>() : null;
        if (heartbreak == null || heartbreak.Faulted)
            return Physics.Raycast(from, direction, distance, mask, triggers);
        return heartbreak.Occluded(from, from + direction.normalized * distance);
    }

    /// <summary>
    /// Returning true lets the native Update run; false skips it after the cloud is destroyed. The
    /// first call attaches a HeartbreakGasCloud that records the mouth position as its origin.
    /// </summary>
    private static bool Prefix(EnemyHeartHuggerGasChecker __instance)
    {
        var enemy = Native.Read<EnemyHeartHugger>(Native.HeartGasOwner, __instance);
        var heartbreak = enemy != null ? enemy.GetComponent<Heartbreak>() : null;
        if (heartbreak == null || heartbreak.Faulted) return true;
        var cloud = __instance.GetComponent<HeartbreakGasCloud>();
        if (cloud == null)
        {
            cloud = __instance.gameObject.AddComponent<HeartbreakGasCloud>();
            cloud.Source = heartbreak;
            cloud.Origin = heartbreak.Mouth.position;
        }
        if (heartbreak.GasActive && (cloud.Flower == null || !cloud.Flower.Wilting)
            && !heartbreak.Occluded(cloud.Origin, __instance.transform.position)) return true;
        UnityEngine.Object.Destroy(__instance.gameObject);
        return false;
    }
}

[HarmonyPatch(typeof(EnemyHeartHuggerGasGuider), "Update")]
internal static class HeartbreakNativeGuiderPatch
{
    /// <summary>
    /// Keeps the native guider only while gas is active, the player is alive and nothing covers the
    /// line from mouth to chest; otherwise the player is released from the gas and the guider
    /// destroyed.
    /// </summary>
    private static bool Prefix(EnemyHeartHuggerGasGuider __instance)
    {
        var enemy = Native.Read<EnemyHeartHugger>(Native.HeartGuiderOwner, __instance);
        var heartbreak = enemy != null ? enemy.GetComponent<Heartbreak>() : null;
        if (heartbreak == null || heartbreak.Faulted) return true;
        var player = Native.Read<PlayerAvatar>(Native.HeartGuiderPlayer, __instance);
        if (heartbreak.GasActive && World.Alive(player) && !Heartbreak.Covered(heartbreak.Mouth.position,
            World.Chest(player), enemy.GetComponentInParent<EnemyParent>()?.transform)) return true;
        if (player != null) enemy.RemovePlayerFromGas(player);
        UnityEngine.Object.Destroy(__instance.gameObject);
        return false;
    }
}

[HarmonyPatch(typeof(EnemyHeartHugger), "StateLure")]
internal static class HeartbreakNativeLurePatch
{
    private static void Prefix(EnemyHeartHugger __instance)
    {
        // Runs before every native lure step; enemies without a Heartbreak are unaffected.
        __instance.GetComponent<Heartbreak>()?.KeepNativeLure();
    }
}

[HarmonyPatch(typeof(EnemyHeartHugger), "LookAtTarget")]
internal static class HeartbreakObjectAimPatch
{
    /// <summary>
    /// The native look-at is skipped only when AimAtObject returns true; a missing Heartbreak or a
    /// false result keeps it.
    /// </summary>
    private static bool Prefix(EnemyHeartHugger __instance)
        => __instance.GetComponent<Heartbreak>()?.AimAtObject() != true;
}
