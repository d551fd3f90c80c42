// Stands in for Rhino (RhinoCommon): Breps kept as faces (planar loops, sampled grids or triangle lists) with edges found between them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
  // A triangle of a face; S is -1 for the negative triangles of a planar fan (holes, concave corners).
  internal struct Tri
  {
    public Point3d A, B, C; public double S;
    public Tri(Point3d a, Point3d b, Point3d c, double s) { A = a; B = b; C = c; S = s; }
    public Vector3d Av => Vector3d.CrossProduct(B - A, C - A) * 0.5;
    public double Area => S * Av.Length;
  }

  public partial class BrepFace : Surface
  {
    internal Brep Owner; internal int Idx; internal bool Rev;
    internal Plane Pl; internal List<List<Curve>> LoopDefs;                  // planar face: loops, outer first
    internal Func<double, double, Point3d> Fn; internal double[] Us, Vs; internal Surface Src; // grid face
    internal List<Tri> Soup;                                                   // triangle-list face
    List<Tri> tris;

    internal bool IsPlanarFace => Fn == null && Soup == null;
    internal static BrepFace Planar(List<List<Curve>> loops)
    {
      var outer = Poly(loops[0]); var n = Curve.Newell(outer);
      if (n.IsTiny(1e-300)) return null;
      var f = new BrepFace { Pl = new Plane(outer[0], n), LoopDefs = new List<List<Curve>> { loops[0] } };
      foreach (var l in loops.Skip(1)) f.LoopDefs.Add(Curve.Newell(Poly(l)) * n > 0 ? Reverse(l) : l);
      return f;
    }
    internal static BrepFace Polygon(List<Point3d> p)
      => Planar(new List<List<Curve>> { Enumerable.Range(0, p.Count).Select(i => (Curve)new LineCurve(p[i], p[(i + 1) % p.Count])).Where(c => c.Dom.T1 > 1e-12).ToList() });
    internal static BrepFace Grid(Func<double, double, Point3d> fn, double[] us, double[] vs, Surface src = null) => new BrepFace { Fn = fn, Us = us, Vs = vs, Src = src };
    internal static List<Curve> Reverse(List<Curve> loop) { var r = loop.Select(c => c.Rev()).ToList(); r.Reverse(); return r; }
    internal static List<Point3d> Poly(List<Curve> loop)
    {
      var p = new List<Point3d>();
      foreach (var c in loop) foreach (var q in c.Samples()) if (p.Count == 0 || p[^1].DistanceTo(q) > 0) p.Add(q);
      if (p.Count > 1 && p[0].DistanceTo(p[^1]) < 1e-12) p.RemoveAt(p.Count - 1);
      return p;
    }
    internal BrepFace Copy() => new BrepFace
    {
      Rev = Rev, Pl = Pl, LoopDefs = LoopDefs?.Select(l => l.Select(c => c.Dup()).ToList()).ToList(), Fn = Fn, Us = Us, Vs = Vs, Src = Src,
      Soup = Soup?.ToList()
    };
    internal Vector3d Normal => Rev ? -Pl.ZAxis : Pl.ZAxis;
    Point3d G(int i, int j) => Fn(Us[i], Vs[j]);

    // Loops in the direction the face runs them (outer counter-clockwise about the normal).
    internal List<(BrepLoopType type, List<Curve> curves)> Oriented()
    {
      var r = new List<(BrepLoopType, List<Curve>)>();
      if (IsPlanarFace) for (int i = 0; i < LoopDefs.Count; i++) r.Add((i == 0 ? BrepLoopType.Outer : BrepLoopType.Inner, LoopDefs[i]));
      else if (Fn != null)
      {
        int n = Us.Length - 1, m = Vs.Length - 1; var sides = new List<Curve>();
        void Side(IEnumerable<Point3d> pts) { var c = new PolylineCurve(pts); if (c.GetLength() > 1e-9) sides.Add(c); }
        Side(Enumerable.Range(0, n + 1).Select(i => G(i, 0))); Side(Enumerable.Range(0, m + 1).Select(j => G(n, j)));
        Side(Enumerable.Range(0, n + 1).Select(i => G(n - i, m))); Side(Enumerable.Range(0, m + 1).Select(j => G(0, m - j)));
        r.Add((BrepLoopType.Outer, sides));
      }
      return Rev ? r.Select(l => (l.Item1, Reverse(l.Item2))).ToList() : r;
    }
    internal List<Tri> Tris()
    {
      if (tris != null) return tris;
      var t = new List<Tri>();
      if (Soup != null) t.AddRange(Soup);
      else if (Fn != null)
      {
        var g = new Point3d[Us.Length, Vs.Length];
        for (int i = 0; i < Us.Length; i++) for (int j = 0; j < Vs.Length; j++) g[i, j] = G(i, j);
        for (int i = 0; i + 1 < Us.Length; i++)
          for (int j = 0; j + 1 < Vs.Length; j++)
          {
            t.Add(new Tri(g[i, j], g[i + 1, j], g[i + 1, j + 1], 1)); t.Add(new Tri(g[i, j], g[i + 1, j + 1], g[i, j + 1], 1));
          }
        t.RemoveAll(x => x.Av.Length < 1e-300);
      }
      else
        foreach (var l in LoopDefs)
        {
          var p = Poly(l);
          for (int i = 1; i + 1 < p.Count; i++) { var x = new Tri(p[0], p[i], p[i + 1], 1); x.S = x.Av * Pl.ZAxis < 0 ? -1 : 1; t.Add(x); }
        }
      if (Rev) t = t.Select(x => new Tri(x.A, x.C, x.B, x.S)).ToList();
      return tris = t;
    }
    internal double AreaOf() => Tris().Sum(x => x.Area);
    internal override BoundingBox Box() => IsPlanarFace ? BoundingBox.Of(LoopDefs.SelectMany(Poly)) : BoundingBox.Of(Tris().SelectMany(x => new[] { x.A, x.B, x.C }));
    internal override void Xf(Transform x)
    {
      if (IsPlanarFace) { foreach (var l in LoopDefs) foreach (var c in l) c.Xf(x); Pl = new Plane(x.Apply(Pl.Origin), Curve.Newell(Poly(LoopDefs[0]))); }
      else if (Fn != null) { var f = Fn; Fn = (u, v) => x.Apply(f(u, v)); if (Src != null) { var s = Src.MakeNurbs(); s.Xf(x); Src = s; } }
      else Soup = Soup.Select(t => new Tri(x.Apply(t.A), x.Apply(t.B), x.Apply(t.C), t.S)).ToList();
      tris = null;
    }
    internal void Touch() => tris = null;

    internal override Interval Dm(int dir)
    {
      if (Fn != null) return dir == 0 ? new Interval(Us[0], Us[^1]) : new Interval(Vs[0], Vs[^1]);
      if (Soup != null) return new Interval(0, 1);
      var l = Poly(LoopDefs[0]).Select(Pl.Local).ToList();
      return dir == 0 ? new Interval(l.Min(p => p.X), l.Max(p => p.X)) : new Interval(l.Min(p => p.Y), l.Max(p => p.Y));
    }
    internal override Point3d Ev(double u, double v) => Fn != null ? Fn(u, v) : Soup != null ? (Soup.Count > 0 ? Soup[0].A : Point3d.Origin) : Pl.PointAt(u, v);
    public override bool ClosestPoint(Point3d testPoint, out double u, out double v)
    {
      u = v = 0;
      if (Soup != null) return false;
      if (IsPlanarFace) { var l = Pl.Local(testPoint); u = l.X; v = l.Y; return true; }
      Near(testPoint, out u, out v); return true;
    }
    // Nearest point of the face itself, with its parameters.
    internal Point3d Near(Point3d p, out double u, out double v)
    {
      u = v = 0;
      if (Fn != null)
      {
        double best = double.MaxValue; int bi = 0, bj = 0;
        for (int i = 0; i < Us.Length; i++) for (int j = 0; j < Vs.Length; j++) { double d = G(i, j).DistanceTo(p); if (d < best) { best = d; bi = i; bj = j; } }
        u = Us[bi]; v = Vs[bj];
        Refine(p, ref u, ref v, (Us[Math.Min(bi + 1, Us.Length - 1)] - Us[Math.Max(bi - 1, 0)]) / 2, (Vs[Math.Min(bj + 1, Vs.Length - 1)] - Vs[Math.Max(bj - 1, 0)]) / 2);
        return Fn(u, v);
      }
      if (Soup != null) return Soup.Select(t => TriNear(t, p)).OrderBy(q => q.DistanceTo(p)).FirstOrDefault();
      var l = Pl.Local(p); u = l.X; v = l.Y; var q2 = Pl.PointAt(u, v);
      var polys = LoopDefs.Select(Poly).ToList(); bool inside = false;
      foreach (var poly in polys)
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
          Point3d a = Pl.Local(poly[i]), b = Pl.Local(poly[j]);
          if ((a.Y > v) != (b.Y > v) && u < (b.X - a.X) * (v - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
        }
      if (inside) return q2;
      var near = polys.SelectMany(poly => poly.Select((a, i) => new Line(a, poly[(i + 1) % poly.Count]).ClosestPoint(p))).OrderBy(x => x.DistanceTo(p)).First();
      l = Pl.Local(near); u = l.X; v = l.Y; return near;
    }
    internal static Point3d TriNear(Tri t, Point3d p)
    {
      var n = t.Av.Unit; var q = p + n * -((p - t.A) * n);
      bool In(Point3d a, Point3d b) => Vector3d.CrossProduct(b - a, q - a) * n >= 0;
      if (In(t.A, t.B) && In(t.B, t.C) && In(t.C, t.A)) return q;
      return new[] { new Line(t.A, t.B).ClosestPoint(p), new Line(t.B, t.C).ClosestPoint(p), new Line(t.C, t.A).ClosestPoint(p) }.OrderBy(x => x.DistanceTo(p)).First();
    }
    public Vector3d NormalAt(double u, double v)
    {
      if (IsPlanarFace) return Normal;
      if (Soup != null) return Soup.Count > 0 ? (Rev ? -Soup[0].Av.Unit : Soup[0].Av.Unit) : Vector3d.ZAxis;
      return SurfaceCurvature.At(Fn, Dm(0), Dm(1), u, v, Rev).Normal;
    }
    public SurfaceCurvature CurvatureAt(double u, double v)
    {
      if (Fn == null) return new SurfaceCurvature { Normal = NormalAt(u, v), D1v = Pl.XAxis, D2v = Pl.YAxis };
      return SurfaceCurvature.At(Fn, Dm(0), Dm(1), u, v, Rev);
    }
    public BrepLoopList Loops { get { var l = new BrepLoopList(); foreach (var o in Oriented()) l.Add(new BrepLoop { LoopType = o.type, Face = this }); return l; } }
    public Brep DuplicateFace(bool duplicateMeshes) => new Brep(new List<BrepFace> { Copy() });
    internal override Brep MakeBrep() => DuplicateFace(false);
    internal override NurbsSurface MakeNurbs()
      => Src?.MakeNurbs() ?? NurbsSurface.FromGrid(this, Fn != null ? Math.Min(32, Us.Length - 1) : 1, Fn != null ? Math.Min(32, Vs.Length - 1) : 1);

    // Where a plane cuts the face: segments.
    internal List<Line> Section(Plane pl)
    {
      var r = new List<Line>();
      if (IsPlanarFace)
      {
        var dir = Vector3d.CrossProduct(Pl.ZAxis, pl.ZAxis); if (dir.Length < 1e-9) return r;
        var hits = new List<Point3d>();
        foreach (var poly in LoopDefs.Select(Poly))
          for (int i = 0; i < poly.Count; i++)
          {
            Point3d a = poly[i], b = poly[(i + 1) % poly.Count]; double da = pl.Dist(a), db = pl.Dist(b);
            if ((da < 0) != (db < 0)) hits.Add(Point3d.Lerp(a, b, da / (da - db)));
          }
        hits = hits.OrderBy(h => h.V * dir).ToList();
        for (int i = 0; i + 1 < hits.Count; i += 2) r.Add(new Line(hits[i], hits[i + 1]));
        return r;
      }
      foreach (var t in Tris())
      {
        var p = new[] { t.A, t.B, t.C }; var hit = new List<Point3d>();
        for (int i = 0; i < 3; i++) { double da = pl.Dist(p[i]), db = pl.Dist(p[(i + 1) % 3]); if ((da < 0) != (db < 0)) hit.Add(Point3d.Lerp(p[i], p[(i + 1) % 3], da / (da - db))); }
        if (hit.Count == 2) r.Add(new Line(hit[0], hit[1]));
      }
      return r;
    }
  }

  public partial class BrepEdge : Curve
  {
    internal Curve C; internal List<(int face, bool same)> Uses = new List<(int, bool)>(); internal List<Point3d> S;
    internal override Interval Dom => C.Dom;
    internal override Point3d Eval(double t) => C.Eval(t);
    internal override Vector3d D1(double t) => C.D1(t);
    internal override Vector3d D2(double t) => C.D2(t);
    internal override int Deg => C.Deg;
    internal override int Spans => C.Spans;
    internal override List<double> Params() => C.Params();
    internal override Curve Dup() => C.Dup();
    internal override Curve Rev() => C.Rev();
    internal override NurbsCurve ToNurbs() => C.ToNurbs();
    internal override IEnumerable<Point3d> PolyPoints() => C.PolyPoints();
    public override bool IsPolyline() => C.IsPolyline();
    public override bool IsClosed => C.IsClosed;
    public EdgeAdjacency Valence => Uses.Count == 0 ? EdgeAdjacency.None : Uses.Count == 1 ? EdgeAdjacency.Naked : Uses.Count == 2 ? EdgeAdjacency.Interior : EdgeAdjacency.NonManifold;
    public int[] AdjacentFaces() => Uses.Select(u => u.face).ToArray();
    public double Tolerance { get; internal set; }
    // The curve in the direction its first face runs it.
    internal Curve Used => Uses.Count > 0 && !Uses[0].same ? C.Rev() : C.Dup();
  }

  public enum EdgeAdjacency { None = 0, Naked = 1, Interior = 2, NonManifold = 3 }

  public partial class BrepFaceList
  {
    readonly Brep b;
    internal BrepFaceList(Brep brep) { b = brep; }
    public int Count => b.F.Count;
    public BrepFace this[int index] => b.F[index];
    // Straight pieces already make their own faces here.
    public bool SplitKinkyFaces(double kinkTolerance, bool compact) => true;
  }

  public partial class BrepEdgeList : IEnumerable<BrepEdge>
  {
    readonly Brep b;
    internal BrepEdgeList(Brep brep) { b = brep; }
    public int Count => b.E.Count;
    public BrepEdge this[int index] => b.E[index];
    public IEnumerator<BrepEdge> GetEnumerator() => b.E.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public partial class BrepLoopList : List<BrepLoop> { }
  public partial class BrepLoop
  {
    public BrepLoopType LoopType { get; internal set; }
    public BrepFace Face { get; internal set; }
  }
  public enum BrepLoopType { Unknown = 0, Outer = 1, Inner = 2, Slit = 3, CurveOnSurface = 4, PointOnSurface = 5 }

  public partial class Brep : GeometryBase
  {
    internal List<BrepFace> F = new List<BrepFace>(); internal List<BrepEdge> E = new List<BrepEdge>(); internal double Tol; internal bool SoupSolid;
    public Brep() { }
    internal Brep(IEnumerable<BrepFace> faces, double tol = 0) { F = faces.Where(f => f != null).ToList(); Tol = tol; Build(); }
    public BrepFaceList Faces => new BrepFaceList(this);
    public BrepEdgeList Edges => new BrepEdgeList(this);

    // Edges: every loop piece (split at kinks) matched with the pieces of other loops that lie on it.
    internal void Build()
    {
      E = new List<BrepEdge>();
      var bb = BoundingBox.Empty; foreach (var f in F) bb.Union(f.Box());
      double tol = Math.Max(Tol, 1e-7 * (1 + (bb.IsValid ? bb.Diagonal.Length : 0)));
      for (int i = 0; i < F.Count; i++)
      {
        F[i].Owner = this; F[i].Idx = i;
        foreach (var (_, loop) in F[i].Oriented())
          foreach (var piece in loop.SelectMany(Kinks))
          {
            BrepEdge hit = null; bool same = true; double dev = 0;
            foreach (var e in E) if (Match(e, piece, tol, out same, out dev)) { hit = e; break; }
            if (hit == null) { hit = new BrepEdge { C = piece, S = piece.Samples() }; same = true; E.Add(hit); }
            hit.Uses.Add((i, same)); hit.Tolerance = Math.Max(hit.Tolerance, dev);
          }
      }
    }
    static IEnumerable<Curve> Kinks(Curve c)
    {
      if (!(c is PolylineCurve || c is LineCurve) || !c.TryGetPolyline(out var pl) || pl.Count < 3) { yield return c; yield break; }
      var cur = new List<Point3d> { pl[0] };
      for (int i = 1; i < pl.Count; i++)
      {
        cur.Add(pl[i]);
        if (i + 1 < pl.Count && Vector3d.VectorAngle(pl[i] - pl[i - 1], pl[i + 1] - pl[i]) > 10 * Math.PI / 180)
        { yield return cur.Count == 2 ? new LineCurve(cur[0], cur[1]) : new PolylineCurve(cur); cur = new List<Point3d> { pl[i] }; }
      }
      yield return cur.Count == 2 ? new LineCurve(cur[0], cur[1]) : new PolylineCurve(cur);
    }
    static bool Match(BrepEdge e, Curve c, double tol, out bool same, out double dev)
    {
      same = true; dev = 0;
      Point3d es = e.C.PointAtStart, ee = e.C.PointAtEnd, cs = c.PointAtStart, ce = c.PointAtEnd;
      bool f = es.DistanceTo(cs) <= tol && ee.DistanceTo(ce) <= tol, r = es.DistanceTo(ce) <= tol && ee.DistanceTo(cs) <= tol;
      if (!f && !r) return false;
      var cd = c.Dom;
      foreach (double k in new[] { 0.25, 0.5, 0.75 })
      {
        var p = c.Eval(cd.ParameterAt(k)); double d = double.MaxValue;
        for (int i = 0; i + 1 < e.S.Count; i++) d = Math.Min(d, new Line(e.S[i], e.S[i + 1]).ClosestPoint(p).DistanceTo(p));
        if (d > tol) return false;
        dev = Math.Max(dev, d);
      }
      same = f && (!r || c.Eval(cd.ParameterAt(0.1)).DistanceTo(e.C.Eval(e.C.Dom.ParameterAt(0.1))) < c.Eval(cd.ParameterAt(0.1)).DistanceTo(e.C.Eval(e.C.Dom.ParameterAt(0.9))));
      return true;
    }
    bool HasSoup => F.Any(f => f.Soup != null);
    public bool IsSolid => F.Count > 0 && E.All(e => e.Uses.Count == 2) && (!HasSoup || SoupSolid);
    /// <summary>
    /// Volume is built from the face triangles, each adding a third of its corner position dotted
    /// with its area vector, so curved faces give a faceted value: a sphere built from its 96 by 48
    /// grid measures a little under the exact volume RhinoCommon reports.
    /// </summary>
    internal double SignedVolume => F.Sum(f => f.Tris().Sum(t => (t.A.V * t.Av) / 3));
    public BrepSolidOrientation SolidOrientation => !IsSolid ? BrepSolidOrientation.None : SignedVolume > 0 ? BrepSolidOrientation.Outward : BrepSolidOrientation.Inward;
    public Brep DuplicateBrep() => new Brep(F.Select(f => f.Copy()), Tol) { SoupSolid = SoupSolid };
    public void Flip() { foreach (var f in F) { f.Rev = !f.Rev; f.Touch(); } Build(); }
    public double GetVolume() => IsSolid ? SignedVolume : 0;
    public bool MakeValidForV2() => true;
    public override bool IsValid => F.Count > 0;
    internal override BoundingBox Box() { var b = BoundingBox.Empty; foreach (var f in F) b.Union(f.Box()); return b; }
    internal override void Xf(Transform x) { foreach (var f in F) f.Xf(x); if (x.Det3 < 0) foreach (var f in F) { f.Rev = !f.Rev; f.Touch(); } Build(); }

    // Faces turned to agree across shared edges, then a solid turned outward.
    internal Brep Orient()
    {
      var flip = new int[F.Count]; bool changed = false;
      for (int s = 0; s < F.Count; s++)
      {
        if (flip[s] != 0) continue; flip[s] = 1; var q = new Queue<int>(); q.Enqueue(s);
        while (q.Count > 0)
        {
          int f = q.Dequeue();
          foreach (var e in E.Where(e => e.Uses.Count == 2 && e.Uses.Any(u => u.face == f)))
          {
            var a = e.Uses[0].face == f ? e.Uses[0] : e.Uses[1]; var b = e.Uses[0].face == f ? e.Uses[1] : e.Uses[0];
            if (b.face == f || flip[b.face] != 0) continue;
            flip[b.face] = a.same == b.same ? -flip[f] : flip[f]; q.Enqueue(b.face);
          }
        }
      }
      for (int i = 0; i < F.Count; i++) if (flip[i] < 0) { F[i].Rev = !F[i].Rev; F[i].Touch(); changed = true; }
      if (changed) Build();
      if (IsSolid && SignedVolume < 0) Flip();
      return this;
    }
    internal static Brep Capped(List<BrepFace> faces, bool cap, double tol = 0)
    {
      var b = new Brep(faces, tol);
      if (cap) b = b.CapPlanarHoles(Math.Max(tol, 1e-6)) ?? b;
      return b.Orient();
    }
    internal static double[] GridParams(Curve c)
    {
      if (c is ArcCurve a) return Cylinder.Steps(0, a.Arc.Angle, Math.Max(8, (int)Math.Ceiling(Math.Abs(a.Arc.Angle) / (2 * Math.PI) * 128)));
      var p = c.Params(); return (p.Count > 400 ? p.Where((_, i) => i % 4 == 0 || i == p.Count - 1) : p).ToArray();
    }

    public Brep CapPlanarHoles(double tolerance)
    {
      double tol = Math.Max(tolerance, 1e-7 * (1 + Box().Diagonal.Length));
      var naked = E.Where(e => e.Uses.Count == 1).Select(e => e.Used.Rev()).ToList();
      var caps = new List<BrepFace>();
      foreach (var loop in Curve.Chains(naked, tol))
      {
        if (loop[0].PointAtStart.DistanceTo(loop[^1].PointAtEnd) > tol && !(loop.Count == 1 && loop[0].IsClosed)) continue;
        var poly = BrepFace.Poly(loop); if (poly.Count < 3) continue;
        var face = BrepFace.Planar(new List<List<Curve>> { loop });
        if (face != null && poly.All(p => Math.Abs(face.Pl.Dist(p)) <= tol * 10)) caps.Add(face);
      }
      if (caps.Count == 0) return null;
      var r = new Brep(F.Select(f => f.Copy()).Concat(caps), Math.Max(Tol, tolerance));
      return r.Orient();
    }
    /// <summary>
    /// The component index is always a face here; RhinoCommon can report an edge or a vertex when
    /// the nearest point lies on one.
    /// </summary>
    public bool ClosestPoint(Point3d testPoint, out Point3d closestPoint, out ComponentIndex ci, out double s, out double t, double maximumDistance, out Vector3d normal)
    {
      closestPoint = Point3d.Unset; ci = new ComponentIndex(ComponentIndexType.InvalidType, -1); s = t = 0; normal = Vector3d.Zero;
      double best = double.MaxValue;
      foreach (var f in F)
      {
        var q = f.Near(testPoint, out double u, out double v); double d = q.DistanceTo(testPoint);
        if (d < best) { best = d; closestPoint = q; s = u; t = v; ci = new ComponentIndex(ComponentIndexType.BrepFace, f.Idx); normal = f.NormalAt(u, v); }
      }
      return best < double.MaxValue && (maximumDistance <= 0 || best <= maximumDistance);
    }
    public Curve[] DuplicateNakedEdgeCurves(bool outer, bool inner)
      => outer || inner ? E.Where(e => e.Uses.Count == 1).Select(e => e.Used).ToArray() : new Curve[0];
    public int JoinNakedEdges(double tolerance)
    {
      int before = E.Count(e => e.Uses.Count == 1); Tol = Math.Max(Tol, tolerance); Build(); Orient();
      return (before - E.Count(e => e.Uses.Count == 1)) / 2;
    }
    public Brep[] GetConnectedComponents()
    {
      var root = Enumerable.Range(0, F.Count).ToArray();
      int Find(int i) => root[i] == i ? i : root[i] = Find(root[i]);
      foreach (var e in E) for (int k = 1; k < e.Uses.Count; k++) root[Find(e.Uses[k].face)] = Find(e.Uses[0].face);
      return Enumerable.Range(0, F.Count).GroupBy(Find).Select(g => new Brep(g.Select(i => F[i].Copy()), Tol) { SoupSolid = SoupSolid }).ToArray();
    }
    public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance)
    {
      var all = brepsToJoin?.Where(b => b != null).ToList(); if (all == null || all.Count == 0) return null;
      var j = new Brep(all.SelectMany(b => b.F.Select(f => f.Copy())), tolerance) { SoupSolid = all.All(b => b.SoupSolid) };
      return j.Orient().GetConnectedComponents().Select(c => c.Orient()).ToArray();
    }

    public static Brep CreateFromBox(BoundingBox box)
    {
      if (!box.IsValid) return null;
      Point3d a = box.Min, b = box.Max;
      Point3d P(int i, int j, int k) => new Point3d(i == 0 ? a.X : b.X, j == 0 ? a.Y : b.Y, k == 0 ? a.Z : b.Z);
      var quads = new[] { new[] { P(0, 0, 0), P(0, 1, 0), P(1, 1, 0), P(1, 0, 0) }, new[] { P(0, 0, 1), P(1, 0, 1), P(1, 1, 1), P(0, 1, 1) },
        new[] { P(0, 0, 0), P(1, 0, 0), P(1, 0, 1), P(0, 0, 1) }, new[] { P(1, 0, 0), P(1, 1, 0), P(1, 1, 1), P(1, 0, 1) },
        new[] { P(1, 1, 0), P(0, 1, 0), P(0, 1, 1), P(1, 1, 1) }, new[] { P(0, 1, 0), P(0, 0, 0), P(0, 0, 1), P(0, 1, 1) } };
      return new Brep(quads.Select(q => BrepFace.Polygon(q.ToList()))).Orient();
    }
    public static Brep CreateFromSphere(Sphere sphere)
    {
      if (!(sphere.Radius > 0)) return null;
      // RhinoCommon builds an exact spherical surface; here the face is a grid of 96 steps around
      // and 48 from pole to pole, so area, volume and sections follow those facets.
      return new Brep(new[] { BrepFace.Grid(sphere.At, Cylinder.Steps(0, 2 * Math.PI, 96), Cylinder.Steps(-Math.PI / 2, Math.PI / 2, 48)) }).Orient();
    }
    public static Brep CreateFromRevSurface(RevSurface surface, bool capStart, bool capEnd)
    {
      var b = surface?.MakeBrep(); if (b == null) return null;
      return (capStart || capEnd ? b.CapPlanarHoles(1e-6) ?? b : b).Orient();
    }
    public static Brep[] CreatePlanarBreps(Curve inputLoop, double tolerance)
    {
      // Plain: one planar face from a closed planar curve (its sampled polygon).
      if (inputLoop == null || !inputLoop.IsClosed && inputLoop.PointAtStart.DistanceTo(inputLoop.PointAtEnd) > tolerance || !inputLoop.IsPlanar(Math.Max(tolerance, 1e-9))) return null;
      var f = BrepFace.Planar(new List<List<Curve>> { new List<Curve> { inputLoop.Dup() } });
      return f == null ? null : new[] { new Brep(new[] { f }, tolerance) };
    }

    // ---- the CAD kernel's heavy operations, in plain form ----
    public static Brep[] CreateBooleanUnion(IEnumerable<Brep> breps, double tolerance)
    {
      // Plain: the inputs joined as one brep's faces.
      var all = breps?.Where(b => b != null).ToList(); if (all == null || all.Count == 0) return null;
      // RhinoCommon merges overlapping solids and drops what ends up inside; here the faces are
      // only pooled, with tolerance used just for edge matching, so overlapping inputs keep their
      // inner faces.
      return new[] { new Brep(all.SelectMany(b => b.F.Select(f => f.Copy())), tolerance) { SoupSolid = all.All(b => b.SoupSolid) }.Orient() };
    }
    /// <summary>
    /// RhinoCommon removes the second set's volume from the first; here the second set and the
    /// tolerance are not used.
    /// </summary>
    public static Brep[] CreateBooleanDifference(IEnumerable<Brep> firstSet, IEnumerable<Brep> secondSet, double tolerance)
      // Plain: copies of the first set.
      => firstSet?.Where(b => b != null).Select(b => b.DuplicateBrep()).ToArray();
    /// <summary>
    /// RhinoCommon keeps only the volume common to both breps; here only the second brep's bounding
    /// box is used, so the result matches only when the second brep fills that box.
    /// </summary>
    public static Brep[] CreateBooleanIntersection(Brep firstBrep, Brep secondBrep, double tolerance)
      // Plain: the first brep clipped to the common bounding box (cut faces capped).
      => firstBrep == null || secondBrep == null ? null : ClipBox(firstBrep, secondBrep.Box());
    public static Brep[] CreateBooleanIntersection(IEnumerable<Brep> firstSet, IEnumerable<Brep> secondSet, double tolerance)
    {
      // Plain: each of the first set clipped to the common bounding box.
      var box = BoundingBox.Empty; foreach (var b in secondSet ?? new Brep[0]) if (b != null) box.Union(b.Box());
      return firstSet?.Where(b => b != null).SelectMany(b => ClipBox(b, box) ?? new Brep[0]).ToArray();
    }
    static Brep[] ClipBox(Brep b, BoundingBox box)
    {
      var own = b.Box(); if (!box.IsValid) return new Brep[0];
      var r = b; var axes = new[] { Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis };
      foreach (var ax in axes)
      {
        double lo = box.Min.V * ax, hi = box.Max.V * ax;
        if (own.Max.V * ax <= lo || own.Min.V * ax >= hi) return new Brep[0];
        if (own.Max.V * ax > hi) r = Clip(r, new Plane(box.Max, ax));
        if (own.Min.V * ax < lo) r = Clip(r, new Plane(box.Min, -ax));
      }
      return new[] { r == b ? b.DuplicateBrep() : r };
    }
    // Keeps what lies behind the plane; the cut is closed by a fan of triangles on the plane.
    static Brep Clip(Brep b, Plane pl)
    {
      var faces = new List<BrepFace>(); var cut = new List<(Point3d exit, Point3d entry)>();
      foreach (var f in b.F)
      {
        var keep = new List<Tri>();
        foreach (var t in f.Tris())
        {
          var p = new[] { t.A, t.B, t.C }; var o = new List<Point3d>(); Point3d? exit = null, entry = null;
          for (int i = 0; i < 3; i++)
          {
            Point3d a = p[i], c = p[(i + 1) % 3]; double da = pl.Dist(a), dc = pl.Dist(c);
            if (da <= 0) o.Add(a);
            if ((da <= 0) != (dc <= 0))
            {
              var x = Point3d.Lerp(a, c, da / (da - dc)); o.Add(x);
              if (da <= 0) exit = x; else entry = x;
            }
          }
          for (int i = 1; i + 1 < o.Count; i++) keep.Add(new Tri(o[0], o[i], o[i + 1], t.S));
          if (exit.HasValue && entry.HasValue) cut.Add((exit.Value, entry.Value));
        }
        if (keep.Count > 0) faces.Add(new BrepFace { Soup = keep });
      }
      if (cut.Count > 0)
      {
        double x = 0, y = 0, z = 0; foreach (var c in cut) { x += c.exit.X; y += c.exit.Y; z += c.exit.Z; }
        var m = new Point3d(x / cut.Count, y / cut.Count, z / cut.Count);
        faces.Add(new BrepFace { Soup = cut.Select(c => { var t = new Tri(m, c.entry, c.exit, 1); t.S = t.Av * pl.ZAxis < 0 ? -1 : 1; return t; }).ToList() });
      }
      return new Brep(faces) { SoupSolid = b.IsSolid };
    }
    public static Curve[] CreateContourCurves(Brep brepToContour, Plane sectionPlane)
    {
      // Plain: the planar section of the faces, as joined polylines.
      if (brepToContour == null) return null;
      var segs = brepToContour.F.SelectMany(f => f.Section(sectionPlane)).Where(l => l.Length > 1e-12).Select(l => (Curve)new LineCurve(l.From, l.To));
      return Curve.JoinCurves(segs, 1e-6 * (1 + brepToContour.Box().Diagonal.Length));
    }
    public static Brep[] CreateDevelopableLoft(Curve crv0, Curve crv1, bool reverse0, bool reverse1, int density)
    {
      // Plain: straight rulings between matching points of the two curves.
      if (crv0 == null || crv1 == null) return null;
      Curve a = reverse0 ? crv0.Rev() : crv0, b = reverse1 ? crv1.Rev() : crv1;
      return new[] { Loft(new List<Curve> { a, b }, Math.Max(2, density), false) };
    }
    /// <summary>
    /// RhinoCommon rounds or chamfers the given edges; here the edge indices, radii, blend type,
    /// rail type and tolerance are not used.
    /// </summary>
    public static Brep[] CreateFilletEdges(Brep brep, IEnumerable<int> edgeIndices, IEnumerable<double> startRadii, IEnumerable<double> endRadii, BlendType blendType, RailType railType, double tolerance)
      // Plain: a copy of the input.
      => brep == null ? null : new[] { brep.DuplicateBrep() };
    /// <summary>
    /// Unlike RhinoCommon, where they shape the loft, start, end and loftType are not used here;
    /// closed adds the first section again as the last row.
    /// </summary>
    public static Brep[] CreateFromLoft(IEnumerable<Curve> curves, Point3d start, Point3d end, LoftType loftType, bool closed)
    {
      // Plain: faces between consecutive sections sampled at matching points.
      var c = curves?.Where(x => x != null).ToList(); if (c == null || c.Count < 2) return null;
      return new[] { Loft(c, 64, closed) };
    }
    // A grid face through n+1 matching points on each section (their corners when all are polylines of one size).
    static Brep Loft(List<Curve> secs, int n, bool closed)
    {
      var rows = secs.Select(s => s.TryGetPolyline(out var pl) && secs.All(o => o.TryGetPolyline(out var q) && q.Count == pl.Count) ? pl.ToList()
        : Cylinder.Steps(0, 1, n).Select(k => s.Eval(s.Dom.ParameterAt(k))).ToList()).ToList();
      if (closed) rows.Add(rows[0]);
      return Sheet(rows);
    }
    // A face through rows of points (bilinear between them).
    internal static Brep Sheet(List<List<Point3d>> rows)
    {
      int nu = rows[0].Count - 1, nv = rows.Count - 1;
      Point3d Fn(double u, double v)
      {
        int i = Math.Min(nu - 1, (int)Math.Floor(u)), j = Math.Min(nv - 1, (int)Math.Floor(v)); double s = u - i, t = v - j;
        var a = Point3d.Lerp(rows[j][i], rows[j][i + 1], s); var b = Point3d.Lerp(rows[j + 1][i], rows[j + 1][i + 1], s);
        return Point3d.Lerp(a, b, t);
      }
      return new Brep(new[] { BrepFace.Grid(Fn, Cylinder.Steps(0, nu, nu), Cylinder.Steps(0, nv, nv)) });
    }
    public static Brep[] CreateFromSweep(Curve rail, Curve shape, bool closed, double tolerance)
    {
      // Plain: the profile moved along the rail's sampled points (turned with its tangent), joined by quads.
      if (rail == null || shape == null) return null;
      var ts = GridParams(rail); var prof = GridParams(shape).Select(shape.Eval).ToList(); var t0 = rail.TangentAt(ts[0]); var p0 = rail.Eval(ts[0]);
      var rows = ts.Select(t => { var x = Turn(t0, rail.TangentAt(t), rail.Eval(t)) * Rhino.Geometry.Transform.Translation(rail.Eval(t) - p0); return prof.Select(p => x.Apply(p)).ToList(); }).ToList();
      return new[] { Sheet(rows) };
    }
    // The turn taking direction a to direction b about point c.
    static Transform Turn(Vector3d a, Vector3d b, Point3d c)
    {
      var ax = Vector3d.CrossProduct(a, b);
      return ax.Length < 1e-12 ? Rhino.Geometry.Transform.Identity : Rhino.Geometry.Transform.Rotation(Vector3d.VectorAngle(a, b), ax, c);
    }
    /// <summary>
    /// RhinoCommon fits a surface through the given curves and points; here the surface is flat at
    /// the box's middle height, so inputs above or below it do not lie on it, and tolerance is
    /// unused.
    /// </summary>
    public static Brep CreatePatch(IEnumerable<GeometryBase> geometry, int uSpans, int vSpans, double tolerance)
    {
      // Plain: a flat grid over the inputs' bounding box, at its middle height.
      var box = BoundingBox.Empty; foreach (var g in geometry ?? new GeometryBase[0]) if (g != null) box.Union(g.GetBoundingBox(true));
      if (!box.IsValid) return null;
      int nu = Math.Max(1, uSpans), nv = Math.Max(1, vSpans); double z = box.Center.Z;
      var rows = Enumerable.Range(0, nv + 1).Select(j => Enumerable.Range(0, nu + 1).Select(i => new Point3d(box.Min.X + box.Diagonal.X * i / nu, box.Min.Y + box.Diagonal.Y * j / nv, z)).ToList()).ToList();
      return Sheet(rows);
    }
    /// <summary>
    /// RhinoCommon builds a round tube, with rounded caps for PipeCapMode.Round; here the tube is a
    /// 32-sided polygon, Round gives the same flat caps as Flat, a closed rail gets no caps, and
    /// localBlending, fitRail and the angle tolerance are unused.
    /// </summary>
    public static Brep[] CreatePipe(Curve rail, double radius, bool localBlending, PipeCapMode cap, bool fitRail, double absoluteTolerance, double angleToleranceRadians)
    {
      // Plain: a 32-sided polygon tube around the rail's sampled points, flat caps when capped.
      if (rail == null || !(radius > 0)) return null;
      var ts = GridParams(rail); var rows = new List<List<Point3d>>(); var t = rail.TangentAt(ts[0]); var x = t.Perp;
      foreach (double s in ts)
      {
        var tn = rail.TangentAt(s); x = (x - tn * (x * tn)).Unit; if (x.IsTiny()) x = tn.Perp;
        var y = Vector3d.CrossProduct(tn, x); var c = rail.Eval(s);
        rows.Add(Enumerable.Range(0, 33).Select(k => c + (x * Math.Cos(2 * Math.PI * k / 32) + y * Math.Sin(2 * Math.PI * k / 32)) * radius).ToList());
      }
      var b = Sheet(rows.Select(r => r).ToList());
      var faces = b.F; return new[] { Capped(faces, cap != PipeCapMode.None && !rail.IsClosed, absoluteTolerance) };
    }
    /// <summary>
    /// RhinoCommon offsets the remaining faces by distance to give a wall of that thickness; here
    /// distance and tolerance are unused and the result is the open brep left after dropping the
    /// faces, with indices that match no face ignored.
    /// </summary>
    public static Brep[] CreateShell(Brep brep, IEnumerable<int> facesToRemove, double distance, double tolerance)
    {
      // Plain: the brep with the removed faces dropped.
      if (brep == null) return null;
      var drop = new HashSet<int>(facesToRemove ?? new int[0]);
      return new[] { new Brep(brep.F.Where((f, i) => !drop.Contains(i)).Select(f => f.Copy()), brep.Tol) };
    }
  }

  public enum BrepSolidOrientation { None = 0, Outward = 1, Inward = -1, Unknown = 2 }
  public enum BlendType { Chamfer = 0, Fillet = 1, Blend = 2 }
  public enum RailType { DistanceFromEdge = 0, RollingBall = 1, DistanceBetweenRails = 2 }
  public enum PipeCapMode { None = 0, Flat = 1, Round = 2 }
  public enum LoftType { Normal = 0, Loose = 1, Tight = 2, Straight = 3, Developable = 4, Uniform = 5 }
}
