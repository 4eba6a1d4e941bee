/*
 * Runs a ground enemy that falls in, keeps 150 to 200 units from a chosen target, and on a
 * repeating charge cycle lobs four mortar shots at it. AI picks the target and, once chargeTimer
 * reaches chargeRate, fills toSpawn with the shots and switches to Throwing. Update then swings
 * the arms out and back, counts charge time, steers, resolves contacts and moves the body. New
 * entities are handed over through Spawn, which returns the same list that AI clears on its next
 * call while alive, so it must be read between AI calls. ReceiveDamage ends the enemy by filling
 * that list with five drops instead.
 */
using System;
using System.Collections.Generic;

using ZalteRo;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;

namespace Defense
{
    public class EnemyFinalBoss : RigidBody, IRenderable, IEntity, IRigidBody
    {
        /// <summary>
        /// The attack cycle. Charging counts up chargeTimer until AI fires and sets Throwing.
        /// Throwing swings the arms out fast, and ThrowReturn swings them back slowly before going
        /// back to Charging.
        /// </summary>
        enum Mode
        {
            Charging,
            Throwing,
            ThrowReturn
        }
        private ArticulatedModel model;
        /// <summary>
        /// Bones posed each Update (the arms follow throwTimer) and handed to the model in Render.
        /// </summary>
        private List<ArticulatedBone> bones;
        private ILocatable target = new Location();
        private Sensor groundSensor = new Sensor();

        /// <summary>
        /// Starts at 0, so the first Update at once rolls a new duration and flips slideDir from 1
        /// to -1.
        /// </summary>
        private float slideTimer = 0;
        /// <summary>
        /// Running clock that sets the phase of the heading wobble in Update.
        /// </summary>
        private float totalTime = 0;
        private Mode currentMode = Mode.Charging;
        /// <summary>
        /// Arm swing amount: it rises to throwTRate while Throwing and falls back to 0 while in
        /// ThrowReturn, and it also sets the arm bone angle.
        /// </summary>
        private float throwTimer = 0;
        /// <summary>
        /// Seconds spent in Charging since the last volley. AI compares it with chargeRate, and the
        /// charge particles grow with it.
        /// </summary>
        private float chargeTimer = 0;
        /// <summary>
        /// Rolled each time the arms return to Charging, with a 25% chance of true. It tints the
        /// charge particles and marks the next volley's shots as ice.
        /// </summary>
        private bool throwingIce = false;

        /// <summary>
        /// Set to 1 by each hit and decayed by 2 per second in Update, so it fades to 0 in 0.5 s;
        /// read through Flash.
        /// </summary>
        private float flash = 0;
        
        private IEntity parent = null;
        private bool isDead = false;

        /// <summary>
        /// Entities to hand to the caller through Spawn: mortar shots from AI, or drops on death.
        /// </summary>
        private List<IEntity> toSpawn = new List<IEntity>();

        public float energy = 25;
        public float score = 500;

        /// <summary>
        /// Strafe sign, +1 or -1, flipped each time slideTimer runs out.
        /// </summary>
        private float slideDir = 1;
        /// <summary>
        /// True until the first ground contact. Until then UpdatePosition leaves the height alone,
        /// so the body falls under its velocity.
        /// </summary>
        private bool firstDrop = true;
        /// <summary>
        /// Peak of throwTimer. Rising at 5 per second takes 0.1 s, and falling at 0.5 per second
        /// takes 1 s.
        /// </summary>
        private float throwTRate = 0.5f;
        /// <summary>
        /// Charge time needed before the first volley; AI rerolls it after each volley.
        /// </summary>
        private float chargeRate = 3;
        public EnemyFinalBoss(ArticulatedModel model)
        {
            this.model = model;
            bones = model.CopyBones();

            radius = 30;
            score = 500f;

            groundSensor = new Sensor();
            // The sensor starts radius * 2 up (60 at radius 30) and looks down for radius * 2.5
            // (75), so it reaches 15 below the body's origin.
            groundSensor.Position = new Vector3(0, radius * 2, 0);
            groundSensor.Direction = Vector3.Down;
            groundSensor.Range = radius * 2.5f;
            sensors.Add(groundSensor);
        }

        public static IEntity Create(ArticulatedModel model)
        {
            return new EnemyFinalBoss(model);
        }

        public void Init(GraphicsDevice device)
        {
        }

        public void CauseDamage(IEntity target)
        {
            
        }

