// Stands in for Rhino: plain versions of the modelling commands the built-in lessons name. Each reads its
// numbers from the command line (points typed x,y,z or x,y) and adds its object to the current layer.
using System;
using System.Globalization;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;

namespace Rhino.Commands
{
  static class CommandLine
  {
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    internal static string Text(Point3d p) => Num(p.X) + "," + Num(p.Y) + "," + Num(p.Z);
    internal static string Num(double v) => v.ToString("0.###", Inv);
    internal static ObjectAttributes OnCurrentLayer(RhinoDoc doc) => new ObjectAttributes { LayerIndex = doc.Layers.CurrentLayerIndex };

    // Asks until a point is typed; Cancel (Esc, Enter alone or no more input) ends the command.
    internal static Result Point(string prompt, out Point3d point)
    {
      point = Point3d.Origin;
      while (true)
      {
        string s = "";
        var got = RhinoGet.GetString(prompt, false, ref s);
        if (got != Result.Success) return got;
        var parts = s.Split(',');
        var v = new double[3];
        if ((parts.Length == 2 || parts.Length == 3) && parts.Select((p, i) => double.TryParse(p.Trim(), NumberStyles.Float, Inv, out v[i])).All(ok => ok))
        { point = new Point3d(v[0], v[1], v[2]); return Result.Success; }
        RhinoApp.WriteLine("Type a point as x,y,z or x,y.");
      }
    }

    // Asks until a number above zero is typed.
    internal static Result Positive(string prompt, out double value)
    {
      while (true)
      {
        string s = "";
        var got = RhinoGet.GetString(prompt, false, ref s);
        if (got != Result.Success) { value = 0; return got; }
        if (double.TryParse(s.Trim(), NumberStyles.Float, Inv, out value) && value > 0) return Result.Success;
        RhinoApp.WriteLine("Type a number above zero.");
      }
    }

    // Asks for a point until it passes the test, saying why when it doesn't.
    internal static Result Point(string prompt, out Point3d point, Func<Point3d, bool> ok, string why)
    {
      Result r;
      while ((r = Point(prompt, out point)) == Result.Success && !ok(point)) RhinoApp.WriteLine(why);
      return r;
    }

    // Asks for a centre, then a radius above zero.
    internal static Result CentreRadius(string what, out Point3d centre, out double radius)
    {
      radius = 0;
      var r = Point("Center of " + what, out centre);
      return r != Result.Success ? r : Positive("Radius", out radius);
    }

    internal static Result Added(Guid id, string made)
    {
      if (id == Guid.Empty) { RhinoApp.WriteLine("Couldn't add the " + made.Split(' ')[0].ToLowerInvariant() + "."); return Result.Failure; }
      RhinoApp.WriteLine(made);
      return Result.Success;
    }
  }

  public sealed class LineCommand : Command
  {
    public override string EnglishName => "Line";
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      var r = CommandLine.Point("Start of line", out var a);
      if (r != Result.Success) return r;
      if ((r = CommandLine.Point("End of line", out var b, p => p != a, "The end must differ from the start.")) != Result.Success) return r;
      return CommandLine.Added(doc.Objects.AddCurve(new LineCurve(a, b), CommandLine.OnCurrentLayer(doc)),
        "Line from " + CommandLine.Text(a) + " to " + CommandLine.Text(b) + " (length " + CommandLine.Num(a.DistanceTo(b)) + ").");
    }
  }

  public sealed class CircleCommand : Command
  {
    public override string EnglishName => "Circle";
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      var r = CommandLine.CentreRadius("circle", out var c, out var radius);
      if (r != Result.Success) return r;
      return CommandLine.Added(doc.Objects.AddCurve(new ArcCurve(new Circle(new Plane(c, new Vector3d(0, 0, 1)), radius)), CommandLine.OnCurrentLayer(doc)),
        "Circle at " + CommandLine.Text(c) + ", radius " + CommandLine.Num(radius) + ".");
    }
  }

  public sealed class SphereCommand : Command
  {
    public override string EnglishName => "Sphere";
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      var r = CommandLine.CentreRadius("sphere", out var c, out var radius);
      if (r != Result.Success) return r;
      return CommandLine.Added(doc.Objects.AddBrep(Brep.CreateFromSphere(new Sphere(c, radius)), CommandLine.OnCurrentLayer(doc)),
        "Sphere at " + CommandLine.Text(c) + ", radius " + CommandLine.Num(radius) + ".");
    }
  }

  public sealed class BoxCommand : Command
  {
    public override string EnglishName => "Box";
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      var r = CommandLine.Point("First corner of box", out var a);
      if (r != Result.Success) return r;
      // Rhino's Box asks for two corners of the base and then a height; this one builds the box
      // from two opposite corners in one step.
      if ((r = CommandLine.Point("Opposite corner of box", out var b, p => a.X != p.X && a.Y != p.Y && a.Z != p.Z,
        "The opposite corner must differ in x, y and z.")) != Result.Success) return r;
      var min = new Point3d(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));
      var max = new Point3d(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));
      return CommandLine.Added(doc.Objects.AddBrep(Brep.CreateFromBox(new BoundingBox(min, max)), CommandLine.OnCurrentLayer(doc)),
        "Box from " + CommandLine.Text(min) + " to " + CommandLine.Text(max) + ".");
    }
  }

  public sealed class MoveCommand : Command
  {
    public override string EnglishName => "Move";
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      var selected = doc.Objects.GetSelectedObjects(false, false)?.ToList();
      // Rhino's Move asks the user to pick objects when none are selected; this one ends at once
      // with Nothing.
      if (selected == null || selected.Count == 0) { RhinoApp.WriteLine("Nothing is selected. Select the objects to move first."); return Result.Nothing; }
      var r = CommandLine.Point("Point to move from", out var from);
      if (r != Result.Success) return r;
      if ((r = CommandLine.Point("Point to move to", out var to)) != Result.Success) return r;
      var xform = Transform.Translation(to - from);
      int moved = selected.Count(o => doc.Objects.Transform(o, xform));
      RhinoApp.WriteLine("Moved " + moved + (moved == 1 ? " object" : " objects") + " by " + CommandLine.Text(Point3d.Origin + (to - from)) + ".");
      return moved > 0 ? Result.Success : Result.Failure;
    }
  }
}
