// Sliding Leaf Jamb Clipper.
// Trims the sliding panel's visual mesh at the gate jamb so no leaf is drawn
// through the wall; the mesh restores to its original shared mesh on Restore
// or Dispose.
//
// No collider work: this class owns only static mesh clones, destroyed on Dispose.

using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Facility.Shared
{
    /// <summary>
    /// Per-panel clipper that keeps, for each mesh filter under a leaf, a vertex snapshot and a
    /// working mesh. TryCreate builds it, each Apply re-measures vertices against the jamb and
    /// swaps the filter between source and working mesh, and Restore or Dispose put the source
    /// back.
    /// </summary>
    internal sealed class SlidingLeafJambClipper
    {
        // A vertex within this depth of the jamb plane counts as kept
        // (edge vertices appear in both a kept and a clipped triangle).
        private const float KeepEpsilon = 0.0005f;

        private sealed class LeafMesh
        {
            internal MeshFilter Filter;
            internal Mesh Source;   // the original shared mesh, referenced, never modified
            internal Mesh Working;  // the static clone trimmed at the jamb
            internal Vector3[] Vertices;
            internal Vector3[] Normals;
            internal Vector4[] Tangents;
            internal Vector2[] Uv;
            internal Vector2[] Uv2;
            internal Color32[] Colors;
            internal int[][] SubMeshes;
            /// <summary>
            /// Signed per-vertex distances to the jamb, overwritten on each Apply and read by
            /// ClipTriangle and AppendEdge during the same call.
            /// </summary>
            internal float[] Distances;
            /// <summary>
            /// True while the filter holds the source mesh; ShowSource and ShowWorking use it to
            /// skip redundant sharedMesh assignments.
            /// </summary>
            internal bool ShowingSource;
        }

        /// <summary>
        /// Gate transform whose local X axis the jamb plane is measured along.
        /// </summary>
        private readonly Transform _space;
        /// <summary>
        /// Chooses the kept side: distance is sign times (jambX minus x), so with +1 a vertex at x
        /// 0.4 against jambX 0.5 scores 0.1 and is kept, while x 0.7 scores -0.2 and is clipped.
        /// </summary>
        private readonly float _outwardSign;
        private readonly float _jambX;
        private readonly List<LeafMesh> _meshes;
        private bool _disposed;

        // Reusable build scratch, cleared per mesh.
        private readonly List<Vector3> _outVertices = new List<Vector3>();
        private readonly List<Vector3> _outNormals = new List<Vector3>();
        private readonly List<Vector4> _outTangents = new List<Vector4>();
        private readonly List<Vector2> _outUv = new List<Vector2>();
        private readonly List<Vector2> _outUv2 = new List<Vector2>();
        private readonly List<Color32> _outColors = new List<Color32>();
        private readonly List<int> _outIndices = new List<int>();
        /// <summary>
        /// Cutting a triangle with one plane leaves at most four corners, a triangle or a quad, so
        /// four slots are enough.
        /// </summary>
        private readonly int[] _polygon = new int[4];

        private SlidingLeafJambClipper(Transform space, float outwardSign, float jambX,
                                       List<LeafMesh> meshes)
        {
            _space = space;
            _outwardSign = outwardSign;
            _jambX = jambX;
            _meshes = meshes;
        }

        // Creates the per-panel clipper. Unreadable or empty meshes are skipped;
        // returns null with `failure` filled when no visible mesh could be cloned.
        internal static SlidingLeafJambClipper TryCreate(
            Transform leaf, Transform space, float outwardSign, float jambX, out string failure)
        {
            failure = null;
            if (leaf == null || space == null)
            {
                failure = "missing leaf or gate space";
                return null;
            }

            // Collapses any value to exactly -1 or +1; zero becomes +1.
            outwardSign = outwardSign < 0f ? -1f : 1f;
            List<LeafMesh> meshes = new List<LeafMesh>();
            // Inactive children are included, so hidden parts are clipped too once they are shown.
            MeshFilter[] filters = leaf.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < filters.Length; i++)
            {
                MeshFilter filter = filters[i];
                Mesh mesh = filter != null ? filter.sharedMesh : null;
                if (mesh == null || mesh.vertexCount == 0) continue;
                // The failure text records the latest unreadable mesh, but it is cleared again
                // below when any other mesh succeeds, so it survives only when null is returned.
                if (!mesh.isReadable)
                {
                    failure = "mesh '" + mesh.name + "' is not readable";
                    continue;
                }

                Vector3[] vertices = mesh.vertices;           // readable -> valid snapshots
                int vertexCount = vertices.Length;
                int[][] subMeshes = new int[mesh.subMeshCount][];
                for (int s = 0; s < subMeshes.Length; s++)
                    subMeshes[s] = mesh.GetTriangles(s);      // valid at original vertexCount

                // Starts empty and is filled only when Apply finds a partial cut; MarkDynamic
                // hints that it is rewritten often.
                Mesh working = new Mesh { name = mesh.name + "_JambClipped" };
                working.MarkDynamic();
                // Every emitted triangle gets its own vertices, so the clipped mesh can hold about
                // three vertices per triangle, more than 16-bit indices can address.
                working.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;

                // The filter still shows the source mesh at this point, hence ShowingSource starts
                // true.
                meshes.Add(new LeafMesh
                {
                    Filter = filter,
                    Source = mesh,
                    Working = working,
                    Vertices = vertices,
                    Normals = SizedOrNull(mesh.normals, vertexCount),
                    Tangents = SizedOrNull(mesh.tangents, vertexCount),
                    Uv = SizedOrNull(mesh.uv, vertexCount),
                    Uv2 = SizedOrNull(mesh.uv2, vertexCount),
                    Colors = SizedOrNull(mesh.colors32, vertexCount),
                    SubMeshes = subMeshes,
                    Distances = new float[vertexCount],
                    ShowingSource = true,
                });
            }

            if (meshes.Count == 0)
            {
                if (failure == null) failure = "no mesh filters under the leaf";
                return null;
            }

            failure = null;
            return new SlidingLeafJambClipper(space, outwardSign, jambX, meshes);
        }

        // Reads the current transforms each call, so the animation pose is honored
        // against the vertex snapshot taken at creation.
        internal void Apply()
        {
            if (_disposed || _space == null) return;
            // Read once per call and shared by every mesh of the leaf.
            Matrix4x4 spaceWorldToLocal = _space.worldToLocalMatrix;
            for (int m = 0; m < _meshes.Count; m++)
            {
                LeafMesh leaf = _meshes[m];
                if (leaf.Filter == null || leaf.Working == null) continue;

                // Maps mesh-local vertices into gate space through the filter's current world
                // pose, so moving the leaf changes the cut without touching the snapshot.
                Matrix4x4 toSpace = spaceWorldToLocal * leaf.Filter.transform.localToWorldMatrix;
                Vector3[] vertices = leaf.Vertices;
                float[] distances = leaf.Distances;
                bool anyClipped = false;
                bool anyKept = false;
                for (int i = 0; i < vertices.Length; i++)
                {
                    Vector3 v = vertices[i];
                    // Only the X component is needed, so just the first matrix row is applied
                    // instead of a full point transform.
                    float x = toSpace.m00 * v.x + toSpace.m01 * v.y + toSpace.m02 * v.z + toSpace.m03;
                    float distance = _outwardSign * (_jambX - x);
                    distances[i] = distance;
                    // A vertex up to KeepEpsilon past the plane still counts as kept.
                    if (distance >= -KeepEpsilon) anyKept = true;
                    else anyClipped = true;
                }

                // Nothing past the jamb: the source mesh is shown and no rebuild is done.
                if (!anyClipped)
                {
                    ShowSource(leaf);                          // wholly kept: the source mesh as-is
                }
                else if (!anyKept)
                {
                    // Every vertex is past the jamb, so an emptied working mesh makes the leaf
                    // draw nothing.
                    leaf.Working.Clear();                      // wholly cut: nothing visible
                    ShowWorking(leaf);
                }
                else
                {
                    BuildClipped(leaf);
                    ShowWorking(leaf);
                }
            }
        }

        // Snaps every affected leaf back to its original visual mesh. Idempotent.
        internal void Restore()
        {
            for (int m = 0; m < _meshes.Count; m++)
                ShowSource(_meshes[m]);
        }

        // Normal end of life: restore, then destroy the static clones. The original
        // mesh assets are referenced, never owned, so they are never destroyed here.
        internal void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Filters are pointed back at their source meshes before the clones are destroyed, so
            // none is left referencing a destroyed mesh.
            Restore();
            for (int m = 0; m < _meshes.Count; m++)
            {
                if (_meshes[m].Working != null) Object.Destroy(_meshes[m].Working);
                _meshes[m].Working = null;
            }
        }

        private static void ShowSource(LeafMesh leaf)
        {
            // Also skips a filter that has been destroyed; the same two guards make ShowWorking
            // safe to call repeatedly.
            if (leaf.ShowingSource || leaf.Filter == null) return;
            leaf.Filter.sharedMesh = leaf.Source;
            leaf.ShowingSource = true;
        }

        private static void ShowWorking(LeafMesh leaf)
        {
            if (!leaf.ShowingSource || leaf.Filter == null) return;
            leaf.Filter.sharedMesh = leaf.Working;
            leaf.ShowingSource = false;
        }

        // Whole kept triangles are copied; straddling triangles become a convex fan
        // over the linear edge crossings.
        private void BuildClipped(LeafMesh leaf)
        {
            _outVertices.Clear();
            _outNormals.Clear();
            _outTangents.Clear();
            _outUv.Clear();
            _outUv2.Clear();
            _outColors.Clear();

            Mesh mesh = leaf.Working;
            mesh.Clear();

            int sourceMaterialCount = leaf.SubMeshes.Length;
            // Each submesh gets its own copied list because _outIndices is reused across submeshes
            // and vertices are shared in one pool.
            List<int>[] outIndices = new List<int>[sourceMaterialCount];
            for (int sm = 0; sm < sourceMaterialCount; sm++)
            {
                _outIndices.Clear();
                int[] triangles = leaf.SubMeshes[sm];
                // Indices are read in groups of three; a trailing incomplete group is ignored.
                for (int i = 0; i + 2 < triangles.Length; i += 3)
                    ClipTriangle(leaf, triangles[i], triangles[i + 1], triangles[i + 2]);
                outIndices[sm] = new List<int>(_outIndices);
            }

            mesh.SetVertices(_outVertices);
            if (leaf.Normals != null) mesh.SetNormals(_outNormals);
            if (leaf.Tangents != null) mesh.SetTangents(_outTangents);
            if (leaf.Uv != null) mesh.SetUVs(0, _outUv);
            if (leaf.Uv2 != null) mesh.SetUVs(1, _outUv2);
            if (leaf.Colors != null) mesh.SetColors(_outColors);
            // The submesh count matches the source even when a submesh ends up empty, so material
            // slots stay aligned.
            mesh.subMeshCount = sourceMaterialCount;
            for (int sm = 0; sm < sourceMaterialCount; sm++)
                mesh.SetTriangles(outIndices[sm], sm, calculateBounds: false);
            // Bounds are computed once here because each SetTriangles call skipped it.
            mesh.RecalculateBounds();
        }

        private void ClipTriangle(LeafMesh leaf, int a, int b, int c)
        {
            float[] d = leaf.Distances;
            bool aKeep = d[a] >= -KeepEpsilon;
            bool bKeep = d[b] >= -KeepEpsilon;
            bool cKeep = d[c] >= -KeepEpsilon;

            // Fully kept triangles are copied with fresh vertices and their original winding.
            if (aKeep && bKeep && cKeep)
            {
                int na = Emit(leaf, a);
                int nb = Emit(leaf, b);
                int nc = Emit(leaf, c);
                _outIndices.Add(na);
                _outIndices.Add(nb);
                _outIndices.Add(nc);
                return;
            }

            if (!aKeep && !bKeep && !cKeep) return; // wholly cut

            // Walking the edges a-b, b-c, c-a keeps the source winding. One kept corner yields
            // three points, the kept corner plus two crossings, and one triangle; two kept corners
            // yield four points and a fan of two triangles.
            int corners = 0;
            AppendEdge(leaf, a, b, aKeep, bKeep, ref corners);
            AppendEdge(leaf, b, c, bKeep, cKeep, ref corners);
            AppendEdge(leaf, c, a, cKeep, aKeep, ref corners);
            for (int i = 1; i + 1 < corners; i++)
            {
                _outIndices.Add(_polygon[0]);
                _outIndices.Add(_polygon[i]);
                _outIndices.Add(_polygon[i + 1]);
            }
        }

        private void AppendEdge(LeafMesh leaf, int from, int to, bool fromIn, bool toIn, ref int corners)
        {
            // A kept start corner is recorded before any crossing on its outgoing edge, which
            // keeps the polygon ordered around the triangle.
            if (fromIn) _polygon[corners++] = Emit(leaf, from);
            if (fromIn == toIn) return;
            float df = leaf.Distances[from];
            float dt = leaf.Distances[to];
            float denominator = df - dt;
            // t is where the distance reaches zero: df 0.3 and dt -0.1 give 0.3 / 0.4 = 0.75.
            // Clamp01 matters for corners kept only by the epsilon: df -0.0003 and dt -0.001 give
            // a negative t, clamped to 0. A near-zero difference falls back to the midpoint.
            float interpolation = Mathf.Abs(denominator) > 0.000000001f ? Mathf.Clamp01(df / denominator) : 0.5f;
            _polygon[corners++] = EmitLerp(leaf, from, to, interpolation);
        }

        private int Emit(LeafMesh leaf, int index)
        {
            // Returns the new vertex's index and appends each attribute the source has, so all
            // output lists stay the same length.
            int emitted = _outVertices.Count;
            _outVertices.Add(leaf.Vertices[index]);
            if (leaf.Normals != null) _outNormals.Add(leaf.Normals[index]);
            if (leaf.Tangents != null) _outTangents.Add(leaf.Tangents[index]);
            if (leaf.Uv != null) _outUv.Add(leaf.Uv[index]);
            if (leaf.Uv2 != null) _outUv2.Add(leaf.Uv2[index]);
            if (leaf.Colors != null) _outColors.Add(leaf.Colors[index]);
            return emitted;
        }

        private int EmitLerp(LeafMesh leaf, int from, int to, float t)
        {
            int emitted = _outVertices.Count;
            _outVertices.Add(Vector3.LerpUnclamped(leaf.Vertices[from], leaf.Vertices[to], t));
            if (leaf.Normals != null)
            {
                Vector3 normal = Vector3.LerpUnclamped(leaf.Normals[from], leaf.Normals[to], t);
                // A blend of opposed normals can collapse to near zero; the start corner's normal
                // is used then instead of normalizing a degenerate vector.
                _outNormals.Add(normal.sqrMagnitude > 0.000000000001f ? normal.normalized : leaf.Normals[from]);
            }
            if (leaf.Tangents != null)
            {
                Vector4 tangent = Vector4.LerpUnclamped(leaf.Tangents[from], leaf.Tangents[to], t);
                // The handedness sign in w is copied from the start corner, not blended, so it
                // stays plus or minus one.
                tangent.w = leaf.Tangents[from].w;
                _outTangents.Add(tangent);
            }
            if (leaf.Uv != null) _outUv.Add(Vector2.LerpUnclamped(leaf.Uv[from], leaf.Uv[to], t));
            if (leaf.Uv2 != null) _outUv2.Add(Vector2.LerpUnclamped(leaf.Uv2[from], leaf.Uv2[to], t));
            if (leaf.Colors != null) _outColors.Add(Color32.Lerp(leaf.Colors[from], leaf.Colors[to], t));
            return emitted;
        }

        /// <summary>
        /// Generic helper used for every optional vertex attribute at creation, so Emit and
        /// EmitLerp only need to test for null.
        /// </summary>
        private static T[] SizedOrNull<T>(T[] array, int expectedLength)
        {
            // An attribute array whose length differs from the vertex count is treated as absent.
            return array != null && array.Length == expectedLength ? array : null;
        }
    }
}
