/*
 * Sets up the BepInEx plugin. Awake binds the configuration, checks native enemy fields, applies
 * Harmony patches and installs the asset and sync helpers, then marks the peer build ready. The
 * configuration is bound inside a MutationConfiguration scope that is completed before
 * Species.Load reports any drift, and patching follows that report.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Lorrato.MergedEnemyMod;
using Lorrato.MutantEnemies.Core;

namespace Lorrato.MutantEnemies
{
    /// <summary>
    /// REPOLib is a hard dependency at version 4.3.0 or later; WranglerCable reads its registered
    /// items for the whip template.
    /// </summary>
    [BepInPlugin(Guid, Name, Version),
     BepInDependency("REPOLib", "4.3.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.lorrato.repomutations", Name = "REPO Mutant Enemies", Version = "2.1.3";
        Harmony _harmony;
        internal static ConfigEntry<float> LeechRadius;
        internal static ConfigEntry<float> LeechDrainRate;

        void Awake()
        {
            Log.Source = Logger;
            _harmony = new Harmony(Guid);
            List<string> drift;
            using (MutationConfiguration section =
                new MutationConfiguration(Config, MutationConfiguration.Build(Version, typeof(Plugin)), Logger))
            {
                // Both entries are host settings kept in range by AcceptableValueRange: radius 0
                // to 8 metres, drain 0 to 25 percentage points per second.
                LeechRadius = Config.Bind("PowerLeech", "Radius", 5f,
                    new ConfigDescription("Absorption radius in metres. Solid walls break the link. Host setting.", new AcceptableValueRange<float>(0f, 8f)));
                LeechDrainRate = Config.Bind("PowerLeech", "BatteryPercentPerSecond", 10f,
                    new ConfigDescription("Battery percentage points per second shared across each player's tools and separately across loose tools. Host setting.", new AcceptableValueRange<float>(0f, 25f)));
                // The PowerLeech entries and both installers bind within the section's scope,
                // before Complete is called.
                LegacyMutations.Install(Config, Logger, _harmony);
                MutantToggleConfig.Install(Config);
                section.Complete();
            }
            // Species.Load returns descriptions of native fields that differ; an empty list is
            // logged as full verification, and otherwise the count and entries are joined into one
            // warning.
            drift = Species.Load();
            if (drift.Count == 0) Log.Info($"{Name} {Version}: {Species.All.Count} native enemy controllers verified.");
            else Log.Warn($"{Name} {Version}: {drift.Count} native field(s) changed in this game build, affected mutations stay idle: " + string.Join("; ", drift));
            PatchEachClass(_harmony);
            Core.BatteryCrystalAssets.Install();
            DeadeyeAssets.Install(); FaultlineArt.Install(); MutantAssetPrewarm.Install(); MeltdownDeathHeads.Install(); RobeActors.Install(); ClownSnare.Install(); SilkWeb.Install(); SilkHeadCocoon.Install();
            Lorrato.MergedEnemyMod.MutationHostSync.Install();
            // Called last, after every patch and install has run.
            MutationPeerBuild.MarkReady();
        }

        static void PatchEachClass(Harmony harmony)
        {
            // Matches by namespace prefix, so Lorrato.MergedEnemyMod types are not patched by this
            // loop; only [HarmonyPatch] classes, so a plain class's own Prepare or Cleanup is not run as a hook.
            foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
                if (type.Namespace?.StartsWith("Lorrato.MutantEnemies", StringComparison.Ordinal) == true && type.IsDefined(typeof(HarmonyPatch), false))
                    PatchClass(harmony, type);
        }
        internal static void PatchClass(Harmony harmony, Type type)
        {
            // Each class is patched in its own try, so a failing class is logged and skipped
            // without stopping the rest; the inner exception's message is used when there is one.
            try { harmony.CreateClassProcessor(type).Patch(); }
            catch (Exception error) { Log.Error("Patch " + type.Name + " not applied: " + (error.InnerException ?? error).Message); }
        }
    }
}
