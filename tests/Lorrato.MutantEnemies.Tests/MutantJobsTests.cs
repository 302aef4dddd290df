using System.Linq;
using HarmonyLib;
using Lorrato.MutantEnemies.Core;
using Lorrato.MutantEnemies.Mutations;
using UnityEngine;
using Xunit;

namespace Lorrato.MutantEnemies.Tests {
    // Mutant jobs played on the stand-in level as the game joins them: what hits the player, what the mutant spawns.
    [Collection("plugin")]
    public class MutantJobsTests : System.IDisposable {
        /// <summary>
        /// Takes the fixture only so the shared plugin collection is set up first.
        /// </summary>
        public MutantJobsTests(PluginFixture fixture) { }
        public void Dispose() => MutationRollTests.LobbyRules(0.05f, 0.5f, 0, 1, "");   // MutantBodies.Mutant turned mutants off

        /// <summary>
        /// The player's health field is not public, so Traverse reads its current value.
        /// </summary>
        internal static int Hp(PlayerAvatar player) => Traverse.Create(player.playerHealth).Field("health").GetValue<int>();

        /// <summary>
        /// Calls the mutation's non-public Broadcast(int, Vector3[], int[], float[]) by reflection.
        /// This lets a test inject an event of a given kind with its points, ids and values; ids
        /// and values default to null.
        /// </summary>
        private static void Send(Mutation mutation, int kind, Vector3[] points, int[] ids = null, float[] values = null)
            => Traverse.Create(mutation).Method("Broadcast", new[] { typeof(int), typeof(Vector3[]), typeof(int[]), typeof(float[]) }).GetValue(kind, points, ids, values);

        [Fact]
        public void DeathgazesLockedBeamHurtsThePlayerInIt() {
            MutantBodies.Level();
            Deathgaze gaze = MutantBodies.Build<Deathgaze>(typeof(EnemyCeilingEye));
            EngineLoop.Run(2);
            gaze.GetComponent<EnemyCeilingEye>().currentState = EnemyCeilingEye.State.Idle;   // settled, its own gaze off
            PlayerAvatar player = World.Players[0];
            int hp0 = Hp(player);
            Vector3 chest = World.Chest(player);
            // The beam runs from chest + (4, 3, 0) to chest - (1, 0.75, 0). Its direction (-5,
            // -3.75, 0) reaches the chest at four fifths of its length, so the chest lies on the
            // beam.
            Send(gaze, 2, new[] { chest + new Vector3(4f, 3f, 0f), chest - new Vector3(1f, 0.75f, 0f) });   // the fire event, through the chest
            EngineLoop.Run(30);
            Assert.True(Hp(player) < hp0);
        }

        [Fact]
        public void QuackbackSparesTheFollowedPlayerAndRoarsInAChase() {
            MutantBodies.Level();
            Quackback quackback = MutantBodies.Build<Quackback>(typeof(EnemyDuck));
            EngineLoop.Run(60);
            EnemyDuck duck = quackback.GetComponent<EnemyDuck>();
            PlayerAvatar player = World.Players[0];
            // The duck is placed 4 m from the player at x = -2 and pointed at them through its
            // non-public playerTarget field.
            duck.transform.position = new Vector3(2f, 0f, 0f);
            Traverse.Create(duck).Field("playerTarget").SetValue(player);
            int followed = -1;
            // Runs up to 300 frames and stops at the first quack wave. The wave's non-public
            // _followed field holds the id of the player it spares, which must be the target.
            for (int i = 0; i < 300 && followed < 0; i++) {
                duck.currentState = EnemyDuck.State.GoToPlayer;   // the game's AI keeps following
                EngineLoop.Step();
                Component quack = Waves("Quackback quack").FirstOrDefault();
                if (quack != null) followed = Traverse.Create(quack).Field("_followed").GetValue<int>();
            }
            Assert.Equal(World.Id(player), followed);
            // Switching to a navmesh chase must produce the predator roar within two frames.
            duck.currentState = EnemyDuck.State.ChaseNavmesh;
            EngineLoop.Run(2);
            Assert.NotEmpty(Waves("Quackback predator roar"));
        }

