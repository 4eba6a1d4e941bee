/*
 * Defines the game's moving objects: a base entity that carries momentum, mass, life, energy and
 * latching state, a projectile subclass that expires on a timer or on contact, and a weapon that
 * spawns projectile copies. Each step, momentum is changed by thrust, zone forces, friction and
 * queued collision or restraint events, and is then integrated into position. Collision events and
 * restraints wait in lists that are cleared whenever they are processed. Momentum is used directly
 * as velocity, so mass enters here only through the collision exchanges in Collide and
 * ProcessCollisions. A latched entity ignores its own motion and takes its pose from the host's
 * transform until the host is dead or deletable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ZalteRo
{
    /// <summary>
    /// Implements ILocatable by exposing pos, rotation, size, momentum and volumeSphereRadius
    /// through the properties at the end of the class.
    /// </summary>
    public class Entity : ILocatable
    {
        public long teamID = 999;
        public Vector3 pos = Vector3.Zero;
        public Matrix rotation = Matrix.Identity;

        /// <summary>
        /// Kept as a pair with inverseMass; the Mass and InverseMass properties update both, while
        /// direct writes to either field do not.
        /// </summary>
        protected float mass = 10.0f;
        protected float inverseMass = 1.0f / 10.0f;

        public float friction = 1.0f;

        public float size = 1.0f;
        /// <summary>
        /// Starts at half of size, the radius of a sphere whose diameter is the size; later changes
        /// to size do not update it.
        /// </summary>
        public float volumeSphereRadius = 1.0f * 0.5f;

        public float maxSpeed = 250.0f;

        public float coefficient_of_restitution = 0.75f;

        /// <summary>
        /// Treated as velocity: the Velocity property returns and sets this field unchanged, and
        /// positions advance by it times elapsed time.
        /// </summary>
        public Vector3 momentum = new Vector3();
        /// <summary>
        /// Steering direction from the left stick's X and Y; ApplyThrust scales it by speed and
        /// time.
        /// </summary>
        public Vector3 moving = new Vector3();
        /// <summary>
        /// Thrust scale rather than a cap: each thrust step adds moving × speed × time to momentum.
        /// </summary>
        public float speed = 250.0f;

        /// <summary>
        /// Queued contacts, consumed and cleared by ProcessCollisions; restraints are likewise
        /// consumed by ProcessRestraints.
        /// </summary>
        public CollisionEventList collisionList = new CollisionEventList();
        public RestraintList restraintList = new RestraintList();

        public GraphicAvatar graphicAvatar = null;
        public RalmeVel playerInput = null;

        public EnvironmentalZone currentZone = null;
        /// <summary>
        /// Counts down in Move; EnvironmentalEffect spawns a zone particle and rearms it once it
        /// reaches zero.
        /// </summary>
        public float currentZoneTimer = 0;

        public DynamicParticles dynamicParticleList = null;
        public CollisionModel collisionModel = null;

        public DynamicParticleDescriptor deathParticleDesc;
        public DynamicParticleDescriptor damageParticleDesc;

       
        /// <summary>
        /// Surface normal that Collide uses to reflect momentum while collided_wall is set; Collide
        /// clears the flag after use.
        /// </summary>
        public Vector3 wall_normal = new Vector3();

        //Used for querying the AABBTree.
        public int lastQueryID = -1;

        public bool collided = false;
        public bool collided_wall = false;

        public bool IsAttacking = false;
        public Entity currentTarget = null;

        /// <summary>
        /// When set, Move counts lifeSpan down and marks the entity dead at zero; lifeTime only
        /// counts up.
        /// </summary>
        public bool HasLifeSpan = false;
        public float lifeTime = 0;
        public float lifeSpan = 3.0f;
        public bool IsDeletable = false;
        public bool IsDead = false;

        /// <summary>
        /// Reduced by GetHit; Move marks the entity dead once it drops to zero or below.
        /// </summary>
        public float energy = 10.0f;
        public float maxEnergy = 10.0f;

        /// <summary>
        /// latchedPos is the offset from the host and latchedRot the inverse of the host's rotation
        /// at latch time, both set by LatchOn.
        /// </summary>
        public bool isLatched = false;
        public Entity latchedTo = null;
        public Vector3 latchedPos = Vector3.Zero;
        public Matrix latchedRot = Matrix.Identity;

        public bool isFollowingGround = false;
        /// <summary>
        /// Ground triangle from the last downward ray, reused while the ray still hits it.
        /// </summary>
        private Triangle currentGround = null;
        private bool onGround = false;

        public long points = 10;
        public float comboTime = 5.0f;
        public bool isComboChainable = true;

        public Entity(GraphicAvatar graphicAvatar, CollisionModel collisionModel, DynamicParticles dynamicParticleList, RalmeVel playerInput)
        {
            this.graphicAvatar = graphicAvatar;
            this.playerInput = playerInput;
            this.collisionModel = collisionModel;
            this.dynamicParticleList = dynamicParticleList;
        }

        /// <summary>
        /// Handles a pending wall hit first, then an elastic exchange with another entity along the
        /// line between their centers.
        /// </summary>
        public virtual void Collide(Entity with)
        {
            if (collided_wall == true)
            {
                Vector3 dir = momentum;
                dir.Normalize();

                // Only momentum heading into the wall is reflected as d − 2(d·n)n and rescaled to
                // the old length times coefficient_of_restitution, so 0.75 keeps three quarters of
                // the speed; moving away leaves it unchanged, but the flag is still cleared.
                if (Vector3.Dot(dir, wall_normal) <= 0.0f)
                {
                    Vector3 r1 = dir - wall_normal * 2.0f * Vector3.Dot(dir, wall_normal);
                    r1.Normalize();
                    float len1 = momentum.Length();

                    momentum = r1 * coefficient_of_restitution * len1;
                }

                collided_wall = false;
            }

            // Without another entity only the wall step runs.
            if (with == null)
                return;

            float m = mass;
            float M = with.mass;
            Vector3 x = pos;
            Vector3 X = with.pos;
            Vector3 v = momentum;
            Vector3 V = with.momentum;

            // n points from this entity to the other; only velocity along n is exchanged, so
            // tangential parts are kept.
            Vector3 n = X - x;
            n.Normalize();
            float vn = Vector3.Dot(v, n);
            float Vn = Vector3.Dot(V, n);

            // With equal masses m, v=(1,0,0) and V=(−1,0,0) along n=(1,0,0) give vn=1, Vn=−1 and
            // a=2/m, so this entity ends at (−1,0,0) and the other at (1,0,0): the normal
            // velocities swap.
            float a = 2.0f * (vn - Vn) / (m + M);

            Vector3 r = v - n * (a * M);
            Vector3 R = V + n * (a * m);

            momentum = r;
            // Both entities' momentum is written here, so one call settles the pair.
            with.momentum = R;
        }

        public virtual void ProcessCollisions()
        {
            Vector3 dir = momentum;
            dir.Normalize();
            foreach (CollisionEvent c in collisionList)
            {
                switch (c.type)
                {
                    // Momentum heading into the surface has its normal part m replaced by −e·m:
                    // with momentum (0,−10,0), normal (0,1,0) and e=0.75 it becomes (0,7.5,0).
                    case CollisionEventType.Solid:
                        {
                            float n = Vector3.Dot(Vector3.Normalize(momentum), c.normal);
                            if (n <= 0.0f)
                            {
                                Vector3 m = c.normal * Vector3.Dot(momentum, c.normal);
                                momentum -= m + coefficient_of_restitution * m;
                            }
                            break;
                        }
                    // Same bounce as Solid, then the surface's own momentum is added so the entity
                    // is carried along by it.
                    case CollisionEventType.MovingSolid:
                        {
                            float n = Vector3.Dot(Vector3.Normalize(momentum), c.normal);
                            if (n <= 0.0f)
                            {
                                Vector3 m = c.normal * Vector3.Dot(momentum, c.normal);
                                momentum -= m + coefficient_of_restitution * m;
                            }

                            momentum += c.momentum;
                            break;
                        }
                    // One-sided elastic exchange using the other body's mass and momentum taken
                    // from the event; only this entity changes here.
                    case CollisionEventType.Elastic:
                        {
                            Vector3 v = momentum;
                            Vector3 V = c.momentum;
                            float vn = Vector3.Dot(v, c.normal);
                            float Vn = Vector3.Dot(V, c.normal);
                            float a = 2.0f * (vn - Vn) / (mass + c.mass);

                            momentum -= c.normal * a * c.mass;
                            break;
                        }
                }
            }

            // Second pass after every event: strips any component still pointing into a contact
            // normal, so several contacts in one step cannot leave the entity moving into a
            // surface.
            foreach (CollisionEvent c in collisionList)
            {
                if (Vector3.Dot(momentum, c.normal) < 0.0f)
                {
                    Vector3 fix = c.normal * Vector3.Dot(momentum, c.normal);
                    momentum -= fix;
                }
            }

            // Events are used once; contacts must be queued again for the next step.
            collisionList.Clear();
        }

        public virtual void ProcessRestraints()
        {
            foreach (Restraint r in restraintList)
            {
                // Restraint directions mark forbidden motion: a positive component along one is
                // removed, the opposite sign test to the collision normals.
                if (Vector3.Dot(momentum, r.direction) > 0.0f)
                {
                    Vector3 fix = r.direction * Vector3.Dot(momentum, r.direction);
                    momentum -= fix;
                }
            }

            restraintList.Clear();
        }

        /// <summary>
        /// Only X and Y are copied, so moving.Z keeps its value, and an entity without input keeps
        /// whatever moving already holds.
        /// </summary>
        public virtual void ProcessInput()
        {
            if (playerInput == null)
                return;

            moving.X = playerInput.LeftStick.X;
            moving.Y = playerInput.LeftStick.Y;
        }

        protected virtual void ApplyThrust(float time)
        {
            //Apply the thrust. For entities this pushes the character forward.
            if (currentZone != null && currentZone.propulsionDisabled)
                return;

            // With speed 250, a full stick (1,0,0) and a 0.02 s step, momentum gains (5,0,0).
            momentum += moving * speed * time;
        }

        /// <summary>
        /// Adds the zone's acceleration at the current position times the step; outside any zone
        /// nothing is added.
        /// </summary>
        protected virtual void ApplyExternalForces(float time)
        {
            //Apply the current acceleration at the location to the character.
            if (currentZone != null)
                momentum += currentZone.GetAccelerationAtPoint(pos) * time;

            
        }

        protected virtual void ApplyFriction(float time)
        {
            Vector3 dir = momentum;
            dir.Normalize();

            float f = friction;

            //Something that holds us in place like webbing should eliminate our ability to thrust on our own which is why its propulsion gets disabled.
            if (currentZone != null && currentZone.propulsionDisabled)
                f = 0.0f;

            // A propulsion-disabling zone first sets the entity's own friction to zero, so only
            // the zone's friction applies there.
            if (currentZone != null)
                f += currentZone.GetFriction();

            // Because Velocity is momentum, this scales momentum by (1 − f·time), keeping 98.4%
            // with f=1 and time 0.016; if f·time reaches 1 or more, the check below stops the
            // entity rather than reversing it.
            momentum -= Velocity * f * time;

            //We don't want to accelerate being slowed down by air.
            if (Vector3.Dot(momentum, dir) <= 0)
                momentum *= 0.0f;
        }

        protected virtual void CalculatePosition(float time)
        {
            if (isLatched == false)
            {
                //Calculate the position of the particle.
                pos += Velocity * time;

                if (isFollowingGround && collisionModel != null)
                {
                    float dist = float.PositiveInfinity;
                    float u = 0;
                    float v = 0;

                    // The cached triangle is tested first; only when the downward ray misses it is
                    // the whole collision model queried, which also replaces the cache.
                    if (currentGround == null || currentGround.Intersect(pos, Vector3.Down, out dist, out u, out v) == false)
                        collisionModel.GetIntersect(pos, Vector3.Down, out dist, out currentGround);

                    // Keeps the sphere's bottom on the ground: with radius 0.5 and a hit 0.3
                    // below, pos.Y rises by 0.2 and vertical momentum is cleared.
                    if (dist <= volumeSphereRadius)
                    {
                        pos.Y += (volumeSphereRadius - dist);
                        onGround = true;

                        momentum.Y = 0;
                    }
                }
            }
            else
            {
                //on latch entity always gets bumped into the new position.
                Matrix latchTransform = GetLatchedTransform();
                // Transforming the origin by the latched transform yields its translation, the
                // latched world position.
                Vector4 newpos = new Vector4(0, 0, 0, 1);
                newpos = Vector4.Transform(newpos, latchTransform);
                pos = new Vector3(newpos.X, newpos.Y, 0);
            }
        }

        /// <summary>
        /// The base version only advances timers and checks energy and zone membership; it changes
        /// neither position nor momentum.
        /// </summary>
        public virtual void Move(float time, Vector3 force)
        {
            if (HasLifeSpan == true)
            {
                lifeSpan -= time;
                if (lifeSpan <= 0)
                {
                    IsDead = true;
                }
            }

            lifeTime += time;

            if (energy <= 0.0f)
                IsDead = true;

            // Leaving the zone's volume drops it, which stops its forces, friction and particles.
            if(currentZone != null && currentZone.IsInside(pos) == false)
                currentZone = null;

            currentZoneTimer -= time;
        }

        public Matrix GetLatchedTransform()
        {
            //If we are latched to something then calculate those transforms we are then latched to the object, otherwise we go back to the identity matrix.
            if (isLatched == true && latchedTo != null)
            {
                Vector3 pos = latchedPos;
                Matrix offsetTranslation = Matrix.CreateTranslation(pos.X, pos.Y, pos.Z);
                Matrix hostTranslation = Matrix.CreateTranslation(latchedTo.pos.X, latchedTo.pos.Y, latchedTo.pos.Z);
                Matrix scale = Matrix.CreateScale(size, size, size);

                // Applied left to right with XNA's row vectors: own rotation, the offset from the
                // host, the host's turn since latching (latchedRot undoes the rotation stored by
                // LatchOn), then the host's position.
                Matrix transformedPos = rotation * offsetTranslation * latchedRot * latchedTo.rotation * hostTranslation;

                // A dead or deletable host ends the latch as a side effect of reading the
                // transform; the transform is still returned for this call.
                if (latchedTo.IsDead == true || latchedTo.IsDeletable == true)
                    UnLatch(transformedPos);

                return transformedPos;
            }
            else
                return Matrix.Identity;
        }

        /// <summary>
        /// Keeps only the direction from host to this entity; its length becomes the host radius
        /// plus half this radius, so radii 2 and 0.5 put the entity 2.25 from the host's center.
        /// who must not be null.
        /// </summary>
        public void LatchOn(Entity who)
        {
            isLatched = true;
            latchedTo = who;
            //Store our offset.
            latchedPos = (pos - who.pos);
            latchedPos.Normalize();

            latchedPos *= who.volumeSphereRadius + volumeSphereRadius * 0.5f;
            // For a pure rotation the transpose is its inverse, so this stores the host
            // orientation to undo later.
            latchedRot = Matrix.Transpose(who.rotation);
        }

        /// <summary>
        /// Frees the entity at its latched world position and folds the host's turn since latching
        /// into its own rotation so it keeps facing the same way.
        /// </summary>
        private void UnLatch(Matrix transformedPos)
        {
            Vector4 newpos = new Vector4(0, 0, 0, 1);
            newpos = Vector4.Transform(newpos, transformedPos);
            pos = new Vector3(newpos.X, newpos.Y, newpos.Z);
            rotation *= latchedRot * latchedTo.rotation;

            isLatched = false;
            latchedTo = null;
        }

        /// <summary>
        /// Straight-line prediction from current momentum, ignoring forces and collisions.
        /// </summary>
        public virtual Vector3 GetNextFramePos(float time)
        {
            return pos + Velocity * time;
        }

        public virtual void Render(GraphicsDevice device, Effect effect)
        {
            Render(device, effect, graphicAvatar);
        }

        public virtual void Render(GraphicsDevice device, Effect effect, EntityRenderStyle style)
        {
            // Normal and Outer draw the same avatar; None and Transparent draw nothing.
            switch (style)
            {
                case EntityRenderStyle.None:
                    break;

                case EntityRenderStyle.Normal:
                    Render(device, effect, graphicAvatar);
                    break;

                case EntityRenderStyle.Outer:
                    Render(device, effect, graphicAvatar);
                    break;

                case EntityRenderStyle.Transparent:
                    break;
            }


        }

        protected virtual void Render(GraphicsDevice device, Effect effect, GraphicAvatar avatar)
        {
            if (avatar == null)
                return;

            Matrix s = Matrix.CreateScale(size);

            // The world matrix is scale, then rotation, then translation; while latched, the
            // latched transform stands in for rotation and translation.
            if (isLatched == false)
            {
                Matrix translation = Matrix.CreateTranslation(pos);
                effect.Parameters["matWorld"].SetValue(s * rotation * translation);
            }
            else
            {
                Matrix latchTransform = GetLatchedTransform();
                effect.Parameters["matWorld"].SetValue(s * latchTransform);
            }

            // Pushes the new matrix to the effect before the avatar draws with it.
            effect.CommitChanges();
            avatar.Render(device, effect);
        }

        /// <summary>
        /// Base entities never attack: the result is false whether or not who is null.
        /// </summary>
        public virtual bool Attack(Entity who, float time)
        {
            if (who == null)
                return false;

            return false;
        }

        public virtual void GetHit(Entity who, float damage)
        {
            energy -= damage;
        }

        public virtual void Death()
        {
            // Spawns 250 particles at the entity with the death descriptor's speed; nothing
            // happens without a particle list.
            if (dynamicParticleList != null)
                dynamicParticleList.Add(collisionModel, pos, rotation, deathParticleDesc.speed, 250, deathParticleDesc);
        }

        public virtual void EnvironmentalEffect()
        {
            if (currentZone == null)
                return;

            // Spawns one particle each time the zone timer runs out, then rearms it with the
            // zone's spawn rate; Move does the counting down.
            if (currentZoneTimer <= 0.0f)
            {
                currentZoneTimer = currentZone.particleInsideSpawnRate;

                if (dynamicParticleList != null)
                    dynamicParticleList.Add(collisionModel, pos, Matrix.Identity, currentZone.particlesInside.speed, 1, currentZone.particlesInside);
            }
        }

        /// <summary>
        /// Runs the single-list AI over both lists in turn.
        /// </summary>
        public virtual void AI(EntityList entities, EntityList entities2, float time)
        {
            AI(entities, time);
            AI(entities2, time);
        }

        /// <summary>
        /// Base AI only drops a target that is dead or deletable; the overloads differ only in list
        /// type.
        /// </summary>
        public virtual void AI(List<Entity> entities, float time)
        {
            if (currentTarget != null)
            {
                if (currentTarget.IsDead == true || currentTarget.IsDeletable == true)
                    currentTarget = null;
            }
        }

        public virtual void AI(EntityList entities, float time)
        {
            if (currentTarget != null)
            {
                if (currentTarget.IsDead == true || currentTarget.IsDeletable == true)
                    currentTarget = null;
            }
        }

        public void Yaw(float angle)
        {
            // Turns about the entity's current up axis; a positive angle turns by that many
            // degrees in the negative sense.
            rotation *= Matrix.CreateFromAxisAngle(rotation.Up, MathHelper.ToRadians(-angle));
        }

        #region ILocatable Members

        public virtual Matrix WorldTransformation
        {
            get
            {
                Matrix translation = Matrix.CreateTranslation(pos);
                Matrix s = Matrix.CreateScale(size);

                return s * rotation * translation;
            }
        }

        /// <summary>
        /// Setting Mass also sets inverseMass; a mass of 0 gives an infinite inverse by float
        /// division, and an InverseMass of 0 likewise gives infinite mass.
        /// </summary>
        public float Mass
        {
            get
            {
                return mass;
            }
            set
            {
                mass = value;
                inverseMass = 1.0f / value;
            }
        }

        public float InverseMass
        {
            get
            {
                return inverseMass;
            }
            set
            {
                inverseMass = value;
                mass = 1.0f / value;
            }
        }

        public Vector3 Velocity
        {
            get
            {
                return momentum;
            }
            set
            {
                momentum = value;
            }
        }

        public Vector3 Position
        {
            get
            {
                return pos;
            }
            set
            {
                pos = value;
            }
        }

        public Matrix Orientation
        {
            get
            {
                return rotation;
            }
            set
            {
                rotation = value;
            }
        }

        public Vector3 Scale
        {
            get
            {
                return Vector3.One * size;
            }
            set
            {
                // Collapses a vector to its length over that of (1,1,1), so (s,s,s) gives a size of s.
                size = value.Length() / (float)Math.Sqrt(3);
            }
        }

        public float Radius
        {
            get
            {
                return volumeSphereRadius;
            }
            set
            {
                volumeSphereRadius = value;
            }
        }

        #endregion
    }

    /// <summary>
    /// Projectile that lives 3 seconds by default, moves through its own Move, and dies on its
    /// first Attack.
    /// </summary>
    public class Ballistics : Entity
    {
        public float damage = 1.0f;
        public Ballistics(GraphicAvatar graphicAvatar, CollisionModel collisionModel, DynamicParticles dynamicParticleList, RalmeVel playerInput)
            : base(graphicAvatar, collisionModel, dynamicParticleList, playerInput)
        {
            lifeSpan = 3.0f;
            speed = 500.0f;

            mass = 1.0f;
            HasLifeSpan = true;
        }

        public override void ProcessInput()
        {

        }

        public override void Collide(Entity with)
        {
            base.Collide(with);
        }

        /// <summary>
        /// Queued collisions are processed before integrating, so this step's bounces already
        /// affect the distance moved; thrust, zone forces and friction are not applied.
        /// </summary>
        public override void Move(float time, Vector3 force)
        {
            base.Move(time, force);

            ProcessCollisions();

            //Calculate the position of the particle.
            pos += Velocity * time;
        }

        public override void Render(GraphicsDevice device, Effect effect)
        {
            base.Render(device, effect);
        }

        /// <summary>
        /// Marks itself dead and deletable even when who is null, then deals damage through the
        /// target's GetHit.
        /// </summary>
        public override bool Attack(Entity who, float time)
        {
            //The ballistics should die on contact with anything.
            IsDead = true;
            IsDeletable = true;

            if (who == null)
                return false;

            //Do whatever we do when we hit them.
            who.GetHit(this, damage);

            return true;
        }

    }

    /// <summary>
    /// Fires copies of a template projectile into a shared list, limited by a reload timer and an
    /// optional ammo count.
    /// </summary>
    public class Weapon
    {
        public EntityList ballisticList = null;

        public float reloadTimer = 0.0f;
        public float rateOfFire = 0.1f;
        public Ballistics ammoType = null;
        public Vector3 position = new Vector3();
        public Matrix orientation = Matrix.Identity;
        public int ammoCount = -1; //-1 ammo count means unlimited ammo.

        public Weapon(EntityList bulletList, Ballistics ammo, Vector3 pos, Matrix dir)
        {
            ballisticList = bulletList;
            ammoType = ammo;
            position = pos;
            orientation = dir;
        }

        public void Update(float Time)
        {
            // Counts down only while positive, so the timer may end slightly below zero, which
            // Fire treats as ready.
            if (reloadTimer > 0)
            {
                reloadTimer -= Time;
            }
        }

        public bool Fire(Entity owner, Matrix rotation, Entity target)
        {
            if (owner == null || ballisticList == null || ammoType == null)
                return false;

            if (reloadTimer <= 0)
            {
                // −1 means unlimited and is never decremented; 0 blocks firing.
                if (ammoCount > 0 || ammoCount == -1)
                {
                    if(ammoCount > 0)
                        ammoCount--;

                    // With rateOfFire 0.1, the next shot needs at least 0.1 s of Update time.
                    reloadTimer = rateOfFire;

                    //Need to clone the bullets so the attributes can be passed and not be affected by the AI or movement.
                    Ballistics tmp = null;
                    // A HomingMissile template yields a HomingMissile copy; any other template
                    // becomes a plain Ballistics.
                    if (ammoType is HomingMissile)
                        tmp = new HomingMissile(ammoType.graphicAvatar, owner.collisionModel, owner.dynamicParticleList, ammoType.playerInput);
                    else
                        tmp = new Ballistics(ammoType.graphicAvatar, owner.collisionModel, owner.dynamicParticleList, ammoType.playerInput);

                    // Goes through the Mass property so inverseMass follows.
                    tmp.Mass = ammoType.Mass;
                    tmp.size = ammoType.size;
                    tmp.volumeSphereRadius = ammoType.volumeSphereRadius;
                    tmp.coefficient_of_restitution = ammoType.coefficient_of_restitution;
                    tmp.speed = ammoType.speed;
                    tmp.damage = ammoType.damage;
                    tmp.lifeSpan = ammoType.lifeSpan;

                    // The muzzle offset is rotated by the firing rotation and added to the owner's
                    // position.
                    tmp.pos = owner.pos + Vector3.Transform(position, rotation);
                    tmp.rotation = rotation * orientation;

                    // Launch velocity includes the owner's: speed 500 along Up (0,1,0) with owner
                    // velocity (10,0,0) gives (10,500,0).
                    tmp.Velocity = tmp.rotation.Up * tmp.speed + owner.Velocity;
                    tmp.currentTarget = target;

                    // True is returned only once the copy is in the list.
                    ballisticList.Add(tmp);

                    return true;
                }
            }

            return false;
        }
    }
}
