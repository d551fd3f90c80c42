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

namespace Rhino.DocObjects
{
  public partial class RhinoObject 
  {
    public Guid Id { get; set; }
    public GeometryBase Geometry { get; set; }
    public ObjectAttributes Attributes { get; set; }
    public bool IsDeleted { get; set; }
    public bool IsLocked { get; set; }
    public bool GripsOn { get; set; }
    public int[] GetGroupList() { return default; }
  }

  public partial class InstanceObject : RhinoObject
  {
    public InstanceDefinition InstanceDefinition { get; set; }
  }

  public partial class DetailViewObject : RhinoObject
  {
    public RhinoViewport Viewport { get; set; }
    public DetailView DetailGeometry { get; set; }
  }

  public partial class ObjectAttributes 
  {
    public ObjectAttributes() { }
    public ObjectAttributes Duplicate() { return default; }
    public string Name { get; set; }
    public int LayerIndex { get; set; }
    public int LinetypeIndex { get; set; }
    public double PlotWeight { get; set; }
    public System.Drawing.Color ObjectColor { get; set; }
    public ObjectColorSource ColorSource { get; set; }
    public ObjectLinetypeSource LinetypeSource { get; set; }
    public ObjectPlotWeightSource PlotWeightSource { get; set; }
    public ActiveSpace Space { get; set; }
    public Guid ViewportId { get; set; }
    public bool SetUserString(string key, string value) { return default; }
    public string GetUserString(string key) { return default; }
  }

  public enum ObjectColorSource { ColorFromLayer = 0, ColorFromObject = 1, ColorFromMaterial = 2, ColorFromParent = 3 }

  public enum ObjectLinetypeSource { LinetypeFromLayer = 0, LinetypeFromObject = 1, LinetypeFromParent = 3 }

  public enum ObjectPlotWeightSource { PlotWeightFromLayer = 0, PlotWeightFromObject = 1, PlotWeightFromParent = 3 }

  public enum ActiveSpace { None = 0, ModelSpace = 1, PageSpace = 2 }

  public partial class ObjectEnumeratorSettings 
  {
    public bool NormalObjects { get; set; }
    public bool LockedObjects { get; set; }
    public bool HiddenObjects { get; set; }
    public bool IncludeLights { get; set; }
    public bool IncludeGrips { get; set; }
    public bool IncludePhantoms { get; set; }
    public bool VisibleFilter { get; set; }
    public int LayerIndexFilter { get; set; }
  }

  public partial class Layer 
  {
    public Layer() { }
    public string Name { get; set; }
    public string FullPath { get; set; }
    public Guid Id { get; set; }
    public int Index { get; set; }
    public Guid ParentLayerId { get; set; }
    public System.Drawing.Color Color { get; set; }
    public bool IsDeleted { get; set; }
    public bool IsLocked { get; set; }
    public bool IsVisible { get; set; }
    public int LinetypeIndex { get; set; }
    public double PlotWeight { get; set; }
  }

  public partial class Linetype 
  {
    public string Name { get; set; }
    public int Index { get; set; }
    public bool IsDeleted { get; set; }
  }

  public partial class HatchPattern 
  {
    public string Name { get; set; }
    public int Index { get; set; }
    public bool IsDeleted { get; set; }
  }

  public partial class HatchPattern
  {
    public class Defaults
    {
      public static HatchPattern Solid { get; set; }
      public static HatchPattern Hatch1 { get; set; }
      public static HatchPattern Hatch2 { get; set; }
      public static HatchPattern Hatch3 { get; set; }
      public static HatchPattern Dash { get; set; }
      public static HatchPattern Grid { get; set; }
      public static HatchPattern Plus { get; set; }
      public static HatchPattern Squares { get; set; }
    }
  }

  public partial class DimensionStyle 
  {
    public Guid Id { get; set; }
    public bool IsDeleted { get; set; }
    public string Name { get; set; }
    public double TextHeight { get; set; }
    public double ArrowLength { get; set; }
    public int LengthResolution { get; set; }
    public bool AlternateUnitsDisplay { get; set; }
    public LengthDisplay DimensionLengthDisplay { get; set; }
    public LengthDisplay AlternateDimensionLengthDisplay { get; set; }
  }

  public partial class InstanceDefinition 
  {
    public string Name { get; set; }
    public int Index { get; set; }
    public bool IsDeleted { get; set; }
    public RhinoObject[] GetObjects() { return default; }
  }

  public partial class RhinoObjectEventArgs : EventArgs
  {

  }

  public partial class RhinoReplaceObjectEventArgs : EventArgs
  {

  }

  public partial class RhinoObjectSelectionEventArgs : EventArgs
  {

  }

  public partial class RhinoModifyObjectAttributesEventArgs : EventArgs
  {

  }

  public partial class RhinoDeselectAllObjectsEventArgs : EventArgs
  {

  }

  public partial class DimensionStyle
  {
    public enum LengthDisplay { ModelUnits = 0, InchesFractional = 1, FeetAndInches = 2, Millmeters = 3, Centimeters = 4, Meters = 5, Kilometers = 6, InchesDecimal = 7, FeetDecimal = 8, Miles = 9 }
  }
}
