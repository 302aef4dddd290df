/*
 * Holds the leech charge store, the mutation name and colour marker, and the reward chain for orbs
 * dropped by mutated enemies. During Despawn, the transpiler reroutes both orb spawn calls so the
 * orb gets reward data built from the enemy's MutationIdentity and the configured multiplier. On
 * the network path that data also travels as Photon instantiation data, which the EnemyValuable
 * Start prefix reads on clients that did not spawn the orb. MutantOrbReward then draws a crown and
 * tints the orb each LateUpdate, and the price postfix multiplies the orb's value once on the
 * master client or in singleplayer.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace Lorrato.MergedEnemyMod;


/// <summary>
/// Charge is gained only from decreases: Absorb adds before minus after, with before capped at 100
/// and after floored at 0. For example, 80 → 30 adds 50, and 150 → -10 adds 100. While Dropped is
/// set, neither Absorb nor Spend changes the charge.
/// </summary>
internal sealed class LeechEnergyBank
{
    internal float Charge { get; private set; }
    internal bool Dropped { get; private set; }
    /// <summary>
    /// For example, maximum 60 with charge 45 gives 15; the result never goes below zero.
    /// </summary>
    internal float Room(float maximum) => Math.Max(0f, maximum - Charge);

    internal void Absorb(float before, float after)
    {
        if (Dropped || !Finite(before) || !Finite(after) || before <= after) return;
        Charge += Math.Max(0f, Math.Min(100f, before) - Math.Max(0f, after));
    }

    internal bool Spend(float amount)
    {
        if (Dropped || !Finite(amount) || amount <= 0f ||
            Charge + 0.0001f < amount) return false;
        Charge = Math.Max(0f, Charge - amount);
        return true;
    }

    internal void Snapshot(float amount, bool dropped)
    {
        // An out-of-range or non-finite snapshot is ignored and leaves both charge and flag
        // unchanged.
        if (!Finite(amount) || amount < 0f || amount > 10000f) return;
        Charge = amount;
        Dropped = dropped;
    }

    /// <summary>
    /// The charge is handed out once; later calls return 0 until NewLife clears the dropped state.
    /// </summary>
    internal float TakeDrop()
    {
        if (Dropped) return 0f;
        float result = Charge;
        Charge = 0f;
        Dropped = true;
        return result;
    }

    internal void NewLife()
    {
        // NewLife resets only a dropped bank; a live bank keeps its charge.
        if (!Dropped) return;
        Charge = 0f;
        Dropped = false;
    }

    private static bool Finite(float value) =>
        !float.IsNaN(value) && !float.IsInfinity(value);
}
public sealed class MutationIdentity : MonoBehaviour
{
    internal string Name = "";
    internal Color Color = Color.white;

    /// <summary>
    /// Reuses an existing component or adds one. The colour comes from the first child light named
    /// LorratoMutationAura, inactive children included; if none is found, the previous colour is
    /// kept (white by default).
    /// </summary>
    internal static void Set(EnemyParent parent, string name)
    {
        var identity = parent.GetComponent<MutationIdentity>() ??
            parent.gameObject.AddComponent<MutationIdentity>();
        identity.Name = name;
        foreach (Light light in parent.GetComponentsInChildren<Light>(true))
        {
            if (light.name != "LorratoMutationAura") continue;
            identity.Color = light.color;
            break;
        }
    }
}

// Marks an orb dropped by a mutated enemy: carries the mutation's colour and
// value multiplier, draws a spinning crown and tints the orb's fresnel.
public sealed class MutantOrbReward : MonoBehaviour
{
    /// <summary>
    /// Apply checks for this value as the first element, so it rejects instantiation data that does
    /// not follow this layout.
    /// </summary>
    internal const string DataTag = "lorrato.mutant-orb.v1";

    internal float Multiplier = 1.5f;
    internal bool ValueApplied;
    private Color _color;
    private EnemyValuable _orb;
    private Transform _crown;
    private MeshRenderer _tintedRenderer;
    private Color _nativeFresnel;
    private bool _tinted;
    private readonly MaterialPropertyBlock _properties =
        new MaterialPropertyBlock();
    private static readonly int FresnelColor =
        Shader.PropertyToID("_FresnelColor");

    /// <summary>
    /// Returns null for enemies without a MutationIdentity. A non-finite config value becomes 1.5,
    /// and the result is clamped to 1–10. The array holds the tag, name, red, green, blue and
    /// multiplier, in that order.
    /// </summary>
    internal static object[] Data(EnemyParent parent)
    {
        var identity = parent.GetComponent<MutationIdentity>();
        if (identity == null) return null;
        float requested = Plugin.MutantOrbValueMultiplier.Value;
        float clamped = Mathf.Clamp(
            Finite(requested) ? requested : 1.5f, 1f, 10f);
        return new object[]
        {
            DataTag, identity.Name,
            identity.Color.r, identity.Color.g, identity.Color.b, clamped
        };
    }

    internal static void Apply(GameObject go, object[] data)
    {
        // Any mismatch in length, tag, element types, a name over 64 characters, or a non-finite
        // number leaves the object untouched.
        if (go == null || data == null || data.Length != 6 ||
            data[0] as string != DataTag || !(data[1] is string name) ||
            name.Length > 64 || !(data[2] is float r) ||
            !(data[3] is float g) || !(data[4] is float b) ||
            !(data[5] is float requested) || !Finite(r) || !Finite(g) ||
            !Finite(b) || !Finite(requested)) return;
        var reward = go.GetComponent<MutantOrbReward>() ??
            go.AddComponent<MutantOrbReward>();
        reward.Multiplier = Mathf.Clamp(requested, 1f, 10f);
        reward._color = new Color(
            Mathf.Clamp01(r), Mathf.Clamp01(g), Mathf.Clamp01(b));
        // If the object has no EnemyValuable, `_orb` stays null and LateUpdate returns early.
        reward._orb = go.GetComponent<EnemyValuable>();
    }

    private static bool Finite(float f) =>
        !float.IsNaN(f) && !float.IsInfinity(f);

    private void LateUpdate()
    {
        if (_orb == null || _orb.outerMeshRenderer == null) return;
        bool active = Plugin.MutantOrbEffects.Value;
        if (_crown != null) _crown.gameObject.SetActive(active);
        if (!active)
        {
            RestoreTint();
            return;
        }
        MeshRenderer renderer = _orb.outerMeshRenderer;
        // When the outer renderer changes, the old one gets its colour back, and the new one's
        // fresnel colour is read from its property block or, failing that, from its shared
        // material.
        if (_tintedRenderer != renderer)
        {
            RestoreTint();
            _tintedRenderer = renderer;
            renderer.GetPropertyBlock(_properties);
            _nativeFresnel = _properties.HasColor(FresnelColor) ?
                _properties.GetColor(FresnelColor) :
                renderer.sharedMaterial.GetColor(FresnelColor);
        }
        if (_crown == null)
        {
            _crown = MutationArt.Create("orbCrown", transform,
                renderer.bounds.center, Vector3.one, _color).transform;
        }
        _crown.position = renderer.bounds.center;
        float radius = Mathf.Max(renderer.bounds.extents.x,
            renderer.bounds.extents.y, renderer.bounds.extents.z);
        // The crown is a child of the orb, so the world-space radius is divided by the parent's X
        // scale; the factor of 1.18 places the ring just outside the bounds.
        _crown.localScale = Vector3.one * (radius * 1.18f /
            Mathf.Max(0.001f, transform.lossyScale.x));
        _crown.localRotation = Quaternion.Euler(18f, Time.time * 28f, -14f);
        renderer.GetPropertyBlock(_properties);
        // The fresnel colour swings between 55% and 100% of the mutation colour, with a period of
        // about 2.6 seconds.
        _properties.SetColor(FresnelColor,
            Color.Lerp(_color * 0.55f, _color,
                0.5f + 0.5f * Mathf.Sin(Time.time * 2.4f)));
        renderer.SetPropertyBlock(_properties);
        _tinted = true;
    }

    private void RestoreTint()
    {
        if (!_tinted || _tintedRenderer == null) return;
        _tintedRenderer.GetPropertyBlock(_properties);
        _properties.SetColor(FresnelColor, _nativeFresnel);
        _tintedRenderer.SetPropertyBlock(_properties);
        _tinted = false;
    }

    /// <summary>
    /// Disabling restores the captured fresnel colour and hides the crown; LateUpdate shows the
    /// crown again when re-enabled.
    /// </summary>
    private void OnDisable()
    {
        RestoreTint();
        if (_crown != null) _crown.gameObject.SetActive(false);
    }
}

// Wraps the two orb spawn sites in Despawn (solo Instantiate and network
// InstantiateRoomObject) so the spawned orb receives the mutation reward data.
[HarmonyPatch(typeof(EnemyParent), "Despawn")]
internal static class MutantOrbSpawnPatch
{
    /// <summary>
    /// The spawn call's own arguments are already on the stack. Ldarg_0 adds the EnemyParent, and
    /// the wrapper is called with the same arguments plus that source. Labels and exception blocks
    /// move to the new first instruction so branches still land on the call site.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions)
    {
        int replaced = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.operand is MethodInfo method &&
                method.DeclaringType == typeof(UnityEngine.Object) &&
                method.Name == nameof(UnityEngine.Object.Instantiate) &&
                method.IsGenericMethod &&
                method.GetGenericArguments()[0] == typeof(GameObject) &&
                method.GetParameters().Length == 3)
            {
                // Original: Instantiate(prefab, position, rotation)
                var source = new CodeInstruction(OpCodes.Ldarg_0);
                source.labels.AddRange(instruction.labels);
                source.blocks.AddRange(instruction.blocks);
                yield return source;
                yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(
                    typeof(MutantOrbSpawnPatch), nameof(Solo),
                    new[] { typeof(GameObject), typeof(Vector3),
                        typeof(Quaternion), typeof(EnemyParent) }));
                replaced++;
            }
            else if (instruction.operand is MethodInfo network &&
                network.DeclaringType == typeof(PhotonNetwork) &&
                network.Name == nameof(PhotonNetwork.InstantiateRoomObject) &&
                network.GetParameters().Length == 5)
            {
                // Original: prefab, position, rotation, group, data.
                var source = new CodeInstruction(OpCodes.Ldarg_0);
                source.labels.AddRange(instruction.labels);
                source.blocks.AddRange(instruction.blocks);
                yield return source;
                yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(
                    typeof(MutantOrbSpawnPatch), nameof(Network),
                    new[] { typeof(string), typeof(Vector3),
                        typeof(Quaternion), typeof(byte),
                        typeof(object[]), typeof(EnemyParent) }));
                replaced++;
            }
            else yield return instruction;
        }
        // The patch fails unless exactly two call sites were replaced.
        if (replaced != 2)
            throw new InvalidOperationException(
                "Native orb spawn signature changed: " + replaced);
    }

    private static GameObject Solo(GameObject prefab, Vector3 position,
        Quaternion rotation, EnemyParent source)
    {
        GameObject go = UnityEngine.Object.Instantiate(prefab, position, rotation);
        MutantOrbReward.Apply(go, MutantOrbReward.Data(source));
        return go;
    }

    private static GameObject Network(string prefab, Vector3 position,
        Quaternion rotation, byte group, object[] data, EnemyParent source)
    {
        // When the enemy is mutated, the reward array replaces the original instantiation data;
        // otherwise the original data passes through, and Apply returns on the null reward.
        object[] reward = MutantOrbReward.Data(source);
        GameObject go = PhotonNetwork.InstantiateRoomObject(
            prefab, position, rotation, group, reward ?? data);
        MutantOrbReward.Apply(go, reward);
        return go;
    }
}

[HarmonyPatch(typeof(EnemyValuable), "Start")]
internal static class MutantOrbRemoteStartPatch
{
    private static void Prefix(EnemyValuable __instance)
    {
        // An orb that already has a reward, from Solo or Network on the spawning client, is
        // skipped here. Other clients rebuild it from the PhotonView's instantiation data.
        if (__instance.GetComponent<MutantOrbReward>() != null) return;
        object[] data = __instance.GetComponent<PhotonView>()?.InstantiationData;
        MutantOrbReward.Apply(__instance.gameObject, data);
    }
}

// Scales the orb's original and current value by the mutation multiplier,
// once per orb and only on the master client or in singleplayer.
[HarmonyPatch(typeof(ValuableObject), "DollarValueSetLogic")]
internal static class MutantOrbPricePatch
{
    /// <summary>
    /// Priority.Last places this postfix after other postfixes on the same method, so it scales the
    /// value they leave behind.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(ValuableObject __instance)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        var reward = __instance.GetComponent<MutantOrbReward>();
        // Scaling waits until dollarValueSet is true, and ValueApplied stops repeat calls from
        // compounding the multiplier.
        if (reward == null || reward.ValueApplied ||
            !ReworkAccess.Read<bool>(__instance, "dollarValueSet", false)) return;
        reward.ValueApplied = true;
        float original = ReworkAccess.Read<float>(
            __instance, "dollarValueOriginal", 0f);
        float current = ReworkAccess.Read<float>(
            __instance, "dollarValueCurrent", 0f);
        // For example, an original value of 200 with a 1.5 multiplier becomes 300, rounded to a
        // whole number.
        ReworkAccess.Write(__instance, "dollarValueOriginal",
            Mathf.Round(original * reward.Multiplier));
        ReworkAccess.Write(__instance, "dollarValueCurrent",
            Mathf.Round(current * reward.Multiplier));
    }
}
