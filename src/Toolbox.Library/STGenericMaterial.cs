using System.Collections.Generic;
using OpenTK;

namespace Toolbox.Library
{
    public class STGenericMaterial
    {
        public string Text;

        /// <summary>
        /// The first texture map is the colour map.
        /// </summary>
        public List<STGenericMatTexture> TextureMaps = new List<STGenericMatTexture>();
    }

    public class STGenericMatTexture
    {
        public string Name;
        public Vector2 Scale = Vector2.One;
        /// <summary>
        /// In radians.
        /// </summary>
        public float Rotate;
        public Vector2 Translate;
    }
}
