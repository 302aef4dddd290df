/*
 * Tests where the Threadwraith may plant its dolls and raise an echo in a level whose single
 * player stands at x = 30. A site is refused if the player can see it, if another doll is too
 * near, if a wall is too close to hide it, or if a solid object fills the spot. A separate rule
 * accepts network times only when they are finite and not past the latest known time.
 */
using System.Collections.Generic;
using Lorrato.MutantEnemies.Core;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    public class ThreadwraithPlacementTests {
        private static readonly Vector3 Open = new Vector3(50f, 0f, 0f);

        [Fact]
        public void DollsArePlantedOutOfPlayersSightAndFarFromOtherDolls() {
            Transform wraith = Level();
            // Open is 20 m from the player with nothing near it.
            Assert.True(Plantable(Open, wraith));
            Assert.False(Plantable(new Vector3(24f, 0f, 0f), wraith));   // 6 m from the player in plain sight
            // A doll 11 m away is too close; at 12 m it is far enough.
            Assert.False(Plantable(Open, wraith, Doll(Open + new Vector3(11f, 0f, 0f))));
            Assert.True(Plantable(Open, wraith, Doll(Open + new Vector3(12f, 0f, 0f))));
        }

        [Fact]
        public void WallsHideADollOnlyBeyondArmsReachAndNothingMayStandWhereItGoes() {
            Transform wraith = Level();
            // A thin wall at x = 31, about 4 m high and 6 m wide, stands between the player and
            // the sites behind it.
            Solid("wall", new Vector3(31f, 1f, 0f), new Vector3(0.2f, 4f, 6f));
            Assert.True(Plantable(new Vector3(36f, 0f, 0f), wraith));    // 6 m off, behind the wall
            // 2 m from the player, the wall is within 2.9 m and so does not count as cover.
            Assert.False(Plantable(new Vector3(32f, 0f, 0f), wraith));   // within 2.9 m a wall does not hide it
            Solid("crate", Open + Vector3.up * 0.5f, Vector3.one);
            // A unit crate resting on the floor at Open fills the spot where the doll would stand.
            Assert.False(Plantable(Open, wraith));
        }

        [Theory]
        [InlineData(10.0, 10.0, true)]
        [InlineData(10.5, 10.0, false)]   // from the future
        [InlineData(double.NaN, 10.0, false)]
        [InlineData(double.NegativeInfinity, 10.0, false)]
        public void NetworkTimesMustBeFiniteAndNotPastTheLimit(double time, double latest, bool valid) {
            Assert.Equal(valid, RobeActors.ValidTime(time, latest));
        }

        // A level with its one player at x = 30; returns the Threadwraith's root.
        private static Transform Level() {
            MutantBodies.Level();
            World.Players[0].transform.position = new Vector3(30f, 0f, 0f);
            return new GameObject("Threadwraith").transform;
        }

        /// <summary>
        /// The second point is one metre along +z from the floor point; the dolls are copied into a
        /// new list.
        /// </summary>
        private static bool Plantable(Vector3 floor, Transform wraith, params RobeDoll[] dolls)
            => RobePlacement.CanPlant(floor, floor + Vector3.forward, wraith, new List<RobeDoll>(dolls));

        private static void Solid(string name, Vector3 center, Vector3 size) {
            var box = new GameObject(name).AddComponent<BoxCollider>();
            box.size = size;
            box.transform.position = center;
        }

        /// <summary>
        /// PhotonView, PhysGrabObject and the impact detector go on the object before RobeDoll is
        /// added.
        /// </summary>
        private static RobeDoll Doll(Vector3 floor) {
            var doll = new GameObject("doll");
            doll.transform.position = floor;
            doll.AddComponent<PhotonView>();
            doll.AddComponent<PhysGrabObject>();
            doll.AddComponent<PhysGrabObjectImpactDetector>();
            return doll.AddComponent<RobeDoll>();
        }

        [Fact]
        public void AnEchoRisesOnTheFloorBesideItsWraith() {
            Transform wraith = Level();
            wraith.position = Open;
            Assert.True(RobePlacement.TryEchoNear(Open, wraith, null, out Vector3 floor));
            Assert.Equal(0f, floor.y, 3);
            // The echo lands on the floor, between 1.2 m and 2 m from the wraith.
            Assert.InRange(Vector3.Distance(floor, Open), 1.2f, 2f);
        }
    }
}
