/*
 * Holds mesh data: vertices with position, normal, colours, UV sets, tangents and skin influences,
 * plus index lists in polygon groups that are either triangle lists or strips.
 * ConvertTriangleStripsToTriangles turns a strip into a triangle list.
 */
using System.Collections.Generic;
using OpenTK;

namespace Toolbox.Library
{
    public enum STPrimitiveType
    {
        Triangles,
        TriangleStrips,
    }

    public class STGenericPolygonGroup
    {
        public STPrimitiveType PrimativeType = STPrimitiveType.Triangles;
        public List<int> faces = new List<int>();
    }

    public class Vertex
    {
        public Vector3 pos;
        public Vector3 nrm;
        public Vector4 col = Vector4.One;
        public Vector4 col2 = Vector4.One;
        public Vector4 col3 = Vector4.One;
        public Vector4 col4 = Vector4.One;
        public Vector2 uv0;
        public Vector2 uv1;
        public Vector2 uv2;
        public Vector2 uv3;
        public Vector4 tan;
        public Vector4 bitan;
        /// <summary>
        /// boneIds and boneWeights run in parallel: the weight at position k belongs to the id at
        /// position k.
        /// </summary>
        public List<int> boneIds = new List<int>();
        public List<float> boneWeights = new List<float>();
    }

    public class STGenericObject
    {
        public string Text;
        public int MaterialIndex = -1;
        public STGenericMaterial Material;
        public int BoneIndex = -1;
        public List<string> boneList = new List<string>();
        public List<Vertex> vertices = new List<Vertex>();

        /// <summary>
        /// These flags, not the vertex fields, tell which optional data the mesh carries; every
        /// vertex has the fields either way.
        /// </summary>
        public bool HasUv0;
        public bool HasUv1;
        public bool HasUv2;
        public bool HasVertColors;
        public bool HasVertColors2;

        public List<STGenericPolygonGroup> lodMeshes = new List<STGenericPolygonGroup>();
        public int DisplayLODIndex;
        public List<STGenericPolygonGroup> PolygonGroups = new List<STGenericPolygonGroup>();

        /// <summary>
        /// Every other triangle of a strip is flipped to keep one winding; triangles with a
        /// repeated index are degenerate and dropped.
        /// </summary>
        public static List<int> ConvertTriangleStripsToTriangles(List<int> faces)
        {
            var triangles = new List<int>();
            // Each window of three indices is a triangle, so n indices give at most n − 2
            // triangles, and fewer than three give an empty list; the strip 0,1,2,3 becomes 0,1,2
            // and 2,1,3.
            for (int i = 0; i + 2 < faces.Count; i++)
            {
                int a = faces[i], b = faces[i + 1], c = faces[i + 2];
                // A dropped triangle still counts toward i, so the flip of each later triangle
                // follows its position in the strip.
                if (a == b || b == c || a == c)
                    continue;

                if (i % 2 == 0)
                    triangles.AddRange(new[] { a, b, c });
                else
                    triangles.AddRange(new[] { b, a, c });
            }
            return triangles;
        }
    }
}
