// Stands in for Rhino (RhinoCommon): area and volume, with centroids, from a shape's triangles (divergence theorem).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
  public partial class AreaMassProperties
  {
    public double Area { get; private set; }
    public Point3d Centroid { get; private set; }
    static AreaMassProperties Of(IEnumerable<Tri> tris)
    {
      double a = 0, x = 0, y = 0, z = 0;
      foreach (var t in tris) { double w = t.Area; a += w; x += w * (t.A.X + t.B.X + t.C.X) / 3; y += w * (t.A.Y + t.B.Y + t.C.Y) / 3; z += w * (t.A.Z + t.B.Z + t.C.Z) / 3; }
      return Math.Abs(a) < 1e-300 ? null : new AreaMassProperties { Area = Math.Abs(a), Centroid = new Point3d(x / a, y / a, z / a) };
    }
    // A closed planar curve: the region it bounds (its sampled polygon, fanned).
    public static AreaMassProperties Compute(Curve closedPlanarCurve)
    {
      var c = closedPlanarCurve;
      if (c == null || !c.IsClosed || !c.TryGetPlane(out var pl, 1e-6 * Math.Max(1, c.GetBoundingBox(true).Diagonal.Length))) return null;
      var p = c.Samples(); var n = Curve.Newell(p).Unit;
      return Of(Enumerable.Range(1, Math.Max(0, p.Count - 2)).Select(i => { var t = new Tri(p[0], p[i], p[i + 1], 1); t.S = t.Av * n < 0 ? -1 : 1; return t; }));
    }
    public static AreaMassProperties Compute(Brep brep) => brep == null ? null : Of(brep.F.SelectMany(f => f.Tris()));
    public static AreaMassProperties Compute(Mesh mesh) => mesh == null ? null : Of(mesh.Tris());
  }

  public partial class VolumeMassProperties
  {
    public double Volume { get; private set; }
    public Point3d Centroid { get; private set; }
    // V = sum (a . N)/3; centroid from the integrals of x^2 n_x (and so on) over each triangle.
    static VolumeMassProperties Of(IEnumerable<Tri> tris)
    {
      double v = 0, x = 0, y = 0, z = 0;
      double Q(double a, double b, double c) => (a * a + b * b + c * c + a * b + a * c + b * c) / 6;
      foreach (var t in tris)
      {
        var n = t.Av; v += (t.A.V * n) / 3;
        x += n.X * Q(t.A.X, t.B.X, t.C.X); y += n.Y * Q(t.A.Y, t.B.Y, t.C.Y); z += n.Z * Q(t.A.Z, t.B.Z, t.C.Z);
      }
      return Math.Abs(v) < 1e-300 ? null : new VolumeMassProperties { Volume = v, Centroid = new Point3d(x / (2 * v), y / (2 * v), z / (2 * v)) };
    }
    public static VolumeMassProperties Compute(Brep brep) => brep == null || !brep.IsSolid ? null : Of(brep.F.SelectMany(f => f.Tris()));
    public static VolumeMassProperties Compute(Mesh mesh) => mesh == null || !mesh.IsClosed ? null : Of(mesh.Tris());
  }
}
