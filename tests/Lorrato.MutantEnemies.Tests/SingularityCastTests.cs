/*
 * Drives a Singularity mutation fitted onto a Bowtie by setting the Bowtie's state and stepping
 * the engine, then reads the mutation's Mode to follow the pull it casts. MoveLong gathers (1),
 * Notice tethers (2) and Land releases (3); the release clears itself, and leaving for any other
 * state cancels. A second test starts the death twice and expects one pulse object that bursts and
 * settles with no fault. The tests share the "plugin" collection, so the plug-in fixture has
 * started before any of them runs.
 */
using Lorrato.MutantEnemies.Core;
using Lorrato.MutantEnemies.Mutations;
using UnityEngine;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    // The plug-in must have started: a mutation reads its enemy through the species it verified.
    [Collection("plugin")]
    public class SingularityCastTests {
        public SingularityCastTests(PluginFixture fixture) { }

        [Fact]
        public void TheWellGathersTethersOnTheYellAndFlingsOnlyOnLanding() {
            Singularity singularity = Bowtie(out EnemyBowtie bowtie);
            Assert.Equal(1, In(bowtie, EnemyBowtie.State.MoveLong, singularity));   // gather
            Assert.Equal(2, In(bowtie, EnemyBowtie.State.Notice, singularity));     // tether
            Assert.Equal(3, In(bowtie, EnemyBowtie.State.Land, singularity));       // release
            // Forty steps outlast the release, so Mode drops back to 0 on its own.
            EngineLoop.Run(40);
            Assert.Equal(0, singularity.Mode);                                       // cleared after 0.55 s
            Assert.Equal(2, In(bowtie, EnemyBowtie.State.Notice, singularity));
            Assert.Equal(0, In(bowtie, EnemyBowtie.State.Roam, singularity));       // any other way out cancels
            Assert.False(singularity.Faulted);
        }

        [Fact]
        public void DeathPlaysOneCollapseThatBurstsAndSettles() {
            Singularity singularity = Bowtie(out _);
            singularity.BeginDeath();
            // A repeated call must not start a second collapse, as the single-object check below
            // proves.
            singularity.BeginDeath();   // the death prefix and the death event both call it
            EngineLoop.Run(10);
            SingularityDeathPulse pulse = singularity.DeathPulse;
            Assert.NotNull(pulse);
            Assert.Single(Object.FindObjectsByType<SingularityDeathPulse>(FindObjectsSortMode.None));
            // Three hundred more steps give the pulse time to play its burst and settle.
            EngineLoop.Run(300);
            Assert.True(pulse.BurstPlayed);
            Assert.False(pulse.Failed);
            Assert.True(pulse.Settled);
            Assert.False(singularity.Faulted);
        }

        /// <summary>
        /// Sets the state directly and runs two steps so the mutation sees the change before Mode
        /// is read.
        /// </summary>
        private static int In(EnemyBowtie bowtie, EnemyBowtie.State state, Singularity singularity) {
            bowtie.currentState = state;
            EngineLoop.Run(2);
            return singularity.Mode;
        }

        /// <summary>
        /// Builds a fresh level each time, so no state carries over between tests, and runs five
        /// steps so the mutation can start before the caller drives it.
        /// </summary>
        private static Singularity Bowtie(out EnemyBowtie bowtie) {
            MutantBodies.Level();
            Singularity singularity = MutantBodies.Build<Singularity>(typeof(EnemyBowtie));
            bowtie = singularity.GetComponent<EnemyBowtie>();
            EngineLoop.Run(5);
            return singularity;
        }
    }
}
