/*
 * Checks how a grenade is recognised as Boomday's from its PhotonView instantiation data, which
 * must be the exact tag followed by an int sector. Also checks how adding BoomdayGrenade to one
 * sets its fuse from that sector and blocks equipping. A private helper builds a bare grenade with
 * the components the game's grenade needs.
 */
using Lorrato.MutantEnemies.Core;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    public class BoomdayGrenadeTests {
        // Peers know a Boomday grenade by its instantiation data, so equipping and toggling it stay blocked everywhere.
        [Fact]
        public void OnlyTheExactTagAndSectorMarkAGrenadeAsBoomdays() {
            EngineLoop.Reset();
            Assert.True(BoomdayGrenade.IsOurs(Grenade(BoomdayGrenade.Tag, 3)));
            Assert.True(BoomdayGrenade.IsOurs(Grenade(BoomdayGrenade.Tag, 8)));
            // Sectors 3 and 8 are accepted, while 9 and -1 are refused, so only a bounded sector
            // range counts.
            Assert.False(BoomdayGrenade.IsOurs(Grenade(BoomdayGrenade.Tag, 9)));
            Assert.False(BoomdayGrenade.IsOurs(Grenade(BoomdayGrenade.Tag, -1)));
            Assert.False(BoomdayGrenade.IsOurs(Grenade("lorrato.boomday.grenade.v2", 3)));
            // The sector must be a boxed int: the string "3" is refused even with the right tag.
            Assert.False(BoomdayGrenade.IsOurs(Grenade(BoomdayGrenade.Tag, "3")));
            // The tag alone with no sector is refused, and so is a grenade with no data at all,
            // since the helper leaves the data null.
            Assert.False(BoomdayGrenade.IsOurs(Grenade(BoomdayGrenade.Tag)));
            Assert.False(BoomdayGrenade.IsOurs(Grenade()));
        }

        /// <summary>
        /// Sector 0 keeps the plain 3 s fuse of a thrown grenade. Death sectors start at 3.8 s for
        /// sector 1 and reach 4.4 s for sector 4, so sector 5 falls back to 3.8.
        /// </summary>
        [Theory]
        [InlineData(0, 3f, false)]     // a thrown grenade
        [InlineData(1, 3.8f, true)]
        [InlineData(4, 4.4f, true)]
        [InlineData(5, 3.8f, true)]    // the sectors wrap every four
        public void DeathGrenadesStaggerTheirFusesBySector(int sector, float fuse, bool fromDeath) {
            EngineLoop.Reset();
            ItemGrenade item = Grenade(BoomdayGrenade.Tag, sector);
            BoomdayGrenade grenade = item.gameObject.AddComponent<BoomdayGrenade>();
            Assert.Equal(fromDeath, grenade.FromDeath);
            // The staggered fuse must show both on the component and in the item's own tickTime,
            // which the grenade counts down.
            Assert.Equal(fuse, grenade.FuseDuration, 4);
            Assert.Equal(fuse, item.tickTime, 4);
            Assert.False(item.GetComponent<ItemEquippable>().enabled);   // nobody can pick it up
        }

        private static ItemGrenade Grenade(params object[] data) {
            var grenade = new GameObject("Item Grenade");
            // An empty argument list sets the instantiation data to null rather than to an empty
            // array.
            grenade.AddComponent<PhotonView>().InstantiationData = data.Length == 0 ? null : data;
            grenade.AddComponent<Rigidbody>();
            grenade.AddComponent<PhysGrabObject>();
            grenade.AddComponent<ItemAttributes>();
            grenade.AddComponent<ItemEquippable>();
            grenade.AddComponent<ItemToggle>();
            return grenade.AddComponent<ItemGrenade>();
        }
    }
}
