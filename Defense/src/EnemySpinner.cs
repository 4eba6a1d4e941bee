/*
 * Runs a ground enemy that falls in, opens up over four seconds, then drives along its facing and
 * hurts the turrets, vehicles, cores and decoys it touches. After the first ground contact, Update
 * ramps opening and spinUp toward 1. opening gates moving, dealing damage and taking damage, and
 * it also poses the shell bones and lifts the model in Render. spin feeds only
 * WorldTransformation, so the spinning is visual while Orientation steers and moves the body. AI
 * only chooses the target, and ReceiveDamage puts at most one drop in the list Spawn returns.
 */
using System;
using System.Collections.Generic;

using ZalteRo;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;

namespace Defense
{
    public class EnemySpinner : RigidBody, IRenderable, IEntity, IRigidBody
    {
        private ArticulatedModel model;
        private List<ArticulatedBone> bones;
        private ILocatable target = new Location();
        private Sensor groundSensor = new Sensor();

        /// <summary>
        /// Yaw angle in model space, added in front of the body transform by WorldTransformation.
        /// </summary>
        private float spin = 0;
        /// <summary>
        /// Ramps from 0 to 1 over one second after landing, and scales how fast spin grows.
        /// </summary>
        private float spinUp = 0;
        /// <summary>
        /// Ramps from 0 to 1 over four seconds (0.25 per second) after landing. Movement starts at
        /// 0.75 (3 s), and damage both ways needs a full 1.
        /// </summary>
        private float opening = 0.0f;
        /// <summary>
        /// Cooldown shared by all targets, counted down every Update and reset after each hit.
        /// </summary>
        private float hitTimer = 0.0f;

        private float flash = 0;
        
        private IEntity parent = null;
        private bool isDead = false;

        private List<IEntity> toSpawn = new List<IEntity>();

        public float energy = 10;
        public float score = 500;

        private bool firstDrop = true;

        /// <summary>
        /// Allows at most one point of damage per 0.25 s, so 4 per second across everything
        /// touched.
        /// </summary>
        private float hitRate = 0.25f;

        public EnemySpinner(ArticulatedModel model)
        {
            this.model = model;
            bones = model.CopyBones();

            radius = 17;
            score = 500f;

            groundSensor = new Sensor();
            // The sensor starts radius * 2 up (34 at radius 17) and looks down for radius * 2.5
            // (42.5), so it reaches 8.5 below the origin.
            groundSensor.Position = new Vector3(0, radius * 2, 0);
            groundSensor.Direction = Vector3.Down;
            groundSensor.Range = radius * 2.5f;
            sensors.Add(groundSensor);
        }

        public static IEntity Create(ArticulatedModel model)
        {
            return new EnemySpinner(model);
        }

        public void Init(GraphicsDevice device)
        {
        }

        /// <summary>
        /// Damage is dealt only when fully open and off cooldown, one point per hit.
        /// </summary>
        public void CauseDamage(IEntity target)
        {
            if (opening < 1)
            {
                return;
            }

            if (target != null && hitTimer <= 0)
            {
                target.ReceiveDamage(this, 1);
                hitTimer = hitRate;
            }
        }

