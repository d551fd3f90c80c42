// Stands in for Rhino (RhinoCommon): compile skeleton.
using System;
using System.Collections.Generic;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Display;
using Rhino.Commands;
using Rhino.PlugIns;
using Rhino.UI;
using Rhino.Input;

namespace Rhino.Geometry
{
  public partial struct Point3d 
  {
    public Point3d(double x, double y, double z) : this() { }
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public static Point3d Origin { get; set; }
    public static Point3d Unset { get; set; }
    public double DistanceTo(Point3d other) { return default; }
    public static Point3d operator +(Point3d point, Vector3d vector) => default;
    public static Point3d operator +(Point3d point, Point3d point2) => default;
    public static Vector3d operator -(Point3d point, Point3d point2) => default;
    public static Point3d operator *(double t, Point3d point) => default;
    public static bool operator ==(Point3d a, Point3d b) => default;
    public static bool operator !=(Point3d a, Point3d b) => default;
  }

  public partial struct Vector3d 
  {
    public Vector3d(double x, double y, double z) : this() { }
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public double Length { get; set; }
    public bool Unitize() { return default; }
    public bool IsTiny() { return default; }
    public bool IsTiny(double tolerance) { return default; }
    public static Vector3d Zero { get; set; }
    public static Vector3d XAxis { get; set; }
    public static Vector3d YAxis { get; set; }
    public static Vector3d ZAxis { get; set; }
    public static Vector3d CrossProduct(Vector3d a, Vector3d b) { return default; }
    public static double VectorAngle(Vector3d a, Vector3d b) { return default; }
    public static Vector3d operator -(Vector3d vector) => default;
    public static Vector3d operator -(Vector3d a, Vector3d b) => default;
    public static double operator *(Vector3d a, Vector3d b) => default;
    public static Vector3d operator *(Vector3d vector, double t) => default;
    public static Vector3d operator *(double t, Vector3d vector) => default;
  }

  public partial struct Vector3f 
  {
    public static implicit operator Vector3d(Vector3f vector) => default;
  }

  public partial struct Plane 
  {
    public Plane(Point3d origin, Vector3d normal) : this() { }
    public Point3d Origin { get; set; }
    public Vector3d ZAxis { get; set; }
  }

  public partial struct BoundingBox 
  {
    public BoundingBox(Point3d min, Point3d max) : this() { }
    public Point3d Min { get; set; }
    public Point3d Max { get; set; }
    public Point3d Center { get; set; }
    public Vector3d Diagonal { get; set; }
    public bool IsValid { get; set; }
    public static BoundingBox Empty { get; set; }
    public void Inflate(double amount) { }
    public void Union(BoundingBox other) { }
  }

