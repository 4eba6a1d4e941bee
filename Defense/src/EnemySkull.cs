/*
 * Drives a ground enemy that picks a target, steers toward it, burns it at short range and leaves
 * effects, a possible drop and a score report when destroyed. AI samples the entity list and
 * stores the chosen target, which Update then reads to build a facing frame and turn toward.
 * Update does its own physics step: thrust, contact handling, velocity, then position.
 * ReceiveDamage drains energy and, on the first lethal hit, fills the toSpawn list that Spawn
 * hands out and sets isDead. The flash value is raised by damage and decays in Update.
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
    /// <summary>
    /// Ground enemy that drives at its target and burns it with flame when in close range; tougher
    /// than the boss and worth more points.
    /// </summary>
    public class EnemySkull : RigidBody, IRenderable, IEntity
    {
        ArticulatedModel model;
        List<ArticulatedBone> bones;

        /// <summary>
        /// Starts as a plain Location. Because AI casts the target to IEntity, a non-entity target
        /// counts as absent and is replaced by the first sampled entity.
        /// </summary>
        ILocatable target = new Location();

        /// <summary>
        /// Hit points drained by ReceiveDamage; a value at or below zero triggers death.
        /// </summary>
        public float energy = 500.0f;
        /// <summary>
        /// Value passed to the damage source's ReportDeath when this enemy dies.
        /// </summary>
        public float score = 2500.0f;

        /// <summary>
        /// Hit highlight: set to 1 on damage and reduced by 2 per second in Update, so it fades out
        /// after 0.5 s.
        /// </summary>
        float flash = 0.0f;

        IEntity parent;
        /// <summary>
        /// Guards the death branch in ReceiveDamage, so further hits after death do not spawn,
        /// explode or report again.
        /// </summary>
        bool isDead = false;

        Sensor groundSensor = new Sensor();

        /// <summary>
        /// Filled only on death, with at most one drop. Spawn returns this same list, not a copy.
        /// </summary>
        List<IEntity> toSpawn = new List<IEntity>();


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="model">3D art model</param>
        public EnemySkull(ArticulatedModel model)
        {
            this.model = model;
            // Tolerates a null model here, though Render, Min and Max still use the model.
            if (model != null)
            {
                bones = model.CopyBones();
            }
            radius = 12.5f;

            // With radius 12.5 the sensor starts 25 units up and reaches 31.25 down, so it detects
            // ground up to 6.25 below the origin.
            groundSensor = new Sensor();
            groundSensor.Position = new Vector3(0, radius * 2.0f, 0);
            groundSensor.Direction = Vector3.Down;
            groundSensor.Range = radius * 2.5f;
            sensors.Add(groundSensor);
        }

        /// <summary>
        /// Factory method
        /// </summary>
        /// <param name="model">3D art model</param>
        /// <returns>The new object</returns>
        public static IEntity Create(ArticulatedModel model)
        {
            return new EnemySkull(model);
        }

        public void Init(GraphicsDevice device)
        {
            
        }

        public void CauseDamage(IEntity target)
        {
            if (target != null)
            {
                // Fixed 0.5 damage per call with no cooldown, so burning damage scales with how
                // often AI runs.
                target.ReceiveDamage(this, 0.5f);
            }
        }
        public void ReceiveDamage(IEntity source, float amount)
        {
            // Any source deals damage, including other enemies.
            energy -= amount;
            flash = 1.0f;

            //Spawn
            if (energy <= 0 && !isDead)
            {
                // Cleared first so a drop is never queued twice.
                toSpawn.Clear();

                // Only about one kill in ten leaves a drop, placed exactly where the skull died.
                if (XNAHelper.Random() < 0.1f )
                {
                    Drop d;
                    d = EntityFactory.Instance.Get("Drop", null) as Drop;

                    // The drop is positioned at the skull's position before it is handed out
                    // through Spawn.
                    d.Position = position;

                    // Same seven-way table as the boss; 6 and the default both heal.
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


                // Set before the score report, so a parent that checks IsDead while handling the
                // report sees the skull as dead.
                isDead = true;
                DravaDorAudio.Play("explosion");

                // Two 150-particle bursts, a filled circle and then a ring, both at the death
                // position.
                DynamicParticleDescriptor circle = new DynamicParticleDescriptor(ParticleEmitter.BasicCircle, new Vector3(0.6f, 0.5f, 0.5f), 0, 0, 12.0f, true, 150.0f, 0.75f);
                MainScreen.dynamicParticles.Add(null, position, orientation, circle.speed, 150, circle);

                circle = new DynamicParticleDescriptor(ParticleEmitter.BasicRing, new Vector3(0.6f, 0.5f, 0.5f), 0, 0, 12.0f, true, 150.0f, 0.5f);
                MainScreen.dynamicParticles.Add(null, position, orientation, circle.speed, 150, circle);

                if (source != null)
                {
                    // The damage source, not the parent, receives the kill value.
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

        public List<IEntity> Spawn()
        {
            // Returns the list itself. Until death it is empty, and after a death it keeps holding
            // the drop until the next clear.
            return toSpawn;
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


        public override void Update(float time)
        {
            flash -= time * 2;
            if (flash < 0.0f)
            {
                flash = 0.0f;
            }

            //Orient
            Matrix frame = Matrix.Identity;

            if (target != null && (target.Position.X != position.X || target.Position.Z != position.Z))
            {
                // Only the horizontal direction to the target counts; a target directly above
                // gives none.
                frame.Backward = Vector3.Normalize(new Vector3(target.Position.X - position.X, 0, target.Position.Z - position.Z));
                frame.Up = Vector3.Up;
                frame.Right = Vector3.Cross(frame.Backward, frame.Up);
            }

            //Update position
            if (velocity.Length() < 40)
                ApplyAcceleration(orientation.Backward * 15.0f);

            // Cancels force and velocity that point into non-terrain contacts. For example, moving
            // at (0,0,-10) into a normal of (0,0,1) removes all of that velocity. Terrain height
            // is handled by the ground sensor instead.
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

            // Velocity is updated before position, and force and torque are zeroed afterwards, so
            // each frame's thrust acts only once.
            UpdateVelocity(time);
            UpdatePosition(time);

            force = Vector3.Zero;
            torque = Vector3.Zero;

            //Blend rotation
            float p = (1.0f - Vector3.Dot(orientation.Backward, frame.Backward)) * 0.5f;
            if (p > 0.01f)
                p = 1.0f;
            else
                p = p / 0.01f;             //Ramp from 0 to 1

            // The sign of the dot product with the frame's right axis picks the turn direction.
            float rot = 1.0f;
            if (Vector3.Dot(orientation.Backward, frame.Right) < 0.0f)
                rot = -1.0f;

            // The turn rate is at most pi radians per second, scaled by p and the frame time.
            orientation = orientation * Matrix.CreateFromAxisAngle(orientation.Up, MathHelper.Pi * p * rot * time);
        }

        protected override void UpdateVelocity(float time)
        {
            if (groundSensor.Hit)
            {
                // The sideways part of the velocity is taken along the skull's own right axis.
                Vector3 damp = orientation.Right * Vector3.Dot(orientation.Right, velocity);

                // Unlike the boss, all sideways velocity is removed at once each grounded frame,
                // not scaled by time.
                velocity -= damp;
            }

            // The base step runs on the already damped velocity.
            base.UpdateVelocity(time);
        }

        protected override void UpdatePosition(float time)
        {
            // When grounded, the height is set to the average of the sensor hit heights and
            // vertical velocity is cleared.
            if (groundSensor.Hit)
            {
                int c = 0;
                position.Y = 0.0f;

                for (int s = 0; s < sensors.Count; ++s)
                {
                    Sensor sensor = sensors[s];

                    // Counts every sensor hit, whatever it hit; since there is only one sensor, c
                    // is 1 here.
                    if (sensor.Hit)
                    {
                        position.Y += sensor.Result.Y;
                        c++;
                    }
                }

                velocity.Y = 0.0f;
                position.Y /= c;
            }
            else
            {
                // When the sensor misses, the skull is snapped to height 0, and vertical velocity
                // is cleared only below one radius. For example, at y 5 with radius 12.5 it is
                // cleared.
                if (position.Y < radius)
                {
                    velocity.Y = 0.0f;
                }
                position.Y = 0;
            }
            base.UpdatePosition(time);
        }

        public override void UpdateCollisionVolumes(int queryID)
        {
            base.UpdateCollisionVolumes(queryID);

            // Raises the sphere one radius so it sits on the ground.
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

        /// <summary>
        /// Builds one translation matrix at each sensor's current hit point, on each read.
        /// </summary>
        public List<Matrix> Markers
        {
            get
            {
                List<Matrix> markers = new List<Matrix>();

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

        public void AI(List<IEntity> entities)
        {
            // Returning early avoids indexing an empty list.
            if (entities.Count == 0)
                return;

            IEntity currentTarget = target as IEntity;

            // Dropping a dead target lets any sampled entity replace it this call.
            if (currentTarget != null && currentTarget.IsDead)
            {
                target = null;
                currentTarget = null;
            }

            // Samples one random candidate each call and retargets only to a higher-threat one,
            // which makes decoys strong lures.
            int tindex = XNAHelper.Random(0, entities.Count);
            IEntity entity = entities[tindex];

            // For example, a live decoy 100 units away has threat 50, so only a sampled entity
            // reporting more than 50 from here replaces it.
            if (currentTarget == null || entity.GetThreat(position) > currentTarget.GetThreat(position))
            {
                target = entity;
            }

            if (target == null)
                return;

            // Distance is measured in full 3D, height included.
            float dist = Vector3.Distance(target.Position, position);

            // Flame effects start within 100 units; damage only within 50.
            if (dist < 100.0f)
            {
                // Eight flame particles per jet are emitted on each AI call while in range.
                DynamicParticleDescriptor circle = new DynamicParticleDescriptor(ParticleEmitter.BasicFlame, Vector3.One * 0.5f, 0, 2, 4.0f, true, 150.0f, 0.5f);
                // Two jets, 5 units either side of centre, 15 up and 15 forward, turned 90 degrees
                // about the right axis so they point forward.
                MainScreen.dynamicParticlesAdditive.Add(null,
                                                        position + Vector3.Up * 15.0f + orientation.Backward * 15.0f + orientation.Right * 5.0f,
                                                        orientation * Matrix.CreateFromAxisAngle(orientation.Right, MathHelper.PiOver2),
                                                        circle.speed,
                                                        8,
                                                        circle);

                MainScreen.dynamicParticlesAdditive.Add(null,
                                        position + Vector3.Up * 15.0f + orientation.Backward * 15.0f - orientation.Right * 5.0f,
                                        orientation * Matrix.CreateFromAxisAngle(orientation.Right, MathHelper.PiOver2),
                                        circle.speed,
                                        8,
                                        circle);


                if (dist < 50.0)
                {
                    // The target is cast back to IEntity. If the target is not an entity,
                    // CauseDamage receives null and deals nothing.
                    CauseDamage(target as IEntity);
                }
            }
        }

        /// <summary>
        /// Reports no threat, so other enemies never pick a skull as a target.
        /// </summary>
        public float GetThreat(Vector3 position)
        {
            return 0.0f;
        }


        public void ReportDeath(IEntity who, float value)
        {
            if ( parent != null)
            {
                parent.ReportDeath(who, value);
            }
        }

    }
}
