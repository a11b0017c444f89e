/*
 * Samples bone animation tracks onto a skeleton. Each node names a bone and owns ten KeyGroup
 * tracks. NextFrame asks every track for its value at the shared Frame, through GetValueOr,
 * GetValue and GetFrame, and writes the results into the bone's pos, rot and sca pose fields.
 * Frame links the calls: SetFrame or NextFrame's advance moves it, and the next NextFrame samples
 * there.
 */
using System;
using System.Collections.Generic;
using OpenTK;

namespace Toolbox.Library.Animations
{
    public class Animation
    {
        public string Text;
        public float FrameCount;
        public bool CanLoop;
        public float Frame;
        public List<KeyNode> Bones = new List<KeyNode>();

        public void SetFrame(float frame)
        {
            Frame = frame;
        }

        /// <summary>
        /// Poses each bone that a node names at the current frame. A channel whose track has keys
        /// takes the track's value; one without keeps the bone's rest value.
        /// </summary>
        public void NextFrame(STSkeleton skeleton, bool resetSkeleton, bool advanceFrame)
        {
            // Clearing the pose first returns bones that no node names to rest; without it they
            // keep the pose from an earlier call.
            if (resetSkeleton)
                skeleton.reset(true);

            foreach (var node in Bones)
            {
                var bone = skeleton.GetBone(node.Text);
                if (bone == null)
                    continue;

                bone.pos = new Vector3(
                    node.XPOS.GetValueOr(Frame, bone.Position.X),
                    node.YPOS.GetValueOr(Frame, bone.Position.Y),
                    node.ZPOS.GetValueOr(Frame, bone.Position.Z));
                bone.sca = new Vector3(
                    node.XSCA.GetValueOr(Frame, bone.Scale.X),
                    node.YSCA.GetValueOr(Frame, bone.Scale.Y),
                    node.ZSCA.GetValueOr(Frame, bone.Scale.Z));

                if (node.RotType == RotationType.Quaternion)
                {
                    var rotation = new Quaternion(
                        node.XROT.GetValueOr(Frame, bone.Rotation.X),
                        node.YROT.GetValueOr(Frame, bone.Rotation.Y),
                        node.ZROT.GetValueOr(Frame, bone.Rotation.Z),
                        node.WROT.GetValueOr(Frame, bone.Rotation.W));
                    // Components are interpolated one by one, so the result may not be unit
                    // length: halfway between (0,0,0,1) and (0,0,1,0) gives (0,0,0.5,0.5), which
                    // normalizes to (0,0,0.707,0.707), a 90° turn about Z.
                    rotation.Normalize();
                    bone.rot = rotation;
                }
                else
                {
                    // Unkeyed Euler axes fall back to the rest rotation converted to angles, so
                    // keying one axis leaves the other two as the rest pose has them.
                    Vector3 euler = bone.EulerRotation;
                    bone.rot = STMath.FromEulerAngles(new Vector3(
                        node.XROT.GetValueOr(Frame, euler.X),
                        node.YROT.GetValueOr(Frame, euler.Y),
                        node.ZROT.GetValueOr(Frame, euler.Z)));
                }
            }

            // The increment comes after posing, so the pose just written belongs to the frame
            // before it.
            if (advanceFrame)
                Frame++;
        }

        public enum RotationType
        {
            Euler,
            Quaternion,
        }

        public class KeyNode
        {
            public string Text;
            public RotationType RotType = RotationType.Euler;

            public KeyGroup XPOS = new KeyGroup();
            public KeyGroup YPOS = new KeyGroup();
            public KeyGroup ZPOS = new KeyGroup();
            public KeyGroup XROT = new KeyGroup();
            public KeyGroup YROT = new KeyGroup();
            public KeyGroup ZROT = new KeyGroup();
            public KeyGroup WROT = new KeyGroup();
            public KeyGroup XSCA = new KeyGroup();
            public KeyGroup YSCA = new KeyGroup();
            public KeyGroup ZSCA = new KeyGroup();
        }

        public class KeyGroup
        {
            /// <summary>
            /// In frame order.
            /// </summary>
            public List<KeyFrame> Keys = new List<KeyFrame>();
            public InterpolationType InterpolationType = InterpolationType.Linear;

            public bool HasAnimation() => Keys.Count > 0;

            /// <summary>
            /// Keys count from frame 0, and an empty track yields restValue because GetFrame needs
            /// at least one key.
            /// </summary>
            internal float GetValueOr(float frame, float restValue) =>
                HasAnimation() ? GetValue(frame, 0) : restValue;

            /// <summary>
            /// The keys around frame: the last key at or before it (else the first key) and the
            /// key after that (the same key past the last).
            /// </summary>
            public KeyFrame[] GetFrame(float frame)
            {
                // FindLastIndex gives -1 before the first key, which is clamped to 0; with keys at
                // 0 and 30, frame 15 gives keys 0 and 1, and frame 40 gives key 1 twice.
                int left = Math.Max(0, Keys.FindLastIndex(x => x.Frame <= frame));
                return new[] { Keys[left], Keys[Math.Min(left + 1, Keys.Count - 1)] };
            }

            /// <summary>
            /// The value at frame of a track whose keys count from startFrame. Hermite keys use
            /// the left key's Out and the right key's In as slopes per frame.
            /// </summary>
            public float GetValue(float frame, float startFrame)
            {
                frame -= startFrame;
                var keys = GetFrame(frame);
                KeyFrame left = keys[0], right = keys[1];
                // Before the first key, on a key, or past the last key (where both entries are the
                // same object), the left value is held.
                if (frame <= left.Frame || left == right)
                    return left.Value;

                float length = right.Frame - left.Frame;
                // For keys at 0 and 30 with values 0 and π/2, frame 15 gives t = 0.5 and a linear
                // value of π/4.
                float t = (frame - left.Frame) / length;
                switch (InterpolationType)
                {
                    case InterpolationType.Linear:
                        return left.Value + (right.Value - left.Value) * t;
                    case InterpolationType.Hermite:
                        float t2 = t * t, t3 = t2 * t;
                        // At t = 0 this gives left.Value and at t = 1 right.Value; multiplying by
                        // length turns per-frame slopes into slopes per unit of t.
                        return (2 * t3 - 3 * t2 + 1) * left.Value +
                            (t3 - 2 * t2 + t) * length * left.Out +
                            (3 * t2 - 2 * t3) * right.Value +
                            (t3 - t2) * length * right.In;
                    default:
                        // Constant, Step and any other type hold the left key's value until the
                        // next key.
                        return left.Value;
                }
            }
        }

        public class KeyFrame
        {
            public float Frame;
            public float Value;
            public float In;
            public float Out;
        }
    }
}
