/*
 * Builds the mod's procedural art once, up front and again on the first scene load, and clears
 * per-map references on every scene unload. Install prewarms immediately and hooks both scene
 * events. Every step runs through Safe, so one failing step is logged as a warning and the rest
 * still run.
 */
using System;
using BepInEx.Logging;
using Lorrato.MergedEnemyMod;
using Lorrato.MutantEnemies.Core;
using UnityEngine.SceneManagement;

namespace Lorrato.MutantEnemies.Core;

/// <summary>
/// Foundation prewarm: builds procedural shaders/meshes once so first proc on a map is not
/// a shader-compile hitch, and clears per-map gameplay weak refs on scene unload.
/// </summary>
internal static class MutantAssetPrewarm
{
    /// <summary>
    /// Guards Install, so repeated calls neither prewarm again nor attach the scene handlers twice.
    /// </summary>
    private static bool _installed;
    /// <summary>
    /// Set on the first loaded scene only; later loads skip prewarming.
    /// </summary>
    private static bool _sceneWarmed;

    internal static void Install()
    {
        if (_installed) return;
        _installed = true;
        PrewarmAll();
        SceneManager.sceneLoaded += OnSceneLoaded;
        SceneManager.sceneUnloaded += OnSceneUnloaded;
    }

    /// <summary>
    /// The handlers stay attached for the life of the process; this one does work only on the first
    /// load after Install.
    /// </summary>
    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (_sceneWarmed) return;
        _sceneWarmed = true;
        PrewarmAll();
    }

    /// <summary>
    /// Each prune is wrapped separately, so an exception in one still lets the rest run.
    /// </summary>
    private static void OnSceneUnloaded(Scene scene)
    {
        Safe("Log.Prune", static () => Log.Prune());
        Safe("StatuesCartGrip.Prune", static () => StatuesCartGrip.Prune());
        Safe("ClownPhysics.Prune", static () => ClownPhysics.Prune());
        Safe("DeadeyeField.Prune", static () => DeadeyeField.Prune());
        Safe("MimicFog.Prune", static () => MimicFog.Prune());
        Safe("WranglerTraps.Prune", static () => WranglerTraps.Prune());
        Safe("Wrangler.Prune", static () => Mutations.Wrangler.Prune());
        Safe("Railgun.Prune", static () => Mutations.Railgun.Prune());
        Safe("Snatcher.Prune", static () => Mutations.Snatcher.Prune());
        Safe("Trickster.Prune", static () => Mutations.Trickster.Prune());
        Safe("Gravekeeper.Prune", static () => Mutations.Gravekeeper.Prune());
        Safe("EyeStalker.Prune", static () => Mutations.EyeStalker.Prune());
        Safe("Hercules.Prune", static () => Mutations.Hercules.Prune());
        Safe("HerculesThrownMonster.Prune", static () => HerculesThrownMonster.Prune());
        Safe("EnemyOrbRegistry.Prune", static () => EnemyOrbRegistry.Prune());
        Safe("BroodLarvaPool.PruneDead", static () => Mutations.BroodLarvaPool.PruneDead());
        Safe("BroodInfectionManager.Prune", static () => Mutations.BroodInfectionManager.Prune());
        // Removes null entries from the ward list; destroyed Unity objects compare equal to null
        // and are dropped too.
        Safe("Mindward.ActiveWards", static () => Mutations.Mindward.ActiveWards.RemoveAll(static w => w == null));
        Safe("BigBangPopulation.ResetIfUnloaded", static () => BigBangPopulation.ResetIfUnloaded());
    }

    internal static void PrewarmAll()
    {
        Safe("MutationArt", static () => MutationArt.LoadShaders());
        Safe("BigBangArt", static () => BigBangArt.Prewarm());
        Safe("DeadeyeArt", static () => DeadeyeArt.Prewarm());
        Safe("HeartGardenArt", static () => HeartGardenArt.Prewarm());
        Safe("RedlineArt", static () => RedlineArt.Prewarm());
        Safe("RedlineEcho", static () => RedlineEcho.Prewarm());
        Safe("SingularityArt", static () => SingularityArt.Prewarm());
        Safe("FusebellChargeVisual", static () => FusebellChargeVisual.Prewarm());
        Safe("ClownArt", static () => ClownArt.Prewarm());
        Safe("RobeArt", static () => RobeArt.Prewarm());
        Safe("SilkArt", static () => SilkArt.Prewarm());
        Safe("LoomMirrorArt", static () => LoomMirrorArt.Prewarm());
        Safe("StatuesTendril", static () => StatuesTendril.Prewarm());
        Safe("SwitchbladeArt", static () => SwitchbladeArt.Prewarm());
        Safe("GravekeeperArt", static () => GravekeeperArt.Prewarm());
        Safe("EyeStalkerArt", static () => EyeStalkerArt.Prewarm());
        Safe("EyeStalkerWave", static () => EyeStalkerWave.Prewarm());
        Safe("HerculesArt", static () => HerculesArt.Prewarm());
        Safe("DullahanArt", static () => DullahanArt.Prewarm());
        Safe("SkullblasterArt", static () => SkullblasterArt.Prewarm());
        Safe("BroodspitterArt", static () => BroodspitterArt.Prewarm());
        Safe("MindwardArt", static () => MindwardArt.Prewarm());
        Safe("QuackbackWave", static () => QuackbackWave.Prewarm());
        Safe("MutantOrbEffect", static () => MutantOrbEffect.Prewarm());
        Safe("CrystalModel", static () => CrystalModel.Prewarm());
    }

    /// <summary>
    /// Catches any exception from the step and logs only its message with the step name; nothing is
    /// rethrown.
    /// </summary>
    private static void Safe(string name, Action action)
    {
        try { action(); }
        catch (Exception ex) { Log.Warn("Asset prewarm (" + name + ") deferred: " + ex.Message); }
    }
}
