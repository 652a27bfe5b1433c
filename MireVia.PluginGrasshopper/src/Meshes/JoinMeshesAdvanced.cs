/*
 * Greedily merges Grasshopper mesh inputs into larger meshes and reports, for each input, which
 * output it ended up in. SolveInstance reads the meshes and tolerances, pads the key list and
 * calls JoinAndAlignMeshes. That method seeds a group with each unprocessed mesh and repeatedly
 * appends any same-key mesh that touches it, provided the edge-matched result stays connected and,
 * with a positive angle tolerance, welds with no unwelded pieces left. Before each trial append,
 * UvAlignmentCore can fit the candidate's UVs to the growing mesh from near-coincident seam
 * vertices. The group lists in MeshJoinResult are then inverted into the per-input index output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MireVia.SharedRhino.Src;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.Geometry.Intersect;
using Rhino;

namespace MireVia.PluginGrasshopper.Components.Meshes
{
    public class JoinMeshesAdvanced : DiversComponent
    {
        public JoinMeshesAdvanced() : base(
            "Join Meshes Advanced",
            "JoinMeshesAdvanced",
            "Joins meshes using an angle tolerance check and an edge distance matching tolerance. " +
            "If the meshes have texture coordinates (UVs), it will also robustly align them across the new seams. " +
            "Optional keys can restrict which meshes are allowed to join.",
            "Meshes")
        {
        }

        public override Guid ComponentGuid => new Guid("d4e5f6a1-b2c3-4d5e-a1b2-c3d4e5f6a7b8");

        /// <summary>
        /// Parameter order matters: SolveInstance reads these by index 0 to 4, so inserting or
        /// reordering inputs must be mirrored there.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Meshes", "M", "Meshes to join.", GH_ParamAccess.list);
            pManager.AddTextParameter("Keys", "K", "Optional keys. Only meshes with the same key will be joined.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Angle Tolerance", "AT", "Angle tolerance (in radians) used to validate the join. The joined mesh is welded using this angle; if the weld fails to create a single smooth mesh, the join is rejected. If omitted, document angle tolerance is used.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Tolerance", "T", "Distance tolerance for edge matching. If omitted, document tolerance is used.", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Align UVs", "UV", "If true, attempts to align UV texture coordinates across the seams.", GH_ParamAccess.item, true);

            // Keys, angle tolerance and distance tolerance may be left unconnected; SolveInstance
            // then substitutes empty keys or tolerance values obtained from RhinoDocHelpers.
            pManager[1].Optional = true;
            pManager[2].Optional = true;
            pManager[3].Optional = true;
        }

        /// <summary>
        /// Output 0 holds the joined meshes and output 1 the per-input group index; SolveInstance
        /// writes them by these indices.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddMeshParameter("Joined Meshes", "R", "The resulting joined meshes.", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Indices", "I", "The index of the resulting joined mesh for each original input mesh. Mapping is 1-to-1 with the original input list.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<GH_Mesh> ghMeshes = new List<GH_Mesh>();
            // Without a mesh list the component produces no output at all.
            if (!DA.GetDataList(0, ghMeshes)) return;

            List<string> keys = new List<string>();
            // Keys are optional, so this call may leave the list empty; it is padded with empty
            // strings further down so every mesh has a key and unkeyed meshes all share one group
            // key.
            DA.GetDataList(1, keys);

            double angleTol = 0.523598776;
            double tol = 0.01;
            bool alignUVs = true;

            // When the input is unconnected, GetData leaves the literal untouched and the value is
            // replaced by the helper's result.
            if (!DA.GetData(2, ref angleTol))
            {
                angleTol = RhinoDocHelpers.GetDocAngleTolerance(0.523598776);
            }
            if (!DA.GetData(3, ref tol))
            {
                tol = RhinoDocHelpers.GetDocTolerance(0.01);
            }
            DA.GetData(4, ref alignUVs);

            // A null GH_Mesh item becomes a null Mesh; JoinAndAlignMeshes skips such entries, so
            // their slot in the index output stays -1.
            List<Mesh> meshes = ghMeshes.Select(m => m?.Value).ToList();
            if (meshes.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No input meshes provided.");
                return;
            }

            while (keys.Count < meshes.Count) keys.Add(string.Empty);

            // The key list has been padded to at least the mesh count before this call, which
            // JoinAndAlignMeshes requires because it indexes keys by mesh index.
            var result = JoinAndAlignMeshes(meshes, keys, tol, angleTol, alignUVs);

            // Every input starts as -1, so meshes that were null or whose group was dropped as
            // invalid report -1 rather than a stale index.
            int[] reverseMapping = new int[meshes.Count];
            for (int i = 0; i < meshes.Count; i++) reverseMapping[i] = -1;

            // Inverts the groups: if groups are [[0,2],[1]] for three inputs, the mapping becomes
            // [0,1,0].
            for (int j = 0; j < result.OriginalIndices.Count; j++)
            {
                foreach (int origIdx in result.OriginalIndices[j])
                {
                    if (origIdx >= 0 && origIdx < reverseMapping.Length)
                    {
                        reverseMapping[origIdx] = j;
                    }
                }
            }

            DA.SetDataList(0, result.JoinedMeshes);
            DA.SetDataList(1, reverseMapping);
        }

        /// <summary>
        /// Greedy clustering: each mesh not yet absorbed seeds a group, and the group grows one
        /// mesh at a time until no remaining candidate passes the tests. Requires keys.Count to be
        /// at least meshes.Count. Input meshes are never modified; groups and their source indices
        /// are returned in parallel lists.
        /// </summary>
        public static MeshJoinResult JoinAndAlignMeshes(List<Mesh> meshes, List<string> keys, double tol, double angleTol, bool alignUVs)
        {
            MeshJoinResult result = new MeshJoinResult();
            HashSet<int> processed = new HashSet<int>();

            for (int i = 0; i < meshes.Count; i++)
            {
                // A mesh already absorbed into an earlier group is never reused, so each input
                // belongs to at most one output.
                if (processed.Contains(i) || meshes[i] == null) continue;

                processed.Add(i);
                // The seed is copied so that appends, welding and cleanup never touch the caller's
                // mesh.
                Mesh currentJoined = meshes[i].DuplicateMesh();
                List<int> sourceIndices = new List<int> { i };

                bool foundMatch = true;
                // After each successful append the scan restarts from j = 0, because the grown
                // mesh may now touch candidates that were rejected earlier in the pass.
                while (foundMatch)
                {
                    foundMatch = false;
                    for (int j = 0; j < meshes.Count; j++)
                    {
                        if (processed.Contains(j) || keys[i] != keys[j]) continue;
                        if (meshes[j] == null) continue;

                        int[] intersectionFaceIndices;
                        // Serves as a proximity test: only meshes reported as intersecting within
                        // five times the distance tolerance are considered for joining; the face
                        // index output is not used.
                        bool intersects = Intersection.MeshMeshPredicate(new[] { currentJoined, meshes[j] }, tol * 5.0, out intersectionFaceIndices, null);

                        if (intersects)
                        {
                            // UV alignment works on a copy, so a candidate rejected later leaves
                            // both its input mesh and the current group unchanged.
                            Mesh candidate = meshes[j].DuplicateMesh();
                            if (alignUVs)
                            {
                                UvAlignmentCore.AlignCandUVToBaseBySeam(currentJoined, candidate, tol);
                            }

                            // The trial join is built on a separate copy; only when all checks
                            // pass does it replace currentJoined.
                            Mesh tempJoined = currentJoined.DuplicateMesh();
                            tempJoined.Append(candidate);

                            // Edge matching is skipped for a non-positive tolerance, in which case
                            // the pieces must already be connected to pass the next check.
                            if (tol > 0)
                                tempJoined.MatchEdges(tol, false);

                            // A single disjoint piece means the appended candidate is connected to
                            // the group; otherwise the candidate is skipped and the loop moves to
                            // the next j.
                            if (tempJoined.DisjointMeshCount <= 1)
                            {
                                if (angleTol > 0)
                                {
                                    // Welding at the angle tolerance and then exploding at
                                    // unwelded edges tests smoothness: more than one piece means
                                    // some seam exceeds the angle, and the candidate is rejected
                                    // via continue.
                                    tempJoined.Weld(angleTol);
                                    var unweldedPieces = tempJoined.ExplodeAtUnweldedEdges();
                                    if (unweldedPieces.Length > 1) continue;
                                }

                                currentJoined = tempJoined;
                                processed.Add(j);
                                sourceIndices.Add(j);
                                foundMatch = true;
                                break;
                            }
                        }
                    }
                }

                // Cleanup runs once per finished group, after all appends, not after each trial.
                currentJoined.Compact();
                currentJoined.Faces.CullDegenerateFaces();
                currentJoined.Vertices.CullUnused();

                // Invalid groups are dropped together with their source indices, so their members
                // map to -1 in SolveInstance.
                if (currentJoined.IsValid)
                {
                    result.JoinedMeshes.Add(currentJoined);
                    result.OriginalIndices.Add(sourceIndices);
                }
            }

            return result;
        }

        private static class UvAlignmentCore
        {
            /// <summary>
            /// Rewrites cand's texture coordinates in place so they continue the base mesh's UVs
            /// across the shared seam. Both meshes need one UV per vertex, otherwise nothing
            /// changes and false is returned; the caller ignores the return value.
            /// </summary>
            public static bool AlignCandUVToBaseBySeam(Mesh baseMesh, Mesh cand, double tol)
            {
                if (baseMesh == null || cand == null) return false;
                if (baseMesh.Vertices.Count == 0 || cand.Vertices.Count == 0) return false;
                if (baseMesh.TextureCoordinates.Count != baseMesh.Vertices.Count) return false;
                if (cand.TextureCoordinates.Count != cand.Vertices.Count) return false;

                List<Point2f> srcUV, dstUV;
                if (!CollectSeamUvPairs(baseMesh, cand, tol, out srcUV, out dstUV))
                {
                    // CollectSeamUvPairs fills the lists even when it fails, so with one or two
                    // pairs (or too few after pruning) a pure translation is applied that moves
                    // the candidate's per-axis UV median onto the base's.
                    if (srcUV != null && dstUV != null && srcUV.Count >= 1)
                    {
                        var centerA = Median(srcUV);
                        var centerB = Median(dstUV);
                        var deltaT = new Vector2d(centerB.X - centerA.X, centerB.Y - centerA.Y);
                        ApplyUvSimilarity(cand, 1.0, 0.0, deltaT);
                        SnapPeriodicOffset(cand, srcUV, dstUV);
                        return true;
                    }
                    return false;
                }

                // The least-squares fit needs at least two pairs and a non-singular system; if it
                // fails the candidate's UVs are left as they were.
                if (!SolveSimilarityLeastSquares(srcUV, dstUV, out double a, out double b, out double tx, out double ty))
                {
                    return false;
                }

                // The fit yields a = s·cosθ and b = s·sinθ, so scale and angle are recovered here;
                // a = 0, b = 2 gives s = 2 and θ = π/2.
                double s = Math.Sqrt(a * a + b * b);
                double theta = Math.Atan2(b, a);
                ApplyUvSimilarity(cand, s, theta, new Vector2d(tx, ty));
                SnapPeriodicOffset(cand, srcUV, dstUV);
                return true;
            }

            /// <summary>
            /// Builds corresponding UV pairs (candidate UV, base UV) from candidate vertices lying
            /// within tol of a base vertex. Returns true only when at least three pairs remain
            /// after outlier pruning; the lists are still filled on failure for the translation
            /// fallback.
            /// </summary>
            private static bool CollectSeamUvPairs(Mesh baseMesh, Mesh cand, double tol, out List<Point2f> srcUV, out List<Point2f> dstUV)
            {
                srcUV = new List<Point2f>();
                dstUV = new List<Point2f>();

                // A spatial tree over base vertices keeps each nearest-vertex query local instead
                // of scanning every base vertex.
                using var tree = new RTree();
                for (int i = 0; i < baseMesh.Vertices.Count; i++)
                    tree.Insert(baseMesh.Vertices.Point3dAt(i), i);

                var edgeList = cand.TopologyEdges;
                var boundaryCandVertexSet = new HashSet<int>();
                for (int ei = 0; ei < edgeList.Count; ei++)
                {
                    int[] faces = edgeList.GetConnectedFaces(ei);
                    // An edge with exactly one connected face lies on the open boundary, where a
                    // seam with the base mesh can exist.
                    if (faces != null && faces.Length == 1)
                    {
                        IndexPair topV = edgeList.GetTopologyVertices(ei);
                        // A topology vertex can map to several mesh vertices, each with its own
                        // UV, so all of them are collected.
                        int[] meshIdsI = cand.TopologyVertices.MeshVertexIndices(topV.I);
                        int[] meshIdsJ = cand.TopologyVertices.MeshVertexIndices(topV.J);

                        foreach (var id in meshIdsI) boundaryCandVertexSet.Add(id);
                        foreach (var id in meshIdsJ) boundaryCandVertexSet.Add(id);
                    }
                }

                // With fewer than six boundary vertices the boundary is considered too sparse and
                // every candidate vertex is tested instead.
                List<int> candVerticesToCheck = boundaryCandVertexSet.Count >= 6 
                    ? new List<int>(boundaryCandVertexSet) 
                    : Enumerable.Range(0, cand.Vertices.Count).ToList();

                int foundPairs = 0;
                foreach (int iCand in candVerticesToCheck)
                {
                    Point3d pc = cand.Vertices.Point3dAt(iCand);
                    int nearestIndex = -1;
                    // Starting at tol² means only base vertices strictly closer than tol are
                    // accepted, and the closest one wins.
                    double nearestDist2 = tol * tol;

                    tree.Search(new Sphere(pc, tol), (sender, args) =>
                    {
                        var pb = baseMesh.Vertices.Point3dAt(args.Id);
                        double d2 = pc.DistanceToSquared(pb);
                        if (d2 < nearestDist2)
                        {
                            nearestDist2 = d2;
                            nearestIndex = args.Id;
                        }
                    });

                    if (nearestIndex >= 0)
                    {
                        if (NormalsAreCompatible(cand, baseMesh, iCand, nearestIndex))
                        {
                            srcUV.Add(cand.TextureCoordinates[iCand]);
                            dstUV.Add(baseMesh.TextureCoordinates[nearestIndex]);
                            foundPairs++;
                        }
                    }
                }

                // At least three pairs are required before pruning, and again after it.
                if (foundPairs < 3) return false;

                PruneOutliersByMedianError(srcUV, dstUV, 2.5);
                return srcUV.Count >= 3;
            }

            /// <summary>
            /// Accepts a pair unless both meshes carry per-vertex normals and those normals point
            /// largely opposite; a dot product of -0.25 or less rejects it.
            /// </summary>
            private static bool NormalsAreCompatible(Mesh cand, Mesh baseMesh, int iCand, int iBase)
            {
                // Without a full set of vertex normals on either mesh there is nothing to compare,
                // so every pair is accepted.
                if (cand.Normals.Count != cand.Vertices.Count || baseMesh.Normals.Count != baseMesh.Vertices.Count)
                    return true;

                var nc = cand.Normals[iCand];
                var nb = baseMesh.Normals[iBase];

                return Vector3d.Multiply(nc, nb) > -0.25;
            }

            /// <summary>
            /// Least-squares fit of dst = [a −b; b a]·src + (tx, ty). Each pair adds two rows to
            /// the normal equations, (sx, −sy, 1, 0) for u and (sy, sx, 0, 1) for v. For example,
            /// src (0,0),(1,0) mapping to (1,1),(1,2) gives a = 0, b = 1, tx = 1, ty = 1.
            /// </summary>
            private static bool SolveSimilarityLeastSquares(List<Point2f> src, List<Point2f> dst, out double a, out double b, out double tx, out double ty)
            {
                a = b = tx = ty = 0;
                int n = src.Count;
                if (dst.Count != n || n < 2) return false;

                double[,] ATA = new double[4, 4];
                double[] ATy = new double[4];

                for (int i = 0; i < n; i++)
                {
                    double sx = src[i].X;
                    double sy = src[i].Y;
                    double tx_i = dst[i].X;
                    double ty_i = dst[i].Y;

                    double vAx = sx, vAy = -sy, vAz = 1, vAw = 0;
                    double vBx = sy, vBy = sx, vBz = 0, vBw = 1;

                    AccumATA(ATA, vAx, vAy, vAz, vAw);
                    AccumATA(ATA, vBx, vBy, vBz, vBw);

                    ATy[0] += vAx * tx_i + vBx * ty_i;
                    ATy[1] += vAy * tx_i + vBy * ty_i;
                    ATy[2] += vAz * tx_i + vBz * ty_i;
                    ATy[3] += vAw * tx_i + vBw * ty_i;
                }

                double[] x = SolveLinear4(ATA, ATy);
                if (x == null) return false;

                a = x[0]; b = x[1]; tx = x[2]; ty = x[3];
                return true;
            }

            /// <summary>
            /// Adds the outer product v·vᵀ of one design row to the symmetric normal matrix: the
            /// upper triangle is accumulated, then mirrored into the lower one.
            /// </summary>
            private static void AccumATA(double[,] A, double a, double b, double c, double d)
            {
                double[] v = { a, b, c, d };
                for (int i = 0; i < 4; i++)
                {
                    for (int j = i; j < 4; j++)
                        A[i, j] += v[i] * v[j];
                }
                for (int i = 0; i < 4; i++)
                    for (int j = 0; j < i; j++)
                        A[i, j] = A[j, i];
            }

            /// <summary>
            /// Gauss–Jordan elimination with partial pivoting on copies of the inputs, so A and b
            /// stay intact. It returns null when a pivot falls below 1e-12, for example when all
            /// source UVs coincide.
            /// </summary>
            private static double[] SolveLinear4(double[,] A, double[] b)
            {
                int n = 4;
                double[,] M = new double[n, n];
                double[] r = new double[n];
                Array.Copy(b, r, n);
                for (int i = 0; i < n; i++)
                    for (int j = 0; j < n; j++)
                        M[i, j] = A[i, j];

                for (int col = 0; col < n; col++)
                {
                    int pivotRow = col;
                    double maxAbs = Math.Abs(M[col, col]);
                    for (int r2 = col + 1; r2 < n; r2++)
                    {
                        double val = Math.Abs(M[r2, col]);
                        if (val > maxAbs) { maxAbs = val; pivotRow = r2; }
                    }
                    if (maxAbs < 1e-12) return null;

                    if (pivotRow != col)
                    {
                        // Columns left of col are already zero in both rows, so swapping from col
                        // onward is sufficient.
                        for (int cIdx = col; cIdx < n; cIdx++)
                        {
                            var tmp = M[col, cIdx];
                            M[col, cIdx] = M[pivotRow, cIdx];
                            M[pivotRow, cIdx] = tmp;
                        }
                        var tmpR = r[col];
                        r[col] = r[pivotRow];
                        r[pivotRow] = tmpR;
                    }

                    double pivot = M[col, col];
                    for (int cIdx = col; cIdx < n; cIdx++)
                        M[col, cIdx] /= pivot;
                    r[col] /= pivot;

                    for (int rowIdx = 0; rowIdx < n; rowIdx++)
                    {
                        if (rowIdx == col) continue;
                        double factor = M[rowIdx, col];
                        for (int cIdx = col; cIdx < n; cIdx++)
                            M[rowIdx, cIdx] -= factor * M[col, cIdx];
                        r[rowIdx] -= factor * r[col];
                    }
                }
                return r;
            }

            /// <summary>
            /// Applies u' = s(cosθ·u − sinθ·v) + tx and v' = s(sinθ·u + cosθ·v) + ty to every
            /// texture coordinate of m, narrowing the result to float.
            /// </summary>
            private static void ApplyUvSimilarity(Mesh m, double s, double theta, Vector2d t)
            {
                double c = Math.Cos(theta);
                double si = Math.Sin(theta);

                for (int i = 0; i < m.TextureCoordinates.Count; i++)
                {
                    var uv = m.TextureCoordinates[i];
                    double x = uv.X, y = uv.Y;
                    double xp = s * (c * x - si * y) + t.X;
                    double yp = s * (si * x + c * y) + t.Y;
                    m.TextureCoordinates.SetTextureCoordinate(i, new Point2f((float)xp, (float)yp));
                }
            }

            /// <summary>
            /// Removes pairs whose residual under a pure median-offset translation exceeds median +
            /// multiplier·MAD. Errors [0.01, 0.01, 0.02, 0.02, 0.03, 0.5] give median 0.02 and MAD
            /// 0.01, so the threshold is 0.045 and only the 0.5 pair is dropped.
            /// </summary>
            private static void PruneOutliersByMedianError(List<Point2f> src, List<Point2f> dst, double madMultiplier)
            {
                int n = src.Count;
                // Below six pairs the median statistics are not trusted and nothing is pruned.
                if (n < 6) return;

                var cA = Median(src);
                var cB = Median(dst);
                var dT = new Vector2d(cB.X - cA.X, cB.Y - cA.Y);

                List<double> errors = new List<double>(n);
                for (int i = 0; i < n; i++)
                {
                    var predict = new Vector2d(src[i].X + dT.X, src[i].Y + dT.Y);
                    var diff = new Vector2d(predict.X - dst[i].X, predict.Y - dst[i].Y);
                    errors.Add(diff.Length);
                }

                double med = Median(errors);
                double madTmp = Median(errors.Select(x => Math.Abs(x - med)).ToList());
                // Flooring the MAD keeps the threshold strictly above the median when most errors
                // are identical.
                double mad = madTmp <= 1e-9 ? 1e-9 : madTmp;
                double thresh = med + madMultiplier * mad;

                // Iterates backwards so RemoveAt does not shift the indices still to be visited,
                // and both lists stay aligned.
                for (int i = errors.Count - 1; i >= 0; i--)
                {
                    if (errors[i] > thresh)
                    {
                        src.RemoveAt(i);
                        dst.RemoveAt(i);
                    }
                }
            }

            /// <summary>
            /// Per-axis median, so the result need not be one of the input points; every caller
            /// passes a non-empty list, since an empty one would index out of range.
            /// </summary>
            private static Point2d Median(IList<Point2f> pts)
            {
                var xs = pts.Select(p => (double)p.X).OrderBy(x => x).ToArray();
                var ys = pts.Select(p => (double)p.Y).OrderBy(y => y).ToArray();
                int n = xs.Length;
                double mx = (n % 2 == 1) ? xs[n / 2] : 0.5 * (xs[n / 2 - 1] + xs[n / 2]);
                double my = (n % 2 == 1) ? ys[n / 2] : 0.5 * (ys[n / 2 - 1] + ys[n / 2]);
                return new Point2d(mx, my);
            }

            private static double Median(IList<double> vals)
            {
                var arr = vals.OrderBy(x => x).ToArray();
                int n = arr.Length;
                return (n % 2 == 1) ? arr[n / 2] : 0.5 * (arr[n / 2 - 1] + arr[n / 2]);
            }

            /// <summary>
            /// Compares the pair lists as given, reduces each u and v difference to its part beyond
            /// the nearest integer, and shifts every candidate UV by the rounded negated median of
            /// those parts when that is non-zero.
            /// </summary>
            private static void SnapPeriodicOffset(Mesh cand, List<Point2f> srcAfterTransform, List<Point2f> dst)
            {
                if (srcAfterTransform == null || dst == null) return;
                int n = Math.Min(srcAfterTransform.Count, dst.Count);
                if (n == 0) return;

                var dxs = new List<double>(n);
                var dys = new List<double>(n);
                for (int i = 0; i < n; i++)
                {
                    double dx = dst[i].X - srcAfterTransform[i].X;
                    double dy = dst[i].Y - srcAfterTransform[i].Y;
                    dxs.Add(dx - Math.Round(dx));
                    dys.Add(dy - Math.Round(dy));
                }

                double medDx = Median(dxs);
                double medDy = Median(dys);

                int kShiftU = (int)Math.Round(-medDx);
                int kShiftV = (int)Math.Round(-medDy);

                // When both rounded shifts are zero the texture coordinates are left untouched.
                if (kShiftU == 0 && kShiftV == 0) return;

                for (int i = 0; i < cand.TextureCoordinates.Count; i++)
                {
                    var uv = cand.TextureCoordinates[i];
                    cand.TextureCoordinates.SetTextureCoordinate(i, new Point2f(uv.X + kShiftU, uv.Y + kShiftV));
                }
            }
        }
    }

    /// <summary>
    /// Parallel lists: OriginalIndices[j] names the input positions merged into JoinedMeshes[j].
    /// </summary>
    public class MeshJoinResult
    {
        public List<Mesh> JoinedMeshes { get; } = new List<Mesh>();
        public List<List<int>> OriginalIndices { get; } = new List<List<int>>();
    }
}
