using System.Linq;
using Bfres.Structs;
using Syroot.NintenTools.Bfres;

namespace FirstPlugin
{
    public static class BfresWiiU
    {
        /// <summary>
        /// Writes the model's meshes into its Wii U model data, made when there is none: one
        /// vertex buffer a mesh, its attributes keyed by name.
        /// </summary>
        public static void SetModel(FMDL model)
        {
            if (model.ModelU == null)
                model.ModelU = new Model();

            model.ModelU.VertexBuffers = model.Objects.Select(mesh => new VertexBuffer()
            {
                Attributes = BfresSwitch.GetAttributeNames(mesh).ToDictionary(name => name, name => new VertexAttrib() { Name = name }),
            }).ToList();
        }
    }
}
