/*
 * Chooses at most one mutation per spawned enemy on the host, sends that choice to every client
 * through Photon RPCs, and attaches the matching component on each machine. The Harmony postfix on
 * EnemyParent's SpawnRPC passes the matching definitions to Spawned. Spawned then uses a forced
 * summon choice if ForceNextSpawn set one, or a pack-suppression marker, or else a roll over the
 * enabled natural definitions, which is cached so it happens only once. Publish sends the RPC, or
 * calls the handler directly outside multiplayer, and Apply attaches the component. Gnome groups
 * and Big Bang packs share one roll, which is stored on the first member of each group.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;
namespace Lorrato.MutantEnemies.Core;

[DisallowMultipleComponent]
public sealed class MutationSelection : MonoBehaviour
{
    /// <summary>
    /// -1 means not rolled yet, 0 means no mutation, and any other value is a definition id or the
    /// Big Bang suppressed marker.
    /// </summary>
    private int _choice = -1;
    /// <summary>
    /// Pack-level Big Bang roll. It is only meaningful on a pack's first member, and -1 means that
    /// pack has not rolled.
    /// </summary>
    private int _bigGroupChoice = -1;
    /// <summary>
    /// A nonzero value is a forced id from ForceNextSpawn. Spawned publishes it instead of rolling,
    /// and it keeps this enemy out of gnome and Big Bang group membership.
    /// </summary>
    private int _summonedChoice;
    private Vector3? _firstSummonPosition;
    private Component _legacyAbility;
    internal Vector3? OoglyFirstCeilingOrigin { get; set; }
    internal Vector3? ReviveSpawnPosition { get; set; }

    internal bool HasLegacyMutation => _legacyAbility != null;
    /// <summary>
    /// Maps both "not rolled" (-1) and "none" (0) to 0.
    /// </summary>
    internal int ChoiceId => _choice > 0 ? _choice : 0;
    internal bool HasFirstSummonPosition => _firstSummonPosition.HasValue;

    internal static MutationSelection For(EnemyParent parent) =>
        parent.GetComponent<MutationSelection>() ?? parent.gameObject.AddComponent<MutationSelection>();

    internal bool ForceNextSpawn(MutationDefinition definition, Vector3 position)
    {
        // Host only. A forced id is refused when a different positive mutation is already chosen.
        if (!World.Host || _choice > 0 && _choice != definition.Id) return false;
        var parent = GetComponent<EnemyParent>();
        if (parent is null || definition.On(parent) == null) return false;
        _summonedChoice = definition.Id;
        // Big Bang must also claim the population slot. On failure the forced id is cleared, so
        // Spawned falls back to its normal path.
        if (definition.Id == BigBangPopulation.Id && !BigBangPopulation.Claim(parent))
        {
            _summonedChoice = 0;
            return false;
        }
        _firstSummonPosition = position;
        // The enemy already rolled "no mutation", so the forced id is published now. Apply lets a
        // forced choice replace 0.
        if (_choice == 0) Publish(definition.Id, true);
        return true;
    }

    /// <summary>
    /// One-shot read: the stored position is cleared once taken.
    /// </summary>
    internal bool TakeFirstSummonPosition(out Vector3 position)
    {
        if (_firstSummonPosition is Vector3 captured)
        {
            position = captured;
            _firstSummonPosition = null;
            return true;
        }
        position = default;
        return false;
    }

    /// <summary>
    /// Refreshes the PhotonView's cache so it sees this component's PunRPC methods.
    /// </summary>
    private void Awake() => GetComponent<PhotonView>()?.RefreshRpcMonoBehaviourCache();

    internal void Spawned(MutationDefinition definition) => Spawned([definition]);

    internal void Spawned(MutationDefinition[] definitions)
    {
        if (!World.Host || definitions is null || definitions.Length == 0) return;
        if (GetComponent<BigBangPackSuppressed>() != null)
        {
            Publish(BigBangPopulation.Suppressed, false);
            return;
        }
        // A Big Bang choice that can no longer claim the slot removes the enemy instead of keeping
        // it unmutated.
        if (definitions.Any(d => d.Id == BigBangPopulation.Id) && _choice == BigBangPopulation.Id && !BigBangPopulation.Claim(GetComponent<EnemyParent>()))
        {
            GetComponent<EnemyParent>().Despawn();
            return;
        }
        if (_summonedChoice != 0)
        {
            Publish(_summonedChoice, true);
            return;
        }
        var natural = definitions.Where(d => d.Natural).ToArray();
        if (natural.Length == 0) return;
        // Rolls only once. Later spawns of the same enemy republish the cached choice.
        if (_choice < 0)
        {
            var enabled = natural
                .Where(d => Lorrato.MergedEnemyMod.Plugin.IsMutationEnabled(d.Name))
                .ToArray();
            // No enabled definitions gives 0. One enabled definition rolls it alone, and several
            // go to the pool roll.
            _choice = enabled.Length == 0 ? 0
                : enabled.Length == 1 ? RollSingle(enabled[0])
                : RollFromPool(enabled);
        }
        Publish(_choice, false);
    }

    private int RollSingle(MutationDefinition definition)
    {
        if (!definition.UsesLegacyAbility)
        {
            if (definition.Id == 15) return GnomeGroupChoice(definition);
            return definition.Id == BigBangPopulation.Id ? BigBangGroupChoice(definition) : Roll(definition);
        }
        return LegacyMutations.Roll(definition, GetComponent<EnemyParent>()) ? definition.Id : 0;
    }

    private int RollFromPool(MutationDefinition[] enabled)
    {
        var first = RollSingle(enabled[0]);
        // A held-back pack member stays suppressed, and a claimed Big Bang slot keeps Big Bang.
        if (first <= 0 || first == BigBangPopulation.Id) return first;
        // Without a view id the pick is random. Otherwise it is a deterministic hash of view id
        // and levels completed, so the same enemy picks the same entry within a level.
        var id = GetComponent<PhotonView>()?.ViewID ?? 0;
        if (id == 0) return enabled[UnityEngine.Random.Range(0, enabled.Length)].Id;
        var level = RunManager.instance != null ? RunManager.instance.levelsCompleted : 0;
        // The arithmetic is unchecked and cast to uint, so the modulo below always lands in range:
        // with 3 enabled entries, hash % 3 is 0, 1 or 2.
        var hash = unchecked((uint)(id * -1640531535 ^ (level + 17) * -2048144777));
        hash ^= hash >> 13;
        hash *= 1540483477;
        hash ^= hash >> 15;
        return enabled[(int)(hash % enabled.Length)].Id;
    }

    /// <summary>
    /// Gnomes (id 15) pass 4 instead of 1 as the last argument.
    /// </summary>
    private int Roll(MutationDefinition definition) =>
        Lorrato.MergedEnemyMod.MutationAttach.RollReworkedMutation(GetComponent<EnemyParent>(), definition.Name, definition.Id == 15 ? 4 : 1) ? definition.Id : 0;

    private int GnomeGroupChoice(MutationDefinition definition)
    {
        // Gnomes without a forced id are grouped in fours by spawn order. Index 6, for example,
        // maps to the leader at index 4, and every member returns the leader's cached roll.
        var members = EnemyDirector.instance.enemiesSpawned.Where(parent => parent != null && parent.GetComponentInChildren<EnemyGnome>(true) != null && parent.GetComponent<MutationSelection>()?._summonedChoice is null or 0).ToList();
        var index = members.IndexOf(GetComponent<EnemyParent>());
        if (index < 0) return Roll(definition);
        var selection = For(members[index - index % 4]);
        if (selection._choice < 0) selection._choice = selection.Roll(definition);
        return selection._choice;
    }

    private int BigBangGroupChoice(MutationDefinition definition)
    {
        // Each pack's leader rolls once and claims the slot. The leader gets Big Bang and the
        // other members get the suppressed marker. An enemy not in the list rolls and claims on
        // its own.
        var members = EnemyDirector.instance.enemiesSpawned.Where(p => p != null && p.GetComponentInChildren<EnemyBang>(true) != null && For(p)._summonedChoice == 0).ToList();
        var self = GetComponent<EnemyParent>();
        var index = members.IndexOf(self);
        var packSize = BigBangPopulation.PackSize();
        if (index < 0)
        {
            if (BigBangPopulation.Occupied || Roll(definition) != definition.Id || !BigBangPopulation.Claim(self)) return 0;
            return definition.Id;
        }
        var selection = For(members[index - index % packSize]);
        if (selection._bigGroupChoice < 0) selection._bigGroupChoice = !BigBangPopulation.Occupied && selection.Roll(definition) == definition.Id && BigBangPopulation.Claim(selection.GetComponent<EnemyParent>()) ? definition.Id : 0;
        if (selection._bigGroupChoice == 0) return 0;
        return selection == this ? definition.Id : BigBangPopulation.Suppressed;
    }

    private void Publish(int choice, bool forced)
    {
        var view = GetComponent<PhotonView>();
        // RpcTarget.All includes the host, so the host applies its own choice through the same
        // handler.
        if (SemiFunc.IsMultiplayer() && view != null) view.RPC(forced ? "MutantForcedChoiceRPC" : "MutantChoiceRPC", RpcTarget.All, choice); else if (forced) MutantForcedChoiceRPC(choice); else MutantChoiceRPC(choice);
    }

    [PunRPC]
    public void MutantChoiceRPC(int choice, PhotonMessageInfo info = default)
    {
        // In multiplayer, only RPCs from the master client are accepted.
        if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)) return;
        Apply(choice, false);
    }

    [PunRPC]
    public void MutantForcedChoiceRPC(int choice, PhotonMessageInfo info = default)
    {
        // A forced choice of 0 or less is ignored.
        if (choice <= 0 || SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)) return;
        Apply(choice, true);
    }

    private void Apply(int choice, bool forced)
    {
        // The suppressed marker only affects enemies that have an EnemyBang child, and it
        // overrides any earlier choice.
        if (choice == BigBangPopulation.Suppressed && GetComponentInChildren<EnemyBang>(true) != null)
        {
            _choice = choice;
            BigBangPopulation.Suppress(GetComponent<EnemyParent>());
            return;
        }
        // Once a choice is set, a different choice is ignored. The only exception is a forced
        // choice replacing "no mutation" (0).
        if (_choice >= 0 && _choice != choice && (!forced || _choice != 0)) return;
        if (choice == 0)
        {
            _choice = 0;
            return;
        }
        var definition = MutationCatalog.Find(choice);
        var parent = GetComponent<EnemyParent>();
        var target = definition is not null && parent != null ? definition.On(parent) : null;
        if (definition is null || target == null) return;
        _choice = choice;
        // An existing component is reused rather than duplicated. In that case the log line below
        // is skipped.
        var existing = target.GetComponent(definition.MutationType);
        if (definition.UsesLegacyAbility) _legacyAbility = existing ?? LegacyMutations.Attach(definition, target, forced);
        else if (existing == null) target.gameObject.AddComponent(definition.MutationType);
        // The CleanupCrewFusion mutation also gets a MeltdownCrewDeath component.
        if (definition.MutationType == typeof(Lorrato.MergedEnemyMod.CleanupCrewFusion) && target.GetComponent<MeltdownCrewDeath>() == null) target.gameObject.AddComponent<MeltdownCrewDeath>();
        // Refreshes the cache again because new components with RPC methods may have been added.
        target.GetComponent<PhotonView>()?.RefreshRpcMonoBehaviourCache();
        MutantLanguage.EnemyName(parent, definition);
        if (existing != null) return;
        Log.Info($"[2.0] {parent.enemyName} became {definition.Name}.");
    }
}

[HarmonyPatch(typeof(EnemyParent), "SpawnRPC")]
internal static class MutationSpawnPatch
{
    /// <summary>
    /// Runs after every SpawnRPC, but in multiplayer only for master-sent calls. Enemies carrying
    /// RobeEcho are skipped.
    /// </summary>
    private static void Postfix(EnemyParent __instance, PhotonMessageInfo _info)
    {
        if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(_info)) return;
        if (__instance.TryGetComponent<RobeEcho>(out _)) return;
        var definitions = MutationCatalog.Matches(__instance);
        if (definitions.Length == 0) return;
        MutationSelection.For(__instance).Spawned(definitions);
    }
}
