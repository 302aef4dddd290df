/*
 * Central static hub for the mutant enemy mod. InitializeAbilities stores the logger and binds the
 * configuration entries the rest of the mod reads. The migration helpers bump untouched old
 * default values to newer ones and record progress in MutationBalanceRevision. Other helpers
 * compute the mutant health multiplier and decide from the host-synced disabled list whether a
 * mutant may spawn. Game assets are looked up lazily and cached in private statics: the grenade
 * item, the Banger enemy setup, the Photon Blaster laser, and a cloned Cleanup Crew head
 * registered as a network prefab. The host-only spawners and the Boomday balloon chain use those
 * cached assets, so InitializeAbilities must run before any other member is used.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Lorrato.MutantEnemies.Core;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;
using REPOLib.Modules;
using ExitGames.Client.Photon;

namespace Lorrato.MergedEnemyMod
{
    /// <summary>
    /// Every member is static, so all of this state lives for the whole process and is shared by
    /// every level and lobby. The reference fields start as null! and only get real values once
    /// they are assigned.
    /// </summary>
    internal static class Plugin
    {
        public const string Guid = "com.lorrato.repomutations";
        public const string Name = "REPO Mutant Enemies";
        public const string Version = "1.3.7";
        /// <summary>
        /// Assigned first in InitializeAbilities, because the migration, lookup and spawn helpers
        /// below all log through it.
        /// </summary>
        public static ManualLogSource Log { get; private set; } = null!;
        /// <summary>
        /// Each entry stays null until config.Bind assigns it. Reading .Value on an entry that has
        /// not been bound throws a NullReferenceException.
        /// </summary>
        public static ConfigEntry<float> MutationChancePerLevel = null!;
        public static ConfigEntry<float> MutationMaxChance = null!;
        public static ConfigEntry<int> MutationMaxMutantsPerLevel = null!;
        public static ConfigEntry<float> MutationHealthMultiplier = null!;
        public static ConfigEntry<float> MutationHealthBonusPerLevel = null!;
        public static ConfigEntry<float> MutationMaxHealthMultiplier = null!;
        public static ConfigEntry<float> MutationAuraRange = null!;
        public static ConfigEntry<float> MutationAuraIntensity = null!;
        public static ConfigEntry<bool> ReducedVisualParticles = null!;
        public static ConfigEntry<float> MutantOrbValueMultiplier = null!;
        public static ConfigEntry<bool> MutantOrbEffects = null!;
        public static ConfigEntry<string> MutationDisabledMutants = null!;
        public static ConfigEntry<int> MutationSurgeInterval = null!;
        /// <summary>
        /// Stores the highest balance migration step already applied. Each Migrate method returns
        /// early when this value is already at or above its own step, and raises it once it has
        /// run.
        /// </summary>
        public static ConfigEntry<int> MutationBalanceRevision = null!;
        /// <summary>
        /// Used only by CurrentHealthMultiplier(int). Enemies whose base health is at or above 350
        /// get at most 1.25x, whatever the configured multiplier is.
        /// </summary>
        public const int HeavyBaseHealthThreshold = 350;
        public const float HeavyHealthMultiplier = 1.25f;
        public static ConfigEntry<float> BoomdayFuseRange = null!;
        public static ConfigEntry<float> BoomdayFuseTime = null!;
        public static ConfigEntry<float> BoomdayExplodeCooldown = null!;
        public static ConfigEntry<int> BoomdayCoreDamage = null!;
        public static ConfigEntry<int> BoomdayBalloonDamage = null!;
        public static ConfigEntry<float> BoomdayBalloonTouchRadius = null!;
        public static ConfigEntry<float> MeltdownSlowSpeed = null!;
        public static ConfigEntry<float> MeltdownFastSpeed = null!;
        public static ConfigEntry<float> MeltdownBaseSpeed = null!;
        public static ConfigEntry<float> MeltdownHomingForce = null!;
        public static ConfigEntry<float> MeltdownHeadFlightSeconds = null!;   // how long each extra head chases before detonating
        public static ConfigEntry<int> MeltdownHeadDamage = null!;             // explosion damage of each extra head (vanilla head keeps its own)
        public static ConfigEntry<int> SnatcherDamage = null!;
        public static ConfigEntry<float> DeadeyeBeamSeconds = null!;
        public static ConfigEntry<int> RicochetDamage = null!;
        public static ConfigEntry<float> RicochetWarningSeconds = null!;
        public static ConfigEntry<float> ElsaCountdownSeconds = null!;
        public static ConfigEntry<float> ElsaTransformBlastSize = null!;
        public static ConfigEntry<int> ElsaTransformBlastDamage = null!;
        public static ConfigEntry<int> BigBangPackSize = null!;
        public static ConfigEntry<float> BigBangExplosionSize = null!;
        public static ConfigEntry<int> BigBangPlayerDamage = null!;
        public static ConfigEntry<int> BigBangEnemyDamage = null!;
        public static ConfigEntry<float> GluttonEatRadius = null!;
        public static ConfigEntry<int> GluttonMaxSwallowed = null!;
        public static ConfigEntry<int> GluttonHpPerPoint = null!;
        public static ConfigEntry<int> GluttonDamagePerPoint = null!;
        public static ConfigEntry<float> GluttonMassPerPoint = null!;
        public static ConfigEntry<float> GluttonDropInvincibleSeconds = null!;
        public static ConfigEntry<float> GluttonHurtEatCooldownSeconds = null!;
        public static ConfigEntry<float> AlphaCountdownSeconds = null!;
        public static ConfigEntry<float> AlphaHuntSeconds = null!;
        public static ConfigEntry<int> BelladonnaCargoCount = null!;
        public static ConfigEntry<int> BelladonnaBellWaveDamage = null!;
        public static ConfigEntry<float> BelladonnaCargoRadius = null!;
        public static ConfigEntry<float> BelladonnaCargoLaunchInterval = null!;
        public static ConfigEntry<float> BelladonnaCargoImpactMultiplier = null!;
        public static ConfigEntry<int> BelladonnaAttackDamage = null!;
        public static ConfigEntry<float> BelladonnaAngerSpeedMultiplier = null!;
        public static ConfigEntry<float> BelladonnaMemoryMultiplier = null!;
        public static ConfigEntry<float> FlambeGrenadeSpeed = null!;
        public static ConfigEntry<float> FlambeGrenadeFuse = null!;
        public const string FlambeGrenadeTag = "LorratoFlambeGrenade";
        public static ConfigEntry<float> SingularityPullRadius = null!;
        public static ConfigEntry<float> SingularityPullForce = null!;
        public static ConfigEntry<float> SingularityOrbitForce = null!;
        public static ConfigEntry<float> SingularityLaunchForce = null!;
        public static ConfigEntry<float> SingularityImpactMultiplier = null!;
        public static ConfigEntry<int> FaultlineEruptionCount = null!;
        public static ConfigEntry<float> FaultlineEruptionSpacing = null!;
        public static ConfigEntry<float> FaultlineEruptionDelay = null!;
        public static ConfigEntry<float> FaultlineEruptionSize = null!;
        public static ConfigEntry<int> FaultlineEruptionDamage = null!;
        public static ConfigEntry<float> FaultlineHitCooldown = null!;
        public static ConfigEntry<float> KaleidoscopeVolleyInterval = null!;
        public static ConfigEntry<float> KaleidoscopeMarkSpacing = null!;
        public static ConfigEntry<float> KaleidoscopeWarningSeconds = null!;
        public static ConfigEntry<float> KaleidoscopeBlastSize = null!;
        public static ConfigEntry<int> KaleidoscopeBlastDamage = null!;
        public static ConfigEntry<int> HouseEdgeBlastCount = null!;
        public static ConfigEntry<float> HouseEdgeRingRadius = null!;
        public static ConfigEntry<float> HouseEdgeWarningSeconds = null!;
        public static ConfigEntry<float> HouseEdgeBlastSize = null!;
        public static ConfigEntry<int> HouseEdgeBlastDamage = null!;
        public static ConfigEntry<float> HouseEdgeStepDelay = null!;
        public static ConfigEntry<float> ContagionInfectRadius = null!;
        public static ConfigEntry<int> ContagionInfectCount = null!;
        public static ConfigEntry<float> ContagionTrapSize = null!;
        public static ConfigEntry<int> ContagionTrapDamage = null!;
        public static ConfigEntry<float> ContagionCloudRadius = null!;
        public static ConfigEntry<float> ContagionCloudLifetime = null!;
        public static ConfigEntry<float> ContagionExposureSeconds = null!;
        public static ConfigEntry<float> PowerLeechRadius = null!;
        public static ConfigEntry<float> PowerLeechDrainPerSecond = null!;
        public static ConfigEntry<float> RailgunSpeedMultiplier = null!;
        public static ConfigEntry<float> RailgunImpactMultiplier = null!;
        public static ConfigEntry<float> RailgunChargeSeconds = null!;
        public static ConfigEntry<float> BlackoutRadius = null!;
        public static ConfigEntry<float> BlackoutLightMultiplier = null!;
        public static ConfigEntry<float> BlackoutRefreshInterval = null!;
        public static ConfigEntry<float> BlackoutSpeedMultiplier = null!;
        public static ConfigEntry<float> AftershockCorridorLength = null!;
        public static ConfigEntry<float> AftershockStartWidth = null!;
        public static ConfigEntry<float> AftershockCloseSeconds = null!;
        public static ConfigEntry<int> AftershockClapDamage = null!;
        public static ConfigEntry<float> AftershockGrabDisableSeconds = null!;
        public static ConfigEntry<float> WesleyAttackCooldown = null!;
        public static ConfigEntry<float> WesleyTargetRange = null!;
        public static ConfigEntry<float> WesleyWarningSeconds = null!;
        public static ConfigEntry<float> HydroshockRadius = null!;
        public static ConfigEntry<int> HydroshockDamage = null!;
        public static ConfigEntry<float> HydroshockCooldown = null!;
        public static ConfigEntry<float> HydroshockWarning = null!;
        public static ConfigEntry<float> FlashpointRadius = null!;
        public static ConfigEntry<int> FlashpointDamage = null!;
        public static ConfigEntry<float> FlashpointCooldown = null!;
        public static ConfigEntry<float> FlashpointWarning = null!;
        public static ConfigEntry<float> ScramblerRadius = null!;
        public static ConfigEntry<float> ScramblerForce = null!;
        public static ConfigEntry<int> ScramblerDamage = null!;
        public static ConfigEntry<float> CrossfireLength = null!;
        public static ConfigEntry<float> CrossfireHalfWidth = null!;
        public static ConfigEntry<int> CrossfireDamage = null!;
        public static ConfigEntry<float> BarrageLength = null!;
        public static ConfigEntry<float> BarrageHalfWidth = null!;
        public static ConfigEntry<int> BarrageDamage = null!;
        public static ConfigEntry<float> EffigyEscapeDistance = null!;
        public static ConfigEntry<int> EffigyDamage = null!;
        public static ConfigEntry<float> EffigyCooldown = null!;
        public static ConfigEntry<float> EffigyWarning = null!;
        /// <summary>
        /// Holds the cached result of GetGrenadeItem. _grenadeSearched marks that the search has
        /// run, so a null result is returned from then on without searching again.
        /// </summary>
        private static Item? _grenadeItem;
        private static bool _grenadeSearched;
        /// <summary>
        /// Cached EnemySetup for the Banger, filled on the first successful SpawnPackBanger call
        /// and reused after that.
        /// </summary>
        private static EnemySetup? _bangSetup;
        /// <summary>
        /// Cached laser prefab. Unlike the grenade cache, it is filled only on success, so a failed
        /// lookup is tried again on the next call.
        /// </summary>
        private static SemiLaser? _blasterLaserPrefab;
        /// <summary>
        /// Starts at 50 and is replaced with the found gun's gunRange when
        /// GetPhotonBlasterLaserPrefab locates the weapon.
        /// </summary>
        public static float PhotonBlasterRange { get; private set; } = 50f;
        // --- Meltdown Crew extra head: a second (slow) and third (fast) head shot on the same
        //     volley, at 0.5x / 2x speed, alongside the vanilla Cleanup Crew head. They are
        //     registered as their own network prefab so they replicate across clients. ---
        private const string MeltdownHeadPrefabId = "Lorrato/MeltdownExtraHead";
        private static PrefabRef? _meltdownHeadRef;
        /// <summary>
        /// Set before the build attempt, so a failed build is not retried. _meltdownHeadRef then
        /// stays null and every spawn request is skipped.
        /// </summary>
        private static bool _meltdownHeadBuilt;

        /// <summary>
        /// Binds the visual, mutation, Meltdown Crew, Singularity and Railgun entries with their
        /// defaults and descriptions, then hands the same ConfigFile to ReworkConfiguration.Bind.
        /// </summary>
        internal static void InitializeAbilities(ConfigFile config, ManualLogSource logger)
        {
            Log = logger;
            // Loads the shaders before any config is bound.
            MutationArt.LoadShaders();
            // The local client's particle setting is copied into MutationArt right away. The
            // handler below keeps the copy current when the value changes at runtime.
            ReducedVisualParticles = config.Bind("Visuals", "ReducedParticles", false,
                "Reduce decorative impact debris only. Attack boundaries, targets, timing and damage remain identical. Client-local setting.");
            MutationArt.ReducedParticles = ReducedVisualParticles.Value;
            // Without this subscription, a change to the setting would not reach MutationArt until
            // the next InitializeAbilities call.
            ReducedVisualParticles.SettingChanged += (_, _) => MutationArt.ReducedParticles = ReducedVisualParticles.Value;
            MutantOrbEffects = config.Bind("Visuals", "MutantOrbEffects", true,
                "Mutant-coloured native orb core and rotating faceted fragments. Client-local visuals; no extra lights or changes to collisions.");

            // AcceptableValueRange keeps the stored value between 0 and 0.5, so ChancePerLevel and
            // MaxChance can never exceed 0.5.
            MutationChancePerLevel = config.Bind("Mutation", "ChancePerLevel", 0.05f,
                new ConfigDescription("Normal mutation chance per displayed level (0.05 = 5%). Each eligible enemy or group rolls at displayed level times this value, up to MaxChance. In multiplayer the lobby host's value applies.",
                    new AcceptableValueRange<float>(0f, 0.5f)));
            MutationMaxChance = config.Bind("Mutation", "MaxChance", 0.5f,
                new ConfigDescription("Upper limit for a normal mutation roll (0.5 = 50%). Surge levels use guaranteed rolls. In multiplayer the lobby host's value applies.",
                    new AcceptableValueRange<float>(0f, 0.5f)));
            // This entry has no value range, so any integer is accepted. Its description treats 0
            // as unlimited.
            MutationMaxMutantsPerLevel = config.Bind("Mutation", "MaxMutantsPerLevel", 6,
                "Maximum number of distinct enemy bodies that can become mutants in one level, including guaranteed surge levels. " +
                "A four-Gnome Hooligan group uses four slots and Big Bang uses one. A respawning enemy does not use another slot. " +
                "Default 6. Set to 0 for unlimited mutations (the previous behaviour). In multiplayer the lobby host's value applies; choose it before opening the room.");
            // HealthMultiplier, HealthBonusPerLevel and MaxHealthMultiplier are combined in
            // CurrentHealthMultiplier. With the defaults 1.5, 0 and 1.5, the result is 1.5 at
            // every level.
            MutationHealthMultiplier = config.Bind("Mutation", "HealthMultiplier", 1.5f,
                "Base health multiplier applied to every mutated enemy.");
            MutationHealthBonusPerLevel = config.Bind("Mutation", "HealthBonusPerLevel", 0f,
                "Extra health multiplier per completed level. Default 0 keeps mutants at 1.5x native health at every level.");
            MutationMaxHealthMultiplier = config.Bind("Mutation", "MaxHealthMultiplier", 1.5f,
                "Hard cap for the level-scaled mutant health multiplier.");
            MutationAuraRange = config.Bind("Mutation", "AuraLightRange", 6f,
                "Range of the coloured aura light attached to every mutated enemy (works even on invisible enemies).");
            MutationAuraIntensity = config.Bind("Mutation", "AuraLightIntensity", 12f,
                "Brightness of the coloured aura light.");
            // Read through MutationHostSync.Current in IsMutationEnabled rather than directly.
            // Entries are split on commas, semicolons or newlines and compared after
            // NormalizeMutantName, so alias spellings also match.
            MutationDisabledMutants = config.Bind("Mutation", "DisabledMutants", "",
                "Comma-separated mutant names to exclude from natural spawns (for example: Power Leech, Boomday Boy, Ronin). In multiplayer the lobby host's list applies.");
            MutationSurgeInterval = config.Bind("Mutation", "GuaranteedSurgeInterval", 5,
                "Every Nth displayed level uses a 100% mutation roll for supported enemies, subject to MaxMutantsPerLevel and DisabledMutants. Default 5 means levels 5, 10, 15, ... Set to 0 to disable. In multiplayer the lobby host's value applies.");

            // The slow and fast factors scale BaseHeadSpeed. With the defaults, the slow head is
            // capped at 0.5 × 4 = 2 m/s and the fast one at 2 × 4 = 8 m/s.
            MeltdownSlowSpeed = config.Bind("BlastCrew", "SlowHeadSpeed", 0.5f,
                "Speed factor of the sluggish 2nd head in the volley (1 = normal Cleanup Crew head speed).");
            MeltdownFastSpeed = config.Bind("BlastCrew", "FastHeadSpeed", 2.0f,
                "Speed factor of the frantic 3rd head in the volley (1 = normal Cleanup Crew head speed).");
            MeltdownBaseSpeed = config.Bind("BlastCrew", "BaseHeadSpeed", 4.0f,
                "Reference horizontal head speed (m/s) that the slow/fast factors scale. The head's speed is capped at this x factor.");
            MeltdownHomingForce = config.Bind("BlastCrew", "FastHeadHomingForce", 12.0f,
                "Extra homing force applied to the fast head per (factor-1) so it actually reaches its higher speed and tracks the player.");
            MeltdownHeadFlightSeconds = config.Bind("BlastCrew", "HeadFlightSeconds", 7f,
                "How long each of the two EXTRA heads chases before it detonates. Set to roughly match the vanilla head's own fuse (~7s) so all three explode together — only their movement SPEED differs (0.5x / 2x).");
            MeltdownHeadDamage = config.Bind("BlastCrew", "ExtraHeadDamage", 75,
                "Explosion damage of each extra head. The original vanilla head still remains in the three-head volley.");
            SingularityPullRadius = config.Bind("Singularity", "PullRadius", 10f,
                "Singularity (mutated Bowtie): radius of the gravity well created by its yell.");
            SingularityPullForce = config.Bind("Singularity", "PullForce", 18f,
                "Singularity: inward acceleration applied to players and loose physics objects during the yell.");
            SingularityOrbitForce = config.Bind("Singularity", "OrbitForce", 13f,
                "Singularity: tangential acceleration that traps loose valuables in orbit during the yell.");
            SingularityLaunchForce = config.Bind("Singularity", "SlingshotForce", 20f,
                "Singularity: launch impulse used to fire captured valuables at players when the yell ends.");
            SingularityImpactMultiplier = config.Bind("Singularity", "SlingshotImpactMultiplier", 8f,
                "Singularity: temporary player-impact multiplier on slingshotted valuables.");
            RailgunSpeedMultiplier = config.Bind("Railgun", "ProjectileSpeedMultiplier", 1.75f,
                "Railgun (mutated Rugrat): multiplier applied to a valuable's velocity after it is thrown.");
            RailgunImpactMultiplier = config.Bind("Railgun", "ImpactDamageMultiplier", 9f,
                "Railgun: player-impact damage multiplier on its charged valuable (vanilla Rugrat uses 5x).");
            RailgunChargeSeconds = config.Bind("Railgun", "ChargeSeconds", 3.5f,
                "Railgun: duration of the charged impact multiplier and projectile trail.");
            // Runs last, after every entry above has been bound.
            ReworkConfiguration.Bind(config);
        }

        /// <summary>
        /// Step 1: replaces each listed entry's old default with a new value, but only where the
        /// user left that old default untouched. Custom values are left alone.
        /// </summary>
        private static void MigrateBalanceRevision1(ConfigFile config)
        {
            // Returns at once if the file already records revision 1 or higher, so the step runs
            // at most once per config file.
            if (MutationBalanceRevision.Value >= 1) return;
            bool reloadWasEnabled = config.SaveOnConfigSet;
            // Autosave is turned off so the many value changes are not each written to disk. The
            // file is saved once at the end, and the caller's previous setting is restored.
            config.SaveOnConfigSet = false;
            // Pattern for each call: (entry, old default, new value). For example, a
            // HealthMultiplier still at 2 becomes 1.65, while a user's 1.8 is left as it is.
            MigrateOldDefault(MutationHealthMultiplier, 2f, 1.65f);
            MigrateOldDefault(MutationHealthBonusPerLevel, 0.05f, 0.03f);
            MigrateOldDefault(MutationMaxHealthMultiplier, 3.5f, 2.5f);
            MigrateOldDefault(MeltdownFastSpeed, 2f, 1.75f);
            MigrateOldDefault(MeltdownHomingForce, 12f, 9f);
            MigrateOldDefault(MeltdownHeadFlightSeconds, 7f, 6.5f);
            MigrateOldDefault(MeltdownHeadDamage, 75, 50);
            MigrateOldDefault(SnatcherDamage, 25, 20);
            MigrateOldDefault(DeadeyeBeamSeconds, 3f, 2.5f);
            MigrateOldDefault(ElsaCountdownSeconds, 3.5f, 4f);
            MigrateOldDefault(ElsaTransformBlastSize, 1.05f, 0.9f);
            MigrateOldDefault(ElsaTransformBlastDamage, 45, 35);
            MigrateOldDefault(AlphaHuntSeconds, 12f, 9f);
            MigrateOldDefault(BelladonnaCargoCount, 4, 3);
            MigrateOldDefault(BelladonnaCargoRadius, 10f, 9f);
            MigrateOldDefault(BelladonnaCargoLaunchInterval, 0.18f, 0.25f);
            MigrateOldDefault(BelladonnaCargoImpactMultiplier, 6f, 4f);
            MigrateOldDefault(BelladonnaAttackDamage, 60, 35);
            MigrateOldDefault(BelladonnaAngerSpeedMultiplier, 2.5f, 1.75f);
            MigrateOldDefault(BelladonnaMemoryMultiplier, 2f, 1.5f);
            MigrateOldDefault(FlambeGrenadeSpeed, 5f, 4.5f);
            MigrateOldDefault(FlambeGrenadeFuse, 3f, 3.5f);
            MigrateOldDefault(SingularityPullRadius, 9f, 8f);
            MigrateOldDefault(SingularityPullForce, 16f, 12f);
            MigrateOldDefault(SingularityOrbitForce, 11f, 9f);
            MigrateOldDefault(SingularityLaunchForce, 18f, 14f);
            MigrateOldDefault(SingularityImpactMultiplier, 7f, 5f);
            MigrateOldDefault(FaultlineEruptionCount, 4, 3);
            MigrateOldDefault(FaultlineEruptionSpacing, 2.1f, 2f);
            MigrateOldDefault(FaultlineEruptionDelay, 0.8f, 1.1f);
            MigrateOldDefault(FaultlineEruptionSize, 0.75f, 0.65f);
            MigrateOldDefault(FaultlineEruptionDamage, 32, 22);
            MigrateOldDefault(ContagionInfectRadius, 9f, 8f);
            MigrateOldDefault(ContagionInfectCount, 3, 2);
            MigrateOldDefault(ContagionTrapSize, 0.9f, 0.75f);
            MigrateOldDefault(ContagionTrapDamage, 35, 22);
            MigrateOldDefault(RailgunSpeedMultiplier, 1.65f, 1.45f);
            MigrateOldDefault(RailgunImpactMultiplier, 8f, 6f);
            MigrateOldDefault(RailgunChargeSeconds, 3f, 2.6f);
            MigrateOldDefault(AftershockCorridorLength, 12f, 10f);
            MigrateOldDefault(AftershockStartWidth, 9f, 8f);
            MigrateOldDefault(AftershockCloseSeconds, 2.1f, 2.6f);
            MigrateOldDefault(AftershockClapDamage, 45, 35);
            MigrateOldDefault(AftershockGrabDisableSeconds, 1.4f, 1f);
            // The revision is raised before the single Save, so the saved file already carries the
            // new revision number.
            MutationBalanceRevision.Value = 1;
            config.SaveOnConfigSet = reloadWasEnabled;
            config.Save();
            Log.LogDebug("Processed legacy balance revision 1 compatibility values.");
        }
        /// <summary>
        /// Step 2: for most entries, reverses step 1 by mapping step 1's values back to the
        /// stronger ones. Run in order from revision 0, an untouched HealthMultiplier goes 2 → 1.65
        /// → 2.
        /// </summary>
        private static void MigrateBalanceRevision2(ConfigFile config)
        {
            if (MutationBalanceRevision.Value >= 2) return;
            bool wasEnabled = config.SaveOnConfigSet; config.SaveOnConfigSet = false;
            MigrateOldDefault(MutationHealthMultiplier, 1.65f, 2f);
            MigrateOldDefault(MutationHealthBonusPerLevel, 0.03f, 0.05f);
            MigrateOldDefault(MutationMaxHealthMultiplier, 2.5f, 3.5f);
            MigrateOldDefault(MeltdownFastSpeed, 1.75f, 2f); MigrateOldDefault(MeltdownHomingForce, 9f, 12f);
            MigrateOldDefault(MeltdownHeadFlightSeconds, 6.5f, 7f); MigrateOldDefault(MeltdownHeadDamage, 50, 75);
            // Not every pair is a reversal. SnatcherDamage goes from 20 to 45, and several others
            // (ElsaTransformBlastDamage, AlphaHuntSeconds, FaultlineEruptionDamage,
            // ContagionTrapDamage, the Aftershock values) end above their step 0 values.
            MigrateOldDefault(SnatcherDamage, 20, 45); MigrateOldDefault(DeadeyeBeamSeconds, 2.5f, 3f);
            MigrateOldDefault(ElsaCountdownSeconds, 4f, 3.5f); MigrateOldDefault(ElsaTransformBlastSize, 0.9f, 1.05f);
            MigrateOldDefault(ElsaTransformBlastDamage, 35, 60); MigrateOldDefault(AlphaHuntSeconds, 9f, 15f);
            MigrateOldDefault(BelladonnaCargoCount, 3, 4); MigrateOldDefault(BelladonnaCargoRadius, 9f, 10f);
            MigrateOldDefault(BelladonnaCargoLaunchInterval, 0.25f, 0.18f); MigrateOldDefault(BelladonnaCargoImpactMultiplier, 4f, 6f);
            MigrateOldDefault(BelladonnaAttackDamage, 35, 60); MigrateOldDefault(BelladonnaAngerSpeedMultiplier, 1.75f, 2.5f);
            MigrateOldDefault(BelladonnaMemoryMultiplier, 1.5f, 2f); MigrateOldDefault(FlambeGrenadeSpeed, 4.5f, 5f);
            MigrateOldDefault(FlambeGrenadeFuse, 3.5f, 3f); MigrateOldDefault(SingularityPullRadius, 8f, 10f);
            MigrateOldDefault(SingularityPullForce, 12f, 18f); MigrateOldDefault(SingularityOrbitForce, 9f, 13f);
            MigrateOldDefault(SingularityLaunchForce, 14f, 20f); MigrateOldDefault(SingularityImpactMultiplier, 5f, 8f);
            MigrateOldDefault(FaultlineEruptionCount, 3, 4); MigrateOldDefault(FaultlineEruptionSpacing, 2f, 2.1f);
            MigrateOldDefault(FaultlineEruptionDelay, 1.1f, 0.8f); MigrateOldDefault(FaultlineEruptionSize, 0.65f, 0.75f);
            // FaultlineHitCooldown appears only in this step, moving an untouched 1.75 to 1.25.
            MigrateOldDefault(FaultlineEruptionDamage, 22, 40); MigrateOldDefault(FaultlineHitCooldown, 1.75f, 1.25f);
            MigrateOldDefault(ContagionInfectRadius, 8f, 9f); MigrateOldDefault(ContagionInfectCount, 2, 3);
            MigrateOldDefault(ContagionTrapSize, 0.75f, 0.9f); MigrateOldDefault(ContagionTrapDamage, 22, 50);
            MigrateOldDefault(RailgunSpeedMultiplier, 1.45f, 1.75f); MigrateOldDefault(RailgunImpactMultiplier, 6f, 9f);
            MigrateOldDefault(RailgunChargeSeconds, 2.6f, 3.5f); MigrateOldDefault(AftershockCorridorLength, 10f, 14f);
            MigrateOldDefault(AftershockStartWidth, 8f, 10f); MigrateOldDefault(AftershockCloseSeconds, 2.6f, 2.1f);
            MigrateOldDefault(AftershockClapDamage, 35, 60); MigrateOldDefault(AftershockGrabDisableSeconds, 1f, 1.8f);
            // Same order as step 1: set the revision, restore the autosave setting, then save
            // once.
            MutationBalanceRevision.Value = 2; config.SaveOnConfigSet = wasEnabled; config.Save();
            Log.LogInfo("Applied balance revision 2: restored strong defaults and raised underperforming mutants; custom values were preserved.");
        }
        /// <summary>
        /// Step 4 applies the playtest changes. It is skipped when the revision is already 4 or
        /// higher.
        /// </summary>
        private static void MigratePlaytestBalance(ConfigFile config)
        {
            if (MutationBalanceRevision.Value >= 4) return;
            // The Snatcher change from 45 to 40 applies only to files below revision 3. A file
            // that already recorded revision 3 keeps its Snatcher value, but still gets the
            // Hydroshock changes.
            if (MutationBalanceRevision.Value < 3) MigrateOldDefault(SnatcherDamage, 45, 40);
            MigrateOldDefault(HydroshockRadius, 9f, 12f); MigrateOldDefault(HydroshockDamage, 24, 32);
            // Jumps the revision straight to 4 and saves explicitly, without changing
            // SaveOnConfigSet.
            MutationBalanceRevision.Value = 4; config.Save();
            Log.LogInfo("Applied 1.3.3 playtest balance: Hydroshock old defaults upgraded; custom settings preserved.");
        }
        /// <summary>
        /// Integer entries are compared exactly. A value that differs by even 1 from the old
        /// default counts as customised.
        /// </summary>
        private static void MigrateOldDefault(ConfigEntry<int> entry, int oldValue, int newValue)
        {
            if (entry.Value == oldValue) entry.Value = newValue;
        }
        private static void MigrateOldDefault(ConfigEntry<float> entry, float oldValue, float newValue)
        {
            // Floats are compared within 0.0001, so a value read back from the file as, say,
            // 1.6500001 still counts as the untouched old default 1.65.
            if (Mathf.Abs(entry.Value - oldValue) <= 0.0001f) entry.Value = newValue;
        }

        /// <summary>
        /// Computes HealthMultiplier + levelsCompleted × BonusPerLevel, clamped between 0.1 and
        /// MaxHealthMultiplier. With bonus 0.05, max 3.5 and 4 levels completed: 1.5 + 0.2 = 1.7.
        /// With max 1.5, the same input gives 1.5.
        /// </summary>
        public static float CurrentHealthMultiplier()
        {
            // Uses level 0 when there is no RunManager (for example outside a run). Negative level
            // counts are raised to 0.
            int level = RunManager.instance != null ? Mathf.Max(0, RunManager.instance.levelsCompleted) : 0;
            // A negative bonus is treated as 0, and a max below 0.1 is raised to 0.1. This keeps
            // the clamp's upper bound from falling under its lower bound, so the result is never
            // below 0.1.
            return Mathf.Clamp(MutationHealthMultiplier.Value + level * Mathf.Max(0f, MutationHealthBonusPerLevel.Value),
                0.1f, Mathf.Max(0.1f, MutationMaxHealthMultiplier.Value));
        }

        // Large enemies (>= 350 base HP) are capped at a lower health multiplier.
        public static float CurrentHealthMultiplier(int baseHealth)
        {
            // For example, with a scaled multiplier of 1.5: base health 349 returns 1.5, and base
            // health 400 returns min(1.5, 1.25) = 1.25. A scaled value below 1.25 passes through
            // unchanged for any base health.
            float scaled = CurrentHealthMultiplier();
            if (baseHealth < HeavyBaseHealthThreshold) return scaled;
            return Mathf.Min(scaled, HeavyHealthMultiplier);
        }

        /// <summary>
        /// Returns false only when some entry in the host's disabled list normalizes to the same
        /// key as mutantName. An empty or whitespace-only list enables every mutant.
        /// </summary>
        internal static bool IsMutationEnabled(string mutantName)
        {
            // Uses the host-synced value, not this client's own config entry, so all players in a
            // lobby agree on which mutants are excluded.
            string disabled = MutationHostSync.Current.DisabledMutants;
            if (string.IsNullOrWhiteSpace(disabled)) return true;
            string needle = NormalizeMutantName(mutantName);
            // Empty pieces are dropped, so "Ronin,,Power Leech" or a trailing comma still yields
            // just two entries.
            foreach (string entry in disabled.Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
                if (NormalizeMutantName(entry) == needle) return false;
            return true;
        }

        /// <summary>
        /// Builds a comparison key. Known localized names are first mapped to an English name.
        /// Accents, spaces and punctuation are then stripped and the result lowercased. Finally,
        /// older or alternate names are folded onto one canonical key.
        /// </summary>
        internal static string NormalizeMutantName(string value)
        {
            // The alias switch matches against the trimmed text in composed (FormC) form, so input
            // in composed or decomposed Unicode both hits the table.
            string trimmed = value.Trim().Normalize(NormalizationForm.FormC);
            // When nothing matches, the original value is kept. The loop below removes surrounding
            // whitespace anyway.
            value = trimmed switch { "特異点" or "シンギュラリティ" => "Singularity", "爆裂清掃員" or "メルトダウンクルー" => "Meltdown Crew", "ブームデーボーイ" or "爆誕ボーイ" => "Boomday Boy", "鳴き返し" => "Quackback", "導火鈴" => "Fusebell", "だるまさん" or "ネコババ" => "Pickpocket", "リバーブ" or "跳弾" => "Ricochet", "返し刃" => "Switchblade", "スカルブラスター" or "コンテイジョン" => "Skullblaster", "宿り口" or "ブルードスピッター" => "Broodspitter", "念結界" or "念障壁" or "マインドウォード" or "ポルターガイスト" => "Mindward", "影縫い" or "ブラックアウト" => "Threadwraith", "カレイドスコープ" or "座長" => "Ringmaster", "繭織り" or "グラトン" => "Silkweaver", "デュラハン" => "Dullahan", "待ち伏せ虫" => "Ambush Bug", "グレイブキーパー" or "墓守" => "Gravekeeper", "アイストーカー" or "ストーカーアイ" => "Eye-Stalker", "ヘラクレス" or "ハーキュリーズ" => "Hercules", _ => value };
            var builder = new StringBuilder(value.Length);
            // Decomposing (FormD) splits accented letters into a base letter plus a combining
            // mark, so the filter below can drop the mark. For example, "É" becomes "e".
            trimmed = value.Normalize(NormalizationForm.FormD);
            for (int i = 0; i < trimmed.Length; i++)
            { char c = trimmed[i]; if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(c)) builder.Append(char.ToLowerInvariant(c)); }
            string normalized = builder.ToString();
            // Alias folding happens after stripping, so "Dead Eye", "deadeye" and "Reverb" all map
            // to "ricochet", and "Blast Crew" maps to "meltdowncrew".
            if (normalized is "trickster" or "trickstar") return "hooligan";
            if (normalized == "deathlight") return "abductor";
            if (normalized == "aftershock") return "mirrorbound";
            if (normalized is "deadeye" or "reverb") return "ricochet";
            if (normalized == "statues") return "pickpocket";
            if (normalized == "snatcher") return "hijacker";
            if (normalized == "faultline") return "rupture";
            // CJK characters count as letters, so they survive the filter and can be matched here.
            if (normalized is "ronin" or "浪人") return "redline";
            if (normalized == "blastcrew") return "meltdowncrew";
            if (normalized == "blackout") return "threadwraith";
            if (normalized == "kaleidoscope") return "ringmaster";
            if (normalized == "glutton") return "silkweaver";
            if (normalized == "contagion") return "skullblaster";
            if (normalized == "poltergeist") return "mindward";
            // Any name without an alias is returned as its stripped, lowercased form.
            return normalized;
        }

        /// <summary>
        /// Returns the first enemy setup whose asset name contains nameContains, ignoring case. If
        /// none matches, returns the first setup with any spawn prefab that holds componentType,
        /// including inactive children. Returns null when neither pass finds one.
        /// </summary>
        private static EnemySetup? FindEnemySetup(string nameContains, Type componentType)
        {
            // The name pass runs first over the whole list. A name match anywhere wins over a
            // component match on an earlier setup.
            foreach (EnemySetup s in Enemies.AllEnemies)
                if (s != null && s.name.IndexOf(nameContains, StringComparison.OrdinalIgnoreCase) >= 0)
                    return s;
            // The component pass skips setups without spawnObjects and null prefab references.
            foreach (EnemySetup s in Enemies.AllEnemies)
            {
                if (s?.spawnObjects == null) continue;
                foreach (var pref in s.spawnObjects)
                {
                    GameObject? prefab = pref?.Prefab;
                    if (prefab != null && prefab.GetComponentInChildren(componentType, true) != null)
                        return s;
                }
            }
            return null;
        }

        /// <summary>
        /// Searches the item registry once and caches the result, preferring the plain grenade over
        /// variants such as stun or shock.
        /// </summary>
        public static Item? GetGrenadeItem()
        {
            // Flags an item as a grenade variant if its combined names contain any of the listed
            // words.
            bool IsVariant(string n)
            {
                n = n.ToLowerInvariant();
                return n.Contains("human") || n.Contains("stun") || n.Contains("duct")
                    || n.Contains("rubber") || n.Contains("sticky") || n.Contains("shock");
            }
            // The flag is set before the search, so an empty registry or an exception leaves the
            // cache at null, and later calls return null without searching again.
            if (_grenadeSearched) return _grenadeItem;
            _grenadeSearched = true;
            try
            {
                // Iterate items and prefer the plain grenade over its variants.
                Item? fallback = null;
                foreach (Item i in Items.AllItems)
                {
                    if (i == null || i.prefab == null) continue;
                    // Item name, display name and prefab name are joined so that a match on any of
                    // them counts.
                    string raw = i.name + " " + i.itemName + " " + i.prefab.PrefabName;
                    if (raw.IndexOf("grenade", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    GameObject? prefab = i.prefab.Prefab;
                    if (prefab == null) continue;
                    // A name containing "grenade" is not enough. The prefab must also carry an
                    // ItemGrenade component.
                    if (prefab.GetComponentInChildren<ItemGrenade>(true) == null) continue;
                    // The first non-variant grenade ends the loop. Until one is found, the first
                    // variant seen is kept as a fallback.
                    if (!IsVariant(raw)) { _grenadeItem = i; break; }
                    if (fallback == null) fallback = i;
                }
                // Uses the fallback only when no plain grenade turned up. If only variants exist,
                // the first variant found is used.
                if (_grenadeItem == null) _grenadeItem = fallback;
                Log.LogInfo("[Flambe] grenade item = " + (_grenadeItem != null ? _grenadeItem.name : "NOT FOUND") + ".");
            }
            catch (Exception ex) { Log.LogError($"[Flambe] grenade item lookup error: {ex}"); }
            return _grenadeItem;
        }

        public static void SpawnPackBanger(Vector3 pos)
        {
            try
            {
                // Only the master client (or singleplayer) spawns. On other clients the call does
                // nothing.
                if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
                // Looks for a setup named with "Bang" first, then for one spawning an EnemyBang.
                // The result is cached, so the lookup runs until it first succeeds.
                if (_bangSetup == null) _bangSetup = FindEnemySetup("Bang", typeof(EnemyBang));
                if (_bangSetup == null) { Log.LogWarning("[BigBang] Banger enemy setup not found."); return; }
                Enemies.SpawnEnemy(_bangSetup, pos, Quaternion.identity, false);
            }
            catch (Exception ex) { Log.LogError($"[BigBang] spawn error: {ex}"); }
        }

        /// <summary>
        /// Finds an ItemGunLaser's SemiLaser and records that item's gun range. Only a non-null
        /// result is cached.
        /// </summary>
        public static SemiLaser? GetPhotonBlasterLaserPrefab()
        {
            if (_blasterLaserPrefab != null) return _blasterLaserPrefab;
            try
            {
                foreach (Item i in Items.AllItems)
                {
                    if (i == null || i.prefab == null) continue;
                    string raw = i.name + " " + i.itemName + " " + i.prefab.PrefabName;
                    // First pass: only items whose combined names mention laser, photon or
                    // blaster.
                    if (raw.IndexOf("laser", StringComparison.OrdinalIgnoreCase) < 0
                        && raw.IndexOf("photon", StringComparison.OrdinalIgnoreCase) < 0
                        && raw.IndexOf("blaster", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    GameObject? prefab = i.prefab.Prefab;
                    if (prefab == null) continue;
                    ItemGunLaser? weapon = prefab.GetComponentInChildren<ItemGunLaser>(true);
                    if (weapon != null && weapon.semiLaser != null)
                    {
                        _blasterLaserPrefab = weapon.semiLaser;
                        ItemGun? gun = prefab.GetComponentInChildren<ItemGun>(true);
                        // The range is updated only when an ItemGun exists on the same prefab.
                        // Otherwise PhotonBlasterRange keeps its current value.
                        if (gun != null) PhotonBlasterRange = gun.gunRange;
                        break;
                    }
                }
                // Second pass: used when no named item has the laser. It takes the first item of
                // any name whose prefab has an ItemGunLaser with a SemiLaser.
                if (_blasterLaserPrefab == null)
                    foreach (Item i in Items.AllItems)
                    {
                        GameObject? prefab = i != null && i.prefab != null ? i.prefab.Prefab : null;
                        if (prefab == null) continue;
                        ItemGunLaser? weapon = prefab.GetComponentInChildren<ItemGunLaser>(true);
                        if (weapon != null && weapon.semiLaser != null)
                        {
                            _blasterLaserPrefab = weapon.semiLaser;
                            ItemGun? gun = prefab.GetComponentInChildren<ItemGun>(true);
                            if (gun != null) PhotonBlasterRange = gun.gunRange;
                            break;
                        }
                    }
                // Nothing is cached on failure, so the next call scans the registry again.
                if (_blasterLaserPrefab == null)
                    Log.LogWarning("[Deadeye] Photon Blaster prefab not ready; lookup will retry on the next shot.");
            }
            catch (Exception ex) { Log.LogError($"[Deadeye] blaster laser lookup error: {ex}"); }
            return _blasterLaserPrefab;
        }

        // ---- Meltdown Crew: extra heads (native Cleanup Crew heads at 0.5x / 2x) ----

        /// <summary>Build (once) the network-registered prefab for the extra heads. Returns null on failure.</summary>
        public static PrefabRef? GetMeltdownHeadPrefabRef()
        {
            // Returns the cached outcome after the first attempt, whether it succeeded or failed.
            if (_meltdownHeadBuilt) return _meltdownHeadRef;
            // REPOLib may already know this prefab from a previous session in this process; reuse it.
            if (NetworkPrefabs.TryGetNetworkPrefabRef(MeltdownHeadPrefabId, out PrefabRef existing))
            {
                // Reuses the registry entry when one exists under this id, instead of cloning and
                // registering again.
                _meltdownHeadBuilt = true;
                _meltdownHeadRef = existing;
                return _meltdownHeadRef;
            }
            // Marked as built before the attempt, so an exception or missing source still counts
            // as tried.
            _meltdownHeadBuilt = true;
            try
            {
                // Find the vanilla Cleanup Crew (EnemyBombThrower) head prefab to clone.
                EnemySetup? setup = FindEnemySetup("Bomb", typeof(EnemyBombThrower));
                // Takes the head from the first spawn prefab whose EnemyBombThrower has a head
                // assigned.
                GameObject? headSource = null;
                if (setup?.spawnObjects != null)
                    foreach (var pref in setup.spawnObjects)
                    {
                        GameObject? prefab = pref?.Prefab;
                        EnemyBombThrower? thrower = prefab != null ? prefab.GetComponentInChildren<EnemyBombThrower>(true) : null;
                        // Only the head object is cloned. The rest of the enemy prefab is left
                        // alone.
                        if (thrower != null && thrower.head != null) { headSource = thrower.head.gameObject; break; }
                    }
                if (headSource == null)
                { Log.LogWarning("[MeltdownCrew] head prefab not found; extra heads disabled."); return null; }

                // The clone serves as a template. DontDestroyOnLoad keeps it alive across scene
                // loads, because the registered prefab refers to it.
                GameObject extra = UnityEngine.Object.Instantiate(headSource);
                extra.name = "LorratoMeltdownExtraHead";
                UnityEngine.Object.DontDestroyOnLoad(extra);
                // Swap the native head script for the extra-head driver.
                extra.SetActive(false);
                EnemyBombThrowerHead? arcHead = extra.GetComponent<EnemyBombThrowerHead>();
                // DestroyImmediate removes the native head script at once. Deferred destruction
                // would leave it on the template when it is registered.
                if (arcHead != null) UnityEngine.Object.DestroyImmediate(arcHead);
                extra.AddComponent<MeltdownExtraHead>();
                // A null return leaves the ref null. Since the built flag is already set, the
                // extra heads then stay off.
                _meltdownHeadRef = NetworkPrefabs.RegisterNetworkPrefab(MeltdownHeadPrefabId, extra);
                if (_meltdownHeadRef == null) Log.LogWarning("[MeltdownCrew] RegisterNetworkPrefab returned null; extra heads disabled.");
                else Log.LogInfo("[MeltdownCrew] Registered the extra-head network prefab.");
            }
            catch (Exception ex) { Log.LogError($"[MeltdownCrew] head prefab build error: {ex}"); }
            return _meltdownHeadRef;
        }

        /// <summary>Spawn one extra head tagged with factor (0.5 slow / 2 fast) and same-origin direction.</summary>
        public static void SpawnMeltdownHead(Vector3 pos, Quaternion rot, Vector3 forward, float factor)
        {
            try
            {
                // Builds or fetches the prefab on first use, so the first spawn pays for the clone
                // and registration.
                PrefabRef? pref = GetMeltdownHeadPrefabRef();
                if (pref == null) { Log.LogWarning("[MeltdownCrew] no head prefab ref; skipping spawn."); return; }
                // The final argument is passed to SpawnNetworkPrefab as 0.
                GameObject? go = NetworkPrefabs.SpawnNetworkPrefab(pref, pos, rot, 0);
                if (go == null) { Log.LogWarning("[MeltdownCrew] SpawnNetworkPrefab returned null."); return; }
                // The copy comes from the inactive template, so it must be activated here before
                // its driver can run.
                go.SetActive(true);
                MeltdownExtraHead? driver = go.GetComponent<MeltdownExtraHead>();
                if (driver == null) { Log.LogWarning("[MeltdownCrew] spawned head has no driver component."); return; }
                // Launch receives the speed factor (0.5 slow, 2 fast) and the shared forward
                // direction after activation, so both extra heads start from the same volley
                // direction.
                driver.Launch(factor, forward);
                Log.LogInfo($"[MeltdownCrew] spawned extra head (factor {factor}, active={go.activeSelf}) at {pos}.");
            }
            catch (Exception ex) { Log.LogError($"[MeltdownCrew] spawn head error: {ex}"); }
        }

        // ---- Boomday Boy: serialized balloon chain ----

        public static void StartBalloonChain(List<GameObject> balloons, int damage, GameObject popEffect, PhotonView pv)
        {
            // An empty or null list does nothing.
            if (balloons == null || balloons.Count == 0) return;
            // Only the host starts the chain. Its explosions reach other clients through RPCs or
            // the local explode call.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            // The coroutine runs through MutationSceneRoutines, which takes no MonoBehaviour from
            // the caller.
            MutationSceneRoutines.Run(BalloonChainRoutine(balloons, damage, popEffect, pv));
        }

        /// <summary>
        /// Pops the balloons one at a time in list order, 0.1 seconds apart. With four balloons,
        /// the last pops about 0.3 seconds after the first. The list must not change while the
        /// routine runs, or the foreach throws.
        /// </summary>
        private static IEnumerator BalloonChainRoutine(List<GameObject> balloons, int damage, GameObject popEffect, PhotonView pv)
        {
            foreach (GameObject b in balloons)
            {
                // A balloon already destroyed is skipped, but its 0.1 second wait is kept, so the
                // spacing of the others does not change.
                if (b != null)
                {
                    // The position is read before Destroy below, since the object is gone
                    // afterwards.
                    Vector3 center = b.transform.position;
                    // The RPC path needs both multiplayer and a view. If pv is null in
                    // multiplayer, the local explode branch runs instead.
                    if (SemiFunc.IsMultiplayer() && pv != null)
                    {
                        // Sends the explosion to every client with a fixed 0.7 size and the given
                        // damage.
                        pv.RPC("BoomdayExplodeRPC", RpcTarget.All, center, 0.7f, damage);
                        if (popEffect != null) pv.RPC("BoomdayVfxRPC", RpcTarget.All, center);
                    }
                    else
                    {
                        // Singleplayer path: explodes directly with the same 0.7 size and damage,
                        // and the last argument set to 0.
                        FusionShared.ExplodeAuthoritative(center, 0.7f, damage, 0);
                        if (popEffect != null) UnityEngine.Object.Instantiate(popEffect, center, Quaternion.identity);
                    }
                    // The balloon is removed right after its explosion, so it cannot pop twice.
                    UnityEngine.Object.Destroy(b);
                }
                // The wait follows every list entry, including the last one, so the routine ends
                // 0.1 seconds after the final pop.
                yield return new WaitForSeconds(0.1f);
            }
        }

    }

}
