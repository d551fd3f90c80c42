// Stands in for Rhino (RhinoCommon): document objects, their attributes and the object table.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.Display;

namespace Rhino.DocObjects
{
  public partial class RhinoObject
  {
    internal RhinoDoc Document;
    internal bool IsHidden, Selected;
    internal List<int> Groups = new List<int>();

    public Guid Id { get; internal set; }
    public GeometryBase Geometry { get; internal set; }
    /// <summary>
    /// A new or edited attributes object takes effect here at once and raises no event, unlike
    /// Rhino, where attribute changes on an object are applied through CommitChanges.
    /// </summary>
    public ObjectAttributes Attributes { get; set; } = new ObjectAttributes();
    public bool IsDeleted { get; internal set; }
    public bool IsLocked { get; internal set; }
    /// <summary>
    /// Setting GripsOn only stores the flag here, unlike Rhino, which turns the object's control
    /// points on or off.
    /// </summary>
    public bool GripsOn { get; set; }
    /// <summary>The indices of the groups the object is in; null when it is in none.</summary>
    public int[] GetGroupList() => Groups.Count == 0 ? null : Groups.ToArray();
    /// <summary>1 when the object is selected, else 0.</summary>
    public int IsSelected(bool checkSubObjects) => Selected && !IsDeleted ? 1 : 0;
  }

  public partial class InstanceObject : RhinoObject
  {
    public InstanceDefinition InstanceDefinition { get; internal set; }
    /// <summary>Where the instance places its definition's pieces.</summary>
    internal Transform InstanceXform;
  }

  public partial class DetailViewObject : RhinoObject
  {
    public RhinoViewport Viewport { get; internal set; }
    public DetailView DetailGeometry => Geometry as DetailView;
  }

  public partial class ObjectAttributes
  {
    Dictionary<string, string> _strings = new Dictionary<string, string>();

    public ObjectAttributes() { }
    public ObjectAttributes Duplicate()
    {
      var copy = (ObjectAttributes)MemberwiseClone();
      copy._strings = new Dictionary<string, string>(_strings);
      return copy;
    }
    public string Name { get; set; }
    public int LayerIndex { get; set; }
    public int LinetypeIndex { get; set; } = -1;
    public double PlotWeight { get; set; }
    public System.Drawing.Color ObjectColor { get; set; } = System.Drawing.Color.Black;
    public ObjectColorSource ColorSource { get; set; }
    public ObjectLinetypeSource LinetypeSource { get; set; }
    public ObjectPlotWeightSource PlotWeightSource { get; set; }
    public ActiveSpace Space { get; set; } = ActiveSpace.ModelSpace;
    public Guid ViewportId { get; set; }
    public int MaterialIndex { get; set; } = -1;
    public ObjectMaterialSource MaterialSource { get; set; }
    /// <summary>Sets a user string; a null value removes the key.</summary>
    public bool SetUserString(string key, string value)
    {
      if (string.IsNullOrEmpty(key)) return false;
      if (value == null) _strings.Remove(key); else _strings[key] = value;
      return true;
    }
    public string GetUserString(string key) => key != null && _strings.TryGetValue(key, out var v) ? v : null;
  }

  public enum ObjectColorSource { ColorFromLayer = 0, ColorFromObject = 1, ColorFromMaterial = 2, ColorFromParent = 3 }

  public enum ObjectLinetypeSource { LinetypeFromLayer = 0, LinetypeFromObject = 1, LinetypeFromParent = 3 }

  public enum ObjectPlotWeightSource { PlotWeightFromLayer = 0, PlotWeightFromObject = 1, PlotWeightFromParent = 3 }

  public enum ObjectMaterialSource { MaterialFromLayer = 0, MaterialFromObject = 1, MaterialFromParent = 3 }

  public enum ActiveSpace { None = 0, ModelSpace = 1, PageSpace = 2 }

