/*
 * Writes one or more skeletal animations to an FBX file through a native exporter, optionally
 * together with the model's meshes, materials and skin clusters. The native context is created at
 * the start and destroyed in a finally block. The scene is built in a fixed order: bone nodes
 * first (plus materials, textures and skinned meshes when a model is given), then a bind pose,
 * then one take per animation. Each take is baked by stepping the animation frame by frame onto
 * the skeleton and keying each listed bone's translation, scale and unwrapped Euler rotation
 * linearly, with rotations in degrees. Further helpers turn key groups, base values and quaternion
 * tracks into keys with constant, linear or cubic interpolation.
 */
using System.Linq;
using OpenTK;
using Toolbox.Library;

namespace Bfres.Structs
{
    /// <summary>
    /// The class is stateless, and none of the native calls take a context handle, so a whole
    /// Export sequence runs against the one native context it creates and later destroys.
    /// </summary>
    internal static class FSKAFbxExporter
    {
        /// <summary>
        /// Every take is declared at this rate, and ExportTrack also multiplies key tangents by it.
        /// </summary>
        private const double DefaultFrameRate = 30;
        /// <summary>
        /// Radians-to-degrees factor (180/π) as a float, because rotation keys are written in
        /// degrees; for example π/2 radians becomes 90.
        /// </summary>
        private const float RadToDeg = 57.2957763671875f;

        /// <summary>
        /// Wraps the single animation in a one-item list. A null animation is filtered out there,
        /// so it ends in the "no skeletal animations" exception rather than a null check.
        /// </summary>
        public static bool Export(
            string fileName,
            FSKA animation,
            Toolbox.Library.STSkeleton skeleton,
            FMDL model = null,
            Toolbox.Library.DAE.ExportSettings modelExportSettings = null)
        {
            return Export(
                fileName,
                new System.Collections.Generic.List<FSKA>() { animation },
                skeleton,
                model,
                modelExportSettings);
        }

        /// <summary>
        /// Each animation becomes a separate take in one file. Returns the native save result, and
        /// throws on null or empty input, a missing skeleton, or a failed initialization or take.
        /// </summary>
        public static bool Export(
            string fileName,
            System.Collections.Generic.IEnumerable<FSKA> animations,
            Toolbox.Library.STSkeleton skeleton,
            FMDL model = null,
            Toolbox.Library.DAE.ExportSettings modelExportSettings = null)
        {
            if (animations == null)
                throw new System.ArgumentNullException("animations");

            // Null entries are dropped before the count check, so a sequence holding only nulls
            // throws the same way an empty one does.
            var animationList = animations.Where(x => x != null).ToList();
            if (animationList.Count == 0)
                throw new System.Exception("No skeletal animations were provided for FBX export.");

            // The model's own skeleton wins. The skeleton parameter is used only when there is no
            // model or the model has none.
            Toolbox.Library.STSkeleton exportSkeleton = model?.Skeleton ?? skeleton;
            if (exportSkeleton == null)
                throw new System.ArgumentNullException("skeleton");

            Toolbox.Library.FBX.FbxNativeWrapper.Exp_CreateContext();

            // Initialization happens before the try, so a failure here has to destroy the context
            // itself; the finally below only covers the steps after it.
            if (!Toolbox.Library.FBX.FbxNativeWrapper.Exp_Initialize(fileName))
            {
                Toolbox.Library.FBX.FbxNativeWrapper.Exp_DestroyContext();
                throw new System.Exception("Failed to initialize FBX Exporter.");
            }

            try
            {
                // A pose left by a previewed animation is cleared first, so bone nodes, cluster
                // links and the bind pose record the rest transforms.
                exportSkeleton.reset(true);

                if (model != null)
                {
                    // PrepareModelForExport runs before the settings are built and before the
                    // model's meshes, materials and skeleton are read.
                    PrepareModelForExport(model);

                    Toolbox.Library.DAE.ExportSettings settings =
                        modelExportSettings ?? CreateModelExportSettings(model);
                    // A settings object passed in by the caller is changed in place, so the caller
                    // sees SuppressConfirmDialog set to true after the call.
                    settings.SuppressConfirmDialog = true;

                    ExportModelToCurrentScene(fileName, model, exportSkeleton, settings);
                }
                else
                {
                    // Without a model, only the bone nodes are written; no meshes or clusters are
                    // added.
                    RegisterSkeleton(exportSkeleton);
                }

                // The bind pose is added after every bone node and mesh exists and while the
                // skeleton is still at rest, before any take samples a pose.
                Toolbox.Library.FBX.FbxNativeWrapper.Exp_AddPose("Bind Pose");

                for (int i = 0; i < animationList.Count; i++)
                {
                    var animation = animationList[i];
                    // The animation data is opened before FrameCount, Text, CanLoop and the bone
                    // list are read.
                    animation.OpenAnimationData();

                    // A negative frame count is clamped to 0, giving a take that only spans frame
                    // 0. For example, FrameCount 60 gives a take from frame 0 to frame 60.
                    double endFrame = System.Math.Max(0, animation.FrameCount);
                    // An unnamed animation is named after its list position, so the third unnamed
                    // one becomes "Take_2". Repeated names are left unchanged.
                    string takeName = string.IsNullOrEmpty(animation.Text)
                        ? $"Take_{i}"
                        : animation.Text;

                    // Each take runs in the order Reset, Begin, ExportTracks, End.
                    Toolbox.Library.FBX.FbxAnimationNativeWrapper.Exp_Anim_Reset();

                    if (!Toolbox.Library.FBX.FbxAnimationNativeWrapper.Exp_Anim_Begin(
                        takeName,
                        DefaultFrameRate,
                        0,
                        endFrame,
                        animation.CanLoop ? 1 : 0))
                    {
                        // Throwing here skips Exp_Anim_End and Exp_Save, but the finally block
                        // still destroys the context.
                        throw new System.Exception("Failed to initialize FBX animation take.");
                    }

                    ExportTracks(animation, exportSkeleton, endFrame);

                    Toolbox.Library.FBX.FbxAnimationNativeWrapper.Exp_Anim_End();
                }

                // The file is written only here, after every take is complete; any throw earlier
                // means Save is never reached.
                return Toolbox.Library.FBX.FbxNativeWrapper.Exp_Save();
            }
            finally
            {
                Toolbox.Library.FBX.FbxNativeWrapper.Exp_DestroyContext();
            }
        }

