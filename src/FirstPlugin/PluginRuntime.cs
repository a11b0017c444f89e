using System.Collections.Generic;
using Toolbox.Library;

namespace FirstPlugin
{
    /// <summary>
    /// The texture containers and textures that are loaded now, where the exporter finds a
    /// material's textures by name.
    /// </summary>
    public static class PluginRuntime
    {
        public static List<BNTX> bntxContainers = new List<BNTX>();
        public static List<FTEXContainer> ftexContainers = new List<FTEXContainer>();
        public static Dictionary<string, STGenericTexture> TextureCache = new Dictionary<string, STGenericTexture>();
    }

    /// <summary>
    /// A Switch texture container.
    /// </summary>
    public class BNTX
    {
        public Dictionary<string, STGenericTexture> Textures = new Dictionary<string, STGenericTexture>();
    }

    /// <summary>
    /// The Wii U textures of a BFRES file.
    /// </summary>
    public class FTEXContainer
    {
        public Dictionary<string, Bfres.Structs.FTEX> ResourceNodes = new Dictionary<string, Bfres.Structs.FTEX>();
    }
}
