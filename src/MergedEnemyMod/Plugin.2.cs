/*
 * Starts the mod under BepInEx. It declares the plugin and the plugins it requires. In Awake it
 * publishes the logger, binds configuration, applies the Harmony patches in this assembly, loads
 * the prefabs used by the fusion types, registers the host-settings sync with Photon and
 * subscribes to scene loads.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using LogLevel = BepInEx.Logging.LogLevel;

namespace Lorrato.MergedEnemyMod
{
    // With HardDependency, BepInEx loads this plugin only when every listed plugin is present, and
    // loads those plugins first.
    [BepInPlugin(PluginInfo.PLUGIN_GUID, PluginInfo.PLUGIN_NAME, PluginInfo.PLUGIN_VERSION)]
    [BepInDependency("ModAuthorA.Gmoogly", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("ModAuthorA.GBoomDayBoy", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("ModAuthorB.MeltdownCrew", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("ModAuthorA.Gzorggy", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("ModAuthorA.GPeeper", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("ModAuthorA.Gmutinies", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("ModAuthorA.GGnomesAsHeadmanAndTrickster", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("ModAuthorB.BigBangForAll", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("ModAuthorC.REPOElsa", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("ModAuthorA.Gpoltergeist", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("ModAuthorB.FusedDuck", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("ModAuthorB.FusedTricycle", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("ModAuthorB.FusedTumbler", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("ModAuthorA.Grunner", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("ModAuthorB.FusedBowtie", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(BowtieRoomSafetyPlugin.ModId, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("ModAuthorB.DeadTime", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(HaunterSurfaceSafetyPlugin.ModId, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("ModAuthorD.RunnerTrudgeMoreFun", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
    public sealed partial class Plugin : BaseUnityPlugin
    {
        // Assigned in Awake. The null! only silences the nullable warning; MutationAttach and
        // other classes log through this field and need Awake to have run first.
        internal static ManualLogSource Log = null!;

        private void Awake()
        {
            // Set first so that every later step in Awake can log.
            Log = Logger;
            BindConfig();
            BindDisabledMutationConfig();
            // Configuration is bound before patching, so any patched method that runs afterwards
            // finds its entries already bound.
            new Harmony(PluginInfo.PLUGIN_GUID).PatchAll();
            // An empty root path is only logged; startup carries on.
            if (Paths.BepInExRootPath.Length == 0)
                Log.LogError("[Mutation] CRITICAL: Paths.BepInExRootPath is empty! Cannot load any bundles!");
            else
                Log.LogInfo($"[Mutation] Loading bundles but using RVAs, root path is: {Paths.BepInExRootPath}");
            // The bundle is ensured ahead of the LoadPrefab calls below.
            ExhibitLoader.EnsureBundle();
            // Each fusion type loads its prefab here, once, during plugin startup.
            DeadeyeFusion.LoadPrefab();
            RicochetFusion.LoadPrefab();
            PeeperFusion.LoadPrefab();
            DuckFusion.LoadPrefab();
            TumblerFusion.LoadPrefab();
            DeathlightFusion.LoadPrefab();
            ChatterjawFusion.LoadPrefab();
            DeliriumFusion.LoadPrefab();
            BangFusion.LoadPrefab();
            ParallaxFusion.LoadPrefab();
            PoltergeistFusion.LoadPrefab();
            ShadeBoyFusion.LoadPrefab();
            WranglerFusion.LoadPrefab();
            MirrorboundFusion.LoadPrefab();
            TricycleFusion.LoadPrefab();
            BoomdayBoyFusion.LoadPrefab();
            CleanupCrewFusion.LoadPrefab();
            RedlineFusion.LoadPrefab();
            BelladonnaFusion.LoadPrefab();
            ReverbFusion.LoadPrefab();
            TricksterFusion.LoadPrefab();
            SnatcherFusion.LoadPrefab();
            AnthemFusion.LoadPrefab();
            HoarderFusion.LoadPrefab();
            WidowFusion.LoadPrefab();
            AftershockFusion.LoadPrefab();
            SilkweaverFusion.LoadPrefab();
            ThreadwraithFusion.LoadPrefab();
            WorminFusion.LoadPrefab();
            SingularityFusion.LoadPrefab();
            FenrirFusion.LoadPrefab();
            FaultlineFusion.LoadPrefab();
            RuptureFusion.LoadPrefab();
            HouseEdgeFusion.LoadPrefab();
            FlambeFusion.LoadPrefab();

            // Adds MutationHostSync.Callbacks as a Photon callback target, so it receives Photon's
            // network callbacks from now on; Invalidate is called right after registration.
            Photon.Pun.PhotonNetwork.AddCallbackTarget(MutationHostSync.Callbacks);
            MutationHostSync.Invalidate();
            // RemoteFusionViewFixer.OnSceneLoaded runs on every scene load from here on; this
            // class never removes the handler.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += RemoteFusionViewFixer.OnSceneLoaded;
            Log.LogInfo($"[Mutation] Initialization complete. Using IDs, parents: {PluginInfo.PLUGIN_NAME} v{PluginInfo.PLUGIN_VERSION} active!");
        }
    }
}