        /// <summary>
        /// Builds settings when the caller gave none: textures are off, and vertex colors are on
        /// when any vertex attribute name starts with "_c". The Switch model is checked first and
        /// the Wii U model second; with neither, UseVertexColors keeps the ExportSettings default.
        /// </summary>
        private static Toolbox.Library.DAE.ExportSettings CreateModelExportSettings(FMDL model)
        {
            var settings = new Toolbox.Library.DAE.ExportSettings();
            settings.SuppressConfirmDialog = true;

            settings.ExportTextures = false;

            if (model.Model != null)
            {
                settings.UseVertexColors = model.Model.VertexBuffers.Any(x =>
                    x.Attributes.Any(a => a.Name.StartsWith("_c")));
            }
            else if (model.ModelU != null)
            {
                settings.UseVertexColors = model.ModelU.VertexBuffers.Any(x =>
                    x.Attributes.Values.Any(a => a.Name.StartsWith("_c")));
            }

            return settings;
        }

        /// <summary>
        /// Uses the Wii U SetModel when ModelU is set and the Switch one otherwise, so ModelU wins
        /// if both are present.
        /// </summary>
        private static void PrepareModelForExport(FMDL model)
        {
            if (model.ModelU != null)
                FirstPlugin.BfresWiiU.SetModel(model);
            else
                FirstPlugin.BfresSwitch.SetModel(model);
        }

