// Stand-in for RhinoCommon Mesh members that Rhino3dm lacks, computed from the mesh itself.
namespace Rhino.Geometry
{
    public static class MeshExtensions
    {
        extension(Mesh mesh)
        {
            /// <summary>Face normals and then vertex normals recomputed from the geometry.</summary>
            public bool RebuildNormals()
            {
                mesh.FaceNormals.Clear();
                mesh.Normals.Clear();
                return mesh.FaceNormals.ComputeFaceNormals() && mesh.Normals.ComputeNormals();
            }
        }
    }
}
