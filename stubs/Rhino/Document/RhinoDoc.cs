// Stands in for Rhino (RhinoCommon): the document, its tables, units, undo records and document events.
using System;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("LearnRhino9.Tests")]

namespace Rhino
{
  public partial class RhinoDoc
  {
    static uint _lastSerial;
    static RhinoDoc _active;
    uint _undo, _undoOpen;

    RhinoDoc()
    {
      RuntimeSerialNumber = ++_lastSerial;
      Objects = new ObjectTable(this);
      Layers = new LayerTable(this);
      Views = new ViewTable(this);
      Groups = new GroupTable();
      HatchPatterns = new HatchPatternTable();
      InstanceDefinitions = new InstanceDefinitionTable();
      Linetypes = new LinetypeTable();
      DimStyles = new DimStyleTable();
      NamedConstructionPlanes = new NamedConstructionPlaneTable();
    }

    /// <summary>A new empty document made active, raising NewDocument and ActiveDocumentChanged as Rhino does.</summary>
    internal static RhinoDoc Create()
    {
      var doc = new RhinoDoc();
      _active = doc;
      NewDocument?.Invoke(null, new DocumentEventArgs { Document = doc });
      ActiveDocumentChanged?.Invoke(null, new DocumentEventArgs { Document = doc });
      return doc;
    }

    public static RhinoDoc ActiveDoc
    {
      get => _active;
      internal set
      {
        if (ReferenceEquals(_active, value)) return;
        _active = value;
        ActiveDocumentChanged?.Invoke(null, new DocumentEventArgs { Document = value });
      }
    }

    public ObjectTable Objects { get; }
    public LayerTable Layers { get; }
    public ViewTable Views { get; }
    public GroupTable Groups { get; }
    public HatchPatternTable HatchPatterns { get; }
    public InstanceDefinitionTable InstanceDefinitions { get; }
    public LinetypeTable Linetypes { get; }
    public DimStyleTable DimStyles { get; }
    public NamedConstructionPlaneTable NamedConstructionPlanes { get; }
    public double ModelAbsoluteTolerance { get; set; } = 0.001;
    public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
    public UnitSystem PageUnitSystem { get; set; } = UnitSystem.Millimeters;
    public bool Modified { get; set; }
    public string Path { get; internal set; }
    public uint RuntimeSerialNumber { get; }

    /// <summary>
    /// The description is ignored and no changes are recorded, so unlike Rhino, where Undo reverses
    /// what was done between begin and end, this stub only tracks that one record is open: a second
    /// begin before its end returns 0.
    /// </summary>
    public uint BeginUndoRecord(string description) => _undoOpen != 0 ? 0 : (_undoOpen = ++_undo);
    public bool EndUndoRecord(uint undoRecordSerialNumber)
    {
      if (undoRecordSerialNumber == 0 || undoRecordSerialNumber != _undoOpen) return false;
      _undoOpen = 0;
      return true;
    }

    public static event EventHandler<DocumentEventArgs> ActiveDocumentChanged;
    public static event EventHandler<DocumentOpenEventArgs> EndOpenDocument;
    public static event EventHandler<DocumentEventArgs> NewDocument;
    public static event EventHandler<LayerTableEventArgs> LayerTableEvent;
    public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject;
    public static event EventHandler<RhinoObjectEventArgs> DeleteRhinoObject;
    public static event EventHandler<RhinoObjectEventArgs> UndeleteRhinoObject;
    public static event EventHandler<RhinoReplaceObjectEventArgs> ReplaceRhinoObject;
    public static event EventHandler<RhinoModifyObjectAttributesEventArgs> ModifyObjectAttributes;
    public static event EventHandler<RhinoObjectSelectionEventArgs> SelectObjects;
    public static event EventHandler<RhinoObjectSelectionEventArgs> DeselectObjects;
    public static event EventHandler<RhinoDeselectAllObjectsEventArgs> DeselectAllObjects;

    // The tables raise the static events through these.
    internal void OnLayerTable() { Modified = true; LayerTableEvent?.Invoke(this, new LayerTableEventArgs()); }
    /// <summary>
    /// The object events here are raised with args built with no arguments, so they name no object,
    /// whereas Rhino's args give the added, deleted or changed object and its id.
    /// </summary>
    internal void OnAdd() { Modified = true; AddRhinoObject?.Invoke(this, new RhinoObjectEventArgs()); }
    internal void OnDelete() { Modified = true; DeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs()); }
    internal void OnReplace() { Modified = true; ReplaceRhinoObject?.Invoke(this, new RhinoReplaceObjectEventArgs()); }
    internal void OnModifyAttributes() { Modified = true; ModifyObjectAttributes?.Invoke(this, new RhinoModifyObjectAttributesEventArgs()); }
    internal void OnSelect() => SelectObjects?.Invoke(this, new RhinoObjectSelectionEventArgs());
    internal void OnDeselect() => DeselectObjects?.Invoke(this, new RhinoObjectSelectionEventArgs());
    internal void OnDeselectAll() => DeselectAllObjects?.Invoke(this, new RhinoDeselectAllObjectsEventArgs());
  }

  public static partial class RhinoMath
  {
    public static double ToRadians(double degrees) => degrees * Math.PI / 180.0;

    /// <summary>The factor that turns a length in one unit system into the other.</summary>
    public static double UnitScale(UnitSystem from, UnitSystem to) => Meters(from) / Meters(to);

    static double Meters(UnitSystem u) => u switch
    {
      UnitSystem.Microns => 1e-6, UnitSystem.Millimeters => 1e-3, UnitSystem.Centimeters => 1e-2,
      UnitSystem.Meters => 1, UnitSystem.Kilometers => 1e3, UnitSystem.Microinches => 2.54e-8,
      UnitSystem.Mils => 2.54e-5, UnitSystem.Inches => 0.0254, UnitSystem.Feet => 0.3048,
      UnitSystem.Miles => 1609.344, UnitSystem.Angstroms => 1e-10, UnitSystem.Nanometers => 1e-9,
      UnitSystem.Decimeters => 0.1, UnitSystem.Dekameters => 10, UnitSystem.Hectometers => 100,
      UnitSystem.Megameters => 1e6, UnitSystem.Gigameters => 1e9, UnitSystem.Yards => 0.9144,
      UnitSystem.NauticalMiles => 1852, UnitSystem.AstronomicalUnits => 1.495978707e11,
      UnitSystem.LightYears => 9.4607304725808e15, UnitSystem.Parsecs => 3.08567758149137e16,
      _ => 1,
    };
  }

  public enum UnitSystem { None = 0, Microns = 1, Millimeters = 2, Centimeters = 3, Meters = 4, Kilometers = 5, Microinches = 6, Mils = 7, Inches = 8, Feet = 9, Miles = 10, CustomUnits = 11, Angstroms = 12, Nanometers = 13, Decimeters = 14, Dekameters = 15, Hectometers = 16, Megameters = 17, Gigameters = 18, Yards = 19, NauticalMiles = 20, AstronomicalUnits = 21, LightYears = 22, Parsecs = 23, Unset = 255 }

  public partial class DocumentEventArgs : EventArgs
  {
    public RhinoDoc Document { get; internal set; }
  }

  public partial class DocumentOpenEventArgs : DocumentEventArgs
  {
    public bool Merge { get; internal set; }
    public bool Reference { get; internal set; }
  }
}
