/*
 * Holds bind-pose corners with per-corner bone indices and weights, and builds a posed Triangle by
 * linear blend skinning followed by a world transform.
 */
using Microsoft.Xna.Framework;

namespace ZalteRo
{
    public class AnimatedTriangle : Triangle
    {
        public new int[,] bones = new int[3, 4];
        public new float[,] weights = new float[3, 4];

        public AnimatedTriangle()
        {

        }

        public Triangle Transform(Matrix transform, Matrix[] pose)
        {
            Triangle ret = new Triangle();

            for (int i = 0; i < 3; ++i)
            {
                Vector3 pt = Vector3.Zero;
                for (int j = 0; j < 4; ++j)
                {
                    int bone = bones[i, j];
                    // Bone indices beyond the pose are skipped, so their weight is dropped rather
                    // than spread over the other bones.
                    if (bone >= pose.Length)
                        continue;
                    pt += Vector3.Transform(p[i], pose[bone]) * weights[i, j];
                }

                ret.p[i] = Vector3.Transform(pt, transform);
            }

            ret.CalcCN();

            return ret;
        }
    }
}
