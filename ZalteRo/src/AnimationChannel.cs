/*
 * Stores one animation channel as per-frame matrices: the relative matrix for each frame and the
 * running product from the start pose. Everything is worked out once in the constructor, and the
 * properties hand back the stored arrays themselves.
 */
using Microsoft.Xna.Framework;

namespace ZalteRo
{
    class AnimationChannel
    {
        private string name =string.Empty;
        private Matrix startPose = Matrix.Identity;
        private int length;
        private Matrix[] absolute;
        private Matrix[] relative;

        public AnimationChannel(string name, int length, Matrix startPose, Matrix[] transformation)
        {
            this.name = name;
            this.length = length;
            this.absolute = new Matrix[length];
            this.relative = new Matrix[length];
            this.startPose = startPose;
            Matrix current = startPose;
            // Frames past the end of transformation use Identity, so the pose holds still; extra
            // entries are ignored. absolute[i] is startPose * relative[0] * … * relative[i], so
            // with length 3 and two transforms, absolute[2] equals absolute[1].
            for (int i = 0; i < length; i++)
            {
                relative[i] = (i < transformation.Length) ? transformation[i] : Matrix.Identity;
                current *= relative[i];
                absolute[i] = current;
            }
        }
        public string Name
        {
            get { return name; }
        }
        public Matrix[] Absolute
        {
            get { return absolute; }
        }
        public Matrix[] Relative
        {
            get { return relative; }
        }
        public Matrix StartPose
        {
            get { return startPose; }
        }
    }
}
