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

namespace Rhino.ApplicationSettings
{
  public partial class ModelAidSettings 
  {
    public static bool Ortho { get; set; }
    public static bool GridSnap { get; set; }
    public static bool Planar { get; set; }
    public static bool Osnap { get; set; }
    public static bool ProjectSnapToCPlane { get; set; }
    public static OsnapModes OsnapModes { get; set; }
  }

  public partial class HistorySettings 
  {
    public static bool RecordingEnabled { get; set; }
  }

  public partial class CommandAliasList 
  {
    public static bool IsAlias(string alias) { return default; }
    public static string GetMacro(string alias) { return default; }
  }

  public enum OsnapModes { None = 0, Near = 2, Focus = 8, Center = 0x20, Vertex = 0x40, Knot = 0x80, Quadrant = 0x200, Midpoint = 0x800, Intersection = 0x2000, End = 0x20000, Perpendicular = 0x80000, Tangent = 0x200000, Point = 0x8000000 }
}
