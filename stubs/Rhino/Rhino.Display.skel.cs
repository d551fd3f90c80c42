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

namespace Rhino.Display
{
  public partial class RhinoView 
  {
    public RhinoViewport ActiveViewport { get; set; }
    public RhinoViewport MainViewport { get; set; }
    public bool Maximized { get; set; }
    public System.Drawing.Rectangle ClientRectangle { get; set; }
  }

  public partial class RhinoPageView : RhinoView
  {
    public string PageName { get; set; }
    public double PageWidth { get; set; }
    public double PageHeight { get; set; }
    public DetailViewObject[] GetDetailViews() { return default; }
  }

  public partial class RhinoViewport 
  {
    public Guid Id { get; set; }
    public string Name { get; set; }
    public Point3d CameraLocation { get; set; }
    public Point3d CameraTarget { get; set; }
    public Vector3d CameraDirection { get; set; }
    public double Camera35mmLensLength { get; set; }
    public bool IsParallelProjection { get; set; }
    public bool IsPerspectiveProjection { get; set; }
    public DisplayModeDescription DisplayMode { get; set; }
    public Plane ConstructionPlane() { return default; }
    public bool IsVisible(BoundingBox bbox) { return default; }
    public bool ZoomBoundingBox(BoundingBox box) { return default; }
    public bool ZoomExtents() { return default; }
    public void PushViewProjection() { }
    public bool PopViewProjection() { return default; }
  }

  public partial class DisplayModeDescription 
  {
    public string EnglishName { get; set; }
  }
}
