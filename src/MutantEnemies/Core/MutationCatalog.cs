/*
 * Holds the table of mutation definitions, each tying an id, name and tint to an enemy controller
 * type and a mutation behaviour type, and answers lookups against it. Definitions is built once
 * and grouped by controller into ByController, which Matches uses to find every definition whose
 * controller sits anywhere under an enemy. Match narrows that to one definition. Summonable walks
 * REPOLib's registered enemy setups to pair each supported definition with a spawnable prefab,
 * caching each pairing by id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lorrato.MutantEnemies.Mutations;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Lorrato.MutantEnemies.Core;

internal static class MutationCatalog
{
    /// <summary>
    /// Ids listed here are filtered out of Definitions. It must be declared above Definitions
    /// because static initializers run in text order and the filter reads it.
    /// </summary>
    internal static readonly int[] Withheld = [];

    /// <summary>
    /// These are the ids given to the House Edge, Hooligan and Abductor entries in Definitions.
    /// </summary>
    internal const int HouseEdgeId = 5;
    internal const int TricksterId = 15;
    internal const int AbductorId = 32;

    /// <summary>
    /// Linear search in Definitions order that returns null when no entry has the id; with
    /// duplicate ids the first one listed wins.
    /// </summary>
    internal static MutationDefinition Find(int id)
    {
        return Array.Find(Definitions, entry => entry.Id == id);
    }

    /// <summary>
    /// Returns every definition whose controller type is the type of a behaviour on the parent or
    /// its children, inactive ones included. A null parent gives an empty array.
    /// </summary>
    internal static MutationDefinition[] Matches(EnemyParent parent)
    {
        if (parent == null)
            return [];

        var behaviours = parent.GetComponentsInChildren<MonoBehaviour>(true);
        // When only one behaviour matches, the ByController array itself is returned, so the
        // caller shares it rather than getting a copy.
        MutationDefinition[] matches = null;
        List<MutationDefinition> additions = null;
        for (var index = 0; index < behaviours.Length; index++)
        {
            var behaviour = behaviours[index];
            if (behaviour == null || !ByController.TryGetValue(behaviour.GetType(), out var defs))
                continue;

            if (matches == null)
                matches = defs;
            else
            {
                // A second matching behaviour starts a merged list seeded with the first group.
                // Contains keeps each definition once even when the same controller type appears
                // twice.
                additions ??= new(matches);
                for (var at = 0; at < defs.Length; at++)
                    if (!additions.Contains(defs[at])) additions.Add(defs[at]);
            }
        }
        // The merged list is re-read through Definitions so the result follows table order, not
        // discovery order. For example, an enemy holding both a tick and a ceiling eye gets Power
        // Leech (1) before Deathgaze (2), whichever component was found first.
        return additions != null ? Definitions.Where(additions.Contains).ToArray() : matches ?? [];
    }

    /// <summary>
    /// Picks one definition in this order. A stored choice wins if its id resolves and On finds a
    /// target on this parent. Next comes the first match whose target already carries the mutation
    /// component. Otherwise it returns the first match, or null when there is none.
    /// </summary>
    internal static MutationDefinition Match(EnemyParent parent)
    {
        var selection = parent.GetComponent<MutationSelection>();
        if (selection is { ChoiceId: > 0 })
        {
            var selected = Find(selection.ChoiceId);
            if (selected != null && selected.On(parent) != null)
                return selected;
        }
        var matches = Matches(parent);
        foreach (var entry in matches)
            if (entry.On(parent)?.GetComponent(entry.MutationType) != null) return entry;
        return matches.Length > 0 ? matches[0] : null;
    }

    /// <summary>
    /// Lists the definitions that can be spawned, each paired with an enemy setup and a prefab the
    /// definition applies to. Entries with no such prefab are left out.
    /// </summary>
    internal static List<SummonChoice> Summonable()
    {
        var result = new List<SummonChoice>();
        var setups = REPOLib.Modules.Enemies.AllEnemies;
        foreach (var entry in Definitions)
        {
            if (!Supported(entry)) continue;
            if (entry.Id == BigBangPopulation.Id && BigBangPopulation.Occupied) continue;
            // A cached pair is reused only while both Unity references still compare non-null; a
            // destroyed setup or prefab sends the entry back through the search.
            if (SummonCache.TryGetValue(entry.Id, out var cached) && cached.Setup != null && cached.Prefab != null)
            {
                result.Add(new SummonChoice(entry, cached.Setup, cached.Prefab));
                continue;
            }
            var hint = ControllerHint(entry.Controller);
            var located = false;
            foreach (var setup in setups)
            {
                if (setup == null) continue;
                // In the first pass a setup is tried only when its name or one of its spawn prefab
                // names contains the controller hint, ignoring case. This takes the prefab from
                // the enemy it is named for rather than the first setup that happens to fit.
                if (hint.Length > 0 && setup.name?.IndexOf(hint, StringComparison.OrdinalIgnoreCase) < 0 &&
                    (setup.spawnObjects == null || setup.spawnObjects.All(prefab => prefab?.PrefabName?.IndexOf(hint, StringComparison.OrdinalIgnoreCase) < 0)))
                    continue;
                if (FindPrefab(setup, entry) is not { } match) continue;
                SummonCache[entry.Id] = (setup, match);
                result.Add(new SummonChoice(entry, setup, match));
                located = true;
                break;
            }
            if (located) continue;
            // A grouped or unfamiliar controller still remains summonable without relying on its filename.
            foreach (var setup in setups)
            {
                if (FindPrefab(setup, entry) is not { } match) continue;
                SummonCache[entry.Id] = (setup, match);
                result.Add(new SummonChoice(entry, setup, match));
                break;
            }
        }
        return result;
    }

    /// <summary>
    /// Turns a controller type name into the text expected in setup or prefab names. Known names
    /// get a spaced form, and others lose a leading "Enemy", so EnemyTick gives "Tick" and
    /// EnemyHeadController gives "Head".
    /// </summary>
    private static string ControllerHint(Type controller)
    {
        return controller.Name switch
        {
            "EnemySlowWalker" => "Slow Walker",
            "EnemyCeilingEye" => "Ceiling Eye",
            "EnemySlowMouth" => "Slow Mouth",
            "EnemyHeadGrabber" => "Head Grab",
            "EnemyHeartHugger" => "Heart Hugger",
            "EnemyValuableThrower" => "Valuable Thrower",
            "EnemyBirthdayBoy" => "Birthday Boy",
            "EnemyBombThrower" => "Bomb Thrower",
            "EnemyHeadController" => "Head",
            "EnemyThinMan" => "Thin Man",
            _ => controller.Name.StartsWith("Enemy", StringComparison.Ordinal) ? controller.Name.Substring(5) : controller.Name
        };
    }

    private static bool Supported(MutationDefinition entry)
    {
        return entry.UsesLegacyAbility || Species.All.Any(info => info.Controller == entry.Controller);
    }

    /// <summary>
    /// Returns the first spawn object whose prefab has an EnemyParent on its root that the
    /// definition can attach to. It returns null when the setup, its list or every candidate fails.
    /// </summary>
    private static PrefabRef FindPrefab(EnemySetup setup, MutationDefinition entry)
    {
        return setup?.spawnObjects?.Find(spawn =>
            spawn?.Prefab != null && spawn.Prefab.GetComponent<EnemyParent>() is { } parent && entry.On(parent) != null);
    }

    /// <summary>
    /// Matches returns merged results in this order and Summonable lists entries in it. The ids are
    /// not sequential, and the legacy entries are appended before the Withheld filter runs.
    /// </summary>
    internal static readonly MutationDefinition[] Definitions =
        new MutationDefinition[]
        {
            new(1, "Power Leech", new UnityEngine.Color32(39, 194, 161, 255), typeof(global::EnemyTick), typeof(PowerLeech), true),
            new(2, "Deathgaze", new UnityEngine.Color32(225, 63, 71, 255), typeof(global::EnemyCeilingEye), typeof(Deathgaze), true),
            new(49, "Eye-Stalker", EyeStalker.Tint, typeof(global::EnemyCeilingEye), typeof(EyeStalker), true),
            new(3, "Fenrir", new UnityEngine.Color32(111, 198, 243, 255), typeof(EnemyElsa), typeof(Fenrir), true),
            new(39, "Quackback", Quackback.Tint, typeof(global::EnemyDuck), typeof(Quackback), true),
            new(40, "Fusebell", Fusebell.Tint, typeof(global::EnemyTricycle), typeof(Fusebell), true),
            new(41, "Pickpocket", Statues.Tint, typeof(global::EnemyThinMan), typeof(Statues), true),
            new(42, "Switchblade", Switchblade.Tint, typeof(global::EnemyTumbler), typeof(Switchblade), true),
            new(43, "Skullblaster", Skullblaster.Tint, typeof(global::EnemySlowMouth), typeof(Skullblaster), true),
            new(44, "Broodspitter", Broodspitter.Tint, typeof(global::EnemySlowMouth), typeof(Broodspitter), true),
            new(45, "Mindward", Mindward.Tint, typeof(global::EnemyFloater), typeof(Mindward), true),
            new(4, "Wrangler", new UnityEngine.Color32(235, 174, 65, 255), typeof(EnemySnatcher), typeof(Wrangler), true),
            new(HouseEdgeId, "House Edge", new UnityEngine.Color32(204, 208, 219, 255), typeof(EnemySpinny), typeof(HouseEdge), true),
            new(TricksterId, "Hooligan", new UnityEngine.Color32(91, 210, 122, 255), typeof(EnemyGnome), typeof(Trickster), true),
            new(AbductorId, "Abductor", new UnityEngine.Color32(250, 133, 64, 255), typeof(EnemyOogly), typeof(Abductor), true),
            new(31, "Heartbreak", new UnityEngine.Color32(212, 69, 113, 255), typeof(EnemyHeartHugger), typeof(Heartbreak), true),
            new(29, "Necromancer", new UnityEngine.Color32(140, 87, 208, 255), typeof(EnemyHeadGrabber), typeof(Necromancer), true),
            new(48, "Gravekeeper", Gravekeeper.Tint, typeof(EnemyHeadGrabber), typeof(Gravekeeper), true),
            new(26, "Railgun", new UnityEngine.Color32(205, 165, 89, 255), typeof(EnemyValuableThrower), typeof(Railgun), true),
            new(50, "Hercules", Hercules.Tint, typeof(EnemyValuableThrower), typeof(Hercules), true),
            new(27, "Threadwraith", new UnityEngine.Color32(111, 91, 153, 255), typeof(EnemyRobe), typeof(Threadwraith), true),
            new(24, "Ringmaster", new UnityEngine.Color32(203, 114, 82, 255), typeof(global::EnemyBeamer), typeof(Ringmaster), true),
            new(17, "Silkweaver", new UnityEngine.Color32(186, 169, 139, 255), typeof(EnemyAnimal), typeof(Silkweaver), true),
            new(33, "Mirrorbound", new UnityEngine.Color32(82, 150, 147, 255), typeof(EnemyShadow), typeof(Mirrorbound), true),
            new(13, "Hijacker", new UnityEngine.Color32(161, 97, 155, 255), typeof(global::EnemyHidden), typeof(Snatcher), true),
            new(14, "Ricochet", new UnityEngine.Color32(173, 110, 68, 255), typeof(global::EnemyHunter), typeof(Deadeye), true),
            new(23, "Rupture", new UnityEngine.Color32(160, 105, 77, 255), typeof(global::EnemySlowWalker), typeof(Faultline), true),
            new(10, "Boomday Boy", new UnityEngine.Color32(255, 92, 83, 255), typeof(global::EnemyBirthdayBoy), typeof(BoomdayBoy), true),
            new(46, "Dullahan", Dullahan.Tint, typeof(EnemyHeadController), typeof(Dullahan), true),
            new(47, "Ambush Bug", AmbushBug.Tint, typeof(EnemyUpscream), typeof(AmbushBug), true),
        }.Concat(LegacyMutations.Definitions)
        .Where(entry => !Withheld.Contains(entry.Id))
        .ToArray();

    /// <summary>
    /// Keeps table order within each group. It must be declared after Definitions, since it is
    /// built from it during static initialization.
    /// </summary>
    private static readonly Dictionary<Type, MutationDefinition[]> ByController =
        Definitions.GroupBy(d => d.Controller)
            .ToDictionary(g => g.Key, g => g.ToArray());

    /// <summary>
    /// Per-id pairing found by Summonable, so later calls skip scanning every enemy setup.
    /// </summary>
    private static readonly Dictionary<int, (EnemySetup Setup, PrefabRef Prefab)> SummonCache = new();
}