        /// <summary>
        /// Energy and flash change on every hit, even after death. The death branch runs once,
        /// guarded by isDead.
        /// </summary>
        public void ReceiveDamage(IEntity source, float amount)
        {
            
            energy -= amount;
            flash = 1;
            if (energy <= 0 && !isDead)
            {
                // Clearing first drops any mortar shots still waiting, so the list holds only the
                // five drops.
                toSpawn.Clear();
                for (int i = 0; i < 5; i++)
                {
                    Drop d = EntityFactory.Instance.Get("Drop") as Drop;
                    // Each drop is offset in X and Z by random values bounded by 0 and 2 * radius
                    // (60 at radius 30).
                    d.Position = position + new Vector3(XNAHelper.Random(0f, 2f * radius, 1f), 0, XNAHelper.Random(0f, 2f * radius, 1f));
                    // Cases 0 to 6 each set one bonus on the drop. Any other value falls to
                    // default, which heals like case 6.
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
                // Once dead, AI stops clearing toSpawn, so the drops stay in the list for the
                // caller to read through Spawn.
                IsDead = true;
                DravaDorAudio.Play("explosion");
                DynamicParticleDescriptor desc = new DynamicParticleDescriptor(ParticleEmitter.PointToSphereAdditive, new Vector3(0.6f, 0.5f, 0.5f), 0, 0, 12f, true, 60f, .75f);
                MainScreen.dynamicParticles.Add(null, Position, Orientation, desc.speed, 250, desc);
                desc = new DynamicParticleDescriptor(ParticleEmitter.PointToSphere, new Vector3(0.6f, 0.5f, 0.5f), 0, 0, 12f, true, 180f, .5f);
                MainScreen.dynamicParticles.Add(null, Position, Orientation, desc.speed, 250, desc);
                // The kill and its score go back to whoever dealt the killing hit, when it is
                // known.
                if(source != null)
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

        /// <summary>
        /// Order matters here: mode timers, the landing effect, steering accelerations, contact
        /// clipping of force and velocity, integration, clearing the force, then turning, arm pose
        /// and charge particles.
        /// </summary>
        public override void Update(float time)
        {
            totalTime += time;

            flash -= time * 2;
            if (flash < 0)
            {
                flash = 0;
            }

            switch (currentMode)
            {
                case Mode.Charging:
                    //charge time
                    chargeTimer += time;
                    break;
                case Mode.Throwing://launch attack
                    // With throwTRate 0.5 this reaches the peak in 0.1 s. It is then clamped so
                    // the return starts from exactly 0.5.
                    throwTimer += time * 5;
                    if (throwTimer > throwTRate)
                    {
                        throwTimer = throwTRate;
                        currentMode = Mode.ThrowReturn;
                    }
                    break;
                case Mode.ThrowReturn://go back
                    // The return takes 1 s from 0.5. Reaching 0 restarts charging with chargeTimer
                    // reset and a fresh ice roll.
                    throwTimer -= time * 0.5f;
                    if (throwTimer <= 0)
                    {
                        throwTimer = 0;
                        currentMode = Mode.Charging;
                        chargeTimer = 0;
                        if (XNAHelper.Random() < 0.25f)
                        {
                            throwingIce = true;
                        }
                        else
                        {
                            throwingIce = false;
                        }
                    }
                    break;
            }

            // The landing effect fires on the first frame the sensor sees ground or the body is at
            // or below height 0.
            if (groundSensor.Hit || position.Y <= 0)
            {
                if (firstDrop)
                {
                    // Dents the snowfield around the impact, sized radius * 3 + energy * 0.25
                    // (96.25 at radius 30 and energy 25).
                    MainScreen.snowfield.AddModifier(new HeightModifier(position, -0.1f, radius * 3 + energy * 0.25f));
                    DynamicParticleDescriptor desc = new DynamicParticleDescriptor(ParticleEmitter.PointToSphereAdditive, Vector3.One * 0.85f, 0, 1, 8, true, 100 + energy, 1);
                    MainScreen.dynamicParticles.Add(null, Position, Orientation, desc.speed, 250, desc);
                    desc = new DynamicParticleDescriptor(ParticleEmitter.PointToSphere, Vector3.One * 0.85f, 0, 1, 8, true, 100 + energy, 1);
                    MainScreen.dynamicParticles.Add(null, boundingSphere.Center, Orientation, desc.speed, 250, desc);
                    firstDrop = false;
                }
            }

            Matrix desiredTransform = Matrix.Identity;
            // The heading is built only when the target differs in X or Z, since normalizing a
            // zero vector would fail. With no usable target, desiredTransform stays Identity and
            // the turn below heads toward world +Z.
            if (target != null && (target.Position.X != position.X || target.Position.Z != position.Z))
            {
                desiredTransform.Backward = Vector3.Normalize(new Vector3(target.Position.X - position.X, 0, target.Position.Z - position.Z));
                desiredTransform.Up = Vector3.Up;
                desiredTransform.Right = Vector3.Cross(desiredTransform.Backward, desiredTransform.Up);
                // A wobble turning at up to 0.11 rad a second with a period of about 12.6
                // seconds, on top of the turn toward the target.
                orientation = Matrix.CreateRotationY((float)(0.11f * Math.Cos(totalTime * 0.5f)) * time) * orientation;
            }
            // slideTimer is a countdown of 2 to 6 seconds that flips the strafe direction each time
            // it expires.
            slideTimer -= time;
            if (slideTimer < 0)
            {
                slideTimer = XNAHelper.Random(2f, 6f);
                slideDir *= -1;
            }
            if (target != null)
            {
                float dist = Vector3.Distance(position, target.Position);
                // Orientation.Backward is the facing the turn step drives toward the target, so
                // -45 along it backs away and +45 closes in. Both are applied only while speed is
                // under 45.
                if (dist < 150)//too close, back away
                {
                    if (velocity.Length() < 45)
                    {
                        ApplyAcceleration(Orientation.Backward * -45);
                    }
                }
                else if (dist > 200)//too far, close in
                {
                    if (velocity.Length() < 45)
                    {
                        ApplyAcceleration(Orientation.Backward * 45);
                    }
                }
                else//good distance, apply slight strafing
                {
                    // Strafing has no speed check, so it pushes every frame while the distance is
                    // between 150 and 200.
                    ApplyAcceleration(Orientation.Right * 45 * slideDir);
                }
            }

            //prepare and process forces and torques
            for (int i = 0; i < contactPoints.Count; i++)
            {
                ContactPoint other = contactPoints[i];

                // Ground contacts are skipped here; height is handled by the ground sensor in
                // UpdatePosition.
                if (other.Who is HeightMapEnvironment)
                {

                }
                else
                {
                    // Removes only the part of the force pushing into the contact surface, so the
                    // body can still slide along it.
                    if (Vector3.Dot(force, other.Normal) < 0)
                    {
                        Vector3 toModify = other.Normal * Vector3.Dot(force, other.Normal);
                        force -= toModify;
                    }

                    // Likewise removes only the velocity moving into the surface, then pushes the
                    // body out of any overlap.
                    if (Vector3.Dot(velocity, other.Normal) < 0)
                    {
                        Vector3 toModify = other.Normal * Vector3.Dot(velocity, other.Normal);
                        velocity -= toModify;
                    }

                    AdjustContactPenetration(other);
                }
            }

            // Both use the force clipped above, so clearing it has to wait until after them.
            UpdateVelocity(time);
            UpdatePosition(time);
            
            //now that we have used the force, we don't need it anymore
            force = Vector3.Zero;
            torque = Vector3.Zero;

            // Maps the angle to the wanted heading onto 0 (aligned) through 1 (opposite). Above
            // 0.01 the turn runs at full speed, π rad/s. Below that it scales down: with a cosine
            // of 0.99, dot is 0.005, which gives 0.5, or π/2 rad/s, so the turn eases in without
            // overshooting.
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

            // The sign picks the shorter way round. It depends on which side of the wanted heading
            // the current facing lies.
            if (Vector3.Dot(orientation.Backward, desiredTransform.Right) < 0)
            {
                dir = -1;
            }
            orientation *= Matrix.CreateFromAxisAngle(orientation.Up, MathHelper.Pi * dot * dir * time);
            for (int i = 0; i < bones.Count; i++)
            {
                ArticulatedBone bone = bones[i];
                if (bone.Name.StartsWith("Arm"))
                {
                    // Each "Arm" bone tilts about its own right axis by up to 0.75 rad at the peak
                    // throwTimer of 0.5.
                    bone.Set(Matrix.CreateFromAxisAngle(bone.Transformation.Right, -throwTimer * 1.5f));
                }
            }
            if (currentMode == Mode.Charging)
            {
                DynamicParticleDescriptor desc;
                if (throwingIce)
                {
                    desc = new DynamicParticleDescriptor(ParticleEmitter.PointToSphere, Vector3.Normalize(Vector3.Backward + XNAHelper.RandomVector3() * 0.2f + Vector3.One * 0.5f), 0, 1, 8 * chargeTimer, true, 45f * chargeTimer, 0.5f);
                }
                else
                {
                    desc = new DynamicParticleDescriptor(ParticleEmitter.PointToSphere, Vector3.One, 0, 2, 8 * chargeTimer, true, 40f * chargeTimer, 0.5f);
                }
                // Particles come from the same point the mortar shots launch from. The count is
                // (int)(5 * chargeTimer), so none appear before 0.2 s, and 10 appear at 2 s.
                MainScreen.dynamicParticlesAdditive.Add(null, Position + Vector3.Up * 46 + Orientation.Backward * 36, Orientation, desc.speed, (int)(5 * chargeTimer), desc);
            }
        }

        /// <summary>
        /// Adds grip and braking on top of the base integration before it runs.
        /// </summary>
        protected override void UpdateVelocity(float time)
        {
            if (groundSensor.Hit)
            {
                // On the ground the sideways speed is bled off gradually, scaled by time, not
                // removed at once.
                Vector3 toRemove = orientation.Right * Vector3.Dot(orientation.Right, velocity);
                velocity -= toRemove * time;
            }
            if (force.LengthSquared() > 0)
            {
                if (Vector3.Dot(velocity, force) < 0)
                {
                    // When the force opposes the motion, toRemove points against the force.
                    // Subtracting its unit vector adds 10 units per second squared along the
                    // force, which helps reversals such as the back-away push.
                    Vector3 toRemove = force * Vector3.Dot(velocity, force);
                    velocity -= Vector3.Normalize(toRemove) * time * 10;
                }
            }
            // Caps upward speed at 10 so contact push-outs can't launch the body.
            if (velocity.Y > 10)
            {
                velocity = new Vector3(velocity.X, 10, velocity.Z);
            }
            base.UpdateVelocity(time);
        }

        protected override void UpdatePosition(float time)
        {
            if (!firstDrop)
            {
                if (groundSensor.Hit)
                {
                    // With only the ground sensor counted, hits is 1. The body snaps to the
                    // sensor's hit height and loses vertical speed.
                    int hits = 0;
                    position.Y = 0;
                    position.Y += groundSensor.Result.Y;
                    hits++;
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

            // Raises the sphere by radius along the body's up axis, so it rests on the origin as a
            // base, not around it.
            boundingSphere.Center += orientation.Up * radius;
            boundingSphere.Radius = radius;
        }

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
        /// One translation per sensor that currently hits, placed at its hit point.
        /// </summary>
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
        /// Returns the live list, not a copy. AI clears it on its next call while alive.
        /// </summary>
        public List<IEntity> Spawn()
        {
            return toSpawn;
        }

        /// <summary>
        /// Each call keeps the current target unless a random pick reports a higher GetThreat. A
        /// dead target is dropped first, so any pick replaces it.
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
            if (target == null)
            {
                return;
            }
            if (!isDead)
            {
                toSpawn.Clear();
                // Firing resets chargeTimer, but Update only counts charge time again once
                // ThrowReturn has finished.
                if (chargeTimer >= chargeRate)
                {
                    chargeTimer = 0;
                    currentMode = Mode.Throwing;
                    throwTimer = 0;
                    //throw an attack off!
                    for (int i = 0; i < 4; i++)
                    {
                        Mortar m = EntityFactory.Instance.Get("MortarShot", this) as Mortar;
                        Vector3 offset = XNAHelper.RandomVector3();
                        float elevSpeed = 250;
                        if (target != null)
                        {
                            Vector3 diff = target.Position - position;
                            elevSpeed = XNAHelper.Random(125f, 250f) + diff.Length() * 0.75f;
                            // Shot 0 aims straight at the target, and each later shot adds a
                            // random sideways part of length i, spreading the volley wider.
                            offset = 5 * Vector3.Normalize(diff) + Vector3.Normalize(offset) * i;
                        }
                        offset.Y = 0;
                        // Shots start at the same point the charge particles come from: 46 up and
                        // 36 along the facing.
                        m.Position = Position + Vector3.Up * 46 + Orientation.Backward * 36;
                        m.Orientation = Orientation;
                        // Horizontal speed is always 200. The upward part is 125 to 250 plus 0.75
                        // of the distance: at 200 units away, that is 275 to 400.
                        m.Velocity = Vector3.Up * elevSpeed + Vector3.Normalize(offset) * 200;
                        // Shot size and energy use the chargeRate just waited out, so a 3 s charge
                        // gives 24, before it is rerolled below.
                        m.energy = 8 * chargeRate;
                        m.Radius = 8 * chargeRate;
                        m.score = 100;
                        if (throwingIce)
                        {
                            m.IsIce = true;
                        }
                        toSpawn.Add(m);
                    }
                    // The next wait is between 1.5 and 3.5 s.
                    chargeRate = 1.5f + XNAHelper.Random(0f, 2f);
                }
            }
        }

        /// <summary>
        /// Always 0, so other entities never pick this one over a threat that reports a positive
        /// value.
        /// </summary>
        public float GetThreat(Vector3 position)
        {
            return 0;
        }

        /// <summary>
        /// Forwards kill reports up to the parent, if set. Otherwise they stop here.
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
