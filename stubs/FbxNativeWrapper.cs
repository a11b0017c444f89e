// Stand-in for the native FBX exporter that is built on the FBX SDK, which can't be had here.
// The same static calls, managed: one global scene from Exp_CreateContext to Exp_DestroyContext,
// which Exp_Save writes as an ASCII FBX 7.4 file. Matrices come as 16 doubles, M11 to M44, with
// the translation in M41 to M43, which is also the order FBX files store them in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using OpenTK;

namespace Toolbox.Library.FBX
{
    public static class FbxNativeWrapper
    {
        private const long TicksPerSecond = 46186158000;
        private static readonly string[] CurveNodeNames = { "T", "R", "S" };
        private static readonly string[] CurveNodeProperties = { "Lcl Translation", "Lcl Rotation", "Lcl Scaling" };
        private static readonly string[] Axes = { "X", "Y", "Z" };
        /// <summary>
        /// FBX key flags by interpolation (0 linear, 1 constant, 2 cubic with user, broken tangents).
        /// </summary>
        private static readonly int[] KeyFlags = { 0x4, 0x2, 0x8 | 0x400 | 0x800 };

        internal static Scene scene;

        internal class Scene
        {
            public string FileName;
            public Dictionary<int, string> Bones = new Dictionary<int, string>();
            public List<Node> Nodes = new List<Node>();
            public Dictionary<string, string> Materials = new Dictionary<string, string>();
            public Node CurrentMesh;
            public string PoseName;
            public List<KeyValuePair<Node, Matrix4>> Pose = new List<KeyValuePair<Node, Matrix4>>();
            public List<Take> Takes = new List<Take>();
            public Take CurrentTake;
        }

        internal class Node
        {
            public string Name;
            public string ParentName;
            public Matrix4 Local = Matrix4.Identity;
            public Mesh Mesh;
        }

        internal class Mesh
        {
            public string Material;
            public List<double> Positions = new List<double>();
            public List<int> BoneIds = new List<int>();
            public List<double> Weights = new List<double>();
            /// <summary>
            /// Layer element (Normal, Tangent, Binormal, UV, Color) and layer index to its values, a
            /// vertex at a time.
            /// </summary>
            public SortedDictionary<(string, int), List<double>> Layers = new SortedDictionary<(string, int), List<double>>();
            public List<int> Indices = new List<int>();
            public Dictionary<string, KeyValuePair<Matrix4, Matrix4>> Clusters = new Dictionary<string, KeyValuePair<Matrix4, Matrix4>>();
        }

        internal class Take
        {
            public string Name;
            public double FrameRate;
            public double Start;
            public double End;
            public bool Loop;
            public Dictionary<(string, int), List<double[]>> Curves = new Dictionary<(string, int), List<double[]>>();
        }

        public static void Exp_CreateContext()
        {
            scene = new Scene();
        }

        public static void Exp_DestroyContext()
        {
            scene = null;
        }

        /// <summary>
        /// False when the file can't be created.
        /// </summary>
        public static bool Exp_Initialize(string fileName)
        {
            try
            {
                File.WriteAllText(fileName, string.Empty);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return false;
            }
            scene.FileName = fileName;
            return true;
        }

        public static void Exp_RegisterBone(int index, string name)
        {
            scene.Bones[index] = name;
        }

        public static void Exp_CreateNode(string name, string parentName, double[] localMatrix)
        {
            scene.Nodes.Add(new Node() { Name = name, ParentName = parentName, Local = ToMatrix(localMatrix) });
        }

        public static void Exp_AddMaterial(string name, string textureFileName)
        {
            scene.Materials[name] = textureFileName;
        }

        /// <summary>
        /// Records every node's world matrix as it stands now.
        /// </summary>
        public static void Exp_AddPose(string name)
        {
            scene.PoseName = name;
            scene.Pose = scene.Nodes.Select(x => new KeyValuePair<Node, Matrix4>(x, GetWorldMatrix(x))).ToList();
        }

        public static void Exp_StartMesh(string name)
        {
            scene.CurrentMesh = new Node() { Name = name, Mesh = new Mesh() };
            scene.Nodes.Add(scene.CurrentMesh);
        }

        public static void Exp_SetMeshMaterial(string materialName)
        {
            scene.CurrentMesh.Mesh.Material = materialName;
        }

