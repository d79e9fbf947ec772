/*
 * Hides the parts of a sliding leaf's meshes that have moved past a jamb plane by switching each
 * MeshFilter between its authored mesh and a rebuilt working mesh. TryCreate copies every readable
 * child mesh's vertices, attributes and triangle lists once. Apply then measures those cached
 * vertices against the plane using the current transforms, and for each mesh it shows the source,
 * an empty mesh or a clipped rebuild. Scratch lists are reused across meshes and calls. Dispose
 * comes last: it restores the authored meshes and destroys the working ones, after which Apply
 * does nothing.
 */
using System.Collections.Generic;
using UnityEngine;
using TelleTec;
using TelleTec.Diagnostics;

namespace TelviVia.Facility.Shared;

// Clips a sliding gate leaf's meshes against the door frame jamb while it moves. Each
// Apply measures every vertex against the jamb plane (a local-X boundary of the gate
// space): triangles entirely past the jamb are hidden and boundary triangles are
// re-emitted with their overhang beyond the plane removed.
//
// Reversibility: the clipped mesh is a separate, owned Mesh; the original sharedMesh is
// restored by Restore(), and Dispose() restores it and destroys the working mesh.
internal sealed class SlidingLeafJambClipper
{
    // Positions within this distance of the plane count as inside so a triangle resting
    // exactly on the jamb plane never produces degenerate zero-area output.
    private const float KeepEpsilon = 0.0005f;

    /// <summary>
    /// The jamb position and the outward sign are measured along this transform's local X axis. Its
    /// matrix is read again on every Apply, so the plane follows the transform.
    /// </summary>
    private readonly Transform _space;

    // Normalised to +1 or -1; selects which side of the jamb plane counts as outside.
    private readonly float _outwardSign;

    // Jamb plane position along the gate space's local X axis.
    private readonly float _jambX;

    private readonly List<LeafMesh> _meshes;
    /// <summary>
    /// Scratch output reused for every clipped rebuild. The attribute lists grow in step with
    /// _outVertices.
    /// </summary>
    private readonly List<Vector3> _outVertices = new List<Vector3>();
    private readonly List<Vector3> _outNormals = new List<Vector3>();
    private readonly List<Vector4> _outTangents = new List<Vector4>();
    private readonly List<Vector2> _outUv = new List<Vector2>();
    private readonly List<Vector2> _outUv2 = new List<Vector2>();
    private readonly List<Color32> _outColors = new List<Color32>();
    private readonly List<int> _outIndices = new List<int>();
    /// <summary>
    /// Holds the corner indices of one clipped polygon. Clipping a triangle against one plane
    /// yields at most four corners.
    /// </summary>
    private readonly int[] _polygon = new int[4];
    private bool _disposed;

    private SlidingLeafJambClipper(
        Transform space,
        float outwardSign,
        float jambX,
        List<LeafMesh> meshes)
    {
        _space = space;
        _outwardSign = outwardSign;
        _jambX = jambX;
        _meshes = meshes;
    }