        /// <summary>
        /// Finds QuackbackWave components across the scene and keeps those whose GameObject has the
        /// given name; no sort order is needed.
        /// </summary>
        private static Component[] Waves(string name) => Object.FindObjectsByType<QuackbackWave>(FindObjectsSortMode.None).Where(w => w.gameObject.name == name).ToArray<Component>();

        // A Wrangler on the floor at x, facing the player on the floor at x = -2.
        private static Wrangler WranglerFacingThePlayer(float x, out EnemySnatcher pony) {
            MutantBodies.Level();
            Wrangler wrangler = MutantBodies.Build<Wrangler>(typeof(EnemySnatcher));
            // 120 frames let the mutant settle before it is moved.
            EngineLoop.Run(120);
            pony = wrangler.GetComponent<EnemySnatcher>();
            pony.transform.position = new Vector3(x, 0f, 0f);
            // LookRotation(Vector3.left) points the body's forward along -x, toward the player.
            pony.transform.rotation = Quaternion.LookRotation(Vector3.left);
            // The mouth is fixed 1.2 m up and 0.4 m ahead of the body, so every test starts from
            // the same mouth position.
            pony.mouthTransform.localPosition = new Vector3(0f, 1.2f, 0.4f);
            EngineLoop.Run(2);
            return wrangler;
        }

        [Fact]
        public void WranglersVolleyReachesAPlayerStandingOnTheFloor() {
            // From x = 5, the player at -2 is 7 m off.
            WranglerFacingThePlayer(5f, out EnemySnatcher pony);
            PlayerAvatar player = World.Players[0];
            int hp0 = Hp(player);
            // Setting the target and the Chase state stands in for the game's AI choosing to
            // chase.
            Traverse.Create(pony).Field("playerTarget").SetValue(player);
            pony.currentState = EnemySnatcher.State.Chase;
            EngineLoop.Run(60);
            Assert.True(Hp(player) < hp0);
        }

        [Fact]
        public void WranglerSprintsAfterATrippedPlayerAndCastsAVolleyAtThem() {
            // At x = 12 she is 14 m from the player, who is never set as her target; only the trip
            // event below makes them her quarry.
            Wrangler wrangler = WranglerFacingThePlayer(12f, out _);
            PlayerAvatar player = World.Players[0];   // not her target
            // Kind 7 lays strand 41 across the player's spot, 0.3 m up, from z = -1 to z = 1 at x
            // = -2.
            Send(wrangler, 7, new[] { new Vector3(-2f, 0.3f, -1f), new Vector3(-2f, 0.3f, 1f) }, new[] { 41 });   // her strand
            // Kind 8 reports a trip, with the strand id first and the tripped player's id second.
            Send(wrangler, 8, new[] { player.transform.position }, new[] { 41, World.Id(player) });                 // the player trips on it
            // The non-public cable list is read once, and the loop then watches it for any cable
            // that can catch.
            var cables = Traverse.Create(wrangler).Field("_cables").GetValue<System.Collections.Generic.List<WranglerCable>>();
            bool cast = false;
            for (int i = 0; i < 90 && !cast; i++) {   // she runs in and casts at her quarry before she reaches them
                EngineLoop.Step();
                cast = cables.Any(c => c.CanCatch);
            }
            Assert.True(cast);
        }

        [Fact]
        public void RupturesWaveHurtsThePlayerOnItsLine() {
            MutantBodies.Level();
            Faultline rupture = MutantBodies.Build<Faultline>(typeof(EnemySlowWalker));
            EngineLoop.Run(120);
            EnemySlowWalker walker = rupture.GetComponent<EnemySlowWalker>();
            PlayerAvatar player = World.Players[0];   // at x = -2, 4 m down the line
            // The walker stands at x = 2 facing -x with its rigidbody 1 m up, and the player is
            // set as its non-public targetPlayer.
            walker.transform.position = new Vector3(2f, 0f, 0f);
            walker.transform.rotation = Quaternion.LookRotation(Vector3.left);
            walker.GetComponent<EnemyRigidbody>().transform.position = new Vector3(2f, 1f, 0f);
            Traverse.Create(walker).Field("targetPlayer").SetValue(player);
            EngineLoop.Run(2);
            int hp0 = Hp(player);
            // UpdateState is non-public; calling it forces the Attack state the game's AI would
            // pick.
            Traverse.Create(walker).Method("UpdateState", EnemySlowWalker.State.Attack).GetValue();
            EngineLoop.Run(3);
            Traverse.Create(walker.animator).Method("AttackStart").GetValue();   // the attack animation's event
            EngineLoop.Run(260);
            Assert.False(rupture.Faulted);
            Assert.True(Hp(player) < hp0);
        }