        /// <summary>
        /// Materials and textures are registered first, and the map they return from material index
        /// to name is what each mesh uses to pick its material. Bone nodes come next, then each
        /// mesh with its clusters, per-vertex layers and triangle indices.
        /// </summary>
        private static void ExportModelToCurrentScene(
            string fileName,
            FMDL model,
            Toolbox.Library.STSkeleton skeleton,
            Toolbox.Library.DAE.ExportSettings settings)
        {
            var meshes = model.Objects.ToList();
            var materials = model.Materials.ToList();
            var textures = GetModelTextures(model);
            // Stays null when the skeleton has no BoneIndices, and GetGlobalBoneIndex then skips
            // the table lookup.
            System.Collections.Generic.List<int> indexTable = null;

            if (skeleton != null && skeleton.BoneIndices != null)
                indexTable = skeleton.BoneIndices.ToList();

            var materialIndexMap = Toolbox.Library.FBX.FbxExporter.RegisterMaterialsAndTextures(
                fileName,
                settings,
                materials,
                textures);

            RegisterSkeleton(skeleton);

            foreach (var mesh in meshes)
            {
                Toolbox.Library.FBX.FbxNativeWrapper.Exp_StartMesh(mesh.Text);

                string materialName;
                // A material index of -1, or one missing from the map, leaves the mesh without a
                // material.
                if (mesh.MaterialIndex != -1 &&
                    materialIndexMap.TryGetValue(mesh.MaterialIndex, out materialName))
                {
                    Toolbox.Library.FBX.FbxNativeWrapper.Exp_SetMeshMaterial(materialName);
                }

                // Every skeleton bone gets a cluster on every mesh, even bones that weight none of
                // its vertices. The bind matrix is identity, and the link matrix is the bone
                // transform taken while the skeleton is at the rest pose set in Export.
                foreach (var bone in skeleton.bones)
                {
                    var bindMatrix = Matrix4.Identity;
                    var linkMatrix = skeleton.GetBoneTransform(bone);
                    Toolbox.Library.FBX.FbxNativeWrapper.Exp_SetClusterMatrices(
                        mesh.Text,
                        bone.Text,
                        MatrixToDoubleArray(bindMatrix),
                        MatrixToDoubleArray(linkMatrix));
                }

                // A fresh array is built from the same table for each mesh.
                int[] boneIndices = indexTable?.ToArray();
                // Maps a vertex index to a replacement UV0, which is applied when that layer is
                // written below.
                var uvTransforms = Toolbox.Library.FBX.FbxExporter.BuildUvTransformMap(mesh, settings.TransformColorUVs);

                bool hasColor0 = false;
                bool hasColor1 = false;
                bool hasColor2 = false;
                bool hasColor3 = false;
                bool hasUV0 = false;
                bool hasUV1 = false;
                bool hasUV2 = false;
                bool hasUV3 = false;
                bool hasTangent = false;
                bool hasBitangent = false;

                // This first pass decides for the whole mesh which layers exist, so every vertex
                // of the mesh then writes the same set of layers. A layer counts as present when
                // any vertex differs from the default: white for colors, zero for UVs, and zero
                // XYZ for tangents. Colors are only checked when UseVertexColors is on.
                foreach (var vertex in mesh.vertices)
                {
                    if (settings.UseVertexColors && vertex.col != Vector4.One)
                        hasColor0 = true;
                    if (settings.UseVertexColors && vertex.col2 != Vector4.One)
                        hasColor1 = true;
                    if (settings.UseVertexColors && vertex.col3 != Vector4.One)
                        hasColor2 = true;
                    if (settings.UseVertexColors && vertex.col4 != Vector4.One)
                        hasColor3 = true;

                    if (vertex.uv0 != Vector2.Zero)
                        hasUV0 = true;
                    if (vertex.uv1 != Vector2.Zero)
                        hasUV1 = true;
                    if (vertex.uv2 != Vector2.Zero)
                        hasUV2 = true;
                    if (vertex.uv3 != Vector2.Zero)
                        hasUV3 = true;

                    // A tangent whose only non-zero part is W does not count, because its XYZ must
                    // be non-zero.
                    if (vertex.tan != Vector4.Zero && vertex.tan.Xyz != Vector3.Zero)
                        hasTangent = true;
                    if (vertex.bitan != Vector4.Zero && vertex.bitan.Xyz != Vector3.Zero)
                        hasBitangent = true;
                }

                for (int vertexIndex = 0; vertexIndex < mesh.vertices.Count; vertexIndex++)
                {
                    var vertex = mesh.vertices[vertexIndex];

                    // There are four fixed influence slots, and unused ones stay at bone -1 with
                    // weight 0. Each influence keeps its source position, so a skipped one leaves
                    // a gap: weights 0.7, 0, 0.3 fill slots 0 and 2.
                    int[] outBoneIds = new int[4] { -1, -1, -1, -1 };
                    double[] outBoneWeights = new double[4] { 0, 0, 0, 0 };
                    double totalWeight = 0;

                    // Influences after the fourth are ignored. An id with no matching weight gets
                    // weight 0 and is skipped.
                    for (int i = 0; i < vertex.boneIds.Count && i < 4; i++)
                    {
                        int id = vertex.boneIds[i];
                        float weight = i < vertex.boneWeights.Count ? vertex.boneWeights[i] : 0;

                        if (weight <= 0)
                            continue;

                        int globalIndex = GetGlobalBoneIndex(id, mesh, boneIndices, skeleton);
                        if (globalIndex == -1)
                            continue;

                        outBoneIds[i] = globalIndex;
                        outBoneWeights[i] = weight;
                        totalWeight += outBoneWeights[i];
                    }

                    // When no influence has a positive weight and a resolvable bone, the first
                    // listed bone gets full weight, even if its own weight was zero.
                    if (totalWeight <= 0 && vertex.boneIds.Count > 0)
                    {
                        int globalIndex = GetGlobalBoneIndex(vertex.boneIds[0], mesh, boneIndices, skeleton);
                        if (globalIndex != -1)
                        {
                            outBoneIds[0] = globalIndex;
                            outBoneWeights[0] = 1;
                            totalWeight = 1;
                        }
                    }

                    // If the vertex is still unweighted, it is bound rigidly to the mesh's
                    // BoneIndex. Weight 1 is set whatever index comes back.
                    if (totalWeight <= 0 && mesh.BoneIndex != -1)
                    {
                        outBoneIds[0] = GetGlobalBoneIndex(mesh.BoneIndex, mesh, boneIndices, skeleton);
                        outBoneWeights[0] = 1;
                        totalWeight = 1;
                    }

                    // Rescales the weights to sum to 1 when they are off by more than 0.001. For
                    // example, 0.5 and 0.3 sum to 0.8 and become 0.625 and 0.375.
                    if (totalWeight > 0 && System.Math.Abs(totalWeight - 1.0) > 0.001)
                    {
                        for (int i = 0; i < 4; i++)
                            outBoneWeights[i] /= totalWeight;
                    }

                    Toolbox.Library.FBX.FbxNativeWrapper.Exp_AddVertexExtended(
                        vertex.pos.X,
                        vertex.pos.Y,
                        vertex.pos.Z,
                        vertex.nrm.X,
                        vertex.nrm.Y,
                        vertex.nrm.Z,
                        outBoneIds[0],
                        outBoneIds[1],
                        outBoneIds[2],
                        outBoneIds[3],
                        outBoneWeights[0],
                        outBoneWeights[1],
                        outBoneWeights[2],
                        outBoneWeights[3]);

                    // Tangent and bitangent follow the position call for the same vertex, and are
                    // only written when the first pass found them in the mesh.
                    if (hasTangent)
                    {
                        Toolbox.Library.FBX.FbxNativeWrapper.Exp_AddVertexTangent(
                            vertex.tan.X,
                            vertex.tan.Y,
                            vertex.tan.Z);
                    }

                    if (hasBitangent)
                    {
                        Toolbox.Library.FBX.FbxNativeWrapper.Exp_AddVertexBitangent(
                            vertex.bitan.X,
                            vertex.bitan.Y,
                            vertex.bitan.Z);
                    }

                    // UV0 is written when the data has it or the mesh's HasUv0 flag is set. The
                    // per-vertex value from uvTransforms replaces the raw coordinate when one
                    // exists.
                    if (hasUV0 || mesh.HasUv0)
                    {
                        Vector2 uv0 = vertex.uv0;
                        Vector2 transformedUv0;
                        if (uvTransforms.TryGetValue(vertexIndex, out transformedUv0))
                            uv0 = transformedUv0;

                        float u0 = uv0.X;
                        // Flipping maps V to 1 - V, so 0.25 becomes 0.75; U is never changed.
                        float v0 = settings.FlipTexCoordsVertical ? 1.0f - uv0.Y : uv0.Y;
                        Toolbox.Library.FBX.FbxNativeWrapper.Exp_AddVertexUV(0, u0, v0);
                    }

                    if (hasUV1 || mesh.HasUv1)
                    {
                        float u1 = vertex.uv1.X;
                        float v1 = settings.FlipTexCoordsVertical ? 1.0f - vertex.uv1.Y : vertex.uv1.Y;
                        Toolbox.Library.FBX.FbxNativeWrapper.Exp_AddVertexUV(1, u1, v1);
                    }

                    if (hasUV2 || mesh.HasUv2)
                    {
                        float u2 = vertex.uv2.X;
                        float v2 = settings.FlipTexCoordsVertical ? 1.0f - vertex.uv2.Y : vertex.uv2.Y;
                        Toolbox.Library.FBX.FbxNativeWrapper.Exp_AddVertexUV(2, u2, v2);
                    }

                    // Unlike layers 0 to 2, UV3 depends only on the vertex data, not on a mesh
                    // flag.
                    if (hasUV3)
                    {
                        float u3 = vertex.uv3.X;
                        float v3 = settings.FlipTexCoordsVertical ? 1.0f - vertex.uv3.Y : vertex.uv3.Y;
                        Toolbox.Library.FBX.FbxNativeWrapper.Exp_AddVertexUV(3, u3, v3);
                    }

                    // Color layers 0 and 1 are also forced on by the mesh's HasVertColors flags,
                    // while layers 2 and 3 depend only on the data.
                    if (settings.UseVertexColors)
                    {
                        if (hasColor0 || mesh.HasVertColors || vertex.col != Vector4.One)
                            Toolbox.Library.FBX.FbxNativeWrapper.Exp_AddVertexColor(0, vertex.col.X, vertex.col.Y, vertex.col.Z, vertex.col.W);

                        if (hasColor1 || mesh.HasVertColors2 || vertex.col2 != Vector4.One)
                            Toolbox.Library.FBX.FbxNativeWrapper.Exp_AddVertexColor(1, vertex.col2.X, vertex.col2.Y, vertex.col2.Z, vertex.col2.W);

                        if (hasColor2 || vertex.col3 != Vector4.One)
                            Toolbox.Library.FBX.FbxNativeWrapper.Exp_AddVertexColor(2, vertex.col3.X, vertex.col3.Y, vertex.col3.Z, vertex.col3.W);

                        if (hasColor3 || vertex.col4 != Vector4.One)
                            Toolbox.Library.FBX.FbxNativeWrapper.Exp_AddVertexColor(3, vertex.col4.X, vertex.col4.Y, vertex.col4.Z, vertex.col4.W);
                    }
                    else
                    {
                        // With vertex colors off, every vertex still writes opaque white into
                        // layer 0.
                        Toolbox.Library.FBX.FbxNativeWrapper.Exp_AddVertexColor(0, 1.0, 1.0, 1.0, 1.0);
                    }
                }

                var indices = new System.Collections.Generic.List<int>();

                // LODs take precedence, and only the one at DisplayLODIndex is exported. Polygon
                // groups are joined only when there are no LODs, and with neither the mesh gets no
                // indices.
                if (mesh.lodMeshes.Count > 0)
                {
                    var lod = mesh.lodMeshes[mesh.DisplayLODIndex];
                    if (lod.PrimativeType == STPrimitiveType.TriangleStrips)
                    {
                        // Strips are converted to triangle lists, so every index list sent to the
                        // exporter is made of triangles.
                        indices = Toolbox.Library.STGenericObject.ConvertTriangleStripsToTriangles(lod.faces);
                    }
                    else
                    {
                        indices = lod.faces;
                    }
                }
                else if (mesh.PolygonGroups.Count > 0)
                {
                    foreach (var polygon in mesh.PolygonGroups)
                    {
                        System.Collections.Generic.List<int> convertedFaces;
                        if (polygon.PrimativeType == STPrimitiveType.TriangleStrips)
                        {
                            convertedFaces = Toolbox.Library.STGenericObject.ConvertTriangleStripsToTriangles(polygon.faces);
                        }
                        else
                        {
                            convertedFaces = polygon.faces;
                        }

                        indices.AddRange(convertedFaces);
                    }
                }

                // Indices are written as-is and refer to vertices in the order they were added
                // above.
                foreach (int index in indices)
                    Toolbox.Library.FBX.FbxNativeWrapper.Exp_AddIndex(index);

                Toolbox.Library.FBX.FbxNativeWrapper.Exp_EndMesh();
            }
        }

