/*
 * An entity that steers toward the first entity of the list it is given, turns its rotation in the
 * direction it travels, and attacks any other entity within reach. AI sets the moving direction
 * and calls Attack on every other entity. Move counts hitTime down, and Attack checks hitTime
 * before striking, so strikes are at least one time unit apart.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace ZalteRo
{
    public class ChasingEntity : Entity
    {
        protected Vector3 direction = new Vector3(0, -1, 0);
        protected float hitTime;

        #region Public Functions
        public ChasingEntity(GraphicAvatar graphicAvatar, CollisionModel collisionModel, DynamicParticles dynamicParticleList, RalmeVel playerInput)
            : base(graphicAvatar, collisionModel, dynamicParticleList, playerInput)
        {
            this.speed = 150;
            this.friction = 0.9f;
        }
        public override void Collide(Entity with)
        {
            base.Collide(with);
        }
        public override void ProcessInput()
        {
            base.ProcessInput();
        }

        public override void Move(float time, Vector3 force)
        {
            base.Move(time, force);

            Vector3 v = new Vector3(this.Velocity.X, this.Velocity.Y, 0);
            // A squared speed below 0.1 (a speed below about 0.32) skips the turn, which also
            // keeps a near-zero vector from being normalized.
            if (v.LengthSquared() >= 0.1f)
            {
                // The axis lies in the XY plane, perpendicular to the velocity, and the angle
                // grows with speed. At speed 10 over time 0.1 it is π/100·10·0.1 ≈ 0.031 rad.
                this.rotation *= Matrix.CreateFromAxisAngle(Vector3.Cross(Vector3.Normalize(v), new Vector3(0, 0, -1)), (float)Math.PI/100f*v.Length()*time);
            }

            if (hitTime >= 0)
            {
                hitTime -= time;
            }


            momentum += force * time;
            ApplyThrust(time);
            ApplyExternalForces(time);
            ProcessCollisions();
            ProcessRestraints();
            CalculatePosition(time);
            ApplyFriction(time);
        }
        public override void Render(GraphicsDevice device, Effect effect)
        {
            base.Render(device, effect);
        }
        public override bool Attack(Entity who, float time)
        {
            // Reach is both radii plus 5% of this entity's radius, so with radii 10 and 10 a hit
            // lands below distance 20.5.
            if (hitTime <= 0 &&
                Vector3.Distance(who.pos, pos) < who.volumeSphereRadius + volumeSphereRadius + volumeSphereRadius*0.05f)
            {
                hitTime = 1f;
                who.GetHit(this, 5f);
                return true;
            }
            return false;
        }
        public override void AI(EntityList entities, float time)
        {
            base.AI(entities, time);
            // The target is always entities[0], whatever its position in the world.
            Vector3 move = entities[0].pos - this.pos;

            move = Vector3.Normalize(move);

            moving = move;

            // The loop includes entities[0] and skips this entity itself.
            foreach (Entity entity in entities)
            {
                if (entity != this)
                    this.Attack(entity, time);
            }

        }
        #endregion
        #region Private Functions

        #endregion

    }
}
