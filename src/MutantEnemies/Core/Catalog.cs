/*
 * Describes each mutation as an immutable record: an id, a display name, a color, the base enemy
 * controller type it attaches to, its mutation type and a natural-spawn flag. A summon option
 * pairs one such record with an EnemySetup and a PrefabRef.
 */
using System;
using UnityEngine;

namespace Lorrato.MutantEnemies.Core {
    internal sealed class MutationDefinition {
        internal readonly int Id;
        internal readonly string Name;
        internal readonly Color32 Color;
        /// <summary>
        /// On searches for this type among the parent's children, including inactive ones.
        /// MutantToggleConfig matches it by exact type to pick a label.
        /// </summary>
        internal readonly Type Controller;
        internal readonly Type MutationType;
        /// <summary>
        /// Defaults to false. Only definitions with this set get a toggle in MutantToggleConfig.
        /// </summary>
        internal readonly bool Natural;

        internal MutationDefinition(int id, string name, Color32 color, Type controller, Type mutation,
            bool natural = false) {
            Id = id;
            Name = name;
            Color = color;
            Controller = controller;
            MutationType = mutation;
            Natural = natural;
        }

        /// <summary>True when the mutation type does not derive from Mutation.</summary>
        internal bool UsesLegacyAbility => !typeof(Mutation).IsAssignableFrom(MutationType);

        /// <summary>Find the base enemy's controller component under the parent.</summary>
        internal Component On(EnemyParent parent) => parent.GetComponentInChildren(Controller, true);
    }

    /// <summary>One prefab choice for the summoner.</summary>
    internal sealed class SummonChoice {
        internal readonly MutationDefinition Definition;
        internal readonly EnemySetup Setup;
        internal readonly PrefabRef Prefab;

        internal SummonChoice(MutationDefinition definition, EnemySetup setup, PrefabRef prefab) {
            Definition = definition;
            Setup = setup;
            Prefab = prefab;
        }
    }
}
