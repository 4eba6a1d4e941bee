/*
 * An enemy rigid body that turns toward a chosen target on the ground plane, follows the terrain
 * height through downward sensors, and damages the defenses it touches. AI samples one random
 * candidate per call and keeps whichever has the higher GetThreat, while Update accelerates along
 * the current facing and gradually rotates that facing toward the target. ReceiveDamage lowers
 * energy; on the first drop to zero or below it marks the enemy dead, plays effects, may queue a
 * random Drop for Spawn to hand out, and reports the score to the damage source. Touching a
 * Turret, Vehicle, Core or Decoy deals damage equal to energy, dents the snowfield and, when the
 * particle system exists, explodes and marks the enemy dead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using ZalteRo;

namespace Defense
{
    public class Enemy : RigidBody, IRenderable, IEntity
    {
        ArticulatedModel model = null;
        /// <summary>
        /// Filled from model.CopyBones and passed to SetBones when rendering; stays null when there
        /// is no model.
        /// </summary>
        List<ArticulatedBone> bones = null;
        /// <summary>
        /// Set to 1 on every hit and decayed by 2 per second in Update, down to 0.
        /// </summary>
        float flash = 0;
        IEntity parent = null;

        /// <summary>
        /// Starts as a Location; AI replaces it with entities and clears it to null when the
        /// current one is dead.
        /// </summary>
        ILocatable target = new Location();

        Sensor groundSensor = new Sensor() ;

        /// <summary>
        /// Serves as both health and the damage dealt by CauseDamage, and also widens the crater
        /// left on a contact hit.
        /// </summary>
        public float energy = 5;
        /// <summary>
        /// Passed to the damage source through ReportDeath when this enemy dies.
        /// </summary>
        public float score = 100;

        bool isDead = false;

        /// <summary>
        /// Entities waiting for the owner to collect through Spawn; a possible Drop is queued here
        /// at death.
        /// </summary>
        List<IEntity> toSpawn = new List<IEntity>();

        public Enemy(ArticulatedModel model)
        {
            this.model = model;

            if (model != null)
            {
                this.bones = model.CopyBones();
            }

            // With radius 15, the sensor below sits at height 30, points down and reaches 37.5,
            // which is 7.5 past the height it started from.
            radius = 15;

            groundSensor = new Sensor();
            groundSensor.Position = new Vector3(0, radius * 2, 0);
            groundSensor.Direction = Vector3.Down;
            groundSensor.Range = radius * 2.5f;

            // Adding it to sensors means UpdatePosition's averaging loop always counts at least
            // this sensor whenever groundSensor.Hit is true.
            this.sensors.Add(groundSensor);
        }

        /// <summary>
        /// Matches the CreateHandler signature, so it can be registered with EntityFactory.AddType.
        /// </summary>
        new public static IEntity Create(ArticulatedModel model)
        {
            return new Enemy(model);
        }

        public void Init(GraphicsDevice device)
        {

        }
        /// <summary>
        /// The damage dealt is the enemy's current energy. A null target is ignored.
        /// </summary>
        public void CauseDamage(IEntity target)
        {
            if (target != null)
            {
                target.ReceiveDamage(this, energy);
            }
        }
        public void ReceiveDamage(IEntity source, float amount)
        {
            // Energy may go below zero. The flash restarts even on hits after death.
            energy -= amount;
            flash = 1;

            // The isDead check makes the drop, effects and score report happen only once. The
            // contact path in Update sets isDead without any of these.
            if (energy <= 0 && !isDead)
            {
                this.toSpawn.Clear();
                
                //make drop

                if(XNAHelper.Random() < 0.075f)
                {
                    Drop drop = EntityFactory.Instance.Get("Drop", null) as Drop;

                    drop.Position = this.position;

                    // Cases 0 to 6 each grant a different bonus. The default also heals, so any
                    // other value behaves like 6.
                    switch (XNAHelper.Random(0, 7))
                    {
                        case 0:
                            drop.weaponStrength = 0.5f;
                            break;
                        case 1:
                            drop.rateOfFire = 0.05f;
                            break;
                        case 2:
                            drop.invincibilityTime = 30;
                            break;
                        case 3:
                            drop.turretStrength = 0.5f;
                            break;
                        case 4:
                            drop.baitStrength = 1;
                            break;
                        case 5:
                            drop.turretCount = 1;
                            break;
                        case 6:
                            drop.heal = 1;
                            break;
                        default:
                            drop.heal = 1;
                            break;
                    }

                    toSpawn.Add(drop);

                }

                //die
                isDead = true;
                DravaDorAudio.Play("explosion");

                DynamicParticleDescriptor debrisParticle = new DynamicParticleDescriptor(
                    ParticleEmitter.Explosion, new Vector3(0.60f, 0.5f, 0.5f), 
                        0, 0, 12, true, 60, 0.75f);

                // Two bursts at the enemy's position: explosion first, then fire.
                MainScreen.dynamicParticles.Add(
                    null, this.position, this.orientation, debrisParticle.speed, 250, debrisParticle);

                debrisParticle = new DynamicParticleDescriptor(
                    ParticleEmitter.Fire, new Vector3(0.60f, 0.5f, 0.5f),
                        0, 0, 12, true, 60, 0.5f);

                MainScreen.dynamicParticles.Add(
                    null, this.position, this.orientation, debrisParticle.speed, 250, debrisParticle);

                // The source may be null. For another Enemy, ReportDeath forwards the score to
                // that enemy's parent.
                if (source != null)
                {
                    source.ReportDeath(this, score);
                }
            }
        }
        public float Flash
        {
            get { return flash; }
        }

        public List<IEntity> Spawn()
        {
            return toSpawn;
        }

        public IEntity Parent
        {
            get
            {
                return parent;
            }
            set
            {
                parent = value;
            }
        }

        public bool IsDead
        {
            get
            {
                return isDead;
            }
            set
            {
                isDead = value;
            }
        }

        /// <summary>
        /// Order per frame: decay flash, work out the desired heading, push forward, resolve
        /// contacts, integrate, clear the accumulators, dent the snow, then turn.
        /// </summary>
        public override void Update(float time)
        {
            flash -= time * 2;

            if (flash < 0)
            {
                flash = 0;
            }

            // Target heading on the ground plane; stays identity when there is no target or it is
            // directly above or below.
            Matrix internalOrientation = Matrix.Identity;

            if (target != null && (target.Position.X != position.X || target.Position.Z != position.Z))
            {
                internalOrientation.Backward = Vector3.Normalize(
                    new Vector3(target.Position.X - position.X, 0, target.Position.Z - position.Z));
                internalOrientation.Up = Vector3.Up;
                internalOrientation.Right = Vector3.Cross(internalOrientation.Backward, internalOrientation.Up);
            }

            // Thrust runs only below speed 60. It follows the current facing, not the target
            // direction; steering happens at the end of Update.
            if (velocity.Length() < 60)
            {
                ApplyAcceleration(orientation.Backward * 15);
            }

            bool hitCore = false;

            for (int i = 0; i < contactPoints.Count; i += 1)
            {
                ZalteRo.ContactPoint contactPoint = contactPoints[i];

                // Terrain contacts are skipped here because ground height comes from the sensors
                // in UpdatePosition.
                if (contactPoint.Who is ZalteRo.HeightMapEnvironment)
                {

                }
                else
                {
                    if (contactPoint.Who is Turret || contactPoint.Who is Vehicle || contactPoint.Who is Core || contactPoint.Who is Decoy)
                    {
                        hitCore = true;
                        CauseDamage(contactPoint.Who as IEntity);
                    }

                    // Removes the part of force pointing into the contact and keeps the tangential
                    // part. Example: force (0,0,-10) with normal (0,0,1) gives dot -10, so force
                    // becomes zero.
                    if (Vector3.Dot(force, contactPoint.Normal) < 0)
                    {
                        Vector3 v = contactPoint.Normal * Vector3.Dot(force, contactPoint.Normal);
                        force -= v;
                    }
                    // Velocity gets the same treatment, so the enemy slides along obstacles
                    // instead of pressing into them.
                    if (Vector3.Dot(velocity, contactPoint.Normal) < 0)
                    {
                        Vector3 v = contactPoint.Normal * Vector3.Dot(velocity, contactPoint.Normal);
                        velocity -= v;
                    }

                    AdjustContactPenetration(contactPoint);
                }
            }

            if (hitCore)
            {
                // Crater depth is 0.5, with radius 45 + energy × 0.25; at energy 5 that is 46.25.
                MainScreen.snowfield.AddModifier(new HeightModifier(this.position, -0.5f, radius * 3 + energy * 0.25f));

                if (MainScreen.dynamicParticles != null)
                {
                    DynamicParticleDescriptor debrisParticle = new DynamicParticleDescriptor(
                        ParticleEmitter.Explosion, Vector3.One * 0.85f, 0, 1, 8, true, 100 + energy, 1);

                    MainScreen.dynamicParticles.Add(
                        null, this.position, this.orientation, debrisParticle.speed, 250, debrisParticle);

                    debrisParticle = new DynamicParticleDescriptor(
                        ParticleEmitter.Fire, Vector3.One * 0.85f, 0, 1, 8, true, 100 + energy, 1);

                    MainScreen.dynamicParticles.Add(
                        null, this.boundingSphere.Center, this.orientation, debrisParticle.speed, 250, debrisParticle);

                    // The enemy is marked dead only inside this particle-system check.
                    isDead = true;

                    DravaDorAudio.Play("explosion");
                }
            }

            UpdateVelocity(time);
            UpdatePosition(time);

            // Cleared after integration so the next frame starts with no leftover force or torque.
            this.force = Vector3.Zero;
            this.torque = Vector3.Zero;

            // Leaves a shallow trail that deepens by 0.2 per second over radius 22.5.
            MainScreen.snowfield.AddModifier(new HeightModifier(position, -0.2f * time, radius * 1.5f));

            // Maps the facing misalignment from 0 (aligned) to 1 (opposite). Past 0.01 the enemy
            // turns at the full π rad/s; below it the rate scales down. Example: dot 0.99 gives
            // 0.005, scaled to 0.5, so π/2 rad/s. With no target, the desired Backward is
            // identity's (0,0,1).
            float angleBetween = (1 - Vector3.Dot(orientation.Backward, internalOrientation.Backward)) * 0.5f;

            if (angleBetween > 0.01f )
            {
                angleBetween = 1;
            }
            else
            {
                angleBetween /= 0.01f;
            }       
  
            float sign = 1;
            // Chooses the turn direction from which side of the desired heading's Right axis the
            // current facing lies on.
            if (Vector3.Dot(orientation.Backward, internalOrientation.Right) < 0)
            {
                sign = -1;
            }

            orientation *= Matrix.CreateFromAxisAngle(orientation.Up, MathHelper.Pi * angleBetween * sign * time);

        }

        /// <summary>
        /// When grounded, removes the velocity along the enemy's Right axis so it cannot drift
        /// sideways.
        /// </summary>
        protected override void UpdateVelocity(float time)
        {
            if (groundSensor.Hit)
            {
                Vector3 r = this.orientation.Right * Vector3.Dot(this.orientation.Right, velocity);

                velocity -= r;
            }

            base.UpdateVelocity(time);
        }

        /// <summary>
        /// When grounded, height is the mean Result.Y of all hitting sensors. Example: hits at 4
        /// and 6 give Y = 5. Vertical speed is zeroed. Otherwise Y is forced to 0.
        /// </summary>
        protected override void UpdatePosition(float time)
        {
            if (groundSensor.Hit)
            {
                int hits = 0;

                position.Y = 0;

                for (int i = 0; i < sensors.Count; i++)
                {
                    Sensor sensor = sensors[i];

                    if (sensor.Hit)
                    {
                        position.Y += sensor.Result.Y;
                        hits += 1;
                    }
                }

                velocity.Y = 0;
                position.Y /= hits;
            }
            else
            {
                if (position.Y < radius)
                {
                    velocity.Y = 0;
                }

                position.Y = 0;
            }

            base.UpdatePosition(time);
        }

        /// <summary>
        /// Raises the sphere one radius along Up so it rests on the ground rather than half below
        /// it.
        /// </summary>
        public override void UpdateCollisionVolumes(int queryID)
        {
            base.UpdateCollisionVolumes(queryID);

            boundingSphere.Center += orientation.Up * radius;
            boundingSphere.Radius = radius;
        }

        /// <summary>
        /// Needs a non-null model; the world matrix must be set before the bones and draw.
        /// </summary>
        public void Render(GraphicsDevice device, Effect effect, BoundingFrustum frustum)
        {
            effect.Parameters["matWorld"].SetValue(this.WorldTransformation);

            this.model.SetBones(effect, null, bones);

            this.model.Render(device, effect, frustum);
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
            get { return true; }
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

        /// <summary>
        /// Builds a new list each call, with a translation at each sensor hit point.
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


        /// <summary>
        /// Does nothing for an empty list. Otherwise it checks one random candidate per call. A
        /// candidate replaces the current target only when there is no live IEntity target or its
        /// threat is strictly higher, so ties keep the current target.
        /// </summary>
        public void AI(List<IEntity> entities)
        {
            if (entities.Count == 0)
            {
                return;
            }

            IEntity entity = target as IEntity;

            if (entity != null && entity.IsDead == true)
            {
                target = null;
                entity = null;
            }

            int n = XNAHelper.Random(0, entities.Count);

            IEntity potential = entities[n];

            if (entity == null || potential.GetThreat(position) > entity.GetThreat(position))
            {
                target = potential;
            }
        }


        /// <summary>
        /// Always 0, so another Enemy's AI ranks this enemy no higher than any entity with
        /// non-negative threat.
        /// </summary>
        public float GetThreat(Vector3 position)
        {
            return 0;
        }


        /// <summary>
        /// Passes kill reports up the parent chain; reports are dropped when there is no parent.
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
