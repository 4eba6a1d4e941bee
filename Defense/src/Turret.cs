/*
 * A static laser turret that stands on the height map, picks targets within 300 units and hits
 * them with an instant laser along its gun sensor. AI checks or replaces the target, calls Fire,
 * which sets isShooting when cannonTimer has expired, then aims the gun sensor from the turret
 * bone, works out how long the drawn beam is, and applies the damage and effects before clearing
 * isShooting. Update decays the timers, turns the turret bones toward the target and marks the
 * turret dead once energy is zero. Threat rises with firing and with reported hits, and GetThreat
 * divides it by distance, which EnemyMortar.AI uses to choose what to attack.
 */
#region Using Statements
using System;
using System.Collections.Generic;
using ZalteRo;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
#endregion

namespace Defense {
    public class Turret: RigidBody, IRenderable, IEntity, IRigidBody, IPhysical, ILocatable, ICollidable {
        /// <summary>
        /// Damage per laser hit; it also scales the beam width, the dent radius and the threat
        /// gained.
        /// </summary>
        public float strength = 1;
        /// <summary>
        /// ReceiveDamage keeps energy between 0 and maxEnergy.
        /// </summary>
        public float energy = 10, maxEnergy = 10;
        /// <summary>
        /// Minimum number of seconds between shots.
        /// </summary>
        public float cannonRate = 0.3f;

        float baseThreat = 500;

        public static IEntity Create(ArticulatedModel model) {
            return new Turret(model);
        }

        ArticulatedModel model;
        List<ArticulatedBone> bones;
        /// <summary>
        /// Local rotation applied to every bone whose name contains "Turret".
        /// </summary>
        Matrix turretTarget = Matrix.Identity;

        ILocatable target;
        float cannonTimer;
        /// <summary>
        /// Extra threat on top of baseThreat; it rises with firing and reported hits and falls by
        /// 50 per second.
        /// </summary>
        float threat;
        /// <summary>
        /// Set by Fire and read and cleared later in the same AI call.
        /// </summary>
        bool isShooting;
        /// <summary>
        /// Counts down from laserShowDuration after each shot, and RenderLaser draws the beam while
        /// it is positive.
        /// </summary>
        float laserShowTimer;
        float laserShowLength;
        float laserShowDuration = 0.2f;
        Matrix laserShowSource = Matrix.Identity;
        ArticulatedModel laserModel;
        ArticulatedBone turretBone;
        float flash;
        Sensor groundSensor = new Sensor();
        Sensor gunSensor = new Sensor();
        IEntity parent;
        bool isDead;
        List<IEntity> toSpawn = new List<IEntity>();

        /// <summary>
        /// The constructor looks for a bone named exactly "Turret", and if there are several, the
        /// last one wins. The gun sensor sits 14 up, points backward and reaches 1000. With radius
        /// 10, the ground sensor starts at 20 and reaches 25 downward.
        /// </summary>
        public Turret(ArticulatedModel model) {
            this.model = model;
            bones = model.CopyBones();

            for (int i = 0; i < bones.Count; i++) {
                ArticulatedBone bone = bones[i];

                if (bone.Name == "Turret") {
                    turretBone = bone;
                }
            }

            radius = 10;
            isStatic = true;

            gunSensor = new Sensor();
            gunSensor.Position = new Vector3(0, 14, 0);
            gunSensor.Direction = Vector3.Backward;
            gunSensor.Range = 1000;
            sensors.Add(gunSensor);

            groundSensor = new Sensor();
            groundSensor.Position = new Vector3(0, radius * 2, 0);
            groundSensor.Direction = Vector3.Down;
            groundSensor.Range = radius * 2.5f;
            sensors.Add(groundSensor);
            laserModel = EntityFactory.Instance.GetModel("Laser");
        }

        public void Init(GraphicsDevice device) {
        }