        /// <summary>
        /// Looks up every texture name the materials use in the BNTX containers, the FTEX
        /// containers and the texture cache. A name found in several sources adds every match, so
        /// one texture can appear more than once.
        /// </summary>
        private static System.Collections.Generic.List<STGenericTexture> GetModelTextures(FMDL model)
        {
            var textureNames = new System.Collections.Generic.List<string>();

            foreach (var material in model.Materials)
            {
                foreach (var matTexture in material.TextureMaps)
                {
                    // Null or empty names are skipped, and a repeated name is only collected once.
                    if (string.IsNullOrEmpty(matTexture?.Name) || textureNames.Contains(matTexture.Name))
                        continue;

                    textureNames.Add(matTexture.Name);

                    // A name ending in ".0" also pulls in its numbered siblings: "tex.0" adds
                    // "tex.1" through "tex.99", and each is kept only if some source holds it.
                    if (matTexture.Name.EndsWith(".0"))
                    {
                        for (int i = 1; i < 100; i++)
                            textureNames.Add(matTexture.Name.Replace(".0", string.Format(".{0}", i)));
                    }
                }
            }

            var textures = new System.Collections.Generic.List<STGenericTexture>();
            foreach (var textureName in textureNames)
            {
                foreach (var container in FirstPlugin.PluginRuntime.bntxContainers)
                {
                    if (container.Textures.ContainsKey(textureName))
                        textures.Add(container.Textures[textureName]);
                }

                foreach (var group in FirstPlugin.PluginRuntime.ftexContainers)
                {
                    if (group.ResourceNodes.ContainsKey(textureName))
                        textures.Add(group.ResourceNodes[textureName]);
                }

                if (FirstPlugin.PluginRuntime.TextureCache.ContainsKey(textureName))
                    textures.Add(FirstPlugin.PluginRuntime.TextureCache[textureName]);
            }

            return textures;
        }

        /// <summary>
        /// Maps a mesh-local bone id to a skeleton index. The mesh's boneList entry resolved
        /// through skeleton.boneIndex comes first, then the index table, and otherwise the id is
        /// returned unchanged. With an empty boneList and indexTable {5, 9}, local 1 gives 9 and
        /// local 7 gives 7.
        /// </summary>
        private static int GetGlobalBoneIndex(
            int localID,
            Toolbox.Library.STGenericObject mesh,
            int[] indexTable,
            Toolbox.Library.STSkeleton skeleton)
        {
            // Without a skeleton, ids pass through unchanged.
            if (skeleton == null)
                return localID;

            if (mesh.boneList != null && mesh.boneList.Count > 0 && localID >= 0 && localID < mesh.boneList.Count)
                return skeleton.boneIndex(mesh.boneList[localID]);

            if (indexTable != null && localID >= 0 && localID < indexTable.Length)
                return indexTable[localID];

            return localID;
        }

        /// <summary>
        /// Works in two passes: every bone registers its index and name first, and only then are
        /// nodes created, each naming its parent.
        /// </summary>
        private static void RegisterSkeleton(Toolbox.Library.STSkeleton skeleton)
        {
            for (int i = 0; i < skeleton.bones.Count; i++)
                Toolbox.Library.FBX.FbxNativeWrapper.Exp_RegisterBone(i, skeleton.bones[i].Text);

            for (int i = 0; i < skeleton.bones.Count; i++)
            {
                var bone = skeleton.bones[i];
                var parentName = string.Empty;
                // A parent index outside the bone list, such as -1, gives an empty parent name.
                if (bone.parentIndex >= 0 && bone.parentIndex < skeleton.bones.Count)
                    parentName = skeleton.bones[bone.parentIndex].Text;

                Toolbox.Library.FBX.FbxNativeWrapper.Exp_CreateNode(
                    bone.Text,
                    parentName,
                    MatrixToDoubleArray(bone.GetTransform()));
            }
        }

