/*
 * Plays player one's tank through a full MainScreen run in a TestGame, one job per test. Each test
 * starts the game through Start, drives it by feeding pad lines with Hold or GamePad.Feed and
 * stepping frames, then reads the screen's private state through TestGame.Field to check the tank,
 * enemies, turrets, decoys, drops and core. Enemies reach the game only through Place, which hands
 * them to the spawner's output, so a test must step at least one frame before they act or are
 * listed. Each test ends with Unload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Xunit;
using ZalteRo;

namespace Defense.Tests
{
    /// <summary>Playing a tank: each job from player one's pad to its result, through MainScreen.</summary>
    public class TankTests
    {
        /// <summary>
        /// Formats a vector with one decimal per axis for assertion messages, e.g. (12, 0.5, -3)
        /// gives "(12.0,0.5,-3.0)".
        /// </summary>
        static string S(Vector3 v) { return string.Format("({0:0.0},{1:0.0},{2:0.0})", v.X, v.Y, v.Z); }

        /// <summary>
        /// Player one's game with flat snow under the arena and the spawner held back, so only
        /// the enemies a test places are in play.
        /// </summary>
        static MainScreen Start(TestGame game)
        {
            // A fixed seed before the game starts, so the helper's random draws come out the same
            // on every run.
            XNAHelper.SeedRandom(6);
            // The game is started before the ground is laid, the waves held and the enemies
            // cleared, so these changes apply to the live screen.
            MainScreen screen = game.StartGame(1);
            game.LayGround();
            game.HoldWaves();
            game.ClearEnemies();
            // Thirteen frames let the started screen settle before a test begins to feed input.
            game.Frames(13);
            return screen;
        }

        static Vehicle Tank(MainScreen screen)
        {
            // The screen was started for one player, so slot 0 of the private vehicles array is
            // player one's tank.
            return ((Vehicle[])TestGame.Field(screen, "vehicles"))[0];
        }

        static List<IEntity> Entities(MainScreen screen)
        {
            // The screen's live entity list; tests check membership in it after frames have run,
            // since additions and removals show up only then.
            return (List<IEntity>)TestGame.Field(screen, "entities");
        }

        /// <summary>An enemy handed to the spawner's output, which MainScreen collects on the next frame.</summary>
        static Enemy Place(MainScreen screen, Vector3 at, float energy)
        {
            // The enemy is built by the factory with the screen's own spawner, positioned and
            // given its energy before it is added to the list that Spawn returns.
            EnemySpawn spawn = (EnemySpawn)TestGame.Field(screen, "enemySpawn");
            Enemy enemy = (Enemy)EntityFactory.Instance.Get("Enemy", spawn);
            enemy.Position = at;
            enemy.energy = energy;
            spawn.Spawn().Add(enemy);
            return enemy;
        }

        [Fact]
        public void LeftStickTurnsTheTankTowardItAndDrivesIt()
        {
            TestGame game = new TestGame();
            Vehicle tank = Tank(Start(game));
            Vector3 start = tank.Position;
            // Thirty frames of full right stick turn the tank and drive it.
            game.Hold("1 LeftStick=1,0", 30);
            // Stick right is world -X, as seen from the play camera behind the arena.
            Assert.True(Vector3.Dot(tank.Orientation.Backward, Vector3.Left) > 0.99f);
            // The tank must have gone more than 30 units toward -X while drifting less than 10 on
            // Z.
            Assert.True(start.X - tank.Position.X > 30, S(tank.Position));
            Assert.True(Math.Abs(tank.Position.Z - start.Z) < 10, S(tank.Position));
            game.Unload();
        }

        [Fact]
        public void RightStickFiresTheLaserThatKillsTheEnemyInFrontAndScores()
        {
            TestGame game = new TestGame();
            MainScreen screen = Start(game);
            Vehicle tank = Tank(screen);
            // Both enemies stand 60 units from the tank with 1.5 energy, one on each axis, so only
            // the aim decides which dies.
            Enemy ahead = Place(screen, tank.Position + new Vector3(0, 0, 60), 1.5f);
            // The camera looks along +Z, so the stick's right is the world's -X.
            Enemy right = Place(screen, tank.Position + new Vector3(-60, 0, 0), 1.5f);
            // Two frames let MainScreen collect both placed enemies before the stick is pushed.
            game.Frames(2);
            game.Hold("1 RightStick=1,0", 30);
            // The laser, aimed by the stick to world -X, killed only that enemy, which is also out
            // of the entity list, and the kill scored at least 100.
            Assert.True(right.IsDead);
            Assert.DoesNotContain(right, Entities(screen));
            Assert.False(ahead.IsDead);
            Assert.True(tank.score >= 100);
            game.Unload();
        }

        [Fact]
        public void LeftTriggerHealShotHealsTheCore()
        {
            TestGame game = new TestGame();
            MainScreen screen = Start(game);
            Vehicle tank = Tank(screen);
            Core core = (Core)TestGame.Field(screen, "core");
            // The tank stands 120 units behind the core on Z; one frame applies the move before
            // the core's energy is set, so the check starts from exactly 50.
            tank.Position = core.Position + new Vector3(0, 0, -120);
            game.Frame();
            core.energy = 50;
            game.Hold("1 LeftTrigger=1", 1);
            // A single frame of trigger gives exactly one shot in flight.
            Assert.Single(Entities(screen).OfType<Weapon>());
            game.Frames(15);
            // After 15 frames the shot is gone and the core has gained more than 0.4 energy.
            Assert.True(core.energy > 50.4f);
            Assert.Empty(Entities(screen).OfType<Weapon>());
            // A strong shot fired beside the core touches the snow as it hits the core: it heals once.
            tank.weaponStrength = 16;
            tank.Position = core.Position + new Vector3(0, 0, -50);
            game.Frames(5);
            core.energy = 50;
            game.Hold("1 LeftTrigger=1", 1);
            game.Frames(2);
            // The core must read 58 to one decimal place, which holds only if the hit is counted
            // once.
            Assert.Equal(58, core.energy, 1);
            Assert.Empty(Entities(screen).OfType<Weapon>());
            game.Unload();
        }

        [Fact]
        public void RightBumperPlacesTurretsWhileSlotsLastAndTheTurretShootsEnemies()
        {
            TestGame game = new TestGame();
            MainScreen screen = Start(game);
            Vehicle tank = Tank(screen);
            // Turned to face -Z, so the turret stands on the +Z side, where its gun looks.
            game.Hold("1 LeftStick=0,-1", 30);
            // Two frames of right bumper place one turret, which joins the entity list, the tank's
            // turret list and the screen's goodGuys.
            game.Hold("1 RightShoulder", 2);
            Turret turret = Assert.Single(Entities(screen).OfType<Turret>());
            Assert.Same(turret, Assert.Single(tank.turretList));
            Assert.Contains(turret, (List<IEntity>)TestGame.Field(screen, "goodGuys"));
            game.Frames(60);
            // A second press after 60 frames places nothing, so the tank's slots are used up.
            game.Hold("1 RightShoulder", 2);
            Assert.Single(Entities(screen).OfType<Turret>());
            // One ahead of it and one to its side, each killed by its laser, which scores.
            foreach (Vector3 offset in new[] { new Vector3(0, 0, 60), new Vector3(-80, 0, 0) })
            {
                // For each offset the score is taken first, so the 50-point rise is measured for
                // that kill alone.
                float score = tank.score;
                Enemy enemy = Place(screen, turret.Position + offset, 1);
                game.Frames(15);
                Assert.True(enemy.IsDead, S(offset));
                Assert.True(tank.score >= score + 50, S(offset));
            }
            // A lost turret keeps its slot for its wait, then the slot returns.
            turret.energy = 0;
            // With its energy at 0, two frames remove the turret and put one entry on the tank's
            // wait list; a press while that entry waits places nothing.
            game.Frames(2);
            Assert.Empty(Entities(screen).OfType<Turret>());
            Assert.Single(tank.turretWaitList);
            game.Hold("1 RightShoulder", 2);
            Assert.Empty(Entities(screen).OfType<Turret>());
            // Cutting the remaining wait lets the 20 frames that follow outlast it, after which a
            // press places a turret again.
            tank.turretWaitList[0] = 0.5f;
            game.Frames(20);
            game.Hold("1 RightShoulder", 2);
            Assert.Single(Entities(screen).OfType<Turret>());
            game.Unload();
        }

        [Fact]
        public void ATurretAndADecoyPlacedSideBySideOrOverTheCoreAllKeepTheirHeight()
        {
            TestGame game = new TestGame();
            MainScreen screen = Start(game);
            // Turret and decoy are placed on consecutive presses from the same spot, so they start
            // out side by side.
            game.Hold("1 RightShoulder", 2);
            game.Hold("1 LeftShoulder", 2);
            game.Frames(30);
            Turret turret = Assert.Single(Entities(screen).OfType<Turret>());
            Decoy decoy = Assert.Single(Entities(screen).OfType<Decoy>());
            // Both must stay within one unit of height 0, and the empty wait list shows that the
            // turret was not lost.
            Assert.InRange(turret.Position.Y, -1, 1);
            Assert.InRange(decoy.Position.Y, -1, 1);
            Assert.Empty(Tank(screen).turretWaitList);
            // A second turret, as a drop gives, placed over the core's centre: the core keeps its
            // height too.
            Core core = (Core)TestGame.Field(screen, "core");
            float coreHeight = core.Position.Y;
            // A second slot, as a drop would give; 120 frames pass before the tank is moved over
            // the core and faced along the identity orientation.
            Tank(screen).turretCount = 2;
            game.Frames(120);
            Tank(screen).Position = core.Position + new Vector3(0, 0, 38);
            Tank(screen).Orientation = Matrix.Identity;
            game.Hold("1 RightShoulder", 2);
            game.Frames(10);
            Assert.Equal(2, Entities(screen).OfType<Turret>().Count());
            // The core's height must match exactly, not within a margin.
            Assert.Equal(coreHeight, core.Position.Y);
            game.Unload();
        }

        [Fact]
        public void LeftBumperPlacesADecoyThatTakesTheThreatAndIsLockedOutAfterLoss()
        {
            TestGame game = new TestGame();
            MainScreen screen = Start(game);
            Vehicle tank = Tank(screen);
            // The decoy's base threat of 5300 is the tank's 300 on top of 5000 more, and the
            // tank's threat drops to 0.
            tank.threat = 300;
            game.Hold("1 LeftShoulder", 2);
            Decoy decoy = Assert.Single(Entities(screen).OfType<Decoy>());
            Assert.Equal(5300, decoy.baseThreat);
            Assert.Equal(0, tank.threat);
            Assert.Contains(decoy, (List<IEntity>)TestGame.Field(screen, "goodGuys"));
            // A hit of 1000 from a placed enemy destroys the decoy; 65 frames later it is gone and
            // a new press gives none.
            decoy.ReceiveDamage(Place(screen, Vector3.Zero, 1), 1000);
            game.Frames(65);
            Assert.Empty(Entities(screen).OfType<Decoy>());
            game.Hold("1 LeftShoulder", 2);
            Assert.Empty(Entities(screen).OfType<Decoy>());
            game.Unload();
        }

        [Fact]
        public void AKilledEnemyMayLeaveADropThatGivesItsBonusToTheTankDrivingIntoIt()
        {
            TestGame game = new TestGame();
            MainScreen screen = Start(game);
            Vehicle tank = Tank(screen);
            // A low fire-rate value, since a drop's rateOfFire is taken off the tank's; the stick
            // is held up to fire at each enemy placed 60 units ahead.
            tank.rateOfFire = 0.1f;
            Vector3 at = tank.Position + new Vector3(0, 0, 60);
            Drop drop = null;
            GamePad.Feed("1 RightStick=0,1");
            // Up to 300 kills, each given at most 30 frames to die and one more frame for any drop
            // to appear, until one is found.
            for (int kill = 0; kill < 300 && drop == null; kill++)
            {
                Enemy enemy = Place(screen, at, 1);
                for (int i = 0; i < 30 && !enemy.IsDead; i++)
                {
                    game.Frame();
                }
                Assert.True(enemy.IsDead);
                game.Frame();
                drop = Entities(screen).OfType<Drop>().FirstOrDefault();
            }
            // Releasing the stick stops the firing before the tank drives into the drop.
            GamePad.Feed("1");
            Assert.NotNull(drop);
            float[] before = { tank.weaponStrength, tank.rateOfFire, tank.invincibilityTime, tank.turretStrength, tank.baitStrength, tank.turretCount, tank.maxEnergy };
            game.Hold("1 LeftStick=0,1", 20);
            Assert.True(drop.IsDead);
            float[] after = { tank.weaponStrength, tank.rateOfFire, tank.invincibilityTime, tank.turretStrength, tank.baitStrength, tank.turretCount, tank.maxEnergy };
            // Each bonus matches its tank field in the same order: rateOfFire is negated because a
            // drop lowers it, and heal is checked against maxEnergy.
            float[] bonus = { drop.weaponStrength, -drop.rateOfFire, drop.invincibilityTime, drop.turretStrength, drop.baitStrength, drop.turretCount, drop.heal };
            for (int i = 0; i < bonus.Length; i++)
            {
                // Every field must equal its value before plus the drop's bonus, to two decimal
                // places.
                Assert.Equal(before[i] + bonus[i], after[i], 2);
            }
            game.Unload();
        }

        [Fact]
        public void LosingAllEnergyCostsALifeThenTheTankDiesAndWithoutDefendersTheGameIsOver()
        {
            TestGame game = new TestGame();
            MainScreen screen = Start(game);
            Vehicle tank = Tank(screen);
            // An enemy with 10 energy placed 20 units ahead takes the tank's energy within 3
            // frames: a life is spent, energy refills and invincibility stands above 9.
            Place(screen, tank.Position + new Vector3(0, 0, 20), 10);
            game.Frames(3);
            Assert.Equal(1, tank.lives);
            Assert.Equal(tank.maxEnergy, tank.energy);
            Assert.True(tank.invincibilityTime > 9);
            // Respawned at height 50: once landed, an invincible tank takes no harm.
            game.Frames(30);
            Enemy enemy = Place(screen, tank.Position + new Vector3(0, 0, 20), 10);
            game.Frames(3);
            // While invincible, the tank kills the enemy that touches it and keeps its life and
            // full energy.
            Assert.True(enemy.IsDead);
            Assert.Equal(1, tank.lives);
            Assert.Equal(tank.maxEnergy, tank.energy);
            // With no lives left and invincibility cleared, the next hit kills the tank for good.
            tank.lives = 0;
            tank.invincibilityTime = 0;
            Place(screen, tank.Position + new Vector3(0, 0, 20), 10);
            game.Frames(3);
            Assert.True(tank.IsDead);
            Assert.DoesNotContain(tank, (List<IEntity>)TestGame.Field(screen, "goodGuys"));
            // A dead tank alone does not end the game while the core stands; 200 damage to the
            // core with no source does end it.
            Assert.False((bool)TestGame.Field(screen, "gameOver"));
            Core core = (Core)TestGame.Field(screen, "core");
            core.ReceiveDamage(null, 200);
            game.Frames(3);
            Assert.True((bool)TestGame.Field(screen, "gameOver"));
            game.Unload();
        }

        [Fact]
        public void DamageRumblesThePadWhileItRunsAndStopsAfter()
        {
            TestGame game = new TestGame();
            MainScreen screen = Start(game);
            Vehicle tank = Tank(screen);
            Place(screen, tank.Position + new Vector3(0, 0, 20), 3);
            game.Frames(3);
            // An enemy with 3 energy leaves the tank at 7, and the first motor must run between
            // 0.2 and 0.3.
            Assert.Equal(7, tank.energy);
            Vector2 motors = GamePad.GetVibration(PlayerIndex.One);
            Assert.True(motors.X > 0.2f && motors.X <= 0.3f, motors.X.ToString());
            game.Frames(10);
            // Ten frames later both motors are back to zero.
            Assert.Equal(Vector2.Zero, GamePad.GetVibration(PlayerIndex.One));
            game.Unload();
        }

        [Fact]
        public void ARayContactPointLiesOnTheBodyWhereverTheRayStarts()
        {
            TestGame game = new TestGame();
            MainScreen screen = Start(game);
            Core core = (Core)TestGame.Field(screen, "core");
            // The ray starts 100 units before the core and runs along +Z into it, so the hit lies
            // 100 minus the radius away, at the core's near surface.
            Ray ray = new Ray(core.Position + new Vector3(0, 0, -100), Vector3.Backward);
            ContactPoint contact;
            Assert.Equal(100 - core.Radius, core.Collide(ray, 1000, out contact), 3);
            Assert.True(Vector3.Distance(core.Position + new Vector3(0, 0, -core.Radius), contact.Point) < 0.01f, S(contact.Point));
            // Box depth must give the same distance and contact point as the default depth.
            core.NarrowPhaseDepth = CollisionDepth.Box;
            Assert.Equal(100 - core.Radius, core.Collide(ray, 1000, out contact), 3);
            Assert.True(Vector3.Distance(core.Position + new Vector3(0, 0, -core.Radius), contact.Point) < 0.01f, S(contact.Point));
            // With a limit of 50 the ray reports no hit, as positive infinity.
            Assert.Equal(float.PositiveInfinity, core.Collide(ray, 50, out contact));
            game.Unload();
        }

        [Fact]
        public void ATankOverlappingItsTurretIsPushedOutOfIt()
        {
            TestGame game = new TestGame();
            MainScreen screen = Start(game);
            Vehicle tank = Tank(screen);
            game.Hold("1 RightShoulder", 2);
            Turret turret = Assert.Single(Entities(screen).OfType<Turret>());
            // The tank is put 20 units from the turret on X; after 20 frames their distance on the
            // ground plane, with Y zeroed, must be at least the two radii less one.
            tank.Position = turret.Position + new Vector3(20, 0, 0);
            game.Frames(20);
            float distance = Vector3.Distance(turret.Position * new Vector3(1, 0, 1), tank.Position * new Vector3(1, 0, 1));
            Assert.True(distance > turret.Radius + tank.Radius - 1, distance.ToString());
            game.Unload();
        }

        [Fact]
        public void ATurretOutsideTheArenaCircleDrawsAFiniteBeam()
        {
            TestGame game = new TestGame();
            MainScreen screen = Start(game);
            Vehicle tank = Tank(screen);
            // Facing +X at the west wall, so the turret stands behind the tank, outside the circle,
            // and aims at a spinner (targeted however far out it is) beside it, along a line that
            // misses the circle: the beam stops at the spinner.
            game.Hold("1 LeftStick=-1,0", 20);
            // The tank is moved to X = -285, so the turret placed behind it stands past X = -310.
            tank.Position = new Vector3(-285, tank.Position.Y, 0);
            game.Hold("1 RightShoulder", 2);
            Turret turret = Assert.Single(Entities(screen).OfType<Turret>());
            Assert.True(turret.Position.X < -310, S(turret.Position));
            EnemySpawn spawn = (EnemySpawn)TestGame.Field(screen, "enemySpawn");
            IEntity spinner = EntityFactory.Instance.Get("Spinner", spawn);
            spinner.Position = new Vector3(-330, 0.8f, -120);
            spawn.Spawn().Add(spinner);
            game.Frames(5);
            // Five frames after the spinner is collected, the turret's gun sensor must target it
            // and the drawn beam length must equal the sensor's distance.
            float length = (float)TestGame.Field(turret, "laserShowLength");
            Sensor gun = (Sensor)TestGame.Field(turret, "gunSensor");
            Assert.Same(spinner, gun.Who);
            Assert.Equal(gun.Distance, length);
            game.Unload();
        }

        [Fact]
        public void SpriteTextUsesTheSpacingItIsBuiltWith()
        {
            TestGame game = new TestGame();
            Texture2D font = new Texture2D(game.GraphicsDevice, 1, 1);
            // Font size 32 and spacing 1, so one glyph's advance is 32.
            SpriteText text = new SpriteText(game.GraphicsDevice, "AB", Vector2.Zero, 32, 1, false, false, font);
            // Two glyphs of six vertices each, so vertex 6 is the first vertex of the second
            // glyph.
            VertexPositionTexture[] built = new VertexPositionTexture[12];
            ((VertexBuffer)TestGame.Field(text, "VBO")).GetData(built);
            // The second glyph sits one advance, size times spacing, right of the first.
            Assert.Equal(32, built[6].Position.X - built[0].Position.X, 3);
            game.Unload();
        }

        [Fact]
        public void TheShadersAreToldOfTheOneLightTheGameSets()
        {
            TestGame game = new TestGame();
            MainScreen screen = Start(game);
            Effect effect = (Effect)TestGame.Field(screen, "normalMappingEffects");
            // The normal-mapping effect must report exactly one light in use.
            Assert.Equal(1, TestGame.Parameter(effect, "usedLightCount"));
            game.Unload();
        }
    }
}
