/*
 * Simulates a short-lived mortar shell as a rigid body that is marked dead when it touches terrain
 * or a target, drops below zero height, runs out its lifespan or moves more than 1000 units from
 * the origin. Each Update counts down the lifespan and scans contact points. On impact it deforms
 * the snowfield and emits bursts. It then integrates velocity and position and leaves a smoke
 * trail. Damage runs through CauseDamage and ReceiveDamage, a kill is credited through the damage
 * source's ReportDeath, and ReportDeath calls reaching the shell pass up to its Parent.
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
    public class Mortar : RigidBody, IRenderable, IEntity
    {
        /// <summary>
        /// Aim target, starting as a default Location; read and replaced only through the Target
        /// property.
        /// </summary>
        ILocatable target = new Location();
        /// <summary>
        /// The constructor replaces this instance with a configured downward probe and registers it
        /// in the sensors list that Markers reads.
        /// </summary>
        Sensor groundSensor = new Sensor();

        ArticulatedModel model;
        List<ArticulatedBone> bones;

        /// <summary>
        /// Damage dealt by CauseDamage and an added term in the crater radius; ReceiveDamage sets
        /// it to 0.
        /// </summary>
        public float energy = 1f;

        /// <summary>
        /// When true, an impact in Update plays no explosion sound.
        /// </summary>
        public bool IsSilent = false;
        /// <summary>
        /// Ice shells raise the snowfield on impact and trail blue-tinted smoke; other shells lower
        /// it and trail white smoke.
        /// </summary>
        public bool IsIce = false;
        /// <summary>
        /// Only when true does Update integrate velocity; position is integrated either way.
        /// </summary>
        public bool IsMortarFire = true;
        /// <summary>
        /// When true, Render skips the model; the smoke trail still appears.
        /// </summary>
        public bool IsCoreLess = false;

        /// <summary>
        /// Time left before Update kills the shell through ReceiveDamage; each Update subtracts its
        /// time argument, so 2 lasts two seconds if time is in seconds.
        /// </summary>
        float lifespan = 2;
        /// <summary>
        /// Hit highlight exposed through Flash: ReceiveDamage sets it to 1 and Update decays it by
        /// 2 per unit of time, so it reaches 0 after half a unit.
        /// </summary>
        float flash = 0;
        /// <summary>
        /// Spawn returns this same list instance; it is cleared when the shell dies.
        /// </summary>
        List<IEntity> toSpawn = new List<IEntity>();
        /// <summary>
        /// Points passed to the damage source's ReportDeath when the shell is destroyed.
        /// </summary>
        public float score = 10;

        /// <summary>
        /// Owner that ReportDeath forwards to; when null, the report stops here.
        /// </summary>
        IEntity parent;
        bool isDead = false;

        /// <summary>
        /// Copies the model's bones so this shell poses its own set rather than the shared model's;
        /// with a null model the bones stay null. Radius 5 gives a scale of 5 on each axis, and the
        /// ground sensor sits at height 10 (twice the radius) and casts 12.5 downward.
        /// </summary>
        public Mortar(ArticulatedModel model)
        {
            this.model = model;
            if (model != null)
            {
                bones = model.CopyBones();
            }
            radius = 5f;

            groundSensor = new Sensor();
            groundSensor.Position = new Vector3(0, radius * 2, 0);
            groundSensor.Direction = Vector3.Down;
            groundSensor.Range = radius * 2.5f;
            sensors.Add(groundSensor);


            scale = Vector3.One * radius;
            IsImmaterial = true;
        }

        public static IEntity Create(ArticulatedModel model)
        {
            return new Mortar(model);
        }

        public void Init(GraphicsDevice device)
        {
        }

        /// <summary>
        /// Deals the current energy as damage. After ReceiveDamage the energy is 0, so a shell
        /// whose lifespan ran out earlier in the same Update hits for 0.
        /// </summary>
        public void CauseDamage(IEntity target)
        {
            if (target != null)
                target.ReceiveDamage(this, energy);
        }

        /// <summary>
        /// Any call kills the shell whatever the amount, because energy is set to 0 before the
        /// check, so the branch below always runs. The source is null when Update's lifespan expiry
        /// calls this, and then nobody is credited.
        /// </summary>
        public void ReceiveDamage(IEntity source, float amount)
        {
            energy = 0;
            flash = 1;
            if (energy <= 0)
            {
                toSpawn.Clear();
                isDead = true;

                DynamicParticleDescriptor enemyDeath = new DynamicParticleDescriptor(ParticleEmitter.RadialBurst, //particle emitter
                                                            new Vector3(0.8f, 0.8f, 0.8f), //color
                                                            0, 0, //grammar ID and left hand side
                                                            2f * 6, //speed
                                                            true, //advance
                                                            60.0f, //TTL
                                                            0.75f); //recurrence rate
                MainScreen.dynamicParticles.Add(null, position, orientation, enemyDeath.speed, 250, enemyDeath);

                if (source != null)
                {
                    source.ReportDeath(this, score);
                }
            }
        }

        public float Flash { get { return flash; } }

        public List<IEntity> Spawn()
        {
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

        /// <summary>
        /// Lifespan expiry runs first, so its zeroed energy already shapes the damage and crater of
        /// an impact in the same frame. Force and torque are cleared only after integration.
        /// </summary>
        public override void Update(float time)
        {
            lifespan -= time;
            if (lifespan < 0)
                ReceiveDamage(null, 1);

            flash -= time * 2f;
            if (flash < 0)
                flash = 0;

            // Only terrain or the listed target types set this; contacts with anything else are
            // ignored.
            bool hit = false;

            for (int i = 0; i < this.contactPoints.Count; i++)
            {
                ContactPoint point = this.contactPoints[i];

                if (point.Who is HeightMapEnvironment)
                {
                    hit = true;
                }

                // Every target contact this frame takes damage, so touching two targets damages
                // both.
                if (point.Who is Turret ||
                    point.Who is Vehicle ||
                    point.Who is Core ||
                    point.Who is Decoy)
                {
                    hit = true;
                    CauseDamage(point.Who as IEntity);
                }
            }

            // Falling below y = 0 counts as an impact even without a contact. Crater radius is 3 ×
            // radius + energy / 4: with radius 5 and energy 1 that is 15.25, or 15 once energy is
            // 0.
            if (hit || position.Y < 0)
            {
                if (this.IsIce)
                    MainScreen.snowfield.AddModifier(new HeightModifier(this.position, .15f, radius * 3f + energy * .25f));
                else
                    MainScreen.snowfield.AddModifier(new HeightModifier(this.position, -.15f, radius * 3f + energy * .25f));

                // isDead is set inside this block, so an impact only marks the shell dead when the
                // particle system exists.
                if (MainScreen.dynamicParticles != null) //apply a burst particle
                {
                    DynamicParticleDescriptor enemyDeath = new DynamicParticleDescriptor(ParticleEmitter.RadialBurst, //particle emitter
                                                                new Vector3(0.8f, 0.8f, 0.8f), //color
                                                                0, 0, //grammar ID and left hand side
                                                                2f * 6f, //speed
                                                                true, //advance
                                                                60.0f, //TTL
                                                                0.75f); //recurrence rate
                    MainScreen.dynamicParticles.Add(null, position, orientation, enemyDeath.speed, 250, enemyDeath);

                    DynamicParticleDescriptor enemyBlast = new DynamicParticleDescriptor(ParticleEmitter.RadialBurst, //emitter
                                                                new Vector3(1, 1, 1) * 0.85f,
                                                                    0, 1, //grammar IDs and left hand side
                                                                    2.0f * 4f, //speed
                                                                    true, //advance
                                                                    100 + energy, //TTL
                                                                    1f); //recurrence rate

                    // Second burst at the bounding sphere's center; its TTL grows with remaining
                    // energy.
                    MainScreen.dynamicParticles.Add(null, boundingSphere.Center, orientation, enemyBlast.speed, 250, enemyBlast);

                    isDead = true;
                    if (!IsSilent)
                    {
                        DravaDorAudio.Play("explosion");
                    }

                }
            }

            if (IsMortarFire)
            {
                UpdateVelocity(time);
            }

            UpdatePosition(time);

            // Resets the accumulated force and torque after integration so the next frame starts
            // from zero.
            force = Vector3.Zero;
            torque = Vector3.Zero;

            // Smoke trail added every frame to the additive particle list at the current position.
            DynamicParticleDescriptor smokeParticles;

            if (IsIce)
                smokeParticles = new DynamicParticleDescriptor(ParticleEmitter.RadialBurst, //particle emitter
                                                            Vector3.Normalize(Vector3.Backward + XNAHelper.RandomVector3() * 0.2f + Vector3.One * .5f), //color
                                                            0, 1, //grammar ID and left hand side
                                                            15f, //speed
                                                            true, //advance
                                                            45f, //TTL
                                                            0.5f); //recurrence rate
            else
                smokeParticles = new DynamicParticleDescriptor(ParticleEmitter.RadialBurst, //particle emitter
                                                            Vector3.One, //color
                                                            0, 2, //grammar ID and left hand side
                                                            15f, //speed
                                                            true, //advance
                                                            200f, //TTL
                                                            0.25f); //recurrence rate

            MainScreen.dynamicParticlesAdditive.Add(null, this.Position, Matrix.Identity, smokeParticles.speed, 5, smokeParticles);

            // Measures distance from the world origin, so a shell that misses everything is
            // retired once it is more than 1000 units out.
            if (position.Length() > 1000)
                isDead = true;
        }

        protected override void UpdateVelocity(float time)
        {
            base.UpdateVelocity(time);
        }

        protected override void UpdatePosition(float time)
        {
            base.UpdatePosition(time);
        }

        /// <summary>
        /// Replaces the radius the base computed with the fixed shell radius.
        /// </summary>
        public override void UpdateCollisionVolumes(int queryID)
        {
            base.UpdateCollisionVolumes(queryID);
            boundingSphere.Radius = radius;
        }

        /// <summary>
        /// Sets the world matrix, then applies this shell's own bone copy to the effect before
        /// drawing.
        /// </summary>
        public void Render(GraphicsDevice device, Effect effect, BoundingFrustum frustum)
        {
            if (!IsCoreLess)
            {
                effect.Parameters["matWorld"].SetValue(WorldTransformation);

                this.model.SetBones(effect, null, this.bones);
                this.model.Render(device, effect, frustum);
            }
        }

        public Vector3 Min
        {
            get { return (model.Min); }
        }
        public Vector3 Max
        {
            get { return (model.Max); }
        }

        public bool IsInitialized
        {
            get { return true; }
        }

        public ILocatable Target
        {
            get
            {
                return this.target;
            }
            set
            {
                this.target = value;
            }
        }

        /// <summary>
        /// Built fresh on each get: one translation matrix at the hit point of each sensor whose
        /// probe hit.
        /// </summary>
        public List<Matrix> Markers
        {
            get
            {
                List<Matrix> markers = new List<Matrix>();

                for (int i = 0; i < sensors.Count; i++)
                {
                    Sensor sensor = sensors[i];

                    if (sensor.Hit == true)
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

        public float GetThreat(Vector3 position)
        {
            return 0.0f;
        }

        /// <summary>
        /// Passes kill reports up to the parent.
        /// </summary>
        public void ReportDeath(IEntity who, float value)
        {
            if (this.parent != null)
            {
                parent.ReportDeath(who, value);
            }
        }
    }
}
