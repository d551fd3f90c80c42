// Stands in for Rhino (RhinoCommon): geometry base and curves (line, polyline, arc, NURBS, polycurve) with their own maths.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
  public partial class GeometryBase
  {
    /// <summary>
    /// The accurate flag is ignored in this stub: the box always comes from Box(), which for a
    /// curve means a box around sampled points. In RhinoCommon, passing false may give a looser but
    /// faster box.
    /// </summary>
    public BoundingBox GetBoundingBox(bool accurate) => Box();
    public bool Transform(Transform xform) { Xf(xform); return true; }
    /// <summary>
    /// Every geometry counts as valid here unless a subclass overrides this. RhinoCommon instead
    /// checks the object's actual data.
    /// </summary>
    public virtual bool IsValid => true;
    internal virtual BoundingBox Box() => BoundingBox.Empty;
    internal virtual void Xf(Transform x) { }
  }

  public partial class Curve : GeometryBase
  {
    // What each kind of curve supplies.
    internal virtual Interval Dom => new Interval(0, 1);
    internal virtual Point3d Eval(double t) => Point3d.Origin;
    internal virtual int Deg => 1;
    internal virtual int Spans => 1;
    internal virtual Curve Dup() => this;
    internal virtual Curve Rev() => this;
    internal virtual NurbsCurve ToNurbs() => null;
    // Parameters at which sampling catches every kink (and enough in between).
    internal virtual List<double> Params() { var d = Dom; return Cylinder.Steps(d.T0, d.T1, 64).ToList(); }
    internal virtual Vector3d D1(double t)
    {
      var d = Dom; double h = Math.Max(1e-9, d.Length * 1e-6), a = Math.Max(d.T0, t - h), b = Math.Min(d.T1, t + h);
      return (Eval(b) - Eval(a)) / (b - a);
    }
    internal virtual Vector3d D2(double t)
    {
      var d = Dom; double h = Math.Max(1e-7, d.Length * 1e-4), m = Math.Max(d.T0 + h, Math.Min(d.T1 - h, t));
      return (Eval(m + h).V - 2 * Eval(m).V + Eval(m - h).V) / (h * h);
    }

    public Interval Domain => Dom;
    public virtual bool IsClosed => !(this is LineCurve) && PointAtStart.DistanceTo(PointAtEnd) <= 1e-10 * Math.Max(1, Box().Diagonal.Length);
    public int Degree => Deg;
    public int SpanCount => Spans;
    public Point3d PointAtStart => Eval(Dom.T0);
    public Point3d PointAtEnd => Eval(Dom.T1);
    public double GetLength()
    {
      // Gauss-Legendre (5 points) over every sampled interval.
      double[] x = { -0.9061798459, -0.5384693101, 0, 0.5384693101, 0.9061798459 }, w = { 0.2369268851, 0.4786286705, 0.5688888889, 0.4786286705, 0.2369268851 };
      var ps = Params(); double len = 0;
      for (int i = 1; i < ps.Count; i++)
      {
        double a = ps[i - 1], b = ps[i], h = (b - a) / 2;
        for (int k = 0; k < 5; k++) len += w[k] * h * D1(a + h + h * x[k]).Length;
      }
      return len;
    }
    public Point3d PointAt(double t) => Eval(t);
    public Vector3d TangentAt(double t) => D1(t).Unit;
    public Vector3d CurvatureAt(double t)
    {
      Vector3d d1 = D1(t), d2 = D2(t); double l2 = d1 * d1;
      if (l2 < 1e-24) return Vector3d.Zero;
      return (d2 - d1 * ((d2 * d1) / l2)) / l2;
    }
    public bool ClosestPoint(Point3d testPoint, out double t)
    {
      var ps = Params(); var fine = new List<double>();
      for (int i = 0; i < ps.Count; i++) { fine.Add(ps[i]); if (i + 1 < ps.Count) for (int k = 1; k < 4; k++) fine.Add(ps[i] + (ps[i + 1] - ps[i]) * k / 4); }
      int best = 0; double bd = double.MaxValue;
      for (int i = 0; i < fine.Count; i++) { double d = Eval(fine[i]).DistanceTo(testPoint); if (d < bd) { bd = d; best = i; } }
      double lo = fine[Math.Max(0, best - 1)], hi = fine[Math.Min(fine.Count - 1, best + 1)];
      for (int it = 0; it < 80; it++)
      {
        double m1 = lo + (hi - lo) * 0.382, m2 = lo + (hi - lo) * 0.618;
        if (Eval(m1).DistanceTo(testPoint) < Eval(m2).DistanceTo(testPoint)) hi = m2; else lo = m1;
      }
      t = 0.5 * (lo + hi);
      if (Eval(fine[best]).DistanceTo(testPoint) < Eval(t).DistanceTo(testPoint)) t = fine[best];
      return true;
    }
    public bool IsPlanar(double tolerance) => IsLinear(tolerance) || TryGetPlane(out _, tolerance);
    public bool TryGetPlane(out Plane plane, double tolerance)
    {
      var pts = Samples(); plane = Plane.WorldXY;
      var n = Newell(pts);
      if (n.Length <= 1e-12 * Math.Max(1, Box().Diagonal.Length * Box().Diagonal.Length))
      {
        // A straight curve: the plane through it closest to a world plane.
        var d = (PointAtEnd - PointAtStart).Unit; if (d.IsTiny()) return false;
        var z = Math.Abs(d.Z) < 0.9 ? Vector3d.ZAxis : Vector3d.XAxis;
        n = z - d * (z * d);
      }
      var o = Centre(pts);
      plane = new Plane(o, n);
      if (Math.Abs(n.Z) > 0.999 && n.Z * plane.ZAxis.Z > 0) plane = new Plane { Origin = o, XAxis = Vector3d.XAxis * Math.Sign(n.Z), YAxis = Vector3d.YAxis, ZAxis = Vector3d.ZAxis * Math.Sign(n.Z) };
      foreach (var p in pts) if (Math.Abs(plane.Dist(p)) > tolerance) return false;
      return true;
    }
    public NurbsCurve ToNurbsCurve() => ToNurbs();
    public bool MakeClosed(double tolerance)
    {
      if (IsClosed) return true;
      double gap = PointAtStart.DistanceTo(PointAtEnd);
      if (tolerance > 0 && gap > tolerance) return false;
      return MoveEnd(PointAtStart);
    }
    internal virtual bool MoveEnd(Point3d p) => false;
    public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance)
      => inputCurves == null ? null : Chains(inputCurves.Where(c => c != null).Select(c => c.Dup()), joinTolerance).Select(ch => Chain(ch, joinTolerance)).ToArray();
    // Curves put end to end (reversed where needed), one list per chain.
    internal static List<List<Curve>> Chains(IEnumerable<Curve> curves, double tol)
    {
      var left = curves.ToList(); var output = new List<List<Curve>>();
      while (left.Count > 0)
      {
        var chain = new List<Curve> { left[0] }; left.RemoveAt(0);
        for (bool grew = true; grew && !Closes(chain, tol);)
        {
          grew = false;
          for (int i = 0; i < left.Count && !grew; i++)
          {
            Point3d s = chain[0].PointAtStart, e = chain[^1].PointAtEnd; var c = left[i];
            if (c.PointAtStart.DistanceTo(e) <= tol) { chain.Add(c); grew = true; }
            else if (c.PointAtEnd.DistanceTo(e) <= tol) { chain.Add(c.Rev()); grew = true; }
            else if (c.PointAtEnd.DistanceTo(s) <= tol) { chain.Insert(0, c); grew = true; }
            else if (c.PointAtStart.DistanceTo(s) <= tol) { chain.Insert(0, c.Rev()); grew = true; }
            if (grew) left.RemoveAt(i);
          }
        }
        output.Add(chain);
      }
      return output;
    }
    static bool Closes(List<Curve> chain, double tol) => chain.Count > 1 && chain[0].PointAtStart.DistanceTo(chain[^1].PointAtEnd) <= tol || chain.Count == 1 && chain[0].IsClosed;
    // One curve from a chain: a polyline when every piece is straight, else a polycurve.
    static Curve Chain(List<Curve> chain, double tol)
    {
      if (chain.Count == 1) return chain[0];
      Curve c;
      if (chain.All(x => x.IsPolyline()))
      {
        var pts = new List<Point3d>();
        foreach (var x in chain) { x.TryGetPolyline(out var pl); pts.AddRange(pts.Count == 0 ? pl : pl.Skip(1)); }
        c = new PolylineCurve(pts);
      }
      else c = new PolyCurve(chain);
      if (!c.IsClosed && c.PointAtStart.DistanceTo(c.PointAtEnd) <= tol && chain.Count > 1) c.MoveEnd(c.PointAtStart);
      return c;
    }
    public static Curve CreateControlPointCurve(IEnumerable<Point3d> points, int degree)
    {
      var p = points?.ToList();
      if (p == null || p.Count < 2 || degree < 1) return null;
      return NurbsCurve.Clamped(p, Math.Min(degree, p.Count - 1));
    }
    public static Curve CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree) => CreateInterpolatedCurve(points, degree, CurveKnotStyle.Chord);
    public static Curve CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree, CurveKnotStyle knots)
    {
      var p = points?.ToList();
      if (p == null || p.Count < 2 || degree < 1) return null;
      // Periodic styles close the curve through its first point.
      if ((int)knots >= 3 && p[0].DistanceTo(p[^1]) > 1e-12 && p.Count > 2) p.Add(p[0]);
      // The ChordSquareRoot styles are spaced by plain chord length in this stub, unlike
      // RhinoCommon, which uses square roots of the chord lengths. The periodic styles give a
      // clamped curve that ends back at the first point, not a truly periodic curve as RhinoCommon
      // builds.
      return NurbsCurve.Interpolate(p, Math.Min(degree, p.Count - 1), knots == CurveKnotStyle.Uniform || knots == CurveKnotStyle.UniformPeriodic);
    }

    public bool TryGetCircle(out Circle circle, double tolerance)
    {
      circle = default;
      if (this is ArcCurve ac) { if (!ac.Arc.IsCircle) return false; circle = new Circle(ac.Arc.Plane, ac.Arc.Radius); return true; }
      if (!IsClosed || !FitArc(tolerance, out var a)) return false;
      circle = new Circle(a.Plane, a.Radius); return true;
    }
    public bool TryGetArc(out Arc arc, double tolerance)
    {
      arc = default;
      if (this is ArcCurve ac) { arc = ac.Arc; return true; }
      if (!FitArc(tolerance, out arc)) return false;
      if (IsClosed) arc.Angle = 2 * Math.PI;
      return true;
    }
    // Circle through three spread points, checked against every sample.
    bool FitArc(double tol, out Arc arc)
    {
      var d = Dom; arc = new Arc(Eval(d.T0), Eval(d.ParameterAt(1 / 3.0)), Eval(d.ParameterAt(2 / 3.0)));
      if (!(arc.Radius > 0) || IsLinear(tol)) return false;
      var a = arc; var pts = Samples();
      if (!pts.All(p => Math.Abs(p.DistanceTo(a.Center) - a.Radius) <= tol && Math.Abs(a.Plane.Dist(p)) <= tol)) return false;
      if (!IsClosed) arc = new Arc(PointAtStart, Eval(d.Mid), PointAtEnd);
      return true;
    }
    public bool TryGetEllipse(out Ellipse ellipse, double tolerance)
    {
      ellipse = default;
      if (TryGetCircle(out var c, tolerance)) { ellipse = new Ellipse(c.Plane, c.Radius, c.Radius); return true; }
      if (!IsClosed || !TryGetPlane(out var pl, tolerance)) return false;
      var pts = Samples(); var amp = AreaMassProperties.Compute(this);
      if (amp == null) return false;
      var o = amp.Centroid; var far = pts.OrderByDescending(p => p.DistanceTo(o)).First();
      double r1 = far.DistanceTo(o), r2 = pts.Min(p => p.DistanceTo(o));
      if (r2 <= 0) return false;
      var x = (far - o).Unit; var ep = new Plane { Origin = o, XAxis = x, YAxis = Vector3d.CrossProduct(pl.ZAxis, x), ZAxis = pl.ZAxis };
      foreach (var p in pts)
      {
        var l = ep.Local(p); double q = Math.Sqrt(l.X * l.X / (r1 * r1) + l.Y * l.Y / (r2 * r2));
        if (Math.Abs(q - 1) * r2 > tolerance) return false;
      }
      ellipse = new Ellipse(ep, r1, r2); return true;
    }
    public bool TryGetPolyline(out Polyline polyline)
    {
      polyline = null;
      if (!IsPolyline()) return false;
      polyline = new Polyline();
      foreach (var p in PolyPoints()) if (polyline.Count == 0 || polyline[^1].DistanceTo(p) > 0) polyline.Add(p);
      return true;
    }
    internal virtual IEnumerable<Point3d> PolyPoints() => new[] { PointAtStart, PointAtEnd };
    public bool IsLinear(double tolerance)
    {
      var ln = new Line(PointAtStart, PointAtEnd);
      if (ln.Length <= tolerance) return false;
      return Samples().All(p => ln.ClosestPoint(p).DistanceTo(p) <= tolerance);
    }
    public virtual bool IsPolyline() => Deg == 1;

    internal List<Point3d> Samples() => Params().Select(Eval).ToList();
    internal static Vector3d Newell(List<Point3d> p)
    {
      var n = Vector3d.Zero;
      for (int i = 0; i < p.Count; i++) { var a = p[i]; var b = p[(i + 1) % p.Count]; n += new Vector3d((a.Y - b.Y) * (a.Z + b.Z), (a.Z - b.Z) * (a.X + b.X), (a.X - b.X) * (a.Y + b.Y)); }
      return n * 0.5;
    }
    static Point3d Centre(List<Point3d> p) { double x = 0, y = 0, z = 0; foreach (var q in p) { x += q.X; y += q.Y; z += q.Z; } return new Point3d(x / p.Count, y / p.Count, z / p.Count); }
    internal override BoundingBox Box() => BoundingBox.Of(Samples());
  }

  public enum CurveKnotStyle { Uniform = 0, Chord = 1, ChordSquareRoot = 2, UniformPeriodic = 3, ChordPeriodic = 4, ChordSquareRootPeriodic = 5 }

  public partial class LineCurve : Curve
  {
    public LineCurve(Point3d from, Point3d to) { Line = new Line(from, to); }
    public Line Line { get; set; }
    internal override Interval Dom => new Interval(0, Math.Max(Line.Length, 1e-300));
    internal override Point3d Eval(double t) => Line.PointAt(t / Dom.T1);
    internal override Vector3d D1(double t) => Line.Direction / Dom.T1;
    internal override Vector3d D2(double t) => Vector3d.Zero;
    internal override List<double> Params() => new List<double> { 0, Dom.T1 };
    internal override Curve Dup() => new LineCurve(Line.From, Line.To);
    internal override Curve Rev() => new LineCurve(Line.To, Line.From);
    internal override void Xf(Transform x) => Line = new Line(x.Apply(Line.From), x.Apply(Line.To));
    internal override NurbsCurve ToNurbs() => NurbsCurve.Clamped(new List<Point3d> { Line.From, Line.To }, 1);
  }

  public partial class PolylineCurve : Curve
  {
    internal List<Point3d> Pts;
    public PolylineCurve(IEnumerable<Point3d> points) { Pts = points.ToList(); }
    public Point3d Point(int index) => Pts[index];
    internal override Interval Dom => new Interval(0, Math.Max(1, Pts.Count - 1));
    internal override Point3d Eval(double t)
    {
      if (Pts.Count == 1) return Pts[0];
      int i = Math.Max(0, Math.Min(Pts.Count - 2, (int)Math.Floor(t)));
      return Point3d.Lerp(Pts[i], Pts[i + 1], t - i);
    }
    internal override Vector3d D1(double t)
    {
      if (Pts.Count < 2) return Vector3d.Zero;
      int i = Math.Max(0, Math.Min(Pts.Count - 2, (int)Math.Floor(t)));
      return Pts[i + 1] - Pts[i];
    }
    internal override Vector3d D2(double t) => Vector3d.Zero;
    internal override int Spans => Math.Max(1, Pts.Count - 1);
    internal override List<double> Params() => Enumerable.Range(0, Math.Max(2, Pts.Count)).Select(i => (double)i).ToList();
    internal override Curve Dup() => new PolylineCurve(Pts);
    internal override Curve Rev() { var p = new List<Point3d>(Pts); p.Reverse(); return new PolylineCurve(p); }
    internal override void Xf(Transform x) { for (int i = 0; i < Pts.Count; i++) Pts[i] = x.Apply(Pts[i]); }
    internal override bool MoveEnd(Point3d p) { if (Pts.Count < 3) return false; Pts[^1] = p; return true; }
    public override bool IsClosed => Pts.Count > 3 && Pts[0].DistanceTo(Pts[^1]) <= 1e-10 * Math.Max(1, Box().Diagonal.Length);
    internal override IEnumerable<Point3d> PolyPoints() => Pts;
    internal override NurbsCurve ToNurbs() => Pts.Count < 2 ? null : NurbsCurve.Clamped(Pts, 1);
    public override bool IsValid => Pts.Count >= 2;
  }

  public partial class ArcCurve : Curve
  {
    public ArcCurve(Arc arc) { Arc = arc; }
    public ArcCurve(Circle circle) { Arc = new Arc(circle.Plane, circle.Radius, 2 * Math.PI); }
    public Arc Arc { get; set; }
    public double Radius => Arc.Radius;
    internal override Interval Dom => new Interval(0, Arc.Angle);
    internal override Point3d Eval(double t) => Arc.PointAt(t);
    internal override Vector3d D1(double t) { var p = Arc.Plane; return (p.XAxis * -Math.Sin(t) + p.YAxis * Math.Cos(t)) * Arc.Radius; }
    internal override Vector3d D2(double t) => Arc.Center - Arc.PointAt(t);
    internal override int Deg => 2;
    internal override int Spans => ToNurbs().Spans;
    internal override List<double> Params() => Cylinder.Steps(0, Arc.Angle, Math.Max(8, (int)Math.Ceiling(Math.Abs(Arc.Angle) / (2 * Math.PI) * 1024))).ToList();
    public override bool IsClosed => Arc.IsCircle;
    internal override Curve Dup() => new ArcCurve(Arc);
    internal override Curve Rev()
    {
      var a = Arc; var p = a.Plane; var e = (a.EndPoint - a.Center).Unit;
      return new ArcCurve(new Arc(new Plane { Origin = p.Origin, XAxis = e, YAxis = Vector3d.CrossProduct(-p.ZAxis, e), ZAxis = -p.ZAxis }, a.Radius, a.Angle));
    }
    internal override void Xf(Transform x)
    {
      var a = Arc; var s = x.Apply(a.Plane.XAxis).Length; var pl = a.Plane.Xf(x);
      if (x.Det3 < 0) pl = new Plane { Origin = pl.Origin, XAxis = pl.XAxis, YAxis = -pl.YAxis, ZAxis = -pl.ZAxis };
      Arc = new Arc(pl, a.Radius * s, a.Angle);
    }
    internal override BoundingBox Box()
    {
      var a = Arc; var b = BoundingBox.Empty; b.Union(a.StartPoint); b.Union(a.EndPoint);
      Vector3d x = a.Plane.XAxis, y = a.Plane.YAxis;
      // Extremes along each world axis, where they fall inside the arc.
      foreach (var (cx, cy) in new[] { (x.X, y.X), (x.Y, y.Y), (x.Z, y.Z) })
        foreach (double t0 in new[] { Math.Atan2(cy, cx), Math.Atan2(cy, cx) + Math.PI })
        {
          double t = t0; while (t < 0) t += 2 * Math.PI; while (t > 2 * Math.PI) t -= 2 * Math.PI;
          if (t <= a.Angle + 1e-12) b.Union(a.PointAt(t));
        }
      return b;
    }
    // Exact rational form: one quadratic piece per quarter turn (or less).
    internal override NurbsCurve ToNurbs()
    {
      var a = Arc; int n = Math.Max(1, (int)Math.Ceiling(Math.Abs(a.Angle) / (Math.PI / 2) - 1e-9)); double d = a.Angle / n, w = Math.Cos(d / 2);
      var pts = new List<Point3d> { a.PointAt(0) }; var ws = new List<double> { 1 }; var k = new List<double> { 0, 0, 0 };
      for (int i = 1; i <= n; i++)
      {
        double m = (i - 0.5) * d; var p = a.Plane;
        pts.Add(p.Origin + (p.XAxis * Math.Cos(m) + p.YAxis * Math.Sin(m)) * (a.Radius / w)); ws.Add(w);
        pts.Add(a.PointAt(i * d)); ws.Add(1);
        k.Add(i * d); k.Add(i * d);
      }
      k.Add(a.Angle);
      return new NurbsCurve(2, pts, ws, k.ToArray());
    }
  }

  public partial class NurbsCurve : Curve
  {
    internal int P; internal List<Point3d> Cv; internal List<double> W; internal double[] K;
    internal NurbsCurve(int degree, List<Point3d> cv, List<double> w, double[] knots)
    {
      P = degree; Cv = cv; W = w ?? cv.Select(_ => 1.0).ToList(); K = knots; Points = new NurbsCurvePointList(this);
    }
    internal static NurbsCurve Clamped(List<Point3d> cv, int p)
    {
      int n = cv.Count; var k = new double[n + p + 1];
      for (int i = 0; i < k.Length; i++) k[i] = Math.Max(0, Math.Min(n - p, i - p));
      return new NurbsCurve(p, new List<Point3d>(cv), null, k);
    }
    // Global interpolation (chord-length or uniform parameters, averaged knots).
    internal static NurbsCurve Interpolate(List<Point3d> q, int p, bool uniform)
    {
      int n = q.Count; var u = new double[n];
      for (int i = 1; i < n; i++) u[i] = u[i - 1] + (uniform ? 1 : Math.Max(1e-12, q[i].DistanceTo(q[i - 1])));
      double L = u[n - 1]; for (int i = 0; i < n; i++) u[i] /= L;
      var k = new double[n + p + 1];
      for (int i = 0; i < k.Length; i++) k[i] = i <= p ? 0 : i >= n ? 1 : Enumerable.Range(i - p, p).Average(j => u[j]);
      var m = new double[n, n];
      for (int r = 0; r < n; r++) { var b = Basis(k, p, n, u[r]); for (int c = 0; c < n; c++) m[r, c] = b[c]; }
      var x = Solve(m, q.Select(a => a.X).ToArray()); var y = Solve(m, q.Select(a => a.Y).ToArray()); var z = Solve(m, q.Select(a => a.Z).ToArray());
      if (x == null) return Clamped(q, 1);
      for (int i = 0; i < k.Length; i++) k[i] *= L;
      return new NurbsCurve(p, Enumerable.Range(0, n).Select(i => new Point3d(x[i], y[i], z[i])).ToList(), null, k);
    }
    static double[] Solve(double[,] a0, double[] b0)
    {
      int n = b0.Length; var a = (double[,])a0.Clone(); var b = (double[])b0.Clone();
      for (int c = 0; c < n; c++)
      {
        int piv = c; for (int r = c + 1; r < n; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[piv, c])) piv = r;
        if (Math.Abs(a[piv, c]) < 1e-14) return null;
        for (int j = 0; j < n; j++) (a[c, j], a[piv, j]) = (a[piv, j], a[c, j]); (b[c], b[piv]) = (b[piv], b[c]);
        for (int r = 0; r < n; r++)
        {
          if (r == c) continue; double f = a[r, c] / a[c, c]; if (f == 0) continue;
          for (int j = c; j < n; j++) a[r, j] -= f * a[c, j]; b[r] -= f * b[c];
        }
      }
      for (int i = 0; i < n; i++) b[i] /= a[i, i];
      return b;
    }
    // All n basis functions of degree p at t (Cox-de Boor).
    internal static double[] Basis(double[] k, int p, int n, double t)
    {
      t = Math.Max(k[p], Math.Min(k[n], t));
      int span = p; while (span < n - 1 && t >= k[span + 1]) span++;
      var N = new double[k.Length - 1]; N[span] = 1;
      for (int d = 1; d <= p; d++)
        for (int i = 0; i + d < k.Length - 1; i++)
        {
          double a = k[i + d] - k[i], b = k[i + d + 1] - k[i + 1];
          N[i] = (a > 0 ? (t - k[i]) / a * N[i] : 0) + (b > 0 ? (k[i + d + 1] - t) / b * N[i + 1] : 0);
        }
      return N.Take(n).ToArray();
    }
    public bool IsRational => W.Any(w => Math.Abs(w - 1) > 1e-12);
    public NurbsCurvePointList Points { get; }
    internal override Interval Dom => new Interval(K[P], K[Cv.Count]);
    internal override Point3d Eval(double t)
    {
      var N = Basis(K, P, Cv.Count, t); double x = 0, y = 0, z = 0, w = 0;
      for (int i = 0; i < N.Length; i++) { if (N[i] == 0) continue; double f = N[i] * W[i]; x += f * Cv[i].X; y += f * Cv[i].Y; z += f * Cv[i].Z; w += f; }
      return new Point3d(x / w, y / w, z / w);
    }
    internal override int Deg => P;
    internal List<double> Breaks() { var d = Dom; return K.Where(k => k >= d.T0 && k <= d.T1).Distinct().ToList(); }
    internal override int Spans => Math.Max(1, Breaks().Count - 1);
    internal override List<double> Params()
    {
      var b = Breaks(); var r = new List<double>(); int m = P == 1 ? 1 : 24;
      for (int i = 0; i + 1 < b.Count; i++) for (int j = 0; j < m; j++) r.Add(b[i] + (b[i + 1] - b[i]) * j / m);
      r.Add(b[^1]); return r;
    }
    internal override Curve Dup() => new NurbsCurve(P, new List<Point3d>(Cv), new List<double>(W), (double[])K.Clone());
    internal override Curve Rev()
    {
      var cv = new List<Point3d>(Cv); cv.Reverse(); var w = new List<double>(W); w.Reverse();
      double a = K[0] + K[^1]; return new NurbsCurve(P, cv, w, K.Reverse().Select(k => a - k).ToArray());
    }
    internal override void Xf(Transform x) { for (int i = 0; i < Cv.Count; i++) Cv[i] = x.Apply(Cv[i]); }
    internal override bool MoveEnd(Point3d p) { if (Cv.Count < 3) return false; Cv[^1] = p; return true; }
    internal override NurbsCurve ToNurbs() => (NurbsCurve)Dup();
    internal override IEnumerable<Point3d> PolyPoints() => Cv;
    public override bool IsValid => Cv.Count > P && P >= 1;
  }

  public partial class NurbsCurvePointList
  {
    readonly NurbsCurve c;
    internal NurbsCurvePointList(NurbsCurve curve) { c = curve; }
    public int Count => c.Cv.Count;
    /// <summary>
    /// This indexer returns a read-only Point3d, with no weight. In RhinoCommon the indexer gives a
    /// ControlPoint, which carries the weight and can be set.
    /// </summary>
    public Point3d this[int index] => c.Cv[index];
  }

  public partial class PolyCurve : Curve
  {
    internal List<Curve> Segs;
    public PolyCurve() { Segs = new List<Curve>(); }
    internal PolyCurve(IEnumerable<Curve> segs) { Segs = new List<Curve>(); foreach (var s in segs) Append(s); }
    public bool Append(Curve curve) { if (curve is PolyCurve pc) Segs.AddRange(pc.Segs.Select(s => s.Dup())); else Segs.Add(curve.Dup()); return true; }
    public int SegmentCount => Segs.Count;
    double Start(int i) { double s = 0; for (int j = 0; j < i; j++) s += Segs[j].Dom.Length; return s; }
    (Curve, double) Find(double t)
    {
      double s = 0;
      for (int i = 0; i < Segs.Count; i++)
      {
        var d = Segs[i].Dom;
        if (t <= s + d.Length || i == Segs.Count - 1) return (Segs[i], d.T0 + t - s);
        s += d.Length;
      }
      return (null, 0);
    }
    internal override Interval Dom => new Interval(0, Start(Segs.Count));
    internal override Point3d Eval(double t) { var (c, u) = Find(t); return c == null ? Point3d.Origin : c.Eval(u); }
    internal override Vector3d D1(double t) { var (c, u) = Find(t); return c == null ? Vector3d.Zero : c.D1(u); }
    internal override Vector3d D2(double t) { var (c, u) = Find(t); return c == null ? Vector3d.Zero : c.D2(u); }
    internal override int Deg => Segs.Count == 0 ? 1 : Segs.Max(s => s.Deg);
    internal override int Spans => Segs.Sum(s => s.Spans);
    internal override List<double> Params()
    {
      var r = new List<double>();
      for (int i = 0; i < Segs.Count; i++) { double s = Start(i), t0 = Segs[i].Dom.T0; r.AddRange(Segs[i].Params().Select(u => s + u - t0).Skip(r.Count == 0 ? 0 : 1)); }
      return r;
    }
    internal override Curve Dup() => new PolyCurve(Segs);
    internal override Curve Rev() { var s = Segs.Select(c => c.Rev()).ToList(); s.Reverse(); return new PolyCurve(s); }
    internal override void Xf(Transform x) { foreach (var s in Segs) s.Xf(x); }
    internal override bool MoveEnd(Point3d p) => Segs.Count > 0 && Segs[^1].MoveEnd(p);
    public override bool IsPolyline() => Segs.All(s => s.IsPolyline());
    internal override IEnumerable<Point3d> PolyPoints() => Segs.SelectMany((s, i) => s.PolyPoints().Skip(i == 0 ? 0 : 1));
    internal override NurbsCurve ToNurbs()
    {
      // Pieces of one degree are chained with full-multiplicity joints; otherwise a fine degree-1 copy.
      var ns = Segs.Select(s => s.ToNurbs()).ToList();
      if (ns.Count == 0 || ns.Any(n => n == null)) return null;
      int p = ns[0].P;
      if (ns.Any(n => n.P != p)) return NurbsCurve.Clamped(Samples(), 1);
      var cv = new List<Point3d>(ns[0].Cv); var w = new List<double>(ns[0].W); var k = new List<double>(ns[0].K.Take(ns[0].K.Length - 1)); double off = ns[0].K[^1];
      for (int i = 1; i < ns.Count; i++)
      {
        var n = ns[i]; double sh = off - n.K[0];
        cv.AddRange(n.Cv.Skip(1)); w.AddRange(n.W.Skip(1));
        k.AddRange(n.K.Skip(p + 1).Take(n.K.Length - p - 2).Select(x => x + sh));
        off = n.K[^1] + sh;
      }
      k.Add(off);
      return new NurbsCurve(p, cv, w, k.ToArray());
    }
    public override bool IsValid => Segs.Count > 0;
  }
}
