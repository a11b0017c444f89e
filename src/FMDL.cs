using System.Collections.Generic;
using Toolbox.Library;

namespace Bfres.Structs
{
    public class FMDL
    {
        public STSkeleton Skeleton;
        /// <summary>
        /// The Switch model data; ModelU holds the Wii U one.
        /// </summary>
        public Syroot.NintenTools.NSW.Bfres.Model Model;
        public Syroot.NintenTools.Bfres.Model ModelU;
        public List<STGenericObject> Objects = new List<STGenericObject>();
        public List<STGenericMaterial> Materials = new List<STGenericMaterial>();
    }
}
