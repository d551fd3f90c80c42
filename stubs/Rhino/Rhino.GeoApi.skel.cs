// Stands in for Rhino (RhinoCommon): compile skeleton of the members the plug-in's Geo class calls.
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace Rhino.Geometry
{
  public partial class GeometryBase
  {
    public bool IsValid { get; set; }
  }
  public partial class Curve
  {
    public bool TryGetCircle(out Circle circle, double tolerance) { circle = default; return default; }
    public bool TryGetArc(out Arc arc, double tolerance) { arc = default; return default; }
    public bool TryGetEllipse(out Ellipse ellipse, double tolerance) { ellipse = default; return default; }
    public bool TryGetPolyline(out Polyline polyline) { polyline = default; return default; }
    public bool IsLinear(double tolerance) { return default; }
    public bool IsPolyline() { return default; }
  }
  public partial class PolyCurve : Curve
  {
    public int SegmentCount { get; set; }
    public Curve SegmentCurve(int index) { return default; }
  }
  public partial class PolylineCurve
  {
    public int PointCount { get; set; }
  }
  public partial class Polyline : List<Point3d>
  {
    public int SegmentCount { get; set; }
    public bool IsClosed { get; set; }
  }
  public partial class AreaMassProperties
  {
    public double Area { get; set; }
    public Point3d Centroid { get; set; }
    public static AreaMassProperties Compute(Curve closedPlanarCurve) { return default; }
    public static AreaMassProperties Compute(Brep brep) { return default; }
    public static AreaMassProperties Compute(Surface surface) { return default; }
    public static AreaMassProperties Compute(Mesh mesh) { return default; }
  }
  public partial class VolumeMassProperties
  {
    public double Volume { get; set; }
    public Point3d Centroid { get; set; }
    public static VolumeMassProperties Compute(Brep brep) { return default; }
    public static VolumeMassProperties Compute(Surface surface) { return default; }
    public static VolumeMassProperties Compute(Mesh mesh) { return default; }
  }
  public partial class BrepEdge
  {
    public double Tolerance { get; set; }
  }
  public partial class Brep
  {
    public Brep[] GetConnectedComponents() { return default; }
    public BrepLoopList Loops { get; set; }
  }
  public partial class BrepFace
  {
    public BrepLoopList Loops { get; set; }
    public Brep DuplicateFace(bool duplicateMeshes) { return default; }
  }
  public partial class BrepLoopList : List<BrepLoop> { }
  public partial class BrepLoop
  {
    public BrepLoopType LoopType { get; set; }
  }
  public enum BrepLoopType { Unknown = 0, Outer = 1, Inner = 2, Slit = 3, CurveOnSurface = 4, PointOnSurface = 5 }
  public partial class Surface
  {
    public NurbsSurface ToNurbsSurface() { return default; }
  }
  public partial class Extrusion
  {
    public bool IsSolid { get; set; }
  }
  public partial class SubD
  {
    public bool IsSolid { get; set; }
    public SubDFaceList Faces { get; set; }
  }
  public partial class SubDFaceList
  {
    public int Count { get; set; }
  }
  public partial class SubDEdge
  {
    public SubDEdgeTag Tag { get; set; }
  }
  public partial class Mesh
  {
    public MeshTopologyEdgeList TopologyEdges { get; set; }
    public Mesh[] SplitDisjointPieces() { return default; }
    public Mesh DuplicateMesh() { return default; }
  }
  public partial class MeshFaceList
  {
    public int QuadCount { get; set; }
    public int TriangleCount { get; set; }
  }
  public partial class MeshTopologyEdgeList
  {
    public int Count { get; set; }
    public int[] GetConnectedFaces(int topologyEdgeIndex) { return default; }
  }
  public partial class Hatch
  {
    public double PatternRotation { get; set; }
  }
}

