// Stands in for Rhino (RhinoCommon): layers, linetypes, hatch patterns, annotation styles, blocks, groups, named CPlanes.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
  public partial class Layer
  {
    internal Tables.LayerTable Table;

    public Layer() { }
    public string Name { get; set; }
    /// <summary>The names from the top parent down, joined by "::".</summary>
    public string FullPath
    {
      get
      {
        var parent = Table != null && ParentLayerId != Guid.Empty ? Table.FindId(ParentLayerId) : null;
        return parent != null && parent != this ? parent.FullPath + "::" + Name : Name;
      }
    }
    public Guid Id { get; internal set; }
    public int Index { get; internal set; } = -1;
    public Guid ParentLayerId { get; set; }
    public System.Drawing.Color Color { get; set; } = System.Drawing.Color.Black;
    public bool IsDeleted { get; internal set; }
    public bool IsLocked { get; set; }
    public bool IsVisible { get; set; } = true;
    public int LinetypeIndex { get; set; } = -1;
    public double PlotWeight { get; set; }
    public int RenderMaterialIndex { get; set; } = -1;

    internal void CopySettings(Layer from)
    {
      Name = from.Name; ParentLayerId = from.ParentLayerId; Color = from.Color; IsLocked = from.IsLocked;
      IsVisible = from.IsVisible; LinetypeIndex = from.LinetypeIndex; PlotWeight = from.PlotWeight;
      RenderMaterialIndex = from.RenderMaterialIndex;
    }
  }

  public partial class Linetype
  {
    public string Name { get; internal set; }
    public int Index { get; internal set; } = -1;
    public bool IsDeleted { get; internal set; }
  }

  public partial class HatchPattern
  {
    public string Name { get; set; }
    public int Index { get; internal set; } = -1;
    public bool IsDeleted { get; internal set; }

    /// <summary>The library patterns; each call gives a new pattern that is in no document.</summary>
    public class Defaults
    {
      public static HatchPattern Solid => new HatchPattern { Name = "Solid" };
      public static HatchPattern Hatch1 => new HatchPattern { Name = "Hatch1" };
      public static HatchPattern Hatch2 => new HatchPattern { Name = "Hatch2" };
      public static HatchPattern Hatch3 => new HatchPattern { Name = "Hatch3" };
      public static HatchPattern Dash => new HatchPattern { Name = "Dash" };
      public static HatchPattern Grid => new HatchPattern { Name = "Grid" };
      public static HatchPattern Plus => new HatchPattern { Name = "Plus" };
      public static HatchPattern Squares => new HatchPattern { Name = "Squares" };
    }
  }

  public partial class DimensionStyle
  {
    public Guid Id { get; internal set; } = Guid.NewGuid();
    public bool IsDeleted { get; internal set; }
    public string Name { get; set; }
    public double TextHeight { get; set; } = 1.0;
    public double ArrowLength { get; set; } = 1.0;
    public int LengthResolution { get; set; } = 2;
    public bool AlternateUnitsDisplay { get; set; }
    public LengthDisplay DimensionLengthDisplay { get; set; }
    public LengthDisplay AlternateDimensionLengthDisplay { get; set; }

    public enum LengthDisplay { ModelUnits = 0, InchesFractional = 1, FeetAndInches = 2, Millmeters = 3, Centimeters = 4, Meters = 5, Kilometers = 6, InchesDecimal = 7, FeetDecimal = 8, Miles = 9 }
  }

  public partial class InstanceDefinition
  {
    internal RhinoObject[] Objects = new RhinoObject[0];
    internal string Description;
    internal Point3d BasePoint;

    public string Name { get; internal set; }
    public int Index { get; internal set; } = -1;
    public bool IsDeleted { get; internal set; }
    /// <summary>The definition's pieces (objects that are not in the document's object list).</summary>
    public RhinoObject[] GetObjects() => (RhinoObject[])Objects.Clone();
  }
}

namespace Rhino.DocObjects.Tables
{
  using Rhino.DocObjects;

  public partial class LayerTableEventArgs : EventArgs { }