        // Walking at a player 8 m off, the walker leaps and lands beside them.
        [Fact]
        public void RuptureLeapsAtAPlayerItWalksTo() {
            MutantBodies.Level();
            Faultline rupture = MutantBodies.Build<Faultline>(typeof(EnemySlowWalker));
            EngineLoop.Run(120);
            EnemySlowWalker walker = rupture.GetComponent<EnemySlowWalker>();
            PlayerAvatar player = World.Players[0];   // at x = -2
            // From x = 6, the player at -2 is 8 m off.
            walker.transform.position = new Vector3(6f, 0f, 0f);
            Traverse.Create(walker).Field("targetPlayer").SetValue(player);
            Traverse.Create(walker).Field("currentState").SetValue(EnemySlowWalker.State.GoToPlayer);
            int stage = 0;
            // Only the highest LeapStage reached over 400 frames is kept, so a stage passed
            // through mid-loop still counts.
            for (int f = 0; f < 400; f++) { EngineLoop.Step(); stage = Mathf.Max(stage, rupture.LeapStage); }
            // If the assertion fails, LeapRejection supplies the message.
            Assert.True(stage == 2, rupture.LeapRejection);   // airborne
            Assert.True(Vector3.Distance(walker.transform.position, player.transform.position) < 2f);
        }

        // The native grenade is looked up once per process; a reset world has destroyed the one found before.
        private static void NativeGrenade() => Traverse.Create(typeof(Lorrato.MergedEnemyMod.Plugin)).Field("_grenadeSearched").SetValue(false);

        [Fact]
        public void BoomdaysBlastHurtsAPlayerBesideItOnce() {
            NativeGrenade();
            MutantBodies.Level();
            PlayerAvatar player = World.Players[0];
            int hp0 = Hp(player);
            // The blast goes off 0.5 m to the side of and 0.5 m above the player's feet.
            BoomdayExplosion.Spawn(player.transform.position + new Vector3(0.5f, 0.5f, 0f));
            EngineLoop.Run(120);
            // Equality with a single Damage shows the blast hurt the player exactly once in 120
            // frames.
            Assert.Equal(hp0 - BoomdayExplosion.Damage, Hp(player));
        }

        // Boomday Boy, hunting the player 7 m away, throws a grenade at them: it flies past its thrower's body, lands at
        // the player and its blast hurts them.
        [Fact]
        public void BoomdaysThrownGrenadeHurtsThePlayerItHunts() {
            NativeGrenade();
            MutantBodies.Level();
            BoomdayBoy boomday = MutantBodies.Build<BoomdayBoy>(typeof(EnemyBirthdayBoy));
            EngineLoop.Run(60);
            EnemyBirthdayBoy boy = boomday.Controller;
            PlayerAvatar player = World.Players[0];   // at x = -2
            // At x = 5 facing -x, the boy is 7 m from the player at -2.
            boy.transform.position = new Vector3(5f, 0f, 0f);
            boy.transform.rotation = Quaternion.LookRotation(Vector3.left);
            int hp0 = Hp(player);
            // The run lasts 60 × 9 frames. Throws counts the grenades thrown, and at least one
            // must be thrown and reach the player.
            for (int i = 0; i < 60 * 9; i++) {
                boy.playerTarget = player;   // the game's AI keeps hunting
                if (boy.currentState != EnemyBirthdayBoy.State.TargetPlayer) boy.UpdateState(EnemyBirthdayBoy.State.TargetPlayer);
                EngineLoop.Step();
            }
            Assert.True(boomday.Throws > 0);
            Assert.True(Hp(player) < hp0);
        }

        [Fact]
        public void BigBangsBombDetonatesAtItsFuseAndHurtsAPlayerBesideIt() {
            NativeGrenade();
            MutantBodies.Level();
            PlayerAvatar player = World.Players[0];
            int hp0 = Hp(player);
            Transform thrower = new GameObject("thrower").transform;
            // Launch must return the bomb. It starts 0.5 m beside and 0.3 m above the player with
            // no velocity, and its thrower is a bare transform.
            Assert.NotNull(BigBangBomb.Launch(player.transform.position + new Vector3(0.5f, 0.3f, 0f), Vector3.zero, thrower, 1f));
            // 150 frames give the fuse time to burn and the blast time to land.
            EngineLoop.Run(150);
            Assert.True(Hp(player) < hp0);
        }

