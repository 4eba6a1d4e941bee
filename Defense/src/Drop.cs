/*
 * Models a short-lived pickup that carries bonus values set by whoever spawns it, as EnemyBoss1
 * does on death. Update counts down a six-second life and picks a particle colour from the bonuses
 * that are set. On the first Vehicle contact it adds every nonzero bonus to that vehicle, shows a
 * text particle for each, and dies. UpdateCollisionVolumes lifts the pickup sphere above its
 * position. Render draws nothing, so the particles are what shows.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using ZalteRo;

namespace Defense
{
	public class Drop : RigidBody, IRenderable, IEntity, IRigidBody, IPhysical, ILocatable, ICollidable
	{
		private ArticulatedModel model;

		public float weaponStrength;
		public float rateOfFire;
		public float invincibilityTime;
		public float turretStrength;
		public float baitStrength;
		public float turretCount;
		public float heal;

		private float flash;
		private IEntity parent;
		private bool isDead;
		/// <summary>
		/// Seconds before an uncollected drop expires. It also sets the swirl speed in Update.
		/// </summary>
		private float lifetime = 6;

		public Drop(ArticulatedModel model)
		{
			radius = 30;
			isImmaterial = true;
		}
		public static IEntity Create(ArticulatedModel model)
		{
			return new Drop(model);
		}
		public void Init(GraphicsDevice device)
		{

		}
		public void CauseDamage(IEntity target)
		{
		}
		public void ReceiveDamage(IEntity source, float amount)
		{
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
			lifetime -= time;
			// Once expired, isDead stays set and the sound plays again on each further update.
			if (lifetime <= 0)
			{
				isDead = true;
				DravaDorAudio.Play("meep");
			}
			// Later checks overwrite the colour, so with several bonuses set the last one in this
			// list wins, with heal highest. Invincibility alone gives the same colour as no bonus.
			Vector3 effectcolor = Vector3.One;
			if (weaponStrength > 0)
			{
				effectcolor = Vector3.Right;
			}
			if (rateOfFire > 0)
			{
				effectcolor = Vector3.Backward + Vector3.Up;
			}
			if (invincibilityTime > 0)
			{
				effectcolor = Vector3.One;
			}
			if (turretStrength > 0)
			{
				effectcolor = Vector3.Up;
			}
			if (baitStrength > 0)
			{
				effectcolor = Vector3.Right + Vector3.Backward;
			}
			if (turretCount > 0)
			{
				effectcolor = Vector3.Up + Vector3.Right;
			}
			if (heal > 0)
			{
				effectcolor = Vector3.Backward;
			}
			for (int c = 0; c < contactPoints.Count; c++)
			{
				ContactPoint cp = contactPoints[c];

				// Only the first vehicle contact in a frame takes the bonuses; the loop ends there.
				Vehicle vehicle = cp.Who as Vehicle;
				if (vehicle != null)
				{
					DynamicParticleDescriptor descriptor = new DynamicParticleDescriptor(Vector3.One, 16, 3);
					if (weaponStrength > 0)
					{
						// Caps are tested before adding, so a stat can pass its cap once. For
						// example, weaponStrength 4 plus 0.5 gives 4.5, and after that further
						// pickups add nothing.
						if (vehicle.weaponStrength <= 4)
						{
							vehicle.weaponStrength += weaponStrength;
						}
						// Every bonus except invincibility adds 100 to the vehicle's baseThreat.
						vehicle.baseThreat += 100;
						MainScreen.dynamicTextParticles.Add(null, position, orientation, 25, "CANNON+", descriptor);
					}
					if (rateOfFire > 0)
					{
						// The rate drops only while above 0.05. For example, 0.08 minus 0.05 gives
						// 0.03, and later pickups no longer lower it.
						if (vehicle.rateOfFire > 0.05f)
						{
							vehicle.rateOfFire -= rateOfFire;
						}
						vehicle.baseThreat += 100;
						MainScreen.dynamicTextParticles.Add(null, position, orientation, 25, "PULSE RATE+", descriptor);
					}
					if (invincibilityTime > 0)
					{
						vehicle.invincibilityTime += invincibilityTime;
						MainScreen.dynamicTextParticles.Add(null, position, orientation, 25, "INVINCIBILITY", descriptor);
					}
					if (turretStrength > 0)
					{
						if (vehicle.turretStrength <= 4)
						{
							vehicle.turretStrength += turretStrength;
						}
						vehicle.baseThreat += 100;
						MainScreen.dynamicTextParticles.Add(null, position, orientation, 25, "TURRET WEAPON+", descriptor);
					}
					if (baitStrength > 0)
					{
						if (vehicle.baitStrength <= 5)
						{
							vehicle.baitStrength += baitStrength;
						}
						vehicle.baseThreat += 100;
						MainScreen.dynamicTextParticles.Add(null, position, orientation, 25, "BAIT+", descriptor);
					}
					if (turretCount > 0)
					{
						// Below the per-player limit the drop adds turrets. At the limit it
						// instead zeroes each wait-list entry and restores every existing turret
						// to full energy.
						if (vehicle.turretCount < MainScreen.maxTurretPerPlayer)
						{
							vehicle.turretCount += turretCount;
						}
						else
						{
							for (int wT = 0; wT < vehicle.turretWaitList.Count; wT++)
							{
								vehicle.turretWaitList[wT] = 0;
							}
							for (int T = 0; T < vehicle.turretList.Count; T++)
							{
								vehicle.turretList[T].energy = vehicle.turretList[T].maxEnergy;
							}
						}
						vehicle.baseThreat += 100;
						MainScreen.dynamicTextParticles.Add(null, position, orientation, 25, "TURRET+", descriptor);
					}
					if (heal > 0)
					{
						// Repair raises maximum energy by the heal amount and refills energy to
						// the new maximum.
						vehicle.maxEnergy += heal;
						vehicle.energy = vehicle.maxEnergy;
						vehicle.baseThreat += 100;
						MainScreen.dynamicTextParticles.Add(null, position, orientation, 25, "REPAIR", descriptor);
					}
					// One colour-matched burst and one sound mark the pickup, however many bonuses
					// were applied.
					DynamicParticleDescriptor desc = new DynamicParticleDescriptor(ParticleEmitter.Fireball, effectcolor, 2, 1, 8, true, 65, 1);
					MainScreen.dynamicParticles.Add(null, position, orientation, desc.speed, 100, desc);
					isDead = true;
					DravaDorAudio.Play("heal");
					break;
				}
			}
			// A swirl is emitted every frame at speed 60 plus 5 per remaining second, so 90 at
			// spawn and 60 at expiry.
			DynamicParticleDescriptor desc_swirl = new DynamicParticleDescriptor(ParticleEmitter.FireballSpawn, effectcolor, 2, 1, 8, true, 60 + 5 * lifetime, 1);
			MainScreen.dynamicParticles.Add(null, position, orientation, desc_swirl.speed, 5, desc_swirl);
		}

		public override void UpdateCollisionVolumes(int queryID)
		{
			base.UpdateCollisionVolumes(queryID);
			// After the base update places the sphere, it is raised by one radius (30) along the
			// drop's up axis.
			boundingSphere.Center += orientation.Up * radius;
		}
		public void Render(GraphicsDevice device, Effect effect, BoundingFrustum frustum)
		{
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
			get { return null; }
			set { }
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
