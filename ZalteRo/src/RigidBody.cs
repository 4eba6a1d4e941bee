using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace ZalteRo
{
    /// <summary>
    /// RigidBody.cs
    /// Describes a rigid body that collides using a sphere collider.
    /// The type of Collage body is RigidBody.
    /// </summary>
    public class RigidBody : IRigidBody
    {        
        #region Fields
        /** Inherited fields */
        // IPhysical
        protected bool isStatic;
        protected bool isImmaterial;
        protected float mass;
        protected float inverseMass;
        protected Vector3 moment;
        protected Vector3 inverseMoment;
        protected Vector3 velocity;
        protected Vector3 angularVelocity;
        protected Vector3 force;
        protected Vector3 torque;
        protected List<ContactPoint> contactPoints;
        // ILocatable
        protected Vector3 position;
        protected Matrix orientation;
        protected float radius;
        protected Vector3 scale;
        // ICollidable
        protected CollisionDepth broadPhaseDepth;
        protected BoundingSphere boundingSphere;
        protected CollisionDepth narrowPhaseDepth;
        // This class
        protected List<IRigidBody> bodies;
        protected List<Sensor> sensors;
        protected BoundingBox aabb;
        #endregion

        #region Initialization
        /// <summary>
        /// Creates a new, blank RigidBody.
        /// The default values are such that the object would behave
        /// like a moderately thick human. 
        /// </summary>
        public RigidBody()
        {
            position = Vector3.Zero;

            radius = 1;
            mass = 100;
            // inverseMass is kept as the reciprocal of mass so Acceleration can multiply instead
            // of divide; 100 gives 0.01.
            inverseMass = 1 / mass;
  
            orientation = Matrix.Identity

                ;

            scale = Vector3.One;

            moment = Vector3.One * 10000;
            // Kept as the component-wise reciprocal of moment, so 10000 on each axis gives 0.0001
            // here.
            inverseMoment = Vector3.One * (1/10000f);

            velocity = Vector3.Zero;
            angularVelocity = Vector3.Zero;

            force = Vector3.Zero;
            torque = Vector3.Zero;

            sensors = new List<Sensor>();
            contactPoints = new List<ContactPoint>();
            bodies = new List<IRigidBody>();
            boundingSphere = new BoundingSphere();
        }


        public RigidBody(float radius) : this()
        {
            this.radius = radius;

            // Only this constructor picks sphere depths; the parameterless one leaves both depths
            // at the enum default.
            broadPhaseDepth = CollisionDepth.Sphere;
            narrowPhaseDepth = CollisionDepth.Sphere;
        }
        #endregion

        #region Physics Update
		/// <summary>
        /// Updates the velocity and angular velocity of the rigid body
        /// according to its current acceleration.
        /// This method allows a class that inherits this one to use this method,
        /// or to branch into its own version.
        /// </summary>
        /// <param name="time">Time since the last Update, in seconds.</param>
        protected virtual void UpdateVelocity(float time)
        {
            // Explicit Euler step: with force (0, -981, 0), mass 100 and time 0.016, velocity
            // gains about (0, -0.157, 0).
            velocity += Acceleration * time;
            angularVelocity += AngularAcceleration * time;
        }

        /// <summary>
        /// Updates the position of the rigid body according
        /// to its velocity.
        /// </summary>
        /// <param name="time">Time since the last Update, in seconds.</param>
        protected virtual void UpdatePosition(float time)
        {
            position += velocity * time;
            // Skipping a zero spin avoids multiplying the orientation by an identity matrix every
            // frame.
            if (angularVelocity.LengthSquared() > 0.0f)
            {
                // The angular step is read as degrees: an angular velocity of 90 on Y over 1
                // second turns the body by pi/2 around Y.
                Vector3 w = angularVelocity * time;
                // The rotation is multiplied on the right, so it is applied after the current
                // orientation; swapping the operands changes the result.
                orientation *= Matrix.CreateFromYawPitchRoll(
                    MathHelper.ToRadians(w.Y), MathHelper.ToRadians(w.X), MathHelper.ToRadians(w.Z));
            }
        }

        /// <summary>
        /// Adjusts the position of a RigidBody relatively to a ContactPoint
        /// assuming the ContactPoint is inside the RigidBody.
        /// </summary>
        /// <param name="contactPoint"></param>
        protected virtual void AdjustContactPenetration(ContactPoint contactPoint)
        {
            Vector3 diff = position - contactPoint.Point;
            float penetration = radius - diff.Length();
            // If the contact point is at the center, diff has zero length and normalizing it gives
            // NaN.
            diff.Normalize();
            // The body is pushed out along the line from the contact to the center until the
            // contact is on the surface.
            if (penetration > 0)
                position += diff * penetration;
        }

        /// <summary>
        /// Updates the RigidBody position, force, and torque.
        /// </summary>
        /// <param name="time">Time elapsed since last Update call, in seconds.</param>
        public virtual void Update(float time)
        {            
            // Contacts are handled before integration so the clamped force and velocity are the
            // ones used for this step.
            for (int i = 0; i < contactPoints.Count; i++)
            {
                ContactPoint contactPoint = contactPoints[i];

                // Only the part of the force pushing into the surface (negative dot with the
                // normal) is removed; tangential force and force pulling away are kept.
                if (Vector3.Dot(force, contactPoint.Normal) < 0)
                {
                    Vector3 other = contactPoint.Normal * Vector3.Dot(force, contactPoint.Normal);
                    force -= other;
                }

                // Same projection for velocity: with normal (0, 1, 0) and velocity (3, -2, 0),
                // velocity becomes (3, 0, 0).
                if (Vector3.Dot(velocity, contactPoint.Normal) < 0)
                {
                    Vector3 other = contactPoint.Normal * Vector3.Dot(velocity, contactPoint.Normal);
                    velocity -= other;
                }

                AdjustContactPenetration(contactPoint);
            }

            // Velocity must be updated before position, so the new velocity drives this frame's
            // displacement.
            UpdateVelocity(time);
            UpdatePosition(time);

            // Thank goodness we're done!

            force = Vector3.Zero;
            // Force and torque build up between updates and last only one step, so callers must
            // apply them again every frame.
            torque = Vector3.Zero;
        }
        #endregion

        #region Properties
        public virtual float Mass
        {
            get { return mass; }
            set
            {
                mass = value;
                // A mass of zero gives an infinite inverse mass, not an exception, because float
                // division by zero does not throw.
                inverseMass = 1 / value;
            }
        }
        public virtual float InverseMass
        {
            get { return inverseMass; }
            set
            {
                inverseMass = value;
                // Setting an inverse mass of zero gives an infinite mass, so the body no longer
                // accelerates under force.
                mass = 1 / value;
            }
        }
        public virtual Vector3 Moment
        {
            get { return moment; }
            set
            {
                moment = value;
                // Each axis is inverted on its own; a zero component gives an infinite inverse on
                // that axis.
                inverseMoment = new Vector3(1 / value.X,
                    1 / value.Y, 1 / value.Z);
            }
        }
        public virtual Vector3 InverseMoment
        {
            get { return inverseMoment; }
            set
            {
                inverseMoment = value;
                moment = new Vector3(1 / value.X,
                    1 / value.Y, 1 / value.Z);
            }
        }

        public virtual Vector3 Velocity
        {
            get { return velocity; }
            set { velocity = value; }
        }
        public virtual Vector3 AngularVelocity
        {
            get { return angularVelocity; }
            set { angularVelocity = value; }
        }
        public virtual Vector3 Acceleration
        {
            get { return force * inverseMass; ; }
        }
        public virtual Vector3 AngularAcceleration
        {
            // Component-wise product, so each axis is scaled by its own inverse moment, not by a
            // full inertia tensor.
            get { return torque * inverseMoment; }
        }
        public virtual Vector3 Force
        {
            get { return force; }
        }
        public virtual Vector3 Torque
        {
            get { return torque; }
        }

        // ILocatable implementation
        public virtual Vector3 Position
        {
            get { return position; }
            set { position = value; }
        }
        /// <summary>
        /// Only use this to manipulate the orientation of the rigid body.
        /// If you wish to add a rotation, use ApplyTorque.
        /// </summary>
        public virtual Matrix Orientation
        {
            get { return orientation; }
            set { orientation = value; }
        }
        public virtual Vector3 Scale
        {
            get { return scale; }
            set { scale = value; }
        }
        public virtual float Radius
        {
            get { return radius; }
            set { radius = value; }
        }
        public virtual Matrix WorldTransformation
        {
            get
            {
                Matrix pos = Matrix.CreateTranslation(position);
                Matrix sc = Matrix.CreateScale(scale);
                // XNA uses row vectors, so this order scales first, then rotates, then translates.
                return (sc * orientation * pos);
            }
        }
        public virtual bool IsStatic
        {
            get { return isStatic; }
            set { isStatic = value; }
        }
        public virtual bool IsImmaterial
        {
            get { return isImmaterial; } 
            set { isImmaterial = value; }
        }
        public virtual List<Sensor> Sensors
        {
            get { return sensors; }
        }
        public virtual List<ContactPoint> ContactPoints
        {
            get { return contactPoints; }
        }
        public virtual List<IRigidBody> Bodies
        {
            get
            {
                // The body lists itself lazily on first read, so Bodies is never empty and always
                // holds this body.
                if (bodies.Count == 0)
                    bodies.Add(this);
                return bodies;
            }
        }
        #endregion
       
        #region Forces & Torque Methods
        /// <summary>
        /// Applies a total amount of force to a rigid body.
        /// </summary>
        /// <param name="force">Force to be applied, in dimesion unit per second.</param>
        public virtual void ApplyForce(Vector3 force)
        {
            this.force += force;
        }

        /// <summary>
        /// Applies a total amount of torque to a rigid body.
        /// </summary>
        /// <param name="torque">Torque to be applied, in radians per second.</param>
        public virtual void ApplyTorque(Vector3 torque)
        {
            this.torque += torque;
        }

        /// <summary>
        /// Applies a total amount of force to a rigid body in a particular point.
        /// </summary>
        /// <param name="force">Force to be applied, in dimesion unit per second.</param>
        /// <param name="point">Point where the force is applied.</param>
        public virtual void ApplyForce(Vector3 force, Vector3 point)
        {
            Vector3 r = point - this.position;

            // r x F is the torque about the body's center: a force (0, 0, 1) at offset (1, 0, 0)
            // gives torque (0, -1, 0).
            torque += Vector3.Cross(r, force);

            ApplyForce(force);
        }

        /// <summary>
        /// Applies an acceleration to a RigidBody.
        /// Please note that acceleration is applied every frame.
        /// </summary>
        /// <param name="acceleration"></param>
        public virtual void ApplyAcceleration(Vector3 acceleration)
        {
            // Scaling by mass makes the resulting acceleration independent of mass; it lasts one
            // Update, like any force.
            ApplyForce(acceleration * mass);
        }
        #endregion

        #region ICollidable Implementation
        public virtual void UpdateCollisionVolumes(int queryID)
        {
            // The volumes are only refreshed here, so ray tests use the position from the last
            // call to this method.
            boundingSphere.Center = position;
            boundingSphere.Radius = radius;

            // The box is a cube that encloses the sphere; it ignores orientation and scale.
            aabb.Min = position - Vector3.One * radius;
            aabb.Max = position + Vector3.One * radius;
        }

        public virtual bool TestRay(Ray ray, float range, out float distance)
        {
            distance = float.PositiveInfinity;

            // If the depth is neither Sphere nor Box, no test runs and the distance stays
            // infinite, so the ray always misses.
            float distToRigidBody = float.PositiveInfinity;

            switch (broadPhaseDepth)
            {
                case CollisionDepth.Sphere:
                    IntersectionHelper.IntersectRaySphere( boundingSphere, ray, out distToRigidBody);
                    break;
                case CollisionDepth.Box:
                    IntersectionHelper.IntersectRayAABB(aabb, ray, out distToRigidBody);
                    break;
            }

            // A miss leaves the distance infinite, so it fails this comparison for any finite
            // range.
            if (distToRigidBody <= range)
            {
                distance = distToRigidBody;
                return true;
            }
            return false;
        }

        // both public, as it is possible to
        // switch the collision behavior dynamically
        // to determine whether or not that savings
        // of computing are necessary
        public virtual CollisionDepth BroadPhaseDepth
        {
            get { return broadPhaseDepth; }
            set { broadPhaseDepth = value; }
        }

        public virtual BoundingSphere BoundingSphere
        {
            get { return boundingSphere; }
        }

        public virtual BoundingBox BoundingBox
        {
            get { return aabb; }
        }

        public virtual CollisionDepth NarrowPhaseDepth
        {
            get { return narrowPhaseDepth; }
            set { narrowPhaseDepth = value; }
        }

        public virtual List<Triangle> Triangles
        {
            get { return new List<Triangle>(); } 
        }

        public virtual List<Triangle> GetTriangles(BoundingSphere sphere)
        {
            return new List<Triangle>();
        }

        public virtual List<Triangle> GetTriangles(BoundingBox box)
        {
            return new List<Triangle>();
        }

        public virtual float GetTriangle(Ray ray, float range, out Triangle triangle)
        {
            triangle = null;
            return float.PositiveInfinity;
        }

        public virtual List<ContactPoint> Collide(BoundingSphere sphere)
        {
            return null;
        }

        public virtual float Collide(Ray ray, float range, out ContactPoint contactPoint)
        {
            contactPoint = new ContactPoint();

            float temporaryRange = float.PositiveInfinity;
            switch (narrowPhaseDepth)
            {
                case CollisionDepth.Sphere:
                    if (IntersectionHelper.IntersectRaySphere(boundingSphere, ray, out temporaryRange))
                    {
                        if (temporaryRange > range)
                        {
                            temporaryRange = float.PositiveInfinity;
                            return temporaryRange;
                        }
                        contactPoint.Point = ray.Position + ray.Direction * temporaryRange;
                        contactPoint.Normal = Vector3.Normalize(contactPoint.Point
                            - boundingSphere.Center);
                        return temporaryRange;
                    }
                    break;
                case CollisionDepth.Box:
                    if (IntersectionHelper.IntersectRayAABB(aabb, ray, out temporaryRange))
                    {
                        if (temporaryRange > range)
                        {
                            temporaryRange = float.PositiveInfinity;
                            return temporaryRange;
                        }
                        // No normal is set on a box hit, so the contact point keeps its default
                        // normal.
                        contactPoint.Point = ray.Position + ray.Direction * temporaryRange;
                        return temporaryRange;
                    }
                    break;
            }
            // A miss returns infinity, the same value returned for a hit beyond range.
            return temporaryRange;
        }
        #endregion
    }
}
