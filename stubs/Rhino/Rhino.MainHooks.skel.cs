// Stands in for Rhino (RhinoCommon): compile skeleton of the document hook that Main calls.
// Remove at merge: the document helper adds the real RhinoDoc.Create.
namespace Rhino
{
  public partial class RhinoDoc
  {
    // Makes a new document the active one, as Rhino does when it starts.
    internal static RhinoDoc Create() { return default; }
  }
}
