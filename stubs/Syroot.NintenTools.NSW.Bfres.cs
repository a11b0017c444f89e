// Stand-in for the Switch BFRES library (Syroot.NintenTools.NSW.Bfres), which no registry here
// serves: plain data classes with only the members this project calls.
using System.Collections.Generic;
using OpenTK;

namespace Syroot.NintenTools.NSW.Bfres
{
    public class BoneAnim
    {
        public bool UseTranslation;
        public bool UseRotation;
        public bool UseScale;
        public BoneAnimData BaseData = new BoneAnimData();
    }

    public class BoneAnimData
    {
        public Vector3 Translate;
        public Vector4 Rotate;
        public Vector3 Scale = Vector3.One;
    }

    public class Model
    {
        public List<VertexBuffer> VertexBuffers = new List<VertexBuffer>();
    }

    public class VertexBuffer
    {
        public List<VertexAttrib> Attributes = new List<VertexAttrib>();
    }

    public class VertexAttrib
    {
        public string Name;
    }
}