    // Returns null when no mesh under the leaf can be clipped. Unreadable meshes are
    // skipped and reported once per round: the unclipped part can show outside the frame.
    internal static SlidingLeafJambClipper TryCreate(
        Transform leaf,
        Transform space,
        float outwardSign,
        float jambX,
        out string failure)
    {
        failure = null;
        if (leaf == null || space == null)
        {
            failure = "missing leaf or gate space";
            return null;
        }

        // Any non-negative sign, including zero, becomes +1.
        outwardSign = outwardSign < 0f ? -1f : 1f;
        var meshes = new List<LeafMesh>();
        // The true argument includes inactive children, so meshes on disabled parts are clipped
        // too.
        var filters = leaf.GetComponentsInChildren<MeshFilter>(true);
        for (var i = 0; i < filters.Length; i++)
        {
            var filter = filters[i];
            var source = filter != null ? filter.sharedMesh : null;
            if (source == null || source.vertexCount == 0)
            {
                continue;
            }

            // failure keeps only the most recent unreadable mesh's message, and the loop goes on
            // to the remaining filters.
            if (!source.isReadable)
            {
                failure = "mesh '" + source.name + "' is not readable";
                continue;
            }

            // Vertices and triangle lists are copied once here, and every later Apply works from
            // this copy of the source mesh.
            var vertices = source.vertices;
            var vertexCount = vertices.Length;
            var subMeshes = new int[source.subMeshCount][];
            for (var sub = 0; sub < subMeshes.Length; sub++)
            {
                subMeshes[sub] = source.GetTriangles(sub);
            }

            var working = new Mesh
            {
                name = source.name + "_JambClipped",
                indexFormat = UnityEngine.Rendering.IndexFormat.UInt32,
            };
            working.MarkDynamic();
            // SizedOrNull stores as null any attribute whose array length differs from the vertex
            // count, such as the empty array Unity returns for a missing channel. That attribute
            // is then left out of the clipped output.
            meshes.Add(new LeafMesh
            {
                Filter = filter,
                Source = source,
                Working = working,
                Vertices = vertices,
                Normals = SizedOrNull(source.normals, vertexCount),
                Tangents = SizedOrNull(source.tangents, vertexCount),
                Uv = SizedOrNull(source.uv, vertexCount),
                Uv2 = SizedOrNull(source.uv2, vertexCount),
                Colors = SizedOrNull(source.colors32, vertexCount),
                SubMeshes = subMeshes,
                Distances = new float[vertexCount],
                ShowingSource = true,
            });
        }

        // No clipper is made when every mesh was empty or unreadable. failure then holds the
        // unreadable message, or the no-filters message when no mesh was unreadable.
        if (meshes.Count == 0)
        {
            if (failure == null)
            {
                failure = "no mesh filters under the leaf";
            }

            return null;
        }

        if (failure != null
            && LogGate.Once("TelleTec.Lockdown.jambClipMeshSkipped", LogScope.Round))
        {
            CorePlugin.Log?.LogWarning(
                "[TelleTec.Lockdown] A sliding gate half is only partly "
                + "jamb-clipped (" + failure + "); the unclipped mesh can show outside "
                + "the door frame while it slides; check the gate prefab mesh import settings.");
        }

        // Cleared so a returned clipper always comes with a null failure. A partly skipped leaf is
        // only logged.
        failure = null;
        return new SlidingLeafJambClipper(space, outwardSign, jambX, meshes);
    }

    // Clips every owned mesh against the live jamb plane. Fully hidden or fully shown
    // leaves cost one vertex pass and no mesh rebuild.
    internal void Apply()
    {
        if (_disposed || _space == null)
        {
            return;
        }

        // Read again on each call, so the plane follows the current pose of the gate space.
        var worldToSpace = _space.worldToLocalMatrix;
        for (var m = 0; m < _meshes.Count; m++)
        {
            var leaf = _meshes[m];
            if (leaf.Filter == null || leaf.Working == null)
            {
                continue;
            }

            // Filter vertices into the gate space: leaf-local -> world -> gate-local,
            // by direct matrix composition, so no hierarchy mutation is involved.
            var worldToVertex = worldToSpace * leaf.Filter.transform.localToWorldMatrix;
            var vertices = leaf.Vertices;
            var distances = leaf.Distances;
            var anyOutside = false;
            var anyInside = false;
            for (var i = 0; i < vertices.Length; i++)
            {
                var v = vertices[i];
                // Only the X row of the combined matrix is needed. The result is the vertex's X
                // coordinate in gate space.
                var spaceX = (worldToVertex.m00 * v.x) + (worldToVertex.m01 * v.y)
                    + (worldToVertex.m02 * v.z) + worldToVertex.m03;
                // Positive depth means the vertex is on the inner side. With jambX 1 and sign +1,
                // spaceX 1.2 gives depth -0.2 (past the jamb) and spaceX 0.9 gives 0.1. With sign
                // -1, the outer side is the lower X instead.
                var depth = _outwardSign * (_jambX - spaceX);
                distances[i] = depth;
                if (depth >= -KeepEpsilon)
                {
                    anyInside = true;
                }
                else
                {
                    anyOutside = true;
                }
            }

            if (!anyOutside)
            {
                // Nothing past the jamb: the authored mesh is safe to show unclipped.
                ShowSource(leaf);
                continue;
            }

            if (!anyInside)
            {
                // Fully hidden: an empty working mesh draws nothing.
                leaf.Working.Clear();
                ShowWorking(leaf);
                continue;
            }

            // A straddling mesh is rebuilt from scratch on every Apply that finds it straddling.
            BuildClipped(leaf);
            ShowWorking(leaf);
        }
    }

    // Restores every source mesh. Safe before any Apply and on repeated calls.
    internal void Restore()
    {
        // ShowSource returns early for filters already showing their source, so filters that Apply
        // never switched are not reassigned.
        for (var i = 0; i < _meshes.Count; i++)
        {
            ShowSource(_meshes[i]);
        }
    }

