// Stand-in for the host's bundled SurfaceComponents library: the mesh point goo and parameter
// (a Rhino MeshPoint: face index and the four face weights).
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace SurfaceComponents.MeshComponents
{
    public class GH_MeshPoint : GH_Goo<MeshPoint>
    {
        public GH_MeshPoint() { }
        public GH_MeshPoint(MeshPoint value) : base(value) { }

        public int Index => Value.FaceIndex;
        public double get_T(int index) => Value.T[index];

        public override bool IsValid => Value is not null;
        public override string TypeName => "MeshPoint";
        public override string TypeDescription => "A point on a mesh face";
        public override IGH_Goo Duplicate() => new GH_MeshPoint(Value);
        public override string ToString() => Value is null ? "Null MeshPoint" : $"MeshPoint (F:{Index} {Value.Point})";
    }

    public class GH_MeshPointParameter : GH_StandInParam<GH_MeshPoint>
    {
        public GH_MeshPointParameter() : base("Mesh Point", "MP") { }
    }
}
