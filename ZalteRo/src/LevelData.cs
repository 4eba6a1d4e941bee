/*
 * Holds a level's name and its string arrays for models, collision data, and color, normal and
 * mask maps. It does no loading or checking, and each array stays null until it is set.
 */
namespace ZalteRo
{
    public class LevelData
    {
        private string name;
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        /// <summary>
        /// The setters keep the array reference they are given, so later changes to that array show
        /// through the getters.
        /// </summary>
        private string[] modelFilenames;
        public string[] ModelFilenames
        {
            get { return modelFilenames; }
            set { modelFilenames = value; }
        }

        private string[] collisionFilenames;
        public string[] CollisionFilenames
        {
            get { return collisionFilenames; }
            set { collisionFilenames = value; }
        }

        private string[] colorMap;
        public string[] ColorMap
        {
            get { return colorMap; }
            set { colorMap = value; }
        }
        private string[] normalMap;
        public string[] NormalMap
        {
            get { return normalMap; }
            set { normalMap = value; }
        }
        private string[] maskMap;
        public string[] MaskMap
        {
            get { return maskMap; }
            set { maskMap = value; }
        }
    }
}
