/*
 * Keeps bones in a flat list whose parentIndex fields point back into it. Name lookups return the
 * first bone with that Text, else null or -1. GetBoneTransform composes a bone's current pose with
 * its ancestors' poses, and reset clears the poses that Animation.NextFrame writes.
 */
using System.Collections.Generic;
using OpenTK;

namespace Toolbox.Library
{
    public class STSkeleton
    {
        public List<STBone> bones = new List<STBone>();
        public int[] BoneIndices;

        public STBone GetBone(string name) => bones.Find(x => x.Text == name);

        public int boneIndex(string name) => bones.FindIndex(x => x.Text == name);

        /// <summary>
        /// The world matrix of the bone's current pose, up the parentIndex chain.
        /// </summary>
        public Matrix4 GetBoneTransform(STBone bone)
        {
            Matrix4 transform = bone.GetTransform();
            while (bone.parentIndex >= 0 && bone.parentIndex < bones.Count)
            {
                bone = bones[bone.parentIndex];
                // Multiplying the parent on the right applies the child's transform first, under
                // OpenTK's row-vector convention; the walk stops at -1 or at an index outside the
                // list.
                transform *= bone.GetTransform();
            }
            return transform;
        }

        public void reset(bool toRestPose)
        {
            if (!toRestPose)
                return;

            foreach (var bone in bones)
            {
                bone.pos = null;
                bone.rot = null;
                bone.sca = null;
            }
        }
    }
}