        [Fact]
        public void BlastCrewLaunchesTwoExtraHeadsPerVolleyAndTheirBlastsHurtThePlayer() {
            // The extra head prefab is made once per process; a reset world has destroyed any earlier one.
            Traverse.Create(typeof(Lorrato.MergedEnemyMod.Plugin)).Field("_meltdownHeadBuilt").SetValue(false);
            // The prefab's id is also removed from REPOLib's registered prefabs so that it can be
            // registered again.
            Traverse.Create(typeof(REPOLib.Modules.NetworkPrefabs)).Field("prefabs").Method("Remove", "Lorrato/MeltdownExtraHead").GetValue();
            MutantBodies.Level();
            // A plain bomb thrower rather than a MutantBodies mutant; the fusion component is
            // added by hand below if the build did not add it.
            EnemyBombThrower crew = StandInEnemyBody.Build(typeof(EnemyBombThrower), "EnemyBombThrower").GetComponentInChildren<EnemyBombThrower>(true);
            EngineLoop.Run(5);
            // At x = 4 facing -x, the crew is 6 m from the player at -2.
            crew.transform.position = new Vector3(4f, 0f, 0f);   // 6 m from the player
            crew.transform.rotation = Quaternion.LookRotation(Vector3.left);
            PlayerAvatar player = World.Players[0];
            int hp0 = Hp(player);
            if (crew.GetComponent<Lorrato.MergedEnemyMod.CleanupCrewFusion>() == null) crew.gameObject.AddComponent<Lorrato.MergedEnemyMod.CleanupCrewFusion>();
            EngineLoop.Run(2);
            // Forcing the head's Spawn state stands in for the body launching its head. The fusion
            // answers this with two extra heads.
            crew.head.UpdateState(EnemyBombThrowerHead.State.Spawn);   // the body launches its head
            EngineLoop.Run(10);
            Assert.Equal(2, Object.FindObjectsByType<Lorrato.MergedEnemyMod.MeltdownExtraHead>(FindObjectsSortMode.None).Length);
            // The wait is the configured head flight time converted to frames at 60 per second,
            // plus 30 more. By then there must be two explosions, one per extra head.
            EngineLoop.Run((int)(Lorrato.MergedEnemyMod.Plugin.MeltdownHeadFlightSeconds.Value * 60f) + 30);
            Assert.Equal(2, Object.FindObjectsByType<ParticlePrefabExplosion>(FindObjectsSortMode.None).Length);
            Assert.True(Hp(player) < hp0);
        }

        [Fact]
        public void NecromancersCounterfeitWearsThePlayersModel() {
            MutantBodies.Level();
            Necromancer necromancer = MutantBodies.Build<Necromancer>(typeof(EnemyHeadGrabber));
            EngineLoop.Run(60);
            PlayerAvatar player = World.Players[0];
            // Kind 2 is a birth at (3, 0, 2) facing forward; the second id names the player whose
            // model the fake must wear.
            Send(necromancer, 2, new[] { new Vector3(3f, 0f, 2f), Vector3.forward }, new[] { 1, World.Id(player) }, new[] { 0f });   // a birth
            Assert.False(necromancer.Faulted);
            // Assert.Single checks that exactly one fake exists and also returns it.
            Assert.NotNull(Assert.Single(necromancer.Fakes.Values).Model);
        }

