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

namespace Rhino.Input.Custom
{
  public partial class GetString 
  {
    public GetString() { }
    public void SetCommandPrompt(string prompt) { }
    public Rhino.Input.GetResult GetLiteralString() { return default; }
    public string StringResult() { return default; }
  }
}
