/*
 * A stationary decoy that rests on the terrain, takes damage from anything except weapons,
 * vehicles and turrets, and draws enemies through a threat value that falls off with distance.
 * Update fades the hit flash, spins the model's core bones and shrinks them as energy drops, and
 * flags the decoy dead at zero energy. UpdatePosition runs inside the rigid-body step and sets its
 * height from terrain hits found by the downward ground sensor. Deaths reported to it are passed
 * on to its parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using ZalteRo;

namespace Defense
{
    public class Decoy : RigidBody, IRenderable, IEntity
    {
        ArticulatedModel model;
        List<ArticulatedBone> bones;

        ILocatable target;

        /// <summary>
        /// Current energy. ReceiveDamage clamps it at 0, and Update uses energy / maxEnergy to
        /// scale the core bones.
        /// </summary>
        public float energy = 50.0f;
        public float maxEnergy = 50.0f;

        public float coreRotation = 0.0f;

        /// <summary>
        /// Hit highlight. It is set to 1 on damage and faded by Update at 2 per second, so it lasts
        /// half a second.
        /// </summary>
        float flash = 0.0f;

        IEntity parent;
        bool isDead = false;

        Sensor groundSensor = new Sensor();

        List<IEntity> toSpawn = new List<IEntity>();


        /// <summary>
        /// Numerator for GetThreat; at 100 units away the threat is 5000 / 100 = 50.
        /// </summary>
        public float baseThreat = 5000.0f;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="model">3D art model</param>
        public Decoy(ArticulatedModel model)
        {
            scale = Vector3.One * 0.5f;
            this.model = model;
            bones = model.CopyBones();
            radius = 15.0f;
            isStatic = true;

            groundSensor = new Sensor();
            // The ray starts 30 units above the decoy and reaches 37.5 units down, so it finds
            // ground up to 7.5 units below it.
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
            return new Decoy(model);
        }

        public void Init(GraphicsDevice device)
        {
            
        }

        public void CauseDamage(IEntity target)
        {

        }
        public void ReceiveDamage(IEntity source, float amount)
        {
            // Damage from weapons, vehicles and turrets is ignored. Any other source, including a
            // null one, lowers energy and sets the flash.
            if ( !(source is Weapon) && !(source is Vehicle) && !(source is Turret) )
            {
                energy -= amount;
                flash = 1.0f;

                if (energy < 0)
                {
                    energy = 0;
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
            return null;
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

            contactPoints.Clear();
            base.Update(time);

            // The core spins at 0.25 rad per second and is scaled by remaining energy; at 25 of 50
            // energy it is drawn at half size. Only bones whose name contains "Core" are touched.
            coreRotation -= time * 0.25f;
            for (int c = 0; c < bones.Count; ++c)
            {
                if (bones[c].Name.Contains("Core"))
                {
                    bones[c].Set(Matrix.CreateScale(energy / maxEnergy) * Matrix.CreateRotationX(coreRotation));
                }
            }

            // At zero energy the decoy flags itself dead and plays the explosion sound.
            if (energy <= 0)
            {
                isDead = true;

                DravaDorAudio.Play("explosion");
            }
        }

        protected override void UpdatePosition(float time)
        {
            // When the ground sensor has hit an EnemyBoss2, the method returns before the base
            // position step, so the decoy doesn't move this frame.
            if ( (groundSensor.Who is EnemyBoss2) == true)
            {
                return;
            }
            
            if (groundSensor.Hit)
            {
                int c = 0;
                float y = 0.0f;

                for (int s = 0; s < sensors.Count; ++s)
                {
                    Sensor sensor = sensors[s];

                    // Averages only terrain hits; if the ground sensor hit something other than
                    // terrain, c stays 0 and the decoy keeps its height.
                    if (sensor.Hit && sensor.Who is HeightMapEnvironment)
                    {
                        y += sensor.Result.Y;
                        c++;
                    }
                }

                velocity.Y = 0.0f;
                if (c > 0)
                {
                    position.Y = y / c;
                }
            }
            else
            {
                // With no ground below, height is set to 0, and vertical speed is stopped if the
                // decoy was below its radius.
                if (position.Y < radius)
                {
                    velocity.Y = 0.0f;
                }
                position.Y = 0;
            }
            base.UpdatePosition(time);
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
        /// Each sensor that hit this frame adds one translation matrix at its hit point.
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
            toSpawn.Clear();
        }

        /// <summary>
        /// Distance is clamped to 1, so the threat never exceeds baseThreat and never divides by
        /// zero. EnemyBoss3.AI compares these values when picking its target.
        /// </summary>
        public float GetThreat(Vector3 position)
        {
            float dist = Vector3.Distance(this.position, position);
            if (dist < 1.0f)
                dist = 1.0f;

            return baseThreat / dist;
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
