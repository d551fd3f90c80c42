// Stands in for Rhino (RhinoCommon): compile skeleton of the members the plug-in's Geo class calls.
using System;
using System.Collections.Generic;

namespace Rhino.DocObjects
{
  public partial class RhinoObject
  {
    public int IsSelected(bool checkSubObjects) { return default; }
  }
  public partial class ObjectAttributes
  {
    public int MaterialIndex { get; set; }
    public ObjectMaterialSource MaterialSource { get; set; }
  }
  public enum ObjectMaterialSource { MaterialFromLayer = 0, MaterialFromObject = 1, MaterialFromParent = 3 }
  public partial class Layer
  {
    public int RenderMaterialIndex { get; set; }
  }
}

namespace Rhino.DocObjects.Tables
{
  public partial class LayerTable
  {
    public Rhino.DocObjects.Layer FindId(Guid layerId) { return default; }
  }
}