    internal void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before restoring so a later Apply returns at once. Restore still works
        // afterwards because Source is kept.
        _disposed = true;
        Restore();
        for (var i = 0; i < _meshes.Count; i++)
        {
            if (_meshes[i].Working != null)
            {
                // Destroyed only after Restore has pointed every live filter back at its source,
                // so no filter keeps a reference to a destroyed mesh.
                UnityEngine.Object.Destroy(_meshes[i].Working);
            }

            _meshes[i].Working = null;
        }
    }

    private static void ShowSource(LeafMesh leaf)
    {
        // The flag avoids reassigning sharedMesh on every Apply. A destroyed filter is skipped.
        if (leaf.ShowingSource || leaf.Filter == null)
        {
            return;
        }

        leaf.Filter.sharedMesh = leaf.Source;
        leaf.ShowingSource = true;
    }

    private static void ShowWorking(LeafMesh leaf)
    {
        if (!leaf.ShowingSource || leaf.Filter == null)
        {
            return;
        }

        leaf.Filter.sharedMesh = leaf.Working;
        leaf.ShowingSource = false;
    }

    private void BuildClipped(LeafMesh leaf)
    {
        _outVertices.Clear();
        _outNormals.Clear();
        _outTangents.Clear();
        _outUv.Clear();
        _outUv2.Clear();
        _outColors.Clear();

        var working = leaf.Working;
        // Drops the previous rebuild's vertices and submeshes before refilling.
        working.Clear();
        var subMeshCount = leaf.SubMeshes.Length;
        // Assigned after SetVertices so the index buffers validate against the new
        // vertex set; collected per sub-mesh into per-submesh index lists.
        var subMeshIndices = new List<int>[subMeshCount];
        for (var sub = 0; sub < subMeshCount; sub++)
        {
            // All submeshes share _outIndices, so each submesh's indices are copied out before the
            // next submesh starts.
            _outIndices.Clear();
            var triangles = leaf.SubMeshes[sub];
            // Trailing indices that do not form a full triangle are ignored.
            for (var t = 0; t + 2 < triangles.Length; t += 3)
            {
                // Every kept triangle emits its own copies of its corners, so output vertices are
                // never shared between triangles.
                ClipTriangle(leaf, triangles[t], triangles[t + 1], triangles[t + 2]);
            }

            subMeshIndices[sub] = new List<int>(_outIndices);
        }

        working.SetVertices(_outVertices);
        // Each attribute is set only when the source had it. Emit and EmitLerp appended to it once
        // per vertex, so its length matches the vertex list.
        if (leaf.Normals != null)
        {
            working.SetNormals(_outNormals);
        }

        if (leaf.Tangents != null)
        {
            working.SetTangents(_outTangents);
        }

        if (leaf.Uv != null)
        {
            working.SetUVs(0, _outUv);
        }

        if (leaf.Uv2 != null)
        {
            working.SetUVs(1, _outUv2);
        }

        if (leaf.Colors != null)
        {
            working.SetColors(_outColors);
        }

        working.subMeshCount = subMeshCount;
        for (var sub = 0; sub < subMeshCount; sub++)
        {
            // Bounds are computed once after all submeshes are set, not on each SetTriangles call.
            working.SetTriangles(subMeshIndices[sub], sub, calculateBounds: false);
        }

        working.RecalculateBounds();
    }

    // Sutherland-Hodgman against the single planar boundary distance >= -eps: a
    // triangle straddling the jamb yields a triangle or quad with the overhang
    // removed; a triangle wholly past the jamb is skipped.
    private void ClipTriangle(LeafMesh leaf, int a, int b, int c)
    {
        var distances = leaf.Distances;
        var inA = distances[a] >= -KeepEpsilon;
        var inB = distances[b] >= -KeepEpsilon;
        var inC = distances[c] >= -KeepEpsilon;
        // A triangle wholly inside is copied with its original winding.
        if (inA && inB && inC)
        {
            var ia = Emit(leaf, a);
            var ib = Emit(leaf, b);
            var ic = Emit(leaf, c);
            _outIndices.Add(ia);
            _outIndices.Add(ib);
            _outIndices.Add(ic);
            return;
        }

        if (!inA && !inB && !inC)
        {
            return;
        }

        // Walking the edges a-b, b-c, c-a in order keeps the corners in the triangle's cyclic
        // order. With a inside and b, c outside, this yields a, the crossing on ab and the
        // crossing on ca (3 corners). With a, b inside and c outside, it yields a, b, the crossing
        // on bc and the crossing on ca (4 corners).
        var corners = 0;
        AppendEdge(leaf, a, b, inA, inB, ref corners);
        AppendEdge(leaf, b, c, inB, inC, ref corners);
        AppendEdge(leaf, c, a, inC, inA, ref corners);

        // Fans out from the first corner. Three corners give triangle (0,1,2), and four give
        // (0,1,2) and (0,2,3), keeping the source winding.
        for (var i = 1; i + 1 < corners; i++)
        {
            _outIndices.Add(_polygon[0]);
            _outIndices.Add(_polygon[i]);
            _outIndices.Add(_polygon[i + 1]);
        }
    }

    private void AppendEdge(
        LeafMesh leaf, int from, int to, bool fromIn, bool toIn, ref int corners)
    {
        // The edge's start vertex is kept if it is inside. Its end vertex is added when the next
        // edge is walked.
        if (fromIn)
        {
            _polygon[corners++] = Emit(leaf, from);
        }

        if (fromIn == toIn)
        {
            return;
        }

        var dFrom = leaf.Distances[from];
        var dTo = leaf.Distances[to];
        var denominator = dFrom - dTo;
        // t is where the interpolated depth reaches zero. For example, dFrom 0.3 and dTo -0.1 give
        // 0.3 / 0.4 = 0.75 of the way toward the end vertex. A near-zero difference falls back to
        // the midpoint.
        var t = Mathf.Abs(denominator) > 1e-09f ? Mathf.Clamp01(dFrom / denominator) : 0.5f;
        _polygon[corners++] = EmitLerp(leaf, from, to, t);
    }

    private int Emit(LeafMesh leaf, int index)
    {
        var result = _outVertices.Count;
        // Every present attribute list gets exactly one entry per emitted vertex, so all lists
        // stay index-aligned.
        _outVertices.Add(leaf.Vertices[index]);
        if (leaf.Normals != null)
        {
            _outNormals.Add(leaf.Normals[index]);
        }

        if (leaf.Tangents != null)
        {
            _outTangents.Add(leaf.Tangents[index]);
        }

        if (leaf.Uv != null)
        {
            _outUv.Add(leaf.Uv[index]);
        }

        if (leaf.Uv2 != null)
        {
            _outUv2.Add(leaf.Uv2[index]);
        }

        if (leaf.Colors != null)
        {
            _outColors.Add(leaf.Colors[index]);
        }

        return result;
    }

    private int EmitLerp(LeafMesh leaf, int from, int to, float t)
    {
        var result = _outVertices.Count;
        _outVertices.Add(Vector3.LerpUnclamped(leaf.Vertices[from], leaf.Vertices[to], t));
        if (leaf.Normals != null)
        {
            var normal = Vector3.LerpUnclamped(leaf.Normals[from], leaf.Normals[to], t);
            // Blended normals are renormalised. When opposing normals cancel to near zero, the
            // start vertex's normal is used instead.
            _outNormals.Add(normal.sqrMagnitude > 1e-12f
                ? normal.normalized
                : leaf.Normals[from]);
        }

        if (leaf.Tangents != null)
        {
            var tangent = Vector4.LerpUnclamped(leaf.Tangents[from], leaf.Tangents[to], t);
            // The bitangent sign belongs to the source tangent, not the blend.
            tangent.w = leaf.Tangents[from].w;
            _outTangents.Add(tangent);
        }

        if (leaf.Uv != null)
        {
            _outUv.Add(Vector2.LerpUnclamped(leaf.Uv[from], leaf.Uv[to], t));
        }

        if (leaf.Uv2 != null)
        {
            _outUv2.Add(Vector2.LerpUnclamped(leaf.Uv2[from], leaf.Uv2[to], t));
        }

        if (leaf.Colors != null)
        {
            _outColors.Add(Color32.Lerp(leaf.Colors[from], leaf.Colors[to], t));
        }

        return result;
    }

    private static T[] SizedOrNull<T>(T[] array, int expectedLength)
    {
        return array != null && array.Length == expectedLength ? array : null;
    }

    /// <summary>
    /// Per-filter copy of the source mesh, together with the working mesh and which of the two the
    /// filter currently shows.
    /// </summary>
    private sealed class LeafMesh
    {
        internal MeshFilter Filter;
        internal Mesh Source;
        internal Mesh Working;
        internal Vector3[] Vertices;
        internal Vector3[] Normals;
        internal Vector4[] Tangents;
        internal Vector2[] Uv;
        internal Vector2[] Uv2;
        internal Color32[] Colors;
        internal int[][] SubMeshes;
        /// <summary>
        /// Per-vertex depth from the latest Apply, read by ClipTriangle and AppendEdge.
        /// </summary>
        internal float[] Distances;
        internal bool ShowingSource;
    }
}
