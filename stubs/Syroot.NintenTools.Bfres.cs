// Stand-in for the Wii U BFRES library (Syroot.NintenTools.Bfres), which no registry here
// serves: plain data classes with only the members this project calls.
using System;
using System.Collections.Generic;
using OpenTK;

namespace Syroot.NintenTools.Bfres
{
    [Flags]
    public enum BoneAnimFlagsBase
    {
        Translate = 1,
        Rotate = 2,
        Scale = 4,
    }

    public class BoneAnim
    {
        public BoneAnimFlagsBase FlagsBase;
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
        /// <summary>
        /// Keyed by attribute name.
        /// </summary>
        public Dictionary<string, VertexAttrib> Attributes = new Dictionary<string, VertexAttrib>();
    }

    public class VertexAttrib
    {
        public string Name;
    }
}
