/*
 * An entity with speed 150 and friction 0.9 whose Move runs a fixed physics sequence each step,
 * and whose Collide sets a hit timer to 2 that Move then counts down by the elapsed time.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace ZalteRo
{
    public class BasicEntity : Entity
    {
        protected Vector3 direction = new Vector3(0, -1, 0);
        protected float hitTime;

        #region Public Functions
        public BasicEntity(GraphicAvatar graphicAvatar, CollisionModel collisionModel, DynamicParticles dynamicParticleList, RalmeVel playerInput)
            : base(graphicAvatar, collisionModel, dynamicParticleList, playerInput)
        {
            this.speed = 150;
            this.friction = 0.9f;
        }
        public override void Collide(Entity with)
        {
            base.Collide(with);
            // hitTime uses the same units as Move's time argument. Move lowers it only while it is
            // non-negative, so it settles at or just below zero.
            this.hitTime = 2;
        }
        public override void ProcessInput()
        {
            base.ProcessInput();
        }

        public override void Move(float time, Vector3 force)
        {
            base.Move(time, force);
            if (hitTime >= 0)
            {
                hitTime -= time;
            }

            // Force goes into momentum first. Collisions and restraints act before the position is
            // integrated, and friction runs last.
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
        public override void AI(EntityList entities, float time)
        {
            base.AI(entities, time);

        }
        #endregion
        #region Private Functions

        #endregion
    }
}