  public partial struct Transform 
  {
    public static Transform Translation(Vector3d motion) { return default; }
    public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter) { return default; }
    public static Transform Scale(Point3d anchor, double scaleFactor) { return default; }
    public static Transform Scale(Plane plane, double xScaleFactor, double yScaleFactor, double zScaleFactor) { return default; }
    public TransformSimilarityType SimilarityType { get; set; }
    public static Transform operator *(Transform a, Transform b) => default;
  }

  public enum TransformSimilarityType { OrientationReversing = -1, NotSimilarity = 0, OrientationPreserving = 1 }

  public partial struct Interval 
  {
    public double T0 { get; set; }
    public double T1 { get; set; }
    public double ParameterAt(double normalizedParameter) { return default; }
  }

  public partial struct Line 
  {
    public Line(Point3d from, Point3d to) : this() { }
  }

  public partial struct Circle 
  {
    public Circle(Plane plane, double radius) : this() { }
    public Point3d Center { get; set; }
    public double Radius { get; set; }
  }

  public partial struct Arc 
  {
    public Arc(Point3d startPoint, Point3d pointOnInterior, Point3d endPoint) : this() { }
    public Point3d Center { get; set; }
    public double Radius { get; set; }
  }

  public partial struct Sphere 
  {
    public Sphere(Point3d center, double radius) : this() { }
  }

  public partial struct Cylinder 
  {
    public Cylinder(Circle baseCircle, double height) : this() { }
    public Brep ToBrep(bool capBottom, bool capTop) { return default; }
  }

  public partial struct Torus 
  {
    public Torus(Plane basePlane, double majorRadius, double minorRadius) : this() { }
    public RevSurface ToRevSurface() { return default; }
  }

  public partial struct Ellipse 
  {
    public Plane Plane { get; set; }
    public double Radius1 { get; set; }
    public double Radius2 { get; set; }
  }

  public partial struct ComponentIndex 
  {
    public ComponentIndexType ComponentIndexType { get; set; }
    public int Index { get; set; }
  }

  public enum ComponentIndexType { InvalidType = 0, BrepVertex = 1, BrepEdge = 2, BrepFace = 3, BrepTrim = 4, BrepLoop = 5 }

  public partial struct MeshFace 
  {
    public MeshFace(int a, int b, int c) : this() { }
    public MeshFace(int a, int b, int c, int d) : this() { }
    public int A { get; set; }
    public int B { get; set; }
    public int C { get; set; }
    public int D { get; set; }
    public bool IsQuad { get; set; }
  }

  public partial class GeometryBase 
  {
    public BoundingBox GetBoundingBox(bool accurate) { return default; }
    public bool Transform(Transform xform) { return default; }
  }

  public partial class Curve : GeometryBase
  {
    public Interval Domain { get; set; }
    public bool IsClosed { get; set; }
    public int Degree { get; set; }
    public int SpanCount { get; set; }
    public Point3d PointAtStart { get; set; }
    public Point3d PointAtEnd { get; set; }
    public double GetLength() { return default; }
    public Point3d PointAt(double t) { return default; }
    public Vector3d TangentAt(double t) { return default; }
    public Vector3d CurvatureAt(double t) { return default; }
    public bool ClosestPoint(Point3d testPoint, out double t) { t = default; return default; }
    public bool IsPlanar(double tolerance) { return default; }
    public bool TryGetPlane(out Plane plane, double tolerance) { plane = default; return default; }
    public NurbsCurve ToNurbsCurve() { return default; }
    public bool MakeClosed(double tolerance) { return default; }
    public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance) { return default; }
    public static Curve CreateControlPointCurve(IEnumerable<Point3d> points, int degree) { return default; }
    public static Curve CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree) { return default; }
    public static Curve CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree, CurveKnotStyle knots) { return default; }
  }

  public enum CurveKnotStyle { Uniform = 0, Chord = 1, ChordSquareRoot = 2, UniformPeriodic = 3, ChordPeriodic = 4, ChordSquareRootPeriodic = 5 }

  public partial class PolylineCurve : Curve
  {
    public PolylineCurve(IEnumerable<Point3d> points) { }
  }

  public partial class LineCurve : Curve
  {
    public LineCurve(Point3d from, Point3d to) { }
  }

  public partial class ArcCurve : Curve
  {
    public ArcCurve(Arc arc) { }
    public ArcCurve(Circle circle) { }
  }

  public partial class NurbsCurve : Curve
  {
    public bool IsRational { get; set; }
    public NurbsCurvePointList Points { get; set; }
  }

  public partial class NurbsCurvePointList 
  {
    public int Count { get; set; }
  }

  public partial class Surface : GeometryBase
  {
    public Interval Domain(int direction) { return default; }
    public Point3d PointAt(double u, double v) { return default; }
    public bool ClosestPoint(Point3d testPoint, out double u, out double v) { u = default; v = default; return default; }
    public Brep ToBrep() { return default; }
    public static Surface CreateExtrusion(Curve profile, Vector3d direction) { return default; }
  }

  public partial class NurbsSurface : Surface
  {
    public static NurbsSurface CreateFromPoints(IEnumerable<Point3d> points, int uCount, int vCount, int uDegree, int vDegree) { return default; }
    public int Degree(int direction) { return default; }
    public NurbsSurfacePointList Points { get; set; }
  }

  public partial class NurbsSurfacePointList 
  {
    public int CountU { get; set; }
    public int CountV { get; set; }
  }

  public partial class RevSurface : Surface
  {
    public static RevSurface Create(Curve revoluteCurve, Line axisOfRevolution, double startAngleRadians, double endAngleRadians) { return default; }
  }

  public partial class Extrusion : Surface
  {
    public static Extrusion Create(Curve planarCurve, double height, bool cap) { return default; }
    public Brep ToBrep(bool splitKinkyFaces) { return default; }
  }

  public partial class BrepFace : Surface
  {
    public Vector3d NormalAt(double u, double v) { return default; }
    public SurfaceCurvature CurvatureAt(double u, double v) { return default; }
  }

  public partial class BrepEdge : Curve
  {
    public EdgeAdjacency Valence { get; set; }
    public int[] AdjacentFaces() { return default; }
  }

  public enum EdgeAdjacency { None = 0, Naked = 1, Interior = 2, NonManifold = 3 }

  public partial class BrepFaceList 
  {
    public int Count { get; set; }
    public BrepFace this[int index] => default;
    public bool SplitKinkyFaces(double kinkTolerance, bool compact) { return default; }
  }

  public partial class BrepEdgeList : IEnumerable<BrepEdge>
  {
    public int Count { get; set; }
    public BrepEdge this[int index] => default;
    public IEnumerator<BrepEdge> GetEnumerator() { return default; }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public partial class Brep : GeometryBase
  {
    public BrepFaceList Faces { get; set; }
    public BrepEdgeList Edges { get; set; }
    public bool IsSolid { get; set; }
    public BrepSolidOrientation SolidOrientation { get; set; }
    public Brep DuplicateBrep() { return default; }
    public void Flip() { }
    public double GetVolume() { return default; }
    public bool MakeValidForV2() { return default; }
    public Brep CapPlanarHoles(double tolerance) { return default; }
    public bool ClosestPoint(Point3d testPoint, out Point3d closestPoint, out ComponentIndex ci, out double s, out double t, double maximumDistance, out Vector3d normal) { closestPoint = default; ci = default; s = default; t = default; normal = default; return default; }
    public Curve[] DuplicateNakedEdgeCurves(bool outer, bool inner) { return default; }
    public int JoinNakedEdges(double tolerance) { return default; }
    public static Brep[] CreateBooleanUnion(IEnumerable<Brep> breps, double tolerance) { return default; }
    public static Brep[] CreateBooleanDifference(IEnumerable<Brep> firstSet, IEnumerable<Brep> secondSet, double tolerance) { return default; }
    public static Brep[] CreateBooleanIntersection(Brep firstBrep, Brep secondBrep, double tolerance) { return default; }
    public static Brep[] CreateBooleanIntersection(IEnumerable<Brep> firstSet, IEnumerable<Brep> secondSet, double tolerance) { return default; }
    public static Curve[] CreateContourCurves(Brep brepToContour, Plane sectionPlane) { return default; }
    public static Brep[] CreateDevelopableLoft(Curve crv0, Curve crv1, bool reverse0, bool reverse1, int density) { return default; }
    public static Brep[] CreateFilletEdges(Brep brep, IEnumerable<int> edgeIndices, IEnumerable<double> startRadii, IEnumerable<double> endRadii, BlendType blendType, RailType railType, double tolerance) { return default; }
    public static Brep CreateFromBox(BoundingBox box) { return default; }
    public static Brep[] CreateFromLoft(IEnumerable<Curve> curves, Point3d start, Point3d end, LoftType loftType, bool closed) { return default; }
    public static Brep CreateFromRevSurface(RevSurface surface, bool capStart, bool capEnd) { return default; }
    public static Brep CreateFromSphere(Sphere sphere) { return default; }
    public static Brep[] CreateFromSweep(Curve rail, Curve shape, bool closed, double tolerance) { return default; }
    public static Brep CreatePatch(IEnumerable<GeometryBase> geometry, int uSpans, int vSpans, double tolerance) { return default; }
    public static Brep[] CreatePipe(Curve rail, double radius, bool localBlending, PipeCapMode cap, bool fitRail, double absoluteTolerance, double angleToleranceRadians) { return default; }
    public static Brep[] CreatePlanarBreps(Curve inputLoop, double tolerance) { return default; }
    public static Brep[] CreateShell(Brep brep, IEnumerable<int> facesToRemove, double distance, double tolerance) { return default; }
    public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance) { return default; }
  }

  public enum BrepSolidOrientation { None = 0, Outward = 1, Inward = -1, Unknown = 2 }

  public enum BlendType { Chamfer = 0, Fillet = 1, Blend = 2 }

  public enum RailType { DistanceFromEdge = 0, RollingBall = 1, DistanceBetweenRails = 2 }

  public enum PipeCapMode { None = 0, Flat = 1, Round = 2 }

  public enum LoftType { Normal = 0, Loose = 1, Tight = 2, Straight = 3, Developable = 4, Uniform = 5 }

  public partial class Mesh : GeometryBase
  {
    public Mesh() { }
    public MeshVertexList Vertices { get; set; }
    public MeshFaceList Faces { get; set; }
    public MeshVertexNormalList Normals { get; set; }
    public MeshTopologyVertexList TopologyVertices { get; set; }
    public bool IsClosed { get; set; }
    public bool IsManifold(bool topologicalTest, out bool isOriented, out bool hasBoundary) { isOriented = default; hasBoundary = default; return default; }
    public void Append(Mesh other) { }
    public bool Compact() { return default; }
    public void Flip(bool vertexNormals, bool faceNormals, bool faceOrientation) { }
    public int UnifyNormals() { return default; }
    public static Mesh CreateFromBox(BoundingBox box, int xCount, int yCount, int zCount) { return default; }
    public static Mesh CreateFromSphere(Sphere sphere, int xCount, int yCount) { return default; }
    public static Mesh CreateFromCylinder(Cylinder cylinder, int vertical, int around, bool capBottom, bool capTop) { return default; }
    public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters) { return default; }
    public static Curve[] CreateContourCurves(Mesh meshToContour, Plane sectionPlane) { return default; }
  }

  public partial class MeshVertexList 
  {
    public int Count { get; set; }
    public int Add(Point3d vertex) { return default; }
    public int Add(double x, double y, double z) { return default; }
    public Point3d Point3dAt(int index) { return default; }
    public bool SetVertex(int index, Point3d vertex) { return default; }
    public bool CombineIdentical(bool ignoreNormals, bool ignoreAdditional) { return default; }
  }

  public partial class MeshFaceList 
  {
    public int Count { get; set; }
    public MeshFace this[int index] => default;
    public int AddFace(int vertex1, int vertex2, int vertex3) { return default; }
    public int AddFace(int vertex1, int vertex2, int vertex3, int vertex4) { return default; }
    public bool SetFace(int index, MeshFace face) { return default; }
    public int DeleteFaces(IEnumerable<int> faceIndexes, bool compact) { return default; }
  }

  public partial class MeshVertexNormalList 
  {
    public Vector3f this[int index] => default;
    public bool ComputeNormals() { return default; }
  }

  public partial class MeshTopologyVertexList 
  {
    public int[] IndicesFromFace(int faceIndex) { return default; }
    public int[] ConnectedFaces(int topologyVertexIndex) { return default; }
  }

  public partial class MeshingParameters 
  {
    public static MeshingParameters QualityRenderMesh { get; set; }
  }

  public partial class SubD : GeometryBase
  {
    public static SubD CreateFromMesh(Mesh mesh) { return default; }
    public Brep ToBrep(SubDToBrepOptions options) { return default; }
    public SubDEdgeList Edges { get; set; }
    public uint UpdateAllTagsAndSectorCoefficients() { return default; }
    public void ClearEvaluationCache() { }
  }

  public partial class SubDEdge 
  {
    public int FaceCount { get; set; }
  }

  public partial class SubDEdgeList : IEnumerable<SubDEdge>
  {
    public uint SetEdgeTags(IEnumerable<SubDEdge> edges, SubDEdgeTag edgeTag) { return default; }
    public IEnumerator<SubDEdge> GetEnumerator() { return default; }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public enum SubDEdgeTag { Unset = 0, Smooth = 1, Crease = 2, SmoothX = 4 }

  public partial class SubDToBrepOptions 
  {
    public static SubDToBrepOptions Default { get; set; }
    public static SubDToBrepOptions DefaultPacked { get; set; }
  }

  public partial class Point : GeometryBase
  {
    public Point(Point3d location) { }
    public Point3d Location { get; set; }
  }

  public partial class PointCloud : GeometryBase
  {
    public PointCloud(IEnumerable<Point3d> points) { }
  }

  public partial class AnnotationBase : GeometryBase
  {
    public AnnotationType AnnotationType { get; set; }
    public string PlainText { get; set; }
    public string PlainTextWithFields { get; set; }
    public string RichText { get; set; }
    public double TextHeight { get; set; }
    public double DimensionScale { get; set; }
  }

  public enum AnnotationType { Unset = 0, Aligned = 1, Angular = 2, Diameter = 3, Radius = 4, Rotated = 5, Ordinate = 6, ArcLen = 7, CenterMark = 8, Text = 9, Leader = 10, Angular3pt = 11 }

  public partial class TextEntity : AnnotationBase
  {
    public static TextEntity Create(string text, Plane plane, DimensionStyle style, bool wrapped, double rectWidth, double rotationRadians) { return default; }
  }

  public partial class Dimension : AnnotationBase
  {
    public double NumericValue { get; set; }
  }

  public partial class LinearDimension : Dimension
  {
    public static LinearDimension Create(AnnotationType dimtype, DimensionStyle dimStyle, Plane plane, Vector3d horizontal, Point3d defpoint1, Point3d defpoint2, Point3d dimlinepoint, double rotationInPlane) { return default; }
  }

  public partial class Hatch : GeometryBase
  {
    public int PatternIndex { get; set; }
    public static Hatch[] Create(Curve curve, int hatchPatternIndex, double rotationRadians, double scale, double tolerance) { return default; }
  }

  public partial class Light : GeometryBase
  {

  }

  public partial class DetailView : GeometryBase
  {
    public double PageToModelRatio { get; set; }
    public bool IsProjectionLocked { get; set; }
  }

  public partial class SurfaceCurvature 
  {
    public Vector3d Normal { get; set; }
    public double Kappa(int direction) { return default; }
    public Vector3d Direction(int direction) { return default; }
  }
}
