/*
 * An enemy rigid body that falls until it touches the ground, marks the landing with a snowfield
 * dent and dust, then becomes static and keeps turning to face a target while lobbing mortar shots
 * at it. AI re-evaluates the target on each call and, whenever hitTimer has run out, queues a
 * "MortarShot" in toSpawn, which callers collect through Spawn. Update runs the physics step: it
 * strips the parts of force and velocity that push into contacts, damps horizontal motion and
 * rotates the body about its up axis toward the target. ReceiveDamage lowers energy and, the first
 * time energy reaches zero, may queue a random Drop, plays the explosion and credits the damage
 * source with score. AI and ReceiveDamage share toSpawn, and each clears it before adding.
 */
#region Using Statements
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using ZalteRo;
using Microsoft.Xna.Framework.Graphics;
#endregion

namespace Defense {
    public class EnemyMortar: RigidBody, IRenderable, IEntity, IRigidBody, IPhysical, ILocatable, ICollidable {
        ArticulatedModel model;
        List<ArticulatedBone> bones;
        /// <summary>
        /// Hit highlight: set to 1 by ReceiveDamage and lowered by 2 per second in Update until it
        /// reaches 0.
        /// </summary>
        float flash;
        IEntity parent;
        bool isDead;
        /// <summary>
        /// Starts as a plain Location, not an IEntity, so the first AI call that has entities
        /// replaces it with one of them.
        /// </summary>
        ILocatable target = new Location();
        Sensor groundSensor = new Sensor();
        /// <summary>
        /// Entities created this frame, such as a shot from AI or a drop from ReceiveDamage.
        /// </summary>
        List<IEntity> toSpawn = new List<IEntity>();
        public float energy = 25;
        public float score = 1000;
        /// <summary>
        /// Stays true until the first ground contact; before that, UpdatePosition does not clamp
        /// the height.
        /// </summary>
        bool firstDrop = true;
        /// <summary>
        /// Seconds until the next shot: the first shot waits 3 seconds, and later shots wait
        /// hitRate seconds.
        /// </summary>
        float hitTimer = 3;
        float hitRate = 2;

        /// <summary>
        /// The bones are copied so that each mortar has its own pose. With radius 20, the ground
        /// sensor starts 40 above the origin, points down and reaches 50, so it detects ground up
        /// to 10 below the body's origin.
        /// </summary>
        public EnemyMortar(ArticulatedModel model) {
            this.model = model;
            bones = model.CopyBones();
            radius = 20;
            score = 1000;

            groundSensor = new Sensor();
            groundSensor.Position = new Vector3(0, radius * 2, 0);
            groundSensor.Direction = Vector3.Down;
            groundSensor.Range = radius * 2.5f;
            sensors.Add(groundSensor);
        }

        public static IEntity Create(ArticulatedModel model) {
            return new EnemyMortar(model);
        }

        public void Init(GraphicsDevice device) {
        }

        public void CauseDamage(IEntity target) {
        }

