using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OpenTK;

namespace Toolbox.Library.FBX
{
    public static class FbxExporter
    {
        /// <summary>
        /// Registers each material with its colour texture's PNG file beside the FBX file and
        /// returns material index to registered name. The textures are written as those PNG files
        /// when ExportTextures is set.
        /// </summary>
        public static Dictionary<int, string> RegisterMaterialsAndTextures(
            string fileName,
            DAE.ExportSettings settings,
            List<STGenericMaterial> materials,
            List<STGenericTexture> textures)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(fileName));
            var materialNames = new Dictionary<int, string>();
            for (int i = 0; i < materials.Count; i++)
            {
                string textureName = materials[i].TextureMaps.FirstOrDefault()?.Name;
                FbxNativeWrapper.Exp_AddMaterial(
                    materials[i].Text,
                    textureName == null ? null : Path.Combine(folder, textureName + ".png"));
                materialNames[i] = materials[i].Text;
            }

            if (settings.ExportTextures)
            {
                foreach (var texture in textures)
                    texture.Export(Path.Combine(folder, texture.Text + ".png"));
            }

            return materialNames;
        }

        /// <summary>
        /// Vertex index to UV0 scaled, rotated and then translated by the colour texture of the
        /// mesh's material; empty when off or when there is no colour texture.
        /// </summary>
        public static Dictionary<int, Vector2> BuildUvTransformMap(STGenericObject mesh, bool transformColorUVs)
        {
            var uvs = new Dictionary<int, Vector2>();
            var colorMap = mesh.Material?.TextureMaps.FirstOrDefault();
            if (!transformColorUVs || colorMap == null)
                return uvs;

            float cos = (float)Math.Cos(colorMap.Rotate);
            float sin = (float)Math.Sin(colorMap.Rotate);
            for (int i = 0; i < mesh.vertices.Count; i++)
            {
                Vector2 uv = mesh.vertices[i].uv0 * colorMap.Scale;
                uvs[i] = new Vector2(uv.X * cos - uv.Y * sin, uv.X * sin + uv.Y * cos) + colorMap.Translate;
            }
            return uvs;
        }
    }
}
