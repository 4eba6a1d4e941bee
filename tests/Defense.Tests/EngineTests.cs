using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Xunit;
using ZalteRo;

namespace Defense.Tests
{
    /// <summary>
    /// The engine library's own jobs, called as their public members say, on the library's classes
    /// built directly (no game).
    /// </summary>
    public class EngineTests
    {
        // ---- Physics ----

        [Fact]
        public void PhysicsStepAppliesGravityContactsAndSensors()
        {
            PhysicsSimulation simulation = new PhysicsSimulation();
            RigidBody ball = new RigidBody(1);
            ball.Velocity = new Vector3(5, 0, 0);
            ball.Sensors.Add(new Sensor { Ray = new Ray(Vector3.Zero, Vector3.Right), Range = 10 });
            RigidBody post = new RigidBody(1) { Position = new Vector3(1.5f, 0, 0), IsStatic = true };
            RigidBody faller = new RigidBody(1) { Position = new Vector3(100, 0, 0) };
            simulation.Add(ball);
            simulation.Add(post);
            simulation.Add(faller);

            simulation.Update(1);

            // Gravity: one explicit Euler step, velocity first.
            Assert.Equal(simulation.Gravity.Y, faller.Velocity.Y, 2);
            Assert.Equal(simulation.Gravity.Y, faller.Position.Y, 2);
            // Sphere contact: the point splits the centre line by the radii, the normal faces the
            // ball, and the speed into the post is removed.
            ContactPoint contact = Assert.Single(ball.ContactPoints);
            Assert.Same(post, contact.Who);
            Assert.Equal(new Vector3(0.75f, 0, 0), contact.Point);
            Assert.Equal(new Vector3(-1, 0, 0), contact.Normal);
            Assert.Equal(0, ball.Velocity.X);
            Assert.Empty(post.ContactPoints);
            // Sensor: the ray from the ball's centre meets the post's sphere half a unit away.
            Sensor sensor = ball.Sensors[0];
            Assert.True(sensor.Hit);
            Assert.Same(post, sensor.Who);
            Assert.Equal(0.5f, sensor.Distance, 4);
            // A ray off the centre line gets the post's surface normal where it enters.
            ContactPoint rayContact;
            Assert.Equal(0.7f, post.Collide(new Ray(new Vector3(0, 0.6f, 0), Vector3.Right), 10, out rayContact), 4);
            TestGame.AssertNear(new Vector3(-0.8f, 0.6f, 0), rayContact.Normal);

            simulation.Remove(post);
            simulation.Update(1);
            Assert.Empty(ball.ContactPoints);
            Assert.False(ball.Sensors[0].Hit);
        }

        [Fact]
        public void CompoundBodyTakesItsSubBodysContactAndCarriesIt()
        {
            PhysicsSimulation simulation = new PhysicsSimulation { Gravity = Vector3.Zero };
            MultiRigidBody body = new MultiRigidBody();
            RigidBody arm = new RigidBody(1);
            body.AddSubBody(arm, new RigidBody { Position = new Vector3(3, 0, 0) });
            body.Velocity = new Vector3(1, 1, 0);
            RigidBody wall = new RigidBody(1) { Position = new Vector3(4.5f, 0, 0), IsStatic = true };
            simulation.Add(body);
            simulation.Add(wall);

            simulation.Update(1);

            // Only the arm touches the wall; the whole body stops moving into it but keeps rising,
            // and the arm follows it.
            Assert.Equal(new Vector3(0, 1, 0), body.Position);
            Assert.Equal(new Vector3(3, 1, 0), arm.Position);
            Assert.Empty(arm.ContactPoints);
        }

