// Stands in for Rhino (RhinoCommon): loaded plug-ins and their settings.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Rhino.PlugIns
{
  public partial class PlugIn
  {
    static readonly List<PlugIn> Loaded = new List<PlugIn>();

    /// <summary>Registers the plug-in as loaded, as Rhino does when it creates the plug-in object.</summary>
    protected PlugIn() { Loaded.Add(this); }

    public virtual PlugInLoadTime LoadTime { get; set; } = PlugInLoadTime.WhenNeeded;
    protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
    public PersistentSettings Settings { get; } = new PersistentSettings();

    /// <summary>A loaded plug-in whose class or assembly carries this [Guid]; null when none.</summary>
    public static PlugIn Find(Guid pluginId) => Loaded.FirstOrDefault(p =>
    {
      var type = p.GetType();
      if (type.IsDefined(typeof(GuidAttribute), false) && type.GUID == pluginId) return true;
      var a = type.Assembly.GetCustomAttribute<GuidAttribute>();
      return a != null && Guid.TryParse(a.Value, out var id) && id == pluginId;
    });

    /// <summary>Calls the protected OnLoad, as Rhino does when it loads a plug-in.</summary>
    internal LoadReturnCode CallOnLoad(ref string errorMessage) => OnLoad(ref errorMessage);
  }

  public enum PlugInLoadTime { Disabled = 0, AtStartup = 1, WhenNeeded = 2 }

  public enum LoadReturnCode { Success = 1, ErrorShowDialog = 0, ErrorNoDialog = -1 }
}

namespace Rhino
{
  public partial class PersistentSettings
  {
    readonly Dictionary<string, string> _strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public string GetString(string key, string defaultValue) => key != null && _strings.TryGetValue(key, out var v) ? v : defaultValue;
    internal void SetString(string key, string value) { if (key != null) _strings[key] = value; }
  }
}
