/*
 * Checks how the host's mutation rules reach the room. LobbyRules publishes them as a room
 * property, and TryFromWire reads them back only when they match this format and come from the
 * master client's actor number. Once a spawn has happened, local config edits no longer change
 * what TryGet returns. SameRulesAs compares everything except the host, and Tick reports the local
 * build through a player property.
 */
using System;
using Lorrato.MergedEnemyMod;
using Lorrato.MutantEnemies.Core;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    [Collection("plugin")]
    public class HostSyncTests : IDisposable {
        public HostSyncTests(PluginFixture fixture) { }

        /// <summary>
        /// The default rules are published again after each test, because the room property
        /// outlives it.
        /// </summary>
        public void Dispose() => MutationRollTests.LobbyRules(0.05f, 0.5f, 0, 1, "");

        /// <summary>
        /// TryFromWire accepts only data carrying this actor number, so the tests pass it as the
        /// expected sender.
        /// </summary>
        private static int Master => PhotonNetwork.MasterClient.ActorNumber;

        [Fact]
        public void TheHostPublishesItsLobbyRulesToTheRoom() {
            MutationRollTests.LobbyRules(0.1f, 0.4f, 3, 4, "Fenrir");
            object wire = PhotonNetwork.CurrentRoom.CustomProperties[MutationHostSync.RoomPropertyKey];
            Assert.True(MutationGenerationSettings.TryFromWire(wire, Master, out MutationGenerationSettings room));
            // The rules read back must match what was published, while the host's actor number is
            // not part of the comparison.
            Assert.True(room.SameRulesAs(new MutationGenerationSettings(Master, 0.1f, 0.4f, 3, 4, "Fenrir")));
        }

        [Fact]
        public void OutsideTheLobbyTheRoomKeepsTheRulesItStartedWith() {
            MutationRollTests.LobbyRules(0.05f, 0.5f, 0, 1, "");
            // A spawn ends the lobby, and after that the room keeps the rules it had at that
            // moment.
            MutationRollTests.Spawn(0, typeof(EnemyDuck), 0);
            Lorrato.MergedEnemyMod.Plugin.MutationDisabledMutants.Value = "Quackback";
            Lorrato.MergedEnemyMod.Plugin.MutationMaxMutantsPerLevel.Value = 2;
            Assert.True(MutationHostSync.TryGet(out MutationGenerationSettings settings));
            Assert.Equal(0, settings.MaxMutantsPerLevel);
            // The edits made afterward change neither the maximum, which stays 0, nor the enabled
            // state of Quackback, even though the disabled list now names it.
            Assert.True(Lorrato.MergedEnemyMod.Plugin.IsMutationEnabled("Quackback"));
        }

        [Fact]
        public void WireDataFromAnotherBuildOrHostIsRefused() {
            // The wire order is a format version of 1 and the host's actor number, followed by the
            // constructor's values in order; ToWire must give back the same array.
            var good = new object[] { 1, 2, 0.05f, 0.5f, 6, 5, "Fenrir" };
            Assert.True(MutationGenerationSettings.TryFromWire(good, 2, out MutationGenerationSettings settings));
            Assert.Equal(new MutationGenerationSettings(2, 0.05f, 0.5f, 6, 5, "Fenrir").ToWire(), good);
            // An unchanged property keeps the instance already read.
            Assert.True(MutationGenerationSettings.TryFromWire(good.Clone(), 2, out MutationGenerationSettings again, settings));
            Assert.Same(settings, again);

            Assert.False(MutationGenerationSettings.TryFromWire(good, 3, out _));          // not from the master
            // A host actor number of 0 is refused even when it matches the expected sender.
            Assert.False(MutationGenerationSettings.TryFromWire(new object[] { 1, 0, 0.05f, 0.5f, 6, 5, "" }, 0, out _));
            // Each of these is refused: null, a short array, version 2, a double where a float
            // belongs, NaN or infinite chances, negative counts, or a null list.
            object[][] bad = {
                null,
                new object[] { 1, 2, 0.05f, 0.5f, 6, 5 },                       // too short
                new object[] { 2, 2, 0.05f, 0.5f, 6, 5, "" },                    // another version
                new object[] { 1, 2, 0.05d, 0.5f, 6, 5, "" },                    // a double, not a float
                new object[] { 1, 2, float.NaN, 0.5f, 6, 5, "" },
                new object[] { 1, 2, 0.05f, float.PositiveInfinity, 6, 5, "" },
                new object[] { 1, 2, 0.05f, 0.5f, -1, 5, "" },
                new object[] { 1, 2, 0.05f, 0.5f, 6, -5, "" },
                new object[] { 1, 2, 0.05f, 0.5f, 6, 5, null },
            };
            foreach (object[] wire in bad) Assert.False(MutationGenerationSettings.TryFromWire(wire, 2, out _));
        }

        [Fact]
        public void SameRulesIgnoreWhoHostsButNotTheDisabledListsSpelling() {
            var rules = new MutationGenerationSettings(1, 0.05f, 0.5f, 6, 5, "Fenrir");
            // Changing only the host keeps the rules the same. The case of the disabled list, a
            // changed count or a null comparison all make them differ.
            Assert.True(rules.SameRulesAs(new MutationGenerationSettings(4, 0.05f, 0.5f, 6, 5, "Fenrir")));
            Assert.False(rules.SameRulesAs(new MutationGenerationSettings(1, 0.05f, 0.5f, 6, 5, "fenrir")));
            Assert.False(rules.SameRulesAs(new MutationGenerationSettings(1, 0.05f, 0.5f, 5, 5, "Fenrir")));
            Assert.False(rules.SameRulesAs(null));
        }

        [Fact]
        public void EachPlayerReportsItsBuild() {
            MutationHostSync.Tick();
            // The build is the module version id of the plug-in in "N" format, set on the local
            // player when Tick runs.
            Assert.Equal(typeof(Plugin).Module.ModuleVersionId.ToString("N"),
                PhotonNetwork.LocalPlayer.CustomProperties[MutationPeerBuild.Property]);
        }
    }
}