        /// <summary>
        /// Samples every frame from 0 to the rounded endFrame, inclusive. For example, endFrame 60
        /// gives 61 samples, each keying nine channels per bone.
        /// </summary>
        private static void ExportTracks(FSKA animation, Toolbox.Library.STSkeleton skeleton, double endFrame)
        {
            // Only BoneAnimNode entries with non-empty text are used. Duplicates collapse, so each
            // bone is keyed once per frame.
            var boneNames = animation.Bones
                .OfType<FSKA.BoneAnimNode>()
                .Select(x => x.Text)
                .Where(x => !string.IsNullOrEmpty(x))
                .Distinct()
                .ToList();

            // With no bone names, the take is left without any keys.
            if (boneNames.Count == 0)
                return;

            int frameCount = (int)System.Math.Max(0, System.Math.Round(endFrame));
            // Holds each bone's previous Euler angles so every frame can be unwrapped against the
            // one before it.
            var previousEulerRotations = new System.Collections.Generic.Dictionary<string, Vector3>(boneNames.Count);

            // Starts from frame 0 and the rest pose, so the first sample is not built on a pose
            // left by an earlier take.
            animation.SetFrame(0f);
            skeleton.reset(true);

            for (int frame = 0; frame <= frameCount; frame++)
            {
                animation.SetFrame(frame);
                // Poses the skeleton for this frame, and the bone values read below come from that
                // pose.
                animation.NextFrame(skeleton, false, false);

                foreach (string boneName in boneNames)
                {
                    // Animated bone names that the skeleton lacks are skipped.
                    var bone = skeleton.GetBone(boneName);
                    if (bone == null)
                        continue;

                    Vector3 translation = bone.GetPosition();
                    Vector3 scale = bone.GetScale();
                    // Normalizing first turns a degenerate quaternion into identity, which gives
                    // zero angles, before conversion to Euler.
                    Vector3 eulerRotation = STMath.ToEulerAngles(NormalizeQuaternion(bone.GetRotation()));

                    // The first frame of each bone is keyed as converted. Later frames are shifted
                    // by whole turns to stay within π of the previous frame, so a curve goes from
                    // 179° to 181° rather than jumping to -179°.
                    if (previousEulerRotations.TryGetValue(boneName, out Vector3 previousEulerRotation))
                        eulerRotation = UnwrapEuler(previousEulerRotation, eulerRotation);

                    previousEulerRotations[boneName] = eulerRotation;

                    AddLinearKey(boneName, TrackChannel.TranslateX, frame, translation.X, false);
                    AddLinearKey(boneName, TrackChannel.TranslateY, frame, translation.Y, false);
                    AddLinearKey(boneName, TrackChannel.TranslateZ, frame, translation.Z, false);

                    AddLinearKey(boneName, TrackChannel.ScaleX, frame, scale.X, false);
                    AddLinearKey(boneName, TrackChannel.ScaleY, frame, scale.Y, false);
                    AddLinearKey(boneName, TrackChannel.ScaleZ, frame, scale.Z, false);

                    AddLinearKey(boneName, TrackChannel.RotateX, frame, eulerRotation.X, true);
                    AddLinearKey(boneName, TrackChannel.RotateY, frame, eulerRotation.Y, true);
                    AddLinearKey(boneName, TrackChannel.RotateZ, frame, eulerRotation.Z, true);
                }
            }

            // Leaves the animation at frame 0 and the skeleton at rest for the next take and for
            // the caller.
            animation.SetFrame(0f);
            skeleton.reset(true);
        }

        /// <summary>
        /// Writes one linear key with zero tangents, converting rotation values from radians to
        /// degrees.
        /// </summary>
        private static void AddLinearKey(string boneName, TrackChannel channel, int frame, float value, bool isRotationTrack)
        {
            float fbxValue = isRotationTrack ? value * RadToDeg : value;
            Toolbox.Library.FBX.FbxAnimationNativeWrapper.Exp_Anim_AddKey(
                boneName,
                (int)channel,
                frame,
                fbxValue,
                (int)TrackInterpolation.Linear,
                0,
                0);
        }

        /// <summary>
        /// Builds a bone's frame-0 pose in three layers, each overriding the one before: the
        /// skeleton's rest values, then the raw base data, then the frame-0 value of each animated
        /// track.
        /// </summary>
        private static void GetBaseValues(
            FSKA.BoneAnimNode boneNode,
            Toolbox.Library.STBone skeletonBone,
            out Vector3 translation,
            out Vector3 scale,
            out Vector3 eulerRotation,
            out OpenTK.Quaternion quaternionRotation)
        {
            translation = skeletonBone.Position;
            scale = skeletonBone.Scale;
            eulerRotation = skeletonBone.EulerRotation;
            quaternionRotation = NormalizeQuaternion(skeletonBone.Rotation);

            if (TryGetRawBaseTranslation(boneNode, out Vector3 rawTranslation))
                translation = rawTranslation;

            if (TryGetRawBaseScale(boneNode, out Vector3 rawScale))
                scale = rawScale;

            // Raw base rotation is read as a quaternion or as Euler angles depending on RotType,
            // and both output forms are kept in sync.
            if (TryGetRawBaseRotation(boneNode, out Vector4 rawRotation))
            {
                if (boneNode.RotType == Toolbox.Library.Animations.Animation.RotationType.Quaternion)
                {
                    quaternionRotation = NormalizeQuaternion(new OpenTK.Quaternion(
                        rawRotation.X,
                        rawRotation.Y,
                        rawRotation.Z,
                        rawRotation.W));
                    eulerRotation = STMath.ToEulerAngles(quaternionRotation);
                }
                else
                {
                    eulerRotation = new Vector3(rawRotation.X, rawRotation.Y, rawRotation.Z);
                    quaternionRotation = STMath.FromEulerAngles(eulerRotation);
                }
            }

            if (boneNode.XPOS.HasAnimation()) translation.X = boneNode.XPOS.GetValue(0f, 0f);
            if (boneNode.YPOS.HasAnimation()) translation.Y = boneNode.YPOS.GetValue(0f, 0f);
            if (boneNode.ZPOS.HasAnimation()) translation.Z = boneNode.ZPOS.GetValue(0f, 0f);

            if (boneNode.XSCA.HasAnimation()) scale.X = boneNode.XSCA.GetValue(0f, 0f);
            if (boneNode.YSCA.HasAnimation()) scale.Y = boneNode.YSCA.GetValue(0f, 0f);
            if (boneNode.ZSCA.HasAnimation()) scale.Z = boneNode.ZSCA.GetValue(0f, 0f);

            bool hasRotationTrack =
                boneNode.XROT.HasAnimation() ||
                boneNode.YROT.HasAnimation() ||
                boneNode.ZROT.HasAnimation() ||
                boneNode.WROT.HasAnimation();

            // Quaternion components without a track keep the base value, then the result is
            // normalized. For example, only W animated to 0.5 over an identity base gives
            // (0,0,0,0.5), which normalizes back to identity.
            if (boneNode.RotType == Toolbox.Library.Animations.Animation.RotationType.Quaternion)
            {
                if (hasRotationTrack)
                {
                    float x = boneNode.XROT.HasAnimation() ? boneNode.XROT.GetValue(0f, 0f) : quaternionRotation.X;
                    float y = boneNode.YROT.HasAnimation() ? boneNode.YROT.GetValue(0f, 0f) : quaternionRotation.Y;
                    float z = boneNode.ZROT.HasAnimation() ? boneNode.ZROT.GetValue(0f, 0f) : quaternionRotation.Z;
                    float w = boneNode.WROT.HasAnimation() ? boneNode.WROT.GetValue(0f, 0f) : quaternionRotation.W;
                    quaternionRotation = NormalizeQuaternion(new OpenTK.Quaternion(x, y, z, w));
                    eulerRotation = STMath.ToEulerAngles(quaternionRotation);
                }
            }
            else
            {
                // With Euler tracks, each animated axis is overridden and the quaternion is
                // rebuilt from the result.
                if (boneNode.XROT.HasAnimation()) eulerRotation.X = boneNode.XROT.GetValue(0f, 0f);
                if (boneNode.YROT.HasAnimation()) eulerRotation.Y = boneNode.YROT.GetValue(0f, 0f);
                if (boneNode.ZROT.HasAnimation()) eulerRotation.Z = boneNode.ZROT.GetValue(0f, 0f);
                quaternionRotation = STMath.FromEulerAngles(eulerRotation);
            }
        }

