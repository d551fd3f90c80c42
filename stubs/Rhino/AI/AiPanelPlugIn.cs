// Stands in for Rhino's AI panel and its agent (an outside AI service): the panel's plug-in, found by its id.
using System.Runtime.InteropServices;
using Rhino.PlugIns;

namespace Rhino.AI
{
  [Guid("2668d7ed-f507-4a68-8295-8172147a0e39")]
  public sealed class AiPanelPlugIn : PlugIn
  {
    internal static AiPanelPlugIn Instance { get; private set; }

    public AiPanelPlugIn()
    {
      Instance = this;
      Settings ??= new PersistentSettings();
      Settings.SetString("DefaultAgentName", "claude"); // the agent the panel asks by default
    }

    // Rhino loads the panel with its commands; the stand-in makes sure it is there when they are created.
    internal static void EnsureLoaded() { if (Instance == null) new AiPanelPlugIn(); }
  }
}
