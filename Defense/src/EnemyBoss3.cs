/*
 * A ground boss that comes down onto the snowfield, then keeps 150 to 200 units from its chosen
 * target while firing pairs of mortars, and leaves three bonus drops when it dies. AI picks the
 * target by comparing threat values and queues mortars into toSpawn, which Spawn hands out. Update
 * faces the target, steers, resolves contacts and then runs its own UpdateVelocity and
 * UpdatePosition. Ground-following in UpdatePosition only starts after the first landing.
 * CauseDamage and the AI mortar volley share hitTimer as one cooldown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using ZalteRo;

namespace Defense
{
    public class EnemyBoss3 : RigidBody, IRenderable, IEntity
    {
        ArticulatedModel model;
        List<ArticulatedBone> bones;

        ILocatable target = new Location();

        /// <summary>
        /// Seconds until the strafe direction flips; Update resets it to a random 2 to 6 s.
        /// </summary>
        float slideTimer;

        /// <summary>
        /// Seconds since creation; it drives the sway in Update.
        /// </summary>
        float totalTime = 0;
        Sensor groundSensor = new Sensor();
        /// <summary>
        /// The two flame sensors also serve as the mortar launch points in AI.
        /// </summary>
        Sensor flameSensorLeft = new Sensor();
        Sensor flameSensorRight = new Sensor();

        /// <summary>
        /// Entities handed out by Spawn: either the mortars AI queued, or the three drops
        /// ReceiveDamage left on death.
        /// </summary>
        List<IEntity> toSpawn = new List<IEntity>();

        public float energy = 25.0f;
        public float score = 500.0f;

        float slideDir = 1.0f;

        float flash = 0.0f;

        IEntity parent;
        bool isDead = false;

        /// <summary>
        /// True until the boss first reaches ground. Until then UpdatePosition only integrates
        /// velocity.
        /// </summary>
        bool firstDrop = true;

        /// <summary>
        /// Cooldown shared by CauseDamage and the mortar volley. Both reset it to hitRate, 0.5 s.
        /// </summary>
        float hitTimer = 1.0f;
        float hitRate = 0.5f;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="model">3D art model</param>
        public EnemyBoss3(ArticulatedModel model)
        {
            this.model = model;
            bones = model.CopyBones();
            radius = 30.0f;
            score = 500.0f;

            groundSensor = new Sensor();
            // The ray starts 60 units up and reaches 75 units down.
            groundSensor.Position = new Vector3(0, radius * 2.0f, 0);
            groundSensor.Direction = Vector3.Down;
            groundSensor.Range = radius * 2.5f;
            sensors.Add(groundSensor);

            flameSensorLeft = new Sensor();
            // The flame sensors sit 35 units to either side and 20 up. AI moves these local
            // positions into world space to launch mortars.
            flameSensorLeft.Position = new Vector3(-35, 20, 0);
            flameSensorLeft.Direction = Vector3.Down;
            flameSensorLeft.Range = radius * 2.5f;
            sensors.Add(flameSensorLeft);

            flameSensorRight = new Sensor();
            flameSensorRight.Position = new Vector3(35, 20, 0);
            flameSensorRight.Direction = Vector3.Down;
            flameSensorRight.Range = radius * 2.5f;
            sensors.Add(flameSensorRight);
        }

        /// <summary>
        /// Factory method
        /// </summary>
        /// <param name="model">3D art model</param>
        /// <returns>The new object</returns>
        public static IEntity Create(ArticulatedModel model)
        {
            return new EnemyBoss3(model);
        }

        public void Init(GraphicsDevice device)
        {
        }

        public void CauseDamage(IEntity target)
        {
            // Damage grows with remaining energy; at 25 energy a hit deals 1 + 25 / 200 = 1.125.
            if (target != null && hitTimer <= 0.0f)
            {
                target.ReceiveDamage(this, 1.0f + (energy / 200.0f));
                hitTimer = hitRate;
            }
        }
        public void ReceiveDamage(IEntity source, float amount)
        {
            energy -= amount;
            flash = 1.0f;

            //Spawn
            if (energy <= 0.0f && !isDead)
            {
                // The isDead check means death handling runs once, so later hits don't add more
                // drops.
                toSpawn.Clear();

                for (int c = 0; c < 3; ++c )
                {
                    Drop d;
                    d = EntityFactory.Instance.Get("Drop", null) as Drop;

                    // Each drop is placed at random X and Z offsets from the boss, drawn by
                    // XNAHelper.Random with 0 and radius * 2 as bounds.
                    d.Position = position + new Vector3(XNAHelper.Random(0, radius * 2.0f, 1.0f), 0, XNAHelper.Random(0, radius * 2.0f, 1.0f));

                    // Each drop gets one randomly chosen bonus; case 6 and the default both heal.
                    switch (XNAHelper.Random(0, 7))
                    {
                        case 0:
                            d.weaponStrength = 0.5f;
                            break;
                        case 1:
                            d.rateOfFire = 0.05f;
                            break;
                        case 2:
                            d.invincibilityTime = 30.0f;
                            break;
                        case 3:
                            d.turretStrength = 0.5f;
                            break;
                        case 4:
                            d.baitStrength = 1.0f;
                            break;
                        case 5:
                            d.turretCount = 1.0f;
                            break;
                        case 6:
                            d.heal = 1.0f;
                            break;
                        default:
                            d.heal = 1.0f;
                            break;
                    }

                    toSpawn.Add(d);
                }

                IsDead = true;
                DravaDorAudio.Play("explosion");

                // Two particle effects, a circle and a ring, mark the death at the boss's
                // position.
                DynamicParticleDescriptor circle = new DynamicParticleDescriptor(ParticleEmitter.BasicCircle, new Vector3(0.6f, 0.5f, 0.5f), 0, 0, 12.0f, true, 60.0f, 0.75f);
                MainScreen.dynamicParticles.Add(null, position, orientation, circle.speed, 250, circle);

                circle = new DynamicParticleDescriptor(ParticleEmitter.BasicRing, new Vector3(0.6f, 0.5f, 0.5f), 0, 0, 12.0f, true, 180.0f, 0.5f);
                MainScreen.dynamicParticles.Add(null, position, orientation, circle.speed, 250, circle);

                // The killer is credited with score, which is 500 as set in the constructor.
                if (source != null)
                {
                    source.ReportDeath(this, score);
                }
            }
        }

        public float Flash
        {
            get
            {
                return flash;
            }
        }

        public override void Update(float time)
        {
            //Cosmetic updates
            totalTime += time;

            flash -= time * 2;
            if (flash < 0.0f)
            {
                flash = 0.0f;
            }

            // hitTimer keeps counting below zero. CauseDamage and AI act once it is at or below
            // zero.
            hitTimer -= time;

            //Ad-hoc moon landing
            if (groundSensor.Hit || position.Y <= 0)
            {
                // On first touching ground, or reaching height 0, the terrain is dented by a
                // height modifier whose radius grows with energy. At full energy that radius is 90
                // + 25 * 0.25 = 96.25. Dust effects play, and firstDrop stays false from then on.
                if (firstDrop)
                {
                    MainScreen.snowfield.AddModifier(new HeightModifier(position, -0.1f, radius * 3.0f + energy * 0.25f));

                    DynamicParticleDescriptor circle = new DynamicParticleDescriptor(ParticleEmitter.BasicCircle, Vector3.One * 0.85f, 0, 1, 8.0f, true, 100.0f + energy, 1.0f);
                    MainScreen.dynamicParticles.Add(null, position, orientation, circle.speed, 250, circle);

                    circle = new DynamicParticleDescriptor(ParticleEmitter.BasicRing, Vector3.One * 0.85f, 0, 1, 8.0f, true, 100.0f + energy, 1.0f);
                    MainScreen.dynamicParticles.Add(null, boundingSphere.Center, orientation, circle.speed, 250, circle);

                    firstDrop = false;
                }
            }

            //Orient
            Matrix frame = Matrix.Identity;

            // Without a target, or with one straight above or below, frame stays identity, and the
            // blend at the end turns the boss toward world +Z.
            if (target != null && (target.Position.X != position.X || target.Position.Z != position.Z))
            {
                // Only the horizontal direction to the target counts, so the boss never pitches up
                // or down; a target directly above or below gives none.
                frame.Backward = Vector3.Normalize(new Vector3(target.Position.X - position.X, 0, target.Position.Z - position.Z));
                frame.Up = Vector3.Up;
                // Right = Backward × Up completes the frame; the blend below uses it to pick the
                // turn direction.
                frame.Right = Vector3.Cross(frame.Backward, frame.Up);

                // Adds a small sway of up to 0.11 rad a second that swings back and forth over
                // time, on top of the turn-toward-target blend below.
                orientation = Matrix.CreateRotationY(0.11f * (float)Math.Cos(totalTime * 0.5f) * time) * orientation;
            }

            // Every 2 to 6 s the strafe direction flips.
            slideTimer -= time;
            if (slideTimer < 0.0f)
            {
                slideTimer = XNAHelper.Random(2.0f, 6.0f);
                slideDir *= -1;
            }

            

            //Update position
            if (target != null)
            {
                // Keeps the boss in a ring around the target, since orientation.Backward is turned
                // toward it. Closer than 150 it backs off and farther than 200 it closes in, each
                // only while speed is under 45. Inside the ring it strafes along Right.
                float dist = Vector3.Distance(position, target.Position);

                if (dist < 150.0f)
                {
                    if (velocity.Length() < 45)
                        ApplyAcceleration(orientation.Backward * -45.0f);
                }
                else if (dist > 200.0f)
                {
                    if (velocity.Length() < 45)
                        ApplyAcceleration(orientation.Backward * 45.0f);
                }
                else
                    ApplyAcceleration(orientation.Right * 45.0f * slideDir);
            }


            // Terrain contacts are skipped because height comes from the ground sensor. For other
            // contacts, the parts of force and velocity pointing into the surface are removed. For
            // example, velocity (0,0,-10) against normal (0,0,1) loses (0,0,-10) and stops, and
            // then penetration is corrected.
            for (int c = 0; c < contactPoints.Count; ++c)
            {
                ContactPoint cp = contactPoints[c];

                if (cp.Who is HeightMapEnvironment)
                {
                    continue;
                }

                if (Vector3.Dot(force, cp.Normal) < 0.0f)
                {
                    Vector3 push = cp.Normal * Vector3.Dot(force, cp.Normal);
                    force -= push;
                }

                if (Vector3.Dot(velocity, cp.Normal) < 0.0f)
                {
                    Vector3 vel = cp.Normal * Vector3.Dot(velocity, cp.Normal);
                    velocity -= vel;
                }

                AdjustContactPenetration(cp);
            }


            // The body integrates itself here instead of through a base Update. It then clears
            // force and torque so this step's accelerations don't carry into the next.
            UpdateVelocity(time);
            UpdatePosition(time);

            force = Vector3.Zero;
            torque = Vector3.Zero;

            //Blend rotation
            float p = (1.0f - Vector3.Dot(orientation.Backward, frame.Backward)) * 0.5f;
            // p is 0 when facing the target and 1 when facing away. Above 0.01 the boss turns at
            // full rate; below that the rate ramps down. A dot of 0.995 gives p = 0.0025, which is
            // a quarter of the full rate.
            if (p > 0.01f)
                p = 1.0f;
            else
                p = p / 0.01f;             //Ramp from 0 to 1

            // The turn sign depends on which side of frame.Right the boss is facing. The full rate
            // is π rad, half a turn, per second.
            float rot = 1.0f;
            if (Vector3.Dot(orientation.Backward, frame.Right) < 0.0f)
                rot = -1.0f;

            orientation = orientation * Matrix.CreateFromAxisAngle(orientation.Up, MathHelper.Pi * p * rot * time);
        }

        protected override void UpdateVelocity(float time)
        {
            // On the ground the sideways part of velocity decays by a fraction of time each step;
            // 45 units/s sideways loses 0.72 in a 0.016 s step.
            if (groundSensor.Hit)
            {
                Vector3 damp = orientation.Right * Vector3.Dot(orientation.Right, velocity);

                velocity -= damp * time;
            }

            // Upward speed is capped at 10.
            if (velocity.Y > 10.0f)
            {
                velocity = new Vector3(velocity.X, 10.0f, velocity.Z);
            }

            base.UpdateVelocity(time);
        }

        protected override void UpdatePosition(float time)
        {
            // Before the first landing only velocity is integrated, so height follows velocity
            // alone.
            if (firstDrop == false)
            {
                // After landing, height snaps to the ground sensor's hit. c is always 1, so the
                // division leaves it unchanged.
                if (groundSensor.Hit)
                {
                    int c = 0;
                    position.Y = 0.0f;

                    position.Y += groundSensor.Result.Y;
                    c++;

                    velocity.Y = 0.0f;
                    position.Y /= c;
                }
                else
                {
                    // With no ground under the sensor, height is forced to 0.
                    if (position.Y < radius)
                    {
                        velocity.Y = 0.0f;
                    }
                    position.Y = 0;
                }
            }
            // Position is integrated here without calling the base UpdatePosition.
            position += velocity * time;
        }

        public override void UpdateCollisionVolumes(int queryID)
        {
            base.UpdateCollisionVolumes(queryID);

            // Moves the sphere centre one radius along the boss's up axis and fixes its radius at
            // 30.
            boundingSphere.Center += orientation.Up * radius;
            boundingSphere.Radius = radius;
        }

        //IRenderable
        public void Render(GraphicsDevice device, Effect effect, BoundingFrustum frustum)
        {
            effect.Parameters["matWorld"].SetValue(WorldTransformation);
            model.SetBones(effect, null, bones);
            model.Render(device, effect, frustum);
        }

        public Vector3 Min
        {
            get
            {
                return model.Min;
            }
        }
        public Vector3 Max
        {
            get
            {
                return model.Max;
            }
        }



        public bool IsInitialized
        {
            get
            {
                return true;
            }
        }

        public ILocatable Target
        {
            get
            {
                return target;
            }
            set
            {
                target = value;
            }
        }

        public List<Matrix> Markers
        {
            get
            {
                List<Matrix> markers = new List<Matrix>();

                // Each sensor that hit this frame adds one translation matrix at its hit point.
                for (int c = 0; c < sensors.Count; ++c)
                {
                    if (sensors[c].Hit)
                    {
                        markers.Add(Matrix.CreateTranslation(sensors[c].Result));
                    }
                }

                return markers;
            }
        }

        public IEntity Parent
        {
            get { return parent; }
            set { parent = value; }
        }

        public bool IsDead
        {
            get { return isDead; }
            set { isDead = value; }
        }

        /// <summary>
        /// Returns the toSpawn list itself, which AI clears on each call while the boss is alive.
        /// </summary>
        public List<IEntity> Spawn()
        {
            return toSpawn;
        }

        public void AI(List<IEntity> entities)
        {
            // There is nothing to target when entities is empty.
            if (entities.Count == 0)
                return;

            // A target that isn't an IEntity becomes null here, so the random pick below replaces
            // it.
            IEntity currentTarget = target as IEntity;

            if (currentTarget != null && currentTarget.IsDead)
            {
                target = null;
                currentTarget = null;
            }

            // One random entity is sampled per call. It wins only if there is no current target or
            // its threat at the boss's position is higher, so a nearby decoy with its large threat
            // tends to take over.
            int tindex = XNAHelper.Random(0, entities.Count);
            IEntity entity = entities[tindex];

            if (currentTarget == null || entity.GetThreat(position) > currentTarget.GetThreat(position))
            {
                target = entity;
            }

            if (target == null)
                return;

            // A dead boss skips this block, so the drops queued by ReceiveDamage stay in toSpawn.
            if (isDead == false)            //SPAWN
            {
                toSpawn.Clear();

                // Two mortars are fired whenever the shared cooldown has run out.
                if (hitTimer <= 0.0f )
                {
                    hitTimer = hitRate;

                    Mortar mortar = EntityFactory.Instance.Get("MortarShot", this) as Mortar;
                    // Launch points are the flame sensors' local offsets moved into world space.
                    // Each shot flies along the facing direction at 250.
                    mortar.Position = Vector3.Transform(flameSensorRight.Position, WorldTransformation);
                    mortar.Orientation = orientation;
                    mortar.Velocity = orientation.Backward * 250.0f;

                    // When XNAHelper.Random() is below 0.1 the shot is heavy: energy 10, triple
                    // radius and double scale. Otherwise it gets energy 2 and double radius.
                    if (XNAHelper.Random() < 0.1f)
                    {
                        mortar.energy = 10.0f;
                        mortar.Radius *= 3.0f;
                        mortar.Scale *= 2.0f;
                    }
                    else
                    {
                        mortar.energy = 2.0f;
                        mortar.Radius *= 2.0f;
                    }

                    mortar.IsMortarFire = false;
                    mortar.score = 100.0f;
                    mortar.IsSilent = false;
                    toSpawn.Add(mortar);

                    mortar = EntityFactory.Instance.Get("MortarShot", this) as Mortar;
                    mortar.Position = Vector3.Transform(flameSensorLeft.Position, WorldTransformation);
                    mortar.Orientation = orientation;
                    mortar.Velocity = orientation.Backward * 250.0f;

                    if (XNAHelper.Random() < 0.1f)
                    {
                        mortar.energy = 10.0f;
                        mortar.Radius *= 3.0f;
                        mortar.Scale *= 2.0f;
                    }
                    else
                    {
                        mortar.energy = 2.0f;
                        mortar.Radius *= 2.0f;
                    }

                    mortar.IsMortarFire = false;
                    mortar.score = 100.0f;
                    mortar.IsSilent = false;
                    toSpawn.Add(mortar);
                }
            }
        }

        public float GetThreat(Vector3 position)
        {
            // Always 0, so in a threat comparison like the one in AI, any entity with positive
            // threat is preferred over this boss.
            return 0.0f;
        }


        /// <summary>
        /// Forwards the report to the parent, if there is one.
        /// </summary>
        public void ReportDeath(IEntity who, float value)
        {
            if (parent != null)
            {
                parent.ReportDeath(who, value);
            }
        }
    }
}