        [Fact]
        public void ThreadwraithsEchoStartsItsNativeBody() {
            // The echo's template is made once per process; a reset world has destroyed any earlier one.
            foreach (string id in new[] { RobeActors.EchoId, RobeActors.DollId }) {
                // Only the two known ids are reset, and each one clears its own cached field.
                Traverse.Create(typeof(RobeActors)).Field(id == RobeActors.EchoId ? "_echo" : "_doll").SetValue(null);
                Traverse.Create(typeof(REPOLib.Modules.NetworkPrefabs)).Field("prefabs").Method("Remove", id).GetValue();
            }
            MutantBodies.Level();
            Threadwraith wraith = MutantBodies.Build<Threadwraith>(typeof(EnemyRobe));
            EngineLoop.Run(5);
            RobeHaunt haunt = wraith.GetComponentInParent<EnemyParent>().GetComponent<RobeHaunt>();
            // The echo is summoned at x = 20 for the first player.
            RobeEcho echo = RobeActors.Summon(haunt, new Vector3(20f, 0f, 0f), Quaternion.identity, World.Players[0], null);
            EngineLoop.Run(5);
            Assert.False(echo.Retired);
            // The echo's native enemy body must be running, shown by its EnableObject being active
            // in the hierarchy.
            Assert.True(echo.GetComponent<EnemyParent>().EnableObject.activeInHierarchy);
        }
        [Fact]
        public void HeartbreakPlantsItsGardenOnTheFloorAroundIt() {
            MutantBodies.Level();
            Heartbreak heart = MutantBodies.Build<Heartbreak>(typeof(EnemyHeartHugger));
            EngineLoop.Run(60);
            heart.transform.position = new Vector3(5f, 0f, 0f);
            // The head centre sits 1 m above the body, yet after 240 frames each of the four
            // flowers must rest 0.01 m above the floor at y = 0.
            heart.GetComponent<EnemyHeartHugger>().headCenterTransform.localPosition = Vector3.up;
            EngineLoop.Run(240);
            Assert.Equal(4, heart.Flowers.Count);
            Assert.All(heart.Flowers.Values, flower => Assert.Equal(0.01f, flower.transform.position.y, 3));
        }

        // While the heart looks at a player its gas is live: a puff from its mouth that reaches a loose prop charms it.
        [Fact]
        public void HeartbreaksGasCharmsALooseProp() {
            MutantBodies.Level();
            Heartbreak heart = MutantBodies.Build<Heartbreak>(typeof(EnemyHeartHugger));
            EngineLoop.Run(60);
            EnemyHeartHugger hugger = heart.GetComponent<EnemyHeartHugger>();
            hugger.transform.SetPositionAndRotation(new Vector3(5f, 0f, 0f), Quaternion.LookRotation(Vector3.left));
            // The vase is a minimal loose prop: it sits on the PhysGrabObject layer and carries a
            // rigidbody, a 0.4 m box, and valuable and grab components. It stands 1.5 m in front
            // of the hugger at x = 5.
            GameObject vase = new GameObject("vase") { layer = LayerMask.NameToLayer("PhysGrabObject") };
            vase.transform.position = new Vector3(3.5f, 0.2f, 0f);
            vase.AddComponent<Rigidbody>();
            vase.AddComponent<BoxCollider>().size = Vector3.one * 0.4f;
            vase.AddComponent<ValuableObject>();
            vase.AddComponent<PhysGrabObject>();
            hugger.StateSet(EnemyHeartHugger.State.LookAtPlayer);   // the game's AI has seen the player
            EngineLoop.Run(2);
            // A puff is made from the hugger's gasChecker prefab right at the vase, with its
            // non-public owner field pointed at this hugger. It is set to unit scale and
            // activated, so it overlaps the vase at once.
            GameObject puff = Object.Instantiate(hugger.gasChecker, vase.transform.position, Quaternion.identity);
            Traverse.Create(puff.GetComponent<EnemyHeartHuggerGasChecker>()).Field("enemyHeartHugger").SetValue(hugger);
            puff.transform.localScale = Vector3.one;
            puff.SetActive(true);
            EngineLoop.Run(20);
            // One charmed entry shows the puff reached the vase.
            Assert.Equal(1, heart.Charmed.Count);
        }

