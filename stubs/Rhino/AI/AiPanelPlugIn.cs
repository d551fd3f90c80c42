// Stands in for Rhino's AI panel and its agent (an outside AI service): the panel's plug-in, found by its id.
using System.Runtime.InteropServices;
using Rhino.PlugIns;

namespace Rhino.AI
{
  [Guid("2668d7ed-f507-4a68-8295-8172147a0e39")]
  public sealed class AiPanelPlugIn : PlugIn
  {
    public AiPanelPlugIn()
    {
      Settings.SetString("DefaultAgentName", "claude"); // the agent the panel asks by default
    }
  }
}
