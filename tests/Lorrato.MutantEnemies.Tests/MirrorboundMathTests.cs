/*
 * Checks LoomMirrorMath and LoomRooms, the geometry behind the Mirrorbound mutation. It covers
 * reflecting points, directions and rotations across a plane given by a point and a normal,
 * picking the door opposite a given door, and picking the door a body entered by. Every call is
 * static and takes plain vectors or lists, so no level runs; RoomVolume components are made only
 * to stand for distinct rooms.
 */
using System.Collections.Generic;
using Lorrato.MutantEnemies.Core;
using UnityEngine;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    public class MirrorboundMathTests {
        [Fact]
        public void AMirrorReflectsPointsDirectionsAndFacingsAcrossItsPlane() {
            var normal = Vector3.right;
            Assert.Equal(new Vector3(-3f, 0f, 0f), LoomMirrorMath.Point(new Vector3(3f, 0f, 0f), Vector3.zero, normal));
            // The plane passes through (2, 0, 0). 3 lies 1 past it and lands at 2 - 1 = 1, while
            // the components along the plane are kept.
            Assert.Equal(new Vector3(1f, 2f, 5f), LoomMirrorMath.Point(new Vector3(3f, 2f, 5f), new Vector3(2f, 0f, 0f), normal));
            // A direction has no anchor point, so only its component along the normal flips sign.
            Assert.Equal(new Vector3(-1f, 1f, 1f), LoomMirrorMath.Direction(new Vector3(1f, 1f, 1f), normal));
            // Something facing the mirror faces back out of it, upright.
            Quaternion mirrored = LoomMirrorMath.Rotation(Quaternion.LookRotation(Vector3.right, Vector3.up), normal);
            Assert.True(Vector3.Distance(Vector3.left, mirrored * Vector3.forward) < 0.001f);
            Assert.True(Vector3.Distance(Vector3.up, mirrored * Vector3.up) < 0.001f);
        }

        [Fact]
        public void TheOppositeDoorIsTheOneStraightAheadNotTheFarthest() {
            var doors = new List<Vector3> { new Vector3(0f, 0f, -5f), new Vector3(0f, 0f, 5f), new Vector3(20f, 0f, 0f) };
            // From door 0 at z = -5, door 1 at z = 5 is 10 away straight across. Door 2 at x = 20
            // is farther, about 20.6, yet is not chosen.
            Assert.Equal(1, LoomMirrorMath.Opposite(doors, 0, new Vector3(0f, 0f, -1f)));
            // Standing in the entry door, the way to the doors' centre is the way in, though side doors lie farther.
            var room = new List<Vector3> { Vector3.zero, new Vector3(4f, 0f, 0f), new Vector3(0f, 0f, 6f), new Vector3(0f, 0f, -6f) };
            // The four doors average to (1, 0, 0), so the way from door 0 to the centre points
            // along +x, at door 1 4 away. The side doors 6 away are not chosen.
            Assert.Equal(1, LoomMirrorMath.Opposite(room, 0, new Vector3(0f, 0f, 0.05f)));
            // Fewer than two doors, or an index past the end of the list, give -1.
            Assert.Equal(-1, LoomMirrorMath.Opposite(doors.GetRange(0, 1), 0, Vector3.zero));
            Assert.Equal(-1, LoomMirrorMath.Opposite(doors, 3, Vector3.zero));
        }

        [Fact]
        public void TheEntryDoorIsTheNearestOneBackToThePreviousRoomElseTheNearestOfAll() {
            RoomVolume hall = Room("hall"), kitchen = Room("kitchen"), cellar = Room("cellar"), attic = Room("attic");
            var doors = new List<LoomPortal> {
                new LoomPortal(hall, kitchen, new Vector3(0f, 0f, 0f), Vector3.forward, 2f, 2f),
                new LoomPortal(cellar, hall, new Vector3(10f, 0f, 0f), Vector3.forward, 2f, 2f),
                new LoomPortal(hall, kitchen, new Vector3(20f, 0f, 0f), Vector3.forward, 2f, 2f)
            };
            // Doors 0 and 2 both join hall and kitchen. From x = 12, door 2 at 20 is 8 off and
            // door 0 at 0 is 12 off, so 2 wins even though door 1 is the nearest of all.
            Assert.Equal(2, LoomRooms.Entry(doors, hall, kitchen, new Vector3(12f, 0f, 0f)));
            // Door 1 is listed cellar-to-hall yet still matches hall and cellar, so the order of
            // the two rooms in a portal does not matter. It wins over door 0, which is nearer.
            Assert.Equal(1, LoomRooms.Entry(doors, hall, cellar, new Vector3(0f, 0f, 0f)));
            // With no match, the nearest door of all to x = 12 is taken: door 1 at x = 10.
            Assert.Equal(1, LoomRooms.Entry(doors, hall, attic, new Vector3(12f, 0f, 0f)));   // no door to the attic
            Assert.Equal(-1, LoomRooms.Entry(new List<LoomPortal>(), hall, kitchen, Vector3.zero));
        }

        /// <summary>
        /// Rooms only need to be distinct RoomVolume components; their names are there to aid
        /// reading.
        /// </summary>
        private static RoomVolume Room(string name) => new GameObject(name).AddComponent<RoomVolume>();
    }
}