        public static void Exp_SetClusterMatrices(string meshName, string boneName, double[] bindMatrix, double[] linkMatrix)
        {
            scene.Nodes.Last(x => x.Mesh != null && x.Name == meshName).Mesh.Clusters[boneName] =
                new KeyValuePair<Matrix4, Matrix4>(ToMatrix(bindMatrix), ToMatrix(linkMatrix));
        }

        /// <summary>
        /// A bone id of -1 is an unused influence slot.
        /// </summary>
        public static void Exp_AddVertexExtended(
            double px, double py, double pz,
            double nx, double ny, double nz,
            int id0, int id1, int id2, int id3,
            double w0, double w1, double w2, double w3)
        {
            var mesh = scene.CurrentMesh.Mesh;
            mesh.Positions.AddRange(new[] { px, py, pz });
            AddLayerValues("Normal", 0, nx, ny, nz);
            mesh.BoneIds.AddRange(new[] { id0, id1, id2, id3 });
            mesh.Weights.AddRange(new[] { w0, w1, w2, w3 });
        }

        public static void Exp_AddVertexTangent(double x, double y, double z)
        {
            AddLayerValues("Tangent", 0, x, y, z);
        }

        public static void Exp_AddVertexBitangent(double x, double y, double z)
        {
            AddLayerValues("Binormal", 0, x, y, z);
        }

        public static void Exp_AddVertexUV(int layer, double u, double v)
        {
            AddLayerValues("UV", layer, u, v);
        }

        public static void Exp_AddVertexColor(int layer, double r, double g, double b, double a)
        {
            AddLayerValues("Color", layer, r, g, b, a);
        }

        public static void Exp_AddIndex(int index)
        {
            scene.CurrentMesh.Mesh.Indices.Add(index);
        }

        public static void Exp_EndMesh()
        {
            scene.CurrentMesh = null;
        }

        private static void AddLayerValues(string element, int layer, params double[] values)
        {
            var layers = scene.CurrentMesh.Mesh.Layers;
            if (!layers.ContainsKey((element, layer)))
                layers[(element, layer)] = new List<double>();
            layers[(element, layer)].AddRange(values);
        }

        private static Matrix4 ToMatrix(double[] m)
        {
            return new Matrix4(
                (float)m[0], (float)m[1], (float)m[2], (float)m[3],
                (float)m[4], (float)m[5], (float)m[6], (float)m[7],
                (float)m[8], (float)m[9], (float)m[10], (float)m[11],
                (float)m[12], (float)m[13], (float)m[14], (float)m[15]);
        }

        private static double[] ToArray(Matrix4 m)
        {
            return new double[]
            {
                m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24,
                m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44,
            };
        }

        private static Node GetParent(Node node) => scene.Nodes.Find(x => x.Name == node.ParentName && x != node);

        private static Matrix4 GetWorldMatrix(Node node)
        {
            var parent = GetParent(node);
            return parent == null ? node.Local : node.Local * GetWorldMatrix(parent);
        }

        /// <summary>
        /// Translate XYZ, rotate XYZ in degrees, scale XYZ: the nine channels of the key calls.
        /// </summary>
        private static double[] Decompose(Matrix4 m)
        {
            Vector3 t = m.ExtractTranslation();
            Vector3 r = STMath.ToEulerAngles(m.ExtractRotation()) * (float)(180 / Math.PI);
            Vector3 s = m.ExtractScale();
            return new double[] { t.X, t.Y, t.Z, r.X, r.Y, r.Z, s.X, s.Y, s.Z };
        }

        private static long ToTicks(double frame, double frameRate)
        {
            return (long)Math.Round(frame / frameRate * TicksPerSecond);
        }

