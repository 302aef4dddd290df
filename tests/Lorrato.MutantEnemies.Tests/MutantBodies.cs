using System;
using System.Linq;
using Lorrato.MutantEnemies.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Lorrato.MutantEnemies.Tests {
    internal static class MutantBodies {
        // A fresh world with the stand-in level and its one local player.
        internal static void Level() {
            EngineLoop.Reset();
            SceneManager.LoadScene("Level");
            StandInLevel.Start(0);
        }

        // The one local player stands at a point facing a way: the game moves its controller, which the avatar follows.
        internal static PlayerAvatar Stand(Vector3 at, Vector3 facing) {
            PlayerAvatar player = World.Players[0];
            player.transform.SetPositionAndRotation(at, Quaternion.LookRotation(facing));
            PlayerController.instance.transform.position = at;
            PlayerController.instance.rb.position = at;
            return player;
        }

        // The player's visible model as the game's player prefab has it (blank art): an animated rig with one mesh,
        // which a counterfeit player copies.
        internal static void PlayerModel(PlayerAvatar player) {
            GameObject visuals = player.playerAvatarVisuals.gameObject;
            visuals.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController();
            GameObject body = new GameObject("Body");
            body.transform.SetParent(visuals.transform, false);
            body.AddComponent<MeshFilter>().sharedMesh = new Mesh();
            body.AddComponent<MeshRenderer>();
        }

        // A stand-in level where the native enemy spawns as the named catalogue mutant: the host turns the enemy's
        // other mutants, and those named in alsoOff, off in the lobby (a test that calls this turns them on again).
        internal static EnemyParent Mutant(string name, string alsoOff = "") {
            MutationDefinition definition = MutationCatalog.Definitions.Single(d => d.Name == name);
            string others = string.Join(", ", MutationCatalog.Definitions.Where(d => d.Controller == definition.Controller && d != definition).Select(d => d.Name));
            MutationRollTests.LobbyRules(0.05f, 0.5f, 0, 1, others + ", " + alsoOff);
            SceneManager.LoadScene("Level");
            StandInLevel.Start(0);
            return StandInEnemyBody.Build(definition.Controller, definition.Controller.Name).GetComponent<EnemyParent>();
        }

        // A native enemy carrying mutant T, put on its controller as the host's choice does (a surge spawn may have done it already).
        internal static T Build<T>(Type controller) where T : Component {
            EnemyParent parent = StandInEnemyBody.Build(controller, controller.Name).GetComponent<EnemyParent>();
            T existing = parent.GetComponentInChildren<T>(true);
            if (existing != null) return existing;
            MutationDefinition definition = MutationCatalog.Definitions.Single(d => typeof(T).IsAssignableFrom(d.MutationType));
            return (T)definition.On(parent).gameObject.AddComponent(definition.MutationType);
        }
    }
}
