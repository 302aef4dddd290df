// The start example: does the mod loader's part (adds the plug-in to a GameObject, so its Awake runs) and the
// game's part (loads a level, spawns the named enemies through the game stand-in's spawn path, runs frames),
// with the stand-ins in stubs/. It holds no mod logic of its own.
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Lorrato.MutantEnemies.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

static class Host
{
    static void Main(string[] enemyTypes)
    {
        BepInEx.Paths.ConfigPath = Path.Combine(AppContext.BaseDirectory, "config");
        Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
        Console.WriteLine("Config folder: " + BepInEx.Paths.ConfigPath);

        var loader = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(loader);
        var plugin = loader.AddComponent<Lorrato.MutantEnemies.Plugin>();
        Console.WriteLine("Config file: " + plugin.Config.ConfigFilePath + " (" + plugin.Config.Count + " entries)");

        SceneManager.LoadScene("Level - Stand-in");
        StandInLevel.Start(0);
        foreach (string name in enemyTypes)
        {
            Type controller = AccessTools.TypeByName(name);
            if (controller == null || !typeof(Component).IsAssignableFrom(controller)) { Console.WriteLine("No enemy type " + name); continue; }
            StandInEnemyBody.Build(controller, name);
        }
        EngineLoop.Run(600);
        Console.WriteLine("Network prefabs registered: " + string.Join(", ", REPOLib.Modules.NetworkPrefabs.Registered.Keys));
        Console.WriteLine("Items registered: " + string.Join(", ", REPOLib.Modules.Items.RegisteredItems.Select(i => i.name)));

        foreach (EnemyParent parent in EnemyDirector.instance.enemiesSpawned)
        {
            // A catalogue mutant is a Mutation; the legacy ones (Blast Crew, Ronin) are MergedEnemyMod fusions.
            MonoBehaviour mutation = (MonoBehaviour)parent.GetComponentInChildren<Mutation>(true)
                ?? parent.GetComponentsInChildren<MonoBehaviour>(true).FirstOrDefault(c => c.GetType().Name.EndsWith("Fusion"));
            EnemyHealth health = parent.GetComponentInChildren<EnemyHealth>(true);
            string shown = parent.enemyNameLocalized != null ? parent.enemyNameLocalized.GetLocalizedString() : parent.enemyName;
            Console.WriteLine(parent.gameObject.name + ": " + (mutation == null ? "not mutated" : "became " + mutation.GetType().Name
                + (mutation is Mutation { Faulted: true } ? " (faulted)" : "")) + ", shown as \"" + shown + "\", health " + health.health);
        }
    }
}
