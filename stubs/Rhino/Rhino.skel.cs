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

namespace Rhino
{
  public partial class RhinoDoc 
  {
    public static RhinoDoc ActiveDoc { get; set; }
    public ObjectTable Objects { get; set; }
    public LayerTable Layers { get; set; }
    public ViewTable Views { get; set; }
    public GroupTable Groups { get; set; }
    public HatchPatternTable HatchPatterns { get; set; }
    public InstanceDefinitionTable InstanceDefinitions { get; set; }
    public LinetypeTable Linetypes { get; set; }
    public DimStyleTable DimStyles { get; set; }
    public NamedConstructionPlaneTable NamedConstructionPlanes { get; set; }
    public double ModelAbsoluteTolerance { get; set; }
    public UnitSystem ModelUnitSystem { get; set; }
    public UnitSystem PageUnitSystem { get; set; }
    public bool Modified { get; set; }
    public string Path { get; set; }
    public uint RuntimeSerialNumber { get; set; }
    public uint BeginUndoRecord(string description) { return default; }
    public bool EndUndoRecord(uint undoRecordSerialNumber) { return default; }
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
  }

  public static partial class RhinoApp 
  {
    public static void WriteLine(string message) { }
    public static Version Version { get; set; }
    public static string CommandHistoryWindowText { get; set; }
    public static bool RunScript(string script, bool echo) { return default; }
    public static event EventHandler Idle;
  }

  public static partial class RhinoMath 
  {
    public static double ToRadians(double degrees) { return default; }
    public static double UnitScale(UnitSystem from, UnitSystem to) { return default; }
  }

  public enum UnitSystem { None = 0, Microns = 1, Millimeters = 2, Centimeters = 3, Meters = 4, Kilometers = 5, Microinches = 6, Mils = 7, Inches = 8, Feet = 9, Miles = 10, CustomUnits = 11, Angstroms = 12, Nanometers = 13, Decimeters = 14, Dekameters = 15, Hectometers = 16, Megameters = 17, Gigameters = 18, Yards = 19, NauticalMiles = 20, AstronomicalUnits = 21, LightYears = 22, Parsecs = 23, Unset = 255 }

  public partial class DocumentEventArgs : EventArgs
  {
    public RhinoDoc Document { get; set; }
  }

  public partial class DocumentOpenEventArgs : DocumentEventArgs
  {
    public bool Merge { get; set; }
    public bool Reference { get; set; }
  }

  public partial class PersistentSettings 
  {
    public string GetString(string key, string defaultValue) { return default; }
  }
}
