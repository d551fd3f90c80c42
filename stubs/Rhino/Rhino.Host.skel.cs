// Stands in for Rhino: compile skeleton of the host hooks that Main (the example doing Rhino's part) uses.
using System;
using System.Collections.Generic;

namespace Rhino
{
  public static partial class RhinoApp
  {
    // Where a prompt reads its answer when the command line ran out of tokens (Main sets standard input).
    internal static System.IO.TextReader InputReader { get; set; }
    // Fires Idle once, as Rhino does when it waits.
    internal static void RaiseIdle() { }
  }
  public partial class PersistentSettings
  {
    internal void SetString(string key, string value) { }
  }
}

namespace Rhino.PlugIns
{
  public partial class PlugIn
  {
    // Calls the protected OnLoad, as Rhino does when it loads a plug-in.
    internal LoadReturnCode CallOnLoad(ref string errorMessage) { return default; }
  }
}

namespace Rhino.UI
{
  public partial class Panels
  {
    // The plug-in panel opened last and still visible, or null: what Main's screen actions drive.
    internal static object OpenPluginPanel() { return default; }
  }
}
