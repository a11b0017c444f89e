/*
 * Tests that FSKAFbxExporter.Export, given an animation plus a model, writes an FBX holding the
 * model's skinned geometry, materials, textures and bind pose, and rebuilds the model's vertex
 * buffer. Each test builds the same strip mesh with Model(), exports it to a per-instance
 * temporary folder, then reads the file back with FbxFile and follows object connections to check
 * values. Textures reach the exporter through static PluginRuntime registries, which the tests
 * fill and Dispose empties afterwards.
 */
using System;
using System.IO;
using System.Linq;
using Bfres.Structs;
using OpenTK;
using Toolbox.Library;
using Xunit;

namespace Bfres.Tests
{
    public class ModelExportTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for every test case, so each case gets its own folder,
        /// deleted recursively in Dispose.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("bfres-fbx-").FullName;

        public void Dispose()
        {
            // These registries are static and the tests add to them, so they are emptied to keep
            // one test's "Tex" out of the next.
            FirstPlugin.PluginRuntime.bntxContainers.Clear();
            FirstPlugin.PluginRuntime.ftexContainers.Clear();
            FirstPlugin.PluginRuntime.TextureCache.Clear();
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// A strip of four vertices each bound to Arm, the first one red, with a textured material.
        /// </summary>
        private static FMDL Model()
        {
            var material = new STGenericMaterial() { Text = "Mat" };
            material.TextureMaps.Add(new STGenericMatTexture() { Name = "Tex", Scale = new Vector2(2, 2), Translate = new Vector2(0.5f, 0) });
            var mesh = new STGenericObject() { Text = "Mesh", MaterialIndex = 0, Material = material, HasUv0 = true };
            // Mesh bone id 0 names Arm and id 1 names Root; the skin test relies on this order.
            mesh.boneList.AddRange(new[] { "Arm", "Root" });
            for (int i = 0; i < 4; i++)
            {
                // UVs run (0, 0.25), (0.25, 0.25), (0.5, 0.25), (0.75, 0.25) across the strip.
                var vertex = new Vertex() { pos = new Vector3(i, 0, 0), nrm = Vector3.UnitZ, uv0 = new Vector2(0.25f * i, 0.25f), tan = new Vector4(1, 0, 0, 1) };
                vertex.boneIds.Add(0);
                vertex.boneWeights.Add(1);
                mesh.vertices.Add(vertex);
            }
            mesh.vertices[0].col = new Vector4(1, 0, 0, 1);
            // The strip 0,1,2,3 gives the triangles (0,1,2) and (2,1,3).
            mesh.PolygonGroups.Add(new STGenericPolygonGroup() { PrimativeType = STPrimitiveType.TriangleStrips, faces = { 0, 1, 2, 3 } });

            var model = new FMDL() { Skeleton = AnimationExportTests.Skeleton() };
            model.Objects.Add(mesh);
            model.Materials.Add(material);
            return model;
        }

        /// <summary>
        /// Reads a layer's value array from the first Geometry object whose name contains "Mesh".
        /// </summary>
        private static FbxFile.Element Layer(FbxFile fbx, string element, string values) =>
            fbx.Object("Geometry", "Mesh")[element][values];

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AnimationWithAModelWritesItsSkinnedMeshesMaterialsAndTextures(bool wiiU)
        {
            string fileName = Path.Combine(folder, "model.fbx");
            var model = Model();
            var texture = new FTEX() { Text = "Tex", Width = 1, Height = 1, Pixels = new byte[] { 1, 2, 3, 255 } };
            if (wiiU)
            {
                model.ModelU = new Syroot.NintenTools.Bfres.Model();
                var container = new FirstPlugin.FTEXContainer();
                container.ResourceNodes["Tex"] = texture;
                FirstPlugin.PluginRuntime.ftexContainers.Add(container);
            }
            else
            {
                var container = new FirstPlugin.BNTX();
                container.Textures["Tex"] = texture;
                FirstPlugin.PluginRuntime.bntxContainers.Add(container);
            }
            var other = new STSkeleton();
            other.bones.Add(new STBone() { Text = "Other" });

            var bend = AnimationExportTests.Bend("Bend");
            // A preview left Arm turned a quarter; the nodes, clusters and bind pose still take the rest pose.
            bend.SetFrame(30);
            bend.NextFrame(model.Skeleton, false, false);

            // The second skeleton is passed alongside the model; the next assertion shows its bone
            // is not written as a node.
            Assert.True(FSKAFbxExporter.Export(fileName, bend, other, model, new Toolbox.Library.DAE.ExportSettings()));

            var fbx = new FbxFile(fileName);
            Assert.DoesNotContain(fbx.Objects("Model"), x => x.Value.Contains("Other"));
            var meshNode = fbx.Object("Model", "Mesh");
            var geometry = Assert.Single(fbx.Connected(meshNode, "Geometry"));
            Assert.Equal(new double[] { 0, 0, 0, 1, 0, 0, 2, 0, 0, 3, 0, 0 }, geometry["Vertices"].Array);
            // FBX ends each polygon with a negative index -(i+1), so -3 closes (0,1,2) and -4
            // closes (2,1,3).
            Assert.Equal(new double[] { 0, 1, -3, 2, 1, -4 }, geometry["PolygonVertexIndex"].Array);
            Assert.Equal(12, Layer(fbx, "LayerElementNormal", "Normals").Array.Length);
            Assert.Equal(new double[] { 1, 0, 0 }, Layer(fbx, "LayerElementTangent", "Tangents").Array.Take(3));
            // Default settings leave the map's scale and translate unapplied but flip V, so (0,
            // 0.25) becomes (0, 0.75) and (0.25, 0.25) becomes (0.25, 0.75).
            Assert.Equal(new double[] { 0, 0.75, 0.25, 0.75 }, Layer(fbx, "LayerElementUV", "UV").Array.Take(4));
            // Vertex 0 keeps its red colour; vertex 1 is written as opaque white.
            Assert.Equal(new double[] { 1, 0, 0, 1, 1, 1, 1, 1 }, Layer(fbx, "LayerElementColor", "Colors").Array.Take(8));
            Assert.Contains(fbx.Object("Pose", "Bind Pose").Children, x => x["Node"]?.Value == meshNode.Id.ToString());

            var material = Assert.Single(fbx.Connected(meshNode, "Material"));
            var textureObject = Assert.Single(fbx.Connected(material, "Texture", "DiffuseColor"));
            // FileName is quoted and points at the PNG written beside the FBX.
            Assert.Equal($"\"{Path.Combine(folder, "Tex.png")}\"", textureObject["FileName"].Value);
            Assert.True(File.Exists(Path.Combine(folder, "Tex.png")));

            var skin = Assert.Single(fbx.Connected(geometry, "Deformer"));
            var cluster = Assert.Single(fbx.Connected(skin, "Deformer"));
            Assert.Equal(fbx.Object("Model", "Arm").Id, fbx.Connected(cluster, "Model").Single().Id);
            Assert.Equal(new double[] { 0, 1, 2, 3 }, cluster["Indexes"].Array);
            // Arm's link matrix is its rest-pose world matrix, rounded to five places.
            Assert.Equal(new double[] { 0, 1, 0, 0, -1, 0, 0, 0, 0, 0, 1, 0, 1, 2, 0, 1 }, cluster["TransformLink"].Array.Select(x => Math.Round(x, 5)));
            Assert.Equal(new double[] { 0, 0, 0 }, fbx.Object("Model", "Arm").Property("Lcl Rotation"));
            // The rest pose holds zero rotation, while the Z rotation curve still reaches 90
            // degrees at frame 30.
            Assert.Equal(90, fbx.Keys("Bend", "Arm", "R", "d|Z")[30], 3);

            var buffer = wiiU
                ? model.ModelU.VertexBuffers.Single().Attributes.Keys.ToArray()
                : model.Model.VertexBuffers.Single().Attributes.Select(x => x.Name).ToArray();
            // Export leaves a single vertex buffer carrying position, normal and first UV
            // attributes.
            Assert.Equal(new[] { "_p0", "_n0", "_u0" }, buffer);
            // The Wii U case fills ModelU and leaves Model null; the Switch case fills Model.
            Assert.Equal(wiiU, model.Model == null);
        }

        [Fact]
        public void SkinWeightsKeepFourInfluencesRescaleAndFallBack()
        {
            string fileName = Path.Combine(folder, "skin.fbx");
            var model = Model();
            var mesh = model.Objects[0];
            mesh.BoneIndex = 0;
            var v = mesh.vertices;
            // Weights 0.6 and 0.6 are rescaled to 0.5 each, so vertex 0 lands in both clusters.
            v[0].boneIds = new() { 0, 1 };
            v[0].boneWeights = new() { 0.6f, 0.6f };
            // All weights are zero, so the first id, Root, takes weight 1.
            v[1].boneIds = new() { 1, 0 };
            v[1].boneWeights = new() { 0, 0 };
            // With no influences the vertex falls back to the mesh's BoneIndex 0, which is Arm.
            v[2].boneIds = new();
            v[2].boneWeights = new();
            // Only the first four influences count: the four quarters on Root sum to 1 and the
            // fifth, Arm at weight 1, is dropped.
            v[3].boneIds = new() { 1, 1, 1, 1, 0 };
            v[3].boneWeights = new() { 0.25f, 0.25f, 0.25f, 0.25f, 1 };
            // Without a bone list, mesh bone ids go through the skeleton's index table.
            var table = new STGenericObject() { Text = "Table" };
            table.vertices.Add(new Vertex() { boneIds = { 0 }, boneWeights = { 1 } });
            model.Objects.Add(table);
            // With no bone list, Table's id 0 maps through BoneIndices[0] to skeleton bone 1,
            // which the Table cluster assertion shows is Arm.
            model.Skeleton.BoneIndices = new[] { 1, 0 };

            Assert.True(FSKAFbxExporter.Export(fileName, AnimationExportTests.Bend("Bend"), null, model));

            var fbx = new FbxFile(fileName);
            FbxFile.Element Cluster(string mesh, string bone) => fbx.Connected(
                fbx.Connected(fbx.Object("Geometry", mesh), "Deformer").Single(), "Deformer").Single(x => x.Value.Contains($"::{bone}\""));
            Assert.Equal(new double[] { 0, 2 }, Cluster("Mesh", "Arm")["Indexes"].Array);
            Assert.Equal(new double[] { 0.5, 1 }, Cluster("Mesh", "Arm")["Weights"].Array);
            Assert.Equal(new double[] { 0, 1, 3 }, Cluster("Mesh", "Root")["Indexes"].Array);
            Assert.Equal(new double[] { 0.5, 1, 1 }, Cluster("Mesh", "Root")["Weights"].Array);
            Assert.Equal(new double[] { 0 }, Cluster("Table", "Arm")["Indexes"].Array);
        }

        [Fact]
        public void SettingsShapeTheLayersAndTheDisplayedLodWins()
        {
            string fileName = Path.Combine(folder, "layers.fbx");
            var model = Model();
            // The LOD mesh replaces the polygon group, giving the single triangle 3,2,1.
            model.Objects[0].lodMeshes.Add(new STGenericPolygonGroup() { faces = { 3, 2, 1 } });
            model.Materials[0].TextureMaps[0].Rotate = MathHelper.PiOver2;
            // The texture is placed only in the texture cache, with no BNTX or FTEX container
            // registered.
            FirstPlugin.PluginRuntime.TextureCache["Tex"] = new STGenericTexture() { Text = "Tex", Width = 1, Height = 1, Pixels = new byte[4] };
            var settings = new Toolbox.Library.DAE.ExportSettings()
            {
                TransformColorUVs = true,
                FlipTexCoordsVertical = false,
                UseVertexColors = false,
                ExportTextures = false,
            };

            Assert.True(FSKAFbxExporter.Export(fileName, AnimationExportTests.Bend("Bend"), null, model, settings));

            var fbx = new FbxFile(fileName);
            // The closing index 1 is written as -(1+1) = -2.
            Assert.Equal(new double[] { 3, 2, -2 }, fbx.Object("Geometry", "Mesh")["PolygonVertexIndex"].Array);
            // (0.25, 0.25) is scaled by 2, turned a quarter to (-0.5, 0.5), then moved by 0.5 along U.
            Assert.Equal(new double[] { 0, 0, 0, 0.5 }, Layer(fbx, "LayerElementUV", "UV").Array.Take(4).Select(x => Math.Round(x, 5)));
            // Disabling vertex colours writes every channel as 1, dropping vertex 0's red.
            Assert.All(Layer(fbx, "LayerElementColor", "Colors").Array, x => Assert.Equal(1, x));
            // With ExportTextures off, no PNG is written beside the FBX.
            Assert.False(File.Exists(Path.Combine(folder, "Tex.png")));
        }

        [Theory]
        [InlineData(false, 1.0)]
        [InlineData(true, 0.0)]
        public void WithoutSettingsVertexColoursFollowTheColourAttribute(bool hasVertColors, double green)
        {
            string fileName = Path.Combine(folder, "colours.fbx");
            var model = Model();
            model.Objects[0].HasVertColors = hasVertColors;

            Assert.True(FSKAFbxExporter.Export(fileName, AnimationExportTests.Bend("Bend"), null, model));

            // Index 1 is vertex 0's green: 1 when the colour attribute is off, 0 when the red
            // colour is kept.
            Assert.Equal(green, Layer(new FbxFile(fileName), "LayerElementColor", "Colors").Array[1]);
        }

        [Fact]
        public void StripsAlternateWindingAndDropDegenerateTriangles()
        {
            // Of the windows (0,1,2), (1,2,2), (2,2,3) and (2,3,4), the two with a repeated index
            // are dropped, and the last, starting at odd position 3, is swapped to (3,2,4).
            Assert.Equal(new[] { 0, 1, 2, 3, 2, 4 },
                STGenericObject.ConvertTriangleStripsToTriangles(new() { 0, 1, 2, 2, 3, 4 }));
        }
    }
}
