using System.Collections.Generic;
using System.Linq;
using Bfres.Structs;
using Syroot.NintenTools.NSW.Bfres;

namespace FirstPlugin
{
    public static class BfresSwitch
    {
        /// <summary>
        /// Writes the model's meshes into its Switch model data, made when there is none: one
        /// vertex buffer a mesh.
        /// </summary>
        public static void SetModel(FMDL model)
        {
            if (model.Model == null)
                model.Model = new Model();

            model.Model.VertexBuffers = model.Objects.Select(mesh => new VertexBuffer()
            {
                Attributes = GetAttributeNames(mesh).Select(name => new VertexAttrib() { Name = name }).ToList(),
            }).ToList();
        }

        /// <summary>
        /// The attribute names of a vertex buffer that holds the data the mesh carries.
        /// </summary>
        internal static IEnumerable<string> GetAttributeNames(Toolbox.Library.STGenericObject mesh)
        {
            yield return "_p0";
            yield return "_n0";
            if (mesh.HasUv0) yield return "_u0";
            if (mesh.HasUv1) yield return "_u1";
            if (mesh.HasUv2) yield return "_u2";
            if (mesh.HasVertColors) yield return "_c0";
            if (mesh.HasVertColors2) yield return "_c1";
        }
    }
}
