/*
 * Runs the enemy wave schedule. Each Update counts down its timers and starts a new wave only when
 * several things hold: the previous wave's budget is spent, no boss is alive and fewer than five
 * entries remain in enemyList. It then emits at most one entity per spawn interval into a list
 * that the caller collects through Spawn. The wave number decides the enemy kind, the size of the
 * wave's budget and how the entry point moves among four fixed corners. The object is also a
 * static rigid body whose sphere collision stops bodies inside a 300-unit ring from crossing
 * outward, and it passes death reports up to its parent.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using ZalteRo;

namespace Defense
{
    public class EnemySpawn : RigidBody, IRenderable, IRigidBody, IEntity
    {

        private ArticulatedModel model;
        private List<ArticulatedBone> bones;

        /// <summary>
        /// Target starts as a fresh Location rather than null.
        /// </summary>
        private ILocatable target = new Location();
        private Sensor groundSensor = new Sensor();
        private float flash;

        private int totalSpawnedCount;
        /// <summary>
        /// Index into spawnPoints of the corner used for ground spawns; after each random step it
        /// is reduced modulo the four corners.
        /// </summary>
        private int spawnPoint;
        /// <summary>
        /// Four corners at height 30, one in each quadrant; ground units start at one of them and
        /// head toward the origin.
        /// </summary>
        private Vector3[] spawnPoints = new Vector3[4];
        /// <summary>
        /// Seconds until the next single spawn; it keeps counting down even between waves.
        /// </summary>
        private float spawnTimer;

        /// <summary>
        /// Seconds before a new wave may start; it is set to the wave's budget plus 4 when a wave
        /// begins.
        /// </summary>
        private float waveTimer;
        public int waveNumber;
        public string waveText = "Wave: 0";
        /// <summary>
        /// Remaining spawn budget of the current wave. Each spawn subtracts its kind's cost, so the
        /// budget can go negative, and a new wave needs it at zero or below. The starting 4 means
        /// the first Updates emit basic enemies at wave 0, before wave 1 is declared.
        /// </summary>
        private int waveSpawnCount = 4;
        /// <summary>
        /// Kind for the current wave: 0 basic, 1 seeker, 2 mortar, 3 flammer, 4 skull, 5 to 8
        /// bosses; the switch in Update maps each to a factory name.
        /// </summary>
        private int spawnType;

        /// <summary>
        /// When set, every single spawn moves to a new corner instead of the whole wave using one.
        /// </summary>
        private bool alternatePoint;

        /// <summary>
        /// Filled during Update and handed out by Spawn; it is cleared at the start of every
        /// Update.
        /// </summary>
        private List<IEntity> toSpawn = new List<IEntity>();
        
        /// <summary>
        /// Seconds of pause after the last live boss dies before another wave may start.
        /// </summary>
        private float bossDefeatTimer;
        /// <summary>
        /// Assigned from outside; while it is null no new wave starts, because the wave check
        /// requires it to be non-null.
        /// </summary>
        public List<IEntity> enemyList;
        /// <summary>
        /// Bosses spawned by this object that have not yet been seen dead.
        /// </summary>
        private List<IEntity> bossEntity = new List<IEntity>();

        private IEntity parent;
        private bool isDead;
        /// <summary>
        /// Reused by the sphere collision so each call does not allocate a new list.
        /// </summary>
        private List<ContactPoint> collisionContactPoints = new List<ContactPoint>();

        /// <summary>
        /// A static body with radius 500 whose broad-phase depth is None and narrow-phase depth is
        /// Primary; the four corners are fixed here.
        /// </summary>
        public EnemySpawn(ArticulatedModel model)
        {
            this.model = model;
            radius = 500f;

            // set state
            isStatic = true;

            // set collision depths
            broadPhaseDepth = CollisionDepth.None;
            narrowPhaseDepth = CollisionDepth.Primary;

            // initialize spawn points
            spawnPoints[0] = new Vector3(270, 30f, -250);
            spawnPoints[1] = new Vector3(-275, 30f, -221);
            spawnPoints[2] = new Vector3(-275, 30f, 262);
            spawnPoints[3] = new Vector3(290, 30f, 245);
            
        }

        public static IEntity Create(ArticulatedModel model)
        {
            return new EnemySpawn(model);
        }

        public void Init(GraphicsDevice device)
        {

        }

        public void CauseDamage(IEntity target)
        {
        }

        public void ReceiveDamage(IEntity source, float amount)
        {
        }

        public IEntity Parent { get { return parent; } set { parent = value; } }
        public bool IsDead { get { return isDead; } set { isDead = value; } }
        public float Flash { get { return flash; } }

        /// <summary>
        /// Returns the same list instance that Update clears and refills, so the caller must take
        /// its entries before the next Update.
        /// </summary>
        public List<IEntity> Spawn()
        {
            return toSpawn;
        }
        public override void Update(float time)
        {
            // update the spawner
            // it's the on-off switch to the enemies' passions.

            toSpawn.Clear();
            // contactPoints belongs to the base body; clearing it here drops the previous frame's
            // contacts.
            contactPoints.Clear();

            if (bossDefeatTimer > 0)
            {
                bossDefeatTimer -= time;
            }
            // Count the tracked bosses before removing dead ones, so the change from some to none
            // is detected exactly once.
            int preList = bossEntity.Count;
            // Iterate backwards so a removal does not shift entries that have not been checked
            // yet.
            for(int i=bossEntity.Count-1;i>=0;i--)
            {
                if(bossEntity[i].IsDead)
                {
                    bossEntity.Remove(bossEntity[i]);
                }
            }
            if (bossEntity.Count == 0 && preList > 0)
            {
                // Wait one second after the last boss falls before a new wave may start.
                bossDefeatTimer = 1f;
            }


            // determine the wave based off the wave timer
            if (waveTimer > 0)
            {
                waveTimer -= time;
            }
            else if (waveTimer <= 0)
            {

                // if there is no boss, generate random spawns whenever the player has killed most of the current units
                if ((bossEntity == null || bossEntity.Count == 0) &&
                    bossDefeatTimer <= 0 && enemyList != null && enemyList.Count < 5 && waveSpawnCount <= 0)
                {

                    // determine next wave to spawn
                    waveNumber++;
                    waveText = "Wave: " + waveNumber.ToString();

                    // Step the corner index by a random offset and wrap it into the four corners.
                    spawnPoint = spawnPoint + XNAHelper.Random(0, 4);           // travel around the spawn points
                    spawnPoint = spawnPoint % spawnPoints.Length;

                    // Integer division: waves 1 to 4 give 4, wave 12 gives 6, and from wave 60 on
                    // the value reaches the cap of 16.
                    waveSpawnCount = 4 + waveNumber / 5;                        // increase total spawn every 5 waves
                    if (waveSpawnCount > 16) waveSpawnCount = 16;

                    // determine if next spawn will alternate spawn points
                    if (waveNumber % 3 == 0)
                        alternatePoint = true;
                    else
                        alternatePoint = false;


                    // determine type of enemy to select, start with the basic enemy
                    spawnType = 0; //enemy
                    // Later checks override earlier ones. Wave 35 first matches the seeker rule
                    // and then becomes a mortar wave; wave 40 matches seeker and then becomes
                    // flammer.
                    if(waveNumber%5==0)
                        spawnType = 1; //seeker
                    if (waveNumber % 7==0&&waveNumber>25)
                        spawnType = 2; //mortar
                    if (waveNumber % 3==0&& waveNumber > 75)
                        spawnType = 4; //skull
                    if (waveNumber % 8==0)
                        spawnType = 3; //flammer
          
                    // special bosses at special waves
                    if (waveNumber % 25 == 0)
                    {
                        // Boss waves override the regular kind. Every multiple of 50, 75 or 100 is
                        // also a multiple of 25, so these waves keep the budget of 12 and
                        // alternating corners. Wave 150 ends as type 7 and wave 200 as type 8.
                        spawnType = 5;
                        waveSpawnCount = 12;
                        alternatePoint = true;
                    }
                    if (waveNumber % 50 == 0)
                    {
                        spawnType = 6;
                    }
                    if (waveNumber % 75 == 0)
                    {
                        spawnType = 7;
                    }
                    if (waveNumber % 100 == 0)
                    {
                        spawnType = 8;
                    }
                    // Minimum wait before the next wave: one second per budget point plus four,
                    // e.g. 12 + 4 = 16 seconds on a boss wave.
                    waveTimer = waveSpawnCount * 1f + 4;
                }
            }

            // set up next spawn
            if (spawnTimer > 0)
            {
                spawnTimer -= time;
            }
            else
            {

                // spawn while the wave still has units left
                if (waveSpawnCount > 0)
                {
                    // This local radius is the ring distance for scattered spawns; inside this
                    // block it hides the body's collision radius.
                    float radius = 0;
                    float angle = 0;

                    // One entity per timer expiry, and the subtracted cost decides how many of a
                    // kind fit in the budget. A budget of 6 yields six basic enemies, two seekers
                    // or one flammer. A budget of 12 on a type-5 wave yields three bosses (12, 7,
                    // 2, then -3).
                    switch (spawnType)
                    {
                        case 0:
                            // The factory result is cast with as and used directly, so the name
                            // must produce this type. Ground spawns start at the current corner
                            // and move horizontally toward the origin at speed 50. At wave 15,
                            // energy is 1 + 15/3.75 = 5 and score is 100 + 150/3.75 = 140.
                            Enemy e = EntityFactory.Instance.Get("Enemy", this) as Enemy;
                            e.Position = spawnPoints[spawnPoint];
                            e.Velocity = -(Vector3.Normalize(new Vector3(e.Position.X, 0, e.Position.Z)) * 50);
                            e.energy = 1f + waveNumber / 3.75f;
                            e.score = 100 + (10 * waveNumber/3.75f);
                            toSpawn.Add(e);
                            waveSpawnCount -= 1;

                            break;
                        case 1:
                            // Airborne kinds appear at a random angle on a ring around the origin,
                            // at height 200 or 400, and start at rest; only the ring distance
                            // formula differs between kinds.
                            EnemySpinner s = EntityFactory.Instance.Get("Spinner", this) as EnemySpinner;
                            radius = 75f + XNAHelper.Random() * 225f;
                            angle = XNAHelper.Random() * MathHelper.TwoPi;
                            s.Position = new Vector3(radius * (float)Math.Cos(angle), 200, radius * (float)Math.Sin(angle));
                            s.Velocity = Vector3.Zero;
                            s.energy = 10f + waveNumber/4f;
                            s.score = 500 + (10 * waveNumber/4f);
                            toSpawn.Add(s);
                            waveSpawnCount -= 3;
                            break;
                        case 2:
                            EnemyMortar m = EntityFactory.Instance.Get("Mortar", this) as EnemyMortar;
                            radius = 100f + XNAHelper.Random() * 50f;
                            angle = XNAHelper.Random() * MathHelper.TwoPi;
                            m.Position = new Vector3(radius * (float)Math.Cos(angle), 200, radius * (float)Math.Sin(angle));
                            m.Velocity = Vector3.Zero;
                            m.energy = 30f + waveNumber/.9f;
                            m.score = 1000 + (25 * waveNumber/.9f);
                            toSpawn.Add(m);
                            waveSpawnCount -= 5;
                            break;
                        case 3:
                            EnemyFlammer fe = EntityFactory.Instance.Get("Flammer", this) as EnemyFlammer;
                            radius = 175f + XNAHelper.Random() * 100f;
                            angle = XNAHelper.Random() * MathHelper.TwoPi;
                            fe.Position = new Vector3(radius * (float)Math.Cos(angle), 400, radius * (float)Math.Sin(angle));
                            fe.Velocity = Vector3.Zero;
                            fe.energy = 40f + waveNumber*1f;
                            fe.score = 2500 + (100 * waveNumber / 3f);
                            toSpawn.Add(fe);
                            waveSpawnCount -= 7;
                            break;
                        case 4:
                            EnemySkull sk = EntityFactory.Instance.Get("Skull", this) as EnemySkull;
                            sk.Position = spawnPoints[spawnPoint];
                            sk.Velocity = -(Vector3.Normalize(new Vector3(sk.Position.X, 0, sk.Position.Z)) * 50);
                            sk.energy = 1f + waveNumber/5f;
                            sk.score = 250 + (15 * waveNumber/5f);
                            toSpawn.Add(sk);
                            waveSpawnCount -= 2;
                            break;
                        case 5:
                            EnemyBoss1 be1 = EntityFactory.Instance.Get("Boss1", this) as EnemyBoss1;
                            // Registering the boss blocks new waves until it dies.
                            bossEntity.Add(be1);
                            be1.Position = spawnPoints[spawnPoint];
                            be1.Velocity = -(Vector3.Normalize(new Vector3(be1.Position.X, 0, be1.Position.Z)) * 50);
                            be1.energy = 150f;
                            be1.score = 15000;
                            toSpawn.Add(be1);
                            waveSpawnCount -= 5;
                            break;
                        case 6:
                            EnemyBoss2 be2 = EntityFactory.Instance.Get("Boss2", this) as EnemyBoss2;
                            bossEntity.Add(be2);
                            radius = 175f + XNAHelper.Random() * 100f;
                            angle = XNAHelper.Random() * MathHelper.TwoPi;
                            be2.Position = new Vector3(radius * (float)Math.Cos(angle), 400, radius * (float)Math.Sin(angle));
                            be2.Velocity = Vector3.Zero;
                            be2.energy = 1000f;
                            be2.score = 30000;
                            toSpawn.Add(be2);
                            // A cost of 32 is larger than any budget set here (at most 16), so
                            // waves of types 6 to 8 spawn exactly one boss.
                            waveSpawnCount -= 32;
                            break;
                        case 7:
                            EnemyBoss3 be3 = EntityFactory.Instance.Get("Boss3", this) as EnemyBoss3;
                            bossEntity.Add(be3);
                            radius = 175f + XNAHelper.Random() * 100f;
                            angle = XNAHelper.Random() * MathHelper.TwoPi;
                            be3.Position = new Vector3(radius * (float)Math.Cos(angle), 400, radius * (float)Math.Sin(angle));
                            be3.Velocity = Vector3.Zero;
                            be3.energy = 1500f;
                            be3.score = 75000;
                            toSpawn.Add(be3);
                            waveSpawnCount -= 32;
                            break;
                        case 8:
                            EnemyFinalBoss bef = EntityFactory.Instance.Get("FinalBoss", this) as EnemyFinalBoss;
                            bossEntity.Add(bef);
                            radius = 175f + XNAHelper.Random() * 100f;
                            angle = XNAHelper.Random() * MathHelper.TwoPi;
                            bef.Position = new Vector3(radius * (float)Math.Cos(angle), 400, radius * (float)Math.Sin(angle));
                            bef.Velocity = Vector3.Zero;
                            bef.energy = 3000f;
                            bef.score = 250000;
                            toSpawn.Add(bef);
                            waveSpawnCount -= 32;
                            break;
                    }

                    totalSpawnedCount++;
                    // The interval shrinks by 0.04 s per wave: 2 s at wave 0, 1.6 s at wave 10,
                    // and held at 0.9 s from wave 28 on.
                    spawnTimer = 2f - waveNumber / 25f;
                    if (spawnTimer < .9f) spawnTimer = .9f;

                    // On alternating waves every spawn moves the corner, spreading ground units
                    // over several entrances.
                    if (alternatePoint)
                    {
                        spawnPoint = spawnPoint + XNAHelper.Random(0, 4);
                        spawnPoint = spawnPoint % spawnPoints.Length;
                    }

                }
            }


        }

        public void Render(GraphicsDevice device, Effect effect, BoundingFrustum frustum)
        {
        }

        public Vector3 Min { get { return model.Min; } }
        public Vector3 Max { get { return model.Max; } }

        public bool IsInitialized { get { return true; } }

        public ILocatable Target { get { return target; } set { target = value; } }

        /// <summary>
        /// Builds a translation matrix at each base-class sensor that reports a hit; the list is
        /// empty when no sensor hit.
        /// </summary>
        public List<Matrix> Markers
        {
            get
            {
                List<Matrix> markers = new List<Matrix>();
                for (int i = 0; i < sensors.Count; i++)
                {
                    Sensor sensor = sensors[i];
                    if (sensor.Hit)
                    {
                        markers.Add(Matrix.CreateTranslation(sensor.Result));
                    }
                }
                return markers;
            }
        }
        public void AI(List<IEntity> entities)
        {
        }
        public override List<ContactPoint> Collide(BoundingSphere sphere)
        {
            // The same list is cleared and returned on every call, so a caller must copy it to
            // keep contacts past the next call.
            collisionContactPoints.Clear();

            // prevent this being crossed
            Vector3 sphereCenterPlanar = sphere.Center;
            sphereCenterPlanar.Y = 0;
            // A sphere is pushed back once its centre, flattened onto the ground plane, is inside
            // the 300-unit ring and within its own radius of it. With radius 20, a centre 285 from
            // the origin gets a contact on the ring at 300 with a normal pointing toward the
            // centre. A centre outside the ring gets none, so bodies from outside walk in.
            float planarDistance = sphereCenterPlanar.Length();
            if (planarDistance >= 300 - sphere.Radius && planarDistance < 300)             
            {
                collisionContactPoints.Add(new ContactPoint(Vector3.Normalize(sphereCenterPlanar) * 300, -Vector3.Normalize(sphereCenterPlanar)));
            }

            return collisionContactPoints;

        }
        /// <summary>
        /// Rays never hit the spawner: the result is an empty contact and an infinite distance.
        /// </summary>
        public override float Collide(Ray ray, float range, out ContactPoint contactPoint)
        {
            contactPoint = new ContactPoint();
            return float.PositiveInfinity;
        }
        public float GetThreat(Vector3 position)
        {
            return 0;
        }

        /// <summary>
        /// Passes the death on to the parent; with no parent the report is dropped.
        /// </summary>
        public void ReportDeath(IEntity who, float value)
        {
            if (parent != null)
                parent.ReportDeath(who, value);
        }
    }
}
