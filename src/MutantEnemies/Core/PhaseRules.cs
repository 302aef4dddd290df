/*
 * Maps an enemy's species name and state name to a Phase, and tells which phases count as engaged.
 * Classify first looks for an exact, case-sensitive match in a per-species override table. Failing
 * that, it scans ordered token groups for the first token found inside the state name. An empty
 * state or no match gives Phase.Unknown. Earlier groups win, so stun beats disappearance, which
 * beats noticing, attacking, hunting, searching and dormant.
 */
using System;
using System.Collections.Generic;

namespace Lorrato.MutantEnemies.Core {
    public static class PhaseRules {
        /// <summary>
        /// Only Noticed, Hunting and Attacking count; Searching, Dormant, Stunned, Gone and Unknown
        /// do not.
        /// </summary>
        public static bool Engaged(Phase phase) {
            return phase == Phase.Noticed || phase == Phase.Hunting ||
                   phase == Phase.Attacking;
        }

        /// <summary>
        /// An exact state here replaces the token rules for that species only: EnemyShadow "Leave"
        /// is Dormant, whereas the token rules send any other species' "Leave" to Gone.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, Phase>>
        Overrides = new Dictionary<string, Dictionary<string, Phase>> {
            ["EnemyCeilingEye"] = Map(("HasTarget", Phase.Attacking), ("TargetLost", Phase.Searching), ("Move", Phase.Dormant), ("Dormant", Phase.Dormant), ("Waiting", Phase.Dormant), ("Bonk", Phase.Dormant), ("Active", Phase.Noticed)),
            ["EnemyThinMan"] = Map(("Stand", Phase.Dormant), ("OnScreen", Phase.Noticed)),
            ["EnemyShadow"] = Map(("ChooseTarget", Phase.Searching), ("Follow", Phase.Hunting), ("CoolDown", Phase.Hunting), ("Leave", Phase.Dormant), ("Stuck", Phase.Attacking)),
            ["EnemyTick"] = Map(("Tumble", Phase.Attacking), ("TumbleEnd", Phase.Hunting), ("RideVehicle", Phase.Dormant), ("RunAway", Phase.Dormant), ("RunAwayIdle", Phase.Dormant)),
            ["EnemyTumbler"] = Map(("TumbleEnd", Phase.Hunting), ("Dash", Phase.Attacking)),
            ["EnemyHeartHugger"] = Map(("Grow", Phase.Dormant), ("Degrow", Phase.Dormant), ("Awake", Phase.Noticed), ("LookForPlayer", Phase.Hunting), ("LookAtPlayer", Phase.Noticed)),
            ["EnemySnatcher"] = Map(("FindNearbyValuable", Phase.Hunting), ("Disappointed", Phase.Dormant), ("Frustrated", Phase.Dormant), ("RiderPanic", Phase.Hunting)),
            ["EnemyValuableThrower"] = Map(("GetValuable", Phase.Hunting), ("PickUpTarget", Phase.Hunting), ("TargetPlayer", Phase.Hunting)),
            ["EnemyRobe"] = Map(("TargetPlayer", Phase.Hunting)),
            ["EnemyBirthdayBoy"] = Map(("GoToBalloonPlacement", Phase.Dormant), ("PlaceBalloon", Phase.Dormant), ("CreepyStare", Phase.Noticed), ("StandUp", Phase.Hunting), ("TargetPlayer", Phase.Hunting), ("Guarding", Phase.Hunting), ("LostPlayer", Phase.Hunting), ("Watch", Phase.Noticed)),
            ["EnemyBowtie"] = Map(("YellEnd", Phase.Hunting), ("Land", Phase.Hunting)),
            ["EnemyHunter"] = Map(("ShootEnd", Phase.Hunting)),
            ["EnemyDuck"] = Map(("DeTransform", Phase.Dormant)),
            ["EnemyElsa"] = Map(("PetSmall", Phase.Dormant), ("TransformBigToSmall", Phase.Dormant), ("Pursue", Phase.Hunting), ("SmallToBig", Phase.Noticed)),
            ["EnemySpinny"] = Map(("CloseMouth", Phase.Hunting), ("Prepare", Phase.Attacking), ("Spin", Phase.Attacking), ("Teleport", Phase.Hunting)),
            ["EnemySlowMouth"] = Map(("IdlePuke", Phase.Dormant), ("Detach", Phase.Hunting), ("Return", Phase.Dormant), ("ReturnOver", Phase.Dormant), ("Leave", Phase.Dormant)),
            ["EnemyHeadGrabber"] = Map(("GrabHead", Phase.Hunting), ("ReleaseHead", Phase.Hunting), ("CantReach", Phase.Hunting), ("Approaching", Phase.Hunting), ("Persecuting", Phase.Hunting), ("BegPlayer", Phase.Noticed), ("LookAtPlayer", Phase.Noticed), ("Return", Phase.Dormant)),
            ["EnemyOogly"] = Map(("CeilingRoam", Phase.Dormant), ("FindCeiling", Phase.Dormant)),
            ["EnemyBeamer"] = Map(("Seek", Phase.Searching)),
            ["EnemyUpscream"] = Map(("Leave", Phase.Dormant)),
            ["EnemyState"] = Map(("Roaming", Phase.Dormant), ("ChaseBegin", Phase.Noticed),
                ("Chase", Phase.Hunting), ("ChaseSlow", Phase.Hunting),
                ("ChaseEnd", Phase.Searching), ("Sneak", Phase.Hunting),
                ("None", Phase.Dormant))
        };
        /// <summary>
        /// Tokens match as case-sensitive substrings, hence pairs like "GoTo"/"Goto". Group order
        /// decides ties: "PlayerMove" also contains the Dormant token "Move", but Attacking is
        /// checked first, so it is Attacking.
        /// </summary>
        private static readonly (string[] tokens, Phase phase)[] Rules = {
            (new[] { "Stun" }, Phase.Stunned),
            (new[] { "Despawn", "Spawn", "Death", "Dead", "Leave", "Teleport", "AppearAtLevelPoint" }, Phase.Gone),
            (new[] { "Notice", "Spotted", "Discover", "AggroStart" }, Phase.Noticed),
            (new[] { "Attack", "Shoot", "Aim", "Yell", "Bite", "Chomp", "Slap", "Throw",
                 "Dive", "Wrestle", "Grab", "Snatch", "Fuse", "Tell", "Charge",
                 "Melee", "Puke", "Attached", "Tumble", "Damage", "Tentacle",
                 "BellRing", "Roulette", "Transform", "Jump", "Kick", "Punch",
                 "Tongue", "Disarm", "Lure", "PlayerPickup",
                 "PlayerMove", "PlayerRelease", "WreakHavoc" }, Phase.Attacking),
            (new[] { "GoTo", "Goto", "Chase", "Follow", "MoveToPlayer", "Aggro",
                 "LookUnder", "Sneak", "SeekPlayer" }, Phase.Hunting),
            (new[] { "Investigate", "Search", "LookAround", "Seek", "Retarget" }, Phase.Searching),
            (new[] { "Idle", "Roam", "Move", "BackToNavmesh", "BackToNavMesh", "FlyBack",
                 "Stand", "Ceiling" }, Phase.Dormant)
        };

        /// <summary>
        /// A repeated key keeps the later phase, because the indexer overwrites instead of
        /// throwing.
        /// </summary>
        private static Dictionary<string, Phase> Map(params (string, Phase)[] entries) {
            var result = new Dictionary<string, Phase>(StringComparer.Ordinal);
            foreach (var (key, phase) in entries) result[key] = phase;
            return result;
        }

        /// <summary>
        /// A null or empty state returns Unknown before any lookup; a null species would throw from
        /// the dictionary lookup.
        /// </summary>
        public static Phase Classify(string species, string state) {
            if (string.IsNullOrEmpty(state)) return Phase.Unknown;
            // For example, ("EnemyTick", "TumbleEnd") returns Hunting here, although the token
            // "Tumble" would otherwise give Attacking.
            if (Overrides.TryGetValue(species, out var map) && map.TryGetValue(state, out var phase))
                return phase;
            // For example, an unlisted species in "LookAroundIdle" hits "LookAround" and returns
            // Searching before the Dormant token "Idle" is reached.
            foreach (var (tokens, p) in Rules)
                foreach (var token in tokens)
                    if (state.IndexOf(token, StringComparison.Ordinal) >= 0) return p;
            return Phase.Unknown;
        }
    }
}
