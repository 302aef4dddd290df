/*
 * Builds a bare level whose module holds an animatronic figure, then checks three things about
 * AnimatronicHeads: it lifts only the parts its recipe names, it marks the head as the face, and
 * it measures the parts' combined bounds. It also checks that Build scales a copy to a requested
 * size.
 */
using System.Linq;
using Lorrato.MutantEnemies.Core;
using UnityEngine;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    public class AnimatronicHeadsTests {
        [Fact]
        public void HeadIsLiftedFromALevelModuleAndBuiltToSize() {
            // The heads are lifted once per process; earlier tests may have tried without this level.
            EngineLoop.Reset();
            HarmonyLib.Traverse.Create(typeof(AnimatronicHeads)).Field("_tried").SetValue(false);
            var level = ScriptableObject.CreateInstance<Level>();
            var module = new GameObject("Park Entrance Plaza");
            var man = new GameObject("Animatronic Man 2").transform;
            man.SetParent(module.transform, false);
            var head = Part("aimatronic head", man, Vector3.zero);
            Part("cowboy hat animatronic", head, new Vector3(0f, 0.5f, 0f));
            Part("animatronic torso", man, new Vector3(0f, -1f, 0f));          // not in the recipe
            level.ModulesNormal1.Add(new PrefabRef { Prefab = module, PrefabName = "Park Entrance Plaza" });

            var kind = AnimatronicHeads.Kinds.Single(k => k.Name == "Animatronic Man 2");
            Assert.Equal(new[] { "aimatronic head", "cowboy hat animatronic" }, kind.Parts.Select(p => p.Name).OrderBy(n => n));
            Assert.True(kind.Parts.Single(p => p.Name == "aimatronic head").Face);
            // Head cube from -0.5 to 0.5 and hat cube from 0 to 1 in y: 1.5 tall, centred at 0.25.
            Assert.Equal(1.5f, kind.Size, 3);
            Assert.Equal(0.25f, kind.Centre.y, 3);

            // A requested size of 0.75 over the kind's 1.5 gives the 0.5 local scale asserted on
            // the group's first child, and the one face part yields one face renderer.
            var group = AnimatronicHeads.Build(AnimatronicHeads.Kinds.ToList().IndexOf(kind), new GameObject("neck").transform, 0.75f, out Renderer[] face);
            Assert.Single(face);
            Assert.Equal(0.5f, group.GetChild(0).localScale.x, 3);
        }

        private static Transform Part(string name, Transform parent, Vector3 position) {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = position;
            // Each part gets a unit-cube mesh around its local position, and the 1.5 height and
            // 0.25 centre above are measured from these cubes.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, Vector3.one) };
            go.AddComponent<MeshRenderer>();
            return go.transform;
        }
    }
}
