// Stands in for Rhino (RhinoCommon): the application settings the plug-in reads (modelling aids, history, aliases).
using System;
using System.Collections.Generic;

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
    /// <summary>
    /// Nothing fills this alias table, so IsAlias is always false and GetMacro always null, unlike
    /// Rhino, which answers from its alias list.
    /// </summary>
    static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public static bool IsAlias(string alias) => alias != null && Aliases.ContainsKey(alias);
    public static string GetMacro(string alias) => alias != null && Aliases.TryGetValue(alias, out var m) ? m : null;
  }

  [Flags]
  public enum OsnapModes { None = 0, Near = 2, Focus = 8, Center = 0x20, Vertex = 0x40, Knot = 0x80, Quadrant = 0x200, Midpoint = 0x800, Intersection = 0x2000, End = 0x20000, Perpendicular = 0x80000, Tangent = 0x200000, Point = 0x8000000 }
}
