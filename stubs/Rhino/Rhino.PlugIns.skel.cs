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

namespace Rhino.PlugIns
{
  public partial class PlugIn 
  {
    public virtual PlugInLoadTime LoadTime { get; set; }
    protected virtual LoadReturnCode OnLoad(ref string errorMessage) { return default; }
    public static PlugIn Find(Guid pluginId) { return default; }
    public PersistentSettings Settings { get; set; }
  }

  public enum PlugInLoadTime { Disabled = 0, AtStartup = 1, WhenNeeded = 2 }

  public enum LoadReturnCode { Success = 1, ErrorShowDialog = 0, ErrorNoDialog = -1 }
}
