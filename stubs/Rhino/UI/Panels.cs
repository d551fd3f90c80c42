// Stands in for Rhino (RhinoCommon): dockable panels, the dock bars that hold them, and Rhino's own panel ids.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.UI
{
  public partial class Panels
  {
    // A dock bar: its tabs in order and the one in front.
    sealed class DockBar { public Guid Id; public readonly List<Guid> Tabs = new List<Guid>(); public Guid Selected; }

    static readonly Guid RhinoDockId = new Guid("1776d09c-d81b-46c4-b33d-922858289ba2");
    static readonly List<DockBar> Docks = new List<DockBar>();
    static readonly Dictionary<Guid, Type> Registered = new Dictionary<Guid, Type>();
    static readonly Dictionary<Guid, object> Created = new Dictionary<Guid, object>();
    static readonly Dictionary<Guid, Guid> LastDock = new Dictionary<Guid, Guid>();
    static readonly List<Guid> Opened = new List<Guid>();       // open order, latest last

    // Rhino's own panels start open together in one dock bar, Properties in front.
    static Panels()
    {
      var rhino = new DockBar { Id = RhinoDockId };
      rhino.Tabs.AddRange(PanelIds.All);
      rhino.Selected = PanelIds.ObjectProperties;
      Docks.Add(rhino);
    }

    public static void RegisterPanel(Rhino.PlugIns.PlugIn plugin, Type type, string caption, System.Drawing.Icon icon, PanelType panelType)
    {
      if (type != null) Registered[type.GUID] = type;
    }

    /// <summary>
    /// Shows a panel. An open one stays in its dock bar (brought to the front when asked); a closed one returns to
    /// the dock bar it was last in, Rhino's own panels to Rhino's dock bar, any other to a new floating dock bar.
    /// </summary>
    public static void OpenPanel(Guid panelId, bool makeSelectedPanel)
    {
      if (panelId == Guid.Empty) return;
      var dock = DockOf(panelId);
      if (dock == null)
      {
        dock = LastDock.TryGetValue(panelId, out var last) ? Docks.FirstOrDefault(d => d.Id == last) : null;
        if (dock == null && PanelIds.All.Contains(panelId)) dock = Docks.First(d => d.Id == RhinoDockId);
        if (dock == null) Docks.Add(dock = new DockBar { Id = Guid.NewGuid() });
      }
      Place(dock, panelId, makeSelectedPanel);
    }

    /// <summary>Shows the panel in that dock bar and returns its id; Guid.Empty when there is no such dock bar.</summary>
    public static Guid OpenPanel(Guid dockBarId, Guid panelId, bool makeSelectedPanel)
    {
      var dock = Docks.FirstOrDefault(d => d.Id == dockBarId);
      if (dock == null || panelId == Guid.Empty) return Guid.Empty;
      Place(dock, panelId, makeSelectedPanel);
      return dock.Id;
    }

    /// <summary>Shows the panel in the dock bar of an open sibling panel; false when the sibling is not open.</summary>
    public static bool OpenPanelAsSibling(Guid panelId, Guid siblingPanelId, bool makeSelectedPanel)
    {
      var dock = DockOf(siblingPanelId);
      if (dock == null || panelId == Guid.Empty) return false;
      Place(dock, panelId, makeSelectedPanel);
      return true;
    }

    public static void ClosePanel(Guid panelId)
    {
      var dock = DockOf(panelId);
      if (dock == null) return;
      Remove(dock, panelId);
      LastDock[panelId] = dock.Id;
      Opened.Remove(panelId);
      if (Created.TryGetValue(panelId, out var panel)) HeadlessEto.Unload(panel as Eto.Forms.Control);
    }

    public static bool IsPanelVisible(Guid panelId) => DockOf(panelId) != null;

    /// <summary>Open; with isSelectedTab, also the tab in front of its dock bar.</summary>
    public static bool IsPanelVisible(Guid panelId, bool isSelectedTab)
    {
      var dock = DockOf(panelId);
      return dock != null && (!isSelectedTab || dock.Selected == panelId);
    }

    public static Guid PanelDockBar(Guid panelId) => DockOf(panelId)?.Id ?? Guid.Empty;

    /// <summary>The plug-in panel opened last and still open, or null: what Main's screen actions drive.</summary>
    internal static object OpenPluginPanel()
    {
      for (int i = Opened.Count - 1; i >= 0; i--)
        if (Created.TryGetValue(Opened[i], out var panel)) return panel;
      return null;
    }

    static DockBar DockOf(Guid panelId) => Docks.FirstOrDefault(d => d.Tabs.Contains(panelId));

    // Puts a panel into a dock bar (moving it from another), making the registered panel on first use.
    static void Place(DockBar dock, Guid panelId, bool select)
    {
      var from = DockOf(panelId);
      bool opening = from == null;
      if (from != null && from != dock) Remove(from, panelId);
      if (!dock.Tabs.Contains(panelId)) dock.Tabs.Add(panelId);
      if (select || dock.Selected == Guid.Empty) dock.Selected = panelId;
      if (!opening) return;
      Opened.Remove(panelId);
      Opened.Add(panelId);
      if (!Created.TryGetValue(panelId, out var panel) && Registered.TryGetValue(panelId, out var type))
        Created[panelId] = panel = Make(type);
      if (panel != null) HeadlessEto.Load(panel as Eto.Forms.Control);
    }

    static void Remove(DockBar dock, Guid panelId)
    {
      dock.Tabs.Remove(panelId);
      if (dock.Selected == panelId) dock.Selected = dock.Tabs.Count > 0 ? dock.Tabs[dock.Tabs.Count - 1] : Guid.Empty;
      // A floating dock bar closes with its last panel; Rhino's own stays.
      if (dock.Tabs.Count == 0 && dock.Id != RhinoDockId) Docks.Remove(dock);
    }

    // Made with the active document's serial number when the panel takes one.
    static object Make(Type type)
    {
      var withSerial = type.GetConstructor(new[] { typeof(uint) });
      return withSerial != null
        ? withSerial.Invoke(new object[] { RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0u })
        : Activator.CreateInstance(type);
    }
  }

  public partial class PanelIds
  {
    public static Guid Layers { get; } = new Guid("96b68b04-de41-4737-8513-422f7dcf103c");
    public static Guid ObjectProperties { get; } = new Guid("3fe41f97-51cc-4ba1-80ca-dd5d0f207c2b");
    public static Guid Materials { get; } = new Guid("d96acd14-0ed0-41ee-9479-0cd314420093");
    public static Guid Display { get; } = new Guid("44e1334c-34a1-47b8-ac2d-2de8084e236f");
    public static Guid Environment { get; } = new Guid("e99b3f0b-75d0-4e24-835f-83f8705a1471");
    public static Guid GroundPlane { get; } = new Guid("9d32b2c3-b92f-4bb6-abaa-5557559359d5");
    public static Guid LightManager { get; } = new Guid("28ad9319-d072-4eb6-a21a-fb288d034e99");
    public static Guid Rendering { get; } = new Guid("f2ae2973-8304-4e3f-a6f7-7c8c01658766");
    public static Guid Sun { get; } = new Guid("25e9b96e-d128-4e54-bd0e-88b5f808644e");
    public static Guid Libraries { get; } = new Guid("1b2453a1-a047-4d80-aca5-8105ddd9354b");
    public static Guid Notes { get; } = new Guid("16963428-1629-4dff-8e73-950af894b3ac");
    public static Guid ContextHelp { get; } = new Guid("d548ab91-5765-4585-85a1-1a1c7c74c7ea");

    internal static Guid[] All => new[] { ObjectProperties, Layers, Display, ContextHelp, Materials, Libraries, Rendering, Environment, GroundPlane, LightManager, Sun, Notes };
  }

  public enum PanelType { PerDoc = 0, System = 1 }
}