        /// <summary>
        /// Exports a track's own keys when it has any, and otherwise holds defaultValue flat across
        /// the take.
        /// </summary>
        private static void ExportTrackOrDefault(
            string boneName,
            Toolbox.Library.Animations.Animation.KeyGroup track,
            TrackChannel channel,
            bool isRotationTrack,
            double endFrame,
            float defaultValue)
        {
            if (track != null && track.Keys.Count > 0)
            {
                ExportTrack(boneName, track, channel, isRotationTrack, endFrame);
                return;
            }

            AddConstantKey(boneName, channel, isRotationTrack, defaultValue, endFrame);
        }

        /// <summary>
        /// Holds a fixed Euler rotation on all three rotate channels for the whole take.
        /// </summary>
        private static void ExportConstantEuler(string boneName, Vector3 eulerValue, double endFrame)
        {
            AddConstantKey(boneName, TrackChannel.RotateX, true, eulerValue.X, endFrame);
            AddConstantKey(boneName, TrackChannel.RotateY, true, eulerValue.Y, endFrame);
            AddConstantKey(boneName, TrackChannel.RotateZ, true, eulerValue.Z, endFrame);
        }

        /// <summary>
        /// Writes a constant key at frame 0 and, when endFrame is above 0, a second one at endFrame
        /// so the value spans the take. An endFrame of 0 gives a single key.
        /// </summary>
        private static void AddConstantKey(string boneName, TrackChannel channel, bool isRotationTrack, float value, double endFrame)
        {
            float fbxValue = isRotationTrack ? value * RadToDeg : value;
            Toolbox.Library.FBX.FbxAnimationNativeWrapper.Exp_Anim_AddKey(
                boneName,
                (int)channel,
                0,
                fbxValue,
                (int)TrackInterpolation.Constant,
                0,
                0);

            float endFrameSingle = (float)System.Math.Max(0, endFrame);
            if (endFrameSingle > 0)
            {
                Toolbox.Library.FBX.FbxAnimationNativeWrapper.Exp_Anim_AddKey(
                    boneName,
                    (int)channel,
                    endFrameSingle,
                    fbxValue,
                    (int)TrackInterpolation.Constant,
                    0,
                    0);
            }
        }

        /// <summary>
        /// Switch data is checked before Wii U data. When neither marks translation as present, the
        /// result is false with a zero translation.
        /// </summary>
        private static bool TryGetRawBaseTranslation(FSKA.BoneAnimNode boneNode, out Vector3 translation)
        {
            if (boneNode?.BoneAnim != null && boneNode.BoneAnim.UseTranslation)
            {
                translation = new Vector3(
                    boneNode.BoneAnim.BaseData.Translate.X,
                    boneNode.BoneAnim.BaseData.Translate.Y,
                    boneNode.BoneAnim.BaseData.Translate.Z);
                return true;
            }

            if (boneNode?.BoneAnimU != null && boneNode.BoneAnimU.FlagsBase.HasFlag(
                Syroot.NintenTools.Bfres.BoneAnimFlagsBase.Translate))
            {
                translation = new Vector3(
                    boneNode.BoneAnimU.BaseData.Translate.X,
                    boneNode.BoneAnimU.BaseData.Translate.Y,
                    boneNode.BoneAnimU.BaseData.Translate.Z);
                return true;
            }

            translation = Vector3.Zero;
            return false;
        }

        /// <summary>
        /// Same order as translation, but the fallback is a unit scale, so a missing base scale
        /// leaves a bone its size.
        /// </summary>
        private static bool TryGetRawBaseScale(FSKA.BoneAnimNode boneNode, out Vector3 scale)
        {
            if (boneNode?.BoneAnim != null && boneNode.BoneAnim.UseScale)
            {
                scale = new Vector3(
                    boneNode.BoneAnim.BaseData.Scale.X,
                    boneNode.BoneAnim.BaseData.Scale.Y,
                    boneNode.BoneAnim.BaseData.Scale.Z);
                return true;
            }

            if (boneNode?.BoneAnimU != null && boneNode.BoneAnimU.FlagsBase.HasFlag(
                Syroot.NintenTools.Bfres.BoneAnimFlagsBase.Scale))
            {
                scale = new Vector3(
                    boneNode.BoneAnimU.BaseData.Scale.X,
                    boneNode.BoneAnimU.BaseData.Scale.Y,
                    boneNode.BoneAnimU.BaseData.Scale.Z);
                return true;
            }

            scale = Vector3.One;
            return false;
        }

        /// <summary>
        /// Same order again, with all four components read. The fallback is a zero vector with
        /// false.
        /// </summary>
        private static bool TryGetRawBaseRotation(FSKA.BoneAnimNode boneNode, out Vector4 rotation)
        {
            if (boneNode?.BoneAnim != null && boneNode.BoneAnim.UseRotation)
            {
                rotation = new Vector4(
                    boneNode.BoneAnim.BaseData.Rotate.X,
                    boneNode.BoneAnim.BaseData.Rotate.Y,
                    boneNode.BoneAnim.BaseData.Rotate.Z,
                    boneNode.BoneAnim.BaseData.Rotate.W);
                return true;
            }

            if (boneNode?.BoneAnimU != null && boneNode.BoneAnimU.FlagsBase.HasFlag(
                Syroot.NintenTools.Bfres.BoneAnimFlagsBase.Rotate))
            {
                rotation = new Vector4(
                    boneNode.BoneAnimU.BaseData.Rotate.X,
                    boneNode.BoneAnimU.BaseData.Rotate.Y,
                    boneNode.BoneAnimU.BaseData.Rotate.Z,
                    boneNode.BoneAnimU.BaseData.Rotate.W);
                return true;
            }

            rotation = Vector4.Zero;
            return false;
        }

