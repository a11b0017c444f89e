namespace Toolbox.Library.DAE
{
    public class ExportSettings
    {
        public bool SuppressConfirmDialog = false;
        public bool ExportTextures = true;
        public bool UseVertexColors = true;
        public bool TransformColorUVs = false;
        /// <summary>
        /// The model's UVs have their origin at the top; FBX puts it at the bottom.
        /// </summary>
        public bool FlipTexCoordsVertical = true;
    }
}