  public partial class LayerTable
  {
    readonly RhinoDoc _doc;
    readonly List<Layer> _layers = new List<Layer>();
    int _current;

    internal LayerTable(RhinoDoc doc)
    {
      _doc = doc;
      Store(new Layer { Name = "Default" });
    }

    public int Count => _layers.Count;
    public Layer this[int index] => index >= 0 && index < _layers.Count ? _layers[index] : null;
    public int CurrentLayerIndex { get => _current; set => SetCurrentLayerIndex(value, true); }

    public bool SetCurrentLayerIndex(int layerIndex, bool quiet)
    {
      var l = this[layerIndex];
      if (l == null || l.IsDeleted) return false;
      if (_current == layerIndex) return true;
      _current = layerIndex;
      // Handlers get an empty LayerTableEventArgs in this stub, whereas Rhino's args say what kind
      // of layer change happened and which layer index it touched.
      _doc.OnLayerTable();
      return true;
    }

    public int FindByFullPath(string layerPath, int notFoundReturnValue)
    {
      var l = _layers.FirstOrDefault(x => !x.IsDeleted && string.Equals(x.FullPath, layerPath, StringComparison.OrdinalIgnoreCase));
      return l != null ? l.Index : notFoundReturnValue;
    }

    public Layer FindId(Guid layerId) => layerId == Guid.Empty ? null : _layers.FirstOrDefault(l => l.Id == layerId);

    /// <summary>Adds a copy of the layer; -1 for an empty name, a missing parent or a sibling with the same name.</summary>
    public int Add(Layer layer)
    {
      if (layer == null || string.IsNullOrWhiteSpace(layer.Name) || layer.Name.Contains("::")) return -1;
      if (layer.ParentLayerId != Guid.Empty && FindId(layer.ParentLayerId) == null) return -1;
      if (_layers.Any(l => !l.IsDeleted && l.ParentLayerId == layer.ParentLayerId && string.Equals(l.Name, layer.Name, StringComparison.OrdinalIgnoreCase))) return -1;
      var copy = new Layer();
      copy.CopySettings(layer);
      int index = Store(copy);
      _doc.OnLayerTable();
      return index;
    }

    int Store(Layer l)
    {
      l.Table = this;
      l.Index = _layers.Count;
      l.Id = Guid.NewGuid();
      _layers.Add(l);
      return l.Index;
    }

    /// <summary>Copies the settings into the document's layer and raises LayerTableEvent.</summary>
    public bool Modify(Layer newSettings, int layerIndex, bool quiet)
    {
      var l = this[layerIndex];
      if (l == null || newSettings == null || l.IsDeleted) return false;
      if (!ReferenceEquals(l, newSettings)) l.CopySettings(newSettings);
      _doc.OnLayerTable();
      return true;
    }

    // Is the test true of the layer or any of its parents?
    bool InTree(int index, Func<Layer, bool> test)
    {
      for (var l = this[index]; l != null; l = l.ParentLayerId == Guid.Empty ? null : FindId(l.ParentLayerId))
        if (test(l)) return true;
      return false;
    }

    /// <summary>The layer and all its parents are on.</summary>
    internal bool VisibleInTree(int index) => this[index] != null && !InTree(index, l => !l.IsVisible || l.IsDeleted);
    /// <summary>The layer or one of its parents is locked.</summary>
    internal bool LockedInTree(int index) => InTree(index, l => l.IsLocked);
  }

  public partial class LinetypeTable : IEnumerable<Linetype>
  {
    static readonly string[] Standard = { "Border", "Center", "DashDot", "Dashed", "Dots", "Hidden" };
    readonly List<Linetype> _types = new List<Linetype>();

    internal LinetypeTable() { Add("Continuous"); }