        /// <summary>
        /// Copies a key group to the take with its own interpolation, padding it so it covers frame
        /// 0 through endFrame.
        /// </summary>
        private static void ExportTrack(
            string boneName,
            Toolbox.Library.Animations.Animation.KeyGroup track,
            TrackChannel channel,
            bool isRotationTrack,
            double endFrame)
        {
            if (track == null || track.Keys.Count == 0)
                return;

            var exportKeys = new System.Collections.Generic.List<ExportKey>();

            // Keys sharing a frame collapse to the last one in key order, and the rest are sorted
            // by frame. Keys at 10, 0, 10 become 0 and 10, with frame 10 taken from the second
            // key.
            var sortedFrames = track.Keys
                .GroupBy(x => x.Frame)
                .Select(x => x.Last())
                .OrderBy(x => x.Frame)
                .ToList();

            if (sortedFrames.Count == 0)
                return;

            // When the first key is after frame 0, a flat key sampled from the track at frame 0 is
            // added.
            if (sortedFrames[0].Frame > 0)
            {
                exportKeys.Add(new ExportKey()
                {
                    Frame = 0,
                    Value = track.GetValue(0, 0),
                    TangentIn = 0,
                    TangentOut = 0,
                });
            }

            for (int i = 0; i < sortedFrames.Count; i++)
            {
                var key = sortedFrames[i];

                float value = key.Value;
                float tangentIn = key.In;
                float tangentOut = key.Out;

                // Tangents are multiplied by 30, and rotation tangents also by RadToDeg. For
                // example, a rotation tangent of 0.01 becomes about 0.01 × 30 × 57.2958 ≈ 17.19.
                float frameRateScale = (float)DefaultFrameRate;

                if (isRotationTrack)
                {
                    value *= RadToDeg;
                    frameRateScale *= RadToDeg;
                }

                tangentIn *= frameRateScale;
                tangentOut *= frameRateScale;

                exportKeys.Add(new ExportKey()
                {
                    Frame = key.Frame,
                    Value = value,
                    TangentIn = tangentIn,
                    TangentOut = tangentOut,
                });
            }

            // When the last key ends before endFrame, a flat key sampled at endFrame is added, in
            // degrees for rotation. Keys after endFrame are kept.
            float lastFrame = (float)endFrame;
            if (sortedFrames[sortedFrames.Count - 1].Frame < lastFrame)
            {
                float endValue = track.GetValue(lastFrame, 0);
                if (isRotationTrack)
                    endValue *= RadToDeg;

                exportKeys.Add(new ExportKey()
                {
                    Frame = lastFrame,
                    Value = endValue,
                    TangentIn = 0,
                    TangentOut = 0,
                });
            }

            // One interpolation mode applies to every key of the track.
            TrackInterpolation interpolation = GetInterpolation(track.InterpolationType);

            foreach (var key in exportKeys)
            {
                Toolbox.Library.FBX.FbxAnimationNativeWrapper.Exp_Anim_AddKey(
                    boneName,
                    (int)channel,
                    key.Frame,
                    key.Value,
                    (int)interpolation,
                    key.TangentIn,
                    key.TangentOut);
            }
        }

        /// <summary>
        /// Samples a quaternion rotation once per frame and keeps the curve continuous in two
        /// steps. The quaternion is flipped onto the same hemisphere as the previous one, and the
        /// Euler result is then unwrapped. Keys are linear and in degrees.
        /// </summary>
        private static void ExportQuaternionRotation(
            string boneName,
            FSKA.BoneAnimNode boneNode,
            OpenTK.Quaternion baseQuaternion,
            double endFrame)
        {
            int frameCount = (int)System.Math.Max(0, System.Math.Round(endFrame));
            OpenTK.Quaternion previousQuaternion = baseQuaternion;
            Vector3 previousEuler = Vector3.Zero;

            for (int frame = 0; frame <= frameCount; frame++)
            {
                OpenTK.Quaternion currentQuaternion = GetQuaternionAtFrame(boneNode, frame, baseQuaternion);

                // q and -q are the same rotation, so negating keeps the nearer one. For example,
                // previous (0,0,0,1) and current (0,0,0,-1) have dot -1, and the current value is
                // flipped to (0,0,0,1).
                if (frame > 0 && QuaternionDot(previousQuaternion, currentQuaternion) < 0)
                    currentQuaternion *= -1;

                Vector3 currentEuler = STMath.ToEulerAngles(currentQuaternion);
                if (frame > 0)
                    currentEuler = UnwrapEuler(previousEuler, currentEuler);

                previousQuaternion = currentQuaternion;
                previousEuler = currentEuler;

                Toolbox.Library.FBX.FbxAnimationNativeWrapper.Exp_Anim_AddKey(
                    boneName,
                    (int)TrackChannel.RotateX,
                    frame,
                    currentEuler.X * RadToDeg,
                    (int)TrackInterpolation.Linear,
                    0,
                    0);

                Toolbox.Library.FBX.FbxAnimationNativeWrapper.Exp_Anim_AddKey(
                    boneName,
                    (int)TrackChannel.RotateY,
                    frame,
                    currentEuler.Y * RadToDeg,
                    (int)TrackInterpolation.Linear,
                    0,
                    0);

                Toolbox.Library.FBX.FbxAnimationNativeWrapper.Exp_Anim_AddKey(
                    boneName,
                    (int)TrackChannel.RotateZ,
                    frame,
                    currentEuler.Z * RadToDeg,
                    (int)TrackInterpolation.Linear,
                    0,
                    0);
            }
        }