        /// <summary>
        /// While the shell is still opening, hits are ignored entirely, with no energy loss and no
        /// flash.
        /// </summary>
        public void ReceiveDamage(IEntity source, float amount)
        {
            if (opening < 1)
            {
                return;
            }

            energy -= amount;
            flash = 1;
            if (energy <= 0 && !isDead)
            {
                toSpawn.Clear();
                // Only half the kills leave a drop, placed at the body's position. Cases 0 to 6
                // each set one bonus, and default heals.
                if (XNAHelper.Random() < .5f)
                {
                    //drops!
                    Drop d = EntityFactory.Instance.Get("Drop") as Drop;
                    d.Position = position;
                    switch (XNAHelper.Random(0, 7))
                    {
                        case 0:
                            d.weaponStrength = 0.5f;
                            break;
                        case 1:
                            d.rateOfFire = 0.05f;
                            break;
                        case 2:
                            d.invincibilityTime = 30;
                            break;
                        case 3:
                            d.turretStrength = 0.5f;
                            break;
                        case 4:
                            d.baitStrength = 1;
                            break;
                        case 5:
                            d.turretCount = 1;
                            break;
                        case 6:
                            d.heal = 1;
                            break;
                        default:
                            d.heal = 1;
                            break;
                    }

                    toSpawn.Add(d);
                }
                // The kill and its score go back to the source, when one is given.
                IsDead = true;
                DravaDorAudio.Play("explosion");
                DynamicParticleDescriptor desc = new DynamicParticleDescriptor(ParticleEmitter.PointToSphereAdditive, new Vector3(0.6f, 0.5f, 0.5f), 0, 0, 12f, true, 60f, .75f);
                MainScreen.dynamicParticles.Add(null, Position, Orientation, desc.speed, 250, desc);
                desc = new DynamicParticleDescriptor(ParticleEmitter.PointToSphere, new Vector3(0.6f, 0.5f, 0.5f), 0, 0, 12f, true, 60f, .5f);
                MainScreen.dynamicParticles.Add(null, Position, Orientation, desc.speed, 250, desc);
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
            flash -= time * 2;
            if (flash < 0)
            {
                flash = 0;
            }

            // hitTimer keeps going below 0, which just means a hit is ready.
            hitTimer -= time;

            if (groundSensor.Hit || position.Y <= 0)
            {
                if (firstDrop)
                {
                    // Dents the snowfield deeper than the boss does, sized radius * 3 + energy *
                    // 0.25 (53.5 at radius 17 and energy 10).
                    MainScreen.snowfield.AddModifier(new HeightModifier(position, -0.5f, radius * 3 + energy * 0.25f));
                    DynamicParticleDescriptor desc = new DynamicParticleDescriptor(ParticleEmitter.PointToSphereAdditive, Vector3.One * 0.85f, 0, 1, 8, true, 100 + energy, 1);
                    MainScreen.dynamicParticles.Add(null, Position, Orientation, desc.speed, 250, desc);
                    desc = new DynamicParticleDescriptor(ParticleEmitter.PointToSphere, Vector3.One * 0.85f, 0, 1, 8, true, 100 + energy, 1);
                    MainScreen.dynamicParticles.Add(null, boundingSphere.Center, Orientation, desc.speed, 250, desc);
                    firstDrop = false;
                }
            }

            if (!firstDrop)
            {
                // Spin rate is spinUp * (4 + speed / 25) rad/s. At full spinUp and speed 100 that
                // is 8 rad/s.
                spin += time * spinUp * (4 + velocity.Length() / 25f);
                opening += time * 0.25f;
                if (opening > 1)
                {
                    opening = 1;
                }
                spinUp += time;
                if (spinUp > 1)
                {
                    spinUp = 1;
                }
            }

            Matrix desiredTransform = Matrix.Identity;
            if (target != null && (target.Position.X != position.X || target.Position.Z != position.Z))
            {
                // The wanted heading is flattened to the ground plane. A target straight above or
                // at the same spot gives none.
                desiredTransform.Backward = Vector3.Normalize(new Vector3(target.Position.X - position.X, 0, target.Position.Z - position.Z));
                desiredTransform.Up = Vector3.Up;
                desiredTransform.Right = Vector3.Cross(desiredTransform.Backward, desiredTransform.Up);
            }
            // Forward push of 50 starts once three quarters open and stops while speed is 200 or
            // more.
            if (opening >= 0.75f && velocity.Length() < 200)
            {
                ApplyAcceleration(Orientation.Backward * 50);
            }
            //prepare and process forces and torques
            for (int i = 0; i < contactPoints.Count; i++)
            {
                ContactPoint other = contactPoints[i];

                if (other.Who is HeightMapEnvironment)
                {

                }
                else
                {
                    // Only these four kinds take damage on contact. Other bodies are just collided
                    // with.
                    if (other.Who is Turret || other.Who is Vehicle || other.Who is Core || other.Who is Decoy)
                    {
                        CauseDamage(other.Who as IEntity);
                    }
                    // Removes only the force and velocity going into the surface, then resolves
                    // overlap. Ground contacts are left to the sensor.
                    if (Vector3.Dot(force, other.Normal) < 0)
                    {
                        Vector3 toModify = other.Normal * Vector3.Dot(force, other.Normal);
                        force -= toModify;
                    }

                    if (Vector3.Dot(velocity, other.Normal) < 0)
                    {
                        Vector3 toModify = other.Normal * Vector3.Dot(velocity, other.Normal);
                        velocity -= toModify;
                    }

                    AdjustContactPenetration(other);
                }
            }

            UpdateVelocity(time);
            UpdatePosition(time);

            //now that we have used the force, we don't need it anymore
            force = Vector3.Zero;
            torque = Vector3.Zero;

            // Same turn rule as the boss: full π rad/s until nearly aligned, then scaled down by
            // (1 - cos) / 2 / 0.01. The sign picks the shorter side.
            float dot = (1 - Vector3.Dot(orientation.Backward, desiredTransform.Backward)) * 0.5f;
            if (dot > 0.01f)
            {
                dot = 1;
            }
            else
            {
                dot /= 0.01f;
            }

            float dir = 1;

            if (Vector3.Dot(orientation.Backward, desiredTransform.Right) < 0)
            {
                dir = -1;
            }
            orientation *= Matrix.CreateFromAxisAngle(orientation.Up, MathHelper.Pi * dot * dir * time);
            if (!firstDrop)
            {
                // The shell bones turn by up to π/2 as opening reaches 1. Left and Right roll
                // opposite ways, and Up and Down yaw opposite ways.
                float angle = opening * MathHelper.PiOver2;
                for (int i = 0; i < bones.Count; i++)
                {
                    ArticulatedBone bone = bones[i];
                    if (bone.Name.Contains("Left"))
                    {
                        bone.Set(Matrix.CreateFromYawPitchRoll(0, 0, angle));
                    }
                    if (bone.Name.Contains("Right"))
                    {
                        bone.Set(Matrix.CreateFromYawPitchRoll(0, 0, -angle));
                    }
                    if (bone.Name.Contains("Up"))
                    {
                        bone.Set(Matrix.CreateRotationY(-angle));
                    }
                    if (bone.Name.Contains("Down"))
                    {
                        bone.Set(Matrix.CreateRotationY(angle));
                    }
                }
            }
        }

        protected override void UpdateVelocity(float time)
        {
            // Removes the whole sideways component each frame, so on the ground the body moves
            // only along its facing.
            if (groundSensor.Hit)
            {
                Vector3 toRemove = orientation.Right * Vector3.Dot(orientation.Right, velocity);
                velocity -= toRemove;
            }
            base.UpdateVelocity(time);
        }

        protected override void UpdatePosition(float time)
        {
            if (!firstDrop)
            {
                if (groundSensor.Hit)
                {
                    int hits = 0;
                    position.Y = 0;
                    // Averages the hit heights of all sensors that hit. The ground sensor is among
                    // them and has hit, so hits is at least 1.
                    for (int i = 0; i < sensors.Count; i++)
                    {
                        Sensor s = sensors[i];
                        if (s.Hit)
                        {
                            position.Y += s.Result.Y;
                            hits++;
                        }
                    }
                    velocity.Y = 0;
                    position.Y /= hits;
                }
                else
                {
                    // Without a sensor hit the body is put at height 0. Vertical speed is cleared
                    // only if it sat below radius first.
                    if (position.Y < radius)
                    {
                        velocity.Y = 0;
                    }
                    position.Y = 0;
                }
            }
            position += velocity * time;
        }

        public override void UpdateCollisionVolumes(int queryID)
        {
            base.UpdateCollisionVolumes(queryID);

            // Raises the sphere by radius along the body's up axis, so it rests on the origin.
            boundingSphere.Center += orientation.Up * radius;
            boundingSphere.Radius = radius;
        }

        public void Render(GraphicsDevice device, Effect effect, BoundingFrustum frustum)
        {
            // Lifts the model by up to half the radius (8.5) as it opens, on top of the spun world
            // transform.
            effect.Parameters["matWorld"].SetValue(WorldTransformation * Matrix.CreateTranslation(0, 0.5f * radius * opening, 0));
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
                List<Matrix> ret = new List<Matrix>();
                for (int i = 0; i < sensors.Count; i++)
                {
                    Sensor s = sensors[i];
                    if (s.Hit)
                    {
                        ret.Add(Matrix.CreateTranslation(s.Result));
                    }
                }
                return ret;
            }
        }

        /// <summary>
        /// The spin comes before the base transform, so it turns the model about its own vertical
        /// axis without changing Orientation.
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

        public List<IEntity> Spawn()
        {
            return toSpawn;
        }

        /// <summary>
        /// Keeps the current target unless a random pick reports a higher GetThreat. A dead target
        /// is dropped first, so any pick replaces it.
        /// </summary>
        public void AI(List<IEntity> entities)
        {
            if (entities.Count == 0)
            {
                return;
            }
            IEntity t = target as IEntity;
            if (t != null && t.IsDead)
            {
                target = null;
                t = null;
            }
            int rand = XNAHelper.Random(0, entities.Count);
            IEntity newTarget = entities[rand];
            if (t == null || (newTarget.GetThreat(position) > t.GetThreat(position)))
            {
                target = newTarget;
            }
        }

        /// <summary>
        /// Always 0, so other entities never rank this one above a threat that reports a positive
        /// value.
        /// </summary>
        public float GetThreat(Vector3 position)
        {
            return 0;
        }

        public void ReportDeath(IEntity who, float value)
        {
            if (parent != null)
            {
                parent.ReportDeath(who, value);
            }
        }
    }
}