  public partial class ObjectEnumeratorSettings
  {
    public bool NormalObjects { get; set; } = true;
    public bool LockedObjects { get; set; } = true;
    public bool HiddenObjects { get; set; }
    public bool IncludeLights { get; set; }
    public bool IncludeGrips { get; set; }
    public bool IncludePhantoms { get; set; }
    public bool VisibleFilter { get; set; }
    public int LayerIndexFilter { get; set; } = -1;
  }

  public partial class RhinoObjectEventArgs : EventArgs { }
  public partial class RhinoReplaceObjectEventArgs : EventArgs { }
  public partial class RhinoObjectSelectionEventArgs : EventArgs { }
  public partial class RhinoModifyObjectAttributesEventArgs : EventArgs { }
  public partial class RhinoDeselectAllObjectsEventArgs : EventArgs { }
}

namespace Rhino.DocObjects.Tables
{
  using Rhino.DocObjects;

  public partial class ObjectTable
  {
    readonly RhinoDoc _doc;
    readonly List<RhinoObject> _all = new List<RhinoObject>();

    internal ObjectTable(RhinoDoc doc) { _doc = doc; }

    // ------------------------------------------------------------------ finding

    /// <summary>Finds an object by id, deleted ones included (as Rhino's lookup does).</summary>
    public RhinoObject FindId(Guid id) => _all.FirstOrDefault(o => o.Id == id);

    public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings)
    {
      settings ??= new ObjectEnumeratorSettings();
      foreach (var o in _all.ToList())
      {
        if (o.IsDeleted) continue;
        if (!settings.IncludeLights && o.Geometry is Light) continue;
        if (settings.LayerIndexFilter >= 0 && o.Attributes.LayerIndex != settings.LayerIndexFilter) continue;
        bool hidden = o.IsHidden, locked = !hidden && (o.IsLocked || _doc.Layers.LockedInTree(o.Attributes.LayerIndex));
        if (hidden ? !settings.HiddenObjects : locked ? !settings.LockedObjects : !settings.NormalObjects) continue;
        if (settings.VisibleFilter && !IsVisible(o)) continue;
        yield return o;
      }
    }

    /// <summary>Shown: not hidden, not deleted, and its layer and every parent layer on.</summary>
    internal bool IsVisible(RhinoObject o) => !o.IsDeleted && !o.IsHidden && _doc.Layers.VisibleInTree(o.Attributes.LayerIndex);

    // ------------------------------------------------------------------ selection

