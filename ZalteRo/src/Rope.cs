/*
 * Simulates a chain of entities as a rope and draws it as white lines. CalculatePhysics adds
 * spring forces that push or pull neighbours toward a rest spacing, turns each segment to face
 * along the chain, and adds a bending push at interior segments, all through the entities'
 * momentum. ConstrainedForward instead moves positions directly so no link exceeds its stretch
 * limit. Both walk the shared segments list head to tail, and Render reads the resulting
 * positions.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ZalteRo
{
    public class Rope
    {
        #region Members
        /// <summary>
        /// Ordered head to tail; each neighbouring pair forms one link.
        /// </summary>
        public EntityList segments;

        /// <summary>
        /// Rest spacing of a link is the mean of both radii times this ratio: radii 1 and 1 give
        /// 2.1.
        /// </summary>
        public float segmenttoSizeRatio = 2.10f;

        /// <summary>
        /// Fraction a link may exceed its rest spacing before ConstrainedForward clamps it: a rest
        /// spacing of 2.1 may stretch to 2.415.
        /// </summary>
        public float stretchLimit = 0.15f;

        public float springConstant = 100;

        /// <summary>
        /// Scales the bending push at interior segments.
        /// </summary>
        public float flexConstant = 1000;

        /// <summary>
        /// Bend measure above which the bending push gets an added cubic boost.
        /// </summary>
        public float maxAngle = 0.4f;

        /// <summary>
        /// Created on the first Render and reused afterwards.
        /// </summary>
        private VertexDeclaration declaration;
        #endregion

        #region Methods
        public Rope()
        {
            segments = new EntityList();
        }

        public Rope(EntityList entities)
        {
            segments = new EntityList();
            segments += entities;
        }

        public void AddSegment(Entity entity)
        {
            segments += entity;
        }

        public void AddSegment(EntityList entities)
        {
            segments += entities;
        }

        /// <summary>
        /// Segment i only pushes its neighbours; its own momentum changes when the loop reaches
        /// them, so each link is sprung once from each end per call.
        /// </summary>
        public void CalculatePhysics(float time)
        {
            for (int i = 0; i < segments.Count; i++)
            {
                Vector3 norm;
                norm = new Vector3();
                Vector3 norm1;
                norm1 = new Vector3();

                if (i > 0)
                {
                    float dist = Vector3.Distance(segments[i - 1].pos, segments[i].pos);
                    if (float.IsNaN(dist))
                        dist = 0;
                    float desired = ((segments[i - 1].volumeSphereRadius * segmenttoSizeRatio) + (segments[i].volumeSphereRadius * segmenttoSizeRatio)) * 0.5f;
                    float diff = desired - dist;
                    // Two segments on one position have no direction between them, so no force.
                    if (dist > 0)
                        norm = Vector3.Normalize(segments[i - 1].pos - segments[i].pos);
                    // The push along the direction from i to i-1 is diff*time*springConstant: too
                    // close pushes i-1 away, too far pulls it back. For distance 3, rest 2.1, time
                    // 0.01 and constant 100, i-1 gains 0.9 toward i.
                    Vector3 move = -norm * diff * time * -springConstant;
                    segments[i - 1].momentum += move;
                }
                if (i < segments.Count - 1)
                {
                    float dist = Vector3.Distance(segments[i + 1].pos, segments[i].pos);
                    float desired = ((segments[i + 1].volumeSphereRadius * segmenttoSizeRatio) + (segments[i].volumeSphereRadius * segmenttoSizeRatio)) * 0.5f;
                    float diff = desired - dist;
                    if (dist > 0)
                        norm1 = Vector3.Normalize(segments[i + 1].pos - segments[i].pos);
                    Vector3 move = -norm1 * diff * time * -springConstant;
                    segments[i + 1].momentum += move;
                }

                // Up is fixed to Backward, Forward points at the next segment (or away from the
                // previous one for the tail), and Right completes the frame; a lone segment or
                // coinciding neighbours leave rotation unchanged.
                if (norm.LengthSquared() != 0 || norm1.LengthSquared() != 0)
                {
                    segments[i].rotation.Up = Vector3.Backward;
                    segments[i].rotation.Forward = norm1;
                    if (norm1.LengthSquared() == 0)
                        segments[i].rotation.Forward = -norm;
                    segments[i].rotation.Right = Vector3.Cross(segments[i].rotation.Forward, segments[i].rotation.Up);
                }

                if (i > 0 && i < segments.Count - 1)
                {
                    // refv bisects the two link directions; a and b are each link's perpendicular
                    // pointing away from refv, so both neighbours are pushed to open the fold.
                    Vector3 refv = Vector3.Normalize(norm + norm1);
                    Vector3 a = Vector3.Cross(norm, Vector3.Cross(norm, refv));
                    Vector3 b = Vector3.Cross(norm1, Vector3.Cross(norm1, refv));
                    // Bend measure: 0 when the neighbours lie in opposite directions, 1 when
                    // folded back. Above maxAngle a cubic boost is added: a right angle gives 0.5
                    // plus ((0.5-0.4)/0.4)^3*10 = 0.156, so 0.656.
                    float angle = (0.5f * (Vector3.Dot(norm, norm1) + 1));
                    if (angle > maxAngle)
                    {
                        angle += ((float)Math.Pow(1f / maxAngle * (angle - maxAngle), 3) * 10);
                    }
                    // On a straight rope norm+norm1 is zero and refv is not finite, so these tests
                    // fail and no bending push is added.
                    if (a.LengthSquared() > 0)
                    {
                        segments[i - 1].momentum += a * time * angle * flexConstant;
                    }
                    if (b.LengthSquared() > 0)
                    {
                        segments[i + 1].momentum += b * time * angle * flexConstant;
                    }
                }
            }
        }

        public void ConstrainedForward()
        {
            // Walks from the head so each correction uses the already corrected predecessor;
            // segment 0 never moves and momentum is untouched.
            for (int i = 1; i < segments.Count; i++)
            {
                Vector3 norm;
                norm = new Vector3();

                if (i > 0)
                {
                    float dist = Vector3.Distance(segments[i - 1].pos, segments[i].pos);
                    if (float.IsNaN(dist))
                        dist = 0;
                    float desired = ((segments[i - 1].volumeSphereRadius * segmenttoSizeRatio) + (segments[i].volumeSphereRadius * segmenttoSizeRatio)) * 0.5f;
                    norm = Vector3.Normalize(segments[i - 1].pos - segments[i].pos);
                    // Only an over-stretched link is shortened, to exactly its limit along the
                    // line to the predecessor; coinciding segments, whose direction is not finite,
                    // never reach this branch.
                    if (dist > (desired + desired * stretchLimit))
                        segments[i].pos = segments[i - 1].pos - norm * (desired + desired * (stretchLimit));
                }
            }
        }

        public void Render(GraphicsDevice device)
        {
            VertexPositionColor[] vert = new VertexPositionColor[segments.Count * 2];
            Entity prev = null;

            int counter = 0;
            foreach (Entity p in segments)
            {
                if (prev != null)
                {
                    vert[counter * 2].Position = prev.pos;
                    vert[counter * 2 + 1].Position = p.pos;

                    vert[counter * 2].Color = Microsoft.Xna.Framework.Graphics.Color.White;
                    vert[counter * 2 + 1].Color = Microsoft.Xna.Framework.Graphics.Color.White;
                }
                prev = p;
                counter++;
            }

            if (declaration == null)
                declaration = new VertexDeclaration(device, VertexPositionColor.VertexElements);
            device.VertexDeclaration = declaration;
            // segments.Count lines are drawn, matching an array of twice that many vertices.
            device.DrawUserPrimitives(PrimitiveType.LineList, vert, 0, segments.Count);
        }
        #endregion
    }
}
