/*
 * Gives each supported enemy controller type reflection handles for its state field and
 * player-target field. It then turns those reads into a shared Phase and Target for each enemy.
 * Species.Load resolves the table against the loaded game types and returns a list of what could
 * not be found; it must run before BrainFor, which wraps the first matching controller in an
 * EnemyBrain. Each Refresh call re-reads the state, with separate paths for the Big Bang mutation,
 * for state held on a director and for the generic head controller. EnemyOrbRegistry records which
 * enemy family dropped each orb and, without a usable record, guesses a source by difficulty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
using PhotonHashtable = ExitGames.Client.Photon.Hashtable;
#pragma warning disable CS0618

namespace Lorrato.MutantEnemies.Core
{
    /// How one enemy type keeps its state and its target, read by reflection.
    public sealed class SpeciesInfo
    {
        public readonly string Name;
        /// <summary>
        /// Component type that BrainFor searches for on an enemy object.
        /// </summary>
        public readonly Type Controller;
        /// <summary>
        /// Null for the generic species, whose state is read from Enemy.CurrentState instead.
        /// </summary>
        internal readonly FieldInfo State;
        /// <summary>
        /// Null when the table names no field or the field is missing or not a PlayerAvatar.
        /// </summary>
        internal readonly FieldInfo Target;
        internal readonly bool GenericState;
        /// <summary>
        /// Returns the shared director instance. It is set only for gnomes and Big Bang, and only
        /// when both director fields were found.
        /// </summary>
        internal readonly Func<object> Director;
        internal readonly FieldInfo DirectorState;
        internal readonly FieldInfo DirectorTarget;
        /// <summary>
        /// Per-species cache of the classification for each integer state value, so PhaseRules runs
        /// once per value.
        /// </summary>
        readonly Dictionary<int, Core.Phase> _phases = new Dictionary<int, Core.Phase>();

        internal SpeciesInfo(string name, Type controller, FieldInfo state, FieldInfo target, bool generic,
            Func<object> director = null, FieldInfo directorState = null, FieldInfo directorTarget = null)
        {
            Name = name; Controller = controller; State = state; Target = target; GenericState = generic;
            Director = director; DirectorState = directorState; DirectorTarget = directorTarget;
        }

        /// <summary>
        /// Shared by every species, keyed by enum type and numeric value, so each enum's ToString
        /// runs only once per value.
        /// </summary>
        static readonly Dictionary<ValueTuple<Type, long>, string> Names =
            new Dictionary<ValueTuple<Type, long>, string>();

        /// <summary>
        /// Null gives an empty name, and non-enum states call ToString on every read.
        /// </summary>
        internal string NameOf(object state)
        {
            if (state == null) return "";
            if (!(state is Enum)) return state.ToString();
            var key = new ValueTuple<Type, long>(state.GetType(), Convert.ToInt64(state));
            if (!Names.TryGetValue(key, out var name)) Names[key] = name = state.ToString();
            return name;
        }

        /// <summary>
        /// The cache key is the state's integer value, so the state must convert to Int32. The
        /// generic species classifies under "EnemyState" rather than its own name. An Unknown
        /// result is cached too, so the warning is not retried.
        /// </summary>
        internal Phase PhaseOf(object state)
        {
            var key = Convert.ToInt32(state);
            if (_phases.TryGetValue(key, out var known)) return known;
            var name = state.ToString();
            known = PhaseRules.Classify(GenericState ? "EnemyState" : Name, name);
            if (known == Phase.Unknown)
                Log.Once("state:" + Name + "." + name, Name + " entered state '" + name + "', which this build does not know; its mutation waits.");
            return _phases[key] = known;
        }
    }

    public static class Species
    {
        /// <summary>
        /// A null target means none is read from the controller. Gnomes and Big Bang take it from
        /// their director, the head controller from Enemy's target field, and EnemyHunter has
        /// neither, so its Target stays null.
        /// </summary>
        static readonly (string Type, string Target)[] Table =
        {
            ("EnemyAnimal", "playerTarget"),
            ("EnemyBang", null),  // Big Bang; its target lives on the director
            ("EnemyBeamer", "playerTarget"),
            ("EnemyBirthdayBoy", "playerTarget"),
            ("EnemyBowtie", "playerTarget"),
            ("EnemyCeilingEye", "targetPlayer"),
            ("EnemyDuck", "playerTarget"),
            ("EnemyElsa", "playerTarget"),
            ("EnemyFloater", "targetPlayer"),
            // Gnome: its target lives on the gnome director.
            ("EnemyGnome", null),
            ("EnemyHeadGrabber", "playerTarget"),
            ("EnemyHeartHugger", "currentTarget"),
            ("EnemyHidden", "playerTarget"),
            ("EnemyHunter", null),  // Huntsman
            ("EnemyOogly", "targetPlayer"),
            ("EnemyRobe", "targetPlayer"),
            ("EnemyRunner", "targetPlayer"),
            ("EnemyShadow", "playerTarget"),
            ("EnemySlowMouth", "playerTarget"),
            ("EnemySlowWalker", "targetPlayer"),
            ("EnemySnatcher", "playerTarget"),
            ("EnemySpinny", "playerTarget"),
            ("EnemyThinMan", "playerTarget"),
            ("EnemyTick", "playerTarget"),
            ("EnemyTricycle", "playerTarget"),
            ("EnemyTumbler", "targetPlayer"),
            ("EnemyUpscream", "targetPlayer"),
            ("EnemyValuableThrower", "playerTarget"),
            ("EnemyHeadController", null)
        };

        static readonly List<SpeciesInfo> Loaded = new List<SpeciesInfo>();
        public static IReadOnlyList<SpeciesInfo> All { get { return Loaded; } }

        internal static FieldInfo EnemyTarget { get { return Native.EnemyTarget; } }

        /// <summary>
        /// Rebuilds Loaded from scratch, adding to the list returned by Native.Verify. A missing
        /// type or state field drops the species. A bad target field only drops the target, and the
        /// species still loads. Table order is the order in which BrainFor searches.
        /// </summary>
        public static List<string> Load()
        {
            Loaded.Clear();
            var missing = Native.Verify();
            foreach (var species in Table)
            {
                var type = AccessTools.TypeByName(species.Type);
                if (type == null) { missing.Add(species.Type + " missing"); continue; }
                // The head controller is the only generic species, so no currentState field is
                // looked up for it.
                var generic = species.Type == "EnemyHeadController";
                var state = generic ? null : AccessTools.Field(type, "currentState");
                if (!generic && state == null) { missing.Add(species.Type + ".currentState missing"); continue; }
                FieldInfo target = null;
                if (species.Target != null)
                {
                    target = AccessTools.Field(type, species.Target);
                    if (target == null || !typeof(PlayerAvatar).IsAssignableFrom(target.FieldType))
                    { missing.Add(species.Type + "." + species.Target + " missing"); target = null; }
                }
                if (generic && EnemyTarget == null) missing.Add("Enemy.TargetPlayerAvatar missing");
                // Two controllers' aggregates: gnomes and Big Bang keep their
                // state and target on a director.
                Func<object> director = null;
                FieldInfo directorState = null, directorTarget = null;
                var aggregate = species.Type == "EnemyGnome" ? typeof(EnemyGnomeDirector)
                              : species.Type == "EnemyBang" ? typeof(EnemyBangDirector) : null;
                if (aggregate != null)
                {
                    directorState = AccessTools.Field(aggregate, "currentState");
                    directorTarget = AccessTools.Field(aggregate, "playerTarget");
                    // If either director field is missing, Director stays null. That species then
                    // gets no target, because its table target is also null.
                    if (directorState == null || directorTarget == null)
                        missing.Add(aggregate.Name + " state/target missing");
                    else director = species.Type == "EnemyGnome"
                        ? (() => EnemyGnomeDirector.instance)
                        : (() => EnemyBangDirector.instance);
                }
                Loaded.Add(new SpeciesInfo(species.Type, type, state, target, generic, director, directorState, directorTarget));
            }
            return missing;
        }

        /// <summary>
        /// An object with a Trickster holding a controller is treated as a valuable thrower before
        /// any other species is tried. Otherwise the first loaded species whose controller is on
        /// the object wins, and null means none matched.
        /// </summary>
        public static EnemyBrain BrainFor(GameObject enemyObject)
        {
            var trickster = enemyObject.GetComponent<Mutations.Trickster>();
            if (trickster != null && trickster.Controller != null)
            {
                var plain = Loaded.Find(info => info.Controller == typeof(EnemyValuableThrower));
                if (plain != null) return new EnemyBrain(plain, trickster.Controller);
            }
            foreach (var info in Loaded)
            {
                var controller = enemyObject.GetComponent(info.Controller);
                if (controller != null) return new EnemyBrain(info, controller);
            }
            return null;
        }
    }

    public sealed class EnemyBrain
    {
        public readonly SpeciesInfo Species;
        public readonly Component Controller;
        public readonly Enemy Enemy;
        public Phase Phase { get; private set; }
        public string StateName { get; private set; } = "";
        public PlayerAvatar Target { get; private set; }

        internal EnemyBrain(SpeciesInfo species, Component controller)
        {
            Species = species; Controller = controller;
            // Falls back to any Enemy under the enemy's parent, inactive ones included. If none is
            // found, Refresh reports Gone.
            Enemy = controller.GetComponent<Enemy>() ?? controller.GetComponentInParent<EnemyParent>()?.GetComponentInChildren<Enemy>(true);
        }

        public bool Engaged { get { return PhaseRules.Engaged(Phase); } }

        public void Refresh()
        {
            // A destroyed controller or enemy reads as Gone with no target.
            if (Controller == null || Enemy == null) { Phase = Phase.Gone; Target = null; return; }
            // Big Bang keeps its own action on the mutation, so it is read
            // here entirely and never falls through to the generic path.
            if (Controller is EnemyBang)
            {
                var bang = Controller.GetComponent<Mutations.BigBang>();
                if (bang != null)
                {
                    // Without a BigBang component, an EnemyBang falls through to the generic
                    // reading below.
                    StateName = "BigBang." + bang.Action;
                    // Despawn and stun win over the action.
                    Phase = Enemy.CurrentState == EnemyState.Despawn ? Phase.Gone
                          : Enemy.IsStunned() ? Phase.Stunned
                          : bang.Action switch
                          {
                              Mutations.BigBangAction.Patrol or Mutations.BigBangAction.Idle => Phase.Dormant,
                              Mutations.BigBangAction.Investigate => Phase.Searching,
                              Mutations.BigBangAction.Pursue => Phase.Hunting,
                              Mutations.BigBangAction.Attack or Mutations.BigBangAction.Retreat => Phase.Attacking,
                              Mutations.BigBangAction.Dead => Phase.Gone,
                              _ => Phase.Attacking
                          };
                    // The raid target counts only while it is alive.
                    Target = World.Alive(bang.RaidTarget) ? bang.RaidTarget : null;
                    return;
                }
            }
            // The generic species reads the shared Enemy state, and the others read their own
            // state field by reflection.
            var state = Species.GenericState ? Enemy.CurrentState : Species.State.GetValue(Controller);
            StateName = Species.NameOf(state);
            // A null state reads as Unknown, and the despawn and stun checks below can still
            // override it.
            Phase = state == null ? Phase.Unknown : Species.PhaseOf(state);
            // A despawning enemy is gone whatever its own state says.
            if (Enemy.CurrentState == EnemyState.Despawn) Phase = Phase.Gone;
            // A stunned body is frozen where it stands.
            else if (Enemy.IsStunned()) Phase = Phase.Stunned;
            // Where a director holds the chase, its attack target is the
            // target, and an attacking director wakes a dormant body.
            PlayerAvatar direct = null;
            // When a director exists, it alone supplies the target, and only while its state is
            // named AttackPlayer or AttackSet. A null director instance falls to the later
            // branches, which give gnomes and Big Bang no target.
            var gov = Species.Director?.Invoke();
            if (gov != null)
            {
                var marking = Species.NameOf(Species.DirectorState.GetValue(gov));
                if (marking == "AttackPlayer" || marking == "AttackSet")
                {
                    direct = Species.DirectorTarget.GetValue(gov) as PlayerAvatar;
                    // Only Dormant is raised; stunned or gone bodies keep their phase.
                    if (Phase == Phase.Dormant) Phase = Phase.Hunting;
                }
            }
            else if (Species.GenericState) direct = Core.Species.EnemyTarget?.GetValue(Enemy) as PlayerAvatar;
            else if (Species.Target != null) direct = Species.Target.GetValue(Controller) as PlayerAvatar;
            // A target counts only while the brain is engaged and the player is alive; otherwise
            // it is cleared.
            Target = Engaged && World.Alive(direct) ? direct : null;
        }
    }

    /// Remembers which enemy each orb came from, and finds a likely source
    /// for orbs that were never recorded.
    internal static class EnemyOrbRegistry
    {
        /// <summary>
        /// Keyed by the orb component's instance ID. The orb reference is kept as well, so Prune
        /// can see when either object has been destroyed.
        /// </summary>
        static readonly Dictionary<int, (EnemyValuable orb, EnemyParent source)> ByOrbId
            = new Dictionary<int, (EnemyValuable, EnemyParent)>();

        /// <summary>
        /// A later record for the same orb replaces the earlier source, and objects without an
        /// EnemyValuable are ignored.
        /// </summary>
        internal static void Record(GameObject orbObject, EnemyParent source)
        {
            if (orbObject == null || source == null) return;
            var valuable = orbObject.GetComponent<EnemyValuable>();
            if (valuable == null) return;
            ByOrbId[valuable.GetInstanceID()] = (valuable, source);
        }

        // A destroyed parent or orb must not stay in the map.
        internal static void Prune()
        {
            // Stale keys are gathered first because removing entries while enumerating the
            // dictionary would throw.
            if (ByOrbId.Count == 0) return;
            var stale = new List<int>();
            foreach (var pair in ByOrbId)
                if (pair.Value.orb == null || pair.Value.source == null) stale.Add(pair.Key);
            for (var i = 0; i < stale.Count; i++) ByOrbId.Remove(stale[i]);
        }

        // Tier class from the orb's designed name, else its volume's target class.
        internal static int InferDifficultyTier(EnemyValuable orb)
        {
            if (orb == null) return 1;
            var name = orb.name ?? "";
            // "Big" is tested before "Medium", so a name holding both counts as tier 3. Any volume
            // type at or above Big also counts as 3, and a null orb or an unmatched one is tier 1.
            if (name.IndexOf("Big", StringComparison.OrdinalIgnoreCase) >= 0) return 3;
            if (name.IndexOf("Medium", StringComparison.OrdinalIgnoreCase) >= 0) return 2;
            var volume = orb.GetComponent<ValuableObject>();
            if (volume != null)
            {
                if ((int)volume.volumeType >= (int)ValuableVolume.Type.Big) return 3;
                if (volume.volumeType == ValuableVolume.Type.Medium) return 2;
            }
            return 1;
        }

        /// <summary>
        /// Any difficulty other than 2 or 3 counts as 1.
        /// </summary>
        static int DifficultyNumber(EnemyParent.Difficulty difficulty)
        {
            switch (difficulty)
            {
                case EnemyParent.Difficulty.Difficulty2: return 2;
                case EnemyParent.Difficulty.Difficulty3: return 3;
                default: return 1;
            }
        }

        static bool EligibleParent(EnemyParent parent, EnemyParent selfParent)
        {
            // Excludes the asking enemy's own family, families in unloaded scenes, and families
            // whose spawned flag reads true. An unreadable flag counts as false.
            if (parent == null || parent == selfParent || !parent.gameObject.scene.isLoaded) return false;
            // Suppressed packs, families holding a gravekeeper, and a Big Bang family while the
            // population is occupied are also refused.
            if (Native.Get(Native.ParentSpawned, parent, false)) return false;
            if (parent.GetComponent<BigBangPackSuppressed>() != null) return false;
            // A family holding a gravekeeper is never an orb's source.
            if (parent.GetComponentInChildren<Mutations.Gravekeeper>(true) != null) return false;
            // Big Bang directs its own squad; while it is occupied its
            // family is not a source either.
            if (parent.GetComponentInChildren<Mutations.BigBang>(true) != null
                && BigBangPopulation.Occupied) return false;
            return true;
        }

        static bool IsDeadOrSpent(EnemyParent parent)
        {
            // A family without EnemyHealth is not counted as dead. Unreadable flags count as
            // false, and only a readable current health at or below zero marks it spent.
            var health = parent.GetComponentInChildren<EnemyHealth>(true);
            if (health == null) return false;
            if (Native.Get(Native.EnemyDead, health, false)) return true;
            if (Native.Get(Native.EnemyDeadImpulse, health, false)) return true;
            object current = Native.EnemyHealthCurrent?.GetValue(health);
            return current is int healthCurrent && healthCurrent <= 0;
        }

        // Host-local orb evaluation. Prefer the original registry entry, then the nearest
        // dead or spent family whose difficulty tier matches the orb's volume size.
        internal static EnemyParent ResolveSource(EnemyValuable orb, EnemyParent selfParent)
        {
            // A registered source is returned without a death check, as long as it is still
            // eligible. Only when it is not does the nearest-tier scan run.
            if (orb == null) return null;
            var orbId = orb.GetInstanceID();
            if (ByOrbId.TryGetValue(orbId, out var registered)
                && EligibleParent(registered.source, selfParent))
                return registered.source;
            var director = EnemyDirector.instance;
            if (director == null || director.enemiesSpawned == null) return null;
            var tier = InferDifficultyTier(orb);
            EnemyParent best = null;
            var bestDistance = int.MaxValue;
            foreach (var parent in director.enemiesSpawned)
            {
                if (!EligibleParent(parent, selfParent) || !IsDeadOrSpent(parent)) continue;
                // For a tier 3 orb, a Difficulty2 family scores 1 and a Difficulty3 family scores
                // 0, which ends the scan. On a tie the earlier family in enemiesSpawned keeps the
                // slot.
                var distance = Math.Abs(DifficultyNumber(parent.difficulty) - tier);
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                best = parent;
                if (distance == 0) break;
            }
            return best;
        }
    }
}
