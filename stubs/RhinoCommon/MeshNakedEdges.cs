// Stand-in for RhinoCommon's Mesh.GetNakedEdges: topology edges with one face, chained into
// polylines.
namespace Rhino.Geometry
{
    public static class MeshNakedEdgesExtensions
    {
        extension(Mesh mesh)
        {
            /// <summary>One polyline per chain of naked edges (closed for a hole or border), null when there are none.</summary>
            public Polyline[]? GetNakedEdges()
            {
                var edges = mesh.TopologyEdges;
                var left = Enumerable.Range(0, edges.Count).Where(e => edges.GetConnectedFaces(e).Length == 1)
                    .Select(e => edges.GetTopologyVertices(e)).ToList();
                var result = new List<Polyline>();
                while (left.Count > 0)
                {
                    var chain = new List<int> { left[0].I, left[0].J };
                    left.RemoveAt(0);
                    for (int k; (k = left.FindIndex(p => p.I == chain[^1] || p.J == chain[^1])) >= 0; left.RemoveAt(k))
                        chain.Add(left[k].I == chain[^1] ? left[k].J : left[k].I);
                    for (int k; (k = left.FindIndex(p => p.I == chain[0] || p.J == chain[0])) >= 0; left.RemoveAt(k))
                        chain.Insert(0, left[k].I == chain[0] ? left[k].J : left[k].I);
                    result.Add(new Polyline(chain.Select(tv => (Point3d)mesh.TopologyVertices[tv])));
                }
                return result.Count > 0 ? result.ToArray() : null;
            }
        }
    }
}
