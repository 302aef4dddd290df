/*
 * Spawns smaller explosions that harm players but not enemies, and limits how often such blasts
 * can hurt the local player. On its first successful use, Spawn builds a ParticleScriptExplosion
 * that persists across scenes and copies the grenade item's explosion preset and the loaded
 * particle prefab. ProtectEnemies turns off enemy damage, logic and stun on a blast's collider and
 * adds the physics objects of spawned enemies to its ignore list. It runs on every explosion from
 * Spawn and on native explosions spawned under a grenade that BoomdayGrenade.IsOurs accepts while
 * its TickEndRPC runs. When a protected blast reaches the player, CanHit and the PlayerHurt patch
 * skip the hit if the player's chest is blocked from the blast or if such a blast hurt them less
 * than HitInterval seconds earlier. Other patches block equipping these grenades and allow
 * toggling only when it switches them on with a negative player and comes from the host or master
 * client.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Lorrato.MergedEnemyMod;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Lorrato.MutantEnemies.Core;

internal static class BoomdayExplosion
{
    /// <summary>
    /// The grenade whose TickEndRPC is running on this thread, or null; the detonation patch saves
    /// the previous value and restores it, so nested calls unwind correctly.
    /// </summary>
    [ThreadStatic] internal static ItemGrenade Detonating;
    /// <summary>
    /// Non-public field reached by reflection; if it is null, Spawn logs once and returns null.
    /// </summary>
    private static readonly FieldInfo Prefab = AccessTools.Field(typeof(ParticleScriptExplosion), "explosionPrefab");
    /// <summary>
    /// Stays null while any lookup fails, so each later Spawn call tries again.
    /// </summary>
    private static ParticleScriptExplosion _source;
    /// <summary>
    /// Size and Force shape Spawn's normal blast, and Force is also the death grenade's force;
    /// HitInterval is the per-player cooldown in seconds after a protected blast lowers health.
    /// </summary>
    internal const float Size = .6f;
    internal const float Force = 1.45f;
    internal const float HitInterval = .75f;
    internal const int Damage = 32;
    internal const int DeathBalloonDamage = 24;
    internal const int ThrowDamage = 35;
    internal const int DeathGrenadeDamage = 30;

    /// <summary>
    /// For example, deathChain false gives size .6, damage 32 and force 1.45, while true gives .55,
    /// 24 and 1.3; returns null if the source could not be built.
    /// </summary>
    internal static ParticlePrefabExplosion Spawn(Vector3 position, bool deathChain = false)
    {
        if (_source == null)
        {
            var native = Lorrato.MergedEnemyMod.Plugin.GetGrenadeItem()?.prefab?.Prefab?.GetComponentInChildren<ParticleScriptExplosion>(true);
            var particle = Resources.Load<GameObject>("Effects/Part Prefab Explosion");
            // When native is null, the null-conditional makes explosionPreset null, so this check
            // also covers the missing grenade item.
            if (native?.explosionPreset == null || particle == null || Prefab == null)
            {
                Log.Once("boomday:explosion", "Boomday Boy could not find the native grenade explosion preset.");
                return null;
            }
            var parent = new GameObject("Boomday native grenade explosion source");
            // Kept alive across scene loads so the cached _source stays valid.
            UnityEngine.Object.DontDestroyOnLoad(parent);
            _source = parent.AddComponent<ParticleScriptExplosion>();
            _source.explosionPreset = native.explosionPreset;
            Prefab.SetValue(_source, particle);
        }
        var explosion = _source.Spawn(position, deathChain ? .55f : Size, deathChain ? DeathBalloonDamage :
            Damage, 0, deathChain ? 1.3f : Force, false, false);
        ProtectEnemies(explosion);
        return explosion;
    }

    private sealed class Blast { internal Vector3 Position; }
    internal sealed class Recovery { internal float Until; }
    private static readonly ConditionalWeakTable<HurtCollider, Blast> Blasts = new();
    private static readonly ConditionalWeakTable<PlayerAvatar, Recovery> Recoveries = new();

    /// <summary>
    /// Returns without changes for a null explosion or collider. If the enemy list or ignore list
    /// is missing, enemy damage is still zeroed but no bodies are excluded.
    /// </summary>
    internal static void ProtectEnemies(ParticlePrefabExplosion explosion)
    {
        var collider = explosion?.HurtCollider;
        if (collider == null) return;
        // Stores where the blast started so CanHit can test line of sight; GetValue reuses an
        // existing entry for the collider.
        Blasts.GetValue(collider, _ => new Blast()).Position = explosion.transform.position;
        collider.enemyDamage = 0;
        collider.enemyLogic = false;
        collider.enemyStun = false;
        if (EnemyDirector.instance?.enemiesSpawned == null || collider.ignoreObjects == null) return;
        foreach (var enemy in EnemyDirector.instance.enemiesSpawned)
            if (enemy != null)
                foreach (var body in enemy.GetComponentsInChildren<PhysGrabObject>(true))
                    collider.ignoreObjects.Add(body);
    }

    /// <summary>
    /// Returns true with recovery null for colliders not registered by ProtectEnemies and for dead
    /// or non-local players, so those hits go through with no cooldown. Example: a hit at time 10
    /// that lowers health sets Until to 10.75, and a second blast at 10.5 returns false.
    /// </summary>
    internal static bool CanHit(HurtCollider collider, PlayerAvatar player, out Recovery recovery)
    {
        recovery = null;
        if (!Blasts.TryGetValue(collider, out var blast) || !World.Alive(player) || !World.IsLocal(player)) return true;
        var current = Recoveries.GetValue(player, _ => new Recovery());
        if (Time.time < current.Until || World.Blocked(blast.Position, World.Chest(player))) return false;
        recovery = current;
        return true;
    }
}

[HarmonyPatch(typeof(HurtCollider), "PlayerHurt")]
internal static class BoomdayBlastPlayerPatch
{
    /// <summary>
    /// Returning false skips PlayerHurt. For a hit that can start a cooldown, __state holds the
    /// Recovery and the health before the hit, read by reflection as 0 if the field is missing.
    /// </summary>
    private static bool Prefix(HurtCollider __instance, PlayerAvatar _player, out (BoomdayExplosion.Recovery Recovery,
        int Health) __state)
    {
        __state = default;
        if (!BoomdayExplosion.CanHit(__instance, _player, out var recovery)) return false;
        if (recovery != null && _player.playerHealth != null)
            __state = (recovery, (int?)Native.PlayerHitPoints?.GetValue(_player.playerHealth) ?? 0);
        return true;
    }

    private static void Postfix(PlayerAvatar _player, (BoomdayExplosion.Recovery Recovery, int Health) __state)
    {
        // The cooldown starts only when health actually fell, so a hit that dealt no damage leaves
        // later blasts free to hit.
        if (__state.Recovery != null && _player.playerHealth != null &&
            ((int?)Native.PlayerHitPoints?.GetValue(_player.playerHealth) ?? 0) < __state.Health)
            __state.Recovery.Until = Time.time + BoomdayExplosion.HitInterval;
    }
}

[HarmonyPatch(typeof(ItemGrenade), "TickEndRPC")]
internal static class BoomdayGrenadeDetonationPatch
{
    private static void Prefix(ItemGrenade __instance, out ItemGrenade __state)
    {
        __state = BoomdayExplosion.Detonating;
        BoomdayExplosion.Detonating = __instance;
    }

    /// <summary>
    /// A finalizer runs even if TickEndRPC throws, so Detonating never keeps a stale grenade.
    /// </summary>
    private static void Finalizer(ItemGrenade __state) => BoomdayExplosion.Detonating = __state;
}

[HarmonyPatch(typeof(ItemGrenade), "Start")]
internal static class BoomdayRemoteGrenadePatch
{
    private static void Prefix(ItemGrenade __instance)
    {
        // Adds the component during Start for qualifying grenades that lack it, so no item gets it
        // twice.
        if (BoomdayGrenade.IsOurs(__instance) && __instance.GetComponent<BoomdayGrenade>() == null)
            __instance.gameObject.AddComponent<BoomdayGrenade>();
    }
}

[HarmonyPatch]
internal static class BoomdayEquipPatch
{
    private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(ItemEquippable), "RequestEquip");
        yield return AccessTools.Method(typeof(ItemEquippable), "RPC_RequestEquip");
    }
    private static bool Prefix(ItemEquippable __instance) => !BoomdayGrenade.IsOurs(__instance);
}
[HarmonyPatch(typeof(ItemEquippable), "RPC_UpdateItemState")]
internal static class BoomdayEquipStatePatch
{
    /// <summary>
    /// Only item states 1 and 2 are blocked for these items; other states pass.
    /// </summary>
    private static bool Prefix(ItemEquippable __instance, int state)
        => !BoomdayGrenade.IsOurs(__instance) || !(state == 1 || state == 2);
}
[HarmonyPatch(typeof(ItemToggle), nameof(ItemToggle.ToggleItem))]
internal static class BoomdayTogglePatch
{
    /// <summary>
    /// Local toggle calls on these items run only when switching on with a negative player on the
    /// host; the RPC patch below checks the same on the receiving side with a master-only sender
    /// check.
    /// </summary>
    private static bool Prefix(ItemToggle __instance, bool toggle, int player)
        => !BoomdayGrenade.IsOurs(__instance) || toggle && player < 0 && World.Host;
}
[HarmonyPatch(typeof(ItemToggle), "ToggleItemRPC")]
internal static class BoomdayToggleRpcPatch
{
    private static bool Prefix(ItemToggle __instance, bool toggle, int player, Photon.Pun.PhotonMessageInfo _info)
        => !BoomdayGrenade.IsOurs(__instance) || toggle && player < 0 && SemiFunc.MasterOnlyRPC(_info);
}

[HarmonyPatch(typeof(ParticleScriptExplosion), nameof(ParticleScriptExplosion.Spawn))]
internal static class BoomdayGrenadeExplosionPatch
{
    /// <summary>
    /// A native blast is one spawned under the transform of the grenade that is detonating.
    /// </summary>
    private static bool NativeBlast(ParticleScriptExplosion source) => BoomdayExplosion.Detonating != null
        && BoomdayGrenade.IsOurs(BoomdayExplosion.Detonating)
        && source.transform.IsChildOf(BoomdayExplosion.Detonating.transform);
    private static void Prefix(ParticleScriptExplosion __instance, ref int enemyDamage, ref int damage,
        ref float size, ref float forceMulti)
    {
        if (!NativeBlast(__instance)) return;
        // FromDeath gives damage 30, size .58 and force 1.45; otherwise 35, .65 and 1.6. Enemy
        // damage is zero either way.
        bool death = BoomdayExplosion.Detonating.GetComponent<BoomdayGrenade>()?.FromDeath == true;
        enemyDamage = 0; damage = death ? BoomdayExplosion.DeathGrenadeDamage : BoomdayExplosion.ThrowDamage;
        size = death ? .58f : .65f; forceMulti = death ? BoomdayExplosion.Force : 1.6f;
    }
    /// <summary>
    /// Detonating is still set here because the spawn happens inside TickEndRPC, so the same test
    /// holds.
    /// </summary>
    private static void Postfix(ParticleScriptExplosion __instance, ParticlePrefabExplosion __result)
    { if (NativeBlast(__instance)) BoomdayExplosion.ProtectEnemies(__result); }
}