        /// <summary>
        /// Interpolates between the key pair that GetFrame returns around the frame. Components
        /// without a track take the base value, and a missing end component takes the start value.
        /// </summary>
        private static OpenTK.Quaternion GetQuaternionAtFrame(
            FSKA.BoneAnimNode boneNode,
            float frame,
            OpenTK.Quaternion baseQuaternion)
        {
            var xTrack = GetKeyPair(boneNode?.XROT, frame);
            var yTrack = GetKeyPair(boneNode?.YROT, frame);
            var zTrack = GetKeyPair(boneNode?.ZROT, frame);
            var wTrack = GetKeyPair(boneNode?.WROT, frame);

            if (xTrack == null && yTrack == null && zTrack == null && wTrack == null)
                return baseQuaternion;

            OpenTK.Quaternion startQuaternion = new OpenTK.Quaternion(
                GetKeyValue(xTrack, 0, baseQuaternion.X),
                GetKeyValue(yTrack, 0, baseQuaternion.Y),
                GetKeyValue(zTrack, 0, baseQuaternion.Z),
                GetKeyValue(wTrack, 0, baseQuaternion.W));

            OpenTK.Quaternion endQuaternion = new OpenTK.Quaternion(
                GetKeyValue(xTrack, 1, startQuaternion.X),
                GetKeyValue(yTrack, 1, startQuaternion.Y),
                GetKeyValue(zTrack, 1, startQuaternion.Z),
                GetKeyValue(wTrack, 1, startQuaternion.W));

            // Key frames are read from the first present track (X, then Y, Z, W), so the component
            // tracks are treated as sharing key frames.
            var firstTrack = xTrack ?? yTrack ?? zTrack ?? wTrack;
            float startFrame = firstTrack[0].Frame;
            float endFrame = firstTrack[1].Frame;

            startQuaternion = NormalizeQuaternion(startQuaternion);
            endQuaternion = NormalizeQuaternion(endQuaternion);

            // When the two key frames coincide, the start is returned, which avoids dividing by
            // zero below.
            if (System.Math.Abs(endFrame - startFrame) <= float.Epsilon)
                return startQuaternion;

            if (frame <= startFrame)
                return startQuaternion;

            if (frame >= endFrame)
                return endQuaternion;

            // Negating the end makes the slerp take the shorter arc.
            if (QuaternionDot(startQuaternion, endQuaternion) < 0)
                endQuaternion *= -1;

            // For keys at frames 10 and 20 and frame 15, t is 0.5.
            float t = (frame - startFrame) / (endFrame - startFrame);
            return NormalizeQuaternion(OpenTK.Quaternion.Slerp(startQuaternion, endQuaternion, t));
        }

        /// <summary>
        /// Returns null for a missing or unanimated track, which makes callers fall back to base
        /// values.
        /// </summary>
        private static Toolbox.Library.Animations.Animation.KeyFrame[] GetKeyPair(
            Toolbox.Library.Animations.Animation.KeyGroup track,
            float frame)
        {
            if (track == null || !track.HasAnimation())
                return null;

            return track.GetFrame(frame);
        }

        /// <summary>
        /// Falls back when the pair is null, the index is not 0 or 1, or that entry is null.
        /// </summary>
        private static float GetKeyValue(
            Toolbox.Library.Animations.Animation.KeyFrame[] keyPair,
            int index,
            float fallback)
        {
            if (keyPair == null || index < 0 || index > 1 || keyPair[index] == null)
                return fallback;

            return keyPair[index].Value;
        }

        /// <summary>
        /// Four-component dot product; a negative result means the two quaternions lie in opposite
        /// hemispheres.
        /// </summary>
        private static float QuaternionDot(OpenTK.Quaternion a, OpenTK.Quaternion b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W;
        }

        /// <summary>
        /// Near zero length, returns identity instead of dividing by a tiny magnitude, so (0,0,0,0)
        /// becomes identity.
        /// </summary>
        private static OpenTK.Quaternion NormalizeQuaternion(OpenTK.Quaternion q)
        {
            float magnitudeSquared = q.X * q.X + q.Y * q.Y + q.Z * q.Z + q.W * q.W;
            if (magnitudeSquared <= float.Epsilon)
                return OpenTK.Quaternion.Identity;

            q.Normalize();
            return q;
        }

        private static Vector3 UnwrapEuler(Vector3 previous, Vector3 current)
        {
            return new Vector3(
                UnwrapAngle(previous.X, current.X),
                UnwrapAngle(previous.Y, current.Y),
                UnwrapAngle(previous.Z, current.Z));
        }

        /// <summary>
        /// Shifts current by whole turns until it lies within π of previous. For example, previous
        /// 3.0 and current -3.0 give a delta of -6.0, so current becomes about 3.283 with a delta
        /// of 0.283.
        /// </summary>
        private static float UnwrapAngle(float previous, float current)
        {
            const float TauAngle = 2f * (float)System.Math.PI;
            const double PiAngle = System.Math.PI;

            float delta = current - previous;
            while (delta > PiAngle)
            {
                current -= TauAngle;
                delta = current - previous;
            }

            while (delta < -PiAngle)
            {
                current += TauAngle;
                delta = current - previous;
            }

            return current;
        }

        /// <summary>
        /// Linear maps to linear and Hermite to cubic, which uses the scaled tangents from
        /// ExportTrack; every other type maps to constant.
        /// </summary>
        private static TrackInterpolation GetInterpolation(Toolbox.Library.Animations.InterpolationType interpolation)
        {
            switch (interpolation)
            {
                case Toolbox.Library.Animations.InterpolationType.Linear:
                    return TrackInterpolation.Linear;
                case Toolbox.Library.Animations.InterpolationType.Hermite:
                    return TrackInterpolation.Cubic;
                default:
                    return TrackInterpolation.Constant;
            }
        }

        /// <summary>
        /// Flattens the matrix row by row, M11 through M44, into 16 values.
        /// </summary>
        private static double[] MatrixToDoubleArray(OpenTK.Matrix4 m)
        {
            return new double[]
            {
                m.M11, m.M12, m.M13, m.M14,
                m.M21, m.M22, m.M23, m.M24,
                m.M31, m.M32, m.M33, m.M34,
                m.M41, m.M42, m.M43, m.M44
            };
        }

        /// <summary>
        /// One key ready to write, with frame, value and tangents already in exported units.
        /// </summary>
        private struct ExportKey
        {
            public float Frame;
            public float Value;
            public float TangentIn;
            public float TangentOut;
        }

        /// <summary>
        /// These values are passed as the channel argument of Exp_Anim_AddKey. They are grouped as
        /// translate, then rotate, then scale, with X, Y and Z inside each group.
        /// </summary>
        private enum TrackChannel
        {
            TranslateX = 0,
            TranslateY = 1,
            TranslateZ = 2,
            RotateX = 3,
            RotateY = 4,
            RotateZ = 5,
            ScaleX = 6,
            ScaleY = 7,
            ScaleZ = 8,
        }

        /// <summary>
        /// These values are passed as the interpolation argument of Exp_Anim_AddKey.
        /// </summary>
        private enum TrackInterpolation
        {
            Linear = 0,
            Constant = 1,
            Cubic = 2,
        }
    }
}
