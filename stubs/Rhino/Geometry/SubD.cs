// Stands in for Rhino (RhinoCommon): SubD kept as its control net (a mesh) with tagged edges.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
  public partial class SubD : GeometryBase
  {
    internal Mesh Net; internal List<SubDEdge> E = new List<SubDEdge>();
    public static SubD CreateFromMesh(Mesh mesh)
    {
      if (mesh == null || mesh.Fc.Count == 0) return null;
      var s = new SubD { Net = mesh.DuplicateMesh() }; s.Net.Vertices.CombineIdentical(true, true);
      foreach (var e in s.Net.TEdges()) s.E.Add(new SubDEdge { FaceCount = e.faces.Count, Tag = e.faces.Count == 1 ? SubDEdgeTag.Crease : SubDEdgeTag.Smooth });
      s.Edges = new SubDEdgeList(s); s.Faces = new SubDFaceList(s);
      return s;
    }
    // Plain: the control net's faces as a brep (one planar or ruled face each).
    public Brep ToBrep(SubDToBrepOptions options)
    {
      var faces = Net.Fc.Select(f => f.IsQuad
        ? BrepFace.Grid(Bilinear(Net.V[f.A], Net.V[f.B], Net.V[f.C], Net.V[f.D]), new[] { 0.0, 1 }, new[] { 0.0, 1 })
        : BrepFace.Polygon(new List<Point3d> { Net.V[f.A], Net.V[f.B], Net.V[f.C] }));
      return new Brep(faces).Orient();
    }
    static Func<double, double, Point3d> Bilinear(Point3d a, Point3d b, Point3d c, Point3d d) => (u, v) => Point3d.Lerp(Point3d.Lerp(a, b, u), Point3d.Lerp(d, c, u), v);
    public SubDEdgeList Edges { get; private set; }
    public SubDFaceList Faces { get; private set; }
    public bool IsSolid => Net.IsClosed && Net.IsManifold(true, out _, out _);
    public uint UpdateAllTagsAndSectorCoefficients() => 0;
    public void ClearEvaluationCache() { }
    internal override BoundingBox Box() => Net.Box();
    internal override void Xf(Transform x) => Net.Xf(x);
    public override bool IsValid => Net != null && Net.IsValid;
  }

  public partial class SubDEdge
  {
    public int FaceCount { get; internal set; }
    public SubDEdgeTag Tag { get; internal set; }
  }

  public partial class SubDEdgeList : IEnumerable<SubDEdge>
  {
    readonly SubD s;
    internal SubDEdgeList(SubD subd) { s = subd; }
    public int Count => s.E.Count;
    public uint SetEdgeTags(IEnumerable<SubDEdge> edges, SubDEdgeTag edgeTag)
    {
      uint n = 0; foreach (var e in edges ?? new SubDEdge[0]) if (e != null && s.E.Contains(e)) { e.Tag = edgeTag; n++; }
      return n;
    }
    public IEnumerator<SubDEdge> GetEnumerator() => s.E.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public partial class SubDFaceList
  {
    readonly SubD s;
    internal SubDFaceList(SubD subd) { s = subd; }
    public int Count => s.Net.Fc.Count;
  }

  public enum SubDEdgeTag { Unset = 0, Smooth = 1, Crease = 2, SmoothX = 4 }

  public partial class SubDToBrepOptions
  {
    public static SubDToBrepOptions Default => new SubDToBrepOptions();
    public static SubDToBrepOptions DefaultPacked => new SubDToBrepOptions();
  }
}
