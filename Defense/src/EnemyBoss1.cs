/*
 * Runs a boss that appears shrunken and harmless, grows to full size, then chases and strikes the
 * most threatening entity it samples. smallTimer links the phases. While it is above 0.3 the boss
 * stays at scale 0.4 and ignores damage; below that, scale and radius grow to full and AI may
 * attack. Update runs its own physics step of thrust, contact response, velocity and position
 * without calling the base Update, and turns toward the target AI chose. When energy runs out,
 * ReceiveDamage queues one Drop with a random bonus for Spawn and reports the score to the source
 * of the damage.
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
	public class EnemyBoss1 : RigidBody, IRenderable, IEntity, IRigidBody, IPhysical, ILocatable, ICollidable
	{
		private ArticulatedModel model;
		private List<ArticulatedBone> bones;
		private ILocatable target = new Location();
		private Sensor groundSensor = new Sensor();
		private float flash;
		private IEntity parent;
		private bool isDead;

		public float energy = 500;
		public float score = 2500;
		/// <summary>
		/// Seconds of the shrunken opening phase. It gates damage, scaling and attacks, and Update
		/// clamps it at zero.
		/// </summary>
		private float smallTimer = 5;
		List<IEntity> toSpawn = new List<IEntity>();

		public EnemyBoss1(ArticulatedModel model)
		{
			this.model = model;
			if (model != null)
			{
				bones = model.CopyBones();
			}
			radius = 35;
			groundSensor = new Sensor();
			groundSensor.Position = new Vector3(0, radius * 2, 0);
			groundSensor.Direction = Vector3.Down;
			groundSensor.Range = radius * 2.5f;
			sensors.Add(groundSensor);
		}
		public static IEntity Create(ArticulatedModel model)
		{
			return new EnemyBoss1(model);
		}
		public void Init(GraphicsDevice device)
		{

		}
		/// <summary>
		/// Deals a fixed 1 damage. A Core takes it, because EnemyBoss1 is not among the sources
		/// Core.ReceiveDamage ignores.
		/// </summary>
		public void CauseDamage(IEntity target)
		{
			if (target != null)
			{
				target.ReceiveDamage(this, 1);
			}
		}
		public void ReceiveDamage(IEntity source, float amount)
		{
			if (smallTimer > 0.3f)
			{
				return;
			}
			energy -= amount;
			flash = 1;
			// The isDead guard ensures the drop, effects and score report happen once, even if
			// more damage arrives.
			if (energy <= 0 && !isDead)
			{
				toSpawn.Clear();
				for (int c = 0; c < 1; c++)
				{
					Drop drop = EntityFactory.Instance.Get("Drop", null) as Drop;
					drop.Position = position + new Vector3(XNAHelper.Random(0, 2 * radius, 1), 0, XNAHelper.Random(0, 2 * radius, 1));
					// Each case sets one bonus. Any result outside 0 to 6 falls to default and
					// gives heal, as case 6 does.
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
							drop.baitStrength = 1f;
							break;
						case 5:
							drop.turretCount = 1f;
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
				isDead = true;
				DravaDorAudio.Play("explosion");
				DynamicParticleDescriptor desc = new DynamicParticleDescriptor(ParticleEmitter.FireballSpawn, new Vector3(0.6f, 0.5f, 0.5f), 0, 0, 12, true, 150, 0.75f);
				MainScreen.dynamicParticles.Add(null, position, orientation, desc.speed, 1500, desc);
				desc = new DynamicParticleDescriptor(ParticleEmitter.Fireball, new Vector3(0.6f, 0.5f, 0.5f), 0, 0, 12, true, 150, 0.5f);
				MainScreen.dynamicParticles.Add(null, position, orientation, desc.speed, 1500, desc);
				// With a null source, the score is not reported.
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
			set
			{
				isDead = value;
			}
			get
			{
				return isDead;
			}
		}
		public override void Update(float time)
		{
			flash -= time * 2;
			if (flash < 0)
			{
				flash = 0;
			}
			smallTimer -= time;
			if (smallTimer < 0)
			{
				smallTimer = 0;
			}
			// Scale stays at 0.4 until smallTimer falls below 0.3, then equals 1 minus twice the
			// timer. That gives 0.4 at 0.3, 0.7 at 0.15 and 1 at zero, so radius grows from 14 to
			// 35.
			if (smallTimer == 0)
			{
				scale = Vector3.One;
			}
			else if (smallTimer < 0.3f)
			{
				scale = Vector3.One * (1f - smallTimer * 2);
			}
			else
			{
				scale = Vector3.One * 0.4f;
			}
			radius = 35 * scale.X;
			Matrix targetOrientation = Matrix.Identity;
			// The wanted facing is the level direction to the target. With no target, or one
			// directly above or below, it stays identity.
			if (target != null && (target.Position.X != position.X || target.Position.Z != position.Z))
			{
				targetOrientation.Backward = Vector3.Normalize(new Vector3(target.Position.X - position.X, 0, target.Position.Z - position.Z));
				targetOrientation.Up = Vector3.Up;
				targetOrientation.Right = Vector3.Cross(targetOrientation.Backward, targetOrientation.Up);
			}
			// Thrust follows the current facing and only applies below speed 40, so direction
			// comes from the turn at the end of Update.
			if (velocity.Length() < 40)
			{
				ApplyAcceleration(orientation.Backward * 15);
			}
			for (int c = 0; c < contactPoints.Count; c++)
			{
				ContactPoint cp = contactPoints[c];

				if (cp.Who is HeightMapEnvironment)
				{
					continue;
				}
				// For contacts other than terrain, force and velocity lose their component
				// pointing into the surface, so the boss slides along obstacles.
				if (Vector3.Dot(force, cp.Normal) < 0)
				{
					Vector3 norDir = cp.Normal * Vector3.Dot(force, cp.Normal);
					force -= norDir;
				}
				if (Vector3.Dot(velocity, cp.Normal) < 0)
				{
					Vector3 norDir = cp.Normal * Vector3.Dot(velocity, cp.Normal);
					velocity -= norDir;
				}
				AdjustContactPenetration(cp);
			}

			UpdateVelocity(time);
			UpdatePosition(time);
			force = Vector3.Zero;
			torque = Vector3.Zero;

			// turnLeft is (1 minus the cosine of the angle) / 2, giving 0 when aligned and 1 when
			// opposite. Above 0.01, about 11.5 degrees off, the boss turns at the full pi radians
			// per second. Below that the rate fades linearly to zero.
			float turnLeft = (1 - Vector3.Dot(orientation.Backward, targetOrientation.Backward)) * 0.5f;
			if (turnLeft > 0.01f)
			{
				turnLeft = 1;
			}
			else turnLeft /= 0.01f;
			float sign = 1;
			if (Vector3.Dot(orientation.Backward, targetOrientation.Right) < 0)
			{
				sign = -1;
			}

			orientation = orientation * Matrix.CreateFromAxisAngle(orientation.Up, 3.1415927f * turnLeft * sign * time);
		}

		protected override void UpdateVelocity(float time)
		{
			if (groundSensor.Hit)
			{
				// On the ground, the sideways component of velocity is removed, so the boss does
				// not drift sideways.
				Vector3 rightdir = orientation.Right * Vector3.Dot(orientation.Right, velocity);
				velocity -= rightdir;
			}
			base.UpdateVelocity(time);
		}


		protected override void UpdatePosition(float time)
		{
			if (groundSensor.Hit)
			{
				// groundSensor is itself in sensors, so c_count is at least 1 whenever it hits.
				// Height is the mean of every hitting sensor, whatever each one hit.
				int c_count = 0;
				position.Y = 0;
				for (int c = 0; c < sensors.Count; c++)
				{
					Sensor sensor = sensors[c];
					if (sensor.Hit)
					{
						position.Y += sensor.Result.Y;
						c_count++;
					}
				}
				velocity.Y = 0;
				position.Y /= c_count;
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

		public override void UpdateCollisionVolumes(int queryID)
		{
			base.UpdateCollisionVolumes(queryID);
			boundingSphere.Center += orientation.Up * radius;
			// The sphere is raised by one radius and sized to the scaled radius, so it grows with
			// the boss.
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
			if (entities.Count == 0)
			{
				return;
			}
			// A dead target is dropped. The initial Location is not an IEntity, so any candidate
			// replaces it.
			IEntity entity = target as IEntity;
			if (entity != null)
			{
				if (entity.IsDead)
				{
					target = null;
					entity = null;
				}
			}
			// Each call samples one random entity and switches to it if it gives a higher threat
			// from here. Over many calls the target shifts toward the most threatening entities
			// sampled.
			int index = XNAHelper.Random(0, entities.Count);
			IEntity toTest = entities[index];
			if (entity == null || toTest.GetThreat(position) > entity.GetThreat(position))
			{
				target = toTest;
			}
			if (target == null)
			{
				return;
			}
			float distance = Vector3.Distance(target.Position, position);
			// Attacks start only once the boss has grown. Within 125 it sprays particles and
			// lowers the snowfield 60 ahead; within 75 it also deals damage on every AI call.
			if (distance < 125 && smallTimer < 0.3f)
			{
				DynamicParticleDescriptor desc = new DynamicParticleDescriptor(ParticleEmitter.FireballSpawn, Vector3.One * 0.5f, 0, 2, 25, true, 250, 1);
				MainScreen.dynamicParticlesAdditive.Add(null, position + Vector3.Up * 30 + orientation.Backward * 40, orientation * Matrix.CreateFromAxisAngle(orientation.Right, 0.75f * 3.1415927f), desc.speed, 16, desc);
				MainScreen.snowfield.AddModifier(new HeightModifier(position + orientation.Backward * 60, -0.05f, 50f));
				if (distance < 75)
				{
					CauseDamage(target as IEntity);
				}
			}
		}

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
