// Stands in for Rhino (RhinoCommon): meshes (vertices, triangle/quad faces, normals, topology by shared positions).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
  public partial class Mesh : GeometryBase
  {
    internal List<Point3d> V = new List<Point3d>(); internal List<MeshFace> Fc = new List<MeshFace>(); internal List<Vector3f> N = new List<Vector3f>();
    public Mesh() { Vertices = new MeshVertexList(this); Faces = new MeshFaceList(this); Normals = new MeshVertexNormalList(this); TopologyVertices = new MeshTopologyVertexList(this); TopologyEdges = new MeshTopologyEdgeList(this); }
    public MeshVertexList Vertices { get; }
    public MeshFaceList Faces { get; }
    public MeshVertexNormalList Normals { get; }
    public MeshTopologyVertexList TopologyVertices { get; }
    public MeshTopologyEdgeList TopologyEdges { get; }

    // Topology: vertices at the same position are one; edges between them with the faces using them.
    internal int[] Topo() { var d = new Dictionary<Point3d, int>(); return V.Select(p => d.TryGetValue(p, out var i) ? i : d[p] = d.Count).ToArray(); }
    internal List<(int a, int b, List<(int face, bool fwd)> faces)> TEdges()
    {
      var t = Topo(); var map = new Dictionary<(int, int), (int, int, List<(int, bool)>)>(); var list = new List<(int, int, List<(int, bool)>)>();
      for (int f = 0; f < Fc.Count; f++)
      {
        var c = Fc[f].Corners;
        for (int k = 0; k < c.Length; k++)
        {
          int a = t[c[k]], b = t[c[(k + 1) % c.Length]]; if (a == b) continue;
          var key = (Math.Min(a, b), Math.Max(a, b));
          if (!map.TryGetValue(key, out var e)) { e = (key.Item1, key.Item2, new List<(int, bool)>()); map[key] = e; list.Add(e); }
          e.Item3.Add((f, a < b));
        }
      }
      return list;
    }
    public bool IsClosed { get { var e = TEdges(); return Fc.Count > 0 && e.All(x => x.faces.Count >= 2); } }
    public bool IsManifold(bool topologicalTest, out bool isOriented, out bool hasBoundary)
    {
      var e = TEdges(); hasBoundary = e.Any(x => x.faces.Count == 1);
      isOriented = e.All(x => x.faces.Count != 2 || x.faces[0].fwd != x.faces[1].fwd);
      return e.All(x => x.faces.Count <= 2);
    }
    public void Append(Mesh other)
    {
      if (other == null) return; int o = V.Count;
      V.AddRange(other.V); Fc.AddRange(other.Fc.Select(f => new MeshFace(f.A + o, f.B + o, f.C + o, f.D + o))); N.Clear();
    }
    public bool Compact()
    {
      Fc = Fc.Where(f => f.Corners.Distinct().Count() >= 3 && f.Corners.All(i => i >= 0 && i < V.Count)).ToList();
      var used = new HashSet<int>(Fc.SelectMany(f => f.Corners)); var map = new int[V.Count]; var nv = new List<Point3d>(); var nn = new List<Vector3f>();
      for (int i = 0; i < V.Count; i++) if (used.Contains(i)) { map[i] = nv.Count; nv.Add(V[i]); if (N.Count == V.Count) nn.Add(N[i]); }
      V = nv; N = nn; Fc = Fc.Select(f => new MeshFace(map[f.A], map[f.B], map[f.C], map[f.D])).ToList();
      return true;
    }
    public void Flip(bool vertexNormals, bool faceNormals, bool faceOrientation)
    {
      if (faceOrientation) Fc = Fc.Select(Rev).ToList();
      if (vertexNormals) N = N.Select(n => new Vector3f(-n.X, -n.Y, -n.Z)).ToList();
    }
    static MeshFace Rev(MeshFace f) => f.IsQuad ? new MeshFace(f.A, f.D, f.C, f.B) : new MeshFace(f.A, f.C, f.B);
    public int UnifyNormals()
    {
      // Each piece takes the winding of its first face; neighbours are turned to agree across shared edges.
      var e = TEdges(); var adj = Enumerable.Range(0, Fc.Count).Select(_ => new List<(int other, bool agree)>()).ToArray();
      foreach (var x in e.Where(x => x.faces.Count == 2))
      {
        var (f, g) = (x.faces[0], x.faces[1]); bool agree = f.fwd != g.fwd;
        adj[f.face].Add((g.face, agree)); adj[g.face].Add((f.face, agree));
      }
      var flip = new int[Fc.Count]; int count = 0;
      for (int s = 0; s < Fc.Count; s++)
      {
        if (flip[s] != 0) continue; flip[s] = 1; var q = new Queue<int>(); q.Enqueue(s);
        while (q.Count > 0) { int f = q.Dequeue(); foreach (var (g, agree) in adj[f]) if (flip[g] == 0) { flip[g] = agree ? flip[f] : -flip[f]; q.Enqueue(g); } }
      }
      for (int i = 0; i < Fc.Count; i++) if (flip[i] < 0) { Fc[i] = Rev(Fc[i]); count++; }
      if (count > 0) Normals.ComputeNormals();
      return count;
    }
    public Mesh[] SplitDisjointPieces()
    {
      var t = Topo(); var root = Enumerable.Range(0, V.Count).ToArray();
      int Find(int i) => root[i] == i ? i : root[i] = Find(root[i]);
      var first = new Dictionary<int, int>();
      for (int i = 0; i < V.Count; i++) { if (first.TryGetValue(t[i], out var j)) root[Find(i)] = Find(j); else first[t[i]] = i; }
      foreach (var f in Fc) foreach (var c in f.Corners) root[Find(c)] = Find(f.A);
      return Fc.GroupBy(f => Find(f.A)).Select(g => { var m = new Mesh { V = new List<Point3d>(V) }; m.Fc = g.ToList(); m.Compact(); return m; }).ToArray();
    }
    public Mesh DuplicateMesh() => new Mesh { V = new List<Point3d>(V), Fc = new List<MeshFace>(Fc), N = new List<Vector3f>(N) };
    internal IEnumerable<Tri> Tris() => Fc.SelectMany(f => f.IsQuad ? new[] { new Tri(V[f.A], V[f.B], V[f.C], 1), new Tri(V[f.A], V[f.C], V[f.D], 1) } : new[] { new Tri(V[f.A], V[f.B], V[f.C], 1) });
    internal override BoundingBox Box() => BoundingBox.Of(V);
    internal override void Xf(Transform x) { V = V.Select(x.Apply).ToList(); if (x.Det3 < 0) Flip(false, false, true); if (N.Count > 0) Normals.ComputeNormals(); }
    public override bool IsValid => Fc.Count > 0 && Fc.All(f => f.Corners.All(i => i >= 0 && i < V.Count));

    public static Mesh CreateFromBox(BoundingBox box, int xCount, int yCount, int zCount)
    {
      if (!box.IsValid) return null;
      int[] n = { Math.Max(1, xCount), Math.Max(1, yCount), Math.Max(1, zCount) }; var m = new Mesh();
      double C(int ax, int i) { double lo = ax == 0 ? box.Min.X : ax == 1 ? box.Min.Y : box.Min.Z, hi = ax == 0 ? box.Max.X : ax == 1 ? box.Max.Y : box.Max.Z; return i == 0 ? lo : i == n[ax] ? hi : lo + (hi - lo) * i / n[ax]; }
      // Each side: a grid over two axes at one end of the third, wound to face out.
      foreach (var (a, b, c) in new[] { (0, 1, 2), (1, 2, 0), (2, 0, 1) })
        foreach (int end in new[] { 0, 1 })
        {
          int o = m.V.Count;
          for (int j = 0; j <= n[b]; j++)
            for (int i = 0; i <= n[a]; i++)
            {
              var p = new double[3]; p[a] = C(a, i); p[b] = C(b, j); p[c] = C(c, end * n[c]); m.V.Add(new Point3d(p[0], p[1], p[2]));
            }
          for (int j = 0; j < n[b]; j++)
            for (int i = 0; i < n[a]; i++)
            {
              int k = o + j * (n[a] + 1) + i, k2 = k + n[a] + 1;
              m.Fc.Add(end == 1 ? new MeshFace(k, k + 1, k2 + 1, k2) : new MeshFace(k, k2, k2 + 1, k + 1));
            }
        }
      m.Normals.ComputeNormals(); return m;
    }
    public static Mesh CreateFromSphere(Sphere sphere, int xCount, int yCount)
    {
      int nu = Math.Max(3, xCount), nv = Math.Max(2, yCount); var m = new Mesh();
      m.V.Add(sphere.At(0, -Math.PI / 2));
      for (int j = 1; j < nv; j++) for (int i = 0; i < nu; i++) m.V.Add(sphere.At(2 * Math.PI * i / nu, -Math.PI / 2 + Math.PI * j / nv));
      m.V.Add(sphere.At(0, Math.PI / 2)); int top = m.V.Count - 1;
      int R(int j, int i) => 1 + (j - 1) * nu + (i % nu);
      for (int i = 0; i < nu; i++) m.Fc.Add(new MeshFace(0, R(1, i + 1), R(1, i)));
      for (int j = 1; j + 1 < nv; j++) for (int i = 0; i < nu; i++) m.Fc.Add(new MeshFace(R(j, i), R(j, i + 1), R(j + 1, i + 1), R(j + 1, i)));
      for (int i = 0; i < nu; i++) m.Fc.Add(new MeshFace(R(nv - 1, i), R(nv - 1, i + 1), top));
      m.Normals.ComputeNormals(); return m;
    }
    public static Mesh CreateFromCylinder(Cylinder cylinder, int vertical, int around, bool capBottom, bool capTop)
    {
      int nv = Math.Max(1, vertical), nu = Math.Max(3, around); var c = cylinder.BaseCircle; var z = c.Plane.ZAxis; double h = cylinder.Height; var m = new Mesh();
      for (int j = 0; j <= nv; j++) for (int i = 0; i < nu; i++) m.V.Add(c.PointAt(2 * Math.PI * i / nu) + z * (h * j / nv));
      int R(int j, int i) => j * nu + i % nu;
      for (int j = 0; j < nv; j++) for (int i = 0; i < nu; i++) m.Fc.Add(new MeshFace(R(j, i), R(j, i + 1), R(j + 1, i + 1), R(j + 1, i)));
      if (capBottom) { m.V.Add(c.Center); int k = m.V.Count - 1; for (int i = 0; i < nu; i++) m.Fc.Add(new MeshFace(k, R(0, i + 1), R(0, i))); }
      if (capTop) { m.V.Add(c.Center + z * h); int k = m.V.Count - 1; for (int i = 0; i < nu; i++) m.Fc.Add(new MeshFace(k, R(nv, i), R(nv, i + 1))); }
      if (h < 0) m.Flip(false, false, true);
      m.Normals.ComputeNormals(); return m;
    }
    public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
    {
      // Plain: each face's own triangles (grid quads; planar faces fanned from their outer loop, holes not cut).
      if (brep == null) return null;
      return brep.F.Select(f =>
      {
        var m = new Mesh();
        var p = f.IsPlanarFace ? BrepFace.Poly(f.LoopDefs[0]) : null; if (p != null && f.Rev) p.Reverse();
        var tris = p != null ? Ear(p, f.Normal) : f.Tris();
        foreach (var t in tris) { int k = m.V.Count; m.V.Add(t.A); m.V.Add(t.B); m.V.Add(t.C); m.Fc.Add(new MeshFace(k, k + 1, k + 2)); }
        m.Vertices.CombineIdentical(true, true); m.Normals.ComputeNormals(); return m;
      }).ToArray();
    }
    // Ear clipping of a simple polygon wound counter-clockwise about n.
    static List<Tri> Ear(List<Point3d> p, Vector3d n)
    {
      var r = new List<Tri>(); var idx = Enumerable.Range(0, p.Count).ToList();
      for (int guard = 0; idx.Count > 3 && guard < 10000; guard++)
      {
        bool cut = false;
        for (int k = 0; k < idx.Count && !cut; k++)
        {
          Point3d a = p[idx[(k + idx.Count - 1) % idx.Count]], b = p[idx[k]], c = p[idx[(k + 1) % idx.Count]];
          if (Vector3d.CrossProduct(b - a, c - b) * n <= 0) continue;
          bool In(Point3d q) => Vector3d.CrossProduct(b - a, q - a) * n > 0 && Vector3d.CrossProduct(c - b, q - b) * n > 0 && Vector3d.CrossProduct(a - c, q - c) * n > 0;
          if (idx.Any(i => In(p[i]))) continue;
          r.Add(new Tri(a, b, c, 1)); idx.RemoveAt(k); cut = true;
        }
        if (!cut) break;
      }
      for (int i = 1; i + 1 < idx.Count; i++) r.Add(new Tri(p[idx[0]], p[idx[i]], p[idx[i + 1]], 1));
      return r;
    }
    public static Curve[] CreateContourCurves(Mesh meshToContour, Plane sectionPlane)
    {
      // Plain: the planar section of the triangles, as joined polylines.
      if (meshToContour == null) return null;
      var segs = new List<Curve>();
      foreach (var t in meshToContour.Tris())
      {
        var p = new[] { t.A, t.B, t.C }; var hit = new List<Point3d>();
        for (int i = 0; i < 3; i++) { double da = sectionPlane.Dist(p[i]), db = sectionPlane.Dist(p[(i + 1) % 3]); if ((da < 0) != (db < 0)) hit.Add(Point3d.Lerp(p[i], p[(i + 1) % 3], da / (da - db))); }
        if (hit.Count == 2 && hit[0].DistanceTo(hit[1]) > 1e-12) segs.Add(new LineCurve(hit[0], hit[1]));
      }
      return Curve.JoinCurves(segs, 1e-6 * (1 + meshToContour.Box().Diagonal.Length));
    }
  }

  public partial class MeshVertexList
  {
    readonly Mesh m;
    internal MeshVertexList(Mesh mesh) { m = mesh; }
    public int Count => m.V.Count;
    public int Add(Point3d vertex) { m.V.Add(vertex); return m.V.Count - 1; }
    public int Add(double x, double y, double z) => Add(new Point3d(x, y, z));
    public Point3d Point3dAt(int index) => m.V[index];
    public bool SetVertex(int index, Point3d vertex) { if (index < 0 || index >= m.V.Count) return false; m.V[index] = vertex; return true; }
    public bool CombineIdentical(bool ignoreNormals, bool ignoreAdditional)
    {
      var t = m.Topo(); var keep = new Dictionary<int, int>(); var nv = new List<Point3d>(); var map = new int[m.V.Count];
      for (int i = 0; i < m.V.Count; i++) { if (!keep.TryGetValue(t[i], out var k)) { k = keep[t[i]] = nv.Count; nv.Add(m.V[i]); } map[i] = k; }
      bool changed = nv.Count != m.V.Count;
      m.V = nv; m.N.Clear(); m.Fc = m.Fc.Select(f => new MeshFace(map[f.A], map[f.B], map[f.C], map[f.D])).ToList();
      return changed;
    }
  }

  public partial class MeshFaceList
  {
    readonly Mesh m;
    internal MeshFaceList(Mesh mesh) { m = mesh; }
    public int Count => m.Fc.Count;
    public MeshFace this[int index] => m.Fc[index];
    public int AddFace(int vertex1, int vertex2, int vertex3) { m.Fc.Add(new MeshFace(vertex1, vertex2, vertex3)); return m.Fc.Count - 1; }
    public int AddFace(int vertex1, int vertex2, int vertex3, int vertex4) { m.Fc.Add(new MeshFace(vertex1, vertex2, vertex3, vertex4)); return m.Fc.Count - 1; }
    public bool SetFace(int index, MeshFace face) { if (index < 0 || index >= m.Fc.Count) return false; m.Fc[index] = face; return true; }
    public int DeleteFaces(IEnumerable<int> faceIndexes, bool compact)
    {
      var del = new HashSet<int>(faceIndexes ?? new int[0]); int before = m.Fc.Count;
      m.Fc = m.Fc.Where((f, i) => !del.Contains(i)).ToList();
      if (compact) m.Compact();
      return before - m.Fc.Count;
    }
    public int QuadCount => m.Fc.Count(f => f.IsQuad);
  }

  public partial class MeshVertexNormalList
  {
    readonly Mesh m;
    internal MeshVertexNormalList(Mesh mesh) { m = mesh; }
    public int Count => m.N.Count;
    public Vector3f this[int index] => index < m.N.Count ? m.N[index] : default;
    // Area-weighted average of the faces around each vertex.
    public bool ComputeNormals()
    {
      var acc = new Vector3d[m.V.Count];
      foreach (var f in m.Fc)
      {
        var c = f.Corners; var a = Vector3d.Zero;
        for (int k = 1; k + 1 < c.Length; k++) a += Vector3d.CrossProduct(m.V[c[k]] - m.V[c[0]], m.V[c[k + 1]] - m.V[c[0]]);
        foreach (int i in c) acc[i] += a;
      }
      m.N = acc.Select(v => { var u = v.Unit; return new Vector3f((float)u.X, (float)u.Y, (float)u.Z); }).ToList();
      return m.V.Count > 0;
    }
  }

  public partial class MeshTopologyVertexList
  {
    readonly Mesh m;
    internal MeshTopologyVertexList(Mesh mesh) { m = mesh; }
    public int Count => m.Topo().DefaultIfEmpty(-1).Max() + 1;
    public int[] IndicesFromFace(int faceIndex) { var t = m.Topo(); return m.Fc[faceIndex].Corners.Select(i => t[i]).ToArray(); }
    public int[] ConnectedFaces(int topologyVertexIndex)
    {
      var t = m.Topo(); return Enumerable.Range(0, m.Fc.Count).Where(f => m.Fc[f].Corners.Any(i => t[i] == topologyVertexIndex)).ToArray();
    }
  }

  public partial class MeshTopologyEdgeList
  {
    readonly Mesh m;
    internal MeshTopologyEdgeList(Mesh mesh) { m = mesh; }
    public int Count => m.TEdges().Count;
    public int[] GetConnectedFaces(int topologyEdgeIndex) => m.TEdges()[topologyEdgeIndex].faces.Select(f => f.face).ToArray();
  }

  public partial class MeshingParameters
  {
    public static MeshingParameters QualityRenderMesh => new MeshingParameters();
  }
}
