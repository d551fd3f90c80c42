// Placeholder until the real Geo lands.
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace LearnRhino9;

internal static class Geo
{
    internal static List<RhinoObject> Objects(RhinoDoc doc, bool includeLocked, bool includeHidden) { return default; }
    internal static bool HasTag(RhinoObject o, string tag, string lessonId) { return default; }
    internal static string Tag(RhinoObject o) { return default; }
    internal static string LessonOf(RhinoObject o) { return default; }
    internal static string KindName(RhinoObject o) { return default; }
    internal static bool MatchKind(RhinoObject o, string kind, double tol) { return default; }
    internal static bool TryBox(RhinoObject o, out BoundingBox box) { box = default; return default; }
    internal static string LayerPath(RhinoDoc doc, RhinoObject o) { return default; }
    internal static bool LayerMatches(string layerPath, string wanted) { return default; }
    internal static bool LayerUnder(string layerPath, string parent) { return default; }
    internal static string ColourFamily(System.Drawing.Color c) { return default; }
    internal static string LinetypeName(RhinoDoc doc, RhinoObject o) { return default; }
    internal static double PrintWidth(RhinoDoc doc, RhinoObject o) { return default; }
    internal static bool IsLockedForLearner(RhinoDoc doc, RhinoObject o) { return default; }
    internal static bool HasMaterial(RhinoObject o) { return default; }
    internal static bool IsSelected(RhinoObject o) { return default; }
    internal static bool Parallel(Vector3d a, Vector3d b, double angleTolDegrees) { return default; }
    internal static bool Near(Point3d a, Point3d b, double tol) { return default; }
    internal static bool AngleClose(double gotDegrees, double wantDegrees, double tolDegrees) { return default; }
    internal static bool IsLine(Curve c, double tol) { return default; }
    internal static bool TryCircle(Curve c, double tol, out Circle circle) { circle = default; return default; }
    internal static bool TryArc(Curve c, double tol, out Arc arc) { arc = default; return default; }
    internal static bool TryEllipse(Curve c, double tol, out Ellipse ellipse) { ellipse = default; return default; }
    internal static bool EndsMatch(Curve c, Point3d a, Point3d b, double tol) { return default; }
    internal static bool Touches(Curve c, Point3d p, double tol) { return default; }
    internal static List<Point3d> Corners(Curve c, double tol) { return default; }
    internal static bool SetMatch(List<Point3d> have, List<Point3d> want, double tol) { return default; }
    internal static int Segments(Curve c, double tol) { return default; }
    internal static double AngleXY(Curve c) { return default; }
    internal static Brep AsBrep(GeometryBase g) { return default; }
    internal static bool IsSolid(GeometryBase g) { return default; }
    internal static bool IsValidGeometry(GeometryBase g) { return default; }
    internal static int FaceCount(GeometryBase g) { return default; }
    internal static NurbsSurface FirstSurface(GeometryBase g) { return default; }
    internal static double Area(GeometryBase g) { return default; }
    internal static double Volume(GeometryBase g) { return default; }
    internal static Point3d? Centroid(GeometryBase g) { return default; }
    internal static double AreaOf(RhinoObject o) { return default; }
    internal static double VolumeOf(RhinoObject o) { return default; }
    internal static Point3d? CentroidOf(RhinoObject o) { return default; }
    internal static int NakedEdgesOf(RhinoObject o) { return default; }
    internal static double WorstEdgeToleranceOf(RhinoObject o) { return default; }
    internal static int PiecesOf(RhinoObject o) { return default; }
    internal static bool OutwardOf(RhinoObject o) { return default; }
    internal static double ThinnestWallOf(RhinoObject o, double searchDistance) { return default; }
    internal static int InnerLoopsOf(RhinoObject o) { return default; }
    internal static Mesh Fresh(Mesh m) { return default; }
    internal static double SignedVolume(Mesh m) { return default; }
    internal static double QuadFraction(Mesh m) { return default; }
    internal static int NonManifoldEdgeCount(Mesh m) { return default; }
    internal static int CreaseCount(SubD s) { return default; }
    internal static double HatchAngle(Hatch h) { return default; }
}
