// Stands in for Rhino (RhinoCommon): points, point clouds, text, dimensions, hatches, lights and details.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
  public partial class Point : GeometryBase
  {
    public Point(Point3d location) { Location = location; }
    public Point3d Location { get; set; }
    internal override BoundingBox Box() => new BoundingBox(Location, Location);
    internal override void Xf(Transform x) => Location = x.Apply(Location);
  }

  public partial class PointCloud : GeometryBase
  {
    internal List<Point3d> P;
    public PointCloud(IEnumerable<Point3d> points) { P = points?.ToList() ?? new List<Point3d>(); }
    public int Count => P.Count;
    internal override BoundingBox Box() => BoundingBox.Of(P);
    internal override void Xf(Transform x) => P = P.Select(x.Apply).ToList();
  }

  public partial class AnnotationBase : GeometryBase
  {
    internal Plane Pl = Plane.WorldXY; internal List<Point3d> Defs = new List<Point3d>();
    public AnnotationType AnnotationType { get; set; }
    public string PlainText { get; set; }
    public string PlainTextWithFields { get => PlainText; set => PlainText = value; }
    public string RichText { get => PlainText; set => PlainText = value; }
    public double TextHeight { get; set; } = 1;
    public double DimensionScale { get; set; } = 1;
    public Plane Plane => Pl;
    // The text's own rectangle (about 0.6 of the height per character) plus its defining points.
    internal override BoundingBox Box()
    {
      var b = BoundingBox.Of(Defs); double h = TextHeight * DimensionScale, w = 0.6 * h * (PlainText ?? "").Length;
      if (AnnotationType == AnnotationType.Text) { b.Union(Pl.Origin); b.Union(Pl.PointAt(w, h)); }
      return b;
    }
    internal override void Xf(Transform x) { Pl = Pl.Xf(x); Defs = Defs.Select(x.Apply).ToList(); }
  }

  public enum AnnotationType { Unset = 0, Aligned = 1, Angular = 2, Diameter = 3, Radius = 4, Rotated = 5, Ordinate = 6, ArcLen = 7, CenterMark = 8, Text = 9, Leader = 10, Angular3pt = 11 }

  public partial class TextEntity : AnnotationBase
  {
    /// <summary>
    /// RhinoCommon wraps the text to rectWidth when wrapped is true; here both arguments are
    /// ignored, so the text stays on one line and its box grows only with its length and the
    /// style's text height.
    /// </summary>
    public static TextEntity Create(string text, Plane plane, DimensionStyle style, bool wrapped, double rectWidth, double rotationRadians)
    {
      if (text == null) return null;
      var pl = plane; if (rotationRadians != 0) pl = pl.Xf(Rhino.Geometry.Transform.Rotation(rotationRadians, pl.ZAxis, pl.Origin));
      return new TextEntity { AnnotationType = AnnotationType.Text, PlainText = text, Pl = pl, TextHeight = style != null && style.TextHeight > 0 ? style.TextHeight : 1 };
    }
  }

  public partial class Dimension : AnnotationBase
  {
    public double NumericValue { get; internal set; }
  }

  public partial class LinearDimension : Dimension
  {
    // The measured distance: along the points for Aligned, along the (turned) horizontal otherwise.
    public static LinearDimension Create(AnnotationType dimtype, DimensionStyle dimStyle, Plane plane, Vector3d horizontal, Point3d defpoint1, Point3d defpoint2, Point3d dimlinepoint, double rotationInPlane)
    {
      double v = defpoint1.DistanceTo(defpoint2);
      if (dimtype != AnnotationType.Aligned)
      {
        var h = Rhino.Geometry.Transform.Rotation(rotationInPlane, plane.ZAxis, Point3d.Origin).Apply(horizontal).Unit;
        v = Math.Abs((defpoint2 - defpoint1) * h);
      }
      var d = new LinearDimension { AnnotationType = dimtype, Pl = plane, NumericValue = v, Defs = new List<Point3d> { defpoint1, defpoint2, dimlinepoint } };
      // RhinoCommon formats the dimension text from the style's length settings; here it is always
      // the value with at most two decimals in the invariant culture, so 3.14159 reads "3.14".
      d.PlainText = v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
      if (dimStyle != null && dimStyle.TextHeight > 0) d.TextHeight = dimStyle.TextHeight;
      return d;
    }
    internal override void Xf(Transform x) { base.Xf(x); NumericValue = Defs[0].DistanceTo(Defs[1]); }
  }

  public partial class Hatch : GeometryBase
  {
    internal Curve Boundary;
    public int PatternIndex { get; set; }
    public double PatternRotation { get; set; }
    public double PatternScale { get; set; } = 1;
    public static Hatch[] Create(Curve curve, int hatchPatternIndex, double rotationRadians, double scale, double tolerance)
    {
      if (curve == null || !curve.IsClosed || !curve.IsPlanar(Math.Max(tolerance, 1e-9))) return new Hatch[0];
      return new[] { new Hatch { Boundary = curve.Dup(), PatternIndex = hatchPatternIndex, PatternRotation = rotationRadians, PatternScale = scale } };
    }
    internal override BoundingBox Box() => Boundary.Box();
    internal override void Xf(Transform x) => Boundary.Xf(x);
  }

  public partial class Light : GeometryBase
  {
  }

  public partial class DetailView : GeometryBase
  {
    public double PageToModelRatio { get; set; } = 1;
    public bool IsProjectionLocked { get; set; }
  }
}