        // The Loom walks into Module 1 and raises its mirror; its swing at the mirror hits the player behind it.
        [Fact]
        public void MirrorboundsReflectedSwingHurtsThePlayerBehindTheMirror() {
            MutantBodies.Level();
            Mirrorbound mirror = MutantBodies.Build<Mirrorbound>(typeof(EnemyShadow));
            EngineLoop.Run(120);
            EnemyShadow loom = mirror.GetComponent<EnemyShadow>();
            // The Loom is carried through x = 4, 10 and 14 with 20 frames at each, which walks it
            // into Module 1 so that Gate gets set.
            foreach (float x in new[] { 4f, 10f, 14f }) { loom.transform.position = new Vector3(x, 0f, 0f); EngineLoop.Run(20); }
            Assert.NotNull(mirror.Gate);
            // The Loom at 21.5 and the player at 26.8, facing -x, stand 5.3 m apart.
            loom.transform.position = new Vector3(21.5f, 0f, 0f);
            PlayerAvatar player = MutantBodies.Stand(new Vector3(26.8f, 0f, 0f), Vector3.left);
            EngineLoop.Run(5);
            // The non-public UpdateState forces Attack, and the 25 frames after it let the
            // mutation aim the stuck-attack target.
            Traverse.Create(loom).Method("UpdateState", EnemyShadow.State.Attack).GetValue();
            EngineLoop.Run(25);
            // The prefab's hurt area swings at the stuck-attack target the mutation aimed.
            GameObject area = loom.hurtCollider;
            // The area may lack its hurt and box components, so each one is fetched or added; the
            // box becomes a 1.5 m trigger dealing 30.
            HurtCollider hurt = area.GetComponent<HurtCollider>() ?? area.AddComponent<HurtCollider>();
            hurt.playerDamage = 30;
            BoxCollider box = area.GetComponent<BoxCollider>() ?? area.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = Vector3.one * 1.5f;
            // Moving the area to the non-public stuckAttackTarget puts the swing where the
            // mutation aimed it.
            area.transform.position = Traverse.Create(loom).Field("stuckAttackTarget").GetValue<Vector3>();
            area.SetActive(true);
            EngineLoop.Run(30);
            // Exactly 70 left shows the reflected swing reached the player.
            Assert.Equal(70, Hp(player));
        }

        // A Gravekeeper at x on the floor of the far rooms, and a duck at x = 36 that the player kills: it drops an orb.
        private static Gravekeeper GravekeeperAndADeadDuck(float x, out EnemyParent duck) {
            EnemyParent grabber = MutantBodies.Mutant("Gravekeeper", "Quackback");
            duck = StandInEnemyBody.Build(typeof(EnemyDuck), "EnemyDuck").GetComponent<EnemyParent>();
            EngineLoop.Run(120);
            Gravekeeper keeper = grabber.GetComponentInChildren<Gravekeeper>(true);
            // The keeper stands at (x, 0, 5) and the duck at (36, 0, 5.3), so the keeper's
            // distance from the orb depends only on x.
            keeper.transform.position = new Vector3(x, 0f, 5f);
            duck.GetComponentInChildren<Enemy>(true).transform.position = new Vector3(36f, 0f, 5.3f);
            EngineLoop.Run(2);
            // A 10000-point hit exceeds the duck's health, so it dies.
            duck.GetComponentInChildren<EnemyHealth>(true).Hurt(10000, Vector3.forward);
            return keeper;
        }

        // Two rooms on from the player, out of sight, the grabber walks to a dead duck's orb, takes it and revives the duck.
        [Fact]
        public void GravekeeperStealsAnOrbAndRevivesItsEnemy() {
            // From x = 32 the keeper is 4 m from the duck, and 25 s of frames give it time to take
            // the orb and finish a revival.
            Gravekeeper keeper = GravekeeperAndADeadDuck(32f, out EnemyParent duck);
            EngineLoop.Run(60 * 25);
            Assert.Equal(1, keeper.RevivalsCompleted);
            // The duck's non-public Spawned flag is back on after the revival.
            Assert.True(Traverse.Create(duck).Field("Spawned").GetValue<bool>());
        }

        [Fact]
        public void AGravekeeperWhoseOrbIsGoneStopsApproachingIt() {
            // From x = 24 the keeper has 12 m to walk, so it is still approaching when the orb is
            // removed.
            Gravekeeper keeper = GravekeeperAndADeadDuck(24f, out _);
            // Up to 120 frames for the keeper to pick the orb and start approaching it.
            for (int i = 0; i < 120 && keeper.Mode != GravekeeperMode.ApproachOrb; i++) EngineLoop.Step();
            Assert.Equal(GravekeeperMode.ApproachOrb, keeper.Mode);
            Object.Destroy(Traverse.Create(keeper).Field("_targetOrb").GetValue<Component>().gameObject);   // a player takes it away
            // 60 frames later it must have given up and gone back to stalking.
            EngineLoop.Run(60);
            Assert.Equal(GravekeeperMode.Stalk, keeper.Mode);
        }