        [Fact]
        public void TriangleMeshBodyStopsASphereAndAnswersItsSensor()
        {
            List<Triangle> floor = new List<Triangle>
            {
                new Triangle(new Vector3(-2, -1, -2), new Vector3(-2, -1, 2), new Vector3(2, -1, 2)),
                new Triangle(new Vector3(-2, -1, -2), new Vector3(2, -1, 2), new Vector3(2, -1, -2)),
            };
            PolygonalRigidBody ground = new PolygonalRigidBody(floor);
            RigidBody ball = new RigidBody(1) { Position = new Vector3(-1, -0.2f, 1), Velocity = new Vector3(0, -1, 0) };
            ball.Sensors.Add(new Sensor { Ray = new Ray(Vector3.Zero, Vector3.Down), Range = 10 });
            PhysicsSimulation simulation = new PhysicsSimulation();
            simulation.Add(ground);
            simulation.Add(ball);

            simulation.Update(0.1f);

            ContactPoint contact = Assert.Single(ball.ContactPoints);
            Assert.Same(ground, contact.Who);
            Assert.Equal(1, contact.Normal.Y, 4);
            // Both the fall speed and gravity's push into the floor are removed.
            Assert.Equal(0, ball.Velocity.Y, 4);
            Assert.True(ball.Sensors[0].Hit);
            Assert.Same(ground, ball.Sensors[0].Who);
            Assert.Equal(0.8f, ball.Sensors[0].Distance, 4);
            Assert.Equal(Vector3.Up, ball.Sensors[0].Normal);

            // Moving and added before the ball, the floor still gives the ball an upward normal;
            // a sensor starting above the floor's box finds the floor itself, 3 below.
            PolygonalRigidBody raft = new PolygonalRigidBody(floor) { IsStatic = false };
            ball = new RigidBody(1) { Position = new Vector3(-1, -0.2f, 1), Velocity = new Vector3(0, -1, 0) };
            RigidBody lookout = new RigidBody(1) { Position = new Vector3(1, 2, -1) };
            lookout.Sensors.Add(new Sensor { Ray = new Ray(Vector3.Zero, Vector3.Down), Range = 10 });
            simulation = new PhysicsSimulation { Gravity = Vector3.Zero };
            simulation.Add(raft);
            simulation.Add(ball);
            simulation.Add(lookout);
            simulation.Update(0.1f);
            Assert.Equal(1, Assert.Single(ball.ContactPoints).Normal.Y, 4);
            Assert.Equal(0, ball.Velocity.Y, 4);
            Assert.Same(raft, lookout.Sensors[0].Who);
            Assert.Equal(3, lookout.Sensors[0].Distance, 4);
        }

        [Fact]
        public void HeightMapPlanetCollidesWithTheNormalMapItRendered()
        {
            GraphicsDevice device = new GraphicsDevice(1280, 720);
            ArticulatedModel model = new ArticulatedModel(new List<Triangle>
            {
                new Triangle(new Vector3(-10, 0, -10), new Vector3(-10, 0, 10), new Vector3(10, 0, 10)),
            }, new List<ArticulatedBone>());
            HeightMapPlanet planet = new HeightMapPlanet(device, model, model, model, null, null, null);
            // The stand-in draws nothing, so the test plays the GPU's part: every texel of the
            // first normal map says "up, height 0.2 * 25 = 5".
            RenderTarget2D[] normalMap = (RenderTarget2D[])TestGame.Field(planet, "normalMap");
            Color[] texels = new Color[normalMap[0].Width * normalMap[0].Height];
            for (int i = 0; i < texels.Length; i++)
                texels[i] = new Color(128, 128, 255, 51);
            normalMap[0].GetTexture().SetData(texels);
            planet.ObserverLocation = new Vector3(0, 0, 20);
            Effect effect = TestGame.NewEffect(device);

            planet.UpdateRenderBuffers(device, effect);

            ContactPoint hit;
            Assert.Equal(3, planet.Collide(new Ray(new Vector3(0, 8, 0), Vector3.Down), 10, out hit), 1);
            Assert.Equal(5, hit.Point.Y, 1);
            // Through the simulation, as a custom narrow phase.
            PhysicsSimulation simulation = new PhysicsSimulation();
            RigidBody ball = new RigidBody(1) { Position = new Vector3(0, 5.5f, 0) };
            simulation.Add(planet);
            simulation.Add(ball);
            simulation.Update(0.1f);
            ContactPoint contact = Assert.Single(ball.ContactPoints);
            Assert.Same(planet, contact.Who);
            Assert.True(contact.Normal.Y > 0.99f);

            // Moved to 2 below the observer, the planet fills more of the view, so the arc drawn
            // halves; its atmosphere is drawn around it.
            planet.Position = new Vector3(0, 0, 18);
            planet.UpdateRenderBuffers(device, effect);
            Assert.Equal(MathHelper.PiOver2, (float)TestGame.Parameter(effect, "PlanetArcDistance"), 4);
            planet.RenderAtmosphere(device, effect, null);
            TestGame.AssertNear(planet.Position, ((Matrix)TestGame.Parameter(effect, "matWorld")).Translation);

            // Low ground (height 0.5) on a height map environment is a floor at 0.8, met within range.
            HeightMapEnvironment field = new HeightMapEnvironment(device, model, model, null, null, null);
            RenderTarget2D fieldMap = (RenderTarget2D)TestGame.Field(field, "normalMap");
            texels = new Color[fieldMap.Width * fieldMap.Height];
            for (int i = 0; i < texels.Length; i++)
                texels[i] = new Color(128, 128, 255, 5);
            fieldMap.GetTexture().SetData(texels);
            field.UpdateRenderBuffers(device, effect);
            Assert.Equal(7.2f, field.Collide(new Ray(new Vector3(0, 8, 0), Vector3.Down), 10, out hit), 4);
            Assert.Equal(float.PositiveInfinity, field.Collide(new Ray(new Vector3(0, 30, 0), Vector3.Down), 10, out hit));
        }