    public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) =>
      _all.Where(o => o.Selected && !o.IsDeleted && (includeLights || !(o.Geometry is Light))).ToList();

    /// <summary>Selects a visible, unlocked object; raises SelectObjects when it was not selected.</summary>
    public bool Select(Guid objectId)
    {
      var o = FindId(objectId);
      if (o == null || !IsVisible(o) || o.IsLocked || _doc.Layers.LockedInTree(o.Attributes.LayerIndex)) return false;
      if (!o.Selected) { o.Selected = true; _doc.OnSelect(); }
      return true;
    }

    /// <summary>Deselects one object, raising DeselectObjects.</summary>
    internal bool Unselect(Guid objectId)
    {
      var o = FindId(objectId);
      if (o == null || !o.Selected) return false;
      o.Selected = false;
      _doc.OnDeselect();
      return true;
    }

    public int UnselectAll()
    {
      int n = 0;
      foreach (var o in _all) if (o.Selected) { o.Selected = false; n++; }
      if (n > 0) _doc.OnDeselectAll();
      return n;
    }

    // ------------------------------------------------------------------ modes

    public bool Hide(Guid objectId, bool ignoreLayerMode) => SetMode(FindId(objectId), o => o.IsHidden = true);
    public bool Lock(Guid objectId, bool ignoreLayerMode) => SetMode(FindId(objectId), o => o.IsLocked = true);
    public bool Unlock(RhinoObject obj, bool ignoreLayerMode) => SetMode(obj, o => o.IsLocked = false);

    // A mode lives in the attributes in Rhino, so a change raises ModifyObjectAttributes.
    bool SetMode(RhinoObject o, Action<RhinoObject> set)
    {
      if (o == null || o.IsDeleted) return false;
      Unselect(o.Id);
      set(o);
      _doc.OnModifyAttributes();
      return true;
    }

    // ------------------------------------------------------------------ delete, replace, modify

    public bool Delete(RhinoObject obj, bool quiet, bool ignoreModes)
    {
      if (obj == null || obj.IsDeleted || obj.Document != _doc) return false;
      if (!ignoreModes && (obj.IsLocked || obj.IsHidden)) return false;
      Unselect(obj.Id);
      obj.IsDeleted = true;
      _doc.OnDelete();
      return true;
    }

    /// <summary>Moves, turns or scales an object in place and raises ReplaceRhinoObject (what Move, Rotate and Scale do).</summary>
    internal bool Transform(RhinoObject obj, Transform xform)
    {
      // Unlike RhinoCommon's ObjectTable.Transform, which takes a deleteOriginal flag and returns
      // the id of the transformed object, this changes the object in place and keeps its id.
      if (obj == null || obj.IsDeleted) return false;
      if (obj is InstanceObject io) io.InstanceXform = xform * io.InstanceXform;
      else if (obj.Geometry == null || !obj.Geometry.Transform(xform)) return false;
      _doc.OnReplace();
      return true;
    }

    // ------------------------------------------------------------------ adding

    internal Guid Add(RhinoObject o, GeometryBase geometry, ObjectAttributes attributes)
    {
      var a = attributes?.Duplicate() ?? new ObjectAttributes { LayerIndex = _doc.Layers.CurrentLayerIndex };
      var layer = _doc.Layers[a.LayerIndex];
      if (layer == null || layer.IsDeleted) a.LayerIndex = _doc.Layers.CurrentLayerIndex;
      o.Document = _doc;
      o.Id = Guid.NewGuid();
      o.Geometry = geometry;
      o.Attributes = a;
      _all.Add(o);
      _doc.OnAdd();
      return o.Id;
    }

    Guid Add(GeometryBase g, ObjectAttributes a) => g == null ? Guid.Empty : Add(new RhinoObject(), g, a);

    public Guid AddCurve(Curve curve, ObjectAttributes attributes) => Add(curve, attributes);
    public Guid AddExtrusion(Extrusion extrusion, ObjectAttributes attributes) => Add(extrusion, attributes);
    public Guid AddBrep(Brep brep, ObjectAttributes attributes) => Add(brep, attributes);
    public Guid AddSurface(Surface surface, ObjectAttributes attributes) => Add(surface, attributes);
    public Guid AddMesh(Mesh mesh, ObjectAttributes attributes) => Add(mesh, attributes);
    public Guid AddSubD(SubD subD, ObjectAttributes attributes) => Add(subD, attributes);
    public Guid AddPointCloud(PointCloud cloud, ObjectAttributes attributes) => Add(cloud, attributes);
    public Guid AddPoint(Point3d point, ObjectAttributes attributes) => Add(new Point(point), attributes);
    public Guid AddText(TextEntity text, ObjectAttributes attributes) => Add(text, attributes);
    public Guid AddLinearDimension(LinearDimension dimension, ObjectAttributes attributes) => Add(dimension, attributes);
    public Guid AddHatch(Hatch hatch, ObjectAttributes attributes) => Add(hatch, attributes);

    /// <summary>A clipping plane object; it carries no geometry here (its surface is not rebuilt).</summary>
    public Guid AddClippingPlane(Plane plane, double uMagnitude, double vMagnitude, IEnumerable<Guid> clippedViewportIds, ObjectAttributes attributes)
    {
      if (clippedViewportIds == null || !clippedViewportIds.Any() || uMagnitude <= 0 || vMagnitude <= 0) return Guid.Empty;
      return Add(new RhinoObject(), null, attributes);
    }

    public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes attributes)
    {
      var def = _doc.InstanceDefinitions[instanceDefinitionIndex];
      if (def == null || def.IsDeleted) return Guid.Empty;
      return Add(new InstanceObject { InstanceDefinition = def, InstanceXform = instanceXform }, null, attributes);
    }
  }
}
