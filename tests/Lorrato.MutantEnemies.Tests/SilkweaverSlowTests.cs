/*
 * Checks two Silkweaver rules in a built test level: how overlapping slows from bolts and webs
 * combine over time, and that a web site in another room routes to a point on the floor.
 */
using HarmonyLib;
using Lorrato.MutantEnemies.Core;
using UnityEngine;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    public class SilkweaverSlowTests {
        [Fact]
        public void AGroundWebSlowsHarderThanABoltAndNoLaterHitCutsASlowShort() {
            MutantBodies.Level();
            PlayerAvatar player = World.Players[0];
            double now = World.Now;

            // The last argument marks a web; false is a bolt, which slows to 0.62 until three
            // seconds from now.
            SilkStatus.Apply(player, now + 3.0, false);
            SilkStatus status = player.GetComponent<SilkStatus>();
            Assert.Equal(0.62f, status.SlowAt(now));
            // The slow is pushed into the player controller's private speed override as soon as it
            // is applied.
            Assert.Equal(0.62f, Traverse.Create(PlayerController.instance).Field<float>("overrideSpeedMultiplier").Value);   // at once
            SilkStatus.Apply(player, now + 1.0, true);
            SilkStatus.Apply(player, now + 0.5, true);   // shorter, keeps the longer web
            SilkStatus.Apply(player, now - 1.0, false);  // already over
            // While a web lasts, its 0.48 wins over the bolt's 0.62; the web ends at now + 1.0,
            // not at now + 0.5.
            Assert.Equal(0.48f, status.SlowAt(now));
            Assert.Equal(0.48f, status.SlowAt(now + 0.9));
            Assert.Equal(0.62f, status.SlowAt(now + 1.5));
            // Ends are exclusive: at exactly now + 3.0 the bolt is over and speed is back to 1.
            Assert.Equal(1f, status.SlowAt(now + 3.0));
        }

        [Fact]
        public void AWebSiteInTheNextRoomIsReachedOnTheFloor() {
            MutantBodies.Level();
            var weaver = new GameObject("Silkweaver");
            var sites = new SilkSites(weaver.AddComponent<UnityEngine.AI.NavMeshAgent>(), weaver.transform);
            Assert.True(sites.Route(new Vector3(2f, 0f, 0f), new Vector3(21f, 0.5f, 5f), out Vector3 floor));
            // The target's height of 0.5 is dropped to the floor at y = 0 while x and z are kept.
            Assert.Equal(new Vector3(21f, 0f, 5f), floor);
        }
    }
}
