// Stands in for Rhino (RhinoCommon): views, viewports and their cameras, page views with details, view capture.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.DocObjects;
#pragma warning disable CS0436 // System.Drawing.Imaging.ImageFormat below is this assembly's own, on purpose

namespace Rhino.Display
{
  public partial class RhinoView
  {
    internal RhinoView(RhinoViewport viewport) { MainViewport = viewport; viewport.View = this; }

    /// <summary>
    /// A page view here always answers with its main viewport, unlike Rhino, where ActiveViewport
    /// is the active detail's viewport while a detail is active.
    /// </summary>
    public RhinoViewport ActiveViewport => MainViewport;
    public RhinoViewport MainViewport { get; }
    public bool Maximized { get; set; }
    /// <summary>
    /// The client area is fixed at 1600 by 900 here, unlike Rhino, where it is the size of the
    /// view's window.
    /// </summary>
    public System.Drawing.Rectangle ClientRectangle { get; internal set; } = new System.Drawing.Rectangle(0, 0, 1600, 900);

    /// <summary>A picture of the view. No renderer is rebuilt here, so the picture is blank (white) at that size.</summary>
    public object CaptureToBitmap(System.Drawing.Size size, bool grid, bool worldAxes, bool cplaneAxes) =>
      size.Width > 0 && size.Height > 0 ? new BlankBitmap(size.Width, size.Height) : null;
  }

  public partial class RhinoPageView : RhinoView
  {
    internal RhinoPageView(RhinoViewport viewport) : base(viewport) { }

    public string PageName { get; set; }
    public double PageWidth { get; internal set; }
    public double PageHeight { get; internal set; }

    public DetailViewObject[] GetDetailViews()
    {
      var doc = MainViewport.Document;
      if (doc == null) return new DetailViewObject[0];
      return doc.Objects.GetObjectList(new ObjectEnumeratorSettings { HiddenObjects = true })
        .OfType<DetailViewObject>().Where(d => d.Attributes.ViewportId == MainViewport.Id).ToArray();
    }

  }

  public partial class RhinoViewport
  {
    const double Aspect = 1600.0 / 900.0;      // width over height of a view's client area
    internal RhinoDoc Document;
    internal RhinoView View;
    Point3d _location, _target;
    Vector3d _up = new Vector3d(0, 0, 1);
    bool _parallel;
    double _halfHeight = 50;                   // half the visible height of a parallel view
    Plane _cplane;
    readonly Stack<(Point3d, Point3d, double, bool, double)> _pushed = new Stack<(Point3d, Point3d, double, bool, double)>();

    internal RhinoViewport() { }

    /// <summary>A viewport set up as Rhino's standard Top, Front, Right or Perspective; null for another name.</summary>
    internal static RhinoViewport Standard(string name, RhinoDoc doc)
    {
      var vp = new RhinoViewport { Id = Guid.NewGuid(), Name = name, Document = doc, Camera35mmLensLength = 50 };
      Point3d o = new Point3d(0, 0, 0);
      Vector3d x = new Vector3d(1, 0, 0), y = new Vector3d(0, 1, 0), z = new Vector3d(0, 0, 1);
      switch ((name ?? "").ToLowerInvariant())
      {
        case "top": vp.Set(new Point3d(0, 0, 100), y, true, new Plane(o, z)); break;
        case "front": vp.Set(new Point3d(0, -100, 0), z, true, new Plane(o, new Vector3d(0, -1, 0))); break;
        case "right": vp.Set(new Point3d(100, 0, 0), z, true, new Plane(o, x)); break;
        case "perspective": vp.Set(new Point3d(75, -120, 90), z, false, new Plane(o, z)); break;
        default: return null;
      }
      vp.DisplayMode = DisplayModeDescription.Find(vp._parallel ? "Wireframe" : "Shaded");
      return vp;
    }

    void Set(Point3d location, Vector3d up, bool parallel, Plane cplane)
    {
      _location = location; _target = new Point3d(0, 0, 0); _up = up; _parallel = parallel; _cplane = cplane;
    }

    public Guid Id { get; internal set; }
    public string Name { get; internal set; }
    public Point3d CameraLocation { get => _location; set => _location = value; }
    public Point3d CameraTarget { get => _target; set => _target = value; }
    public Vector3d CameraDirection
    {
      get => new Vector3d(_target.X - _location.X, _target.Y - _location.Y, _target.Z - _location.Z);
      set => _location = new Point3d(_target.X - value.X, _target.Y - value.Y, _target.Z - value.Z);
    }
    public double Camera35mmLensLength { get; set; }
    public bool IsParallelProjection { get => _parallel; set => _parallel = value; }
    public bool IsPerspectiveProjection { get => !_parallel; set => _parallel = !value; }
    public DisplayModeDescription DisplayMode { get; set; }
    public Plane ConstructionPlane() => _cplane;