    public Linetype this[int index] => index >= 0 && index < _types.Count ? _types[index] : null;
    public Linetype FindName(string name) => _types.FirstOrDefault(t => !t.IsDeleted && string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Adds Rhino's standard linetypes that are missing; returns how many were added.</summary>
    public int LoadDefaultLinetypes() => Standard.Count(n => FindName(n) == null && Add(n) >= 0);

    /// <summary>Adds a linetype by name; -1 when the name is empty or taken.</summary>
    internal int Add(string name)
    {
      if (string.IsNullOrWhiteSpace(name) || FindName(name) != null) return -1;
      _types.Add(new Linetype { Name = name, Index = _types.Count });
      return _types.Count - 1;
    }

    public IEnumerator<Linetype> GetEnumerator() => _types.Where(t => !t.IsDeleted).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public partial class HatchPatternTable
  {
    readonly List<HatchPattern> _patterns = new List<HatchPattern>();

    internal HatchPatternTable() { Add(HatchPattern.Defaults.Solid); }

    public HatchPattern this[int index] => index >= 0 && index < _patterns.Count ? _patterns[index] : null;
    public HatchPattern FindName(string name) => _patterns.FirstOrDefault(p => !p.IsDeleted && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Adds a copy of the pattern; -1 when its name is empty or taken.</summary>
    public int Add(HatchPattern pattern)
    {
      if (pattern == null || string.IsNullOrWhiteSpace(pattern.Name) || FindName(pattern.Name) != null) return -1;
      _patterns.Add(new HatchPattern { Name = pattern.Name, Index = _patterns.Count });
      return _patterns.Count - 1;
    }
  }

  public partial class DimStyleTable : IEnumerable<DimensionStyle>
  {
    readonly List<DimensionStyle> _styles = new List<DimensionStyle>();

    internal DimStyleTable() { _styles.Add(Current = new DimensionStyle { Name = "Default" }); }

    public DimensionStyle Current { get; internal set; }

    public IEnumerator<DimensionStyle> GetEnumerator() => _styles.Where(s => !s.IsDeleted).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public partial class InstanceDefinitionTable
  {
    readonly List<InstanceDefinition> _defs = new List<InstanceDefinition>();

    internal InstanceDefinitionTable() { }

    internal InstanceDefinition this[int index] => index >= 0 && index < _defs.Count ? _defs[index] : null;

    public InstanceDefinition Find(string instanceDefinitionName) =>
      _defs.FirstOrDefault(d => !d.IsDeleted && string.Equals(d.Name, instanceDefinitionName, StringComparison.OrdinalIgnoreCase));

    /// <summary>A new block definition; -1 when the name is empty or taken, or there is no geometry.</summary>
    public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
    {
      if (string.IsNullOrWhiteSpace(name) || Find(name) != null) return -1;
      var pieces = Pieces(geometry, attributes);
      if (pieces.Length == 0) return -1;
      _defs.Add(new InstanceDefinition { Name = name, Description = description, BasePoint = basePoint, Index = _defs.Count, Objects = pieces });
      return _defs.Count - 1;
    }

    public bool ModifyGeometry(int idefIndex, IEnumerable<GeometryBase> newGeometry, IEnumerable<ObjectAttributes> newAttributes)
    {
      var def = this[idefIndex];
      var pieces = Pieces(newGeometry, newAttributes);
      if (def == null || def.IsDeleted || pieces.Length == 0) return false;
      def.Objects = pieces;
      return true;
    }

    static RhinoObject[] Pieces(IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
    {
      var g = (geometry ?? Enumerable.Empty<GeometryBase>()).ToList();
      var a = (attributes ?? Enumerable.Empty<ObjectAttributes>()).ToList();
      return g.Where(x => x != null).Select((x, i) => new RhinoObject
      {
        Id = Guid.NewGuid(), Geometry = x,
        Attributes = (i < a.Count && a[i] != null ? a[i].Duplicate() : new ObjectAttributes()),
      }).ToArray();
    }
  }

  public partial class GroupTable
  {
    readonly List<string> _names = new List<string>();

    internal GroupTable() { }

    public int Find(string groupName) => _names.FindIndex(n => string.Equals(n, groupName, StringComparison.OrdinalIgnoreCase));

  }

  public partial class NamedConstructionPlaneTable
  {
    readonly List<KeyValuePair<string, Plane>> _planes = new List<KeyValuePair<string, Plane>>();

    internal NamedConstructionPlaneTable() { }

    public int Find(string name) => _planes.FindIndex(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase));

  }
}