        /// <summary>
        /// Writes the scene to the file that Exp_Initialize created.
        /// </summary>
        public static bool Exp_Save()
        {
            var w = new FbxTextWriter();
            var ids = new Dictionary<object, long>();
            long NewId(object x) => ids[x ?? new object()] = 100000 + ids.Count;
            var connections = new List<string>();
            void Connect(long child, long parent, string property = null) =>
                connections.Add(property == null ? $"C: \"OO\",{child},{parent}" : $"C: \"OP\",{child},{parent}, \"{property}\"");

            w.Line("; FBX 7.4.0 project file");
            w.Open("FBXHeaderExtension: ");
            w.Line("FBXHeaderVersion: 1003");
            w.Line("FBXVersion: 7400");
            w.Line("Creator: \"Bfres FBX exporter\"");
            w.Close();
            w.Open("GlobalSettings: ");
            w.Line("Version: 1000");
            w.Open("Properties70: ");
            w.P("TimeMode", "enum", "", "", 14);
            w.P("CustomFrameRate", "double", "Number", "", scene.Takes.Select(x => x.FrameRate).DefaultIfEmpty(30).First());
            w.Close();
            w.Close();

            w.Open("Objects: ");
            foreach (var node in scene.Nodes)
                NewId(node);

            foreach (var material in scene.Materials)
            {
                long materialId = NewId(material.Key);
                w.Open($"Material: {materialId}, \"Material::{material.Key}\", \"\"");
                w.Line("Version: 102");
                w.Line("ShadingModel: \"phong\"");
                w.Open("Properties70: ");
                w.P("DiffuseColor", "Color", "", "A", 1, 1, 1);
                w.Close();
                w.Close();
                if (material.Value == null)
                    continue;

                long textureId = NewId(null);
                w.Open($"Texture: {textureId}, \"Texture::{Path.GetFileNameWithoutExtension(material.Value)}\", \"\"");
                w.Line("Type: \"TextureVideoClip\"");
                w.Line("Version: 202");
                w.Line($"FileName: \"{material.Value}\"");
                w.Line($"RelativeFilename: \"{Path.GetFileName(material.Value)}\"");
                w.Close();
                Connect(textureId, materialId, "DiffuseColor");
            }

            foreach (var node in scene.Nodes)
            {
                long nodeId = ids[node];
                var parent = GetParent(node);
                Connect(nodeId, parent == null ? 0 : ids[parent]);

                double[] local = Decompose(node.Local);
                w.Open($"Model: {nodeId}, \"Model::{node.Name}\", \"{(node.Mesh == null ? "LimbNode" : "Mesh")}\"");
                w.Line("Version: 232");
                w.Open("Properties70: ");
                for (int i = 0; i < 3; i++)
                    w.P(CurveNodeProperties[i], CurveNodeProperties[i], "", "A", local[i * 3], local[i * 3 + 1], local[i * 3 + 2]);
                w.Close();
                w.Close();

                if (node.Mesh == null)
                {
                    long attributeId = NewId(null);
                    w.Open($"NodeAttribute: {attributeId}, \"NodeAttribute::{node.Name}\", \"LimbNode\"");
                    w.Line("TypeFlags: \"Skeleton\"");
                    w.Close();
                    Connect(attributeId, nodeId);
                }
                else
                {
                    WriteMesh(w, node, NewId(null), NewId, Connect, ids);
                }
            }

            if (scene.PoseName != null)
            {
                w.Open($"Pose: {NewId(null)}, \"Pose::{scene.PoseName}\", \"BindPose\"");
                w.Line("Type: \"BindPose\"");
                w.Line("Version: 100");
                w.Line($"NbPoseNodes: {scene.Pose.Count}");
                foreach (var poseNode in scene.Pose)
                {
                    w.Open("PoseNode: ");
                    w.Line($"Node: {ids[poseNode.Key]}");
                    w.Array("Matrix", ToArray(poseNode.Value));
                    w.Close();
                }
                w.Close();
            }

            foreach (var take in scene.Takes)
                WriteTake(w, take, NewId, Connect, ids);

            w.Close();
            w.Open("Connections: ");
            foreach (var connection in connections)
                w.Line(connection);
            w.Close();

            try
            {
                File.WriteAllText(scene.FileName, w.ToString());
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        private static void WriteMesh(
            FbxTextWriter w,
            Node node,
            long geometryId,
            Func<object, long> newId,
            Action<long, long, string> connect,
            Dictionary<object, long> ids)
        {
            var mesh = node.Mesh;
            int vertexCount = mesh.Positions.Count / 3;
            w.Open($"Geometry: {geometryId}, \"Geometry::{node.Name}\", \"Mesh\"");
            w.Array("Vertices", mesh.Positions);
            // The last index of each triangle is stored as -(index + 1).
            w.Array("PolygonVertexIndex", mesh.Indices.Select((x, i) => i % 3 == 2 ? -x - 1 : x).ToList());
            w.Line("GeometryVersion: 124");
            foreach (var layer in mesh.Layers)
            {
                string element = layer.Key.Item1;
                w.Open($"LayerElement{element}: {layer.Key.Item2}");
                w.Line("Version: 101");
                w.Line($"Name: \"{element}{layer.Key.Item2}\"");
                w.Line("MappingInformationType: \"ByVertice\"");
                w.Line("ReferenceInformationType: \"Direct\"");
                w.Array(element == "UV" ? "UV" : element + "s", layer.Value);
                w.Close();
            }
            if (mesh.Material != null)
            {
                w.Open("LayerElementMaterial: 0");
                w.Line("Version: 101");
                w.Line("MappingInformationType: \"AllSame\"");
                w.Line("ReferenceInformationType: \"IndexToDirect\"");
                w.Array("Materials", new[] { 0 });
                w.Close();
                connect(ids[mesh.Material], ids[node], null);
            }
            foreach (var layer in mesh.Layers.Keys.GroupBy(x => x.Item2))
            {
                w.Open($"Layer: {layer.Key}");
                w.Line("Version: 100");
                var elements = layer.Select(x => x.Item1).ToList();
                if (layer.Key == 0 && mesh.Material != null)
                    elements.Add("Material");
                foreach (string element in elements)
                {
                    w.Open("LayerElement: ");
                    w.Line($"Type: \"LayerElement{element}\"");
                    w.Line($"TypedIndex: {layer.Key}");
                    w.Close();
                }
                w.Close();
            }
            w.Close();
            connect(geometryId, ids[node], null);

            // A cluster for each bone that some vertex is weighted to.
            long skinId = 0;
            foreach (var cluster in mesh.Clusters)
            {
                var weights = new SortedDictionary<int, double>();
                for (int i = 0; i < mesh.BoneIds.Count; i++)
                {
                    if (mesh.Weights[i] > 0 && scene.Bones.TryGetValue(mesh.BoneIds[i], out string boneName) && boneName == cluster.Key)
                        weights[i / 4] = weights.GetValueOrDefault(i / 4) + mesh.Weights[i];
                }
                var bone = scene.Nodes.Find(x => x.Mesh == null && x.Name == cluster.Key);
                if (weights.Count == 0 || bone == null)
                    continue;

                if (skinId == 0)
                {
                    skinId = newId(null);
                    w.Open($"Deformer: {skinId}, \"Deformer::{node.Name}\", \"Skin\"");
                    w.Line("Version: 101");
                    w.Close();
                    connect(skinId, geometryId, null);
                }

                long clusterId = newId(null);
                w.Open($"Deformer: {clusterId}, \"SubDeformer::{cluster.Key}\", \"Cluster\"");
                w.Line("Version: 100");
                w.Array("Indexes", weights.Keys);
                w.Array("Weights", weights.Values);
                // Transform is the bind matrix relative to the link (bone) matrix.
                w.Array("Transform", ToArray(cluster.Value.Key * cluster.Value.Value.Inverted()));
                w.Array("TransformLink", ToArray(cluster.Value.Value));
                w.Close();
                connect(clusterId, skinId, null);
                connect(ids[bone], clusterId, null);
            }
        }

        private static void WriteTake(
            FbxTextWriter w,
            Take take,
            Func<object, long> newId,
            Action<long, long, string> connect,
            Dictionary<object, long> ids)
        {
            long stackId = newId(null);
            long layerId = newId(null);
            long start = ToTicks(take.Start, take.FrameRate);
            long stop = ToTicks(take.End, take.FrameRate);
            w.Open($"AnimationStack: {stackId}, \"AnimStack::{take.Name}\", \"\"");
            w.Open("Properties70: ");
            w.P("LocalStart", "KTime", "Time", "", start);
            w.P("LocalStop", "KTime", "Time", "", stop);
            w.P("ReferenceStart", "KTime", "Time", "", start);
            w.P("ReferenceStop", "KTime", "Time", "", stop);
            w.P("FrameRate", "double", "Number", "U", take.FrameRate);
            w.P("Loop", "bool", "", "U", take.Loop ? 1 : 0);
            w.Close();
            w.Close();
            w.Open($"AnimationLayer: {layerId}, \"AnimLayer::BaseLayer\", \"\"");
            w.Close();
            connect(layerId, stackId, null);

            foreach (var bone in take.Curves.Keys.Select(x => x.Item1).Distinct())
            {
                var node = scene.Nodes.Find(x => x.Name == bone);
                if (node == null)
                    continue;

                double[] local = Decompose(node.Local);
                for (int group = 0; group < 3; group++)
                {
                    var axisKeys = Enumerable.Range(group * 3, 3).Select(x => take.Curves.GetValueOrDefault((bone, x))).ToArray();
                    if (axisKeys.All(x => x == null))
                        continue;

                    long curveNodeId = newId(null);
                    w.Open($"AnimationCurveNode: {curveNodeId}, \"AnimCurveNode::{CurveNodeNames[group]}\", \"\"");
                    w.Open("Properties70: ");
                    for (int axis = 0; axis < 3; axis++)
                        w.P("d|" + Axes[axis], "Number", "", "A", axisKeys[axis] == null ? local[group * 3 + axis] : axisKeys[axis][0][1]);
                    w.Close();
                    w.Close();
                    connect(curveNodeId, layerId, null);
                    connect(curveNodeId, ids[node], CurveNodeProperties[group]);

                    for (int axis = 0; axis < 3; axis++)
                    {
                        var keys = axisKeys[axis];
                        if (keys == null)
                            continue;

                        long curveId = newId(null);
                        w.Open($"AnimationCurve: {curveId}, \"AnimCurve::\", \"\"");
                        w.Line($"Default: {FbxTextWriter.Format(keys[0][1])}");
                        w.Line("KeyVer: 4008");
                        w.Array("KeyTime", keys.Select(x => ToTicks(x[0], take.FrameRate)).ToList());
                        w.Array("KeyValueFloat", keys.Select(x => x[1]).ToList());
                        w.Array("KeyAttrFlags", keys.Select(x => KeyFlags[(int)x[2]]).ToList());
                        // Per key: its right slope, the next key's left slope, then weights and
                        // velocity, left at zero.
                        w.Array("KeyAttrDataFloat", keys.SelectMany((x, i) => new[]
                        {
                            x[4], i + 1 < keys.Count ? keys[i + 1][3] : 0, 0, 0,
                        }).ToList());
                        w.Array("KeyAttrRefCount", keys.Select(x => 1).ToList());
                        w.Close();
                        connect(curveId, curveNodeId, "d|" + Axes[axis]);
                    }
                }
            }
        }

        private class FbxTextWriter
        {
            private readonly StringBuilder text = new StringBuilder();
            private int depth;

            public static string Format(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);

            public void Line(string line) => text.Append('\t', depth).Append(line).Append('\n');

            public void Open(string line)
            {
                Line(line + " {");
                depth++;
            }

            public void Close()
            {
                depth--;
                Line("}");
            }

            public void Array<T>(string name, ICollection<T> values)
            {
                Open($"{name}: *{values.Count}");
                Line("a: " + string.Join(",", values.Select(x => Format(x))));
                Close();
            }

            public void P(string name, string type, string label, string flags, params double[] values)
            {
                Line($"P: \"{name}\", \"{type}\", \"{label}\", \"{flags}\"," + string.Join(",", values.Select(x => Format(x))));
            }

            public override string ToString() => text.ToString();
        }
    }

    public static class FbxAnimationNativeWrapper
    {
        /// <summary>
        /// Drops a take that was begun and not ended.
        /// </summary>
        public static void Exp_Anim_Reset()
        {
            FbxNativeWrapper.scene.CurrentTake = null;
        }

        public static bool Exp_Anim_Begin(string takeName, double frameRate, double start, double end, int loop)
        {
            if (FbxNativeWrapper.scene?.FileName == null)
                return false;

            FbxNativeWrapper.scene.CurrentTake = new FbxNativeWrapper.Take()
            {
                Name = takeName,
                FrameRate = frameRate,
                Start = start,
                End = end,
                Loop = loop != 0,
            };
            return true;
        }

        /// <summary>
        /// Channel: 0-2 translate XYZ, 3-5 rotate XYZ (degrees), 6-8 scale XYZ. Interpolation: 0
        /// linear, 1 constant, 2 cubic with the tangents given.
        /// </summary>
        public static void Exp_Anim_AddKey(
            string boneName, int channel, double frame, double value, int interpolation, double tangentIn, double tangentOut)
        {
            var curves = FbxNativeWrapper.scene.CurrentTake.Curves;
            if (!curves.ContainsKey((boneName, channel)))
                curves[(boneName, channel)] = new List<double[]>();
            curves[(boneName, channel)].Add(new[] { frame, value, interpolation, tangentIn, tangentOut });
        }

        public static void Exp_Anim_End()
        {
            FbxNativeWrapper.scene.Takes.Add(FbxNativeWrapper.scene.CurrentTake);
            FbxNativeWrapper.scene.CurrentTake = null;
        }
    }
}