        public void ReceiveDamage(IEntity source, float amount) {
            this.energy -= amount;
            this.flash = 1;

            // The isDead check limits the drop and death effects to the hit that first takes
            // energy to zero or below.
            if (this.energy <= 0 && !isDead) {
                toSpawn.Clear();

                // The drop is created only when XNAHelper.Random() returns less than 0.5.
                if (XNAHelper.Random() < 0.5f) {
                    Drop drop = (EntityFactory.Instance.Get("Drop", null) as Drop);
                    drop.Position = position;

                    // Each case from 0 to 6 sets one bonus on the drop, and any other value also
                    // heals.
                    switch (XNAHelper.Random(0, 7)) {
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

                IsDead = true;
                DravaDorAudio.Play("explosion");
                DynamicParticleDescriptor d = new DynamicParticleDescriptor(ParticleEmitter.Evaporating, new Vector3(0.6f, 0.5f, 0.5f), 0, 0, 12, true, 60, 0.75f);
                MainScreen.dynamicParticles.Add(null, position, orientation, d.speed, 250, d);

                d = new DynamicParticleDescriptor(ParticleEmitter.Cone, new Vector3(0.6f, 0.5f, 0.5f), 0, 0, 12, true, 60, 0.5f);
                MainScreen.dynamicParticles.Add(null, position, orientation, d.speed, 250, d);

                // The damage source is credited with this enemy's score through ReportDeath.
                if (source != null) {
                    source.ReportDeath(this, score);
                }
            }
        }

        public float Flash {
            get {
                return flash;
            }
        }

        public override void Update(float time) {
            flash -= time * 2;

            if (flash < 0) {
                flash = 0;
            }

            hitTimer -= time;

            // Landing counts as either a ground sensor hit or a height at or below 0.
            if (groundSensor.Hit || position.Y <= 0) {
                if (firstDrop) {
                    // The dent radius grows with the remaining energy: an undamaged mortar with
                    // energy 25 gets 3*20 + 25*0.25 = 66.25.
                    MainScreen.snowfield.AddModifier(new HeightModifier(position, -0.5f, radius * 3 + energy * 0.25f));
                    DynamicParticleDescriptor d = new DynamicParticleDescriptor(ParticleEmitter.Evaporating, Vector3.One * 0.85f, 0, 1, 8, true, 100 + energy, 1);
                    MainScreen.dynamicParticles.Add(null, position, orientation, d.speed, 250, d);

                    d = new DynamicParticleDescriptor(ParticleEmitter.Cone, Vector3.One * 0.85f, 0, 1, 8, true, 100 + energy, 1);
                    MainScreen.dynamicParticles.Add(null, boundingSphere.Center, orientation, d.speed, 250, d);

                    firstDrop = false;
                    // After landing, the mortar is marked static, and firstDrop makes sure this
                    // block runs only once.
                    IsStatic = true;
                }
            }

            // o is the wanted facing, with its backward axis pointing horizontally at the target.
            // It stays the identity when there is no target or the target has the same X and Z.
            Matrix o = Matrix.Identity;
            if (target != null && (target.Position.X != position.X || target.Position.Z != position.Z)) {
                o.Backward = Vector3.Normalize(new Vector3(target.Position.X - position.X, 0, target.Position.Z - position.Z));
                o.Up = Vector3.Up;
                o.Right = Vector3.Cross(o.Backward, o.Up);
            }

            for (int i = 0; i < contactPoints.Count; i++) {
                ContactPoint contact = contactPoints[i];

                if (contact.Who is HeightMapEnvironment) {
                    continue;
                }

                if (contact.Who is Turret || contact.Who is Vehicle || contact.Who is Core || contact.Who is Decoy) {
                    CauseDamage(contact.Who as IEntity);
                }

                // Removes the part of the force that pushes into the contact. For example, force
                // (0,-10,0) against normal (0,1,0) gives a dot of -10, so force becomes zero.
                if (Vector3.Dot(force, contact.Normal) < 0) {
                    Vector3 n = contact.Normal * Vector3.Dot(force, contact.Normal);
                    force -= n;
                }

                // Removes the velocity component that points into the contact in the same way, so
                // the body doesn't sink into what it touches.
                if (Vector3.Dot(velocity, contact.Normal) < 0) {
                    Vector3 v = contact.Normal * Vector3.Dot(velocity, contact.Normal);
                    velocity -= v;
                }

                AdjustContactPenetration(contact);
            }

            UpdateVelocity(time);
            // Horizontal damping: each step removes the fraction `time` of the X and Z speed, so
            // at time 0.016 about 1.6% is lost.
            velocity.X -= velocity.X * time;
            velocity.Z -= velocity.Z * time;
            UpdatePosition(time);

            // Force and torque are cleared so that the next frame adds them up again from zero.
            force = Vector3.Zero;
            torque = Vector3.Zero;

            // (1 - cos)/2 is 0 when the mortar faces o and 1 when it faces away. Above 0.01 the
            // turn runs at the full π rad/s; below that it slows in proportion, so cos 0.99 gives
            // 0.005, which scales to 0.5.
            float adjDot = (1 - Vector3.Dot(orientation.Backward, o.Backward)) * 0.5f;

            if (adjDot > 0.01f) {
                adjDot = 1;
            }
            else {
                adjDot = adjDot / 0.01f;
            }

            float dir = 1;

            // The sign of the dot product with o.Right sets which way to turn.
            if (Vector3.Dot(orientation.Backward, o.Right) < 0) {
                dir = -1;
            }

            orientation *= Matrix.CreateFromAxisAngle(orientation.Up, (float)Math.PI * adjDot * dir * time);

            // Beyond 1000 units from the origin the mortar is marked dead without a drop or
            // effects.
            if (position.Length() > 1000) {
                isDead = true;
            }
        }

        /// <summary>
        /// On the ground, the sideways velocity along orientation.Right is removed, so the body
        /// can't slide sideways.
        /// </summary>
        protected override void UpdateVelocity(float time) {
            if (groundSensor.Hit) {
                Vector3 right = orientation.Right * Vector3.Dot(orientation.Right, velocity);
                velocity -= right;
            }

            base.UpdateVelocity(time);
        }

        /// <summary>
        /// Once the mortar has landed and the ground sensor hits, its height becomes the average Y
        /// of the sensor hits. Because groundSensor is in sensors, cnt is at least 1. Otherwise the
        /// height is set to 0 before velocity is applied.
        /// </summary>
        protected override void UpdatePosition(float time) {
            if (firstDrop == false) {
                if (groundSensor.Hit) {
                    int cnt = 0;
                    position.Y = 0;

                    for (int i = 0; i < sensors.Count; i++) {
                        Sensor sensor = sensors[i];

                        if (sensor.Hit) {
                            position.Y += sensor.Result.Y;
                            cnt++;
                        }
                    }

                    velocity.Y = 0;
                    position.Y = position.Y / cnt;
                }
                else {
                    if (position.Y < radius) {
                        velocity.Y = 0;
                    }

                    position.Y = 0;
                }
            }

            position += velocity * time;
        }

        /// <summary>
        /// Lifts the collision sphere by one radius along up, so it surrounds the body instead of
        /// sitting at its base.
        /// </summary>
        public override void UpdateCollisionVolumes(int queryID) {
            base.UpdateCollisionVolumes(queryID);
            boundingSphere.Center += orientation.Up * radius;
            boundingSphere.Radius = radius;
        }

        public void Render(GraphicsDevice device, Effect effect, BoundingFrustum frustum) {
            effect.Parameters["matWorld"].SetValue(WorldTransformation);
            model.SetBones(effect, null, bones);
            model.Render(device, effect, frustum);
        }

        public Vector3 Min {
            get {
                return model.Min;
            }
        }

        public Vector3 Max {
            get {
                return model.Max;
            }
        }

        public bool IsInitialized {
            get {
                return true;
            }
        }

        public ILocatable Target {
            get {
                return target;
            }
            set {
                target = value;
            }
        }

        /// <summary>
        /// One translation matrix for each sensor that currently has a hit, placed at the hit
        /// point.
        /// </summary>
        public List<Matrix> Markers {
            get {
                List<Matrix> ret = new List<Matrix>();

                for (int i = 0; i < sensors.Count; i++) {
                    Sensor sensor = sensors[i];

                    if (sensor.Hit) {
                        ret.Add(Matrix.CreateTranslation(sensor.Result));
                    }
                }

                return ret;
            }
        }

        public override Matrix WorldTransformation {
            get {
                return base.WorldTransformation;
            }
        }

        public IEntity Parent {
            get {
                return parent;
            }
            set {
                parent = value;
            }
        }

        public bool IsDead {
            get {
                return isDead;
            }
            set {
                isDead = value;
            }
        }

        public List<IEntity> Spawn() {
            return toSpawn;
        }

        /// <summary>
        /// Returns with toSpawn empty when there are no entities. A dead target is dropped, and a
        /// randomly chosen entity becomes the target if there is no entity target or if it reports
        /// a higher threat at this mortar's position.
        /// </summary>
        public void AI(List<IEntity> entities) {
            toSpawn.Clear();

            if (entities.Count == 0) {
                return;
            }

            IEntity targetEntity = target as IEntity;

            if (targetEntity != null) {
                if (targetEntity.IsDead) {
                    target = null;
                    targetEntity = null;
                }
            }

            int loc = XNAHelper.Random(0, entities.Count);
            IEntity testEntity = entities[loc];

            if (targetEntity == null || testEntity.GetThreat(position) > targetEntity.GetThreat(position)) {
                target = testEntity;
            }

            // Fires when the timer has run out. The upward speed is 150 + distance*0.5, so a
            // target 200 away gives 250. The horizontal part is 200 units along a blend of the
            // target direction and a random direction, weighted 5 to 1.
            if (hitTimer <= 0) {
                hitTimer = hitRate;

                Mortar shot = (EntityFactory.Instance.Get("MortarShot", this) as Mortar);

                Vector3 firingDirection = XNAHelper.RandomVector3();
                float elevSpeed = 250;
                if (target != null) {
                    Vector3 diff = target.Position - position;
                    elevSpeed = 150 + diff.Length() * 0.5f;
                    firingDirection = 5 * Vector3.Normalize(diff) + Vector3.Normalize(firingDirection);
                }

                // Y is flattened so that only elevSpeed sets the vertical launch speed.
                firingDirection.Y = 0;

                shot.Position = position + Vector3.Up * radius * 1.5f;
                shot.Orientation = orientation;
                shot.Velocity = Vector3.Up * elevSpeed + Vector3.Normalize(firingDirection) * 200.0f;
                // The shot strength scales with the remaining energy: 1 + 25*0.1 = 3.5 when
                // undamaged.
                shot.energy = 1.0f + energy * 0.10f;
                shot.score = 100;
                toSpawn.Add(shot);
            }
        }


        /// <summary>
        /// Always returns 0, whatever position is passed.
        /// </summary>
        public float GetThreat(Vector3 position) {
            return 0;
        }

        /// <summary>
        /// Passes the report to the parent with the value unchanged.
        /// </summary>
        public void ReportDeath(IEntity who, float value) {
            if (parent != null) {
                parent.ReportDeath(who, value);
            }
        }
    }
}
