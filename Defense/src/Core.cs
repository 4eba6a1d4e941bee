/*
 * Models a static objective whose energy sets both how it looks and when it dies. Update fades the
 * hit flash, spins and scales the bones named Core according to energy, marks the core dead at
 * zero, regenerates energy and runs a particle pulse while pulseTimer is positive. Only
 * ReceiveDamage starts that pulse, when healing brings energy to full. UpdatePosition sets the
 * height from terrain hits of the downward sensor built in the constructor. GetThreat gives the
 * core a pull that grows as an entity gets closer.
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
	public class Core : RigidBody, IRenderable, IEntity, IRigidBody, IPhysical, ILocatable, ICollidable
	{
		List<IEntity> toSpawn = new List<IEntity>();
		private ArticulatedModel model;
		private List<ArticulatedBone> bones;

		private ILocatable target;
		public float coreRotation;
		public float energy = 100;
		private float pulseTimer;
		private float flash;
		private IEntity parent;
		private bool isDead;

		private Sensor groundSensor = new Sensor();

		private float baseThreat = 1500;

		public Core(ArticulatedModel model)
		{
			this.model = model;
			bones = model.CopyBones();
			radius = 35;
			isStatic = true;

			groundSensor = new Sensor();
			// The sensor starts 70 above the origin and reaches 87.5 down, so it finds ground up
			// to 17.5 below the core.
			groundSensor.Position = new Vector3(0, radius * 2, 0);
			groundSensor.Direction = Vector3.Down;
			groundSensor.Range = radius * 2.5f;
			sensors.Add(groundSensor);
		}

		public static IEntity Create(ArticulatedModel model)
		{
			return new Core(model);
		}

		public void Init(GraphicsDevice device)
		{

		}
		public void CauseDamage(IEntity target)
		{
		}
		public void ReceiveDamage(IEntity source, float amount)
		{
			// A positive amount from a Weapon, Vehicle or Turret is ignored. A negative amount
			// from any source heals the core.
			if (amount < 0 || !(source is Weapon || source is Vehicle || source is Turret))
			{
				energy -= amount;
				flash = 1;
				// Healing to full starts a three-second pulse and drops energy to 75. For example,
				// energy 90 healed by 15 reaches 105, pulses and becomes 75.
				if (energy >= 100 && amount < 0)
				{
					pulseTimer = 3;
					energy = 75;
				}
			}
		}
		public float Flash { get { return flash; } }

		public List<IEntity> Spawn()
		{
			return null;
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
			set { isDead = value; }
			get { return isDead; }
		}

		public override void Update(float time)
		{
			flash -= time * 2;
			if (flash < 0)
			{
				flash = 0;
			}
			// Near full energy the flash is replaced by an oscillation between 0.1 and 1.4 driven
			// by coreRotation.
			if (energy >= 95)
			{
				flash = 0.75f + 0.65f * (float)Math.Sin(coreRotation * 5);
			}
			pulseTimer -= time;
			contactPoints.Clear();
			base.Update(time);
			// Spin speeds up with energy. At time 0.02 and energy 100 the angle grows by 0.01 plus
			// 0.02 squared, which is 0.0004.
			coreRotation += time * 0.5f + time * energy / 100 * (time * energy / 100);
			for (int c = 0; c < bones.Count; c++)
			{
				ArticulatedBone bone = bones[c];
				if (bone.Name.Contains("Core"))
				{
					bone.Set(Matrix.CreateScale(energy / 100) * Matrix.CreateRotationX(coreRotation));
				}
			}
			// The death check runs before regeneration, so isDead is set and the sound plays on
			// each update while energy stays at or below zero.
			if (energy <= 0)
			{
				isDead = true;
				DravaDorAudio.Play("explosion");
			}
			energy += 0.3f * time;
			if (energy >= 100)
			{
				energy = 100;
			}
			if (pulseTimer > 0)
			{
				DynamicParticleDescriptor desc = new DynamicParticleDescriptor(ParticleEmitter.Backfire, Vector3.One, 0, 1, 16, true, 300, 2);
				// The burst starts 75 above the core and sinks toward it as pulseTimer runs down.
				// Particles and a snowfield pulse are issued on every frame of the pulse.
				MainScreen.dynamicParticles.Add(null, position + Vector3.Up * 25 * pulseTimer, orientation, desc.speed, 20, desc);
				MainScreen.snowfield.TriggerPulse();
			}
		}

		protected override void UpdatePosition(float time)
		{
			// Resting on an EnemyBoss2 skips the whole position step, base update included.
			if (groundSensor.Who is EnemyBoss2)
			{
				return;
			}
			if (groundSensor.Hit)
			{
				int c_count = 0;
				float y = 0;
				for (int c = 0; c < sensors.Count; c++)
				{
					Sensor sensor = sensors[c];
					// Only terrain hits count toward height; if groundSensor hits something else,
					// the count is zero and the height is kept.
					if (sensor.Hit && sensor.Who is HeightMapEnvironment)
					{
						y += sensor.Result.Y;
						c_count++;
					}
				}
				velocity.Y = 0;
				if (c_count > 0)
				{
					position.Y = y / c_count;
				}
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

		public ILocatable Target
		{
			get { return target; }
			set { target = value; }
		}

		public List<Matrix> Markers
		{
			get
			{
				List<Matrix> ret = new List<Matrix>();
				for (int c = 0; c < sensors.Count; c++)
				{
					Sensor hitpoint = sensors[c];
					if (hitpoint.Hit)
					{
						ret.Add(Matrix.CreateTranslation(hitpoint.Result));
					}
				}
				return ret;
			}
		}
		public void AI(List<IEntity> entities)
		{
			toSpawn.Clear();
		}

		public float GetThreat(Vector3 position)
		{
			float distance = Vector3.Distance(this.position, position);
			// Distance is clamped to 1, so threat peaks at 1500. At 300 units it is 5.
			if (distance < 1)
			{
				distance = 1;
			}
			return baseThreat / distance;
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
