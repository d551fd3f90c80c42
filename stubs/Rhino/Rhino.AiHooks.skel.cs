// Stands in for Rhino (RhinoCommon): compile skeleton of the one document member the Move command uses.
// merge into ObjectTable (it moves the object through the document, so the replace event fires).
using System;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables
{
  public partial class ObjectTable
  {
    public Guid Transform(RhinoObject obj, Transform xform, bool deleteOriginal) { return default; }
  }
}