    // The camera's frame: unit direction, right and up, in plain numbers.
    void Frame(out double[] d, out double[] r, out double[] u)
    {
      d = Unit(new[] { _target.X - _location.X, _target.Y - _location.Y, _target.Z - _location.Z }, new[] { 0.0, 0, -1 });
      r = Unit(Cross(d, new[] { _up.X, _up.Y, _up.Z }), Math.Abs(d[0]) < 0.9 ? Cross(d, new[] { 1.0, 0, 0 }) : Cross(d, new[] { 0.0, 1, 0 }));
      u = Cross(r, d);
    }
    static double[] Cross(double[] a, double[] b) => new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
    static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
    static double[] Unit(double[] v, double[] fallback)
    {
      double l = Math.Sqrt(Dot(v, v));
      return l > 1e-12 ? new[] { v[0] / l, v[1] / l, v[2] / l } : Unit(fallback, new[] { 0.0, 0, -1 });
    }
    // Tangent of half the vertical view angle: a 35 mm frame is 36 mm wide.
    double TanHalfHeight => 18.0 / Math.Max(1e-6, Camera35mmLensLength) / Aspect;

    static bool Sphere(BoundingBox box, out double[] c, out double radius)
    {
      Point3d a = box.Min, b = box.Max;
      c = new[] { (a.X + b.X) / 2, (a.Y + b.Y) / 2, (a.Z + b.Z) / 2 };
      radius = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y) + (b.Z - a.Z) * (b.Z - a.Z)) / 2;
      return b.X >= a.X && b.Y >= a.Y && b.Z >= a.Z && !double.IsNaN(radius) && radius < 1e300;
    }

    /// <summary>Whether any of the box can be in view: its bounding sphere meets the view's frustum (or box, for a parallel view).</summary>
    public bool IsVisible(BoundingBox bbox)
    {
      if (!Sphere(bbox, out var c, out var rad)) return false;
      Frame(out var d, out var r, out var u);
      var v = new[] { c[0] - _location.X, c[1] - _location.Y, c[2] - _location.Z };
      double x = Math.Abs(Dot(v, r)), y = Math.Abs(Dot(v, u)), z = Dot(v, d);
      if (_parallel) return x <= _halfHeight * Aspect + rad && y <= _halfHeight + rad;
      double th = TanHalfHeight, tw = th * Aspect;
      return z > -rad && x - z * tw <= rad * Math.Sqrt(1 + tw * tw) && y - z * th <= rad * Math.Sqrt(1 + th * th);
    }

    /// <summary>Keeps the camera's direction and moves it so the box fills the view.</summary>
    public bool ZoomBoundingBox(BoundingBox box)
    {
      if (!Sphere(box, out var c, out var rad)) return false;
      rad = Math.Max(rad, 1e-3);
      Frame(out var d, out _, out _);
      double dist = _parallel ? Math.Max(rad * 2, Math.Sqrt(Dot(Sub(c), Sub(c))))
                              : rad / Math.Sin(Math.Atan(TanHalfHeight));
      if (_parallel) _halfHeight = rad;
      _target = new Point3d(c[0], c[1], c[2]);
      _location = new Point3d(c[0] - d[0] * dist, c[1] - d[1] * dist, c[2] - d[2] * dist);
      return true;
    }
    double[] Sub(double[] c) => new[] { c[0] - _location.X, c[1] - _location.Y, c[2] - _location.Z };

    /// <summary>Zooms to the visible objects of the viewport's space; false when there are none.</summary>
    public bool ZoomExtents()
    {
      if (Document == null) return false;
      bool page = View is RhinoPageView, any = false;
      double[] lo = { double.MaxValue, double.MaxValue, double.MaxValue }, hi = { double.MinValue, double.MinValue, double.MinValue };
      foreach (var o in Document.Objects.GetObjectList(new ObjectEnumeratorSettings { VisibleFilter = true }))
      {
        if (o.Geometry == null || (o.Attributes.Space == ActiveSpace.PageSpace) != page || (page && o.Attributes.ViewportId != Id)) continue;
        var b = o.Geometry.GetBoundingBox(true);
        if (!Sphere(b, out _, out _)) continue;
        any = true;
        lo = new[] { Math.Min(lo[0], b.Min.X), Math.Min(lo[1], b.Min.Y), Math.Min(lo[2], b.Min.Z) };
        hi = new[] { Math.Max(hi[0], b.Max.X), Math.Max(hi[1], b.Max.Y), Math.Max(hi[2], b.Max.Z) };
      }
      return any && ZoomBoundingBox(new BoundingBox(new Point3d(lo[0], lo[1], lo[2]), new Point3d(hi[0], hi[1], hi[2])));
    }

    public void PushViewProjection() => _pushed.Push((_location, _target, Camera35mmLensLength, _parallel, _halfHeight));

    public bool PopViewProjection()
    {
      if (_pushed.Count == 0) return false;
      (_location, _target, var lens, _parallel, _halfHeight) = _pushed.Pop();
      Camera35mmLensLength = lens;
      return true;
    }
  }

  public partial class DisplayModeDescription
  {
    static readonly string[] Names = { "Wireframe", "Shaded", "Rendered", "Ghosted", "X-Ray", "Technical", "Artistic", "Pen", "Arctic", "Raytraced" };
    static readonly List<DisplayModeDescription> Modes = Names.Select(n => new DisplayModeDescription { EnglishName = n }).ToList();

    public string EnglishName { get; internal set; }

    /// <summary>One of Rhino's display modes by English name (spaces and dashes ignored); null when there is none.</summary>
    internal static DisplayModeDescription Find(string name)
    {
      string key = (name ?? "").Replace(" ", "").Replace("-", "");
      return Modes.FirstOrDefault(m => string.Equals(m.EnglishName.Replace("-", ""), key, StringComparison.OrdinalIgnoreCase));
    }
  }

  /// <summary>The picture CaptureToBitmap gives: a white image saved as a PNG.</summary>
  internal sealed class BlankBitmap : IDisposable
  {
    readonly int _width, _height;
    internal BlankBitmap(int width, int height) { _width = width; _height = height; }

    /// <summary>
    /// The format is ignored and the file is always written as a PNG, unlike
    /// System.Drawing.Bitmap.Save, which writes the format it is given.
    /// </summary>
    public void Save(string filename, System.Drawing.Imaging.ImageFormat format)
    {
      using var file = System.IO.File.Create(filename);
      WritePng(file);
    }

    public void Dispose() { }

    // PNG: signature, IHDR (8-bit RGB), one IDAT of zlib-compressed white rows, IEND.
    void WritePng(System.IO.Stream s)
    {
      s.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
      var head = new byte[13];
      BigEndian(head, 0, (uint)_width); BigEndian(head, 4, (uint)_height);
      head[8] = 8; head[9] = 2;
      Chunk(s, "IHDR", head);
      var raw = new System.IO.MemoryStream();
      using (var z = new System.IO.Compression.ZLibStream(raw, System.IO.Compression.CompressionLevel.Optimal, true))
      {
        var row = new byte[1 + _width * 3];
        Array.Fill(row, (byte)255);
        row[0] = 0;                          // filter type: none
        for (int y = 0; y < _height; y++) z.Write(row);
      }
      Chunk(s, "IDAT", raw.ToArray());
      Chunk(s, "IEND", new byte[0]);
    }

    static void Chunk(System.IO.Stream s, string type, byte[] data)
    {
      var buf = new byte[4];
      BigEndian(buf, 0, (uint)data.Length); s.Write(buf);
      var body = new byte[4 + data.Length];
      System.Text.Encoding.ASCII.GetBytes(type, 0, 4, body, 0);
      data.CopyTo(body, 4);
      s.Write(body);
      BigEndian(buf, 0, Crc32(body)); s.Write(buf);
    }

    static void BigEndian(byte[] b, int at, uint v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }

    static uint Crc32(byte[] data)
    {
      uint crc = 0xFFFFFFFF;
      foreach (byte b in data)
      {
        crc ^= b;
        for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
      }
      return ~crc;
    }
  }
}

