/*
 * A ground enemy that steers toward a chosen target, spins about its own vertical axis when close,
 * and each frame burns what lies under two downward sensors at its sides. AI picks targets by
 * comparing a random candidate's threat with the current target's. Update applies thrust, clears
 * inward contact motion, turns toward the target, and emits flame particles and snow dents.
 * UpdateVelocity and UpdatePosition keep the unit on the ground sensor's hit height. ReceiveDamage
 * drains energy and, on death, queues one drop in the list Spawn returns and reports the score to
 * the damage source.
 */
#region Using Statements

using System;
using System.Collections.Generic;
using ZalteRo;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

#endregion

namespace Defense
{
    /// <summary>
    /// An enemy model that targets towers without line of sight.  The model 
    /// fires a constant stream of lethal fire.
    /// </summary>
    public class EnemyFlammer : RigidBody, IRenderable, IEntity
    {
        /// <summary>
        /// Shared model. Per-instance poses live in bones, which the constructor takes from
        /// CopyBones.
        /// </summary>
        private ArticulatedModel model;
        private List<ArticulatedBone> bones;
        /// <summary>
        /// Hit points, which also scale outgoing damage (1 + energy/200), the landing crater size
        /// and the landing particle speed.
        /// </summary>
        public float energy = 25f;
        /// <summary>
        /// Passed to the damage source through ReportDeath when this unit dies.
        /// </summary>
        public float score = 500f;
        /// <summary>
        /// Starts as a plain location; AI may replace it or set it to null.
        /// </summary>
        private ILocatable target = new Location();
        /// <summary>
        /// The constructor assigns new sensors to all three fields, replacing these initial
        /// instances.
        /// </summary>
        private Sensor groundSensor = new Sensor();
        private Sensor flameSensorLeft = new Sensor();
        private Sensor flameSensorRight = new Sensor();
        private List<IEntity> toSpawn = new List<IEntity>();
        /// <summary>
        /// Yaw angle in radians added in WorldTransformation; grows near the target and unwinds to
        /// 0 when farther away.
        /// </summary>
        private float spin;
        /// <summary>
        /// Seconds until CauseDamage may hit again; Update keeps lowering it below zero.
        /// </summary>
        private float hitTimer;
        /// <summary>
        /// Set to 1 by any damage and decayed by 2 per second in Update, so it stays within 0 to 1
        /// and fades in half a second.
        /// </summary>
        private float flash;
        /// <summary>
        /// Stays true until the first ground contact; while true, UpdatePosition does no height
        /// snapping, so the unit falls freely.
        /// </summary>
        private bool firstDrop = true;
        /// <summary>
        /// Cooldown in seconds after each hit; both jets share it through hitTimer.
        /// </summary>
        private float hitRate = 0.15f;
        /// <summary>
        /// Receives forwarded ReportDeath calls.
        /// </summary>
        private IEntity parent;
        private bool isDead;

        /// <summary>
        /// Creates a flammer using the given model, with a ground sensor
        /// and a sensor under each flame jet
        /// </summary>
        /// <param name="model"></param>
        public EnemyFlammer(ArticulatedModel model) : base()
        {
            this.model = model;
            // Each instance gets its own bone list so poses are not shared through the model.
            bones = model.CopyBones();

            // Radius 25 sets the sensor heights and ranges and the bounding sphere.
            this.radius = 25f;
            this.score = 500.0f;

            groundSensor = new Sensor();
            // In the local frame it starts 50 up and reaches 62.5 down, so it finds ground up to
            // 12.5 below the origin.
            groundSensor.Position = new Vector3(0, radius * 2, 0);
            groundSensor.Direction = Vector3.Down;
            groundSensor.Range = radius * 2.5f;
            sensors.Add(groundSensor);
            
            flameSensorLeft = new Sensor();
            // Jets sit 42 to each side at height 22. With range 62.5 they find things up to 40.5
            // below the origin.
            flameSensorLeft.Position = new Vector3(-42, radius - 3, 0);
            flameSensorLeft.Direction = Vector3.Down;
            flameSensorLeft.Range = radius * 2.5f;
            sensors.Add(flameSensorLeft);

            flameSensorRight = new Sensor();
            flameSensorRight.Position = new Vector3(42, radius - 3, 0);
            flameSensorRight.Direction = Vector3.Down;
            flameSensorRight.Range = radius * 2.5f;
            sensors.Add(flameSensorRight);
        }

