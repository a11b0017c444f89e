using OpenTK;

namespace Toolbox.Library
{
    public class STBone
    {
        public string Text;
        public int parentIndex = -1;

        public Vector3 Position = Vector3.Zero;
        public Quaternion Rotation = Quaternion.Identity;
        public Vector3 Scale = Vector3.One;

        /// <summary>
        /// The current pose set by an animation; null means the bone is at its rest pose.
        /// </summary>
        public Vector3? pos;
        public Quaternion? rot;
        public Vector3? sca;

        /// <summary>
        /// The rest rotation as Euler angles in radians, X applied first, then Y, then Z.
        /// </summary>
        public Vector3 EulerRotation
        {
            get { return STMath.ToEulerAngles(Rotation); }
            set { Rotation = STMath.FromEulerAngles(value); }
        }

        public Vector3 GetPosition() => pos ?? Position;
        public Quaternion GetRotation() => rot ?? Rotation;
        public Vector3 GetScale() => sca ?? Scale;

        public Matrix4 GetTransform()
        {
            return Matrix4.CreateScale(GetScale()) *
                Matrix4.CreateFromQuaternion(GetRotation()) *
                Matrix4.CreateTranslation(GetPosition());
        }
    }
}