namespace System.Drawing.Imaging
{
  /// <summary>The image format the stand-in's captured picture saves in (only PNG).</summary>
  internal sealed class ImageFormat
  {
    public static ImageFormat Png { get; } = new ImageFormat();
  }
}

namespace Rhino.DocObjects.Tables
{
  using Rhino.Display;

  public partial class ViewTable
  {
    readonly RhinoDoc _doc;
    readonly List<RhinoView> _views = new List<RhinoView>();

    internal ViewTable(RhinoDoc doc)
    {
      _doc = doc;
      foreach (var n in new[] { "Top", "Front", "Right", "Perspective" })
        _views.Add(new RhinoView(RhinoViewport.Standard(n, doc)));
      ActiveView = _views[3];
    }

    public RhinoView ActiveView { get; set; }

    /// <summary>A view by its main viewport's name (a page view by its page name).</summary>
    public RhinoView Find(string mainViewportName, bool compareCaptions) =>
      _views.FirstOrDefault(v => string.Equals(v is RhinoPageView p ? p.PageName : v.MainViewport.Name, mainViewportName, StringComparison.OrdinalIgnoreCase));

    public RhinoView[] GetStandardRhinoViews() => _views.Where(v => !(v is RhinoPageView)).ToArray();
    public RhinoPageView[] GetPageViews() => _views.OfType<RhinoPageView>().ToArray();
    /// <summary>
    /// Redraw does nothing here, unlike Rhino, which redraws the document's views.
    /// </summary>
    public void Redraw() { }

  }
}