        // ---- Worlds and triangle queries ----

        [Fact]
        public void TiledWorldLoadsItsFilesAndCollides()
        {
            string folder = TempFolder();
            string previous = Environment.CurrentDirectory;
            try
            {
                // Tile-local floor at y = 0, 200 wide (FBX is Z-up: the parser turns (x, y, z) to
                // (x, z, -y)).
                Directory.CreateDirectory(Path.Combine(folder, "Content"));
                WriteFbx(Path.Combine(folder, "Content", "floor.fbx"), "-100,100,0,-100,-100,0,100,-100,0,100,100,0", "0,1,-3,0,2,-4");
                File.WriteAllText(Path.Combine(folder, "tiles.xml"),
                    "<TileSet><Tile Name=\"Floor\"><ModelInfo><Model>floor.fbx</Model><Collision>floor.fbx</Collision></ModelInfo></Tile></TileSet>");
                File.WriteAllText(Path.Combine(folder, "world.xml"),
                    "<WorldData><World Width=\"2\" Height=\"2\"><Row>Floor,</Row><Row>,Floor</Row></World></WorldData>");
                Environment.CurrentDirectory = folder;
                TiledEnvironment world = new TiledEnvironment();
                world.Load("world.xml", "tiles.xml", new GraphicsDevice(1280, 720), null);

                // Tile (0,0) is centred at (-300, 0, -300) and tile (1,1) at the origin; the other
                // two cells are empty.
                Assert.Equal(2, world.GetTriangles(new BoundingSphere(new Vector3(-300, 0, -300), 10)).Count);
                Assert.Empty(world.GetTriangles(new BoundingSphere(new Vector3(-300, 0, 0), 10)));
                Triangle hitTriangle;
                Assert.Equal(5, world.GetTriangle(new Ray(new Vector3(20, 5, 20), Vector3.Down), 100, out hitTriangle), 3);
                Assert.Equal(1, hitTriangle.n.Y, 3);
                // From high above, with a range to reach it.
                Assert.Equal(300, world.GetTriangle(new Ray(new Vector3(20, 300, 20), Vector3.Down), 400, out hitTriangle), 3);

                PhysicsSimulation simulation = new PhysicsSimulation();
                RigidBody ball = new RigidBody(1) { Position = new Vector3(-280, 0.5f, -290) };
                simulation.Add(world);
                simulation.Add(ball);
                simulation.Update(0.1f);
                Assert.NotEmpty(ball.ContactPoints);
                Assert.All(ball.ContactPoints, c => Assert.Same(world, c.Who));
                Assert.Equal(0, ball.Velocity.Y, 4);
                // Over the outer corner of tile (0,0), a ball is still met by the world's sphere.
                RigidBody outer = new RigidBody(1) { Position = new Vector3(-390, 0.5f, -390) };
                simulation.Add(outer);
                simulation.Update(0.1f);
                Assert.NotEmpty(outer.ContactPoints);
                Assert.Equal(0, outer.Velocity.Y, 4);
            }
            finally
            {
                Environment.CurrentDirectory = previous;
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void CollisionModelAnswersRayClosestSweepAndProximity()
        {
            // One triangle in the z = 0 plane, facing +Z, with its v0-v1 edge low in Y and v2 high.
            string file = ModelTests.WriteSkinnedModel(Path.GetTempFileName(), new Vector3(-19, -19, 0), new Vector3(19, -19, 0), new Vector3(0, 19, 0));
            try
            {
                CollisionModel model = new CollisionModel(file, 1);
                float distance;
                Triangle triangle;

                Assert.True(model.GetIntersect(new Vector3(0, 0, 5), new Vector3(0, 0, -1), out distance, out triangle));
                Assert.Equal(5, distance, 4);
                Assert.True(model.GetClosest(new Vector3(1, 2, 3), out distance, out triangle));
                Assert.Equal(3, distance, 4);
                Assert.True(model.GetSphereIntersect(new Vector3(0, 0, 5), new Vector3(0, 0, -1), 1, out distance, out triangle));
                Assert.Equal(5, distance, 4);
                Assert.False(model.GetSphereIntersect(new Vector3(0, 0, 5), new Vector3(0, 0, 1), 1, out distance, out triangle));

                // Near v2, the triangle lies in the upper octants; far from it, nothing is found.
                Assert.Single(model.Proximity(new Vector3(0, 15, 0), 1));
                Assert.Single(model.Proximity(new Vector3(0, -15, 0), 1));
                Assert.Empty(model.Proximity(new Vector3(0, 0, 100), 1));
                // One level deeper, the corner octant beside v2 that the triangle misses stays empty.
                Assert.Empty(new CollisionModel(file, 2).Proximity(new Vector3(15, 15, 0), 1));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void AnimatedCollisionModelIsHitWhereThePoseMovesIt()
        {
            string file = ModelTests.WriteSkinnedModel(Path.GetTempFileName(), new Vector3(-19, -19, 0), new Vector3(19, -19, 0), new Vector3(0, 19, 0));
            try
            {
                AnimatedCollisionModel model = new AnimatedCollisionModel(file);
                Matrix[] pose = { Matrix.CreateTranslation(0, 0, -2) };
                float distance;
                Triangle triangle;

                Assert.True(model.GetIntersect(pose, new Vector3(0, 0, 5), new Vector3(0, 0, -1), out distance, out triangle));
                Assert.Equal(7, distance, 4);
                model.transform = Matrix.CreateTranslation(0, 0, 1);
                Assert.True(model.GetIntersect(pose, new Vector3(0, 0, 5), new Vector3(0, 0, -1), out distance, out triangle));
                Assert.Equal(6, distance, 4);
                Assert.False(model.GetIntersect(pose, new Vector3(0, 30, 5), new Vector3(0, 0, -1), out distance, out triangle));
            }
            finally
            {
                File.Delete(file);
            }
        }

        // ---- Entities ----

        [Fact]
        public void EntitiesMoveChaseFireHomeAndKeepToRestraintsAndZones()
        {
            // Movement: a zone's pull, a solid ceiling that bounces, and a restraint on +X.
            EnvironmentalZoneList zones = new EnvironmentalZoneList();
            EnvironmentalZone zone = new EnvironmentalZone(Vector3.Zero, 50);
            zone.SetAcceleration(new Vector3(0, 0, -4));
            zones.Add(new EnvironmentalZone(new Vector3(500, 0, 0), 50));
            zones.Add(zone);
            BasicEntity walker = new BasicEntity(null, null, new DynamicParticles(new GraphicsDevice(1280, 720), 100, null, 1, 1), null);
            walker.friction = 0;
            walker.momentum = new Vector3(10, 10, 0);
            walker.currentZone = zones.Locate(walker.pos);
            walker.collisionList.Add(new CollisionEvent(Vector3.Down));
            walker.restraintList.Add(new Restraint(Vector3.Right));
            Assert.Same(zone, walker.currentZone);
            Assert.Null(zones.Locate(new Vector3(0, 200, 0)));

            walker.Move(1, Vector3.Zero);

            Assert.Equal(new Vector3(0, -7.5f, -4), walker.pos);
            Assert.Empty(walker.collisionList);
            Assert.Empty(walker.restraintList);
            walker.EnvironmentalEffect();
            Assert.Equal(zone.particleInsideSpawnRate, walker.currentZoneTimer);

            // Two equal masses meeting head on swap their speeds.
            Entity a = new Entity(null, null, null, null) { momentum = new Vector3(5, 0, 0) };
            Entity b = new Entity(null, null, null, null) { pos = new Vector3(1, 0, 0) };
            a.Collide(b);
            Assert.Equal(Vector3.Zero, a.momentum);
            Assert.Equal(new Vector3(5, 0, 0), b.momentum);

            // Chasing: heads for the first entity and hits one within reach, not itself; moving
            // only along Z, it does not roll.
            Entity target = new Entity(null, null, null, null) { pos = new Vector3(100, 0, 0) };
            Entity victim = new Entity(null, null, null, null) { pos = new Vector3(0.8f, 0, 0) };
            ChasingEntity chaser = new ChasingEntity(null, null, null, null);
            Entity gunner = new Entity(null, null, null, null);
            EntityList near = new EntityList { target, chaser, victim };
            chaser.AI(near, 0.1f);
            chaser.Move(0.1f, Vector3.Zero);
            Assert.True(chaser.pos.X > 0);
            Assert.Equal(5, victim.energy);
            Assert.Equal(10, chaser.energy);
            Matrix rolled = chaser.rotation;
            chaser.momentum = new Vector3(0, 0, -5);
            chaser.Move(0.1f, Vector3.Zero);
            Assert.Equal(rolled, chaser.rotation);

            // Latching: freed when its host dies, a rider keeps the facing it was drawn with.
            Entity host = new Entity(null, null, null, null) { rotation = Matrix.CreateRotationZ(0.5f) };
            Entity rider = new Entity(null, null, null, null) { pos = new Vector3(2, 0, 0) };
            rider.LatchOn(host);
            host.rotation = Matrix.CreateRotationZ(1.5f);
            host.IsDead = true;
            Matrix drawn = rider.GetLatchedTransform();
            drawn.Translation = Vector3.Zero;
            Assert.False(rider.isLatched);
            Assert.Equal(drawn, rider.rotation);

            // Firing a homing missile: one shot per reload, then it turns toward its target.
            EntityList shots = new EntityList();
            ZalteRo.Weapon weapon = new ZalteRo.Weapon(shots, new HomingMissile(null, null, null, null), Vector3.Zero, Matrix.Identity);
            Assert.True(weapon.Fire(gunner, Matrix.Identity, target));
            Assert.False(weapon.Fire(gunner, Matrix.Identity, target));
            HomingMissile missile = Assert.IsType<HomingMissile>(Assert.Single(shots));
            Assert.True(missile.Velocity.Y > 0);
            for (int frame = 0; frame < 30; frame++)
            {
                missile.AI(shots, 1 / 30f);
                missile.Move(1 / 30f, Vector3.Zero);
            }
            Assert.True(missile.Velocity.X > 0);
            Assert.True(missile.Attack(target, 0));
            Assert.True(missile.IsDead);
            Assert.Equal(10 - missile.damage, target.energy);
        }

        [Fact]
        public void SpatialIndexesFindAMovedEntityWhereItIsNow()
        {
            // One entity per tree: each tree class counts its own query ids.
            Entity inOctTree = new Entity(null, null, null, null) { pos = new Vector3(100, 100, 100) };
            Entity inQuadTree = new Entity(null, null, null, null) { pos = new Vector3(100, 100, 100) };
            EntityOctTree octTree = new EntityOctTree(1000, 4);
            EntityQuadTree quadTree = new EntityQuadTree(1000, 4);
            octTree.Add(inOctTree);
            quadTree.Add(inQuadTree);
            Assert.Single(octTree.Proximity(inOctTree));
            Assert.Single(quadTree.Proximity(inQuadTree));

            inOctTree.pos = inQuadTree.pos = new Vector3(-200, -200, -200);
            octTree.Relocate(inOctTree);
            quadTree.Relocate(inQuadTree);
            octTree.CleanUp();
            quadTree.CleanUp();

            Assert.Single(octTree.Proximity(inOctTree));
            Assert.Single(quadTree.Proximity(inQuadTree));
            Assert.Empty(octTree.Proximity(new Vector3(100, 100, 100), 1));
            Assert.Empty(quadTree.Proximity(new Vector2(100, 100), 1));
            // Nor is it stored in the next leaf (62.5 wide), which it does not touch.
            Assert.Empty(octTree.Proximity(new Vector3(-200, -200, -140), 1));
            Assert.Empty(quadTree.Proximity(new Vector2(-200, -140), 1));
        }

        [Fact]
        public void RopeBuiltFromAListPullsItsSegmentsTogether()
        {
            EntityList links = new EntityList();
            for (int i = 0; i < 4; i++)
                links.Add(new Entity(null, null, null, null) { pos = new Vector3(Math.Min(i, 2) * 4, 0, 0) });
            Rope rope = new Rope(links);

            rope.CalculatePhysics(0.1f);
            rope.ConstrainedForward();

            // Links of rest length 0.5 * 2.1 = 1.05, stretched to 4: the springs pull the ends in
            // and the constraint brings each link back to 1.15 times its rest length. The last two
            // links share a point, so no direction and no force between them.
            Assert.True(links[0].momentum.X > 0);
            Assert.True(links[2].momentum.X < 0);
            Assert.Equal(Vector3.Zero, links[3].momentum);
            Assert.Equal(1.05f * 1.15f, links[1].pos.X, 3);
            Assert.Equal(2 * 1.05f * 1.15f, links[2].pos.X, 3);

            // Drawing each frame reuses one vertex declaration.
            GraphicsDevice device = new GraphicsDevice(1280, 720);
            rope.Render(device);
            VertexDeclaration drawn = device.VertexDeclaration;
            rope.Render(device);
            Assert.Same(drawn, device.VertexDeclaration);
        }

        [Fact]
        public void EntityListRendersEachModeItNames()
        {
            GraphicsDevice device = new GraphicsDevice(1280, 720);
            Effect effect = TestGame.NewEffect(device);
            CountingAvatar avatar = new CountingAvatar();
            EntityList list = new EntityList
            {
                new Entity(avatar, null, null, null),
                new Entity(avatar, null, null, null) { pos = new Vector3(3, 0, 0) },
            };

            list.Render(device, effect, EntityListRenderMode.Unique);
            Assert.Equal(2, avatar.Renders);
            list.Render(device, effect, EntityListRenderMode.Unique, EntityRenderStyle.None);
            list.Render(device, effect, EntityListRenderMode.Instanced);
            Assert.Equal(2, avatar.Renders);

            Sprite sprite = new Sprite(device, null, Vector2.One);
            EntityList blobs = new EntityList { new Entity(sprite, null, null, null), new Entity(sprite, null, null, null) };
            blobs.CreateBlobVertexBuffer(device);
            blobs.Render(device, effect, EntityListRenderMode.Blob);
            Assert.NotNull(device.Indices);
            Assert.NotNull(device.Vertices[0].VertexBuffer);
            Assert.NotNull(device.Vertices[1].VertexBuffer);

            // 32 copies of a 1200-vertex mesh index past 32767.
            CountingAvatar mesh = new CountingAvatar { Vertices = 1200 };
            EntityList crowd = new EntityList();
            for (int i = 0; i < 32; i++)
                crowd.Add(new Entity(mesh, null, null, null));
            crowd.CreateBlobVertexBuffer(device);
            crowd.Render(device, effect, EntityListRenderMode.Blob);
            int[] indices = new int[32 * 1200];
            device.Indices.GetData(indices);
            Assert.Equal(indices.Length - 1, indices[indices.Length - 1]);
        }

        // ---- Helpers ----

        private class CountingAvatar : GraphicAvatar
        {
            public int Renders;
            public int Vertices;

            public override void Render(GraphicsDevice device, Effect effect)
            {
                Renders++;
            }

            public override int VertexCount
            {
                get { return Vertices; }
            }

            public override void GetVertices(ref Vertex[] vertices, ref int index)
            {
                index += Vertices;
            }
        }

        private static string TempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "engine-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>An FBX 6.1 text file with one mesh of the given vertices and polygon indices.</summary>
        private static void WriteFbx(string path, string vertices, string indices)
        {
            File.WriteAllText(path,
                "; FBX 6.1.0 project file\nFBXHeaderExtension:  {\n\tFBXHeaderVersion: 1003\n\tFBXVersion: 6100\n}\n" +
                "Objects:  {\n\tModel: \"Model::mesh\", \"Mesh\" {\n\t\tVersion: 232\n\t\tProperties60:  {\n" +
                "\t\t\tProperty: \"Lcl Translation\", \"Lcl Translation\", \"A+\",0,0,0\n" +
                "\t\t\tProperty: \"Lcl Rotation\", \"Lcl Rotation\", \"A+\",0,0,0\n" +
                "\t\t\tProperty: \"Lcl Scaling\", \"Lcl Scaling\", \"A+\",1,1,1\n\t\t}\n" +
                "\t\tVertices: " + vertices + "\n\t\tPolygonVertexIndex: " + indices + "\n\t\tNormals: 0,0,1\n\t}\n}\nConnections:  {\n}\n");
        }
    }
}
