// Stands in for Rhino (RhinoCommon): points, vectors, planes, transforms, intervals, boxes and the plain shapes.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry
{
  public partial struct Point3d
  {
    public Point3d(double x, double y, double z) : this() { X = x; Y = y; Z = z; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public static Point3d Origin => new Point3d(0, 0, 0);
    public static Point3d Unset => new Point3d(-1.23432101234321e+308, -1.23432101234321e+308, -1.23432101234321e+308);
    public double DistanceTo(Point3d other) => (this - other).Length;
    public static Point3d operator +(Point3d point, Vector3d vector) => new Point3d(point.X + vector.X, point.Y + vector.Y, point.Z + vector.Z);
    public static Point3d operator +(Point3d point, Point3d point2) => new Point3d(point.X + point2.X, point.Y + point2.Y, point.Z + point2.Z);
    public static Vector3d operator -(Point3d point, Point3d point2) => new Vector3d(point.X - point2.X, point.Y - point2.Y, point.Z - point2.Z);
    public static Point3d operator *(double t, Point3d point) => new Point3d(t * point.X, t * point.Y, t * point.Z);
    public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
    public static bool operator !=(Point3d a, Point3d b) => !(a == b);
    public override bool Equals(object obj) => obj is Point3d p && p == this;
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override string ToString() => X + "," + Y + "," + Z;
    internal static Point3d Lerp(Point3d a, Point3d b, double t) => a + (b - a) * t;
    internal Vector3d V => new Vector3d(X, Y, Z);
  }

  public partial struct Vector3d
  {
    public Vector3d(double x, double y, double z) : this() { X = x; Y = y; Z = z; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
    public bool Unitize() { double l = Length; if (l <= 1e-300 || double.IsNaN(l)) return false; X /= l; Y /= l; Z /= l; return true; }
    public bool IsTiny() => IsTiny(1e-12);
    public bool IsTiny(double tolerance) => Math.Abs(X) <= tolerance && Math.Abs(Y) <= tolerance && Math.Abs(Z) <= tolerance;
    public static Vector3d Zero => new Vector3d(0, 0, 0);
    public static Vector3d XAxis => new Vector3d(1, 0, 0);
    public static Vector3d YAxis => new Vector3d(0, 1, 0);
    public static Vector3d ZAxis => new Vector3d(0, 0, 1);
    public static Vector3d CrossProduct(Vector3d a, Vector3d b) => new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    public static double VectorAngle(Vector3d a, Vector3d b)
    {
      if (!a.Unitize() || !b.Unitize()) return double.NaN;
      return Math.Atan2(CrossProduct(a, b).Length, a * b);
    }
    public static Vector3d operator -(Vector3d vector) => new Vector3d(-vector.X, -vector.Y, -vector.Z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    public static Vector3d operator *(Vector3d vector, double t) => new Vector3d(vector.X * t, vector.Y * t, vector.Z * t);
    public static Vector3d operator *(double t, Vector3d vector) => vector * t;
    public static Vector3d operator /(Vector3d vector, double t) => new Vector3d(vector.X / t, vector.Y / t, vector.Z / t);
    public override string ToString() => X + "," + Y + "," + Z;
    internal Vector3d Unit { get { var v = this; v.Unitize(); return v; } }
    internal Point3d P => new Point3d(X, Y, Z);
    // A unit vector square to this one (for a Z vector, world X).
    internal Vector3d Perp
    {
      get
      {
        var n = Unit; var a = Math.Abs(n.X) < 0.9 ? XAxis : YAxis;
        return (a - n * (a * n)).Unit;
      }
    }
  }

  public partial struct Vector3f
  {
    public Vector3f(float x, float y, float z) : this() { X = x; Y = y; Z = z; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public static implicit operator Vector3d(Vector3f vector) => new Vector3d(vector.X, vector.Y, vector.Z);
  }

  public partial struct Plane
  {
    public Plane(Point3d origin, Vector3d normal) : this()
    {
      Origin = origin; ZAxis = normal.Unit; XAxis = ZAxis.Perp; YAxis = Vector3d.CrossProduct(ZAxis, XAxis);
    }
    internal Plane(Point3d origin, Vector3d x, Vector3d y) : this()
    {
      Origin = origin; XAxis = x.Unit; ZAxis = Vector3d.CrossProduct(x, y).Unit; YAxis = Vector3d.CrossProduct(ZAxis, XAxis);
    }
    public Point3d Origin { get; set; }
    public Vector3d XAxis { get; set; }
    public Vector3d YAxis { get; set; }
    public Vector3d ZAxis { get; set; }
    public static Plane WorldXY => new Plane(Point3d.Origin, Vector3d.ZAxis);
    public Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;
    internal Point3d PointAt(double u, double v, double w) => Origin + XAxis * u + YAxis * v + ZAxis * w;
    internal Point3d Local(Point3d p) { var d = p - Origin; return new Point3d(d * XAxis, d * YAxis, d * ZAxis); }
    internal double Dist(Point3d p) => (p - Origin) * ZAxis;
    internal Plane Xf(Transform x)
    {
      var o = x.Apply(Origin);
      return new Plane(o, x.Apply(Origin + XAxis) - o, x.Apply(Origin + YAxis) - o);
    }
  }

  public partial struct BoundingBox
  {
    public BoundingBox(Point3d min, Point3d max) : this() { Min = min; Max = max; }
    public Point3d Min { get; set; }
    public Point3d Max { get; set; }
    public Point3d Center => 0.5 * (Min + Max);
    public Vector3d Diagonal => Max - Min;
    /// <summary>
    /// Besides Min not exceeding Max, only the X coordinates are tested, and only for infinity, so
    /// a box whose corners are Point3d.Unset counts as valid here, whereas RhinoCommon's IsValid
    /// rejects unset coordinates.
    /// </summary>
    public bool IsValid => Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z && !double.IsInfinity(Min.X) && !double.IsInfinity(Max.X);
    public static BoundingBox Empty => new BoundingBox(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));
    public void Inflate(double amount)
    {
      if (!IsValid) return;
      var d = new Vector3d(amount, amount, amount); Min = Min + -d; Max = Max + d;
    }
    public void Union(BoundingBox other)
    {
      if (!other.IsValid) return;
      if (!IsValid) { this = other; return; }
      Min = new Point3d(Math.Min(Min.X, other.Min.X), Math.Min(Min.Y, other.Min.Y), Math.Min(Min.Z, other.Min.Z));
      Max = new Point3d(Math.Max(Max.X, other.Max.X), Math.Max(Max.Y, other.Max.Y), Math.Max(Max.Z, other.Max.Z));
    }
    internal void Union(Point3d p) => Union(new BoundingBox(p, p));
    internal static BoundingBox Of(IEnumerable<Point3d> pts) { var b = Empty; foreach (var p in pts) b.Union(p); return b; }
    internal bool Contains(Point3d p, double tol) => p.X >= Min.X - tol && p.Y >= Min.Y - tol && p.Z >= Min.Z - tol && p.X <= Max.X + tol && p.Y <= Max.Y + tol && p.Z <= Max.Z + tol;
  }

  // A 4x4 matrix, row-major; points are columns (p' = M p).
  public partial struct Transform
  {
    public double M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33;
    /// <summary>
    /// Indices are not range-checked here: any r * 4 + c outside 0 to 14 reads or writes M33, and a
    /// column past 3 spills into the next row ([0,4] is M10); RhinoCommon's indexer throws
    /// IndexOutOfRangeException instead.
    /// </summary>
    public double this[int r, int c]
    {
      get => (r * 4 + c) switch { 0 => M00, 1 => M01, 2 => M02, 3 => M03, 4 => M10, 5 => M11, 6 => M12, 7 => M13, 8 => M20, 9 => M21, 10 => M22, 11 => M23, 12 => M30, 13 => M31, 14 => M32, _ => M33 };
      set
      {
        switch (r * 4 + c)
        {
          case 0: M00 = value; break; case 1: M01 = value; break; case 2: M02 = value; break; case 3: M03 = value; break;
          case 4: M10 = value; break; case 5: M11 = value; break; case 6: M12 = value; break; case 7: M13 = value; break;
          case 8: M20 = value; break; case 9: M21 = value; break; case 10: M22 = value; break; case 11: M23 = value; break;
          case 12: M30 = value; break; case 13: M31 = value; break; case 14: M32 = value; break; default: M33 = value; break;
        }
      }
    }
    public static Transform Identity => new Transform { M00 = 1, M11 = 1, M22 = 1, M33 = 1 };
    public static Transform Translation(Vector3d motion) { var t = Identity; t.M03 = motion.X; t.M13 = motion.Y; t.M23 = motion.Z; return t; }
    public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter)
    {
      var a = rotationAxis.Unit; double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians), k = 1 - c;
      var r = Identity;
      r.M00 = c + a.X * a.X * k; r.M01 = a.X * a.Y * k - a.Z * s; r.M02 = a.X * a.Z * k + a.Y * s;
      r.M10 = a.Y * a.X * k + a.Z * s; r.M11 = c + a.Y * a.Y * k; r.M12 = a.Y * a.Z * k - a.X * s;
      r.M20 = a.Z * a.X * k - a.Y * s; r.M21 = a.Z * a.Y * k + a.X * s; r.M22 = c + a.Z * a.Z * k;
      return Translation(rotationCenter.V) * r * Translation(-rotationCenter.V);
    }
    public static Transform Scale(Point3d anchor, double scaleFactor) => Scale(new Plane(anchor, Vector3d.ZAxis), scaleFactor, scaleFactor, scaleFactor);
    public static Transform Scale(Plane plane, double xScaleFactor, double yScaleFactor, double zScaleFactor)
    {
      // M = O + sum_i s_i * axis_i * axis_i^T (about the plane's origin).
      var ax = new[] { plane.XAxis, plane.YAxis, plane.ZAxis }; var s = new[] { xScaleFactor, yScaleFactor, zScaleFactor };
      var m = Identity;
      for (int r = 0; r < 3; r++)
        for (int c = 0; c < 3; c++)
        {
          double v = 0;
          for (int i = 0; i < 3; i++) v += s[i] * Comp(ax[i], r) * Comp(ax[i], c);
          m[r, c] = v;
        }
      return Translation(plane.Origin.V) * m * Translation(-plane.Origin.V);
    }
    static double Comp(Vector3d v, int i) => i == 0 ? v.X : i == 1 ? v.Y : v.Z;
    public TransformSimilarityType SimilarityType
    {
      get
      {
        if (Math.Abs(M30) > 1e-12 || Math.Abs(M31) > 1e-12 || Math.Abs(M32) > 1e-12 || Math.Abs(M33 - 1) > 1e-12) return TransformSimilarityType.NotSimilarity;
        var c = new[] { new Vector3d(M00, M10, M20), new Vector3d(M01, M11, M21), new Vector3d(M02, M12, M22) };
        double s = c[0] * c[0];
        if (s < 1e-24) return TransformSimilarityType.NotSimilarity;
        for (int i = 0; i < 3; i++)
          for (int j = 0; j < 3; j++)
            if (Math.Abs(c[i] * c[j] - (i == j ? s : 0)) > 1e-9 * s) return TransformSimilarityType.NotSimilarity;
        return Vector3d.CrossProduct(c[0], c[1]) * c[2] > 0 ? TransformSimilarityType.OrientationPreserving : TransformSimilarityType.OrientationReversing;
      }
    }
    public static Transform operator *(Transform a, Transform b)
    {
      var m = new Transform();
      for (int r = 0; r < 4; r++)
        for (int c = 0; c < 4; c++)
        {
          double v = 0;
          for (int k = 0; k < 4; k++) v += a[r, k] * b[k, c];
          m[r, c] = v;
        }
      return m;
    }
    internal Point3d Apply(Point3d p)
    {
      double w = M30 * p.X + M31 * p.Y + M32 * p.Z + M33; if (w == 0) w = 1;
      return new Point3d((M00 * p.X + M01 * p.Y + M02 * p.Z + M03) / w, (M10 * p.X + M11 * p.Y + M12 * p.Z + M13) / w, (M20 * p.X + M21 * p.Y + M22 * p.Z + M23) / w);
    }
    internal Vector3d Apply(Vector3d v) => new Vector3d(M00 * v.X + M01 * v.Y + M02 * v.Z, M10 * v.X + M11 * v.Y + M12 * v.Z, M20 * v.X + M21 * v.Y + M22 * v.Z);
    internal double Det3 => M00 * (M11 * M22 - M12 * M21) - M01 * (M10 * M22 - M12 * M20) + M02 * (M10 * M21 - M11 * M20);
  }

  public enum TransformSimilarityType { OrientationReversing = -1, NotSimilarity = 0, OrientationPreserving = 1 }

  public partial struct Interval
  {
    public Interval(double t0, double t1) : this() { T0 = t0; T1 = t1; }
    public double T0 { get; set; }
    public double T1 { get; set; }
    public double Length => T1 - T0;
    public double Mid => 0.5 * (T0 + T1);
    public double ParameterAt(double normalizedParameter) => T0 + normalizedParameter * (T1 - T0);
  }

  public partial struct Line
  {
    public Line(Point3d from, Point3d to) : this() { From = from; To = to; }
    public Point3d From { get; set; }
    public Point3d To { get; set; }
    public double Length => From.DistanceTo(To);
    public Vector3d Direction => To - From;
    public Point3d PointAt(double t) => Point3d.Lerp(From, To, t);
    public double ClosestParameter(Point3d p)
    {
      var d = Direction; double l2 = d * d;
      return l2 <= 0 ? 0 : ((p - From) * d) / l2;
    }
    internal Point3d ClosestPoint(Point3d p) => PointAt(Math.Max(0, Math.Min(1, ClosestParameter(p))));
  }

  public partial struct Circle
  {
    public Circle(Plane plane, double radius) : this() { Plane = plane; Radius = radius; }
    public Plane Plane { get; set; }
    public Point3d Center { get => Plane.Origin; set { var p = Plane; p.Origin = value; Plane = p; } }
    public double Radius { get; set; }
    public Vector3d Normal => Plane.ZAxis;
    public Point3d PointAt(double t) => Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));
  }

  public partial struct Arc
  {
    // The arc starts on the plane's X axis and turns Angle radians about its Z axis.
    internal Arc(Plane plane, double radius, double angle) : this() { Plane = plane; Radius = radius; Angle = angle; }
    public Arc(Point3d startPoint, Point3d pointOnInterior, Point3d endPoint) : this()
    {
      Vector3d u = pointOnInterior - startPoint, w = endPoint - startPoint, n = Vector3d.CrossProduct(u, w);
      double n2 = n * n;
      if (n2 < 1e-24) { Plane = new Plane(startPoint, Vector3d.ZAxis); Radius = 0; Angle = 0; return; }
      // Circumcentre of the three points.
      var c = startPoint + (Vector3d.CrossProduct(n, u) * (w * w) + Vector3d.CrossProduct(w, n) * (u * u)) / (2 * n2);
      Radius = c.DistanceTo(startPoint);
      var x = (startPoint - c).Unit; var z = n.Unit;
      Plane = new Plane { Origin = c, XAxis = x, YAxis = Vector3d.CrossProduct(z, x), ZAxis = z };
      var e = Plane.Local(endPoint); double a = Math.Atan2(e.Y, e.X);
      Angle = a <= 1e-15 ? a + 2 * Math.PI : a;
    }
    public Plane Plane { get; set; }
    public Point3d Center { get => Plane.Origin; set { var p = Plane; p.Origin = value; Plane = p; } }
    public double Radius { get; set; }
    public double Angle { get; set; }
    public double Length => Math.Abs(Radius * Angle);
    public Point3d StartPoint => PointAt(0);
    public Point3d EndPoint => PointAt(Angle);
    public bool IsCircle => Math.Abs(Math.Abs(Angle) - 2 * Math.PI) < 1e-9;
    internal Point3d PointAt(double a) => Plane.PointAt(Radius * Math.Cos(a), Radius * Math.Sin(a));
  }

  public partial struct Ellipse
  {
    public Ellipse(Plane plane, double radius1, double radius2) : this() { Plane = plane; Radius1 = radius1; Radius2 = radius2; }
    public Plane Plane { get; set; }
    public double Radius1 { get; set; }
    public double Radius2 { get; set; }
  }

  public partial struct Sphere
  {
    public Sphere(Point3d center, double radius) : this() { Center = center; Radius = radius; }
    public Point3d Center { get; set; }
    public double Radius { get; set; }
    internal Point3d At(double lon, double lat) => Center + new Vector3d(Math.Cos(lat) * Math.Cos(lon), Math.Cos(lat) * Math.Sin(lon), Math.Sin(lat)) * Radius;
  }

  public partial struct Cylinder
  {
    public Cylinder(Circle baseCircle, double height) : this() { BaseCircle = baseCircle; Height = height; }
    public Circle BaseCircle { get; set; }
    public double Height { get; set; }
    public double Radius => BaseCircle.Radius;
    // Plain: a circle extruded along its normal, with planar caps.
    public Brep ToBrep(bool capBottom, bool capTop)
    {
      var c = BaseCircle; var pl = c.Plane; double h = Height;
      if (c.Radius <= 0 || h == 0) return null;
      // The side is a grid sampled at 257 angles over one turn (256 steps) and the two heights,
      // not the exact cylindrical surface that RhinoCommon builds.
      var side = BrepFace.Grid((u, v) => c.PointAt(u) + pl.ZAxis * v, Steps(0, 2 * Math.PI, 256), new[] { 0.0, h });
      // The two cap flags are joined with OR, so asking for only the bottom or only the top cap
      // passes the same value as asking for both; RhinoCommon caps each end by its own flag.
      return Brep.Capped(new List<BrepFace> { side }, capBottom || capTop);
    }
    internal static double[] Steps(double a, double b, int n) { var r = new double[n + 1]; for (int i = 0; i <= n; i++) r[i] = a + (b - a) * i / n; return r; }
  }

  public partial struct Torus
  {
    public Torus(Plane basePlane, double majorRadius, double minorRadius) : this() { Plane = basePlane; MajorRadius = majorRadius; MinorRadius = minorRadius; }
    public Plane Plane { get; set; }
    public double MajorRadius { get; set; }
    public double MinorRadius { get; set; }
    public RevSurface ToRevSurface()
    {
      var pl = Plane; var prof = new Plane { Origin = pl.Origin + pl.XAxis * MajorRadius, XAxis = pl.XAxis, YAxis = pl.ZAxis, ZAxis = -pl.YAxis };
      return RevSurface.Create(new ArcCurve(new Circle(prof, MinorRadius)), new Line(pl.Origin, pl.Origin + pl.ZAxis), 0, 2 * Math.PI);
    }
  }

  public partial struct ComponentIndex
  {
    public ComponentIndex(ComponentIndexType type, int index) : this() { ComponentIndexType = type; Index = index; }
    public ComponentIndexType ComponentIndexType { get; set; }
    public int Index { get; set; }
  }

  public enum ComponentIndexType { InvalidType = 0, BrepVertex = 1, BrepEdge = 2, BrepFace = 3, BrepTrim = 4, BrepLoop = 5 }

  public partial struct MeshFace
  {
    public MeshFace(int a, int b, int c) : this() { A = a; B = b; C = c; D = c; }
    public MeshFace(int a, int b, int c, int d) : this() { A = a; B = b; C = c; D = d; }
    public int A { get; set; }
    public int B { get; set; }
    public int C { get; set; }
    public int D { get; set; }
    public bool IsQuad => C != D;
    internal int[] Corners => IsQuad ? new[] { A, B, C, D } : new[] { A, B, C };
  }

  public partial class Polyline : List<Point3d>
  {
    public Polyline() { }
    public Polyline(IEnumerable<Point3d> points) : base(points) { }
    public bool IsClosed => Count > 3 && this[0].DistanceTo(this[Count - 1]) <= 1e-12 * Math.Max(1, this[0].V.Length);
  }
}
