using System;
using System.Drawing;
using System.Linq;
using Eto.Drawing;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace LearnRhino9;

/// <summary>
/// Captures a picture of a finished lesson from the active view into the Gallery folder.
/// It frames the lesson only when it is out of view, and pops only a projection it pushed.
/// </summary>
static class ModelPicture
{
    /// <summary>Where the plugin's own pictures live.</summary>
    public static string GalleryFolder => System.IO.Path.Combine(Paths.Root, "Gallery");

    /// <summary>The file a lesson's picture is filed under — a safe stem of its id and nothing else.</summary>
    public static string FileFor(Lesson lesson) =>
        System.IO.Path.Combine(GalleryFolder, Safe(lesson.Id) + ".png");

    /// <summary>
    /// A null id gives "lesson"; every character other than a letter, digit, '-' or '_' becomes
    /// '_', so different ids can share one file.
    /// </summary>
    private static string Safe(string id) =>
        new((id ?? "lesson").Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray());

    /// <summary>How many pictures the Gallery holds.</summary>
    public static int Count
    {
        get
        {
            try { return System.IO.Directory.Exists(GalleryFolder) ? System.IO.Directory.GetFiles(GalleryFolder, "*.png").Length : 0; }
            catch { return 0; }
        }
    }

    /// <summary>
    /// Writes the lesson's picture and returns its path, or null when there was nothing to capture or
    /// the picture could not be saved.
    /// </summary>
    public static string Capture(Lesson lesson)
    {
        if (lesson == null) return null;
        // Held as object: the capture is reached by reflection.
        object bmp = null;
        Rhino.Display.RhinoViewport viewport = null;
        try
        {
            var doc = RhinoDoc.ActiveDoc;
            var view = doc?.Views.ActiveView;
            if (view == null) return null;
            // Page-space objects count only when the active view is a page view.
            var box = LessonBox(doc, lesson, page: view is Rhino.Display.RhinoPageView);
            if (!box.IsValid) return null;     // an empty lesson has nothing worth showing
            // ZoomBoundingBox changes the live document viewport; only an object outside the CURRENT
            // frustum earns that, and only the temporary push below is ever restored.
            var dvp = view.ActiveViewport;
            // Page views are never zoomed; a model view is zoomed only when the box is out of
            // sight.
            if (view is not Rhino.Display.RhinoPageView && dvp != null && !dvp.IsVisible(box))
            {
                dvp.PushViewProjection(); viewport = dvp;
                // Pads the box by 8% of its diagonal, at least 0.001; a 100-unit diagonal gains 8
                // units on each side.
                var framed = box; framed.Inflate(Math.Max(0.001, box.Diagonal.Length * 0.08));
                dvp.ZoomBoundingBox(framed);
            }
            var client = view.ClientRectangle;
            var w = 720;
            // Width is fixed at 720 and height follows the view's aspect, clamped to 300..720: a
            // 1600x900 view gives 720x405. An empty client area gives 480.
            var h = client.Width > 0 && client.Height > 0
                ? Math.Max(300, Math.Min(720, w * client.Height / client.Width)) : 480;
            bmp = typeof(Rhino.Display.RhinoView).GetMethod(
                "CaptureToBitmap",
                new[] { typeof(System.Drawing.Size), typeof(bool), typeof(bool), typeof(bool) })
                ?.Invoke(view, new object[] { new System.Drawing.Size(w, h), false, false, false });
            if (bmp == null) return null;     // a build without this signature gives no picture
            System.IO.Directory.CreateDirectory(GalleryFolder);
            var file = FileFor(lesson);
            // Save through the bitmap's own Save(string, ImageFormat) when it is reachable, else through Eto.
            if (!SaveDirect(bmp, file) && !SaveThroughEto(bmp, file)) return null;
            // Success counts only if the file exists afterwards.
            return System.IO.File.Exists(file) ? file : null;
        }
        catch { return null; }
        finally
        {
            (bmp as IDisposable)?.Dispose();
            // Pops only when this call pushed, so the user's own projection stack is left as it
            // was.
            if (viewport != null) { try { viewport.PopViewProjection(); } catch { } }
        }
    }

    /// <summary>
    /// The union of the WHOLE of the lesson to draw: its card layer and every layer beneath it.
    /// </summary>
    private static BoundingBox LessonBox(RhinoDoc doc, Lesson lesson, bool page)
    {
        var box = BoundingBox.Empty;
        try
        {
            var card = Exercise.LayerPath(lesson);
            var settings = new ObjectEnumeratorSettings { VisibleFilter = true, HiddenObjects = false, IncludeLights = false, IncludeGrips = false, IncludePhantoms = false };
            foreach (var o in doc.Objects.GetObjectList(settings))
            {
                // Outside a page view, only model-space objects count.
                if (!page && o.Attributes.Space != ActiveSpace.ModelSpace) continue;
                var fp = doc.Layers[o.Attributes.LayerIndex]?.FullPath ?? "";
                // Matches the card layer itself and its sublayers, but not a sibling whose name
                // only starts the same.
                if (!fp.Equals(card, StringComparison.OrdinalIgnoreCase)
                    && !fp.StartsWith(card + "::", StringComparison.OrdinalIgnoreCase)) continue;
                if (Geo.TryBox(o, out var b)) box.Union(b);
            }
        }
        catch { return BoundingBox.Empty; }
        return box;
    }

    private static bool SaveDirect(object bmp, string file)
    {
        try
        {
            var imageFormat = bmp.GetType().Assembly.GetType("System.Drawing.Imaging.ImageFormat");
            var png = imageFormat?.GetProperty("Png", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)?.GetValue(null);
            // ImageFormat is looked up in the bitmap's own assembly, so the Save overload matches
            // that exact type.
            var save = imageFormat != null ? bmp.GetType().GetMethod("Save", new[] { typeof(string), imageFormat }) : null;
            if (png == null || save == null) return false;
            save.Invoke(bmp, new[] { file, png });
            return System.IO.File.Exists(file);
        }
        catch { return false; }
    }

    private static bool SaveThroughEto(object bmp, string file)
    {
        try
        {
            // Rhino.UI's EtoExtensions, found by reflection, converts the bitmap to an Eto one.
            var ext = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == "Rhino.UI")
                ?.GetType("Rhino.UI.EtoExtensions");
            // Only a one-argument ToEto taking a System.Drawing.Bitmap and returning an Eto bitmap
            // is accepted.
            var convert = ext?.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                .FirstOrDefault(m => m.Name == "ToEto" && m.GetParameters().Length == 1
                    && m.GetParameters()[0].ParameterType.FullName == "System.Drawing.Bitmap"
                    && typeof(Eto.Drawing.Bitmap).IsAssignableFrom(m.ReturnType));
            var etoBmp = convert?.Invoke(null, new[] { bmp }) as Eto.Drawing.Bitmap;
            if (etoBmp == null) return false;
            using (etoBmp) etoBmp.Save(file, Eto.Drawing.ImageFormat.Png);
            return System.IO.File.Exists(file);
        }
        catch { return false; }
    }
}
