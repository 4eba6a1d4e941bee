using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using ZalteRo;

namespace Defense
{
	public class Weapon : RigidBody, IRenderable, IEntity, IRigidBody, IPhysical, ILocatable, ICollidable
	{
		// Fields
		private ArticulatedModel model;
		private List<ArticulatedBone> bones;
		float lifespan = 1.5f;
		private float flash;
		private ILocatable target = new Location();
		private IEntity parent;
		public float strength = 1.0f;
		private bool isDead;

		public Weapon(ArticulatedModel model)
		{
			// Marked immaterial so the physics reports contacts without the projectile pushing
			// other bodies.
			isImmaterial = true;

			this.model = model;
			// Each projectile gets its own bone copy, so posing one instance does not change
			// others sharing the model.
			this.bones = model.CopyBones();
			this.radius = 1f;

			Scale = Vector3.One * this.radius;
		}

		public static IEntity Create(ArticulatedModel model)
		{
			return new Weapon(model);
		}

		public void Init(GraphicsDevice device) { }

		public void CauseDamage(IEntity target)
		{
			if (target != null && !(target is EnemySpawn))
			{
				// do damage to him
				target.ReceiveDamage(this, strength);

				// Only these enemy types report a kill to the parent, worth strength * 10, so
				// strength 1 reports 10.
				if (target is Enemy || target is EnemySpinner
					|| target is EnemyFlammer || target is EnemySkull
					|| target is EnemyBoss1 || target is EnemyMortar
					|| target is EnemyBoss2 || target is EnemyBoss3 || target is EnemyFinalBoss)
				{
					this.ReportDeath(target, strength * 10);
				}

				// Negative strength gives an extra particle halo at the target.
				if (strength < 0)
				{
					DynamicParticleDescriptor dpd = new DynamicParticleDescriptor(
						ParticleEmitter.Halo, Vector3.Up, 3,
						1, 16f, false, 25f, 3f);

					MainScreen.dynamicParticles.Add(
						null,
						target.Position, target.Orientation, dpd.speed,
						25, dpd);
				}
			}
		}

		public void ReceiveDamage(IEntity source, float amount)
		{
			isDead = true;
		}

		/// <summary>
		/// The 'flash' of the attack-- used for the light
		/// </summary>
		public float Flash { get { return flash; } }

		/// <summary>
		/// The bullet doesn't spawn anything
		/// </summary>
		public List<IEntity> Spawn() { return null; }

		/// <summary>
		/// The parent of many attacks (like bullets) will be the entity
		/// that fires them.
		/// </summary>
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
			// Lifespan starts at 1.5 seconds; the projectile dies once it runs below zero even
			// with no hit.
			lifespan -= time;
			if (lifespan < 0)
			{
				isDead = true;
			}

			if (isDead)
				return;

			UpdatePosition(time);

			bool removeBullet = false;

			for (int i = 0; i < contactPoints.Count; i++)
			{
				ContactPoint collision = contactPoints[i];
				IEntity hit = collision.Who as IEntity;

				// Contacts with the firing entity are skipped so the projectile does not hit its
				// own shooter at spawn.
				if (hit == this.parent)
					continue;

				// Terrain contact does not end the projectile, nor undo a hit before it in this
				// step; it bounces along the snow and keeps damaging until it hits something else
				// or expires.
				removeBullet |= !(collision.Who is HeightMapEnvironment);

				if (collision.Who is HeightMapEnvironment)
				{
					// we need to pass information about the
					// state of the bullet, in this case, the power
					MainScreen.snowfield.AddModifier(
						new HeightModifier(this.position, -0.05f, 10f * this.strength));

					if (MainScreen.dynamicParticles != null)
					{
						DynamicParticleDescriptor dpd = new DynamicParticleDescriptor(
						ParticleEmitter.Halo, Vector3.One * 0.85f, 0,
						// snow is a billboard (1), all others are triangles (0)
						1, 8f, true, 100 + (5 * strength), 1f);

						MainScreen.dynamicParticles.Add(
							null,
							this.position, this.orientation, dpd.speed,
							100, dpd);
					}

					// Lifting by one radius moves it off the surface so the same terrain contact
					// is not found again next step.
					this.position.Y += this.radius;
				}

				if (hit != null)
				{
					CauseDamage(hit);
				}
			}

			if (removeBullet)
			{
				isDead = true;
			}

			// Spin is driven by remaining lifespan, so it turns at fixed rates (5 yaw, 7 pitch per
			// second) with no stored angle.
			this.orientation = Matrix.CreateFromYawPitchRoll(
				lifespan * 5, lifespan * 7, 0.0f);
		}

		public void Render(GraphicsDevice device, Effect effect, BoundingFrustum frustum)
		{
			effect.Parameters["matWorld"].SetValue(this.WorldTransformation);
			model.Render(device, effect, frustum);
		}

		public Vector3 Min { get { return model.Min; } }
		public Vector3 Max { get { return model.Max; } }

		public bool IsInitialized { get { return true; } }

		/// <summary>
		/// Targets
		/// </summary>
		public List<Matrix> Markers
		{
			get
			{
				List<Matrix> result = new List<Matrix>();
				for (int i = 0; i < sensors.Count; i++)
				{
					Sensor sensor = sensors[i];
					if (sensor.Hit)
					{
						result.Add(Matrix.CreateTranslation(sensor.Result));
					}
				}
				return result;
			}
		}

		/// <summary>
		/// The bullet has no logic
		/// </summary>
		public void AI(List<IEntity> entities) { }

		/// <summary>
		/// Give me a threat rating!
		/// </summary>
		public float GetThreat(Vector3 position) { return 0f; }

		/// <summary>
		/// Used by someone to report when they want to remove us.
		/// </summary>
		public void ReportDeath(IEntity who, float value)
		{
			if (parent != null) parent.ReportDeath(who, value);
		}
	}
}