        /// <summary>
        /// Targets of type EnemySpawn are not damaged. On every hit on one of the listed enemy
        /// types, not only on a kill, the turret credits itself with strength*10 through
        /// ReportDeath.
        /// </summary>
        public void CauseDamage(IEntity target) {
            if (target != null && !(target is EnemySpawn)) {
                target.ReceiveDamage(this, strength);

                if (target is Enemy || target is EnemySpinner || target is EnemyFlammer || target is EnemySkull ||
                    target is EnemyBoss1 || target is EnemyMortar || target is EnemyBoss2 || target is EnemyBoss3 || target is EnemyFinalBoss) {
                    ReportDeath(target, strength * 10.0f);
                }
            }
        }

        public void ReceiveDamage(IEntity source, float amount) {
            // Non-negative damage from weapons, vehicles, turrets or the turret itself is ignored.
            // Negative amounts always pass, so a Vehicle sending -3 adds 3 energy, capped at
            // maxEnergy.
            if (amount >= 0 && (source is Weapon || source is Vehicle || source is Turret || source == this)) {
                return;
            }

            flash = 1;

            this.energy -= amount;

            if (this.energy < 0) {
                this.energy = 0;
            }

            if (this.energy > maxEnergy) {
                this.energy = maxEnergy;
            }
        }

        public float Flash {
            get {
                return flash;
            }
        }

