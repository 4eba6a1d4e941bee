/*
 * Treats one rigid body as a composite: the parent carries all the motion, and its sub-bodies are
 * kept at fixed offsets and rotations relative to it for collision. Each sub-body is paired by
 * index with an ILocatable that gives its local offset and rotation. CalculateSubBodyPosition
 * turns that pair plus the parent's pose into the sub-body's world pose. Update pulls the contact
 * points gathered on the sub-bodies into the parent and resolves them. It then integrates the
 * parent and re-places every sub-body at the new pose.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace ZalteRo
{
    public class MultiRigidBody : RigidBody
    {
        /// <summary>
        /// This rigidbody is able to use composite bodies
        /// to provide accurate collision detection.
        /// </summary>
        #region Fields
        private List<IRigidBody> subBodies = new List<IRigidBody>();
        /// <summary>
        /// Parallel to subBodies: entry i holds the local offset and rotation of sub-body i, so
        /// both lists must stay the same length and order.
        /// </summary>
        private List<ILocatable> subBodiesLocation = new List<ILocatable>();
        #endregion

        #region Initialization
        public MultiRigidBody()
            : base()
        {
        }
        #endregion

        #region Properties
        public override List<IRigidBody> Bodies
        {
            get
            {
                // Builds a new list on each call, with the parent first and then the sub-bodies,
                // so changes to the returned list do not affect this body.
                List<IRigidBody> result = new List<IRigidBody>();
                result.Add(this);
                result.AddRange(subBodies);
                return result;
            }
        }
        #endregion

        #region Methods
        public MultiRigidBody(List<IRigidBody> subBodies,
            List<ILocatable> subBodiesLocation)
            : base()
        {
            // Sub-bodies are placed from the parent's pose at construction, which is the origin
            // with identity orientation from the base constructor; subBodiesLocation must have at
            // least as many entries as subBodies.
            for (int i = 0; i < subBodies.Count; i++)
                CalculateSubBodyPosition(subBodies[i], subBodiesLocation[i]);

            this.subBodies.AddRange(subBodies);
            this.subBodiesLocation.AddRange(subBodiesLocation);
        }

        /// <summary>
        /// Adds a sub body that is meant to belong to a
        /// composite rigid body. These can be used to
        /// create more accurate collision detection.
        /// </summary>
        /// <param name="subBody"></param>
        /// <param name="subBodyLocation"></param>
        public void AddSubBody(IRigidBody subBody, ILocatable subBodyLocation)
        {
            CalculateSubBodyPosition(subBody, subBodyLocation);
            subBodies.Add(subBody);
            subBodiesLocation.Add(subBodyLocation);
        }

        /// <summary>
        /// Updates a MultiRigidBody's motion as well as its sub-bodies'.
        /// </summary>
        /// <param name="time">Time passed since last Update call, in seconds.</param>
        public override void Update(float time)
        {

            foreach (IRigidBody subBody in subBodies)
            {
                // Each sub-body's list is cleared once its contacts are copied, so the same
                // contact is not gathered again on the next Update.
                contactPoints.AddRange(subBody.ContactPoints);
                subBody.ContactPoints.Clear();
            }

            // Calculate mean contact point, and treat it via
            // an Impulse Response:
            ContactPoint meanContactPoint = new ContactPoint();
            foreach (ContactPoint contactPoint in contactPoints)
            {
                meanContactPoint.Point += contactPoint.Point;
                meanContactPoint.Normal += contactPoint.Normal;

                // Removes the part of the velocity heading into the surface: velocity (0, -5, 0)
                // against normal (0, 1, 0) gives a dot of -5, so (0, -5, 0) is subtracted and the
                // body stops falling while any sliding motion is kept.
                if (Vector3.Dot(velocity, contactPoint.Normal) < 0)
                {
                    Vector3 other = contactPoint.Normal * Vector3.Dot(velocity, contactPoint.Normal);
                    velocity -= other;
                }

                AdjustContactPenetration(contactPoint);
            }

            meanContactPoint.Point /= contactPoints.Count;
            meanContactPoint.Normal /= contactPoints.Count;

            // Force that pushes into the averaged normal is cancelled by applying its opposite at
            // the mean point; going through ApplyForce with a point also adds torque about the
            // parent's position.
            if (Vector3.Dot(force, meanContactPoint.Normal) < 0)
            {
                Vector3 other = meanContactPoint.Normal * Vector3.Dot(force, meanContactPoint.Normal);
                ApplyForce(-other, meanContactPoint.Point);
            }

            UpdateVelocity(time);
            UpdatePosition(time);

            // Thank goodness we're done!

            force = Vector3.Zero;
            torque = Vector3.Zero;

            // Sub-bodies are re-placed after the parent moves so that their collision volumes
            // follow it.
            for(int i = 0; i < subBodies.Count; i++)
                CalculateSubBodyPosition(subBodies[i], subBodiesLocation[i]);
        }

        private void CalculateSubBodyPosition(IRigidBody subBody, ILocatable subBodyLocation)
        {
            // XNA multiplies row vectors from the left, so the offset is applied first, then the
            // sub-body's own rotation, then the parent's rotation, then the parent's position; the
            // sub-body's rotation therefore also turns its own offset.
            Matrix orbitMat = Matrix.CreateTranslation(subBodyLocation.Position);
            Matrix posMat = Matrix.CreateTranslation(position);

            Matrix mat = orbitMat *
                subBodyLocation.Orientation * orientation * posMat;

            Vector4 origin = new Vector4(0, 0, 0, 1);
            // Transforming the origin reads out the translation of mat: with identity rotations,
            // an offset of (1, 0, 0) and the parent at (5, 0, 0), the sub-body lands at (6, 0, 0).
            // Scale is copied over but is not applied to the offset.
            origin = Vector4.Transform(origin, mat);

            subBody.Position = new Vector3(origin.X, origin.Y, origin.Z);
            subBody.Orientation = subBodyLocation.Orientation * orientation;
            subBody.Scale = scale;
        }

        #endregion

        #region ICollidable Implementation
        public override void UpdateCollisionVolumes(int queryID)
        {
            // Sub-bodies receive the same queryID as the parent.
            base.UpdateCollisionVolumes(queryID);

            for (int i = 0; i < subBodies.Count; i++)
            {
                subBodies[i].UpdateCollisionVolumes(queryID);
            }
        }
        #endregion
    }
}