        // The Hidden takes a cart 3.6 m off in Module 2 and pulls it over the floor joint at x = 24 into a room nearer the truck.
        [Fact]
        public void AHijackerPullsACartIntoTheNextRoom() {
            EnemyParent parent = MutantBodies.Mutant("Hijacker");
            EngineLoop.Run(120);
            EnemyHidden hidden = parent.GetComponentInChildren<EnemyHidden>(true);
            MutantBodies.Stand(new Vector3(-4f, 0f, 0f), Vector3.right);
            GameObject cart = new GameObject("Cart") { layer = LayerMask.NameToLayer("PhysGrabObject") };
            // The cart is built while inactive and only then activated, so Unity runs its
            // components' Awake after all of them exist.
            cart.SetActive(false);
            cart.transform.position = new Vector3(32f, 0.4f, 2f);
            cart.AddComponent<Photon.Pun.PhotonView>();
            cart.AddComponent<Rigidbody>().mass = 4f;
            cart.AddComponent<BoxCollider>().size = new Vector3(1f, 0.8f, 1.4f);
            cart.AddComponent<PhysGrabObject>();
            cart.AddComponent<PhysGrabCart>();
            cart.SetActive(true);
            // The Hidden is teleported to (29, 0, 0), about 3.6 m from the cart at (32, 0.4, 2),
            // while the player stands far off at x = -4.
            hidden.GetComponent<Enemy>().EnemyTeleported(new Vector3(29f, 0f, 0f));
            // Over 14 s of frames, noticed counts consecutive PlayerNotice frames and resets on
            // any other state. After 30 such frames the notice is ended.
            for (int i = 0, noticed = 0; i < 60 * 14; i++) {
                noticed = hidden.currentState == EnemyHidden.State.PlayerNotice ? noticed + 1 : 0;
                if (noticed > 30) Traverse.Create(hidden).Method("UpdateState", EnemyHidden.State.PlayerGoTo).GetValue();   // the game's AI ends its notice
                EngineLoop.Step();
            }
            // If the cart has not crossed below x = 24, its position is printed as the failure
            // message.
            Assert.True(cart.transform.position.x < 24f, cart.transform.position.ToString());
        }

        // A Ronin charges a player 1.5 m in front of the start room's end wall: its body pins them to the wall, and its trail then hurts them.
        [Fact]
        public void ARoninsTrailHurtsAPlayerPinnedAgainstAWall() {
            // Resets the lobby rules to those the roll tests use, then spawns one runner, which
            // carries the RedlineFusion as the Ronin.
            MutationRollTests.LobbyRules(0.05f, 0.5f, 0, 1, "");
            EnemyRunner runner = MutationRollTests.Spawn(0, typeof(EnemyRunner), 1).Single().GetComponentInChildren<EnemyRunner>(true);
            Lorrato.MergedEnemyMod.RedlineFusion ronin = runner.GetComponent<Lorrato.MergedEnemyMod.RedlineFusion>();
            runner.GetComponent<Enemy>().transform.position = new Vector3(5f, 0f, 0f);
            // Both the enemy transform and its rigidbody are placed at x = 5, the rigidbody 0.5 m
            // up, so body and controller start together 7 m from the player.
            runner.GetComponentInParent<EnemyParent>().GetComponentInChildren<EnemyRigidbody>(true).GetComponent<Rigidbody>().position = new Vector3(5f, 0.5f, 0f);
            runner.transform.rotation = Quaternion.LookRotation(Vector3.left);
            PlayerAvatar player = MutantBodies.Stand(new Vector3(-2f, 0f, 0f), Vector3.right);
            Traverse.Create(runner).Field("targetPlayer").SetValue(player);
            int afterDash = -1;
            // Runs up to 10 s of frames and stops once a charge has reached phase 3 and then
            // returned to 0.
            for (int i = 0; i < 60 * 10 && !(afterDash >= 0 && ronin.ChargePhase == 0); i++) {
                runner.currentState = EnemyRunner.State.Chase;   // the game's AI keeps chasing
                EngineLoop.Step();
                // Health is sampled on the first frame phase 3 appears, so any loss after it is
                // laid to the trail and not the charge.
                if (ronin.ChargePhase == 3 && afterDash < 0) afterDash = Hp(player);
            }
            // An afterDash above 0 shows that phase 3 came and the player was still alive at that
            // moment.
            Assert.True(afterDash > 0);
            Assert.True(Hp(player) < afterDash);
        }

