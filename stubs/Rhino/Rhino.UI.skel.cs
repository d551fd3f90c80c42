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

namespace Rhino.UI
{
  public partial class Panels 
  {
    public static void RegisterPanel(Rhino.PlugIns.PlugIn plugin, Type type, string caption, System.Drawing.Icon icon, PanelType panelType) { }
    public static void OpenPanel(Guid panelId, bool makeSelectedPanel) { }
    public static Guid OpenPanel(Guid dockBarId, Guid panelId, bool makeSelectedPanel) { return default; }
    public static bool OpenPanelAsSibling(Guid panelId, Guid siblingPanelId, bool makeSelectedPanel) { return default; }
    public static void ClosePanel(Guid panelId) { }
    public static bool IsPanelVisible(Guid panelId) { return default; }
    public static bool IsPanelVisible(Guid panelId, bool isSelectedTab) { return default; }
    public static Guid PanelDockBar(Guid panelId) { return default; }
  }

  public partial class PanelIds 
  {
    public static Guid Layers { get; set; }
    public static Guid ObjectProperties { get; set; }
    public static Guid Materials { get; set; }
    public static Guid Display { get; set; }
    public static Guid Environment { get; set; }
    public static Guid GroundPlane { get; set; }
    public static Guid LightManager { get; set; }
    public static Guid Rendering { get; set; }
    public static Guid Sun { get; set; }
    public static Guid Libraries { get; set; }
    public static Guid Notes { get; set; }
    public static Guid ContextHelp { get; set; }
  }

  public enum PanelType { PerDoc = 0, System = 1 }
}
