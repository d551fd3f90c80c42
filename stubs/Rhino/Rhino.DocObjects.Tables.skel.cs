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

namespace Rhino.DocObjects.Tables
{
  public partial class LayerTableEventArgs : EventArgs
  {

  }

  public partial class ObjectTable 
  {
    public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings) { return default; }
    public RhinoObject FindId(Guid id) { return default; }
    public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) { return default; }
    public bool Select(Guid objectId) { return default; }
    public int UnselectAll() { return default; }
    public bool Hide(Guid objectId, bool ignoreLayerMode) { return default; }
    public bool Lock(Guid objectId, bool ignoreLayerMode) { return default; }
    public bool Unlock(RhinoObject obj, bool ignoreLayerMode) { return default; }
    public bool Delete(RhinoObject obj, bool quiet, bool ignoreModes) { return default; }
    public Guid AddCurve(Curve curve, ObjectAttributes attributes) { return default; }
    public Guid AddExtrusion(Extrusion extrusion, ObjectAttributes attributes) { return default; }
    public Guid AddBrep(Brep brep, ObjectAttributes attributes) { return default; }
    public Guid AddSurface(Surface surface, ObjectAttributes attributes) { return default; }
    public Guid AddMesh(Mesh mesh, ObjectAttributes attributes) { return default; }
    public Guid AddSubD(SubD subD, ObjectAttributes attributes) { return default; }
    public Guid AddPointCloud(PointCloud cloud, ObjectAttributes attributes) { return default; }
    public Guid AddPoint(Point3d point, ObjectAttributes attributes) { return default; }
    public Guid AddText(TextEntity text, ObjectAttributes attributes) { return default; }
    public Guid AddLinearDimension(LinearDimension dimension, ObjectAttributes attributes) { return default; }
    public Guid AddHatch(Hatch hatch, ObjectAttributes attributes) { return default; }
    public Guid AddClippingPlane(Plane plane, double uMagnitude, double vMagnitude, IEnumerable<Guid> clippedViewportIds, ObjectAttributes attributes) { return default; }
    public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes attributes) { return default; }
  }

  public partial class LayerTable 
  {
    public int Count { get; set; }
    public Layer this[int index] => default;
    public int CurrentLayerIndex { get; set; }
    public bool SetCurrentLayerIndex(int layerIndex, bool quiet) { return default; }
    public int FindByFullPath(string layerPath, int notFoundReturnValue) { return default; }
    public int Add(Layer layer) { return default; }
    public bool Modify(Layer newSettings, int layerIndex, bool quiet) { return default; }
  }

  public partial class ViewTable 
  {
    public RhinoView ActiveView { get; set; }
    public RhinoView Find(string mainViewportName, bool compareCaptions) { return default; }
    public RhinoView[] GetStandardRhinoViews() { return default; }
    public RhinoPageView[] GetPageViews() { return default; }
    public void Redraw() { }
  }

  public partial class GroupTable 
  {
    public int Find(string groupName) { return default; }
  }

  public partial class HatchPatternTable 
  {
    public HatchPattern this[int index] => default;
    public HatchPattern FindName(string name) { return default; }
    public int Add(HatchPattern pattern) { return default; }
  }

  public partial class InstanceDefinitionTable 
  {
    public InstanceDefinition Find(string instanceDefinitionName) { return default; }
    public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes) { return default; }
    public bool ModifyGeometry(int idefIndex, IEnumerable<GeometryBase> newGeometry, IEnumerable<ObjectAttributes> newAttributes) { return default; }
  }

  public partial class LinetypeTable : IEnumerable<Linetype>
  {
    public Linetype this[int index] => default;
    public Linetype FindName(string name) { return default; }
    public int LoadDefaultLinetypes() { return default; }
    public IEnumerator<Linetype> GetEnumerator() { return default; }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public partial class DimStyleTable : IEnumerable<DimensionStyle>
  {
    public DimensionStyle Current { get; set; }
    public IEnumerator<DimensionStyle> GetEnumerator() { return default; }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public partial class NamedConstructionPlaneTable 
  {
    public int Find(string name) { return default; }
  }
}