        // A Railgun throws the vase it holds at a player 6 m off; its shield scan falls in the frame after the launch and leaves the shot alone.
        [Fact]
        public void ARailgunsShotInFlightIsNotTakenAsItsShield() {
            EnemyParent parent = MutantBodies.Mutant("Railgun");
            EngineLoop.Run(120);
            Railgun railgun = parent.GetComponentInChildren<Railgun>(true);
            EnemyValuableThrower thrower = railgun.GetComponent<EnemyValuableThrower>();
            railgun.GetComponent<Enemy>().EnemyTeleported(new Vector3(5f, 0f, 0f));
            railgun.transform.rotation = Quaternion.LookRotation(Vector3.left);
            PlayerAvatar player = MutantBodies.Stand(new Vector3(-1f, 0f, 0f), Vector3.right);
            GameObject vase = new GameObject("vase") { layer = LayerMask.NameToLayer("PhysGrabObject") };
            // The vase is placed 1.3 m left of the Railgun's Center, toward the player, and the
            // non-public SetAmmo makes it the Railgun's ammo.
            vase.transform.position = railgun.Center + Vector3.left * 1.3f;
            vase.AddComponent<Rigidbody>().mass = 0.5f;
            vase.AddComponent<BoxCollider>().size = Vector3.one * 0.5f;
            vase.AddComponent<ValuableObject>().volumeType = ValuableVolume.Type.Medium;
            PhysGrabObject shot = vase.AddComponent<PhysGrabObject>();
            Traverse rail = Traverse.Create(railgun);
            rail.Method("SetAmmo", shot).GetValue();
            Traverse.Create(thrower).Field("playerTarget").SetValue(player);
            // The target and the TargetPlayer state are set on the thrower as the game's AI would
            // set them.
            Traverse.Create(thrower).Method("UpdateStateRPC", EnemyValuableThrower.State.TargetPlayer).GetValue();
            int hp0 = Hp(player);
            railgun.RequestThrow();
            bool launched = false;
            for (int i = 0; i < 180; i++) {
                EngineLoop.Step();
                // On the first frame the projectile is Armed, the non-public _nextThreat is set to
                // 0. This makes the shield scan run on the next frame, while the shot is in
                // flight.
                if (!launched && vase.GetComponent<RailgunProjectile>()?.Armed == true) { launched = true; rail.Field("_nextThreat").SetValue(0.0); }
            }
            Assert.True(launched);
            Assert.True(Hp(player) < hp0);
        }

        // An empty-handed Railgun with a player 7 m off and no loot about runs to a floor point farther from them.
        [Fact]
        public void AnEmptyHandedRailgunFleesFromANearPlayer() {
            EnemyParent parent = MutantBodies.Mutant("Railgun");
            EngineLoop.Run(120);
            Railgun railgun = parent.GetComponentInChildren<Railgun>(true);
            EnemyValuableThrower thrower = railgun.GetComponent<EnemyValuableThrower>();
            // At x = 5, the Railgun is 7 m from the player at -2.
            railgun.GetComponent<Enemy>().EnemyTeleported(new Vector3(5f, 0f, 0f));
            PlayerAvatar player = MutantBodies.Stand(new Vector3(-2f, 0f, 0f), Vector3.right);
            Traverse.Create(thrower).Method("UpdateStateRPC", EnemyValuableThrower.State.GetValuable).GetValue();   // the game's AI asks for a valuable
            EngineLoop.Run(60);
            // _fleeGoal is non-public, and a non-zero value shows a goal was chosen.
            Vector3 goal = Traverse.Create(railgun).Field("_fleeGoal").GetValue<Vector3>();
            Assert.NotEqual(Vector3.zero, goal);
            Assert.True(Vector3.Distance(goal, player.transform.position) > 7f);
            // Ending more than 10 m from the player means it moved at least 3 m farther away
            // within 60 frames.
            Assert.True(Vector3.Distance(railgun.transform.position, player.transform.position) > 10f);   // it ran there
        }
    }
}
