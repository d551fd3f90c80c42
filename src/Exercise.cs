/*
 * Sets up a lesson's practice canvas in a Rhino document and tidies it away again. Build clears
 * the objects left on the lesson's layer tree, makes sure the "LEARN RHINO 9" parent layer and the
 * lesson layer exist, makes the lesson layer current and hides its sibling lesson layers. It then
 * runs the lesson's set-up operations in order. Each operation either declares a styled sublayer
 * or goes through AddOp, which builds shapes with Make, places them with Transform and Apply, and
 * adds them with Add or as block instances or clipping planes. Everything happens inside one undo
 * record, and later operations can refer to sublayers that earlier ones declared.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.DocObjects;

namespace LearnRhino9;

/// <summary>
/// The set-up side of LEARN RHINO 9.
///
/// When somebody opens a lesson, we give them a CLEAN canvas: we remove whatever
/// was drawn for that lesson's exercise before, then create exactly the objects
/// this lesson's description asks for, all of them on that lesson's own layer.
///
/// Every object this app makes is on a layer under "LEARN RHINO 9".
/// </summary>
internal static class Exercise {
    /// <summary>The layer every bit of LEARN RHINO 9 lives under.</summary>
    public const string ParentLayer = "LEARN RHINO 9";

    /// <summary>
    /// Default colour for the parent layer, each lesson layer, and sublayers or objects whose
    /// colour is missing.
    /// </summary>
    static readonly System.Drawing.Color Blue = System.Drawing.Color.FromArgb(31, 111, 235);

    // ===================================================================
    //  Layers
    // ===================================================================

    /// <summary>The layer a lesson's exercise lives on. It carries the lesson's number and title.</summary>
    public static string LayerName(Lesson lesson) {
        // Keeps letters, digits, space and - _ . &, turns / and , into spaces, and drops
        // everything else, colons included, so a title cannot add an extra "::" level to the layer
        // path.
        var sb = new System.Text.StringBuilder();
        string full = lesson.Id + " " + lesson.Title;
        foreach (char c in full) {
            // Example: Id "2.3" and Title "Lines/Curves, fast!" give "2.3 Lines Curves  fast"
            // here; the "!" is dropped.
            if (char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_' || c == '.' || c == '&')
                sb.Append(c);
            else if (c == '/' || c == ',')
                sb.Append(' ');
        }
        // Runs of spaces are collapsed to one, so the example above ends as "2.3 Lines Curves
        // fast".
        string tidy = sb.ToString().Trim();
        while (tidy.Contains("  ")) tidy = tidy.Replace("  ", " ");
        // If nothing survives the filter, the raw Id is the fallback name.
        return tidy.Length == 0 ? lesson.Id : tidy;
    }

    /// <summary>
    /// Full path of the lesson layer, used both to find it and to find its sublayers.
    /// </summary>
    public static string LayerPath(Lesson lesson) => ParentLayer + "::" + LayerName(lesson);

    /// <summary>
    /// Returns the index of the layer at parent::name, creating it if needed. A layer that already
    /// exists keeps its own colour; the colour given here only applies to a new layer.
    /// </summary>
    static int EnsureLayer(RhinoDoc doc, string name, Layer parent, System.Drawing.Color colour) {
        string path = parent is null ? name : parent.FullPath + "::" + name;
        // Passing -1 makes a missing layer come back as -1, which is what the next test checks.
        int existing = doc.Layers.FindByFullPath(path, -1);
        if (existing >= 0) return existing;

        // A new layer is created only after the lookup by full path has failed.
        var layer = new Layer { Name = name, Color = colour };
        if (parent is not null) layer.ParentLayerId = parent.Id;
        return doc.Layers.Add(layer);
    }

    /// <summary>Show or hide a layer. A shown layer is also unlocked - a layer you cannot use is a confusing place to be asked to draw.</summary>
    static void Show(RhinoDoc doc, int index, bool visible) {
        // An index with no layer behind it is ignored, not treated as an error.
        var layer = doc.Layers[index];
        if (layer is null) return;

        // Modify is called only when something changed, and quietly, so repeated calls do not add
        // pointless layer edits.
        bool changed = false;
        if (layer.IsVisible != visible) { layer.IsVisible = visible; changed = true; }
        if (visible && layer.IsLocked)  { layer.IsLocked  = false;   changed = true; }
        if (changed) doc.Layers.Modify(layer, index, true);
    }

    /// <summary>A lesson's layer and every sublayer under it, at any depth.</summary>
    static List<int> LessonLayers(RhinoDoc doc, Lesson lesson) {
        // Matching is case-insensitive. An exact path or a path followed by "::" matches, so "1
        // Intro" finds "1 Intro::Curves" but not "1 Introduction".
        string wanted = LayerPath(lesson);
        var found = new List<int>();
        for (int i = 0; i < doc.Layers.Count; i++) {
            var layer = doc.Layers[i];
            if (layer is null || layer.IsDeleted) continue;
            string path = layer.FullPath ?? "";
            // Deleted layers were already skipped above, so their objects are neither counted nor
            // cleared.
            if (string.Equals(path, wanted, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(wanted + "::", StringComparison.OrdinalIgnoreCase))
                found.Add(i);
        }
        return found;
    }

    /// <summary>
    /// Lists the objects on exactly one layer, not on its children; LessonLayers supplies the child
    /// layers separately. Hidden, locked and normal objects and lights are all included, but grips
    /// are not.
    /// </summary>
    static List<RhinoObject> OnLayer(RhinoDoc doc, int layerIndex) {
        var list = new List<RhinoObject>();
        // LayerIndexFilter limits the enumeration to this one layer index.
        var settings = new ObjectEnumeratorSettings {
            LayerIndexFilter = layerIndex,
            HiddenObjects = true, LockedObjects = true, NormalObjects = true,
            IncludeLights = true, IncludeGrips = false,
        };
        foreach (var obj in doc.Objects.GetObjectList(settings))
            if (obj is not null && !obj.IsDeleted) list.Add(obj);
        return list;
    }

    /// <summary>How many objects a lesson's layer currently holds.</summary>
    public static int CountObjects(RhinoDoc doc, Lesson lesson) {
        // A missing document or lesson counts as zero, not as an error.
        if (doc is null || lesson is null) return 0;
        int n = 0;
        foreach (int li in LessonLayers(doc, lesson))
            n += OnLayer(doc, li).Count;
        return n;
    }

    /// <summary>
    /// Delete everything this app drew for a lesson. Hidden and locked things too -
    /// an exercise the reader locked so it could not be moved must still go when
    /// they ask for a clean slate, or every later set-up would pile up underneath.
    /// </summary>
    public static int Clear(RhinoDoc doc, Lesson lesson) {
        // Counts only successful deletions. The layers themselves stay in place, and the lesson
        // layers end up shown and unlocked as a side effect.
        int removed = 0;
        foreach (int li in LessonLayers(doc, lesson)) {
            // The layer is shown and unlocked before its objects are touched, so its lock state
            // does not get in the way of the deletion below.
            Show(doc, li, true);
            foreach (var obj in OnLayer(doc, li)) {
                if (obj is null || obj.IsDeleted) continue;
                // Each locked object is unlocked before the delete; the last argument to Delete
                // asks Rhino to ignore the object's mode.
                if (obj.IsLocked) doc.Objects.Unlock(obj, true);
                if (doc.Objects.Delete(obj, true, true)) removed++;
            }
        }
        return removed;
    }

    // ===================================================================
    //  Building an exercise
    // ===================================================================

    /// <summary>
    /// Set up a clean, lesson-specific exercise. Returns true when the set-up
    /// succeeded; if the lesson brought geometry, it is zoomed into view.
    /// </summary>
    public static bool Build(RhinoDoc doc, Lesson lesson, out string message) {
        // One undo record covers the clearing and the whole rebuild, so a single Undo brings back
        // the previous state. The finally block closes it even when set-up throws.
        uint undo = doc.BeginUndoRecord("LEARN RHINO 9: set up " + lesson.Id);
        try {
            // Old work is removed first. A lesson's earlier objects are gone before new ones
            // arrive, and the count of removed objects is not used here.
            Clear(doc, lesson);

            // The parent layer every lesson's layer sits under.
            int parentIndex = EnsureLayer(doc, ParentLayer, null, Blue);
            Show(doc, parentIndex, true);

            var parent = doc.Layers[parentIndex];
            // The lesson layer is always created or found directly under the parent layer, by the
            // same cleaned name that LayerPath uses.
            int layerIndex = EnsureLayer(doc, LayerName(lesson), parent, Blue);
            Show(doc, layerIndex, true);

            // A clean canvas, but not a locked canvas: make this lesson's work
            // visible and current, and switch the others away.
            doc.Layers.SetCurrentLayerIndex(layerIndex, true);
            // Only the parent's direct children other than this lesson's layer are hidden, so
            // other lessons' work disappears from view without being deleted. The current layer
            // was switched first, so the lesson layer is already current while its siblings are
            // hidden.
            for (int i = 0; i < doc.Layers.Count; i++) {
                var layer = doc.Layers[i];
                if (layer is null || layer.IsDeleted) continue;
                if (i == layerIndex) continue;
                // Layers outside the "LEARN RHINO 9" tree are never touched by this loop.
                if (layer.ParentLayerId != parent.Id) continue;
                if (layer.IsVisible) Show(doc, i, false);
            }

            var lessonLayer = doc.Layers[layerIndex];
            // Sublayer names are looked up case-insensitively and only among the layer operations
            // already run, so a "layer" operation must come before any operation that names it.
            var sublayers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var selectIds = new List<Guid>();
            int drawn = 0;

            // A lesson without set-up still gets a ready, current, empty layer, and Build reports
            // success.
            if (lesson.HasSetup) {
                foreach (var op in lesson.Setup.EnumerateArray()) {
                    // The operation kind is lower-cased, so "Box" and "box" choose the same branch
                    // in AddOp and Make.
                    string kind = (J.Str(op, "op", "") ?? "").ToLowerInvariant();

                    // A named sublayer, so an exercise can keep curves, solids and
                    // marked-up bits apart without the reader having to make layers.
                    if (kind == "layer") {
                        string name = J.Str(op, "name", "Layer")!;
                        var colour = ColourOf(op, Blue);
                        int idx = EnsureLayer(doc, name, lessonLayer, colour);
                        Show(doc, idx, true);
                        StyleLayer(doc, idx, op);
                        sublayers[name] = idx;
                        continue;
                    }

                    // Each operation gets fresh attributes, so a name, colour or tag never leaks
                    // from one operation into the next.
                    var attrs = new ObjectAttributes();
                    string? layerName = J.Str(op, "layer");
                    // An unknown or missing sublayer name falls back to the lesson layer. For
                    // example, "layer":"Solids" before any "Solids" layer operation puts the
                    // object on the lesson layer itself.
                    attrs.LayerIndex = layerName is not null && sublayers.TryGetValue(layerName, out int si)
                        ? si
                        : layerIndex;
                    string? tag = J.Str(op, "tag");
                    // Every object is stamped with the lesson Id under "lr9.lesson", and with its
                    // tag under "lr9.tag" when a tag is given, so other code can find it later by
                    // these user strings.
                    if (!string.IsNullOrEmpty(tag)) attrs.SetUserString("lr9.tag", tag);
                    attrs.SetUserString("lr9.lesson", lesson.Id);

                    // drawn counts every object added, including block instances and each extra
                    // copy. Only the ids of operations marked "select" are kept for selection.
                    foreach (var id in AddOp(doc, kind, op, attrs)) {
                        drawn++;
                        if (J.Bool(op, "select", false)) selectIds.Add(id);
                    }
                }
            }

            // Selection is reset only after all objects exist, so the reader ends up with exactly
            // the marked objects selected.
            doc.Objects.UnselectAll();
            foreach (var id in selectIds) doc.Objects.Select(id);

            // All standard views zoom to the model's extents only when something was drawn; an
            // empty lesson leaves the views where they were.
            foreach (var view in doc.Views.GetStandardRhinoViews())
                if (drawn > 0) view.MainViewport.ZoomExtents();
            doc.Views.Redraw();

            // The message differs for a lesson that drew objects and one that only prepared its
            // layer; both count as success.
            message = drawn > 0
                ? "Exercise ready on layer " + LayerName(lesson) + "."
                : "Layer " + LayerName(lesson) + " is ready. Anything you draw lands on it.";
            return true;
        } catch (Exception ex) {
            // Any exception during set-up ends here. Objects added before the failure stay in the
            // document, inside the same undo record.
            message = "Set-up failed: " + ex.Message;
            return false;
        } finally {
            // Closing the undo record in finally keeps BeginUndoRecord and EndUndoRecord paired on
            // every path.
            doc.EndUndoRecord(undo);
        }
    }

    /// <summary>Make one object (or instance) from an operation and add it to the document.</summary>
    internal static List<Guid> AddOp(RhinoDoc doc, string kind, JsonElement op, ObjectAttributes attrs) {
        // The returned ids are used by Build for counting and selection.
        var ids = new List<Guid>();
        // Attributes are dressed before any branch, so blocks, clipping planes and plain geometry
        // all share the same name, colour, linetype and print width.
        Dress(doc, attrs, op);

        // A block instance's pieces are handled by AddBlock, which dresses each item with its own
        // attributes.
        if (kind == "block") {
            ids.AddRange(AddBlock(doc, op, attrs));
        } else if (kind == "clippingplane") {
            // Missing fields give a plane through the world origin facing +Z.
            var origin  = J.Pt(op, "origin")  ?? Point3d.Origin;
            var normal  = J.Vec(op, "normal") ?? Vector3d.ZAxis;
            var size    = J.NumList(op, "size");
            var plane   = new Plane(origin, normal);
            var viewIds = new List<Guid>();
            foreach (var view in doc.Views.GetStandardRhinoViews()) viewIds.Add(view.MainViewport.Id);
            // The clipping plane is attached to the main viewport of every standard view. Size
            // [200] gives 200 by 200, [200, 50] gives 200 by 50, and no size gives 1000 by 1000.
            // With no views, nothing is added.
            Guid cp = viewIds.Count > 0
                ? doc.Objects.AddClippingPlane(plane,
                                               size.Count > 0 ? size[0] : 1000.0,
                                               size.Count > 1 ? size[1] : (size.Count > 0 ? size[0] : 1000.0),
                                               viewIds, attrs)
                : Guid.Empty;
            if (cp != Guid.Empty) ids.Add(cp);
        } else {
            var geoms  = Make(kind, op, doc);
            // At least one copy is always made. Every copy is the same placed shape added again,
            // so copies sit on top of each other.
            int copies = Math.Max(1, J.Int(op, "copies", 1));

            // Each shape is placed and flipped once, before the copy loop.
            foreach (var g in geoms) {
                var xg = Transform(op, g);
                if (J.Bool(op, "flip", false)) Flip(xg);
                for (int c = 0; c < copies; c++) {
                    Guid id = Add(doc, xg, attrs);
                    if (id != Guid.Empty) ids.Add(id);
                }
            }
        }

        // Hidden and locked are applied after adding, to every id this operation produced, block
        // instances and clipping planes included.
        foreach (var id in ids) {
            if (J.Bool(op, "hidden", false)) doc.Objects.Hide(id, true);
            if (J.Bool(op, "locked", false)) doc.Objects.Lock(id, true);
        }
        return ids;
    }

    /// <summary>The shapes an operation describes, moved into place but not added to any document.</summary>
    internal static List<GeometryBase> MakeShapes(string kind, JsonElement op, RhinoDoc doc) {
        // Follows the same build, place and flip steps as AddOp, but adds nothing to the document,
        // applies no attributes and makes no copies.
        var list = Make(kind, op, doc);
        for (int i = 0; i < list.Count; i++) {
            list[i] = Transform(op, list[i]);
            if (J.Bool(op, "flip", false)) Flip(list[i]);
            // Meshes are passed through Geo.Fresh before being returned, as Add does when it adds
            // a mesh.
            if (list[i] is Mesh m) list[i] = Geo.Fresh(m);
        }
        return list;
    }

    /// <summary>Apply an object's optional name, colour, linetype and print width.</summary>
    static void Dress(RhinoDoc doc, ObjectAttributes attrs, JsonElement op) {
        // An empty name leaves any existing name on the attributes as it is.
        string? name = J.Str(op, "name");
        if (!string.IsNullOrEmpty(name)) attrs.Name = name;

        // Either spelling turns on object colour. ColourOf reads "color" first, so "color" wins
        // when both are present.
        if (J.Has(op, "color") || J.Has(op, "colour")) {
            attrs.ObjectColor = ColourOf(op, Blue);
            attrs.ColorSource = ObjectColorSource.ColorFromObject;
        }

        // A linetype that cannot be found, even after loading the defaults, is silently ignored,
        // and the object keeps following its layer.
        string? linetype = J.Str(op, "linetype");
        if (linetype is not null) {
            int idx = LinetypeIndex(doc, linetype);
            if (idx >= 0) {
                attrs.LinetypeIndex  = idx;
                attrs.LinetypeSource = ObjectLinetypeSource.LinetypeFromObject;
            }
        }

        // Setting the source to FromObject is what makes the plot weight stored on the object take
        // effect.
        double? weight = J.NumOpt(op, "printWidth");
        if (weight.HasValue) {
            attrs.PlotWeight       = weight.Value;
            attrs.PlotWeightSource = ObjectPlotWeightSource.PlotWeightFromObject;
        }
    }

    /// <summary>Give a named sublayer its linetype, print width, visibility and lock state, so a lesson can use layers to show what belongs with what.</summary>
    static void StyleLayer(RhinoDoc doc, int index, JsonElement op) {
        // Only fields present in the operation change the layer. Absent ones leave the layer's
        // current settings alone.
        var layer = doc.Layers[index];
        if (layer is null) return;

        // The layer is written back only once, and only if a value actually differs.
        bool changed = false;
        string? linetype = J.Str(op, "linetype");
        if (linetype is not null) {
            int lt = LinetypeIndex(doc, linetype);
            if (lt >= 0 && layer.LinetypeIndex != lt) { layer.LinetypeIndex = lt; changed = true; }
        }
        double? weight = J.NumOpt(op, "printWidth");
        // Widths closer than 1e-9 count as equal, so float noise does not trigger a layer edit.
        if (weight.HasValue && Math.Abs(layer.PlotWeight - weight.Value) > 1e-9) {
            layer.PlotWeight = weight.Value; changed = true;
        }
        bool? visible = J.BoolOpt(op, "visible");
        if (visible.HasValue && layer.IsVisible != visible.Value) { layer.IsVisible = visible.Value; changed = true; }
        bool? locked = J.BoolOpt(op, "locked");
        if (locked.HasValue && layer.IsLocked != locked.Value) { layer.IsLocked = locked.Value; changed = true; }

        // Modify is done quietly, matching Show.
        if (changed) doc.Layers.Modify(layer, index, true);
    }

    /// <summary>The index of a named linetype, loading the default linetypes if it is not in the file.</summary>
    static int LinetypeIndex(RhinoDoc doc, string name) {
        // Any failure while looking up or loading linetypes becomes -1, which callers treat as
        // "leave the linetype alone".
        try {
            // An index only counts if the returned linetype really carries that name.
            int idx = FindLinetype(doc, name);
            if (idx >= 0) return idx;
            // Defaults are loaded only after the first lookup fails, so a document's own linetype
            // of that name is preferred.
            doc.Linetypes.LoadDefaultLinetypes();
            return FindLinetype(doc, name);
        } catch {
            return -1;
        }
    }

    /// <summary>
    /// Returns -1 unless a live linetype with exactly this name, ignoring case, is found.
    /// </summary>
    internal static int FindLinetype(RhinoDoc doc, string name) {
        var found = doc.Linetypes.FindName(name);
        // The name check rejects a lookup result whose name differs from the one asked for.
        if (found is null || found.IsDeleted || found.Index < 0
            || !string.Equals(found.Name, name, StringComparison.OrdinalIgnoreCase)) return -1;
        return found.Index;
    }

    /// <summary>Turn a polysurface or a mesh inside out, so its outside faces the other way. Other geometry is left alone.</summary>
    static void Flip(GeometryBase g) {
        // Errors thrown while flipping are swallowed, so one stubborn shape does not abort the
        // set-up.
        try {
            // An Extrusion is neither a Brep nor a Mesh, so it is flipped only if Apply has
            // already turned it into a Brep. For any other Extrusion, flip has no effect.
            if (g is Brep br) br.Flip();
            else if (g is Mesh m) m.Flip(true, true, true);
        } catch { /* an object that cannot be flipped is left as it is */ }
    }

    /// <summary>Insert one copy of a block of geometry for each place an operation asks for.</summary>
    static List<Guid> AddBlock(RhinoDoc doc, JsonElement op, ObjectAttributes attrs) {
        // An empty id list means no instance was placed.
        var ids   = new List<Guid>();
        string name = J.Str(op, "name", "Block")!;
        var basePt  = J.Pt(op, "base") ?? Point3d.Origin;
        var geoms   = new List<GeometryBase>();
        var gAttrs  = new List<ObjectAttributes>();

        // Each item is a full operation of its own, with kind, placement and dressing. Items may
        // produce several shapes, and each shape gets its own attributes.
        foreach (var item in J.Arr(op, "items")) {
            string k = (J.Str(item, "op", "") ?? "").ToLowerInvariant();
            foreach (var g in Make(k, item, doc)) {
                var moved = Transform(item, g);
                geoms.Add(moved);
                // Every piece starts on the instance's layer and is then dressed from its own
                // item, not from the block operation.
                var ia = new ObjectAttributes { LayerIndex = attrs.LayerIndex };
                Dress(doc, ia, item);
                gAttrs.Add(ia);
            }
        }
        // A block with no usable pieces creates no definition and places nothing.
        if (geoms.Count == 0) return ids;

        // Instances share the operation's attributes. The instance name defaults to empty, so the
        // block's own "name" is not reused as the instance name.
        var instanceAttrs = attrs.Duplicate();
        instanceAttrs.Name = J.Str(op, "instanceName", "")!;

        // A live definition with this name has its geometry replaced, so repeated set-ups do not
        // add new definitions. Its base point and description are not updated.
        var idef = doc.InstanceDefinitions.Find(name);
        int defIndex;
        if (idef is not null && !idef.IsDeleted) {
            defIndex = idef.Index;
            // ModifyGeometry is called with the new pieces and their per-piece attributes.
            doc.InstanceDefinitions.ModifyGeometry(defIndex, geoms, gAttrs);
        } else {
            defIndex = doc.InstanceDefinitions.Add(name,
                                                   J.Str(op, "description", "")!,
                                                   basePt, geoms, gAttrs);
        }
        if (defIndex < 0) return ids;

        // Without "at", a single instance goes at the base point.
        var places = J.PtList(op, "at");
        if (places.Count == 0) places.Add(basePt);
        // The angle is in degrees and turns about world Z at the origin.
        double angle = J.Num(op, "angle", 0) * Math.PI / 180.0;

        foreach (var p in places) {
            // The definition keeps its pieces relative to the base point, which is its origin.
            var xf = Rhino.Geometry.Transform.Translation(p - Point3d.Origin);
            // Because the rotation is multiplied on the right, it acts first and the translation
            // second. Angle 90 at (10,0,0) sends a piece at (1,0,0) to (0,1,0) and then to
            // (10,1,0).
            if (Math.Abs(angle) > 1e-12)
                xf = xf * Rhino.Geometry.Transform.Rotation(angle, Vector3d.ZAxis, Point3d.Origin);
            Guid id = doc.Objects.AddInstanceObject(defIndex, xf, instanceAttrs);
            if (id != Guid.Empty) ids.Add(id);
        }
        return ids;
    }

    /// <summary>
    /// Reads a colour as a point whose X, Y and Z are the red, green and blue values. Missing
    /// colours use the fallback.
    /// </summary>
    static System.Drawing.Color ColourOf(JsonElement op, System.Drawing.Color fallback) {
        var c = J.Pt(op, "color") ?? J.Pt(op, "colour");
        if (c is null) return fallback;
        // Each channel is rounded and clamped, so (300, -5, 127.6) becomes 255, 0, 128.
        return System.Drawing.Color.FromArgb(Clamp(c.Value.X), Clamp(c.Value.Y), Clamp(c.Value.Z));
    }
    static int Clamp(double v) => Math.Max(0, Math.Min(255, (int)Math.Round(v)));

    /// <summary>
    /// The order of cases matters: Extrusion derives from Surface in RhinoCommon, so its case must
    /// come before Surface. Unlisted geometry types give Guid.Empty, and callers skip that.
    /// </summary>
    static Guid Add(RhinoDoc doc, GeometryBase g, ObjectAttributes attrs) => g switch {
        Curve c                => doc.Objects.AddCurve(c, attrs),
        Extrusion ex           => doc.Objects.AddExtrusion(ex, attrs),
        Brep br                => doc.Objects.AddBrep(br, attrs),
        Surface s              => doc.Objects.AddSurface(s, attrs),
        Mesh m                 => doc.Objects.AddMesh(Geo.Fresh(m), attrs),
        SubD sd                => doc.Objects.AddSubD(sd, attrs),
        PointCloud pc          => doc.Objects.AddPointCloud(pc, attrs),
        Point pt               => doc.Objects.AddPoint(pt.Location, attrs),
        TextEntity te          => doc.Objects.AddText(te, attrs),
        LinearDimension dim    => doc.Objects.AddLinearDimension(dim, attrs),
        Hatch h                => doc.Objects.AddHatch(h, attrs),
        _                      => Guid.Empty,
    };

    // ===================================================================
    //  Placing geometry where the lesson wants it
    // ===================================================================

    /// <summary>
    /// Scale, rotate and move geometry as the operation asks, in that order.
    /// Scale may be one positive number or a positive factor per axis.
    /// </summary>
    static GeometryBase Transform(JsonElement op, GeometryBase g) {
        // Scale 1 or any non-positive factor is ignored. A number scales uniformly about
        // scaleCenter; a point gives one factor per axis, on a world-aligned plane through that
        // centre.
        if (J.TryProp(op, "scale", out var s)) {
            var c = J.Pt(op, "scaleCenter") ?? Point3d.Origin;
            // Example: "scale": 2 about the origin sends (1,0,0) to (2,0,0).
            if (s.ValueKind == JsonValueKind.Number && s.TryGetDouble(out double k) && k > 0 && Math.Abs(k - 1) > 1e-12)
                g = Apply(g, Rhino.Geometry.Transform.Scale(c, k));
            else if (J.TryPoint(s, out var f) && f.X > 0 && f.Y > 0 && f.Z > 0)
                g = Apply(g, Rhino.Geometry.Transform.Scale(new Plane(c, Vector3d.ZAxis), f.X, f.Y, f.Z));
        }
        // The rotation angle is in degrees about an axis through the centre, defaulting to world Z
        // through the origin. Angles below 1e-9 are skipped.
        if (J.TryProp(op, "rotate", out var r)) {
            double deg  = J.Num(r, "angle", 0);
            var    axis = J.Vec(r, "axis")  ?? Vector3d.ZAxis;
            var    cen  = J.Pt(r, "center") ?? Point3d.Origin;
            if (Math.Abs(deg) > 1e-9)
                g = Apply(g, Rhino.Geometry.Transform.Rotation(deg * Math.PI / 180.0, axis, cen));
        }
        // The move comes last. With scale 2, a 90 degree Z rotation and a move of (5,0,0), the
        // point (1,0,0) goes to (2,0,0), then (0,2,0), then (5,2,0).
        if (J.Vec(op, "move") is { } mv) g = Apply(g, Rhino.Geometry.Transform.Translation(mv));
        return g;
    }

    /// <summary>
    /// Transform a piece of geometry. Before a transformation that is not a
    /// similarity, an extrusion becomes a polysurface and a curve that is not
    /// already a NURBS, line or polyline curve becomes NURBS.
    /// </summary>
    static GeometryBase Apply(GeometryBase g, Transform xf) {
        // A non-uniform scale is not a similarity. Shapes that cannot hold such a change exactly
        // are converted first, so a circle scaled (2,1,1) becomes a NURBS ellipse.
        if (xf.SimilarityType == TransformSimilarityType.NotSimilarity) {
            try {
                // The returned object may be a new one, so callers must always use the return
                // value rather than the geometry they passed in.
                if (g is Extrusion ex) g = ex.ToBrep(true) ?? g;
                if (g is Brep br) br.MakeValidForV2();
                else if (g is Curve c && c is not NurbsCurve && c is not LineCurve && c is not PolylineCurve)
                    g = c.ToNurbsCurve() ?? g;
            } catch { /* the geometry is transformed as it is */ }
        }
        // Errors during conversion are swallowed, and the geometry is then transformed as it
        // stands.
        g.Transform(xf);
        return g;
    }

    /// <summary>
    /// Builds untransformed shapes for one kind. A missing or malformed required field gives an
    /// empty list, not an exception, and unknown kinds are passed on to ExerciseShapes.Make.
    /// </summary>
    static List<GeometryBase> Make(string kind, JsonElement op, RhinoDoc doc) {
        // The model tolerance is used only by the planar case.
        double tol = doc.ModelAbsoluteTolerance;
        var outList = new List<GeometryBase>();

        switch (kind) {
            case "line": {
                var a = J.Pt(op, "from"); var b = J.Pt(op, "to");
                if (a is null || b is null) break;
                outList.Add(new LineCurve(a.Value, b.Value));
                break;
            }
            // "closed" appends the first point when there are more than two points and the ends
            // differ. Fewer than two points gives nothing.
            case "polyline": {
                var pts = J.PtList(op, "points");
                if (J.Bool(op, "closed", false) && pts.Count > 2
                    && pts[0].DistanceTo(pts[^1]) > 1e-9) pts.Add(pts[0]);
                if (pts.Count < 2) break;
                outList.Add(new PolylineCurve(pts));
                break;
            }
            // Corner (0,0,0) with width 4 and height 3 gives a closed five-point outline through
            // (4,0), (4,3) and (0,3). The rectangle always lies parallel to world XY.
            case "rect": {
                var o = J.Pt(op, "corner") ?? Point3d.Origin;
                double w = J.Num(op, "width", 10), h = J.Num(op, "height", 10);
                var pl = new List<Point3d> {
                    o,
                    new Point3d(o.X + w, o.Y, o.Z),
                    new Point3d(o.X + w, o.Y + h, o.Z),
                    new Point3d(o.X, o.Y + h, o.Z),
                    o,
                };
                outList.Add(new PolylineCurve(pl));
                break;
            }
            case "circle": {
                var o = J.Pt(op, "center") ?? Point3d.Origin;
                var n = J.Vec(op, "normal") ?? Vector3d.ZAxis;
                var c = new Circle(new Plane(o, n), J.Num(op, "radius", 5));
                outList.Add(new ArcCurve(c));
                break;
            }
            // Angles are in degrees in a plane parallel to world XY. The arc passes through the
            // mid angle, so start 0 and end 90 at radius 5 runs through (5,0), about (3.54,3.54)
            // and (0,5).
            case "arc": {
                var o = J.Pt(op, "center") ?? Point3d.Origin;
                double r  = J.Num(op, "radius", 5);
                double a0 = J.Num(op, "start", 0) * Math.PI / 180.0;
                double a1 = J.Num(op, "end", 90) * Math.PI / 180.0;
                var p0 = new Point3d(o.X + r * Math.Cos(a0), o.Y + r * Math.Sin(a0), o.Z);
                double mid = 0.5 * (a0 + a1);
                var p1 = new Point3d(o.X + r * Math.Cos(mid), o.Y + r * Math.Sin(mid), o.Z);
                var p2 = new Point3d(o.X + r * Math.Cos(a1), o.Y + r * Math.Sin(a1), o.Z);
                outList.Add(new ArcCurve(new Arc(p0, p1, p2)));
                break;
            }
            case "arc3": {
                var a = J.Pt(op, "a"); var b = J.Pt(op, "b"); var c = J.Pt(op, "c");
                if (a is null || b is null || c is null) break;
                outList.Add(new ArcCurve(new Arc(a.Value, b.Value, c.Value)));
                break;
            }
            case "curve": {
                var pts = J.PtList(op, "points");
                if (pts.Count < 2) break;
                // The degree is capped at one less than the point count, so two points give a
                // degree-1 curve.
                var curve = Curve.CreateControlPointCurve(pts, Math.Min(J.Int(op, "degree", 3), pts.Count - 1));
                if (curve is not null) outList.Add(curve);
                break;
            }
            case "interp": {
                var pts = J.PtList(op, "points");
                if (pts.Count < 2) break;
                // For interpolated curves the degree is not capped here, unlike the control-point
                // curve above.
                var curve = Curve.CreateInterpolatedCurve(pts, J.Int(op, "degree", 3));
                if (curve is not null) outList.Add(curve);
                break;
            }
            case "point": {
                var p = J.Pt(op, "at");
                if (p is null) break;
                outList.Add(new Point(p.Value));
                break;
            }
            case "box": {
                var a = J.Pt(op, "min"); var b = J.Pt(op, "max");
                if (a is null || b is null) break;
                var bb = Brep.CreateFromBox(new BoundingBox(a.Value, b.Value));
                if (bb is not null) outList.Add(bb);
                break;
            }
            case "sphere": {
                var o = J.Pt(op, "center") ?? Point3d.Origin;
                var s = Brep.CreateFromSphere(new Sphere(o, J.Num(op, "radius", 5)));
                if (s is not null) outList.Add(s);
                break;
            }
            case "cylinder": {
                var o = J.Pt(op, "base") ?? Point3d.Origin;
                var c = new Cylinder(new Circle(new Plane(o, Vector3d.ZAxis), J.Num(op, "radius", 5)),
                                     J.Num(op, "height", 10));
                var b = c.ToBrep(true, true);
                if (b is not null) outList.Add(b);
                break;
            }
            case "extrude": {
                var pts = J.PtList(op, "points");
                if (pts.Count < 3) break;
                // The profile is closed by repeating the first point when the ends differ. "cap"
                // defaults to true, so the result is a solid.
                if (pts[0].DistanceTo(pts[^1]) > 1e-9) pts.Add(pts[0]);
                var profile = new PolylineCurve(pts);
                var ex = Extrusion.Create(profile, J.Num(op, "height", 10), J.Bool(op, "cap", true));
                if (ex is not null) outList.Add(ex);
                break;
            }
            case "extrudecurve": {
                var pts = J.PtList(op, "points");
                if (pts.Count < 2) break;
                // The profile stays open and is never capped. "smooth" interpolates a degree-3
                // curve through the points instead of joining them with straight segments.
                Curve? profile = J.Bool(op, "smooth", false)
                    ? Curve.CreateInterpolatedCurve(pts, 3)
                    : new PolylineCurve(pts);
                var ex = profile is null ? null : Extrusion.Create(profile, J.Num(op, "height", 10), false);
                if (ex is not null) outList.Add(ex);
                break;
            }
            case "surface": {
                var pts = J.PtList(op, "points");
                int u = J.Int(op, "u", 0), v = J.Int(op, "v", 0);
                // Exactly u times v points are required, and both u and v must be at least 2.
                if (u <= 1 || v <= 1 || pts.Count != u * v) break;
                // Each degree is capped per direction, so u 2 and v 4 with the default degree 3
                // give degrees 1 and 3.
                var s = NurbsSurface.CreateFromPoints(pts, u, v,
                                                      Math.Min(J.Int(op, "degree", 3), u - 1),
                                                      Math.Min(J.Int(op, "degree", 3), v - 1));
                if (s is not null) outList.Add(s.ToBrep());
                break;
            }
            case "planar": {
                var pts = J.PtList(op, "points");
                if (pts.Count < 3) break;
                if (pts[0].DistanceTo(pts[^1]) > 1e-9) pts.Add(pts[0]);
                var profile = new PolylineCurve(pts);
                // The boundary is closed like the extrude profile. The tolerance is at least 0.001
                // even when the model's is smaller, and each planar face found is added.
                var faces   = Brep.CreatePlanarBreps(profile, Math.Max(tol, 0.001));
                if (faces is not null) outList.AddRange(faces);
                break;
            }
            // Kinds not handled above are built by ExerciseShapes.Make with the same operation and
            // document.
            default:
                outList.AddRange(ExerciseShapes.Make(kind, op, doc));
                break;
        }
        return outList;
    }
}
