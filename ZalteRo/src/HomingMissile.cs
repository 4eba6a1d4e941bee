/*
 * Defines a missile that accelerates along its moving vector. After a 0.5-second delay, AI points
 * that vector at currentTarget in the XY plane. Move caps the speed, orients the missile along its
 * velocity and drops trail particles behind it. Any call to Attack marks the missile dead and
 * deletable.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace ZalteRo
{
    public class HomingMissile : Ballistics
    {
        public HomingMissile(GraphicAvatar graphicAvatar, CollisionModel collisionModel, 
            DynamicParticles dynamicParticleList, RalmeVel playerInput)
                                : base(graphicAvatar, collisionModel, dynamicParticleList, playerInput)
        {
            lifeSpan = 10;
            speed = 100;
            mass = 1;
            damage = 15;
            HasLifeSpan = true;
            maxSpeed = 250;
        }

        /// <summary>
        /// Seconds before AI starts steering; Move counts it down.
        /// </summary>
        float trackingDelay = .5f;
        
        public override void Move(float time, Vector3 force)
        {
            if (trackingDelay > 0)
                trackingDelay -= time;

            // Acceleration is speed times moving, so after AI sets moving to 4 units it becomes
            // 400 per second squared.
            Velocity += speed * moving * time;

            if (Velocity.Length() > maxSpeed)
            {
                // Rescales to maxSpeed using only X and Y, which also zeroes Z.
                Velocity = new Vector3(Vector2.Normalize(new Vector2(Velocity.X, Velocity.Y)), 0) * maxSpeed;
            }

            // Forward is fixed at -Z, Up follows the direction of travel, and Right completes the
            // frame.
            rotation.Forward = new Vector3(0, 0, -1);
            rotation.Up = Vector3.Normalize(Velocity);
            rotation.Right = Vector3.Cross(rotation.Forward, rotation.Up);
            base.Move(time, force);

            if (dynamicParticleList != null)
            {
                Matrix temp = rotation;
                // Flipping Up points back along the velocity, so the trail spawns one sphere
                // radius behind the missile.
                temp.Up *= -1;
                DynamicParticleDescriptor desc = new DynamicParticleDescriptor(ParticleEmitter.Spray, 
                    new Vector3(.85f, .85f, .85f), 0, 0, 15, true, 0, 1);
                dynamicParticleList.Add(collisionModel, pos + temp.Up * volumeSphereRadius, temp, .05f * speed, 1, desc);
            }
        }

        public override void Render(GraphicsDevice device, Effect effect)
        {
            base.Render(device, effect);
        }

        //player hit something with this attack. returns true if it was actually an attack.
        public override bool Attack(Entity who, float time)
        {
            // The missile is spent even when there is no target to damage.
            IsDead = true;
            IsDeletable = true;
            if (who == null)
                return false;
            
            who.GetHit(this, damage);

            return true;
        }

        public override void AI(EntityList entities, float time)
        {
            base.AI(entities, time);

            if (currentTarget != null && trackingDelay <= 0)
            {
                // Steering is toward the target's current position, flattened to the XY plane.
                Vector3 forward = Vector3.Normalize(currentTarget.pos - pos);
                moving = forward * 4f;
                moving.Z = 0;
            }
        }
    }
}
