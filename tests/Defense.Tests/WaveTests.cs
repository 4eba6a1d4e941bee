/*
 * Tests drive the full game frame by frame through TestGame and read or set MainScreen's and
 * EnemySpawn's private fields by reflection, so each test can force a wave, one enemy or a core
 * state and then check what the game's own Update does with it. The helpers Start, SpawnOne,
 * NextWave and ArenaWave all follow the same pattern: set the spawner's timers and budget, step a
 * fixed number of frames, then assert on the lists MainScreen keeps. Each test builds its own
 * TestGame and ends with Unload. MainScreen.snowfield, the particle pools and
 * Guide.SimulateTrialMode are static, so they carry over between tests. The last test turns trial
 * mode off and turns it back on in a finally block.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Xunit;
using ZalteRo;

namespace Defense.Tests
{
    /// <summary>
    /// The game's side of MainScreen: EnemySpawn's waves, each enemy class, the arena wall, the
    /// core, the score and HUD texts, the trial's end and the full game.
    /// </summary>
    public class WaveTests
    {
        /// <summary>The game started with the pads given, from a fixed random seed.</summary>
        static MainScreen Start(TestGame game, params int[] pads)
        {
            // The seed is set before StartGame, so it is already in place when the menu builds
            // MainScreen and the first game frames run.
            XNAHelper.SeedRandom(7);
            return game.StartGame(pads);
        }

        /// <summary>
        /// A wrong T throws InvalidCastException. A name found nowhere in the type's base chain
        /// throws MissingFieldException from TestGame's lookup.
        /// </summary>
        static T Get<T>(object target, string name)
        {
            return (T)TestGame.Field(target, name);
        }

        /// <summary>
        /// Lets the spawner create one enemy of the given spawn type at the given wave, as its own
        /// Update does, and returns it once MainScreen has put it in the game.
        /// </summary>
        static IEntity SpawnOne(TestGame game, MainScreen screen, int spawnType, int wave)
        {
            // The count is taken before the frames, so the new enemy is the entry at that index,
            // provided MainScreen appends to badGuys.
            EnemySpawn spawn = Get<EnemySpawn>(screen, "enemySpawn");
            List<IEntity> badGuys = Get<List<IEntity>>(screen, "badGuys");
            int count = badGuys.Count;
            // waveTimer 1000 keeps the wave from advancing, as HoldWaves does. spawnTimer 0 makes
            // the spawn due at once, and a budget of 1 allows exactly one spawn.
            spawn.waveNumber = wave;
            TestGame.SetField(spawn, "waveTimer", 1000f);
            TestGame.SetField(spawn, "spawnTimer", 0f);
            TestGame.SetField(spawn, "spawnType", spawnType);
            TestGame.SetField(spawn, "waveSpawnCount", 1);
            // Two frames are stepped: one for the spawner to create the enemy and one for
            // MainScreen to take it into badGuys. The assertion then checks that exactly one was
            // added.
            game.Frames(2);
            Assert.Equal(count + 1, badGuys.Count);
            return badGuys[count];
        }

        /// <summary>
        /// From the wave before, with the last wave's budget spent and no enemy left, the
        /// spawner's own Update starts the next wave and spawns its type.
        /// </summary>
        static IEntity NextWave(TestGame game, MainScreen screen, int wave)
        {
            // The order matters: enemies are cleared first, because enemies left alive hold the
            // next wave, as the budget test shows.
            EnemySpawn spawn = Get<EnemySpawn>(screen, "enemySpawn");
            List<IEntity> badGuys = Get<List<IEntity>>(screen, "badGuys");
            game.ClearEnemies();
            // The wave is set one short, so that the spawner's own step up lands on the wave asked
            // for.
            spawn.waveNumber = wave - 1;
            TestGame.SetField(spawn, "waveTimer", 0f);
            TestGame.SetField(spawn, "spawnTimer", 0f);
            // A budget of -1 counts as spent, so waveTimer 0 lets the wave start on the next
            // Update.
            TestGame.SetField(spawn, "waveSpawnCount", -1);
            // The loop waits at most 40 frames for the first enemy of the wave. If none comes,
            // badGuys[0] throws.
            for (int i = 0; i < 40 && badGuys.Count == 0; i++)
            {
                game.Frame();
            }
            Assert.Equal(wave, spawn.waveNumber);
            Assert.Equal("Wave: " + wave, spawn.waveText);
            return badGuys[0];
        }

        [Fact]
        public void EachWaveNumberSpawnsItsEnemyType()
        {
            TestGame game = new TestGame();
            MainScreen screen = Start(game, 1);

            // Each call sets waveNumber directly, so the type depends only on the number given.
            // Out-of-order steps such as 40 then 21 check that the choice does not carry over from
            // the wave before.
            Assert.IsType<Enemy>(NextWave(game, screen, 1));
            Assert.IsType<EnemySpinner>(NextWave(game, screen, 5));
            Assert.IsType<EnemyFlammer>(NextWave(game, screen, 8));
            Assert.IsType<EnemyFlammer>(NextWave(game, screen, 40));
            Assert.IsType<Enemy>(NextWave(game, screen, 21));
            Assert.IsType<EnemyMortar>(NextWave(game, screen, 28));
            Assert.IsType<EnemyMortar>(NextWave(game, screen, 35));
            Assert.IsType<EnemySkull>(NextWave(game, screen, 78));
            Assert.IsType<EnemySkull>(NextWave(game, screen, 84));
            // The bosses come at 25, 50, 75 and 100, after the ordinary waves have been checked.
            Assert.IsType<EnemyBoss1>(NextWave(game, screen, 25));
            Assert.IsType<EnemyBoss2>(NextWave(game, screen, 50));
            Assert.IsType<EnemyBoss3>(NextWave(game, screen, 75));
            Assert.IsType<EnemyFinalBoss>(NextWave(game, screen, 100));
            game.Unload();
        }
    

        static object Target(IEntity entity)
        {
            // These helpers read the enemy's own fields. Energy casts the value to float, so the
            // field must hold one.
            return TestGame.Field(entity, "target");
        }

        static float Energy(IEntity entity)
        {
            return (float)TestGame.Field(entity, "energy");
        }

        static float HorizontalDistance(Vector3 a, Vector3 b)
        {
            // The height is ignored. For example, (3, 10, 4) against the origin gives 5.
            return new Vector2(a.X - b.X, a.Z - b.Z).Length();
        }

        [Fact]
        public void EachEnemyTypeChasesDamagesTakesDamageAndDiesForItsScore()
        {
            TestGame game = new TestGame();
            MainScreen screen = Start(game, 1);
            // The core and the player's tank are read once. Core is a field and may be replaced at
            // an arena change, which this test never reaches.
            Core core = Get<Core>(screen, "core");
            Vehicle vehicle = Get<Vehicle[]>(screen, "vehicles")[0];
            List<IEntity> badGuys = Get<List<IEntity>>(screen, "badGuys");
            List<IEntity> entities = Get<List<IEntity>>(screen, "entities");
            // The tank only keeps the score here: the core is the one target.
            Get<List<IEntity>>(screen, "goodGuys").Remove(vehicle);
            // The tank is also taken out of the physics simulation, so it neither collides with
            // enemies nor gets pushed by them.
            Get<PhysicsSimulation>(screen, "physicsSimulation").Remove(vehicle);
            // weaponStrength scales the score of every hit; the score check at the end uses 25.
            vehicle.weaponStrength = 25;
            game.ClearEnemies();

            // spawn type, wave, class, start distance from the core, whether it drives
            object[][] types =
            {
                new object[] { 0, 10, typeof(Enemy), 150f, true },
                new object[] { 1, 10, typeof(EnemySpinner), 150f, true },
                new object[] { 2, 30, typeof(EnemyMortar), 150f, false },
                new object[] { 3, 10, typeof(EnemyFlammer), 150f, true },
                new object[] { 4, 80, typeof(EnemySkull), 150f, true },
                new object[] { 5, 25, typeof(EnemyBoss1), 150f, true },
                new object[] { 6, 50, typeof(EnemyBoss2), 280f, true },
                new object[] { 7, 75, typeof(EnemyBoss3), 280f, true },
                new object[] { 8, 100, typeof(EnemyFinalBoss), 280f, true },
            };
            foreach (object[] type in types)
            {
                string name = ((Type)type[2]).Name;
                // The core is refilled before every type, so the next type's damage check starts
                // from full energy.
                core.energy = 100;
                IEntity enemy = SpawnOne(game, screen, (int)type[0], (int)type[1]);
                Assert.IsType((Type)type[2], enemy);
                // Every enemy class is used as a RigidBody here to place it and read its radius.
                RigidBody body = (RigidBody)enemy;
                // straight above its target it keeps a heading
                body.Position = core.Position + Vector3.Up * 100;
                TestGame.SetField(enemy, "target", core);
                game.Frame();
                Assert.False(float.IsNaN(enemy.Orientation.M11), name + " lost its heading");
                // The enemy is then reset to its start distance on the -Z axis, facing forward and
                // at rest, before the chase is timed.
                body.Position = new Vector3(0, 0, -(float)type[3]);
                body.Orientation = Matrix.Identity;
                body.Velocity = Vector3.Zero;

                float closest = (float)type[3];
                core.energy = 100;
                // The loop runs at most 600 frames. It stops once the core is below 99 and, for a
                // driving enemy, once it has come within the start distance less 40. For example,
                // from 150 it must reach under 110.
                for (int i = 0; i < 600 && (core.energy >= 99 || ((bool)type[4] && closest >= (float)type[3] - 40)); i++)
                {
                    game.Frame();
                    closest = Math.Min(closest, HorizontalDistance(enemy.Position, core.Position));
                }
                Assert.True(core.energy < 99, name + " did not damage the core");
                Assert.Same(core, Target(enemy));
                // This points from the enemy toward the origin on the ground plane, where the test
                // takes the core to be. A dot product above 0.9 means the heading is within about
                // 26 degrees of it.
                Vector3 toCore = Vector3.Normalize(new Vector3(-enemy.Position.X, 0, -enemy.Position.Z));
                Assert.True(Vector3.Dot(enemy.Orientation.Backward, toCore) > 0.9f, name + " does not face the core");
                if ((bool)type[4])
                {
                    Assert.True(closest < (float)type[3] - 40, name + " did not close in: " + closest);
                }
                // Only spawn types 7 and 8 (EnemyBoss3 and EnemyFinalBoss) run this loop. The 0.98
                // bound allows about 11 degrees of sway.
                for (int i = 0; (int)type[0] >= 7 && i < 300; i++)
                {
                    // a boss's sway stays small as it backs off and strafes
                    core.energy = 100;
                    game.Frame();
                    toCore = Vector3.Normalize(new Vector3(-enemy.Position.X, 0, -enemy.Position.Z));
                    Assert.True(Vector3.Dot(enemy.Orientation.Backward, toCore) > 0.98f, name + " sways off the core");
                }
                if (enemy is EnemySkull)
                {
                    // turning from the far tank to the core beside it, the skull burns the core
                    vehicle.Position = new Vector3(0, 0, 280);
                    // threat 0 and the target forced onto the tank set up the turn, and a single
                    // frame must show damage on the core.
                    vehicle.threat = 0;
                    TestGame.SetField(enemy, "target", vehicle);
                    core.energy = 100;
                    game.Frame();
                    Assert.True(core.energy < 100, name + " did not burn the core");
                }

                if (enemy.IsDead)
                {
                    // the basic enemy blows itself up on the core
                    game.Frame();
                    Assert.DoesNotContain(enemy, badGuys);
                    // A fresh enemy of the same type is spawned, so the kill and score part below
                    // has a live target.
                    enemy = SpawnOne(game, screen, (int)type[0], (int)type[1]);
                }
                // The enemy's score field is its kill bonus, paid on top of 10 times
                // weaponStrength for each hit that takes energy.
                float score = (float)TestGame.Field(enemy, "score");
                float startScore = vehicle.score;
                int hits = 0;
                for (int i = 0; i < 1000 && !enemy.IsDead; i++)
                {
                    float before = Energy(enemy);
                    vehicle.CauseDamage(enemy);
                    hits++;
                    // A hit that leaves the energy unchanged is not counted. Instead the game
                    // steps a frame, so the enemy can open or grow, and the loop tries again. The
                    // loop is capped at 1000 tries.
                    if (Energy(enemy) == before)
                    {
                        // not yet open or grown: no damage taken
                        hits--;
                        game.Frame();
                    }
                }
                // a second hit in the same frame scores the hit, not the kill again
                vehicle.CauseDamage(enemy);
                hits++;
                Assert.True(enemy.IsDead, name + " did not die");
                // For example, 4 counted hits plus the extra one make 5, so the tank gains score +
                // 5 × 10 × 25 = score + 1250. The comparison uses one decimal.
                Assert.Equal(score + hits * 10 * vehicle.weaponStrength, vehicle.score - startScore, 1);
                // requestParticleCount is read from the shared static pool, so it shows that
                // particles were requested, not how many this kill asked for.
                Assert.True((int)TestGame.Field(MainScreen.dynamicParticles, "requestParticleCount") > 0, name + " left no particles");
                // The drops are read before the frame that removes the enemy. After that frame,
                // each drop must be a Drop and must be in entities.
                List<IEntity> drops = enemy.Spawn() == null ? new List<IEntity>() : new List<IEntity>(enemy.Spawn());
                game.Frame();
                Assert.DoesNotContain(enemy, badGuys);
                Assert.DoesNotContain(enemy, entities);
                foreach (IEntity drop in drops)
                {
                    Assert.IsType<Drop>(drop);
                    Assert.Contains(drop, entities);
                }
                // Leftovers are cleared, so the next type starts from an empty badGuys list.
                game.ClearEnemies();
            }
            game.Unload();
        }
    

        [Fact]
        public void ANewWaveWaitsForItsBossesItsEnemiesAndItsBudget()
        {
            TestGame game = new TestGame();
            MainScreen screen = Start(game, 1);
            EnemySpawn spawn = Get<EnemySpawn>(screen, "enemySpawn");
            List<IEntity> badGuys = Get<List<IEntity>>(screen, "badGuys");

            // a boss alive holds the next wave, and its death holds it one second more
            IEntity boss = NextWave(game, screen, 25);
            game.HoldWaves();
            spawn.waveNumber = 30;
            TestGame.SetField(spawn, "waveTimer", 0f);
            game.Frames(30);
            Assert.Equal(30, spawn.waveNumber);
            // Killing the boss releases the wave only after a further delay. It has not come by 20
            // frames and has come by 40.
            TestGame.SetField(boss, "isDead", true);
            game.Frames(20);
            Assert.Equal(30, spawn.waveNumber);
            game.Frames(20);
            Assert.Equal(31, spawn.waveNumber);

            // five enemies left hold it, four do not
            game.ClearEnemies();
            for (int i = 0; i < 5; i++)
            {
                // SpawnOne sets waveTimer 1000 on each call, so the wave cannot move on while the
                // five enemies are being spawned.
                SpawnOne(game, screen, 0, 31);
            }
            game.HoldWaves();
            TestGame.SetField(spawn, "waveTimer", 0f);
            game.Frames(10);
            Assert.Equal(31, spawn.waveNumber);
            // With one of the five dead, two frames are enough: one frame for MainScreen to drop
            // it and one for the spawner to start wave 32.
            TestGame.SetField(badGuys[0], "isDead", true);
            game.Frames(2);
            Assert.Equal(32, spawn.waveNumber);

            // budget left holds it
            game.ClearEnemies();
            game.HoldWaves();
            // spawnTimer 100 keeps the 3 left in the budget from being spawned during the 10
            // frames, so only the budget holds the wave.
            TestGame.SetField(spawn, "spawnTimer", 100f);
            TestGame.SetField(spawn, "waveSpawnCount", 3);
            TestGame.SetField(spawn, "waveTimer", 0f);
            game.Frames(10);
            Assert.Equal(32, spawn.waveNumber);
            // A budget of 0 counts as spent, just like -1, and the wave moves on in one frame.
            TestGame.SetField(spawn, "waveSpawnCount", 0);
            game.Frame();
            Assert.Equal(33, spawn.waveNumber);

            // and spawns its budget, wave 33's ten, one at a time
            int spawned = Get<int>(spawn, "totalSpawnedCount");
            TestGame.SetField(spawn, "waveTimer", 1000f);
            TestGame.SetField(spawn, "spawnTimer", 0f);
            game.Frames(330);
            Assert.Equal(spawned + 10, Get<int>(spawn, "totalSpawnedCount"));
            game.Unload();
        }

        [Fact]
        public void TheSpawnersBasicEnemiesComeInFromTheirSpawnPointsAndReachTheCore()
        {
            TestGame game = new TestGame();
            MainScreen screen = Start(game, 1);
            // Flat ground is laid so the enemy drives over a level surface from outside the ring
            // to the core.
            game.LayGround();
            EnemySpawn spawn = Get<EnemySpawn>(screen, "enemySpawn");
            Core core = Get<Core>(screen, "core");
            List<IEntity> badGuys = Get<List<IEntity>>(screen, "badGuys");
            // Nothing is held here: the spawner's own timers must bring the first enemy within 60
            // frames.
            for (int i = 0; i < 60 && badGuys.Count == 0; i++)
            {
                game.Frame();
            }
            IEntity first = Assert.IsType<Enemy>(badGuys[0]);
            // The enemy starts outside the ring, whose radius is 300 as the wall test below uses.
            Assert.True(HorizontalDistance(first.Position, Vector3.Zero) > 300);
            for (int i = 0; i < 600 && !first.IsDead; i++)
            {
                game.Frame();
            }
            // It blew itself up on the core.
            Assert.True(first.IsDead);
            // Blowing up means it died in contact range: the two radii plus 5 of slack.
            Assert.True(HorizontalDistance(first.Position, core.Position) < core.Radius + ((RigidBody)first).Radius + 5);
            Assert.True(core.energy < 100);
            // The next waves start, as their enemies come in too.
            for (int i = 0; i < 1200 && spawn.waveNumber < 3; i++)
            {
                game.Frame();
            }
            Assert.Equal(3, spawn.waveNumber);
            game.Unload();
        }

        [Fact]
        public void TheArenaWallKeepsBodiesInsideTheRing()
        {
            TestGame game = new TestGame();
            MainScreen screen = Start(game, 1);
            game.LayGround();
            game.ClearEnemies();
            game.HoldWaves();
            // Waves are held so that this single enemy is the only body in the arena.
            IEntity enemy = SpawnOne(game, screen, 0, 1);
            // From its spawn point outside the ring, it walks in through the wall.
            Assert.True(HorizontalDistance(enemy.Position, Vector3.Zero) > 300);
            game.Frames(120);
            // 120 frames bring the enemy from outside to fully inside: its centre is closer in
            // than the ring less its radius.
            Assert.True(HorizontalDistance(enemy.Position, Vector3.Zero) < 300 - ((RigidBody)enemy).Radius);
            ((RigidBody)enemy).Position = new Vector3(200, 0, -200);
            ((RigidBody)enemy).Velocity = new Vector3(100, 0, -100);
            // The enemy was placed about 282.8 from the centre (the root of 200² + 200²), with a
            // velocity pointing straight outward along the same diagonal.
            float farthest = 0;
            // 45 frames of outward travel would carry it past 300 without the wall.
            for (int i = 0; i < 45; i++)
            {
                game.Frame();
                farthest = Math.Max(farthest, HorizontalDistance(enemy.Position, Vector3.Zero));
            }
            // The centre reaches the ring less the body's radius, give or take one frame's travel.
            Assert.InRange(farthest, 280f, 300f - ((RigidBody)enemy).Radius + 5);
            game.Unload();
        }

        [Fact]
        public void TheCoreRegeneratesHealsATankAndPulsesWhenHealedToFull()
        {
            TestGame game = new TestGame();
            MainScreen screen = Start(game, 1);
            Core core = Get<Core>(screen, "core");
            Vehicle vehicle = Get<Vehicle[]>(screen, "vehicles")[0];
            game.ClearEnemies();
            game.HoldWaves();

            // With no enemies left, the core regains between 0.25 and 0.35 in 30 frames.
            core.energy = 50;
            game.Frames(30);
            Assert.InRange(core.energy, 50.25f, 50.35f);

            // a tank that touches the core is healed
            vehicle.invincibilityTime = 100;
            vehicle.energy = 5;
            // The tank is put back against the core at z = -45 and stopped each frame, so it stays
            // in touch for all 30 frames. It gains about the same 0.3 as the core.
            for (int i = 0; i < 30; i++)
            {
                vehicle.Position = new Vector3(0, 0, -45);
                vehicle.Velocity = Vector3.Zero;
                game.Frame();
            }
            Assert.InRange(vehicle.energy, 5.25f, 5.35f);

            // the tank's heal shot heals the core past full: the pulse sets off and restores the ice
            core.energy = 99.9f;
            HeightMapEnvironment snowfield = MainScreen.snowfield;
            // The trigger stays held for all 20 frames, until the pad is reset to an empty line
            // after the loop.
            GamePad.Feed("1 LeftTrigger=1");
            float lowest = core.energy;
            bool pulse = false;
            for (int i = 0; i < 20; i++)
            {
                vehicle.Position = new Vector3(0, 0, -90);
                vehicle.Velocity = Vector3.Zero;
                // Players and MainScreen are stepped directly instead of through Frame, so
                // triggerPulse can be read after Update and checked again after Draw, which must
                // clear it.
                game.Players.Update();
                screen.Update(new GameTime(TimeSpan.Zero, game.TargetElapsedTime, TimeSpan.Zero, game.TargetElapsedTime));
                pulse |= Get<bool>(snowfield, "triggerPulse");
                screen.Draw(new GameTime(TimeSpan.Zero, game.TargetElapsedTime, TimeSpan.Zero, game.TargetElapsedTime));
                Assert.False(Get<bool>(snowfield, "triggerPulse"));
                lowest = Math.Min(lowest, core.energy);
            }
            GamePad.Feed("1");
            Assert.True(pulse);
            // Healing past 100 leaves the lowest energy seen between 75 and 75.1.
            Assert.InRange(lowest, 75f, 75.1f);

            // the ice melts at the ring's edge; once the core is dead it melts farther in
            Assert.InRange(MeltReach(game, screen), 250f, 265f);
            // Setting energy to 0 and waiting two frames lets MainScreen mark the core dead and
            // drop it from goodGuys.
            core.energy = 0;
            game.Frames(2);
            Assert.True(core.IsDead);
            Assert.DoesNotContain(core, Get<List<IEntity>>(screen, "goodGuys"));
            Assert.InRange(MeltReach(game, screen), 150f, 200f);
            game.Unload();
        }

        /// <summary>
        /// The nearest to the centre that MainScreen's own melting, the first modifier of each
        /// frame, reaches in 60 frames.
        /// </summary>
        static float MeltReach(TestGame game, MainScreen screen)
        {
            // MainScreen is stepped alone with one fixed time step, and the first lowering
            // modifier is sampled after each Update and before Draw.
            GameTime time = new GameTime(TimeSpan.Zero, game.TargetElapsedTime, TimeSpan.Zero, game.TargetElapsedTime);
            List<HeightModifier> lowered = Get<List<HeightModifier>>(MainScreen.snowfield, "negativeModifierList");
            // If no modifier ever appears, the result stays at 300, the ring's edge.
            float reach = 300;
            for (int i = 0; i < 60; i++)
            {
                screen.Update(time);
                if (lowered.Count > 0)
                {
                    reach = Math.Min(reach, HorizontalDistance(lowered[0].position, Vector3.Zero));
                }
                screen.Draw(time);
            }
            return reach;
        }
    

        /// <summary>The particles of the given colour in the pool's vertex buffer.</summary>
        static List<DynamicParticleVertex> Particles(DynamicParticles pool, Vector3 color)
        {
            // The buffer holds six vertices per particle, so every count below is six times a
            // particle count.
            DynamicParticleVertex[] vertices = new DynamicParticleVertex[Get<int>(pool, "Count") * 6];
            Get<VertexBuffer>(pool, "VBO").GetData(vertices);
            List<DynamicParticleVertex> found = new List<DynamicParticleVertex>();
            foreach (DynamicParticleVertex vertex in vertices)
            {
                // The colours are compared exactly, so they must reach the buffer unchanged from
                // the descriptor.
                if (vertex.color.X == color.X && vertex.color.Y == color.Y && vertex.color.Z == color.Z)
                {
                    found.Add(vertex);
                }
            }
            return found;
        }

        [Fact]
        public void BurstParticlesTravelAtTheirOwnSpeedAfterTheirRandomDelay()
        {
            TestGame game = new TestGame();
            MainScreen screen = Start(game, 1);
            Vehicle vehicle = Get<Vehicle[]>(screen, "vehicles")[0];
            game.ClearEnemies();
            game.HoldWaves();

            // a basic enemy's death burst: the first leg of each particle lasts its lifespan
            IEntity enemy = SpawnOne(game, screen, 0, 1);
            while (!enemy.IsDead)
            {
                vehicle.CauseDamage(enemy);
            }
            game.Frame();
            List<DynamicParticleVertex> burst = Particles(MainScreen.dynamicParticles, new Vector3(0.6f, 0.5f, 0.5f));
            // 500 particles give at least 3000 vertices of the burst's colour.
            Assert.True(burst.Count >= 500 * 6);
            foreach (DynamicParticleVertex vertex in burst)
            {
                // ltsr.X must equal p.W on every vertex, to three decimals.
                Assert.Equal(vertex.ltsr.X, vertex.p.W, 3);
            }

            // a burst asked to start at random times starts within its lifespan
            Vector3 color = new Vector3(0.1f, 0.2f, 0.3f);
            DynamicParticleDescriptor random = new DynamicParticleDescriptor(ParticleEmitter.Explosion, color, 0, 0, 12, true, 60, 2);
            random.Delta_Time_Random = true;
            // 100 particles give the 600 vertices counted below.
            MainScreen.dynamicParticles.Add(null, Vector3.Zero, Matrix.Identity, random.speed, 100, random);
            game.Frame();
            List<float> delays = Particles(MainScreen.dynamicParticles, color).ConvertAll(vertex => vertex.p3.W);
            Assert.Equal(600, delays.Count);
            // The delay in p3.W must lie between 0 and 2, the last value given to the descriptor.
            Assert.All(delays, delay => Assert.InRange(delay, 0f, 2f));
            // More than 100 of the 600 delays above 0.5 shows that the start times are spread out,
            // not mostly zero.
            Assert.True(delays.FindAll(delay => delay > 0.5f).Count > 100);

            // text rises at its speed along the direction given
            color = new Vector3(0.3f, 0.2f, 0.1f);
            DynamicParticleDescriptor text = new DynamicParticleDescriptor(color, 16, 3);
            MainScreen.dynamicTextParticles.Add(null, Vector3.Zero, Matrix.CreateScale(2), 25, "REPAIR", text);
            // Text is read back without stepping a frame, so Add itself must fill the buffer.
            List<DynamicParticleVertex> letters = Particles(MainScreen.dynamicTextParticles, color);
            // "REPAIR" has six letters at six vertices each, which makes 36.
            Assert.Equal(36, letters.Count);
            Assert.All(letters, vertex => Assert.Equal(3f, vertex.p.W, 3));
            game.Unload();
        }
    

        [Fact]
        public void AKillScoresForItsKillerAndTheHudShowsEachScoreAndTheWave()
        {
            TestGame game = new TestGame();
            // Pads 1 and 2 join, so vehicles[1] is player 2 and makes the kill.
            MainScreen screen = Start(game, 1, 2);
            Vehicle[] vehicles = Get<Vehicle[]>(screen, "vehicles");
            SpriteText[] hud = Get<SpriteText[]>(screen, "playerHUD");
            game.ClearEnemies();
            game.HoldWaves();

            IEntity enemy = SpawnOne(game, screen, 1, 10);
            // opening 1 makes every hit take energy at once, so none is skipped.
            TestGame.SetField(enemy, "opening", 1f);
            float score = (float)TestGame.Field(enemy, "score");
            int hits = 0;
            for (; !enemy.IsDead; hits++)
            {
                vehicles[1].CauseDamage(enemy);
            }
            game.Frame();
            // A spinner at wave 10 takes 13 hits. Player 2 gains its score plus 130, and player 1
            // keeps 0.
            Assert.Equal(13, hits);
            Assert.Equal(score + hits * 10, vehicles[1].score);
            Assert.Equal(0, vehicles[0].score);
            // The HUD shows lives + 1 after the "x" and the score cut to an int, each line ending
            // in a newline.
            Assert.Equal("Player 2 x" + (vehicles[1].lives + 1) + "\nScore: " + (int)vehicles[1].score + "\n", hud[1].Text);
            Assert.Equal("Player 1 x" + (vehicles[0].lives + 1) + "\nScore: 0\n", hud[0].Text);

            NextWave(game, screen, 12);
            // One more frame lets MainScreen copy the new wave number into its waveText sprite.
            game.Frame();
            Assert.Equal("Wave: 12", Get<SpriteText>(screen, "waveText").Text);
            game.Unload();
        }

        /// <summary>
        /// From the wave before, with no enemy left and its budget spent, one frame: the spawner
        /// starts the wave and MainScreen changes the arena.
        /// </summary>
        static void ArenaWave(TestGame game, MainScreen screen, int wave)
        {
            EnemySpawn spawn = Get<EnemySpawn>(screen, "enemySpawn");
            game.ClearEnemies();
            // The boss list is cleared as well, because a boss still listed would hold the wave.
            Get<List<IEntity>>(spawn, "bossEntity").Clear();
            spawn.waveNumber = wave - 1;
            TestGame.SetField(spawn, "waveTimer", 0f);
            TestGame.SetField(spawn, "waveSpawnCount", -1);
            game.Frame();
            Assert.Equal(wave, spawn.waveNumber);
            // After one frame at an arena wave, MainScreen pauses, shows the intermission and
            // records the wave as lastWaveSwap.
            Assert.True(Get<bool>(screen, "paused"));
            Assert.True(Get<bool>(screen, "intermission"));
            Assert.Equal(wave, Get<int>(screen, "lastWaveSwap"));
        }

        static Texture2D Picture(TestGame game, string name)
        {
            // The ContentManager hands back the same instance for an asset it has already loaded,
            // so Assert.Same can compare pictures.
            return game.Content.Load<Texture2D>("textures\\GUI\\" + name);
        }

        [Fact]
        public void TheTrialStopsAtWave26AndShowsThePurchasePicture()
        {
            TestGame game = new TestGame();
            MainScreen screen = Start(game, 1);

            // Trial mode is on here; the full game test turns it off only inside its own try
            // block.
            ArenaWave(game, screen, 26);
            Assert.True(Get<bool>(screen, "gameOver"));
            Assert.Same(Picture(game, "purchase"), Get<Sprite>(screen, "intermissionBackground").texture);
            Assert.Equal("", Get<SpriteText>(screen, "intermissionText").Text);
            Vehicle vehicle = Get<Vehicle[]>(screen, "vehicles")[0];

            // the world stays frozen until Start, which leaves for the menu
            Vector3 position = vehicle.Position;
            // Thirty paused frames leave both the tank and the wave number where they were.
            game.Frames(30);
            Assert.Equal(position, vehicle.Position);
            Assert.Equal(26, Get<EnemySpawn>(screen, "enemySpawn").waveNumber);
            game.Press("1 Start");
            Assert.Same(game.Menu, game.Screen);
            game.Unload();
        }

        [Fact]
        public void TheFullGameChangesTheArenaAtEachQuarterAndEndsAtWave101()
        {
            // The flag is static. The finally block turns it back on even when an assertion fails,
            // so trial mode holds for the other tests.
            Guide.SimulateTrialMode = false;
            try
            {
                TestGame game = new TestGame();
                MainScreen screen = Start(game, 1);
                Vehicle vehicle = Get<Vehicle[]>(screen, "vehicles")[0];
                Assert.Same(Picture(game, "movingon"), Get<Sprite>(screen, "intermissionBackground").texture);
                Assert.Same(Picture(game, "ending"), Get<Sprite>(screen, "endingBackground").texture);

                // The waves and plateaus are paired by index: 26 gives 1.25, 51 gives 1.5, 76
                // gives 2, and 101 gives 2 again.
                int[] waves = { 26, 51, 76, 101 };
                float[] plateaus = { 1.25f, 1.5f, 2f, 2f };
                for (int i = 0; i < waves.Length; i++)
                {
                    Core core = Get<Core>(screen, "core");
                    if (waves[i] == 51)
                    {
                        // a dead core comes back at the arena change
                        core.energy = 0;
                        game.Frames(2);
                        Assert.True(core.IsDead);
                    }
                    else
                    {
                        core.energy = 40;
                    }
                    // The tank's energy and lives are lowered or recorded, so the refill to
                    // maxEnergy and the extra life can be seen.
                    vehicle.energy = 3;
                    int lives = vehicle.lives;

                    ArenaWave(game, screen, waves[i]);
                    Assert.False(Get<bool>(screen, "gameOver"));
                    Assert.Equal(plateaus[i], Get<float>(screen, "currentPlateau"));
                    // The core is read again after the change, so the check holds whether
                    // MainScreen replaces the core or revives it.
                    Core newCore = Get<Core>(screen, "core");
                    Assert.False(newCore.IsDead);
                    Assert.Equal(100, newCore.energy);
                    Assert.Contains(newCore, Get<List<IEntity>>(screen, "goodGuys"));
                    Assert.Equal(vehicle.maxEnergy, vehicle.energy);
                    Assert.Equal(lives + 1, vehicle.lives);

                    // Ten more frames leave the game paused, and only Start resumes the same
                    // MainScreen.
                    game.Frames(10);
                    Assert.True(Get<bool>(screen, "paused"));
                    game.Press("1 Start");
                    Assert.False(Get<bool>(screen, "paused"));
                    Assert.False(Get<bool>(screen, "intermission"));
                    Assert.Same(screen, game.Screen);
                }
                game.Unload();
            }
            finally
            {
                Guide.SimulateTrialMode = true;
            }
        }
    }
}
