/*
 * Seeds an animation's keyed tracks from the constant base values in each bone node's raw Switch
 * or Wii U data. OpenAnimationData picks the source for each node and reduces it to three channel
 * switches plus translate, rotate and scale vectors. LoadBaseData passes each enabled component to
 * AddBaseKey, which keys only empty tracks.
 */
using System.Linq;
using OpenTK;
using Toolbox.Library.Animations;

namespace Bfres.Structs
{
    public class FSKA : Animation
    {
        public class BoneAnimNode : KeyNode
        {
            public Syroot.NintenTools.NSW.Bfres.BoneAnim BoneAnim;
            public Syroot.NintenTools.Bfres.BoneAnim BoneAnimU;
        }

        /// <summary>
        /// Loads each node's raw base data (Switch first, else Wii U) into its tracks: a channel
        /// that the data carries and whose track has no key gets one key at frame 0.
        /// </summary>
        public void OpenAnimationData()
        {
            // OfType skips plain KeyNode entries, which carry no raw data.
            foreach (var node in Bones.OfType<BoneAnimNode>())
            {
                if (node.BoneAnim != null)
                {
                    var anim = node.BoneAnim;
                    LoadBaseData(node, anim.UseTranslation, anim.UseRotation, anim.UseScale,
                        anim.BaseData.Translate, anim.BaseData.Rotate, anim.BaseData.Scale);
                }
                else if (node.BoneAnimU != null)
                {
                    // The Wii U data keeps the three switches as flags in one value rather than as
                    // separate booleans.
                    var flags = node.BoneAnimU.FlagsBase;
                    LoadBaseData(node,
                        flags.HasFlag(Syroot.NintenTools.Bfres.BoneAnimFlagsBase.Translate),
                        flags.HasFlag(Syroot.NintenTools.Bfres.BoneAnimFlagsBase.Rotate),
                        flags.HasFlag(Syroot.NintenTools.Bfres.BoneAnimFlagsBase.Scale),
                        node.BoneAnimU.BaseData.Translate, node.BoneAnimU.BaseData.Rotate, node.BoneAnimU.BaseData.Scale);
                }
            }
        }

        private static void LoadBaseData(BoneAnimNode node, bool useTranslation, bool useRotation, bool useScale,
            Vector3 translate, Vector4 rotate, Vector3 scale)
        {
            if (useTranslation)
            {
                AddBaseKey(node.XPOS, translate.X);
                AddBaseKey(node.YPOS, translate.Y);
                AddBaseKey(node.ZPOS, translate.Z);
            }
            if (useRotation)
            {
                AddBaseKey(node.XROT, rotate.X);
                AddBaseKey(node.YROT, rotate.Y);
                AddBaseKey(node.ZROT, rotate.Z);
                // Only quaternion nodes take rotate.W; Euler nodes read X, Y and Z as angles and
                // leave WROT empty.
                if (node.RotType == RotationType.Quaternion)
                    AddBaseKey(node.WROT, rotate.W);
            }
            if (useScale)
            {
                AddBaseKey(node.XSCA, scale.X);
                AddBaseKey(node.YSCA, scale.Y);
                AddBaseKey(node.ZSCA, scale.Z);
            }
        }

        private static void AddBaseKey(KeyGroup track, float value)
        {
            // A track that already has a key keeps it, so running OpenAnimationData again, or
            // after keys were added, changes nothing for that channel.
            if (track.Keys.Count == 0)
                track.Keys.Add(new KeyFrame() { Frame = 0, Value = value });
        }
    }
}
