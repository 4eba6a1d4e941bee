using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace ZalteRo
{
    public class PhysicsSimulation
    {
        // Gravity
        public Vector3 Gravity { get { return gravity; } set { gravity = value; } }

        // List of all RigidBodies in the simulation
        List<IRigidBody> bodies = new List<IRigidBody>();

        // Current "Frame", is being used to prevent double phys calculations for a rigidBody (i.e. CollisionVolumes/Sensors/etc.)
        int frameQueryID = 0;

        // In normal game usage, the gravity is 9.8 m/s
        Vector3 gravity = new Vector3(0, -9.8f * XNAHelper.UnittoMeter, 0);

        /// <summary>
        /// Built with the outer (non-static) body in slot 0 and the candidate in slot 1; Update
        /// swaps them when slot 0's narrow phase is the more complex. Contact normals are stored
        /// from slot 0's point of view.
        /// </summary>
        struct IRigidBodyPair{
            private IRigidBody body1;
            private IRigidBody body2;

            public IRigidBodyPair(IRigidBody b1, IRigidBody b2) {
                body1 = b1;
                body2 = b2;
            }

            /// <summary>
            /// Indexes other than 0 and 1 read as null, and writes to them are ignored.
            /// </summary>
            public IRigidBody this[int index] {
                get {
                    if (index == 0) return body1;
                    else if (index == 1) return body2;
                    else return null;
                }

                set {
                    if (index == 0) body1 = value;
                    if (index == 1) body2 = value;
                }
            }
        }

        // List of all possible collision combinations as IRigidBodyPair
        List<IRigidBodyPair> pairList = new List<IRigidBodyPair>();

        // Dictionary of possible hits as IRigidBody with the associated float distance
        // NOTE: Only used for triangle collision
        Dictionary<IRigidBody, float> possibleHits = new Dictionary<IRigidBody, float>();

        // List of contact points for narrow phase detection.
        List<ContactPoint> contactPoints = new List<ContactPoint>();

        // List of contact points for the current frame.
        public List<ContactPoint> frameContactPoints = new List<ContactPoint>();

        // Updates the physics simulation
        public void Update(float time)
        {
            // Increment the frameid for removing double-booked collision detection
            frameQueryID++;

            // update all the collisionvolumes to reflect updated position and orientation
            for (int i = 0; i < bodies.Count; i++)
            {
                IRigidBody body = bodies[i];
                // Volumes are refreshed and last frame's contacts cleared before any test, so the
                // phases below see only this frame's state.
                body.UpdateCollisionVolumes(frameQueryID);
                body.ContactPoints.Clear();

                // Update the Movement, but only on non-static objects.
                if (!body.IsStatic)
                {
                    // Apply gravity.
                    for (int j = 0; j < body.Bodies.Count; j++)
                    {
                        IRigidBody attachBody = body.Bodies[j];
                        // Gravity goes to every attached sub-body, so a compound body is
                        // accelerated as a whole.
                        attachBody.ApplyAcceleration(gravity);
                    }
                }
            }

            // Broad Phase
            pairList.Clear();
            // Only non-static bodies take the outer role; static bodies appear only as the inner
            // candidate.
            for (int rb1 = 0; rb1 < bodies.Count; rb1++)
            {
                // Only run collision on non-static bodies
                if (bodies[rb1].IsStatic) { }
                else
                {
                    // RigidBody2
                    for (int rb2 = 0; rb2 < bodies.Count; rb2++)
                    {
                        // Except for:
                        // - Static RigidBodies with other Static RigidBodies
                        // - RigidBody to self (rb1 == rb2)
                        // - NOTE:  bodies[rb1].IsImmaterial is no longer excluded,
                        //          but bodies[rb2].IsImmaterial is!
                        if (rb2 <= rb1 && !bodies[rb2].IsStatic && !bodies[rb1].IsImmaterial) continue;
                        if (bodies[rb2].IsImmaterial) continue;

                        for (int i = 0; i < bodies[rb1].Bodies.Count; i++)
                        {
                            IRigidBody rba1 = bodies[rb1].Bodies[i];
                            for (int j = 0; j < bodies[rb2].Bodies.Count; j++)
                            {
                                IRigidBody rba2 = bodies[rb2].Bodies[j];
                                // Is collusion possible between the two items
                                if (TestBroadPhase(rba1, rba2)) {
                                    // They are close, so add them to the list of possible collision interactions
                                    pairList.Add(new IRigidBodyPair(rba1, rba2));
                                }
                            }
                        }
                    }
                }
            }

            // Narrow Phase
            frameContactPoints.Clear();
            for (int i = 0; i < pairList.Count; i++)
            {
                // Get the pair objects to test
                IRigidBodyPair objectPair = pairList[i];
                // Swap to ensure that 1 is always the simpler of the two (if not equal), as the
                // narrow phase needs; its normals are then handed out in the same order.
                if (objectPair[0].NarrowPhaseDepth > objectPair[1].NarrowPhaseDepth)
                    objectPair = new IRigidBodyPair(objectPair[1], objectPair[0]);

                // Test collision. NOTE: Object order is important.
                List<ContactPoint> midContactPoints = TestNarrowPhase(objectPair[0], objectPair[1], time);

                // Add Contact Points to the two object lists
                for (int j = 0; j < midContactPoints.Count; j++)
                {
                    ContactPoint midContactPoint = midContactPoints[j];
                    frameContactPoints.Add(midContactPoint);

                    // Collision was with something Static, so it needs a contact point.
                    if (!objectPair[0].IsStatic && !objectPair[1].IsImmaterial)
                        objectPair[0].ContactPoints.Add(new ContactPoint(midContactPoint, objectPair[1]));
                    if (!objectPair[1].IsStatic && !objectPair[0].IsImmaterial)
                        objectPair[1].ContactPoints.Add(new ContactPoint(midContactPoint.Point, -midContactPoint.Normal, objectPair[0]));
                }
            }

            // Phys Sensor
            for (int i = 0; i < bodies.Count; i++)
            {
                // Update the Sensor if the body has one attached
                IRigidBody body = bodies[i];
                for (int j = 0; j < body.Sensors.Count; j++)
                {
                    Sensor sensor = body.Sensors[j];

                    sensor.Clear();
                    Ray ray = sensor.Ray;
                    // Transform the Sensor Ray to the Object/RigidBody's frame
                    ray.Position = Vector3.Transform(ray.Position, body.WorldTransformation);
                    // TransformNormal skips translation, so the sensor direction is only rotated
                    // and scaled.
                    ray.Direction = Vector3.TransformNormal(ray.Direction, body.WorldTransformation);

                    // Clear Dictionary
                    possibleHits.Clear();
                    float shortest = sensor.Range;
                    IRigidBody shortestBody = null;

                    // Find all objects that the ray may hit, and populate the dictionary
                    for (int k = 0; k < bodies.Count; k++)
                    {
                        IRigidBody hitBody = bodies[k];
                        float rayDist = float.PositiveInfinity;

                        // Update the dictionary of possible hits
                        if (hitBody != body && !hitBody.IsImmaterial &&
                                hitBody.TestRay(ray, sensor.Range, out rayDist) &&
                                rayDist <= shortest)
                        {
                            // A hit at distance 0 or less (the ray starting inside) is kept as a
                            // candidate, and every such body is checked closely. For positive
                            // distances only the nearest one is kept.
                            if (rayDist > 0)
                            {
                                shortest = rayDist;
                                shortestBody = hitBody;
                            }
                            else if (!possibleHits.ContainsKey(hitBody))
                                possibleHits.Add(hitBody, rayDist);
                        }
                    }

                    // Add the nearest hit to the dictionary. Its distance is to the broad volume
                    // only, so the exact tests below start again from the sensor's range.
                    if (shortestBody != null)
                        possibleHits.Add(shortestBody, shortest);
                    shortest = sensor.Range;

                    // Run through the dictionary for accurate collision-type behavior
                    foreach (IRigidBody hit in possibleHits.Keys)
                    {
                        // Did we already determine that it is a ray-sphere or ray-box
                        // hit and no more checks are NEEDED
                        if (possibleHits[hit] <= shortest &&
                            (hit.BroadPhaseDepth == CollisionDepth.None || hit.BroadPhaseDepth == CollisionDepth.Box) &&
                            hit.BroadPhaseDepth == hit.NarrowPhaseDepth)
                        {
                            sensor.Hit = true;
                            sensor.Result = ray.Position + ray.Direction * possibleHits[hit];
                            // The normal points from the hit body's centre to the hit point, which
                            // is only exact for spheres.
                            sensor.Normal = Vector3.Normalize(sensor.Result - hit.Position);
                            sensor.Distance = possibleHits[hit];
                            sensor.Who = hit;
                            shortest = possibleHits[hit];
                            continue;
                        }

                        // Depending on the body type, run a different kind of ray-nook-detector
                        if (hit.NarrowPhaseDepth == CollisionDepth.Triangles)
                        {
                            // Run ray->triangles test
                            Triangle hitTri = null;
                            float rayHit = hit.GetTriangle(ray, sensor.Range, out hitTri);
                            if (rayHit < shortest)
                            {
                                shortest = rayHit;
                                sensor.Hit = true;
                                sensor.Result = ray.Position + ray.Direction * rayHit;
                                sensor.Distance = shortest;
                                sensor.Who = hit;
                                if (hitTri != null)
                                    sensor.Normal = hitTri.n;
                            }
                        }
                        else if (hit.NarrowPhaseDepth == CollisionDepth.Custom)
                        {
                            // Run ray->object collision detection
                            ContactPoint cp;
                            float del = hit.Collide(ray, sensor.Range, out cp);
                            if (del < shortest)
                            {
                                shortest = del;
                                sensor.Hit = true;
                                sensor.Result = cp.Point;
                                sensor.Distance = shortest;
                                sensor.Who = hit;
                                sensor.Normal = cp.Normal;
                            }
                        }
                    }
                }
            }

            // Update the bodies after collision detection
            for (int i = 0; i < bodies.Count; i++)
            {
                IRigidBody body = bodies[i];
                // Bodies move only after all contacts and sensors for the frame are gathered, so
                // every test sees the same positions.
                body.Update(time);
            }
        }

        // Tester methods
        // Broad Phase indicates whether a collision is POSSIBLE between the objects.
        // ALWAYS calls back with TRUE if both objects are triangles-level detection
        bool TestBroadPhase(IRigidBody rigidBody1, IRigidBody rigidBody2)
        {
            // Swap to ensure that 1 is always the simpler of the two (if not equal)
            if (rigidBody1.BroadPhaseDepth > rigidBody2.BroadPhaseDepth)
            {
                IRigidBody tempBody = rigidBody2;
                rigidBody2 = rigidBody1;
                rigidBody1 = tempBody;
            }

            CollisionDepth BPD1 = rigidBody1.BroadPhaseDepth;
            CollisionDepth BPD2 = rigidBody2.BroadPhaseDepth;

            if (BPD1 == CollisionDepth.None &&
                    BPD2 == CollisionDepth.None)
            {
                // Sphere - Sphere broad phase detection
                return rigidBody1.BoundingSphere.Intersects(rigidBody2.BoundingSphere);
            }
            else if (BPD1 == CollisionDepth.None &&
                        BPD2 == CollisionDepth.Box)
            {
                // Sphere - Box broad phase detection
                return rigidBody1.BoundingSphere.Intersects(rigidBody2.BoundingBox);
            }
            else if (BPD1 == CollisionDepth.None &&
                        BPD2 == CollisionDepth.Triangles)
            {
                // Sphere - Bunch of Triangles broad phase detection
                return true;
            }
            else if (BPD1 == CollisionDepth.Box && BPD2 == CollisionDepth.Box)
            {
                // Box - Box broad phase detection
                return rigidBody1.BoundingBox.Intersects(rigidBody2.BoundingBox);
            }
            else if (BPD1 == CollisionDepth.Box && BPD2 == CollisionDepth.Triangles)
            {
                return true;
            }
            else if (BPD1 == CollisionDepth.Triangles && BPD2 == CollisionDepth.Triangles)
            {
                return true;
            }
            else if (BPD1 == CollisionDepth.Custom || BPD2 == CollisionDepth.Custom)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The returned list is shared and reused by the next call. Body 1 must be the simpler of
        /// the two (if not equal); the normals are given from its side.
        /// </summary>
        List<ContactPoint> TestNarrowPhase(IRigidBody rigidBody1, IRigidBody rigidBody2, float time)
        {
            // Run only if there exists a contact point
            contactPoints.Clear();

            CollisionDepth NPD1 = rigidBody1.NarrowPhaseDepth;
            CollisionDepth NPD2 = rigidBody2.NarrowPhaseDepth;

            if (NPD1 == CollisionDepth.None &&
                    NPD2 == CollisionDepth.None)
            {
                // Sphere - Sphere distance comparison and contact point calculation
                float distance = Vector3.Distance(rigidBody1.Position, rigidBody2.Position);
                // The contact point divides the centre line in the ratio of the radii. For radii 1
                // and 3, it lies a quarter of the way from body 1 to body 2.
                float combinedRadius = rigidBody1.Radius + rigidBody2.Radius;
                if (distance <= combinedRadius)
                {
                    Vector3 diff = rigidBody2.Position - rigidBody1.Position;
                    ContactPoint cp = new ContactPoint(
                        rigidBody1.Position + diff * (rigidBody1.Radius / combinedRadius),
                        -Vector3.Normalize(diff)
                        );
                    contactPoints.Add(cp);
                }
            }
            else if (NPD1 == CollisionDepth.None &&
                        NPD2 == CollisionDepth.Box)
            {
                // Sphere - Box distance comparison and contact point calculation
            }
            else if (NPD1 == CollisionDepth.None &&
                        NPD2 == CollisionDepth.Triangles)
            {
                // Sphere - Bunch of Triangles distance comparison and contact point calculation
                BoundingSphere sphere = rigidBody1.BoundingSphere;
                List<Triangle> triangles = rigidBody2.GetTriangles(sphere);

                for (int i = 0; i < triangles.Count; i++)
                {
                    Triangle tri = triangles[i];
                    float time0 = float.PositiveInfinity;
                    Vector3 intPt = Vector3.Zero;

                    // Go through each and test each triangle for collision with the sphere
                    Vector3 direction = -tri.n;
                    // A triangle with no normal falls back to the sphere's force direction. If
                    // that is zero too, Normalize produces NaN.
                    if (direction.LengthSquared() < float.Epsilon)
                        direction = rigidBody1.Force;

                    direction.Normalize();

                    if (tri.IntersectSphere(sphere.Center, 
                                            direction, 
                                            sphere.Radius, 
                                            out time0, 
                                            out intPt))
                    {
                        Vector3 normalProjection = direction * Vector3.Dot(direction, rigidBody1.Velocity);

                        // Beyond touching, a contact is also counted when the speed along the
                        // normal would close the gap within this step.
                        if (time0 <= sphere.Radius + normalProjection.Length() * time)
                        {
                            ContactPoint cp = new ContactPoint(
                                 intPt,
                                 Vector3.Normalize(sphere.Center - intPt)
                                 );
                            contactPoints.Add(cp);
                        }
                    }
                }
            }
            else if (NPD1 == CollisionDepth.Box && NPD2 == CollisionDepth.Box)
            {
                // Box - Box distance comparison and contact point calculation
            }
            else if (NPD1 == CollisionDepth.Box && NPD2 == CollisionDepth.Triangles)
            {
                // Box - Bunch of Triangles distance comparison and contact point calculation
            }
            else if (NPD1 == CollisionDepth.Triangles && NPD2 == CollisionDepth.Triangles)
            {
                // Bunch of Triangles - Bunch of Triangles distance comparison and contact point calculation
            }
            else if (NPD1 == CollisionDepth.None && NPD2 == CollisionDepth.Custom)
            {
                // Sphere - Custom test
                contactPoints.AddRange(rigidBody2.Collide(rigidBody1.BoundingSphere));
            }
            return contactPoints;
        }

        // RigidBody list add/remove methods
        public void Add(IRigidBody body)
        {
            bodies.Add(body);
        }

        public void Add(List<IRigidBody> bodies)
        {
            this.bodies.AddRange(bodies);
        }

        public void Remove(IRigidBody body)
        {
            bodies.Remove(body);
        }

        public void Remove(List<IRigidBody> bodies)
        {
            for (int i = 0; i < bodies.Count; i++)
            {
                Remove(bodies[i]);
            }
        }

        public void Clear()
        {
            bodies.Clear();
        }
    }
}