        public List<IEntity> Spawn() {
            return toSpawn;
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

        public override void Update(float time) {
            flash -= time * 2;

            if (flash < 0) {
                flash = 0;
            }

            // Decays only while threat is positive, so it can end slightly below zero.
            if (threat > 0) {
                threat -= time * 50;
            }

            if (cannonTimer > 0) {
                cannonTimer -= time;
            }

            laserShowTimer -= time;

            if (laserShowTimer < 0) {
                laserShowTimer = 0;
            }

            // While energy is zero, the turret is marked dead and the explosion sound and
            // particles are started.
            if (energy <= 0) {
                isDead = true;
                DravaDorAudio.Play("explosion");

                DynamicParticleDescriptor d = new DynamicParticleDescriptor(ParticleEmitter.Evaporating, new Vector3(0.6f, 0.5f, 0.5f), 0, 0, 12, true, 60, 0.75f);
                MainScreen.dynamicParticles.Add(null, position, orientation, d.speed, 250, d);

                d = new DynamicParticleDescriptor(ParticleEmitter.Cone, new Vector3(0.6f, 0.5f, 0.5f), 0, 0, 12, true, 60, 0.5f);
                MainScreen.dynamicParticles.Add(null, position, orientation, d.speed, 250, d);
            }

            // Builds a horizontal facing toward the target in the turret's frame, with the X
            // offset negated, before turretTarget is set.
            if (target != null) {
                Vector3 targetPosition = Vector3.Normalize(new Vector3(-(target.Position.X - position.X),
                    0, target.Position.Z - position.Z));

                targetPosition = Vector3.Transform(targetPosition, orientation);

                turretTarget.Backward = Vector3.Normalize(new Vector3(targetPosition.X, 0, targetPosition.Z));
                turretTarget.Up = Vector3.Up;
                turretTarget.Right = Vector3.Cross(turretTarget.Backward, turretTarget.Up);
            }

            // The base update runs after turretTarget is set, and the bones take the new rotation
            // afterwards.
            base.Update(time);

            for (int i = 0; i < bones.Count; i++) {
                ArticulatedBone bone = bones[i];

                if (bone.Name.Contains("Turret")) {
                    bone.Set(turretTarget);
                }
            }
        }

        public override void UpdateCollisionVolumes(int queryID) {
            base.UpdateCollisionVolumes(queryID);
            boundingSphere.Center += orientation.Up * radius;
        }

        protected override void UpdatePosition(float time) {
            // While standing on an EnemyBoss2, the turret skips the position update entirely.
            if (groundSensor.Who is EnemyBoss2) {
                return;
            }

            // Only height-map hits from sensors other than the gun sensor go into the average
            // height.
            if (groundSensor.Hit) {
                int cnt = 0;
                float y = 0;

                for (int i = 0; i < sensors.Count; i++) {
                    Sensor sensor = (Sensor)sensors[i];

                    if (sensor.Hit && sensor.Who is HeightMapEnvironment && sensor != gunSensor) {
                        y += sensor.Result.Y;
                        cnt++;
                    }
                }

                velocity.Y = 0;
                // cnt is at least 1 only if the ground sensor hit the height map; if the hit was
                // another object, cnt stays 0 and the turret keeps its height.
                if (cnt > 0) {
                    position.Y = y / cnt;
                }
            }
            else {
                // With no ground under it, energy is set to zero, so the next Update destroys the
                // turret.
                energy = 0;
            }

            base.UpdatePosition(time);
        }

        /// <summary>
        /// Alpha is timer/duration*4 capped at 1, so the beam is fully visible for the first 0.15 s
        /// of its 0.2 s and fades over the last 0.05 s. The beam is 3 + strength*0.25 wide and
        /// laserShowLength long.
        /// </summary>
        public void RenderLaser(GraphicsDevice device, Effect effect, BoundingFrustum frustum) {
            if (laserShowTimer > 0) {
                effect.Parameters["Alpha"].SetValue(Math.Min(laserShowTimer / laserShowDuration * 4.0f, 1));
                effect.Parameters["matWorld"].SetValue(Matrix.CreateScale((3 + strength * 0.25f), (3 + strength * 0.25f), laserShowLength) * laserShowSource);
                laserModel.Render(device, effect, frustum);
                effect.Parameters["Alpha"].SetValue(1);
            }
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

        public List<Matrix> Markers {
            get {
                List<Matrix> ret = new List<Matrix>();

                for (int i = 0; i < sensors.Count; i++) {
                    Sensor sensor = (Sensor)sensors[i];

                    if (sensor.Hit) {
                        ret.Add(Matrix.CreateTranslation(sensor.Result));
                    }
                }

                return ret;
            }
        }

        /// <summary>
        /// A dead target, or one more than 300 away, is dropped. A random entity within 300 is then
        /// tried as a replacement; Mortar targets are never kept, and Enemy or EnemySkull targets
        /// at least 280 from the world origin are dropped.
        /// </summary>
        public void AI(List<IEntity> entities) {
            toSpawn.Clear();
            IEntity targetEntity = target as IEntity;
            if (targetEntity != null) {
                if (targetEntity.IsDead || Vector3.Distance(target.Position, position) > 300) {
                    target = null;
                    targetEntity = null;
                }
            }

            if (targetEntity == null && entities.Count > 0) {
                int loc = XNAHelper.Random(0, entities.Count);
                if (Vector3.Distance(entities[loc].Position, position) <= 300) {
                    target = entities[loc];
                }
            }

            if (target is Mortar) {
                target = null;
                targetEntity = null;
            }

            if (target is Enemy || target is EnemySkull) {
                if (target.Position.Length() >= 280.0f) {
                    target = null;
                    targetEntity = null;
                }
            }

            if (target == null) {
                return;
            }

            // Fire only arms the shot, and the code below only deals damage when isShooting was
            // set.
            if (Vector3.Distance(target.Position, position) <= 300) {
                Fire();
            }

            // The gun sensor is aimed along the current turret bone, and the beam source is the
            // bone pose, offset to the sensor height, in world space.
            gunSensor.Direction = Vector3.Normalize(turretBone.GetBone(-1).Backward);
            laserShowSource = turretBone.GetBone(-1) * Matrix.CreateTranslation(gunSensor.Position) * WorldTransformation;
            laserShowLength = gunSensor.Range;

            // With position p and unit direction d, the distance along the ray to the 300-radius
            // sphere around the world origin is -(p·d) + sqrt(300² - (|p|² - (p·d)²)). At p =
            // origin this gives 300.
            Vector3 turretTargetVec = Vector3.Normalize((turretBone.GetBone(-1) * WorldTransformation).Backward);
            Vector3 diffToPosition = position;

            float positionLenSq = diffToPosition.LengthSquared();
            float positionDotTargetVec = Vector3.Dot(diffToPosition, turretTargetVec);

            float implicitDistance = 300 * 300 - (positionLenSq - positionDotTargetVec * positionDotTargetVec);
            // If the value under the root is negative, the ray misses the sphere, so the full
            // sensor range of 1000 is used.
            if (implicitDistance < 0) {
                laserShowLength = gunSensor.Range;
            }
            else {
                laserShowLength = -(positionDotTargetVec - (float)Math.Sqrt(implicitDistance));
            }

            // The beam stops at whatever the gun sensor hit, if that is closer.
            if (gunSensor.Hit && gunSensor.Distance < laserShowLength) {
                laserShowLength = gunSensor.Distance;
            }

            if (isShooting) {
                laserShowTimer = laserShowDuration;
            }

            if (gunSensor.Hit && isShooting) {
                if (gunSensor.Distance < laserShowLength) {
                    laserShowLength = gunSensor.Distance;
                }

                // A laser hit on the ground makes a small dent of radius 10*strength, and dust is
                // added only within 295 of the origin.
                if (gunSensor.Who is HeightMapEnvironment) {
                    Vector3 pos = Vector3.Transform(Vector3.Zero, laserShowSource) + turretTargetVec * laserShowLength;
                    MainScreen.snowfield.AddModifier(new HeightModifier(pos, -0.05f, 10 * strength));

                    if (MainScreen.dynamicParticles != null && pos.Length() < 295.0f) {
                        DynamicParticleDescriptor d = new DynamicParticleDescriptor(ParticleEmitter.Evaporating, Vector3.One * 0.85f, 0, 1, 8, true, 100 + 5 * strength, 1);
                        MainScreen.dynamicParticles.Add(null, pos, orientation, d.speed, 25, d);
                    }
                }
            }

            // Adds sparks at the end of the beam and damages whatever the gun sensor hit. A hit
            // that is not an IEntity becomes null, which CauseDamage ignores.
            if (isShooting) {
                DynamicParticleDescriptor d = new DynamicParticleDescriptor(ParticleEmitter.Evaporating, Vector3.One * 0.95f, 0, 2, 12, true, 150, 0.25f);
                MainScreen.dynamicParticlesAdditive.Add(null, Vector3.Transform(Vector3.Zero, laserShowSource) + turretTargetVec * laserShowLength, Matrix.Identity, d.speed, 15, d);

                CauseDamage(gunSensor.Who as IEntity);
            }

            // Cleared so that each shot is handled once.
            isShooting = false;
        }

        /// <summary>
        /// Fires only when cannonTimer has run out. Each shot adds 10*strength threat and restarts
        /// the timer at cannonRate.
        /// </summary>
        private void Fire() {
            if (cannonTimer <= 0) {
                threat += 10 * strength;
                cannonTimer = cannonRate;
                isShooting = true;
            }
        }

        /// <summary>
        /// Returns (500 + threat) / distance, with the distance floored at 1. With threat 0, a
        /// distance of 100 gives 5, and any distance of 1 or less gives 500.
        /// </summary>
        public float GetThreat(Vector3 position) {
            float distance = (Vector3.Distance(this.position, position));

            if (distance < 1) {
                distance = 1;
            }

            return (baseThreat + threat) / distance;
        }

        /// <summary>
        /// Adds the full value to this turret's threat and passes half of it to the parent.
        /// </summary>
        public void ReportDeath(IEntity who, float value) {
            threat += value;

            if (parent != null) {
                parent.ReportDeath(who, value * 0.5f);
            }
        }
    }
}
