/*
 * Drives a player-controlled hover vehicle that moves over a deformable snowfield, aims a laser
 * turret, fires healing shots, and deploys turrets and decoys. ProcessInput turns controller state
 * into target orientations, cooldowns, a pending shot and a list of new entities that callers
 * collect through Spawn. Update then advances timers, handles falls, deaths and respawns, resolves
 * contacts, integrates motion, steers toward the targets and resolves the pending laser shot
 * through the gun sensor. AI recycles dead turrets and decoys into timed wait slots that cap how
 * many can be deployed. Threat builds up from firing and kills, decays over time and is read by
 * GetThreat, while ReportDeath passes half of each reward up the parent chain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ZalteRo;
using Microsoft.Xna.Framework.Graphics.PackedVector;

namespace Defense
{
    public class Vehicle : RigidBody, IRenderable, IControlable, IEntity
    {
        /// <summary>
        /// Controller state; it is null for vehicles made by Create, which makes ProcessInput
        /// return at once and suppresses all rumble.
        /// </summary>
        RalmeVel playerInput;
        /// <summary>
        /// Targets the turret bone and the hull steer toward; both are rebuilt from the sticks in
        /// ProcessInput and consumed in Update.
        /// </summary>
        Matrix turretTarget = Matrix.Identity;
        Matrix orientationTarget = Matrix.Identity;
        ArticulatedModel model;
        ArticulatedModel laserModel;
        List<ArticulatedBone> bones;
        ArticulatedModel primaryTurretModel;
        Sensor groundSensor = new Sensor();
        Sensor gunSensor = new Sensor();
        float wheelSpin;
        /// <summary>
        /// True while the left stick is inside its dead zone; grounded coasting then bleeds speed
        /// along the hull's length in UpdateVelocity.
        /// </summary>
        bool coasting;
        /// <summary>
        /// Cooldowns in seconds: each counts down only while positive in Update, so it ends
        /// slightly below zero, and every check treats zero or less as ready.
        /// </summary>
        public float primaryTurretTimer;
        public float primaryWeaponTimer;
        public float secondaryWeaponTimer;
        public float secondaryTurretTimer;
        /// <summary>
        /// score only grows through ReportDeath; threat grows with firing, deploying and kills,
        /// decays at 75 per second in Update, and is handed to a decoy when one is deployed.
        /// </summary>
        public float score;
        public float threat;
        public float weaponStrength = 1;
        public float rateOfFire = 0.3f;
        public float speed = 100;
        public float turretStrength = 1;
        public float baitStrength = 1;
        public float turretCount = 1;
        /// <summary>
        /// energy is kept within 0 and maxEnergy by ReceiveDamage and the Core contact, and
        /// reaching 0 in Update costs a life.
        /// </summary>
        public float maxEnergy = 10;
        public float energy = 10;
        /// <summary>
        /// With 2 lives the vehicle survives three depletions: lives goes 1, 0, then -1, and only a
        /// negative count marks it dead.
        /// </summary>
        public int lives = 2;
        public float baseThreat = 500;
        ArticulatedBone turretBone = null;
        float respawnTimer = 0;
        public float invincibilityTime;
        /// <summary>
        /// Seconds left of the upward bounce after falling off while invincible; while positive,
        /// Update keeps pulling the vehicle toward the origin.
        /// </summary>
        float hoverTime;
        /// <summary>
        /// Set by ProcessInput when the primary weapon fires and cleared at the end of the next
        /// Update, which resolves the shot.
        /// </summary>
        bool isShooting;
        /// <summary>
        /// Beam display state filled in by Update and read by RenderLaser: remaining display time,
        /// its full duration, the beam length and the muzzle transform.
        /// </summary>
        float laserShowTimer;
        float laserShowDuration = 0.2f;
        float laserShowLength;
        Matrix laserShowSource = Matrix.Identity;
        /// <summary>
        /// Rumble levels that also serve as their own durations, since Update lowers each by the
        /// elapsed time; vib is set by damage and vib2 by losing a life.
        /// </summary>
        float vib;
        float vib2;
        /// <summary>
        /// Hit flash intensity, decaying at 2 per second and kept blinking during invincibility.
        /// </summary>
        float flash;
        IEntity parent;
        bool isDead;

        /// <summary>
        /// Entities created by ProcessInput; Spawn hands out this same list, and it is cleared at
        /// the start of the next ProcessInput, so callers must take its contents before then.
        /// </summary>
        List<IEntity> toSpawn = new List<IEntity>();
        /// <summary>
        /// Live turrets and decoys plus wait slots for destroyed ones; a slot counts against the
        /// deployment limit until its timer in Update runs out.
        /// </summary>
        public List<Turret> turretList = new List<Turret>();
        public List<float> turretWaitList = new List<float>();
        public List<Decoy> baitList = new List<Decoy>();
        public List<float> baitWaitList = new List<float>();


        public ArticulatedModel LaserModel
        {
            set
            {
                laserModel = value;
            }
        }

        public ArticulatedModel PrimaryTurretModel
        {
            set
            {
                primaryTurretModel = value;
            }
        }

        /// <summary>
        /// Visual tilt toward the ground normals, rebuilt every Update and applied only in
        /// WorldTransformation, never to orientation or physics.
        /// </summary>
        Matrix tilt = Matrix.Identity;
        public Vehicle(ArticulatedModel model, RalmeVel playerInput)
        {
            this.playerInput = playerInput;
            this.model = model;
            // Bones are copied so this vehicle's turret and wheel poses don't change other users
            // of the model; the last bone named Turret becomes turretBone.
            bones = model.CopyBones();
            for (int i = 0; i < bones.Count; i++)
            {
                ArticulatedBone bone = bones[i];
                if (bone.Name == "Turret")
                {
                    turretBone = bone;
                }
            }
            this.radius = 15;

            // The gun sensor is aimed along the turret facing each Update and its hit resolves
            // laser shots; it is the one sensor left out of ground averaging.
            gunSensor = new Sensor();
            gunSensor.Position = new Vector3(0, 11, 0);
            gunSensor.Direction = Vector3.Backward;
            gunSensor.Range = 1000;
            this.sensors.Add(gunSensor);

            // Five downward ground sensors at the corners and center of a 10 by 20 footprint start
            // 30 units up, twice the radius, with range 37.5. The field groundSensor ends up
            // holding the last, center one, which alone decides grip in UpdateVelocity.
            groundSensor = new Sensor();
            groundSensor.Position = new Vector3(-5, radius * 2, -10);
            groundSensor.Direction = Vector3.Down;
            groundSensor.Range = radius * 2.5f;
            this.sensors.Add(groundSensor);

            groundSensor = new Sensor();
            groundSensor.Position = new Vector3(5, radius * 2, -10);
            groundSensor.Direction = Vector3.Down;
            groundSensor.Range = radius * 2.5f;
            this.sensors.Add(groundSensor);

            groundSensor = new Sensor();
            groundSensor.Position = new Vector3(-5, radius * 2, 10);
            groundSensor.Direction = Vector3.Down;
            groundSensor.Range = radius * 2.5f;
            this.sensors.Add(groundSensor);

            groundSensor = new Sensor();
            groundSensor.Position = new Vector3(5, radius * 2, 10);
            groundSensor.Direction = Vector3.Down;
            groundSensor.Range = radius * 2.5f;
            this.sensors.Add(groundSensor);

            groundSensor = new Sensor();
            groundSensor.Position = new Vector3(0, radius * 2, 0);
            groundSensor.Direction = Vector3.Down;
            groundSensor.Range = radius * 2.5f;
            this.sensors.Add(groundSensor);
        }

        /// <summary>
        /// Builds a vehicle with no controller, so it never reacts to input.
        /// </summary>
        static public IEntity Create(ArticulatedModel model)
        {
            return new Vehicle(model, null);
        }

        public void Init(GraphicsDevice device)
        {
        }

        public void ProcessInput(Matrix view)
        {
            if (playerInput == null)
            {
                return;
            }

            toSpawn.Clear();

            // A 0.05 dead zone: outside it the hull aims along the stick direction with X negated;
            // inside it the target is the current orientation and the vehicle coasts.
            Vector2 stick = playerInput.LeftStick;
            if (stick.Length() > 0.05f)
            {
                orientationTarget = Matrix.Identity;
                orientationTarget.Backward = Vector3.Normalize(new Vector3(-playerInput.LeftStick.X, 0, playerInput.LeftStick.Y));
                orientationTarget.Up = Vector3.Up;
                orientationTarget.Right = Vector3.Cross(orientationTarget.Backward, orientationTarget.Up);
                coasting = false;
            }
            else
            {
                orientationTarget = orientation;
                coasting = true;
            }

            // Thrust goes along the current facing rather than the target, scaled by stick
            // deflection, and only while speed is under the speed cap; the hull swings toward the
            // target in Update.
            if (velocity.Length() < speed)
            {
                ApplyAcceleration(orientation.Backward * 100 * playerInput.LeftStick.Length());
            }
            // Right stick past 0.25 both aims the turret and fires; the stick direction is rotated
            // by the hull orientation and flattened to the ground plane before becoming
            // turretTarget.
            if (playerInput.RightStick.Length() > 0.25f)
            {
                Vector3 dir = Vector3.Normalize(new Vector3(playerInput.RightStick.X, 0, playerInput.RightStick.Y));
                dir = Vector3.Transform(dir, orientation);
                turretTarget = Matrix.Identity;
                turretTarget.Backward = Vector3.Normalize(new Vector3(-dir.X, 0, dir.Z));
                turretTarget.Up = Vector3.Up;
                turretTarget.Right = Vector3.Cross(turretTarget.Up, turretTarget.Backward);
                // Firing here only arms isShooting; the damage, beam and impact effects come from
                // the gun sensor in the next Update.
                if (turretBone != null && primaryWeaponTimer <= 0)
                {
                    primaryWeaponTimer = rateOfFire;
                    threat+=weaponStrength*10;
                    isShooting = true;
                }
            }

            // The heal shot carries negative strength, which ReceiveDamage accepts from any source
            // as healing, and it costs 0.1 energy per unit of weapon strength unless invincible.
            if (playerInput.LeftTrigger > 0.05f && secondaryWeaponTimer <= 0)
            {
                if (turretBone != null)
                {
                    Weapon heal = EntityFactory.Instance.Get("HealShot", this) as Weapon;
                    Vector3 turretFacing = Vector3.Transform(turretBone.GetBone(-1).Backward, orientation);
                    Vector3 turretPosition = Vector3.Transform(Vector3.Backward * 5, turretBone.GetBone(-1) * WorldTransformation);
                    heal.strength = -weaponStrength * 0.5f;
                    if (invincibilityTime <= 0)
                    {
                        energy -= weaponStrength * 0.1f;
                    }
                    heal.Radius = 5 + weaponStrength * 0.5f;
                    heal.Scale = Vector3.One * weaponStrength;
                    heal.Position = turretPosition + orientation.Up * (8+weaponStrength*0.3f);
                    heal.Velocity = velocity + turretFacing * 500;
                    // Multiplying componentwise by (1, 0, 1) drops the vertical part, so the shot
                    // travels flat at the vehicle's velocity plus 500 along the turret.
                    heal.Velocity = heal.Velocity * (Vector3.Backward + Vector3.Right);
                    // Cooldown is twice the rate of fire but at least 0.3 seconds: 0.3 gives 0.6,
                    // while 0.1 gives 0.2, raised to 0.3.
                    secondaryWeaponTimer = rateOfFire*2;
                    if (secondaryWeaponTimer < 0.3f)
                    {
                        secondaryWeaponTimer = 0.3f;
                    }
                    threat += weaponStrength*10;
                    toSpawn.Add(heal);
                    DravaDorAudio.Play("healingwav");
                }
            }
            if (playerInput.IsRBPressed)
            {
                // Live turrets plus pending wait slots must stay under turretCount; with one
                // allowed and that turret destroyed, none can be placed until its 60 second slot
                // expires. Forward is opposite the thrust direction, so the turret lands 30 units
                // behind the vehicle.
                if (primaryTurretTimer <= 0 && turretList.Count + turretWaitList.Count < turretCount)
                {
                    Turret turret = EntityFactory.Instance.Get("Turret", this) as Turret;
                    turret.strength = turretStrength;
                    turret.energy = 5*turretStrength;
                    turret.maxEnergy = 5 * turretStrength;
                    turret.Position = position + orientation.Forward * radius * 2;
                    primaryTurretTimer = 2;
                    threat += turretStrength * 100;
                    toSpawn.Add(turret);
                    turretList.Add(turret);
                    DravaDorAudio.Play("beeping");
                }
            }
            if (playerInput.IsLBPressed)
            {
                // One decoy at a time, counting its wait slot. The decoy takes over all threat
                // built up so far, adding it to its own base threat, and this vehicle's threat
                // restarts from zero.
                if (secondaryTurretTimer <= 0 && baitList.Count + baitWaitList.Count < 1)
                {
                    Decoy decoy = EntityFactory.Instance.Get("Decoy", this) as Decoy;
                    decoy.energy = 25*baitStrength;
                    decoy.maxEnergy = 25 * baitStrength;
                    decoy.Position = position + orientation.Forward * radius * 2.5f;
                    decoy.baseThreat += threat;
                    threat = 0;
                    secondaryTurretTimer = 2;
                    toSpawn.Add(decoy);
                    baitList.Add(decoy);
                    DravaDorAudio.Play("beeping2");
                }
            }
        }

        /// <summary>
        /// Every hit on one of the listed enemy types reports weaponStrength times 10 as a reward,
        /// whether or not the target dies: strength 2 adds 20 to threat and score and passes 10 to
        /// the parent. Enemy spawners take no damage from this vehicle.
        /// </summary>
        public void CauseDamage(IEntity target)
        {
            if (target != null && !(target is EnemySpawn))
            {
                target.ReceiveDamage(this, weaponStrength);
                if (target is Enemy || target is EnemySpinner || target is EnemyFlammer || target is EnemySkull || target is EnemyBoss1 || target is EnemyMortar || target is EnemyBoss2 || target is EnemyBoss3 || target is EnemyFinalBoss)
                {
                    ReportDeath(target, weaponStrength * 10);
                }
            }
        }

        /// <summary>
        /// Negative amounts, heals, are taken from any source; positive damage is ignored from
        /// weapons, vehicles and turrets, this vehicle included. During invincibility neither
        /// applies, and the result is clamped to 0..maxEnergy. Rumble strength and time are amount
        /// over maxEnergy, so 2 damage at maxEnergy 10 rumbles at 0.2 for 0.2 seconds; heals set a
        /// negative value, which does not start rumble.
        /// </summary>
        public void ReceiveDamage(IEntity source, float amount)
        {
            if ((amount < 0) || (!(source is Weapon) && !(source is Vehicle) && !(source is Turret) && (source!=this)))
            {
                if (invincibilityTime <= 0)
                {
                    energy -= amount;
                    flash = 1;
                    vib = amount / maxEnergy;
                }

                if (energy < 0)
                {
                    energy = 0;
                }

                if (energy > maxEnergy)
                {
                    energy = maxEnergy;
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
        /// Order matters: timers, falls and deaths come first, then contacts and integration, then
        /// the hull and bones are posed, and the laser is resolved last against that pose,
        /// consuming the shot armed by ProcessInput.
        /// </summary>
        public override void Update(float time)
        {
            flash-=time*2;
            if (flash < 0)
            {
                flash = 0;
            }
            // Vibration countdowns run only with a controller attached, which rumbles at vib and
            // vib2 while they run; once both reach zero, the motors are stopped every frame.
            if (vib2 > 0 || vib > 0)
            {
                if (playerInput != null)
                {
                    playerInput.Vibrate(vib, vib2);
                    vib -= time;
                    vib2 -= time;
                }
            }
            else
            {
                if (playerInput != null)
                {
                    playerInput.Vibrate(0, 0);
                }
            }
            if (threat > 0)
            {
                threat -= time*75;
            }
            else
            {
                threat = 0;
            }
            if (hoverTime > 0)
            {
                hoverTime -= time;
            }
            else
            {
                hoverTime = 0;
            }

            // Invincibility pushes flash back to 2 whenever it has decayed to 0, so the vehicle
            // blinks once per second.
            if (invincibilityTime > 0)
            {
                invincibilityTime -= time;
                if(flash<=0){
                    flash = 2;
                }
            }
            else
            {
                invincibilityTime = 0;
            }

           
           
            laserShowTimer -= time;

            if (laserShowTimer < 0)
            {
                laserShowTimer = 0;
            }

            // Wait slots count down and are dropped once expired, iterating backwards so a removal
            // doesn't skip entries.
            for (int i = turretWaitList.Count - 1; i >= 0; i--)
            {
                turretWaitList[i] -= time;
                if (turretWaitList[i] <= 0)
                {
                    turretWaitList.Remove(turretWaitList[i]);
                }
            }
            for (int i = baitWaitList.Count - 1; i >= 0; i--)
            {
                baitWaitList[i] -= time;
                if (baitWaitList[i] <= 0)
                {
                    baitWaitList.Remove(baitWaitList[i]);
                }
            }
            // Dropping more than one radius below zero without invincibility dents the snowfield,
            // explodes and empties energy, so the death branch below runs in the same frame.
            if (position.Y < -radius && invincibilityTime <= 0)
            {
                MainScreen.snowfield.AddModifier(new HeightModifier(position, -0.1f, radius));
                DynamicParticleDescriptor healthParticleDescriptor = new DynamicParticleDescriptor(ParticleEmitter.Explosion, Vector3.One * 0.5f, 0, 2, 8, true, 45, 1);
                MainScreen.dynamicParticlesAdditive.Add(null, position, orientation, healthParticleDescriptor.speed, 250, healthParticleDescriptor);
                energy = 0;
            }
            else if (position.Y < -radius || hoverTime>0)
            {
                // An invincible vehicle that falls is bounced up at 300 with one second of hover,
                // during which X and Z shrink by 25 percent per second toward the origin: at X =
                // 200 and a 0.016 second frame, X drops by 0.8.
                if (invincibilityTime > 0)
                {
                    if (position.Y < -radius)
                    {
                        hoverTime = 1.0f;
                        velocity.Y = 300;
                    }
                    position.X -= 0.25f * position.X * time;
                    position.Z -= 0.25f * position.Z * time;
                    DynamicParticleDescriptor healthParticleDescriptor = new DynamicParticleDescriptor(ParticleEmitter.SphereGrow, Vector3.One * 0.5f, 0, 2, 8, true, -30, 0.75f);
                    MainScreen.dynamicParticlesAdditive.Add(null, position - Vector3.Up * radius * 0.2f, orientation, healthParticleDescriptor.speed, 25, healthParticleDescriptor);
                }
            }
            // Losing all energy costs a life, rumbles for 0.6 seconds and stops the vehicle. While
            // lives remain, it respawns 50 units up at a random spot with full energy, zero threat
            // and 10 seconds of invincibility.
            if (energy <= 0)
            {
                lives--;
                vib2 = 0.6f;
                DynamicParticleDescriptor healthParticleDescriptor = new DynamicParticleDescriptor(ParticleEmitter.SphereGrow, new Vector3(0.6f, 0.5f, 0.5f), 0, 0, 12, true, 60, 0.75f);
                MainScreen.dynamicParticles.Add(null, position, orientation, healthParticleDescriptor.speed, 250, healthParticleDescriptor);
                healthParticleDescriptor = new DynamicParticleDescriptor(ParticleEmitter.Explosion, new Vector3(0.6f, 0.5f, 0.5f), 0, 0, 12, true, 60, 0.5f);
                MainScreen.dynamicParticles.Add(null, position, orientation, healthParticleDescriptor.speed, 250, healthParticleDescriptor);
                Velocity = Vector3.Zero;
                if (lives >= 0)
                {
                    energy = maxEnergy;
                    position = XNAHelper.RandomVector3() * 400 - Vector3.One * 200;
                    invincibilityTime = 10;
                    position.Y = 50;
                    healthParticleDescriptor = new DynamicParticleDescriptor(ParticleEmitter.Explosion, Vector3.One, 0, 0, 16, true, 60, 0.75f);
                    MainScreen.dynamicParticles.Add(null, position, orientation, healthParticleDescriptor.speed, 250, healthParticleDescriptor);
                    threat = 0;
                }
            }
            if (lives < 0)
            {
                isDead = true;
                DravaDorAudio.Play("explosion");
            }
            
            if (primaryTurretTimer > 0)
            {
                primaryTurretTimer -= time;
            }
            if (secondaryTurretTimer > 0)
            {
                secondaryTurretTimer -= time;
            }

            if (primaryWeaponTimer > 0)
            {
                primaryWeaponTimer -= time;
            }
            if (secondaryWeaponTimer > 0)
            {
                secondaryWeaponTimer -= time;
            }
            
            // The ground normal estimate starts at world up scaled by the sensor count and adds
            // the normal of each hit ground sensor, which keeps the tilt mild; with no hits it is
            // plain up.
            Vector3 sensorUp = Vector3.Up*sensors.Count;
            int sensorCount = 0;
            for (int i = 0; i < sensors.Count; i++)
            {
                Sensor sensor = sensors[i];
                if (sensor.Hit && sensor != gunSensor)
                {
                    sensorUp+=sensor.Normal;
                    sensorCount++;
                }
            }
            if (sensorCount > 0)
            {
                sensorUp.Normalize();
            }
            else
            {
                sensorUp = Vector3.Up;
            }

            // Pitch and roll come from the arctangent of the Z and X differences between that
            // estimate and the hull's up axis, scaled by 0.6.
            tilt = Matrix.CreateFromYawPitchRoll(0, (float)Math.Atan(sensorUp.Z - orientation.Up.Z)*0.6f,(float)Math.Atan(orientation.Up.X - sensorUp.X)*0.6f);
            
            // Rescales each axis to unit length so the repeated rotations below don't slowly scale
            // the hull.
            Matrix m = orientation;
            orientation = Matrix.Identity;
            orientation.Backward = Vector3.Normalize(m.Backward);
            orientation.Right = Vector3.Normalize(m.Right);
            orientation.Up = Vector3.Normalize(m.Up);

            // Contacts with anything but terrain and EnemyBoss2 block motion: force and velocity
            // lose their components pointing into the contact normal, so velocity (0, 0, -10)
            // against normal (0, 0, 1) becomes zero, while sliding along the surface remains.
            for (int i = 0; i < contactPoints.Count; i++)
            {
                ContactPoint contact = contactPoints[i];
                if (!(contact.Who is HeightMapEnvironment) && !(contact.Who is EnemyBoss2))
                {
                    // Touching a Core restores 0.3 energy per second, capped at maxEnergy.
                    Core core = contact.Who as Core;
                    if (core != null)
                    {
                        energy+=0.3f*time;
                        if (energy > maxEnergy)
                        {
                            energy = maxEnergy;
                        }
                        DynamicParticleDescriptor healthParticleDescriptor = new DynamicParticleDescriptor(ParticleEmitter.SphereGrow, Vector3.Up, 3, 1, 16, false, 25, 3);
                        MainScreen.dynamicParticles.Add(null, Position, Orientation, healthParticleDescriptor.speed, 1, healthParticleDescriptor);
                    }
                    if (Vector3.Dot(force, contact.Normal) < 0)
                    {
                        Vector3 n = contact.Normal * Vector3.Dot(force, contact.Normal);
                        force -= n;
                    }
                    if (Vector3.Dot(velocity, contact.Normal) < 0)
                    {
                        Vector3 n = contact.Normal * Vector3.Dot(velocity, contact.Normal);
                        velocity -= n;
                    }
                    AdjustContactPenetration(contact);
                }
            }
            UpdateVelocity(time);
            UpdatePosition(time);
            // Force and torque are cleared after integration so they never carry into the next
            // frame.
            force = Vector3.Zero;
            torque = Vector3.Zero;
            // Wheel spin advances 0.05 radians per unit travelled.
            wheelSpin += velocity.Length()*0.05f*time;

            // Above speed 75 the treads carve two ruts 7 units to each side, deeper the faster the
            // vehicle goes, and throw spray 10 units toward Forward, behind the thrust direction.
            float length = velocity.Length();
            if (length > 75)
            {
                MainScreen.snowfield.AddModifier(new HeightModifier(position + orientation.Right * 7, -0.002f*length*time, 15));
                MainScreen.snowfield.AddModifier(new HeightModifier(position - orientation.Right * 7, -0.002f * length * time, 15));
                DynamicParticleDescriptor healthParticleDescriptor = new DynamicParticleDescriptor(ParticleEmitter.SphereGrow, Vector3.One * 0.95f, 0, 1, 8, true, 45, 1);
                if (MainScreen.dynamicParticles != null)
                {
                    MainScreen.dynamicParticles.Add(null, position + orientation.Right * 7 + orientation.Forward * 10, orientation, healthParticleDescriptor.speed, 3, healthParticleDescriptor);
                    MainScreen.dynamicParticles.Add(null, position - orientation.Right * 7 + orientation.Forward * 10, orientation, healthParticleDescriptor.speed, 3, healthParticleDescriptor);
                }
            }
            // turnSpeed is 1 minus the cosine between facing and target, 0 when aligned and 2 when
            // opposite. Past 0.01 the hull turns at the full 1.5 pi radians per second; below that
            // it slows in proportion, so 0.005 gives half rate. The sign comes from which side of
            // the target the facing lies on.
            float turnSpeed = 1-Vector3.Dot(orientation.Backward, orientationTarget.Backward);
            if (turnSpeed > 0.01f)
            {
                turnSpeed = 1;
            }
            else
            {
                turnSpeed /= 0.01f;
            }
            float direction = 1;
            if (Vector3.Dot(orientation.Backward, orientationTarget.Right) < 0)
            {
                direction = -1;
            }
            orientation*=Matrix.CreateFromAxisAngle(orientation.Up, (float)Math.PI * turnSpeed * direction*time*1.5f);
            // The turret bone snaps straight to turretTarget; wheel bones roll about their own
            // right axis by the accumulated spin.
            for (int i = 0; i < bones.Count;i++)
            {
                ArticulatedBone bone = bones[i];
                if (bone.Name == "Turret")
                {
                    Vector3 turretFacing = (bone.GetBone(-1)* orientation).Backward;
                    turnSpeed = (1 - Vector3.Dot(turretFacing, turretTarget.Backward))*0.5f;
                    if (turnSpeed > 0.01f)
                    {
                        turnSpeed = 1;
                    }
                    else
                    {
                        turnSpeed /= 0.01f;
                    }
                    if (Vector3.Dot(turretFacing, turretTarget.Right) < 0)
                    {
                        direction = -1;
                    }
                    bone.Set(turretTarget);
                }
                if (bone.Name.StartsWith("Wheel"))
                {
                    bone.Set(Matrix.CreateFromAxisAngle(bone.Transformation.Right, -wheelSpin));
                }
            }
            // Unlike ProcessInput, these lines require a Turret bone. The gun sensor follows the
            // turret facing, and the beam starts at the sensor's offset carried through the turret
            // bone and world transforms.
            gunSensor.Direction = Vector3.Normalize(turretBone.GetBone(-1).Backward);
            laserShowSource = turretBone.GetBone(-1) * Matrix.CreateTranslation(gunSensor.Position) * WorldTransformation;

            laserShowLength = gunSensor.Range;
            Vector3 rayDirection = Vector3.Normalize((turretBone.GetBone(-1) * WorldTransformation).Backward);
            // This is a ray–sphere intersection against a sphere of radius 300 around the world
            // origin, taken from the vehicle position. The laser is cut off where it leaves the
            // arena. sphereRadiusSquared holds the squared radius, 90000.
            Vector3 ray = position;
            float centerDistance = ray.Length();
            float projection = Vector3.Dot(ray, rayDirection);
            float sphereRadiusSquared = 300 * 300;
            float term = sphereRadiusSquared - (centerDistance * centerDistance - projection * projection);
            if (term < 0)//the ray missed the sphere
            {
                laserShowLength = gunSensor.Range;
            }
            else
            {
                // This is the distance forward to where the ray leaves the sphere: from (100, 0,
                // 0) facing +X, projection 100 and term 90000 give 300 minus 100, or 200.
                laserShowLength = -(projection - (float)Math.Sqrt(term));
            }

            // A nearer sensor hit shortens the beam to the hit point.
            if (gunSensor.Hit && gunSensor.Distance < laserShowLength)
            {
                laserShowLength = gunSensor.Distance;
            }

            // Each shot restarts the 0.2 second display that RenderLaser fades.
            if (isShooting)
            {
                laserShowTimer = laserShowDuration;
            }
            if ((gunSensor.Hit)&&(isShooting))
            {
                if (gunSensor.Distance < laserShowLength)
                {
                    laserShowLength = gunSensor.Distance;
                }
                // A terrain hit digs a crater scaled by weapon strength; impact particles appear
                // only within 295 of the origin, just inside the 300 boundary.
                if (gunSensor.Who is HeightMapEnvironment)
                {
                    Vector3 impact = Vector3.Transform(Vector3.Zero, laserShowSource) + rayDirection * laserShowLength;
                    MainScreen.snowfield.AddModifier(new HeightModifier(impact, -0.05f, 10*weaponStrength));
                    if ((MainScreen.dynamicParticles != null) && (impact.Length() < 295))
                    {
                        DynamicParticleDescriptor healthParticleDescriptor = new DynamicParticleDescriptor(ParticleEmitter.SphereGrow, Vector3.One * 0.85f, 0, 1, 8, true, 100+5*weaponStrength, 1);
                        MainScreen.dynamicParticles.Add(null, impact, orientation, healthParticleDescriptor.speed, 25, healthParticleDescriptor);
                    }
                }
            }

            // Damage goes to whatever the gun sensor reports; a hit that is not an entity becomes
            // null, which CauseDamage ignores.
            if (isShooting)
            {
                DynamicParticleDescriptor healthParticleDescriptor = new DynamicParticleDescriptor(ParticleEmitter.SphereGrow, Vector3.One * 0.95f, 0, 2, 12, true, 150, 0.25f);
                MainScreen.dynamicParticlesAdditive.Add(null, Vector3.Transform(Vector3.Zero, laserShowSource) + rayDirection * laserShowLength, Matrix.Identity, healthParticleDescriptor.speed, 15, healthParticleDescriptor);
                CauseDamage(gunSensor.Who as IEntity);
            }
            // The shot is consumed here, so ProcessInput must arm it again.
            isShooting = false;
        }

        /// <summary>
        /// Scale first, then hull orientation, then the visual tilt in world axes, then
        /// translation, following XNA's row-vector order.
        /// </summary>
        public override Matrix WorldTransformation
        {
            get
            {
                Matrix translation = Matrix.CreateTranslation(position);
                Matrix m = Matrix.CreateScale(scale);
                return m * orientation * tilt*translation;
            }
        }

        /// <summary>
        /// Grip needs the center ground sensor to hit within 37.5, its 30 unit height plus a
        /// quarter, which equals its range. Grounded, the sideways part of velocity is removed
        /// entirely; when coasting, the part along the hull's length also decays by its own size
        /// times the frame time.
        /// </summary>
        protected override void UpdateVelocity(float time)
        {
            velocity+=Acceleration*time;
            angularVelocity += AngularAcceleration * time;
            if (groundSensor.Hit &&
                (groundSensor.Distance <= groundSensor.Position.Y + groundSensor.Position.Y * 0.25f))
            {
                Vector3 right = orientation.Right*Vector3.Dot(orientation.Right, velocity);
                velocity -= right;

                if (coasting)
                {
                    Vector3 forward = orientation.Forward * Vector3.Dot(orientation.Forward, velocity);
                    velocity-=forward*time;
                }
            }
        }

        /// <summary>
        /// Hit ground sensors set the height to the mean Y of their hit points and stop vertical
        /// motion, as long as the vehicle is above zero: hits at 2 and 4 place it at 3. At or below
        /// zero only the base update runs, so the vehicle can keep falling.
        /// </summary>
        protected override void UpdatePosition(float time)
        {
            int hits = 0;
            float y = 0;
            for (int i = 0; i < sensors.Count; i++)
            {
                Sensor sensor = sensors[i];
                if (sensor.Hit && sensor != gunSensor)
                {
                    y += sensor.Result.Y;
                    hits++;

                }
            }
            if (hits > 0 && position.Y>0)
            {
                velocity.Y = 0;
                position.Y = y / hits;
            }
            base.UpdatePosition(time);
        }

        /// <summary>
        /// Raises the collision sphere by one radius, 15 units, along the hull's up axis.
        /// </summary>
        public override void UpdateCollisionVolumes(int queryID)
        {
            base.UpdateCollisionVolumes(queryID);
            boundingSphere.Center += orientation.Up * radius;
        }

        /// <summary>
        /// Alpha is 4 times the remaining share of the display time, capped at 1, so the beam is
        /// solid for three quarters of 0.2 seconds and then fades: 0.025 seconds left gives 0.5.
        /// The beam model is widened with weapon strength, stretched along Z to the computed
        /// length, and Alpha is reset to 1 for later draws.
        /// </summary>
        public void RenderLaser(GraphicsDevice device, Effect effect, BoundingFrustum frustum)
        {
            if ((laserShowTimer > 0))
            {
                effect.Parameters["Alpha"].SetValue(Math.Min(4*laserShowTimer / laserShowDuration, 1));
                effect.Parameters["matWorld"].SetValue(Matrix.CreateScale(4 + weaponStrength * 0.25f, 4 + weaponStrength * 0.25f, laserShowLength) * laserShowSource);
                laserModel.Render(device, effect, frustum);
                effect.Parameters["Alpha"].SetValue(1);
            }
        }

        /// <summary>
        /// Sets the world transform and this vehicle's own bone poses before drawing the shared
        /// model.
        /// </summary>
        public void Render(GraphicsDevice device, Effect effect, BoundingFrustum frustum)
        {
            effect.Parameters["matWorld"].SetValue(WorldTransformation);
            model.SetBones(effect, null, bones);
            model.Render(device, effect, frustum);
        }

        public Vector3 Min
        {
            get { return model.Min; }
        }

        public Vector3 Max
        {
            get { return model.Max; }
        }

        public bool IsInitialized 
        {
            get { return true; }
        }

        /// <summary>
        /// Translations at every sensor hit point, gun sensor included, built fresh on each read.
        /// </summary>
        public List<Matrix> Markers
        {
            get 
            {
                List<Matrix> targetList = new List<Matrix>();
                for (int i=0; i<sensors.Count; i++)
                {
                    Sensor sensor = sensors[i];
                    if (sensor.Hit)
                    {
                        targetList.Add(Matrix.CreateTranslation(sensor.Result));
                    }
                }
                return targetList; 
            }
        }

        public RalmeVel PlayerInput
        {
            get
            {
                return playerInput;
            }
            set 
            {
                playerInput = value;
            }
        }

        /// <summary>
        /// Keeps live turrets in step with current upgrades on each call; at strength 2 or more the
        /// cannon rate is set to 0.25. Destroyed turrets leave a 60 second wait slot and destroyed
        /// decoys a 180 second one; the loops run backwards so a removal doesn't skip entries.
        /// </summary>
        public void AI(List<IEntity> entities)
        {
            for (int i = turretList.Count - 1; i >= 0; i--)
            {
                turretList[i].strength = turretStrength;
                if (turretStrength >= 2)
                {
                    turretList[i].cannonRate = 0.25f;
                }
                turretList[i].maxEnergy = 5 * turretStrength;
                if (turretList[i].IsDead)
                {
                    turretList.Remove(turretList[i]);
                    turretWaitList.Add(60);
                }
                
            }

            for (int i = baitList.Count - 1; i >= 0; i--)
            {
                if (baitList[i].IsDead)
                {
                    baitList.Remove(baitList[i]);
                    baitWaitList.Add(60*3);
                }

            }
        }

        /// <summary>
        /// Threat falls off with distance, which is floored at 1 to avoid dividing by zero: base
        /// 500 plus threat 100 at distance 200 gives 3.
        /// </summary>
        public float GetThreat(Vector3 position)
        {
            float result = Vector3.Distance(this.position, position);

            if (result < 1)
            {
                result = 1;
            }
            return (baseThreat + threat) / result;
        }

        /// <summary>
        /// who may be null, which still raises threat but adds no score. Each parent up the chain
        /// receives half of what its child got.
        /// </summary>
        public void ReportDeath(IEntity who, float value)
        {
            threat += value;
            if (who != null)
            {
                score += value;
            }
            if (parent != null)
            {
                parent.ReportDeath(who, value*0.5f);
            }
        }
    }
}
