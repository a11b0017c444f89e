/*
 * Builds a skeleton, a keyed take, a material with a cached texture and a skinned mesh in memory,
 * then hands them all to FSKAFbxExporter.Export. It returns exit code 1 on a wrong argument count
 * or a failed export, and 0 otherwise.
 */
using System;
using Bfres.Structs;
using OpenTK;
using Toolbox.Library;
using Toolbox.Library.Animations;

// Builds a two-bone arm skinned to a textured quad, bends it in a 30-frame take and exports it
// all to the FBX file named on the command line, with the texture as a PNG beside it.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: Example OUTPUT.fbx");
    return 1;
}

var skeleton = new STSkeleton();
skeleton.bones.Add(new STBone() { Text = "Root" });
// Arm hangs under Root through parentIndex 0 and rests one unit up Y; Root keeps the default -1,
// which ends the parent chain.
skeleton.bones.Add(new STBone() { Text = "Arm", parentIndex = 0, Position = new Vector3(0, 1, 0) });

// Animation.NextFrame finds the bone to pose by this Text, so it has to match the bone name.
var bend = new FSKA.BoneAnimNode() { Text = "Arm" };
bend.ZROT.Keys.Add(new Animation.KeyFrame() { Frame = 0, Value = 0 });
// The track is linear and the node Euler by default, so frame 15 gives π/4 radians about Z.
bend.ZROT.Keys.Add(new Animation.KeyFrame() { Frame = 30, Value = MathHelper.PiOver2 });
var animation = new FSKA() { Text = "Bend", FrameCount = 30, CanLoop = true };
animation.Bones.Add(bend);

var material = new STGenericMaterial() { Text = "ArmMaterial" };
material.TextureMaps.Add(new STGenericMatTexture() { Name = "Checker" });
// Stored under the same name as the material's texture map; Pixels holds 2 × 2 × 4 = 16 RGBA8
// bytes.
FirstPlugin.PluginRuntime.TextureCache["Checker"] = new STGenericTexture()
{
    Text = "Checker",
    Width = 2,
    Height = 2,
    Pixels = new byte[] { 255, 255, 255, 255, 0, 0, 0, 255, 0, 0, 0, 255, 255, 255, 255, 255 },
};

var mesh = new STGenericObject() { Text = "ArmMesh", MaterialIndex = 0, Material = material, HasUv0 = true };
mesh.boneList.AddRange(new[] { "Root", "Arm" });
for (int i = 0; i < 4; i++)
{
    // Integer division puts the vertices at (0,0), (1,0), (0,2) and (1,2) with UVs (0,0), (1,0),
    // (0,1) and (1,1); the bottom pair goes fully to boneList index 0 (Root), the top pair to
    // index 1 (Arm).
    var vertex = new Vertex() { pos = new Vector3(i % 2, i / 2 * 2, 0), nrm = Vector3.UnitZ, uv0 = new Vector2(i % 2, i / 2) };
    vertex.boneIds.Add(i / 2);
    vertex.boneWeights.Add(1);
    mesh.vertices.Add(vertex);
}
mesh.PolygonGroups.Add(new STGenericPolygonGroup() { faces = { 0, 1, 2, 2, 1, 3 } });

var model = new FMDL() { Skeleton = skeleton };
model.Objects.Add(mesh);
model.Materials.Add(material);

if (!FSKAFbxExporter.Export(args[0], animation, skeleton, model, new Toolbox.Library.DAE.ExportSettings()))
{
    Console.Error.WriteLine($"Could not save {args[0]}");
    return 1;
}

Console.WriteLine($"Wrote {args[0]}: bones {string.Join(", ", skeleton.bones.ConvertAll(x => x.Text))}; " +
    $"mesh {mesh.Text} ({mesh.vertices.Count} vertices) with material {material.Text} and texture Checker.png; " +
    $"take {animation.Text} (frames 0 to {animation.FrameCount}, looping)");
return 0;
