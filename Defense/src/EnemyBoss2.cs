/*
 * A boss enemy falls until its ground sensor hits or it reaches height zero, then makes a one-time
 * landing dent and blast, spins up and opens its wings over four seconds. Once mostly open it
 * drives toward its target and fires mortar shots; it takes no damage until fully open. Update
 * runs each frame's sequence: timers, landing, spin and opening, steering, contact filtering,
 * integration, turning, bone posing and spawning. New entities are queued in toSpawn for Spawn to
 * return, AI picks targets, and ReportDeath forwards kills to the parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using ZalteRo;

namespace Defense {
  public class EnemyBoss2 : RigidBody, IRenderable, IEntity {

    ArticulatedModel model;
    List<ArticulatedBone> bones;
    float spin;
    float spinUp;
    float opening;
    float flash;

    /// <summary>
    /// To receive report-back.
    /// </summary>
    IEntity parent;

    /// <summary>
    /// Whether this spawn is to be removed from the list.
    /// </summary>
    bool isDead;

    /// <summary>
    /// An optional target.
    /// </summary>
    ILocatable target = new Location();
    Sensor groundSensor = new Sensor();
    List<IEntity> toSpawn = new List<IEntity>();
    public float energy = 2000;
    /// <summary>
    /// The constructor overwrites this with 500, so 500 is what is reported on death.
    /// </summary>
    public float score = 10000;
    bool firstDrop = true;
    /// <summary>
    /// The first shot waits at least these 3 seconds and also needs opening of at least 0.75.
    /// </summary>
    float hitTimer = 3;
    float hitRate = 0.5f;

    /// <summary>
    /// With radius 100 the ground sensor starts 200 up and casts 250 down, ending 50 below height
    /// zero of its frame.
    /// </summary>
    public EnemyBoss2(ArticulatedModel model) {
      this.model = model;
      bones = model.CopyBones();
      radius = 100;
      score = 500;
      scale = Vector3.One * 5;
      groundSensor = new Sensor();
      groundSensor.Position = new Vector3(0, radius * 2, 0);
      groundSensor.Direction = Vector3.Down;
      groundSensor.Range = radius * 2.5f;
      sensors.Add(groundSensor);
    }

    public static IEntity Create(ArticulatedModel model) {
      return new EnemyBoss2(model);
    }

    public void Init(GraphicsDevice device) { }

    public void CauseDamage(IEntity target) { }

    /// <summary>
    /// Damage is ignored until opening reaches 1, four seconds after landing.
    /// </summary>
    public void ReceiveDamage(IEntity source, float amount) {
      if (opening < 1) {
        /// Invincible while opening.
        return;
      }
      energy -= amount;
      flash = 1;
      // The isDead check makes the drops, effects and kill report happen only once even if more
      // damage arrives.
      if (energy <= 0 && !isDead) {
        // Death.
        toSpawn.Clear();
        // Three drops are scattered within 2 * radius in +X and +Z of the boss, each given one
        // bonus chosen by the random case.
        for (int c = 0; c < 3; c++) {
          Drop d = EntityFactory.Instance.Get("Drop", null) as Drop;
          d.Position = position + new Vector3(XNAHelper.Random(0, 2 * radius), 0, XNAHelper.Random(0, 2 * radius));
          switch (XNAHelper.Random(0, 7)) {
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
              d.baitStrength = 1f;
              break;
            case 5:
              d.turretCount = 1;
              break;
            case 6:
              d.heal = 1;
              break;
            default:
              d.heal = 1f;
              break;
          }
          toSpawn.Add(d);
        }
        IsDead = true;
        DravaDorAudio.Play("explosion");
        DynamicParticleDescriptor p1 = new DynamicParticleDescriptor(ParticleEmitter.Exploder, new Vector3 (0.6f, 0.5f, 0.5f), 0, 0, 12, true, 60, 0.75f);
        MainScreen.dynamicParticles.Add(null, position, orientation,
p1.speed, 250, p1);
        DynamicParticleDescriptor p = new DynamicParticleDescriptor ( ParticleEmitter.Fire, new Vector3 (0.6f, 0.5f, 0.5f), 0, 0, 12, true, 60, 0.5f);
        MainScreen.dynamicParticles.Add(null, position, orientation,
p.speed, 250, p);


        // Credit goes to the damaging entity, not the parent, together with the score.
        if (source != null)
          source.ReportDeath(this, score);
      }
    }

    public float Flash {
      get { return flash; }
    }

    public override void Update(float time) {
      // Flash decays at 2 per second, so a hit's flash of 1 fades in half a second.
      flash -= time * 2;
      if (flash < 0)
        flash = 0;
      hitTimer -= time;


      /// SENSORS
      if (groundSensor.Hit || position.Y <= 0)
      {
        // Until the first landing the spin, opening, wing posing and height clamping are all
        // inactive and the boss falls freely.
        if (firstDrop) {
          MainScreen.snowfield.AddModifier(new HeightModifier(position, -1, radius * 3));
          /// EFFECTS 1
          DynamicParticleDescriptor p = new DynamicParticleDescriptor(ParticleEmitter.Exploder, Vector3.One * 0.85f, 0, 1, 8, true, 300, 1);
          MainScreen.dynamicParticles.Add(null, position, orientation,
  p.speed, 1500, p);
          /// EFFECTS 2
          p = new DynamicParticleDescriptor(ParticleEmitter.Fire, Vector3.One * 0.85f, 0, 1, 8, true, 300, 1);
          MainScreen.dynamicParticles.Add(null, boundingSphere.Center, orientation,
  p.speed, 1500, p);

          firstDrop = false;
        }
      }

      if (!firstDrop)
      {
        /// ROTATE
        spin += time * spinUp * (4 + velocity.Length() / 25);
        /// OPEN
        opening += time * (1f / 4f);
        if (opening > 1)
          opening = 1;
        spinUp += time;
        if (spinUp > 1)
          spinUp = 1;
      }

      /// STEER
      Matrix desiredOrient = Matrix.Identity;
      // When there is no target, or it is directly above or below, the desired heading stays the
      // identity's Backward, so the boss turns toward that fixed direction.
      if (target != null && (target.Position.X != position.X || target.Position.Z != position.Z)) {
        // The heading is flattened to the XZ plane so the boss never pitches toward a target above
        // or below.
        desiredOrient.Backward = Vector3.Normalize(new Vector3(target.Position.X - position.X, 0, target.Position.Z - position.Z));
        desiredOrient.Up = Vector3.Up;
        desiredOrient.Right = Vector3.Cross(desiredOrient.Backward, desiredOrient.Up);
      }

      if (opening >= 0.75f) {
        // Thrust is applied only while slower than 75 or not moving along the facing, which caps
        // forward speed near 75.
        if (velocity.Length() < 75 ||
            Vector3.Dot(orientation.Backward, velocity) <= 0) {
          ApplyAcceleration(orientation.Backward * 50);
        }
      }

      // For contacts other than the listed types, the parts of force and velocity that point
      // against the contact normal are removed, so the boss slides along the obstacle instead of
      // pushing into it.
      for (int c = 0; c < contactPoints.Count; c++) {

          ContactPoint cp = contactPoints[c];
          if (cp.Who is HeightMapEnvironment || 
              cp.Who is Turret ||
              cp.Who is Vehicle || 
              cp.Who is Core || 
              cp.Who is Decoy)
            continue;
          if (Vector3.Dot(force, cp.Normal) < 0) {
            Vector3 proj = cp.Normal * Vector3.Dot(force, cp.Normal);
            force -= proj;
          }
          if (Vector3.Dot(velocity, cp.Normal) < 0) {
            Vector3 proj = cp.Normal * Vector3.Dot(velocity, cp.Normal);
            velocity -= proj;
          }
       
      }
      UpdateVelocity(time);
      UpdatePosition(time);
      // Force and torque are cleared after integration so accelerations do not build up across
      // frames.
      force = Vector3.Zero;
      torque = Vector3.Zero;

      /// ORIENT
      float dot = (1 - Vector3.Dot(orientation.Backward, desiredOrient.Backward)) * 0.5f;
      if (dot > 0.01f)
        dot = 1;
      else
        dot /= 0.01f;

      float dir = 1;
      // The sign of the facing's dot with the desired Right decides which way to turn about the
      // boss's own Up.
      if (Vector3.Dot(orientation.Backward, desiredOrient.Right) < 0)
        dir = -1;
      orientation *= Matrix.CreateFromAxisAngle(orientation.Up, (float)Math.PI * dot
          * dir * time);


      if (!firstDrop)
      {
        /// APPLY WINGS
        float angle = opening * (float)Math.PI / 2;

        for (int c = 0; c < bones.Count; c++) {
          ArticulatedBone b = bones[c];
          if (b.Name.Contains("Left"))
            b.Set(Matrix.CreateFromYawPitchRoll(0, 0, angle));
          if (b.Name.Contains("Right"))
            b.Set(Matrix.CreateFromYawPitchRoll(0, 0, -angle));
          if (b.Name.Contains("Up"))
            b.Set(Matrix.CreateRotationY(-angle));
          if (b.Name.Contains("Down"))
            b.Set(Matrix.CreateRotationY(angle));
        }
      }


      if (!isDead) {
        // The list is cleared every living frame, so Spawn must be read after this frame's Update;
        // after death it is no longer cleared here and keeps the drops queued by ReceiveDamage.
        toSpawn.Clear();
        /// MISSILE
        if (hitTimer <= 0) {
          if (opening >= 0.75f)
          {
            hitTimer = XNAHelper.Random(0.15f, 0.35f);
            Mortar b = EntityFactory.Instance.Get("MortarShot", this) as Mortar;
          // Shots start 1.25 * radius above the boss, offset by up to radius in +X and +Z, with
          // zero velocity and doubled radius.
          b.Position = position + Vector3.Up * 1.25f * radius + Vector3.Right * XNAHelper.Random(0, radius) + Vector3.Backward * XNAHelper.Random(0, radius);
            b.Orientation = orientation;
            b.Velocity = Vector3.Zero;
            b.energy = 15f;
            b.Radius *= 2;
            b.score = 100;
            b.IsSilent = true;
            toSpawn.Add(b);
          }
        }
      }
    }

    protected override void UpdateVelocity(float time) {
      // On the ground, sideways velocity along Right is removed, so the boss moves only forward,
      // back and vertically.
      if (groundSensor.Hit) {
        Vector3 proj = orientation.Right * Vector3.Dot(orientation.Right, velocity);
        velocity -= proj;
      }
      base.UpdateVelocity(time);
    }

    protected override void UpdatePosition(float time) {
      if (!firstDrop) {


        if (groundSensor.Hit) {
          // The height becomes the average of the Y values of every hit sensor; count is at least
          // 1 because the ground sensor itself hit.
          int count = 0;
          position.Y = 0;
          for (int c = 0; c < sensors.Count; c++) {
            Sensor s = sensors[c];
            if (s.Hit) {
              position.Y += s.Result.Y;
              count++;
            }
          }
          velocity.Y = 0;
          position.Y /= count;
        }
        else {
          // Off the ground after landing, the height is forced to zero, and vertical velocity is
          // cleared only when below radius.
          if (position.Y < radius)
            velocity.Y = 0;
          position.Y = 0;
        }
      }
      position += velocity * time;
    }

    public override void UpdateCollisionVolumes(int queryID) {
      base.UpdateCollisionVolumes(queryID);
      // After the base recomputes the volume, the sphere is shrunk to half the radius, 50 with the
      // default radius.
      boundingSphere.Radius = radius * 0.5f;
    }

    /// <summary>
    /// Renders the boss.
    /// </summary>
    public void Render(GraphicsDevice device, Effect effect,
        BoundingFrustum frustum) {
      // The model is lifted by 0.85 * radius * opening in world space, up to 85 units when fully
      // open.
      effect.Parameters["matWorld"].SetValue(WorldTransformation * Matrix.CreateTranslation(0, 0.85f * radius * opening, 0));
      model.SetBones(effect, null, bones);
      model.Render(device, effect, frustum);
    }

    public Vector3 Min {
      get { return model.Min; }
    }

    public Vector3 Max {
      get { return model.Max; }
    }

    public bool IsInitialized {
      get { return true; }
    }

    #region IEntity Members

    /// <summary>
    /// Set/retrieves the target.
    /// </summary>
    public ILocatable Target {
      get {
        return target;
      }
      set {
        target = value;
      }
    }

    /// <summary>
    /// Retrieves a list of the marker points at the sensor hits.
    /// </summary>
    public List<Matrix> Markers {
      // One translation matrix is returned for each sensor that currently hits, placed at its hit
      // point.
      get {
        List<Matrix> markers = new List<Matrix>();
        for (int c = 0; c < sensors.Count; c++) {
          Sensor s = sensors[c];
          if (s.Hit)
            markers.Add(Matrix.CreateTranslation(s.Result));
        }
        return markers;
      }
    }

    public override Matrix WorldTransformation {
      get {
        // The spin rotates about the local Y axis before the base world transform, so it turns the
        // model without changing orientation.
        return Matrix.CreateRotationY(spin) * base.WorldTransformation;
      }
    }

    /// <summary>
    /// Set/retrieves the parent entity which receives callbacks.
    /// </summary>
    public IEntity Parent {
      get {
        return parent;
      }
      set {
        parent = value;
      }
    }

    /// <summary>
    /// Set/retrieves whether this entity should be removed.
    /// </summary>
    public bool IsDead {
      get {
        return isDead;
      }
      set {
        isDead = value;
      }
    }

    /// <summary>
    /// Fetches instantiated entities hatched during an AI pass.
    /// </summary>
    /// <returns>List of instantiated entities.</returns>
    public List<IEntity> Spawn() {
      return toSpawn;
    }

    /// <summary>
    /// Seek new target.
    /// </summary>
    /// <param name="entities">The list of potential targets.</param>
    public void AI(List<IEntity> entities) {
      // A dead target is dropped, then one random candidate replaces the current target if there
      // is none or the candidate's threat is higher; a target that is not an IEntity counts as
      // none.
      if (entities.Count == 0)
        return;
      IEntity currentTarget = target as IEntity;
      if (currentTarget != null && currentTarget.IsDead) {
        target = null;
        currentTarget = null;
      }
      int i = XNAHelper.Random(0, entities.Count);
      IEntity newTarget = entities[i];
      if (currentTarget == null || newTarget.GetThreat(position) > currentTarget.GetThreat(position)) {
        target = newTarget;
      }
    }

    #endregion

    #region INode Members

    /// <summary>
    /// Returns the accumulated threat.
    /// </summary>
    /// <param name="position">The position to base threat value on.</param>
    public float GetThreat(Vector3 position) {
      // The boss reports zero threat wherever it is asked from.
      return 0;
    }

    #endregion

    /// <summary>
    /// Used by entities to report death to the controlling entities.
    /// </summary>
    /// <param name="who">Who died.</param>
    /// <param name="value">The value of who died.</param>
    public void ReportDeath(IEntity who, float value) {
      // Reports from spawned entities reach the parent only when one is set.
      if (parent != null)
        parent.ReportDeath(who, value);
    }

  }
}