        /// <summary>
        /// Creates an instance via copying
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public static IEntity Create(ArticulatedModel model)
        {
            // Each call builds a new unit around the same model.
            return new EnemyFlammer(model);
        }

        /// <summary>
        /// Trivial
        /// </summary>
        /// <param name="device"></param>
        public void Init(GraphicsDevice device)
        {
        }

        /// <summary>
        /// Causes damage on the given entity, scaled by the remaining energy
        /// </summary>
        /// <param name="target"></param>
        public void CauseDamage(IEntity target)
        {
            // Damage is throttled by hitTimer. For example, energy 25 deals 1.125 per hit and
            // energy 200 deals 2. After a hit, no more damage for 0.15 s.
            if (target != null && hitTimer <= 0f)
            {
                target.ReceiveDamage(this, 1.0f + (energy / 200f));
                hitTimer = hitRate;
            }
        }

        /// <summary>
        /// Decrements the energy by the given amount and, once the energy
        /// is used up, leaves a random drop behind and explodes.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="amount"></param>
        public void ReceiveDamage(IEntity source, float amount)
        {
            // Energy may go negative, and flash is set even on an already dead unit.
            energy -= amount;
            flash = 1f;

            // The isDead check ensures the drop, explosion and score report happen only once.
            if (energy <= 0 && !isDead)
            {
                // make drop
                toSpawn.Clear();
                // The drop comes from the factory by name and starts at this unit's position.
                Drop drop = EntityFactory.Instance.Get("Drop", null) as Drop;
                drop.Position = this.position;

                // Each drop gets exactly one boost. Any roll other than 0–5 falls to the heal
                // case.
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
                    default:
                        drop.heal = 1;
                        break;
                }

                toSpawn.Add(drop);

                // kill yourself
                this.IsDead = true;                

                // particles!
                DravaDorAudio.Play("explosion");
                // Two bursts, box then sphere, are emitted at the unit's position with its
                // orientation.
                DynamicParticleDescriptor particleTemplate = new DynamicParticleDescriptor(
                   ParticleEmitter.BurstBox,
                   new Vector3(.6f, .5f, .5f),
                   0,
                   0,
                   12,
                   true,
                   60,
                   .75f);
                MainScreen.dynamicParticles.Add(null, this.position, orientation, particleTemplate.speed, 250, particleTemplate);
                particleTemplate = new DynamicParticleDescriptor(
                    ParticleEmitter.BurstSphere,
                    new Vector3(.6f, .5f, .5f),
                    0,
                    0,
                    12,
                    true,
                    180,
                    .5f);
                MainScreen.dynamicParticles.Add(null, this.position, orientation, particleTemplate.speed, 250, particleTemplate);

                // A null source means nobody receives the score.
                if (source != null)
                {
                    source.ReportDeath(this, score);
                }
            }
        }
        /// <summary>
        /// Returns the internal flash level.
        /// </summary>
        public float Flash
        {
            // Feedback value in the range 0 to 1.
            get
            {
                return flash;
            }
        }
        /// <summary>
        /// Drives toward the target, spinning when close, and burns whatever
        /// lies under the flame jets.
        /// </summary>
        /// <param name="time"></param>
        public override void Update(float time)
        {
            // Decays 2 per second, so a hit's flash is gone after 0.5 s.
            flash -= time * 2;
            if (flash < 0)
            {
                flash = 0;
            }

            hitTimer -= time;

            // Landing counts as a ground sensor hit or a height at or below zero.
            if (groundSensor.Hit || this.position.Y <= 0)
            {
                if (firstDrop)
                {
                    // Runs once, on first landing. It dents the snow with radius 75 + energy*0.25
                    // (81.25 at energy 25) and sends bursts whose speed rises with energy.
                    MainScreen.snowfield.AddModifier(new HeightModifier(position, -.1f, this.radius * 3 + energy * .25f));
                    DynamicParticleDescriptor particleTemplate = new DynamicParticleDescriptor(
                       ParticleEmitter.BurstBox,
                       Vector3.One * .85f,
                       0,
                       1,
                       8,
                       true,
                       100f + energy,
                       1.0f);
                    MainScreen.dynamicParticles.Add(null, position, orientation, particleTemplate.speed, 250, particleTemplate);
                    particleTemplate = new DynamicParticleDescriptor(
                        ParticleEmitter.BurstSphere,
                        Vector3.One * .85f,
                        0,
                        1,
                        8,
                        true,
                        100f + energy,
                        1.0f);
                    // The second burst starts at the bounding sphere center, which sits one radius
                    // above the position.
                    MainScreen.dynamicParticles.Add(null, this.boundingSphere.Center, orientation, particleTemplate.speed, 250, particleTemplate);
                    
                    firstDrop = false;
                }
            }

            // With no target, or one straight above, Backward stays the identity's (0,0,1), and
            // the unit turns toward that direction.
            Matrix targetOrientation = Matrix.Identity;
            if (target != null && (target.Position.X != position.X || target.Position.Z != position.Z))
            {
                // The target direction is flattened to the ground plane so the unit only yaws; a
                // target at the same X and Z gives none.
                targetOrientation.Backward = Vector3.Normalize(new Vector3(target.Position.X - this.position.X, 0, target.Position.Z - this.position.Z));
                targetOrientation.Up = Vector3.Up;
                targetOrientation.Right = Vector3.Cross(targetOrientation.Backward, targetOrientation.Up);

                // Within 80 units (3D distance), spin grows at 2 rad/s and wraps at 2π. Farther
                // away, it unwinds at 4 rad/s down to 0.
                if (Vector3.Distance(this.position, target.Position) < 80f)
                {
                    spin += time * 2.0f;
                    spin %= 2.0f * (float)Math.PI;
                }
                else
                {
                    spin -= time * 4.0f;
                    if (spin < 0)
                    {
                        spin = 0;
                    }
                }
            }

            // Thrust goes along the current facing and only while speed is under 45; the turn step
            // below does the steering.
            if (velocity.Length() < 45.0f)
            {
                this.ApplyAcceleration(orientation.Backward * 45.0f);
            }

            // Right is checked first. Because CauseDamage then starts the shared cooldown, only
            // the right-hand entity is damaged when both jets touch something in the same frame.
            if (flameSensorRight.Hit)
            {
                // Only turrets, vehicles, cores and decoys are burned.
                if (flameSensorRight.Who is Turret || flameSensorRight.Who is Vehicle || flameSensorRight.Who is Core || flameSensorRight.Who is Decoy)
                {
                    CauseDamage(flameSensorRight.Who as IEntity);
                }
            }
            if (flameSensorLeft.Hit)
            {
                if (flameSensorLeft.Who is Turret || flameSensorLeft.Who is Vehicle || flameSensorLeft.Who is Core || flameSensorLeft.Who is Decoy)
                {
                    CauseDamage(flameSensorLeft.Who as IEntity);
                }
            }

            // Terrain contacts are skipped because ground height is handled by the ground sensor.
            for (int i = 0; i < contactPoints.Count; i++)
            {
                ContactPoint c = contactPoints[i];
                if (c.Who is HeightMapEnvironment)
                {
                    continue;
                }

                // Removes the part of force and velocity that points against the contact normal.
                // For example, normal (1,0,0) and velocity (-5,0,3) give a dot of -5, so velocity
                // becomes (0,0,3).
                if (Vector3.Dot(force, c.Normal) < 0)
                {
                    Vector3 causalForce = c.Normal * Vector3.Dot(force, c.Normal);
                    force -= causalForce;
                }
                if (Vector3.Dot(velocity, c.Normal) < 0)
                {
                    Vector3 causalVelocity = c.Normal * Vector3.Dot(velocity, c.Normal);
                    velocity -= causalVelocity;
                }
                AdjustContactPenetration(c);
            }

            // Integration runs after contact clipping. Force and torque are then cleared, so each
            // frame's accelerations start from zero.
            UpdateVelocity(time);
            UpdatePosition(time);
            force = Vector3.Zero;
            torque = Vector3.Zero;

            // blend = (1 - cos θ)/2, which is 0 when aligned and 1 when opposite. Above 0.01 (θ
            // over about 11.5°) the turn is full π rad/s. Below that it scales linearly, so blend
            // 0.005 gives π/2 rad/s.
            float blend = (1 - Vector3.Dot(orientation.Backward, targetOrientation.Backward)) * .5f;
            if (blend > .01f)
            {
                blend = 1f;
            }
            else
            {
                blend /= .01f;
            }

            float side = 1.0f;
            // The sign of the facing against targetOrientation.Right (Backward × Up) picks the
            // turn direction.
            if (Vector3.Dot(orientation.Backward, targetOrientation.Right) < 0)
            {
                side = -1f;
            }

            // Rotates about the unit's own Up axis by π·blend·side·time radians.
            orientation *= Matrix.CreateFromAxisAngle(orientation.Up, (float)Math.PI * blend * side * time);

            // Each jet lowers the snow at 0.6 per second over radius 50. Positions go through
            // WorldTransformation, including spin, so the dents sweep around while spinning.
            MainScreen.snowfield.AddModifier(new HeightModifier(Vector3.Transform(flameSensorLeft.Position, this.WorldTransformation), -.6f * time, this.radius * 2));
            MainScreen.snowfield.AddModifier(new HeightModifier(Vector3.Transform(flameSensorRight.Position, this.WorldTransformation), -.6f * time, this.radius * 2));

            DynamicParticleDescriptor particleTemplate2 = new DynamicParticleDescriptor(
                ParticleEmitter.BurstBox,
                Vector3.One * .5f,
                0,
                2,
                16,
                true,
                100,
                .25f);
            // A small additive burst is emitted at each jet every frame as the visible flame.
            MainScreen.dynamicParticlesAdditive.Add(null, Vector3.Transform(flameSensorRight.Position, this.WorldTransformation), -Matrix.Identity, particleTemplate2.speed, 3, particleTemplate2);
            particleTemplate2 = new DynamicParticleDescriptor(
                ParticleEmitter.BurstBox,
                Vector3.One * .5f,
                0,
                2,
                16,
                true,
                100,
                .25f);
            MainScreen.dynamicParticlesAdditive.Add(null, Vector3.Transform(flameSensorLeft.Position, this.WorldTransformation), -Matrix.Identity, particleTemplate2.speed, 3, particleTemplate2);
        }
        /// <summary>
        /// Standard velocity update, without sideways sliding on the ground
        /// and with a cap on the upward speed
        /// </summary>
        /// <param name="time"></param>
        protected override void UpdateVelocity(float time)
        {
            // On the ground, velocity along the unit's right axis is removed, so it cannot slide
            // sideways. For example, right (1,0,0) and velocity (4,0,7) give (0,0,7).
            if (groundSensor.Hit)
            {
                Vector3 zLock = orientation.Right * Vector3.Dot(orientation.Right, velocity);
                velocity -= zLock;
            }

            // Upward speed is capped at 10 before the base integration.
            if (velocity.Y > 10.0f)
            {
                velocity = new Vector3(velocity.X, 10.0f, velocity.Z);
            }
            
            base.UpdateVelocity(time);
        }
        /// <summary>
        /// Standard position update
        /// </summary>
        /// <param name="time"></param>
        protected override void UpdatePosition(float time)
        {
            // After the first landing, height snaps to the ground sensor's hit point with vertical
            // velocity zeroed. Without a hit, height resets to 0.
            if (!firstDrop)
            {
                if (groundSensor.Hit)
                {
                    int sum = 0;
                    position.Y = 0.0f;
                    position.Y += groundSensor.Result.Y;
                    sum++;

                    velocity.Y = 0f;
                    position.Y /= sum;
                }
                else
                {
                    // The check uses the height before the reset to 0.
                    if (position.Y < radius)
                    {
                        velocity.Y = 0;
                    }

                    position.Y = 0.0f;
                }
            }

            // Applied after the height snap, so a nonzero velocity.Y still moves the unit
            // vertically this frame.
            position += velocity * time;
        }
        /// <summary>
        /// Standard update
        /// </summary>
        /// <param name="queryID"></param>
        public override void UpdateCollisionVolumes(int queryID)
        {
            // The sphere is lifted one radius along Up so it rests on the ground instead of being
            // centered at the feet.
            base.UpdateCollisionVolumes(queryID);
            boundingSphere.Center += orientation.Up * radius;
            boundingSphere.Radius = radius;
        }
        /// <summary>
        /// Renders with simple interpolation
        /// </summary>
        /// <param name="device"></param>
        /// <param name="effect"></param>
        /// <param name="frustum"></param>
        public void Render(GraphicsDevice device, Effect effect, BoundingFrustum frustum)
        {
            // WorldTransformation includes spin, so the model renders rotated.
            effect.Parameters["matWorld"].SetValue(WorldTransformation);
            model.SetBones(effect, null, bones);

            model.Render(device, effect, frustum);
        }
        /// <summary>
        /// Minimum model corner
        /// </summary>
        public Vector3 Min
        {
            get
            {
                return model.Min;
            }
        }
        /// <summary>
        /// Maximum model corner
        /// </summary>
        public Vector3 Max
        {
            get
            {
                return model.Max;
            }
        }
        /// <summary>
        /// Always reports ready, since Init prepares nothing.
        /// </summary>
        public bool IsInitialized
        {
            get
            {
                return true;
            }
        }
        /// <summary>
        /// The target of this flammer (tower)
        /// </summary>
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
        /// Returns one translation per sensor currently hitting, placed at its hit point.
        /// </summary>
        public List<Matrix> Markers
        {
            get
            {
                List<Matrix> re = new List<Matrix>();
                for (int i = 0; i < sensors.Count; i++)
                {
                    Sensor s = sensors[i];
                    if (s.Hit)
                    {
                        re.Add(Matrix.CreateTranslation(s.Result));
                    }
                }
                return re;
            }
        }
        /// <summary>
        /// Spin is applied before the base transform, so it rotates about the unit's local Y axis.
        /// </summary>
        public override Matrix WorldTransformation
        {
            get
            {
                return Matrix.CreateRotationY(spin) * base.WorldTransformation;
            }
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
        /// Returns the internal list itself; it only holds the drop after death.
        /// </summary>
        public List<IEntity> Spawn()
        {
            // Returns the same list instance each time; it is cleared only when death begins.
            return toSpawn;
        }

        public void AI(List<IEntity> entities)
        {
            // With no candidates, the method returns before the dead-target check, so a dead
            // target is kept.
            if (entities.Count == 0)
            {
                return;
            }

            // A target that is not an IEntity, such as a plain location, counts as none, so any
            // random pick replaces it.
            IEntity t = target as IEntity;
            if (t != null)
            {
                if (t.IsDead == true)
                {
                    target = null;
                    t = null;
                }
            }
            // Each call tests one random candidate and adopts it only if its threat at this
            // position is strictly higher.
            int index = XNAHelper.Random(0, entities.Count);
            IEntity newTarget = entities[index];
            if (t == null || newTarget.GetThreat(position) > t.GetThreat(position))
            {
                target = newTarget;
            }
        }

        /// <summary>
        /// Reports zero threat for any position.
        /// </summary>
        public float GetThreat(Vector3 position)
        {
            return 0;
        }

        public void ReportDeath(IEntity who, float value)
        {
            // With no parent, the report is dropped.
            if (parent != null)
            {
                parent.ReportDeath(who, value);
            }
        }
    }
}
