/*
 * Tests export skeletal animations to FBX with FSKAFbxExporter.Export and read the file back with
 * FbxFile to check the bone hierarchy, the bind pose, one take per animation and the sampled key
 * values. Skeleton and Bend build a small three-bone rig and a one-track animation that most tests
 * share. Each test writes into its own temporary folder, which Dispose deletes. The last two tests
 * check KeyGroup interpolation and STMath's Euler conversion directly, without writing a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bfres.Structs;
using OpenTK;
using Toolbox.Library;
using Toolbox.Library.Animations;
using Xunit;

namespace Bfres.Tests
{
    /// <summary>
    /// xUnit makes a new instance for every test, so each test gets a fresh folder and Dispose runs
    /// after each one.
    /// </summary>
    public class AnimationExportTests : IDisposable
    {
        private readonly string folder = Directory.CreateTempSubdirectory("bfres-fbx-").FullName;

        /// <summary>
        /// The recursive delete also removes the .fbx files the test wrote.
        /// </summary>
        public void Dispose() => Directory.Delete(folder, true);

        /// <summary>
        /// Root sits at (1,0,0) turned 90 degrees about Z, and Arm is its child offset 2 along X.
        /// </summary>
        internal static STSkeleton Skeleton()
        {
            var skeleton = new STSkeleton();
            skeleton.bones.Add(new STBone() { Text = "Root", Position = new Vector3(1, 0, 0), EulerRotation = new Vector3(0, 0, MathHelper.PiOver2) });
            skeleton.bones.Add(new STBone() { Text = "Arm", parentIndex = 0, Position = new Vector3(2, 0, 0) });
            // Index 5 names no bone, and the first test expects Loose to be parented to the scene
            // root.
            skeleton.bones.Add(new STBone() { Text = "Loose", parentIndex = 5 });
            return skeleton;
        }

        /// <summary>
        /// Turns Arm about Z from 0 to 90 degrees over frames 0 to 30.
        /// </summary>
        internal static FSKA Bend(string name)
        {
            // The node reaches the skeleton's bone by matching its Text, "Arm".
            var node = new FSKA.BoneAnimNode() { Text = "Arm" };
            node.ZROT.Keys.Add(new Animation.KeyFrame() { Frame = 0, Value = 0 });
            node.ZROT.Keys.Add(new Animation.KeyFrame() { Frame = 30, Value = MathHelper.PiOver2 });
            // Keys at frames 0 and 30 with FrameCount 30 give samples for frames 0 to 30
            // inclusive, the 31 values checked below.
            var animation = new FSKA() { Text = name, FrameCount = 30, CanLoop = true };
            animation.Bones.Add(node);
            return animation;
        }

        [Fact]
        public void OneAnimationWritesTheBonesTheBindPoseAndATakeSampledAtEveryFrame()
        {
            string fileName = Path.Combine(folder, "bend.fbx");
            var skeleton = Skeleton();

            Assert.True(FSKAFbxExporter.Export(fileName, Bend("Bend"), skeleton));

            var fbx = new FbxFile(fileName);
            var root = fbx.Object("Model", "Root");
            // An id of 0 stands for the scene root in FbxFile.ParentOf.
            Assert.Equal(0, fbx.ParentOf(root));
            // The Euler angle is stored in radians and written in degrees, so PiOver2 reads back
            // as 90.
            Assert.Equal(90, root.Property("Lcl Rotation")[2], 3);
            Assert.Equal(root.Id, fbx.ParentOf(fbx.Object("Model", "Arm")));
            Assert.Equal(0, fbx.ParentOf(fbx.Object("Model", "Loose")));
            Assert.Equal(new double[] { 2, 0, 0 }, fbx.Object("Model", "Arm").Property("Lcl Translation"));

            var pose = fbx.Object("Pose", "Bind Pose");
            // Elements 12 to 15 of the pose matrix hold the translation, so Arm's bind position is
            // Root's (1,0,0) plus (0,2,0), giving (1,2,0,1).
            var armPose = pose.Children.Single(x => x.Name == "PoseNode" && x["Node"].Value == fbx.Object("Model", "Arm").Id.ToString());
            // Root turns Arm's offset of 2 along X onto Y.
            Assert.Equal(new double[] { 1, 2, 0, 1 }, armPose["Matrix"].Array.Skip(12).Select(x => Math.Round(x, 5)));

            // A stack's value reads like id, "AnimStack::Bend", ..., so the two splits leave only
            // the take name.
            Assert.Equal("Bend", Assert.Single(fbx.Objects("AnimationStack")).Value.Split("::")[1].Split('"')[0]);
            double[] rotateZ = fbx.Keys("Bend", "Arm", "R", "d|Z");
            Assert.Equal(31, rotateZ.Length);
            // Frame 15 lies halfway between the keys, and linear interpolation gives 45 degrees.
            Assert.Equal(45, rotateZ[15], 3);
            Assert.Equal(90, rotateZ[30], 3);
            // Arm has no translation or scale tracks, so those channels hold its rest offset 2 and
            // a scale of 1.
            Assert.All(fbx.Keys("Bend", "Arm", "T", "d|X"), x => Assert.Equal(2, x));
            Assert.All(fbx.Keys("Bend", "Arm", "S", "d|X"), x => Assert.Equal(1, x));
            // The skeleton is left at its rest pose for the caller.
            Assert.Equal(Quaternion.Identity, skeleton.bones[1].GetRotation());
        }

        [Fact]
        public void SeveralAnimationsBecomeOneTakeEachInOrder()
        {
            string fileName = Path.Combine(folder, "takes.fbx");
            // The null entry is skipped and this unnamed animation becomes "Take_0", which is its
            // place among the exported takes, not its list index 1.
            var unnamed = Bend(null);
            unnamed.FrameCount = 10;
            unnamed.CanLoop = false;

            Assert.True(FSKAFbxExporter.Export(fileName, new List<FSKA>() { null, unnamed, Bend("Walk") }, Skeleton()));

            var stacks = new FbxFile(fileName).Objects("AnimationStack").ToList();
            Assert.Equal(new[] { "AnimStack::Take_0", "AnimStack::Walk" }, stacks.Select(x => x.Value.Split('"')[1]));
            // CanLoop false is written as Loop 0 and true as 1.
            Assert.Equal(new double[] { 0, 1 }, stacks.Select(x => x.Property("Loop")[0]));
            // FBX time runs 46186158000 units a second; at 30 frames a second, 10 frames end at
            // 15395386000.
            Assert.Equal(10 * 46186158000 / 30, stacks[0].Property("LocalStop")[0]);
        }

        [Fact]
        public void BadInputIsRefusedAndTheNextExportStillWorks()
        {
            string fileName = Path.Combine(folder, "bad.fbx");

            // A null sequence throws ArgumentNullException, while an empty list or a single null
            // animation throws a plain Exception with the message below.
            Assert.Throws<ArgumentNullException>(() => FSKAFbxExporter.Export(fileName, (IEnumerable<FSKA>)null, Skeleton()));
            Assert.Equal("No skeletal animations were provided for FBX export.",
                Assert.Throws<Exception>(() => FSKAFbxExporter.Export(fileName, new List<FSKA>(), Skeleton())).Message);
            Assert.Equal("No skeletal animations were provided for FBX export.",
                Assert.Throws<Exception>(() => FSKAFbxExporter.Export(fileName, (FSKA)null, Skeleton())).Message);
            Assert.Throws<ArgumentNullException>(() => FSKAFbxExporter.Export(fileName, Bend("Bend"), null));
            // A target folder that does not exist makes initialisation fail.
            Assert.Equal("Failed to initialize FBX Exporter.", Assert.Throws<Exception>(() =>
                FSKAFbxExporter.Export(Path.Combine(folder, "missing", "bad.fbx"), Bend("Bend"), Skeleton())).Message);

            // Failed exports must leave nothing behind in the shared FBX scene, so this export
            // writes exactly one take.
            Assert.True(FSKAFbxExporter.Export(fileName, Bend("Bend"), Skeleton()));
            Assert.Single(new FbxFile(fileName).Objects("AnimationStack"));
        }

        [Fact]
        public void RawBaseDataPosesTheChannelsItCarriesOnce()
        {
            string fileName = Path.Combine(folder, "base.fbx");
            // The Switch-style BoneAnim carries base values only for the channels whose Use flags
            // are set.
            var node = new FSKA.BoneAnimNode()
            {
                Text = "Arm",
                RotType = Animation.RotationType.Quaternion,
                BoneAnim = new Syroot.NintenTools.NSW.Bfres.BoneAnim() { UseTranslation = true, UseRotation = true },
            };
            // 90 degrees about Z, not normalised.
            node.BoneAnim.BaseData.Rotate = new Vector4(0, 0, 2, 2);
            // Y and Z come from this base translation, but X has its own key of -1, which wins.
            node.BoneAnim.BaseData.Translate = new Vector3(3, 4, 5);
            // UseScale is false, so this scale of 7 is ignored and Arm's scale stays 1.
            node.BoneAnim.BaseData.Scale = new Vector3(7, 7, 7);
            node.XPOS.Keys.Add(new Animation.KeyFrame() { Frame = 0, Value = -1 });
            // The Wii U flags list Scale and Rotate but not Translate, so only those two channels
            // take base values.
            var wiiU = new FSKA.BoneAnimNode()
            {
                Text = "Root",
                BoneAnimU = new Syroot.NintenTools.Bfres.BoneAnim()
                {
                    FlagsBase = Syroot.NintenTools.Bfres.BoneAnimFlagsBase.Scale | Syroot.NintenTools.Bfres.BoneAnimFlagsBase.Rotate,
                },
            };
            wiiU.BoneAnimU.BaseData.Scale = new Vector3(2, 2, 2);
            // The expected 90 degrees for Root's Z means PiOver2 is read as an angle, and the 9 in
            // W has no effect.
            wiiU.BoneAnimU.BaseData.Rotate = new Vector4(0, 0, MathHelper.PiOver2, 9);
            var animation = new FSKA() { Text = "Base", FrameCount = 2 };
            animation.Bones.AddRange(new[] { node, wiiU });

            Assert.True(FSKAFbxExporter.Export(fileName, animation, Skeleton()));
            // The key counts checked below show each carried channel with one key; Arm's own X key
            // is not duplicated, and unused scale stays empty.
            animation.OpenAnimationData();

            var fbx = new FbxFile(fileName);
            Assert.All(fbx.Keys("Base", "Arm", "T", "d|X"), x => Assert.Equal(-1, x));
            Assert.All(fbx.Keys("Base", "Arm", "T", "d|Z"), x => Assert.Equal(5, x));
            Assert.All(fbx.Keys("Base", "Arm", "R", "d|Z"), x => Assert.Equal(90, x, 3));
            Assert.All(fbx.Keys("Base", "Arm", "S", "d|X"), x => Assert.Equal(1, x));
            Assert.All(fbx.Keys("Base", "Root", "S", "d|Y"), x => Assert.Equal(2, x));
            Assert.All(fbx.Keys("Base", "Root", "R", "d|Z"), x => Assert.Equal(90, x, 3));
            Assert.Single(node.WROT.Keys);
            Assert.Single(node.XPOS.Keys);
            Assert.Empty(node.XSCA.Keys);
            Assert.Empty(wiiU.WROT.Keys);
        }

        [Fact]
        public void TracksInterpolateByTheirType()
        {
            // A new KeyGroup interpolates linearly between keys.
            var track = new Animation.KeyGroup();
            track.Keys.Add(new Animation.KeyFrame() { Frame = 0, Value = 0, In = 5, Out = 0 });
            track.Keys.Add(new Animation.KeyFrame() { Frame = 10, Value = 10, In = 0, Out = 5 });

            Assert.Equal(2.5f, track.GetValue(2.5f, 0));
            // Frame 7.5 with 5 gives the same value as frame 2.5 with 0.
            Assert.Equal(2.5f, track.GetValue(7.5f, 5));
            // Frames outside the keys clamp to the first or last value.
            Assert.Equal(0, track.GetValue(-1, 0));
            Assert.Equal(10, track.GetValue(20, 0));
            track.InterpolationType = InterpolationType.Hermite;
            // At t = 0.25 the Hermite weight of the end value is 3t² − 2t³ = 0.15625, and 10 times
            // that is 1.5625. The tangents used are key 0's Out and key 1's In, both 0, so the
            // slopes of 5 play no part.
            Assert.Equal(1.5625f, track.GetValue(2.5f, 0), 4);
            track.InterpolationType = InterpolationType.Step;
            // Step and Constant both hold key 0's value until frame 10.
            Assert.Equal(0, track.GetValue(9, 0));
            track.InterpolationType = InterpolationType.Constant;
            Assert.Equal(0, track.GetValue(9, 0));
        }

        [Fact]
        public void EulerAnglesTurnAboutXThenYThenZ()
        {
            // Turning UnitY 90 degrees about X gives UnitZ, which the Z turn leaves alone. The
            // opposite order would end on −X with Z = 0.
            var quaternion = STMath.FromEulerAngles(new Vector3(MathHelper.PiOver2, 0, MathHelper.PiOver2));
            Vector3 turned = Vector3.Transform(Vector3.UnitY, quaternion);
            Assert.Equal(1, turned.Z, 4);

            // Y stays within ±90 degrees, so the round trip returns the same angles to four
            // places.
            var euler = new Vector3(0.3f, -0.5f, 1.2f);
            Vector3 back = STMath.ToEulerAngles(STMath.FromEulerAngles(euler));
            Assert.Equal(euler.X, back.X, 4);
            Assert.Equal(euler.Y, back.Y, 4);
            Assert.Equal(euler.Z, back.Z, 4);
        }
    }
}
