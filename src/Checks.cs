// The checking engine.
//
// An exercise step states what "done" means as a small JSON predicate. Each
// predicate reads the live Rhino document (objects, layers, views, settings),
// the commands seen so far, or the answer the learner typed. It returns a pass,
// or a message that says what is still missing and how to finish.
//
// Some predicates read state that changes without a document event (views,
// panels, settings). NeedsPolling reports those so they can be re-evaluated.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace LearnRhino9;

/// <summary>
/// Every check is a static method that takes the parsed JSON spec and a CheckContext, and returns a
/// CheckResult (Pass, Fail or Wrong) whose message the learner sees. Evaluate is the single entry
/// point, and the "all" and "any" combinators call back into it. Per-step memory lives in ctx.State
/// and is read across checks: the object snapshot, start boxes, commands seen, stored cameras and
/// panels seen. The only fields here are read-only lookup tables and regexes.
/// </summary>
internal static class Checks
{
    /// <summary>
    /// Numbers are formatted and parsed with the invariant culture, so a decimal point is read as
    /// "." whatever the learner's locale, and keys built from rounded numbers stay comparable.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Does this spec (recursively) read state that can change without a
    /// document event - a view, a panel, a setting or a document table?</summary>
    public static bool NeedsPolling(JsonElement spec)
    {
        // A missing "type" becomes "", which falls to the default branch. Lower-casing lets a spec
        // write "Viewport" or "viewport".
        string type = (J.Str(spec, "type", "") ?? "").ToLowerInvariant();
        switch (type)
        {
            // Each type listed here reads a view, a panel, an application setting or a document
            // table rather than objects alone. Types not listed, such as "created", "extents" or
            // "command", report false.
            case "viewport": case "modelaid": case "dimstyle": case "linetype":
            case "panel": case "alias": case "units": case "saved": case "layer":
            case "group": case "block": case "cplane": case "layout": case "lights":
            case "history": case "layouts": case "selection": case "groundplane":
                return true;
            case "all": case "any":
                // A composite needs polling when any child does, which mirrors how AllOf and AnyOf
                // evaluate their children through Evaluate.
                return J.Arr(spec, "checks").Any(NeedsPolling);
            default:
                return false;
        }
    }

    /// <summary>
    /// Dispatches on the lower-cased "type". Nested specs from "all" and "any" come back through
    /// here, so each child gets its own try/catch and a throwing child becomes a Fail, not an
    /// exception in the caller.
    /// </summary>
    public static CheckResult Evaluate(JsonElement spec, CheckContext ctx)
    {
        string type = (J.Str(spec, "type", "") ?? "").ToLowerInvariant();
        try
        {
            switch (type)
            {
                case "command":    return Command(spec, ctx);
                case "created":    return ObjectsCheck(spec, ctx, createdOnly: true);
                case "exists":     return ObjectsCheck(spec, ctx, createdOnly: false);
                case "moved":      return Moved(spec, ctx);
                case "changed":    return Changed(spec, ctx);
                case "selection":  return Selection(spec, ctx);
                case "viewport":   return Viewport(spec, ctx);
                case "panel":      return PanelCheck(spec, ctx);
                case "layer":      return LayerCheck(spec, ctx);
                case "modelaid":   return ModelAid(spec);
                case "answer":     return Answer(spec, ctx);
                case "alias":      return Alias(spec);
                case "units":      return Units(spec, ctx);
                case "cplane":     return CPlane(spec, ctx);
                case "history":    return History(spec);
                case "groundplane": return GroundPlane(spec, ctx);
                case "group":      return Group(spec, ctx);
                case "block":      return Block(spec, ctx);
                case "lights":     return Lights(spec, ctx);
                case "layouts":    return Layouts(spec, ctx);
                case "layout":     return LayoutCheck(spec, ctx);
                case "extents":    return Extents(spec, ctx);
                case "dimstyle":   return DimStyleCheck(spec, ctx);
                case "linetype":   return LinetypeCheck(spec, ctx);
                case "saved":      return Saved(spec, ctx);
                case "noduplicates": return NoDuplicates(spec, ctx);
                case "continuity": return Continuity(spec, ctx);
                case "surfacecontinuity": return SurfaceContinuity(spec, ctx);
                case "tangentline": return TangentLine(spec, ctx);
                case "perpline":   return PerpLine(spec, ctx);
                case "all":        return AllOf(spec, ctx);
                case "any":        return AnyOf(spec, ctx);
                default:
                    // An unknown type is a failure the learner can skip, not an exception.
                    return CheckResult.Fail("This step uses an unknown check ('" + type + "'). Use Skip to move on.");
            }
        }
        catch (Exception ex)
        {
            // The exception's type name and message go into the text shown to the learner, so a
            // broken check can still be skipped.
            return CheckResult.Fail("The check hit an error (" + ex.GetType().Name + ": " + ex.Message
                + "). If you've done the step, use Skip.");
        }
    }

    // --------------------------------------------------------------------
    // command: did the learner run a successfully COMPLETED command?
    // --------------------------------------------------------------------

    private static CheckResult Command(JsonElement spec, CheckContext ctx)
    {
        // "name" and "names" are merged, so a spec may use either key or both. Matching against
        // recorded commands is case-insensitive.
        var names = J.StrList(spec, "name");
        names.AddRange(J.StrList(spec, "names"));
        // result: "success" (default) demands a finished run - a command that was
        // escaped does not count. "any" accepts the command being seen at all.
        bool anyResult = string.Equals(J.Str(spec, "result", "success"), "any", StringComparison.OrdinalIgnoreCase);

        // A successfully-completed command with one of these names is all it needs.
        foreach (var rec in ctx.State.Commands)
            if (names.Any(n => string.Equals(n, rec.Name, StringComparison.OrdinalIgnoreCase)))
                if (anyResult || rec.Success)
                    return CheckResult.Pass("You ran " + rec.Name + ".");

        // Name only the commands this build of Rhino has; if it has none of them,
        // name them all.
        var available = names.Where(Step.RhinoHasCommand).ToList();
        // If no listed name is known to this Rhino build, every listed name is shown instead.
        if (available.Count == 0) available = names;
        // With two names or fewer they are joined by "or": ["Line","Polyline"] gives "Line or
        // Polyline". With more, commas come first: ["Line","Polyline","Curve"] gives "Line,
        // Polyline or Curve".
        string pick = available.Count <= 2
            ? string.Join(" or ", available)
            : string.Join(", ", available.Take(available.Count - 1)) + " or " + available[available.Count - 1];

        // The wording depends on the result mode: with "success" it also warns that a command
        // cancelled with Esc is not counted.
        return CheckResult.Fail(anyResult
            ? "Run the " + pick + " command."
            : "Run the " + pick + " command and finish it. Esc cancels it, so that doesn't count.");
    }

    // --------------------------------------------------------------------
    // created / exists: object count with optional kind / tag / where filters
    // --------------------------------------------------------------------

    private static CheckResult ObjectsCheck(JsonElement spec, CheckContext ctx, bool createdOnly)
    {
        // min defaults to 1. max and count are optional, and count (an exact number) overrides min
        // and max in the test below.
        string kind = J.Str(spec, "kind", "any");
        string? tag = J.Str(spec, "tag", null);
        int min = J.Int(spec, "min", 1);
        int? max = J.IntOpt(spec, "max");
        int? exact = J.IntOpt(spec, "count");
        // A "where" filter is applied only when it is a JSON object. Any other value is ignored.
        bool hasWhere = J.TryProp(spec, "where", out var whereSpec) && whereSpec.ValueKind == JsonValueKind.Object;

        // nearMiss holds the reason the where-filter gave for rejecting an object that already
        // passed the tag and kind filters. It is shown only when too few objects were found.
        int count = 0;
        string? nearMiss = null;
        foreach (RhinoObject o in ctx.All)
        {
            // When only newly created objects count, anything whose Id is in the step's start
            // snapshot is skipped, so objects present before the step never count.
            if (createdOnly && ctx.State.Snapshot.Contains(o.Id)) continue;
            if (tag != null && !ctx.Tagged(o, tag)) continue;
            // The filters run in the order tag, kind, where. A near-miss reason therefore always
            // comes from an object of the right tag and kind.
            if (!Geo.MatchKind(o, kind, ctx.Tol)) continue;
            if (hasWhere && !Where.Match(o, whereSpec, ctx, out string? why))
            {
                // Only the first rejection reason is kept; later ones are dropped.
                nearMiss ??= why;
                continue;
            }
            count++;
        }

        // An exact count wins outright. Otherwise both bounds apply: with min 2 and max 3, counts
        // 2 and 3 pass and 4 fails. With count 2, min and max are ignored.
        bool ok = exact != null ? count == exact.Value : count >= min && (max == null || count <= max.Value);

        // An explicit "label" wins over the generated description of kind and tag.
        string label = J.Str(spec, "label", null) ?? DescribeKind(kind, tag);

        // With a count of 1 and the label "circles", the message reads "Found 1 circle."
        if (ok) return CheckResult.Pass("Found " + Count(count, label) + ".");

        // When nothing carries the tag at all, the exercise objects are missing.
        if (tag != null && !ctx.All.Any(o => ctx.Tagged(o, tag)))
            return CheckResult.Fail(ctx.Missing("objects"));

        // The requirement text: exact count 3 gives "3", min 2 with max 4 gives "2 to 4", min 1
        // gives "one", and min 4 gives "at least 4".
        string need = exact != null ? exact.Value.ToString(Inv)
                    : max != null ? min + " to " + max.Value
                    : min == 1 ? "one" : "at least " + min;
        string msg = (createdOnly ? "New " : "") + label + ": found " + count + ", need " + need + ".";
        // The nearest-miss hint is added only when the count is too low. With too many objects, a
        // rejection reason would not help, so it is left out.
        if (nearMiss != null && (exact != null ? count < exact.Value : count < min)) msg += " Nearest miss: " + nearMiss;
        return CheckResult.Fail(msg);
    }

    /// <summary>
    /// Uses the singular label only when n is 1: Count(1, "circles") gives "1 circle", and Count(2,
    /// "circles") gives "2 circles".
    /// </summary>
    private static string Count(int n, string label) => n + " " + (n == 1 ? Singular(label) : label);

    // Singular of a label such as "red rectangles" or "text" - reads naturally
    // in "Found 1 red rectangle.". Words are converted up to the first preposition
    // (or, after the first word, a later stop word) that starts a qualifier; the
    // qualifier itself is left alone.
    private static string Plural(int n, string singular) => n + " " + singular + (n == 1 ? "" : "s");

    /// <summary>
    /// For example, "red rectangles on Layer 01" becomes "red rectangle on Layer 01". "red" is too
    /// short to change, "rectangles" loses its s, and "on" stops the loop, so "Layer 01" stays as
    /// it is.
    /// </summary>
    internal static string Singular(string label)
    {
        if (string.IsNullOrEmpty(label)) return label;
        var words = label.Split(' ');
        for (int i = 0; i < words.Length; i++)
        {
            // Prepositions stop the loop at any position, even as the first word.
            if (Prepositions.Contains(words[i]))
                break;                      // rest is a qualifier

            // Later stop words are ignored at index 0, so a label that starts with one of them has
            // that first word singularised like any other.
            if (i > 0 && LaterStops.Contains(words[i]))
            {
                // A later stop word starts the qualifier too; nothing after it
                // is singularised.
                break;
            }

            // Words are rewritten in place, so the join below keeps the original spacing and word
            // order.
            words[i] = SingularWord(words[i]);
        }
        return string.Join(" ", words);
    }

    private static string SingularWord(string w)
    {
        // Words shorter than four characters, or not starting with a letter, are left alone: "bus"
        // and "3D" come back unchanged.
        if (w.Length < 4 || !char.IsLetter(w[0])) return w;

        // The lookup ignores case, and a capital initial is restored: "Halves" gives "Half". The
        // self-mapping entries such as "outwards" stop the final s from being stripped.
        if (Irregular.TryGetValue(w, out string? exact))
            return char.IsUpper(w[0]) ? char.ToUpperInvariant(exact[0]) + exact.Substring(1) : exact;

        // Proper nouns / acronyms ("SubD", "PhD") keep their form.
        if (w.All(ch => !char.IsLetter(ch) || char.IsUpper(ch))) return w;

        // Suffix tests use the lower-case copy, but each result is cut from the original word, so
        // the learner's capitals survive.
        string lower = w.ToLowerInvariant();
        // Words ending in ss, us or is are treated as already singular, so "glass" and "radius"
        // are kept.
        if (lower.EndsWith("ss", StringComparison.Ordinal) || lower.EndsWith("us", StringComparison.Ordinal)
            || lower.EndsWith("is", StringComparison.Ordinal))
            return w;                                               // brass, grass, basis

        // Only "es" is dropped after x, ch or sh: "boxes" gives "box" and "branches" gives
        // "branch". "axes" never reaches here because the Irregular table catches it first.
        if (lower.EndsWith("xes", StringComparison.Ordinal) || lower.EndsWith("ches", StringComparison.Ordinal)
            || lower.EndsWith("shes", StringComparison.Ordinal))
            return w.Substring(0, w.Length - 2);                    // boxes, branches
        // "copies" gives "copy". This rule must run before the plain-s rule, or the result would
        // be "copie".
        if (lower.EndsWith("ies", StringComparison.Ordinal))
            return w.Substring(0, w.Length - 3) + "y";              // copies, dependencies
        // Any other final s is dropped: "surfaces" gives "surface", because "ces" is not one of
        // the es endings above.
        if (lower.EndsWith("s", StringComparison.Ordinal))
            return w.Substring(0, w.Length - 1);                    // circles, surfaces

        return w;
    }

    private static string DescribeKind(string kind, string? tag)
    {
        // "any" or an empty kind gives "objects". Otherwise an s is added unless one is already
        // there: "curve" gives "curves" and "lines" stays "lines". The three overrides below
        // replace this result.
        string noun = string.IsNullOrEmpty(kind) || kind == "any" ? "objects"
                    : kind + (kind.EndsWith("s", StringComparison.Ordinal) ? "" : "s");
        if (kind == "brep") noun = "surfaces or polysurfaces";
        if (kind == "polysurface") noun = "polysurfaces";
        if (kind == "subd") noun = "SubD objects";
        // A tag is appended for context, for example "curves from the exercise (rail)".
        return tag == null ? noun : noun + " from the exercise (" + tag + ")";
    }

    // --------------------------------------------------------------------
    // moved: the tagged objects really moved. Snapshot is the start bbox.
    // --------------------------------------------------------------------

    private static CheckResult Moved(JsonElement spec, CheckContext ctx)
    {
        // tol defaults to the larger of the document tolerance and 0.05. "delta" is an optional
        // expected move vector, and "all" switches from "any object moved" to "the whole set moved
        // together".
        string? tag = J.Str(spec, "tag", null);
        Vector3d? expect = J.Vec(spec, "delta");
        double tol = J.Num(spec, "tol", Math.Max(ctx.Tol, 0.05));
        bool all = J.Bool(spec, "all", false);

        // ctx.State.Starts maps an object Id to the bounding box recorded at the start of the
        // step. Only entries matching the tag are judged.
        var starts = ctx.State.Starts.Where(kv => ctx.StartMatches(kv.Value, tag)).ToList();
        if (starts.Count == 0) return CheckResult.Fail(ctx.Missing("objects"));

        // Whole-set mode compares the union of the start boxes with the union of the current
        // tagged boxes.
        if (all)
        {
            // Every object that WAS there must now be where it belongs -
            // a copy left behind is an error.
            var start = BoundingBox.Empty;
            // The start box is built from the recorded start extents, whether or not those objects
            // still exist.
            foreach (var kv in starts) start.Union(new BoundingBox(kv.Value.Min, kv.Value.Max));

            var end = BoundingBox.Empty;
            int n = 0;
            // The end box covers every object that now carries the tag, not just those with a
            // recorded start, so extra tagged objects widen the span.
            foreach (RhinoObject o in ctx.All)
            {
                if (!ctx.Tagged(o, tag)) continue;
                if (!Geo.TryBox(o, out BoundingBox b)) continue;
                end.Union(b);
                n++;
            }
            if (n == 0) return CheckResult.Fail(ctx.Missing("objects"));

            // c is the move of the set's overall centre. It is compared to the delta, or to tol
            // when no delta is given.
            var c = end.Center - start.Center;
            // For example, a tagged set 10 wide moved 20 along X with the original kept has an end
            // span 30 wide. The span grows by 20, which exceeds tol, so the move is reported as
            // partial.
            var span = (end.Max - end.Min) - (start.Max - start.Min);
            // Moved as a whole: start/end spans must agree.
            bool sameSize = Math.Abs(span.X) <= tol && Math.Abs(span.Y) <= tol && Math.Abs(span.Z) <= tol;

            // Without a delta, any move larger than tol passes. With a delta, the centre move
            // must fall within tol of it.
            if (sameSize && (expect == null ? c.Length > tol : (c - expect.Value).Length <= tol))
                return CheckResult.Pass("Moved by " + V(c) + ".");
            // A changed span with a moved centre means the set was not moved as one rigid piece.
            if (!sameSize && c.Length > tol)
                return CheckResult.Fail("Only some of it has moved, or a copy is left behind. Move all of it together"
                    + (expect != null ? ", by " + V(expect.Value) : "") + ".");
            if (expect == null)
                return CheckResult.Fail("It hasn't moved yet.");
            // When there is a delta, the message separates "not moved at all" from "moved by the
            // wrong amount".
            return CheckResult.Fail(c.Length <= tol
                ? "It hasn't moved yet: it needs to move by " + V(expect.Value) + "."
                : "Needs to move by " + V(expect.Value) + ". So far it's moved by " + V(c) + ".");
        }

        // Default: ANY of the tagged objects that moved as asked is enough.
        Vector3d best = Vector3d.Zero; bool any = false;
        // Default mode: each object with a recorded start is judged on its own, and the first one
        // whose centre move fits passes.
        foreach (RhinoObject o in ctx.All)
        {
            // Objects without a start record, such as copies made during the step, are skipped, so
            // moving a copy never counts here.
            if (!ctx.State.Starts.TryGetValue(o.Id, out ObjStart s)) continue;
            if (!ctx.StartMatches(s, tag)) continue;
            if (!Geo.TryBox(o, out BoundingBox end)) continue;

            var c = end.Center - s.Center;
            // With a delta, the centre move must lie within tol of it. Without one, any move
            // longer than tol is enough.
            if (expect != null ? (c - expect.Value).Length <= tol : c.Length > tol)
                return CheckResult.Pass("Moved by " + V(c) + ".");

            // best keeps the longest move seen, so the failure message can report the closest
            // attempt.
            if (!any || c.Length > best.Length) best = c;
            any = true;
        }
        // any stays false when no start-recorded tagged object still exists with a bounding box.
        if (!any)
            return CheckResult.Fail(ctx.Missing("objects"));

        if (expect == null)
            return CheckResult.Fail("It hasn't moved yet.");
        return CheckResult.Fail(best.Length <= tol
            ? "It hasn't moved yet: it needs to move by " + V(expect.Value) + "."
            : "Needs to move by " + V(expect.Value) + ". Largest move so far: " + V(best) + ".");
    }

    // --------------------------------------------------------------------
    // changed: shape really different from the start
    // --------------------------------------------------------------------

    private static CheckResult Changed(JsonElement spec, CheckContext ctx)
    {
        // tol defaults to the larger of the document tolerance and 0.05. "changed": false turns
        // this into a check that the shape stayed the same.
        string? tag = J.Str(spec, "tag", null);
        double tol = J.Num(spec, "tol", Math.Max(ctx.Tol, 0.05));
        bool wantChanged = J.Bool(spec, "changed", true);

        bool seen = false;
        // Iterates the recorded starts, not ctx.All, so only objects present at the start of the
        // step are judged, looked up again by Id.
        foreach (var kv in ctx.State.Starts)
        {
            if (!ctx.StartMatches(kv.Value, tag)) continue;
            // seen is set before the lookup, so a start object that has since been deleted still
            // counts as found. The result is then "hasn't changed", not "missing".
            seen = true;
            RhinoObject? o = ctx.Doc.Objects.FindId(kv.Key);
            if (o is null || o.IsDeleted) continue;
            if (!Geo.TryBox(o, out BoundingBox end)) continue;

            Vector3d endSize = end.Max - end.Min;
            Vector3d startSize = kv.Value.Max - kv.Value.Min;
            // The test uses the change in box dimensions. A box going from 10x5x0 to 12x5x0
            // differs by a vector of length 2, which exceeds 0.05 and so counts as changed.
            bool sizeDiff = (endSize - startSize).Length > tol;

            // A change can keep the bounding box; for curves the length is the
            // other cheap discriminator.
            if (!sizeDiff && o.Geometry is Curve c && !double.IsNaN(kv.Value.Length))
                try { sizeDiff = Math.Abs(c.GetLength() - kv.Value.Length) > tol; } catch { }

            // The first object whose changed state matches the wanted state decides. With
            // "changed": false, one unchanged object is enough to pass.
            if (sizeDiff == wantChanged)
                return CheckResult.Pass(wantChanged ? "Shape changed." : "Unchanged.");
        }
        // Reached only when no start entry matched the tag at all.
        if (!seen)
            return CheckResult.Fail(ctx.Missing("objects"));
        return CheckResult.Fail(wantChanged
            ? "The shape hasn't changed yet."
            : "The shape has changed.");
    }

    // --------------------------------------------------------------------
    // selection: what's selected RIGHT NOW matches
    // --------------------------------------------------------------------

    private static CheckResult Selection(JsonElement spec, CheckContext ctx)
    {
        // "only" defaults to true, so extra selected objects fail the check. A "count" of 0 asks
        // for an empty selection.
        string? tag = J.Str(spec, "tag", null);
        string kind = J.Str(spec, "kind", "any");
        bool only = J.Bool(spec, "only", true);
        int? count = J.IntOpt(spec, "count");
        int min = J.Int(spec, "min", 1);

        // Lights and grips are left out, so a selected grip or light neither counts nor shows up
        // as an extra object.
        var sel = ctx.Doc.Objects.GetSelectedObjects(includeLights: false, includeGrips: false).ToList();

        int matching = 0, other = 0;
        foreach (RhinoObject o in sel)
        {
            // Without a tag, any selected object of the right kind counts as matching.
            bool mine = (tag != null ? ctx.Tagged(o, tag) : true) && Geo.MatchKind(o, kind, ctx.Tol);
            if (mine) matching++;
            else other++;
        }

        // An empty-selection check ignores tag and kind: any selected object fails it.
        if (count != null && count.Value == 0)
        {
            if (matching + other == 0) return CheckResult.Pass("Nothing is selected.");
            return CheckResult.Fail(Plural(matching + other, "object") + (matching + other == 1 ? " is" : " are") + " still selected.");
        }

        // An exact count must equal the number of matching objects. Otherwise at least min must
        // match, and with "only" set no other object may be selected.
        bool countOk = count != null ? matching == count.Value : matching >= min;
        bool strayOk = !only || other == 0;
        if (countOk && strayOk) return CheckResult.Pass(matching + " selected.");

        string label = DescribeKind(kind, tag);
        string need = count != null ? Count(count.Value, label) : "at least " + Count(min, label);
        // Extra objects are mentioned only when "only" is set: "Selected: 1 of the right objects
        // and 2 others."
        string stray = other > 0 && only ? " and " + other + (other == 1 ? " other" : " others") : "";
        string tail = only ? " and nothing else." : ".";
        return CheckResult.Fail("Selected: " + matching + " of the right objects" + stray + ". Want " + need + tail);
    }

    // --------------------------------------------------------------------
    // viewport: the view exists and has the asked-for display mode, size and
    // projection. Navigation checks (cameraMoved/targetMoved/zoomed) compare
    // with the camera state stored for this step.
    // --------------------------------------------------------------------

    private static RhinoView? FindView(RhinoDoc doc, string? name)
    {
        // An empty name or "active" resolves to the active view, which may be null.
        if (string.IsNullOrEmpty(name) || string.Equals(name, "active", StringComparison.OrdinalIgnoreCase))
            return doc.Views.ActiveView;

        // First tries a view whose own title matches the name.
        var byName = doc.Views.Find(name, false);
        if (byName != null) return byName;

        // A standard view can also be identified by what it looks at. Only the
        // registered standard views are searched.
        var registered = doc.Views.GetStandardRhinoViews() ?? Array.Empty<RhinoView>();
        // Next tries the main viewport name of the registered standard views, ignoring case.
        foreach (var v in registered)
            if (string.Equals(v.MainViewport?.Name, name, StringComparison.OrdinalIgnoreCase))
                return v;

        // Last comes a direction keyword, so "Top" still finds a view the learner renamed, as long
        // as it looks straight down.
        string key = name.Trim().ToLowerInvariant();
        if (key == "perspective")
        {
            // Prefer the active view when it is in perspective projection, else
            // the first registered perspective view.
            var active = doc.Views.ActiveView;
            // The active view wins when it is a perspective view, so a learner who made their own
            // perspective view is judged on that one.
            if (active?.MainViewport != null && active.MainViewport.IsPerspectiveProjection)
                return active;
            return registered.FirstOrDefault(v => v.MainViewport != null && v.MainViewport.IsPerspectiveProjection);
        }

        // dir is the camera direction expected for each keyword.
        Vector3d dir;
        switch (key)
        {
            // Camera directions point from the camera into the scene: Top looks down along -Z,
            // Front along +Y and Right along -X.
            case "top":    dir = -Vector3d.ZAxis; break;
            case "bottom": dir = Vector3d.ZAxis; break;
            case "front":  dir = Vector3d.YAxis; break;
            case "back":   dir = -Vector3d.YAxis; break;
            case "right":  dir = -Vector3d.XAxis; break;
            case "left":   dir = Vector3d.XAxis; break;
            default: return null;
        }

        foreach (var v in registered)
        {
            RhinoViewport? vp = v.MainViewport;
            // Only parallel-projection views can match a direction keyword. Perspective views are
            // skipped.
            if (vp == null || !vp.IsParallelProjection) continue;
            var d = vp.CameraDirection;
            // A dot product above 0.999 means the directions lie within about 2.6 degrees. A zero
            // direction fails Unitize and is skipped.
            if (d.Unitize() && d * dir > 0.999) return v;
        }
        return null;
    }

    /// <summary>
    /// Removes spaces and hyphens and lower-cases the rest, so "X-Ray" matches "xray" and "Object
    /// Properties" matches "objectproperties". Null becomes "".
    /// </summary>
    private static string Squash(string s) => (s ?? "").Replace(" ", "").Replace("-", "").ToLowerInvariant();

    private static CheckResult Viewport(JsonElement spec, CheckContext ctx)
    {
        // Without "view", the active view is judged.
        string view = J.Str(spec, "view", "active");
        RhinoView? rv = FindView(ctx.Doc, view);
        if (rv is null)
            return CheckResult.Fail("Can't find the " + view + " viewport. Run 4View to bring the standard views back.");

        RhinoViewport vp = rv.MainViewport;
        // The viewport's own name is used in messages and as the key for stored cameras. The
        // spec's text is the fallback.
        string name = vp?.Name ?? view;
        string? display = J.Str(spec, "display", null);
        if (display != null)
        {
            // The English display-mode name is compared, so a localised Rhino interface does not
            // change the result.
            string mode = vp?.DisplayMode?.EnglishName ?? "";
            if (Squash(mode) != Squash(display))
                return CheckResult.Fail(name + " is in " + (mode.Length > 0 ? mode : "another") + " mode. Switch it to " + display + ".");
        }

        bool? maximized = J.BoolOpt(spec, "maximized");
        if (maximized != null && rv.Maximized != maximized.Value)
            return CheckResult.Fail(maximized.Value ? name + " isn't maximised yet." : name + " is still maximised.");

        bool? parallel = J.BoolOpt(spec, "parallel");
        if (parallel != null && vp.IsParallelProjection != parallel.Value)
            return CheckResult.Fail(name + (parallel.Value ? " is still in perspective projection." : " is in parallel projection."));

        // The navigation tests run only when at least one of the three flags is set, and each set
        // flag must pass.
        if (J.Bool(spec, "cameraMoved", false) || J.Bool(spec, "targetMoved", false) || J.Bool(spec, "zoomed", false))
        {
            // Measured against the camera state stored for this step.
            if (!ctx.State.Cameras.TryGetValue(name, out CamState? start))
                return CheckResult.Fail("Move to the next step and back to reset the view check.");

            // span is the start distance from camera to target, with a floor of 1e-6 so the
            // thresholds are never zero. A move needs 1% of span: with a span of 100, moving the
            // camera or target 1 unit counts.
            double span = Math.Max(1e-6, start.Location.DistanceTo(start.Target));

            // For "moved", a change of either the camera location or the target passes.
            if (J.Bool(spec, "cameraMoved", false))
            {
                // A change of either the camera location or the target counts.
                bool moved = vp.CameraLocation.DistanceTo(start.Location) >= span * 0.01
                         || vp.CameraTarget.DistanceTo(start.Target) >= span * 0.01;
                if (!moved) return CheckResult.Fail("The " + name + " view hasn't moved yet.");
            }

            if (J.Bool(spec, "targetMoved", false))
            {
                // Panning is judged by the target alone, against the same 1% threshold.
                if (vp.CameraTarget.DistanceTo(start.Target) < span * 0.01)
                    return CheckResult.Fail("The " + name + " view hasn't panned yet.");
            }

            // Zoom passes when the camera-to-target distance changes by more than 2% of the start
            // span, or the lens changes by more than 0.5. With a span of 100, a distance of 97
            // counts.
            if (J.Bool(spec, "zoomed", false))
            {
                // Either the camera distance to the target or the lens changes.
                bool zoomed = Math.Abs(vp.CameraLocation.DistanceTo(vp.CameraTarget) - span) > span * 0.02
                          || Math.Abs(vp.Camera35mmLensLength - start.Lens) > 0.5;
                if (!zoomed) return CheckResult.Fail("The " + name + " view hasn't zoomed yet.");
            }
        }

        return CheckResult.Pass(name + " looks right.");
    }

    // --------------------------------------------------------------------
    // panel: a named panel is open
    // --------------------------------------------------------------------

    private static CheckResult PanelCheck(JsonElement spec, CheckContext ctx)
    {
        // Known panel names are squashed first, so "Light Manager" and "lightmanager" select the
        // same id.
        string name = J.Str(spec, "name", "");
        Guid id;
        switch (Squash(name))
        {
            case "layers":      id = Rhino.UI.PanelIds.Layers; break;
            case "properties": case "objectproperties": id = Rhino.UI.PanelIds.ObjectProperties; break;
            case "materials":   id = Rhino.UI.PanelIds.Materials; break;
            case "display":     id = Rhino.UI.PanelIds.Display; break;
            case "environment": id = Rhino.UI.PanelIds.Environment; break;
            case "groundplane": id = Rhino.UI.PanelIds.GroundPlane; break;
            case "lights": case "lightmanager": id = Rhino.UI.PanelIds.LightManager; break;
            case "rendering":   id = Rhino.UI.PanelIds.Rendering; break;
            case "sun":         id = Rhino.UI.PanelIds.Sun; break;
            case "libraries":   id = Rhino.UI.PanelIds.Libraries; break;
            case "notes":       id = Rhino.UI.PanelIds.Notes; break;
            case "contexthelp": case "help": id = Rhino.UI.PanelIds.ContextHelp; break;
            // The AI panel id comes from AiTutor, not from Rhino's PanelIds.
            case "ai":          id = AiTutor.RhinoAiPanelId; break;
            default:
                // An unknown name may still be checked through a GUID in "id". Without one, the
                // step can only be skipped.
                if (!Guid.TryParse(J.Str(spec, "id", ""), out id))
                    return CheckResult.Fail("Unknown panel '" + name + "'. Use Skip.");
                break;
        }

        // A panel that was once seen open on top stays satisfied when it later
        // merely sits behind another tab.
        bool visible = Rhino.UI.Panels.IsPanelVisible(id, true);
        // Each panel seen on top is recorded in the step state, so switching to another tab later
        // does not undo the pass.
        if (visible) ctx.State?.PanelsSeen.Add(id);
        // Without step state there is nothing remembered, so the panel must be visible right now.
        if (!visible && (ctx.State == null || !ctx.State.PanelsSeen.Contains(id)))
            return CheckResult.Fail("Open the " + name + " panel and bring its tab to the front.");

        return CheckResult.Pass("The " + name + " panel is open.");
    }

    // --------------------------------------------------------------------
    // layer: exists with the right settings. An exact full path always matches;
    // otherwise a layer in this lesson's folder wins over one outside the
    // "LEARN RHINO 9" root.
    // --------------------------------------------------------------------

    private static Layer? FindLayer(RhinoDoc doc, string name, Lesson? lesson)
    {
        // Search order: an exact full path returns at once. Otherwise the first layer with that
        // short name inside this lesson's folder wins, then the first one outside the course root.
        // A same-named layer in another lesson's folder is never returned.
        string? own = lesson != null ? Exercise.LayerPath(lesson) + "::" : null;
        string root = Exercise.ParentLayer + "::";
        Layer? mine = null, other = null;
        for (int i = 0; i < doc.Layers.Count; i++)
        {
            Layer l = doc.Layers[i];
            // Deleted layers stay in the table and are skipped.
            if (l == null || l.IsDeleted) continue;

            string full = l.FullPath ?? "";
            // For example, the name "LEARN RHINO 9::Lesson::Walls" matches only that exact layer,
            // ignoring case.
            if (string.Equals(full, name, StringComparison.OrdinalIgnoreCase)) return l;

            if (!string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase)) continue;

            // ??= keeps the first hit in each group, so table order breaks ties.
            if (own != null && full.StartsWith(own, StringComparison.OrdinalIgnoreCase)) mine ??= l;
            else if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) other ??= l;
        }
        return mine ?? other;
    }

    /// <summary>
    /// Settings are checked in a fixed order: colour, current, locked, linetype, print width,
    /// visible and object count. The first mismatch is the only one reported.
    /// </summary>
    private static CheckResult LayerCheck(JsonElement spec, CheckContext ctx)
    {
        string name = J.Str(spec, "name", "");
        Layer? l = FindLayer(ctx.Doc, name, ctx.Lesson);

        // With "exists": false, the check passes when FindLayer finds nothing, so a same-named
        // layer in another lesson's folder does not block it.
        if (!J.Bool(spec, "exists", true))
        {
            if (l is not null) return CheckResult.Fail("The layer " + name + " still exists.");
            return CheckResult.Pass("No layer called " + name + ".");
        }
        if (l is null) return CheckResult.Fail("There's no layer called " + name + " yet.");

        // Both spellings of the colour key are accepted.
        string? colour = J.Str(spec, "colour", null) ?? J.Str(spec, "color", null);
        if (colour != null)
        {
            // Colours are compared by family name from Geo.ColourFamily, not by RGB value.
            string fam = Geo.ColourFamily(l.Color);
            if (!string.Equals(fam, colour, StringComparison.OrdinalIgnoreCase))
                return CheckResult.Fail(name + " is " + fam + ". Make it " + colour + ".");
        }

        bool? current = J.BoolOpt(spec, "current");
        // Current means the document's current layer index equals this layer's index.
        if (current != null && ((ctx.Doc.Layers.CurrentLayerIndex == l.Index) != current.Value))
            return CheckResult.Fail(current.Value ? "Make " + name + " the current layer." : name + " is still the current layer.");

        bool? locked = J.BoolOpt(spec, "locked");
        if (locked != null && l.IsLocked != locked.Value)
            return CheckResult.Fail(locked.Value ? "Lock " + name + "." : "Unlock " + name + ".");

        string? linetype = J.Str(spec, "linetype", null);
        if (linetype != null)
        {
            // A negative linetype index is reported as "Continuous". A failed lookup also leaves
            // "Continuous".
            string lt = "Continuous";
            try { if (l.LinetypeIndex >= 0) lt = ctx.Doc.Linetypes[l.LinetypeIndex]?.Name ?? lt; }
            catch { }
            if (!string.Equals(lt, linetype, StringComparison.OrdinalIgnoreCase))
                return CheckResult.Fail(name + " draws " + lt + " lines. Set its linetype to " + linetype + " (Layers panel).");
        }

        double? printWidth = J.NumOpt(spec, "printWidth");
        // Print width is compared within 0.001. A plot weight of 0 is worded as the default width.
        if (printWidth != null && Math.Abs(l.PlotWeight - printWidth.Value) > 1e-3)
            return CheckResult.Fail(name + " prints " + (l.PlotWeight == 0 ? "at the default width" : J.Fmt(l.PlotWeight) + " mm wide")
                + ". Set its print width to " + J.Fmt(printWidth.Value) + " (Layers panel).");

        bool? visible = J.BoolOpt(spec, "visible");
        if (visible != null && l.IsVisible != visible.Value)
            return CheckResult.Fail(visible.Value ? "Turn " + name + " back on." : "Turn " + name + " off.");

        int? minObjects = J.IntOpt(spec, "minObjects");
        if (minObjects != null)
        {
            int n = 0;
            // Counts only objects directly on this layer, not on its sublayers.
            foreach (RhinoObject o in ctx.All) if (o.Attributes.LayerIndex == l.Index) n++;
            if (n < minObjects.Value) return CheckResult.Fail(name + " has " + Plural(n, "object") + ". Need " + minObjects.Value + ".");
        }

        return CheckResult.Pass("Layer " + name + " is set up.");
    }

    // --------------------------------------------------------------------
    // modelaid: settings the learner chose on the status bar / Settings
    // --------------------------------------------------------------------

    private static CheckResult ModelAid(JsonElement spec)
    {
        // These are application-wide model aids, not document settings. Each optional flag is
        // tested in turn, and the first mismatch is reported.
        bool? ortho = J.BoolOpt(spec, "ortho");
        if (ortho != null && Rhino.ApplicationSettings.ModelAidSettings.Ortho != ortho.Value)
            return CheckResult.Fail("Turn Ortho " + (ortho.Value ? "on" : "off") + " (status bar).");

        bool? grid = J.BoolOpt(spec, "gridSnap");
        if (grid != null && Rhino.ApplicationSettings.ModelAidSettings.GridSnap != grid.Value)
            return CheckResult.Fail("Turn Grid Snap " + (grid.Value ? "on" : "off") + " (status bar).");

        bool? planar = J.BoolOpt(spec, "planar");
        if (planar != null && Rhino.ApplicationSettings.ModelAidSettings.Planar != planar.Value)
            return CheckResult.Fail("Turn Planar " + (planar.Value ? "on" : "off") + " (status bar).");

        bool? osnap = J.BoolOpt(spec, "osnap");
        if (osnap != null && Rhino.ApplicationSettings.ModelAidSettings.Osnap != osnap.Value)
            return CheckResult.Fail("Turn Osnap " + (osnap.Value ? "on" : "off") + " (status bar).");

        bool? proj = J.BoolOpt(spec, "project");
        if (proj != null && Rhino.ApplicationSettings.ModelAidSettings.ProjectSnapToCPlane != proj.Value)
            return CheckResult.Fail("Turn the Project osnap option " + (proj.Value ? "on" : "off") + ".");

        var osnaps = J.StrList(spec, "osnaps");
        if (osnaps.Count > 0)
        {
            // The osnap modes form a flag set, read here as a 64-bit mask so each requested mode
            // can be tested bit by bit.
            long current = Convert.ToInt64(Rhino.ApplicationSettings.ModelAidSettings.OsnapModes);
            var missing = new List<string>();
            foreach (string n in osnaps)
            {
                // A name that does not parse, or parses to a zero value, can never be satisfied
                // and is listed as still to switch on.
                if (!Enum.TryParse(n, ignoreCase: true, out Rhino.ApplicationSettings.OsnapModes mode) || Convert.ToInt64(mode) == 0)
                    { missing.Add(n); continue; }
                long bits = Convert.ToInt64(mode);
                // Every bit of the requested mode must be set. With ["End","Mid"] and only End on,
                // the message is "Still to switch on: Mid."
                if ((current & bits) != bits) missing.Add(n);
            }
            if (missing.Count > 0)
                return CheckResult.Fail("Still to switch on: " + string.Join(", ", missing) + ".");
        }

        return CheckResult.Pass("Settings are right.");
    }

    // --------------------------------------------------------------------
    // alias: an alias exists (and, where asked, runs the right command)
    // --------------------------------------------------------------------

    private static CheckResult Alias(JsonElement spec)
    {
        // The alias must exist first. "contains" then does a case-insensitive substring test on
        // the alias macro.
        string name = J.Str(spec, "name", "");
        if (!Rhino.ApplicationSettings.CommandAliasList.IsAlias(name))
            return CheckResult.Fail("No alias called '" + name + "' yet.");
        string? contains = J.Str(spec, "contains", null);
        if (contains != null)
        {
            string macro = Rhino.ApplicationSettings.CommandAliasList.GetMacro(name) ?? "";
            if (macro.IndexOf(contains, StringComparison.OrdinalIgnoreCase) < 0)
                return CheckResult.Fail("The alias '" + name + "' runs \"" + macro + "\". It should include " + contains + ".");
        }
        return CheckResult.Pass("Alias '" + name + "' is ready.");
    }

    // --------------------------------------------------------------------
    // units: model unit system (and optionally tolerance)
    // --------------------------------------------------------------------

    private static CheckResult Units(JsonElement spec, CheckContext ctx)
    {
        // The unit system is compared by enum name, ignoring case, so the spec must use the enum
        // spelling, for example "Millimeters".
        string system = J.Str(spec, "system", "Millimeters");
        string actual = ctx.Doc.ModelUnitSystem.ToString();
        if (!string.Equals(actual, system, StringComparison.OrdinalIgnoreCase))
            return CheckResult.Fail("Model units are " + actual + ". Set them to " + system + ".");
        double? looser = J.NumOpt(spec, "maxTolerance");
        // The extra 1e-12 lets a tolerance exactly equal to the limit pass despite floating-point
        // noise.
        if (looser != null && ctx.Doc.ModelAbsoluteTolerance > looser.Value + 1e-12)
            return CheckResult.Fail("The absolute tolerance is " + J.Fmt(ctx.Doc.ModelAbsoluteTolerance) + ". Set it to " + J.Fmt(looser.Value) + " or smaller (DocumentProperties, Units).");
        return CheckResult.Pass("Model units are " + actual + (looser != null ? ", tolerance " + J.Fmt(ctx.Doc.ModelAbsoluteTolerance) : "") + ".");
    }

    // --------------------------------------------------------------------
    // cplane: the active construction plane's normal (and optionally its origin)
    // --------------------------------------------------------------------

    private static CheckResult CPlane(JsonElement spec, CheckContext ctx)
    {
        // A named CPlane only needs to exist in the document. It is not compared with any
        // viewport's plane.
        string? named = J.Str(spec, "named", null);
        if (named != null)
        {
            if (ctx.Doc.NamedConstructionPlanes.Find(named) < 0) return CheckResult.Fail("No named CPlane called " + named + " yet.");
        }

        Vector3d? normal = J.Vec(spec, "normal");
        Point3d? origin = J.Pt(spec, "origin");
        if (normal is null && origin is null) return CheckResult.Pass("The construction plane is right.");

        // Judge a NAMED viewport's own plane when one is asked for; otherwise the
        // active viewport.
        string? viewName = J.Str(spec, "view", null);
        // A named view is found as in the viewport check. Otherwise the active view is used.
        RhinoView? rv = viewName != null ? FindView(ctx.Doc, viewName) : ctx.Doc.Views.ActiveView;
        if (rv is null)
            return CheckResult.Fail(viewName != null
                ? "Can't find the " + viewName + " viewport. Run 4View to bring the standard views back."
                : "Click in a viewport first.");
        // A named view is judged on its main viewport. The default case uses the active view's
        // active viewport.
        RhinoViewport vp = viewName != null ? rv.MainViewport : rv.ActiveViewport;
        Plane cp = vp.ConstructionPlane();
        string planeName = viewName != null ? "The " + (vp.Name ?? viewName) + " CPlane" : "The active CPlane";

        if (normal != null)
        {
            double tol = J.Num(spec, "angleTol", 2);
            if (!Geo.Parallel(cp.ZAxis, normal.Value, tol))
            {
                double deg = Vector3d.VectorAngle(cp.ZAxis, normal.Value) * 180 / Math.PI;
                // The angle is folded, so a normal pointing the opposite way reads as a small
                // angle: 178 degrees is reported as 2.
                deg = Math.Min(deg, 180 - deg);
                return CheckResult.Fail(planeName + " is " + J.Fmt(deg)
                    + " degrees away from where it needs to be." + (viewName != null ? "" : " Click in the viewport you set it in first."));
            }
        }
        if (origin != null)
        {
            // The origin must lie within "tol" (default 0.05) of the given point.
            double tol = J.Num(spec, "tol", 0.05);
            if (cp.Origin.DistanceTo(origin.Value) > tol)
                return CheckResult.Fail(planeName + " origin is at " + J.Fmt(cp.Origin) + ". It should be at " + J.Fmt(origin.Value) + ".");
        }
        return CheckResult.Pass("The construction plane is right.");
    }

    // --------------------------------------------------------------------
    // history: the Record History setting
    // --------------------------------------------------------------------

    private static CheckResult History(JsonElement spec)
    {
        // "recording" defaults to true.
        bool want = J.Bool(spec, "recording", true);
        // A pending record-next-command also counts as recording.
        bool have = Rhino.ApplicationSettings.HistorySettings.RecordingEnabled || RecordNextCommand();
        if (have != want)
            return CheckResult.Fail("Turn Record History " + (want ? "on" : "off") + " (status bar).");
        return CheckResult.Pass("Record History is " + (want ? "on." : "off."));
    }

    /// <summary>Whether the PENDING record-next-command setting is on. Read by
    /// reflection; when the property is absent it reads as off.</summary>
    private static bool RecordNextCommand()
    {
        try
        {
            // A static property, read with a null target. A missing property, or a value that is
            // not a bool, gives false.
            var prop = typeof(Rhino.ApplicationSettings.HistorySettings).GetProperty("RecordNextCommand");
            return prop?.GetValue(null) is bool b && b;
        }
        catch
        {
            return false;
        }
    }

    // --------------------------------------------------------------------
    // groundplane: the ground plane is on or off
    // --------------------------------------------------------------------

    private static CheckResult GroundPlane(JsonElement spec, CheckContext ctx)
    {
        bool want = J.Bool(spec, "enabled", true);
        bool? on = GroundPlaneOn(ctx.Doc);
        // When the state cannot be read, the step passes rather than blocking the learner.
        if (on == null)
            return CheckResult.Pass("Ground plane checked.");
        if (on.Value != want)
            return CheckResult.Fail("Switch the ground plane " + (want ? "on" : "off") + " in the Ground Plane panel.");
        return CheckResult.Pass("The ground plane is " + (on.Value ? "on." : "off."));
    }

    /// <summary>Is the document's ground plane enabled? Read through reflection
    /// (null when Rhino does not expose it) so the check never fails merely
    /// because it cannot be read.</summary>
    private static bool? GroundPlaneOn(RhinoDoc doc)
    {
        try
        {
            // Tries doc.RenderSettings.GroundPlane first, then doc.GroundPlane.
            var rs = doc.GetType().GetProperty("RenderSettings")?.GetValue(doc);
            var gp = rs?.GetType().GetProperty("GroundPlane")?.GetValue(rs)
                     ?? doc.GetType().GetProperty("GroundPlane")?.GetValue(doc);
            if (gp is null) return null;
            object? on = gp.GetType().GetProperty("Enabled")?.GetValue(gp);
            // Anything other than a bool "Enabled" value reads as unknown (null).
            return on is bool b ? b : (bool?)null;
        }
        catch { return null; }
    }

    // --------------------------------------------------------------------
    // group / block
    // --------------------------------------------------------------------

    private static CheckResult Group(JsonElement spec, CheckContext ctx)
    {
        // A "name" only needs the group to exist. The tags or tag tests that follow still apply.
        string? name = J.Str(spec, "name", null);
        if (name != null)
        {
            if (ctx.Doc.Groups.Find(name) < 0) return CheckResult.Fail("No group called " + name + " yet.");
        }

        // With "tags", one group must be shared by objects of ALL the named tags.
        var tags = J.StrList(spec, "tags");
        if (tags.Count > 0)
        {
            // common starts as null, so the first tag's groups seed it and each later tag narrows
            // it by intersection. Tags A in groups {1,2} and B in {2} leave {2}, and the check
            // passes.
            HashSet<int>? common = null;
            foreach (string t in tags)
            {
                var mine = new HashSet<int>();
                foreach (RhinoObject o in ctx.All)
                    if (ctx.Tagged(o, t))
                        foreach (int g in o.GetGroupList() ?? Array.Empty<int>()) mine.Add(g);

                if (common == null) common = mine; else common.IntersectWith(mine);
                // The loop stops early once no group is shared.
                if (common.Count == 0) break;
            }
            return (common != null && common.Count > 0)
                ? CheckResult.Pass("Grouped.")
                : CheckResult.Fail("Those objects aren't in one group yet. Select all " + tags.Count + " and run Group.");
        }

        string? tag = J.Str(spec, "tag", null);
        int min = J.Int(spec, "min", 1);

        // Without "tags", the distinct group indices among the matching objects are counted. min 1
        // just means the objects belong to at least one group.
        var groups = new HashSet<int>();
        foreach (RhinoObject o in ctx.All)
        {
            if (tag != null && !ctx.Tagged(o, tag)) continue;
            int[]? list = o.GetGroupList();
            if (list is null) continue;
            foreach (int g in list) groups.Add(g);
        }

        if (groups.Count < min)
            return CheckResult.Fail("Those objects aren't grouped yet.");
        return CheckResult.Pass("Grouped.");
    }

    private static CheckResult Block(JsonElement spec, CheckContext ctx)
    {
        string name = J.Str(spec, "name", "");
        // The block definition is looked up by name. Placed instances are then counted by
        // definition name, ignoring case.
        var def = ctx.Doc.InstanceDefinitions.Find(name);
        if (def is null || def.IsDeleted)
            return CheckResult.Fail("No block definition called " + name + " yet.");

        // An "instances" value of 0 (the default) skips the placement count.
        int instances = J.Int(spec, "instances", 0);
        if (instances > 0)
        {
            int n = 0;
            foreach (RhinoObject o in ctx.All)
                if (o is InstanceObject io && io.InstanceDefinition != null && string.Equals(io.InstanceDefinition.Name, name, StringComparison.OrdinalIgnoreCase)) n++;
            if (n < instances) return CheckResult.Fail(n + " " + name + (n == 1 ? " block" : " blocks") + " placed. Need " + instances + ".");
        }
        return CheckResult.Pass("Block " + name + " is ready.");
    }

    // --------------------------------------------------------------------
    // lights
    // --------------------------------------------------------------------

    private static CheckResult Lights(JsonElement spec, CheckContext ctx)
    {
        int min = J.Int(spec, "min", 1);
        // Counts objects in ctx.All whose geometry is a Light.
        int n = ctx.All.Count(o => o.Geometry is Light);
        if (n < min) return CheckResult.Fail("Lights in the model: " + n + ". Need " + min + ".");
        return CheckResult.Pass(Plural(n, "light") + " in the model.");
    }

    // --------------------------------------------------------------------
    // layouts
    // --------------------------------------------------------------------

    private static CheckResult Layouts(JsonElement spec, CheckContext ctx)
    {
        // Detail views are summed across all layouts, not counted per page.
        var layouts = ctx.Doc.Views.GetPageViews() ?? Array.Empty<RhinoPageView>();
        int min = J.Int(spec, "min", 1);
        if (layouts.Length < min) return CheckResult.Fail("Layouts: " + layouts.Length + ". Need " + min + ".");

        int details = J.Int(spec, "details", 0);
        if (details > 0)
        {
            // A null detail array counts as zero details.
            int d = layouts.Sum(p => (p.GetDetailViews() ?? Array.Empty<DetailViewObject>()).Length);
            if (d < details) return CheckResult.Fail("Detail views: " + d + ". Need " + details + ".");
        }
        return CheckResult.Pass("Layout is ready.");
    }

    // --------------------------------------------------------------------
    // extents: the lesson's model-space objects fit within (or fill) a size
    // --------------------------------------------------------------------

    private static CheckResult Extents(JsonElement spec, CheckContext ctx)
    {
        // With a lesson, only objects on its layer or its sublayers count. Without one, every
        // object does.
        string? own = ctx.Lesson != null ? Exercise.LayerPath(ctx.Lesson) : null;
        var box = BoundingBox.Empty;
        int n = 0;
        foreach (RhinoObject o in ctx.All)
        {
            // Detail objects and anything in page space are skipped, so only model-space extents
            // are measured.
            if (o is DetailViewObject || o.Attributes.Space == ActiveSpace.PageSpace) continue;
            if (own != null)
            {
                string full = Geo.LayerPath(ctx.Doc, o);
                if (!string.Equals(full, own, StringComparison.OrdinalIgnoreCase)
                    && !full.StartsWith(own + "::", StringComparison.OrdinalIgnoreCase))
                    continue;
            }
            if (!Geo.TryBox(o, out BoundingBox b)) continue;
            box.Union(b);
            n++;
        }
        if (n == 0) return CheckResult.Fail("There's nothing on this lesson's layers. Press Set up exercise first.");

        // Each axis of the combined box is compared separately. With maxSize 100,100,50 and tol
        // 0.5, an X size of 100.4 passes and 100.6 fails. minSize subtracts tol in the same way.
        Vector3d size = box.Max - box.Min;
        double tol = J.Num(spec, "tol", 0.5);
        Point3d? maxSize = J.Pt(spec, "maxSize");
        Point3d? minSize = J.Pt(spec, "minSize");
        string dims = J.Fmt(size.X) + " x " + J.Fmt(size.Y) + " x " + J.Fmt(size.Z);

        if (maxSize != null && (size.X > maxSize.Value.X + tol || size.Y > maxSize.Value.Y + tol || size.Z > maxSize.Value.Z + tol))
            return CheckResult.Fail("The lesson's objects spread over " + dims + ". Something is still far away or too big: Zoom Extents shows it.");

        if (minSize != null && (size.X < minSize.Value.X - tol || size.Y < minSize.Value.Y - tol || size.Z < minSize.Value.Z - tol))
            return CheckResult.Fail("The lesson's objects only cover " + dims + ". Something is still too small.");

        return CheckResult.Pass("Everything fits in " + dims + ".");
    }

    /// <summary>A detail scale as N in "1:N": a number (a fraction below 1 is
    /// inverted), or a "1:50" / "1/50" string. NaN when absent or unreadable.</summary>
    internal static double ParseScale(JsonElement spec, string key)
    {
        // Examples: 50 gives 50, 0.02 gives 50, "1:50" gives 50, "1/50" gives 50, "2:1" gives 0.5,
        // and "abc" gives NaN.
        if (!J.TryProp(spec, key, out JsonElement value)) return double.NaN;

        if (value.ValueKind == JsonValueKind.Number)
        {
            double n = value.GetDouble();
            // Only a fraction strictly between 0 and 1 is inverted. Zero and negative numbers are
            // returned unchanged.
            return n > 0 && n < 1 ? 1 / n : n;
        }

        string s = (value.ValueKind == JsonValueKind.String ? value.GetString() : "") ?? "";
        // Empty entries are removed, so ":50" gives one part. It then fails the whole-string parse
        // below and yields NaN.
        string[] parts = s.Split(new[] { ':', '/' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 2
            && double.TryParse(parts[0].Trim(), NumberStyles.Float, Inv, out double left)
            && double.TryParse(parts[1].Trim(), NumberStyles.Float, Inv, out double right)
            && left > 0 && right > 0)
            return right / left;

        // A plain number given as a string, such as "50", is taken as N directly.
        return double.TryParse(s.Trim(), NumberStyles.Float, Inv, out double plain) && plain > 0 ? plain : double.NaN;
    }

    /// <summary>The detail's scale as N in "1:N", taking page and model units into
    /// account; NaN when it has no fixed scale.</summary>
    internal static double DetailScaleN(RhinoDoc doc, DetailViewObject d)
    {
        try
        {
            // PageToModelRatio is page length per model length. A ratio of 0 or less means no
            // fixed scale.
            double ratio = d.DetailGeometry.PageToModelRatio;
            if (ratio <= 0) return double.NaN;
            double page = RhinoMath.UnitScale(doc.PageUnitSystem, UnitSystem.Millimeters);
            double model = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Millimeters);
            // Both units are converted to millimetres. With millimetre page and model units, a
            // ratio of 0.02 gives N = 50. With model units in metres, a ratio of 20 gives r = 20 x
            // 1 / 1000 = 0.02, so N = 50 as well.
            double r = ratio * page / model;
            return r > 0 ? 1 / r : double.NaN;
        }
        catch { return double.NaN; }
    }

    private static string Projection(RhinoViewport vp)
    {
        try
        {
            // Direction names use the same signs as FindView's table, with a 1-degree tolerance
            // passed to Geo.Parallel.
            if (!vp.IsParallelProjection) return "perspective";
            Vector3d d = vp.CameraDirection;
            if (!d.Unitize()) return "parallel";
            if (Geo.Parallel(d, Vector3d.ZAxis, 1)) return d.Z < 0 ? "top" : "bottom";
            if (Geo.Parallel(d, Vector3d.YAxis, 1)) return d.Y > 0 ? "front" : "back";
            if (Geo.Parallel(d, Vector3d.XAxis, 1)) return d.X < 0 ? "right" : "left";
            return "parallel";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Example: 50 gives "1:50", and NaN gives "no fixed scale".
    /// </summary>
    private static string ScaleText(double n) => double.IsNaN(n) ? "no fixed scale" : "1:" + J.Fmt(n);

    /// <summary>
    /// One layout page is ready when it has the requested size, enough details with
    /// the requested scale/projection/lock, and carries every wanted text (and the
    /// wanted block) on the page itself.
    ///
    /// Page-space objects are grouped by the Id of the viewport they live in.
    /// </summary>
    private static CheckResult LayoutCheck(JsonElement spec, CheckContext ctx)
    {
        // Pages are tried in order, and the first one that meets every requirement passes.
        // Otherwise the last recorded near-miss is shown.
        var pages = ctx.Doc.Views.GetPageViews() ?? Array.Empty<RhinoPageView>();
        if (pages.Length == 0) return CheckResult.Fail("There's no layout yet. Run Layout.");

        string? name = J.Str(spec, "name", null);
        var size = J.NumList(spec, "size");                     // [width, height] in mm
        // minDetails defaults to 1 when any detail requirement is given, and to 0 otherwise, so a
        // detail test implies that a detail exists.
        int minDetails = J.Int(spec, "minDetails",
            J.Has(spec, "detailScale") || J.Has(spec, "projection") || J.Has(spec, "detailLocked") ? 1 : 0);

        double wantScale = ParseScale(spec, "detailScale");     // N in "1:N"
        string? wantProjection = J.Str(spec, "projection", null);
        bool? detailLocked = J.BoolOpt(spec, "detailLocked");

        // Texts the page itself must carry: "pageText" for one, "pageTexts" for several.
        var wantedTexts = J.StrList(spec, "pageTexts");
        string? singleText = J.Str(spec, "pageText", null);
        if (singleText != null) wantedTexts.Add(singleText);
        string? titleBlock = J.Str(spec, "pageBlock", null);

        // Converts page units to millimetres, because "size" is given in millimetres.
        double scaleUnit = RhinoMath.UnitScale(ctx.Doc.PageUnitSystem, UnitSystem.Millimeters);
        string? nearMiss = null;

        // Page-space objects, grouped by the viewport they sit in.
        Dictionary<Guid, List<RhinoObject>>? pageObjects = null;
        // Page-space objects are gathered once, and only when texts or a title block are wanted.
        if (wantedTexts.Count > 0 || titleBlock != null)
        {
            pageObjects = new Dictionary<Guid, List<RhinoObject>>();
            foreach (RhinoObject o in ctx.Doc.Objects.GetObjectList(new ObjectEnumeratorSettings
                     { NormalObjects = true, LockedObjects = true }))
            {
                if (o is null || o.IsDeleted || o.Attributes.Space != ActiveSpace.PageSpace) continue;
                // Objects are keyed by the Id of the viewport they live in, later matched to each
                // page's main viewport Id.
                if (!pageObjects.TryGetValue(o.Attributes.ViewportId, out var list)) pageObjects[o.Attributes.ViewportId] = list = new List<RhinoObject>();
                list.Add(o);
            }
        }

        foreach (RhinoPageView p in pages)
        {
            string pname = p.PageName ?? "";
            // A layout name matches as a case-insensitive substring. This near-miss uses ??=, so a
            // later, more specific miss replaces it.
            if (name != null && pname.IndexOf(name, StringComparison.OrdinalIgnoreCase) < 0)
            {
                nearMiss ??= "No layout has '" + name + "' in its name yet (layouts: "
                    + string.Join(", ", pages.Select(x => x.PageName)) + ").";
                continue;
            }

            if (size.Count >= 2)
            {
                double w = p.PageWidth * scaleUnit, h = p.PageHeight * scaleUnit;
                // Either orientation is accepted within 1 mm: a spec of [297, 210] matches a page
                // of 210 x 297.
                bool right = (Math.Abs(w - size[0]) <= 1.0 && Math.Abs(h - size[1]) <= 1.0)
                          || (Math.Abs(w - size[1]) <= 1.0 && Math.Abs(h - size[0]) <= 1.0);
                if (!right) { nearMiss = "The layout " + pname + " is " + J.Fmt(w) + " x " + J.Fmt(h) + " mm. It needs to be " + J.Fmt(size[0]) + " x " + J.Fmt(size[1]) + " mm."; continue; }
            }

            // Details on this page that satisfy the scale and projection asked for.
            var dets = p.GetDetailViews() ?? Array.Empty<DetailViewObject>();
            // good counts the details that pass every detail test. detailMiss keeps the reason the
            // last failing detail gave.
            int good = 0; string? detailMiss = null;
            foreach (DetailViewObject d in dets)
            {
                double scaleN = DetailScaleN(ctx.Doc, d);

                if (!double.IsNaN(wantScale))
                {
                    // The scale must lie within 0.5% of the wanted N: a 1:50 request accepts N
                    // from 49.75 to 50.25.
                    if (double.IsNaN(scaleN) || Math.Abs(scaleN - wantScale) > wantScale * 0.005)
                    { detailMiss = "The detail on " + pname + " is at " + ScaleText(scaleN) + ". Set it to " + ScaleText(wantScale) + " (Properties panel, Detail)."; continue; }
                }

                // An empty projection name from a failed read is worded as "another way".
                string actualProjection = Projection(d.Viewport);
                if (wantProjection != null && !string.Equals(actualProjection, wantProjection, StringComparison.OrdinalIgnoreCase))
                {
                    detailMiss = "The detail on " + pname + " looks " + (actualProjection.Length > 0 ? actualProjection : "another way") + ". Set it to " + wantProjection + ".";
                    continue;
                }

                // Locking is read from the detail's projection lock.
                if (detailLocked != null && d.DetailGeometry.IsProjectionLocked != detailLocked.Value)
                {
                    detailMiss = detailLocked.Value ? "Lock the detail on " + pname + " so its scale can't be zoomed by accident." : "Unlock the detail on " + pname + ".";
                    continue;
                }

                good++;
            }

            // A specific detail reason, when there is one, is preferred over a bare count.
            if (good < minDetails)
            {
                nearMiss = detailMiss ?? "The layout " + pname + " has " + Plural(dets.Length, "detail") + ". Need " + minDetails + ".";
                continue;
            }

            // Title texts and the title block must be on the PAGE, not in the model.
            if (wantedTexts.Count > 0 || titleBlock != null)
            {
                // A page with no page-space objects gets an empty list, so any wanted text is then
                // reported missing.
                List<RhinoObject> inPage = pageObjects != null && pageObjects.TryGetValue(p.MainViewport.Id, out var pv) ? pv : new List<RhinoObject>();

                var pageTextRuns = new List<AnnotationBase>();
                foreach (RhinoObject o in inPage) CollectAnnotations(o, pageTextRuns, depth: 0);

                // Each wanted phrase must appear in some annotation on the page. The first phrase
                // missing is the one reported.
                string? missingText = wantedTexts.FirstOrDefault(t => !pageTextRuns.Any(ab => AnnotationHas(ab, t)));
                if (missingText != null)
                { nearMiss = "The layout " + pname + " has no text with " + missingText + " on the page itself yet."; continue; }

                if (titleBlock != null)
                {
                    // The block is matched as a case-insensitive substring of the instance
                    // definition name.
                    bool found = inPage.Any(o =>
                    { var io = o as InstanceObject; return io != null && ((io.InstanceDefinition?.Name ?? "").IndexOf(titleBlock, StringComparison.OrdinalIgnoreCase) >= 0); });
                    if (!found) { nearMiss = "Insert the " + titleBlock + " block on the layout " + pname + " itself, not in the model."; continue; }
                }
            }

            // The scale is mentioned only when a scale was asked for and some detail passed.
            return CheckResult.Pass("Layout " + pname + " is right"
                + (good > 0 && !double.IsNaN(wantScale) ? ", with a detail at " + ScaleText(wantScale) : "") + ".");
        }
        // With no near-miss recorded, the generic message is used.
        return CheckResult.Fail(nearMiss ?? "No layout matches yet.");
    }

    /// <summary>Annotations in a page object, including those nested inside
    /// blocks (a few levels deep).</summary>
    private static void CollectAnnotations(RhinoObject? o, List<AnnotationBase> into, int depth)
    {
        // The depth limit stops descent after five nesting levels (depths 0 to 4).
        if (o is null || depth > 4) return;
        // An annotation is collected as it is. Only block instances are opened.
        if (o.Geometry is AnnotationBase ab) { into.Add(ab); return; }
        // The members of the block definition are searched, so text inside a placed title block
        // counts as being on the page.
        if (o is InstanceObject inst && inst.InstanceDefinition != null)
            foreach (RhinoObject m in inst.InstanceDefinition.GetObjects() ?? Array.Empty<RhinoObject>())
                CollectAnnotations(m, into, depth + 1);
    }

    /// <summary>Does an annotation's text carry the wanted phrase? Plain, rich
    /// and field-expanded text all count.</summary>
    private static bool AnnotationHas(AnnotationBase ab, string wanted)
    {
        try
        {
            // Plain, rich and field-expanded text are each searched, ignoring case. An exception
            // in any of them gives false.
            if ((ab.PlainText ?? "").IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if ((ab.RichText ?? "").IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if ((ab.PlainTextWithFields ?? "").IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        }
        catch { }
        return false;
    }

    // --------------------------------------------------------------------
    // dimstyle
    // --------------------------------------------------------------------

    private static CheckResult DimStyleCheck(JsonElement spec, CheckContext ctx)
    {
        // An exact name match wins at once. Otherwise the first style whose name contains the
        // request is used: "Mech" can pick "Mechanical" when no style is named exactly "Mech".
        string? name = J.Str(spec, "name", null);
        DimensionStyle? ds = null;
        if (name != null)
        {
            foreach (DimensionStyle d in ctx.Doc.DimStyles)
            {
                if (d is null || d.IsDeleted) continue;
                if (string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)) { ds = d; break; }
                // ??= keeps the first partial match while the loop goes on looking for an exact
                // one.
                ds ??= ((d.Name ?? "").IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0 ? d : null);
            }
            if (ds is null) return CheckResult.Fail("There's no annotation style called " + name + " yet.");
        }
        else ds = ctx.Doc.DimStyles.Current;

        if (ds is null) return CheckResult.Fail("No annotation style found.");

        // "current" fails when another style is the document's current one.
        if (J.Bool(spec, "current", false) && ctx.Doc.DimStyles.Current?.Id != ds.Id)
            return CheckResult.Fail("Make " + ds.Name + " the current annotation style.");

        double? textHeight = J.NumOpt(spec, "textHeight");
        // Text height and arrow length are compared within 0.01 model units.
        if (textHeight != null && Math.Abs(ds.TextHeight - textHeight.Value) > 1e-2)
            return CheckResult.Fail(ds.Name + " has text " + J.Fmt(ds.TextHeight) + " high. Set it to " + J.Fmt(textHeight.Value) + ".");

        double? arrow = J.NumOpt(spec, "arrowSize");
        if (arrow != null && Math.Abs(ds.ArrowLength - arrow.Value) > 1e-2)
            return CheckResult.Fail(ds.Name + " has arrows " + J.Fmt(ds.ArrowLength) + " long. Set them to " + J.Fmt(arrow.Value) + ".");

        int? decimals = J.IntOpt(spec, "decimals");
        // LengthResolution is compared as the number of decimal places.
        if (decimals != null && ds.LengthResolution != decimals.Value)
            return CheckResult.Fail(ds.Name + " shows " + ds.LengthResolution + " decimal places. Set it to " + decimals.Value + ".");

        string? ld = J.Str(spec, "lengthDisplay", null);
        if (ld != null)
        {
            // The enum's spelling differs from the Rhino UI wording
            // ("MillMeters" vs "millimeters"), so compare normalised names.
            if (LengthName(ds.DimensionLengthDisplay.ToString()) != LengthName(ld))
                return CheckResult.Fail(ds.Name + " shows lengths in " + Words(ds.DimensionLengthDisplay.ToString()) + ". Set its length units to " + Words(ld) + ".");
        }

        bool? alt = J.BoolOpt(spec, "alternate");
        if (alt != null && ds.AlternateUnitsDisplay != alt.Value)
            return CheckResult.Fail(alt.Value ? "Turn on alternate dimensions in " + ds.Name + " (Alternate units: Show)." : "Turn off alternate dimensions in " + ds.Name + ".");

        string? altLd = J.Str(spec, "alternateDisplay", null);
        if (altLd != null && LengthName(ds.AlternateDimensionLengthDisplay.ToString()) != LengthName(altLd))
            return CheckResult.Fail(ds.Name + " shows its alternate dimensions in " + Words(ds.AlternateDimensionLengthDisplay.ToString()) + ". Set them to " + Words(altLd) + ".");

        return CheckResult.Pass("Annotation style " + ds.Name + " is set up.");
    }

    /// <summary>
    /// For example, "MillMeters" gives "millimeters" and "Model Units" gives "modelunits". This
    /// lets the spec and the enum meet on a single form.
    /// </summary>
    internal static string LengthName(string s) =>
        (s ?? "").Replace(" ", "").ToLowerInvariant().Replace("millmeters", "millimeters");

    /// <summary>
    /// Turns a normalised enum name into wording for messages. Names not listed are shown in
    /// normalised form.
    /// </summary>
    private static string Words(string enumName) => LengthName(enumName) switch
    {
        "modelunits" => "model units",
        "feetandinches" => "feet and inches",
        "inchesfractional" => "fractional inches",
        "inchesdecimal" => "decimal inches",
        "feetdecimal" => "decimal feet",
        _ => LengthName(enumName)
    };

    // --------------------------------------------------------------------
    // linetype
    // --------------------------------------------------------------------

    private static CheckResult LinetypeCheck(JsonElement spec, CheckContext ctx)
    {
        // Passes on the first live linetype whose name matches, ignoring case.
        string name = J.Str(spec, "name", "");
        foreach (Linetype lt in ctx.Doc.Linetypes)
        {
            if (lt is null || lt.IsDeleted) continue;
            if (string.Equals(lt.Name, name, StringComparison.OrdinalIgnoreCase))
                return CheckResult.Pass("Linetype " + lt.Name + " is in the model.");
        }

        // Rhino's standard linetypes come back through Add Defaults.
        bool builtIn = new[] { "Border", "Center", "DashDot", "Dashed", "Dots", "Hidden" }
            .Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
        // The advice depends on whether the name is one of Rhino's standard linetypes.
        return CheckResult.Fail("There's no " + name + " linetype in this model yet. Run Linetypes"
            + (builtIn ? " and click Add Defaults to bring back Rhino's standard linetypes." : " and click New to make it."));
    }

    // --------------------------------------------------------------------
    // saved: the model file is on disk and nothing is unsaved
    // --------------------------------------------------------------------

    private static CheckResult Saved(JsonElement spec, CheckContext ctx)
    {
        // An empty path means the model has never been saved.
        string path = ctx.Doc.Path;
        if (string.IsNullOrEmpty(path)) return CheckResult.Fail("This model hasn't been saved yet.");
        // Modified is true while any change is unsaved.
        if (ctx.Doc.Modified) return CheckResult.Fail("There are unsaved changes. Save again.");
        return CheckResult.Pass("Saved to " + System.IO.Path.GetFileName(path) + ".");
    }

    // --------------------------------------------------------------------
    // noduplicates: nothing (in the tag) stacked exactly on top of another
    // --------------------------------------------------------------------

    private static CheckResult NoDuplicates(JsonElement spec, CheckContext ctx)
    {
        string? tag = J.Str(spec, "tag", null);
        // tol has a floor of 0.001, so a zero document tolerance cannot cause a division by zero
        // in Round.
        double tol = Math.Max(ctx.Tol, 1e-3);
        var seen = new HashSet<string>();
        int dup = 0, total = 0;

        foreach (RhinoObject o in ctx.All)
        {
            if (tag != null && !ctx.Tagged(o, tag)) continue;
            if (!Geo.TryBox(o, out BoundingBox b)) continue;
            total++;

            // The signature is the kind plus box corners snapped to a tol grid. With tol 0.01, a
            // Min of (1.004, 0, 0) becomes "100,0,0". Values on either side of a rounding boundary
            // give different keys.
            string key = Geo.KindName(o) + "|" + Round(b.Min, tol) + "|" + Round(b.Max, tol);
            try
            {
                // For curves, the extents box is not specific enough: the length
                // is added, and for open curves the endpoints in either order.
                if (o.Geometry is Curve c)
                {
                    // Curve length is snapped to the same grid.
                    key += "|" + Math.Round(c.GetLength() / tol).ToString(Inv);
                    if (!c.IsClosed)
                    {
                        string a = Round(c.PointAtStart, tol), e = Round(c.PointAtEnd, tol);
                        // Endpoints are ordered, so a reversed copy of an open curve gives the
                        // same key.
                        key += "|" + (string.CompareOrdinal(a, e) < 0 ? a + "|" + e : e + "|" + a);
                    }
                }
                // Hatches: the pattern and its angle are part of the signature.
                else if (o.Geometry is Hatch h)
                {
                    // The hatch angle is rounded to a whole number.
                    key += "|" + h.PatternIndex.ToString(Inv) + "|" + Math.Round(Geo.HatchAngle(h)).ToString(Inv);
                }
                // Text: the wording is part of the signature.
                else if (o.Geometry is AnnotationBase ab)
                {
                    key += "|" + ab.PlainText;
                }
            }
            catch { }
            // Each repeat of a key counts once: three stacked copies give 2 duplicates.
            if (!seen.Add(key)) dup++;
        }

        int? expect = J.IntOpt(spec, "count");
        if (dup > 0) return CheckResult.Fail(Plural(dup, "duplicate object") + " still in the model.");
        // "count" is checked against every object with a box, after the tag filter.
        if (expect != null && total != expect.Value)
            return CheckResult.Fail(Plural(total, "object") + " left. Expected " + expect.Value + ".");
        return CheckResult.Pass("No duplicates.");
    }

    /// <summary>
    /// Divides each coordinate by tol and rounds it, so points within about half a tol share a key.
    /// </summary>
    private static string Round(Point3d p, double tol) =>
        Math.Round(p.X / tol).ToString(Inv) + "," + Math.Round(p.Y / tol).ToString(Inv) + "," + Math.Round(p.Z / tol).ToString(Inv);

    // --------------------------------------------------------------------
    // continuity: two tagged curves meet, directly or through a NEW curve,
    // with a given level of continuity.
    // --------------------------------------------------------------------

    private static Curve? TaggedCurve(CheckContext ctx, string tag)
    {
        // Returns the first tagged object whose geometry is a curve.
        foreach (RhinoObject o in ctx.TaggedObjects(tag))
            if (o.Geometry is Curve c) return c;
        return null;
    }

    /// <summary>G0 = they meet; G1 = the tangent directions agree; G2 = the
    /// curvature vectors agree too. G3 is judged as G2.</summary>
    private static int Level(string? s) => (s ?? "G1").Trim().ToUpperInvariant() switch
    {
        "G0" => 0, "G2" => 2, "G3" => 2, _ => 1,
    };

    /// <summary>Continuity level at the given pair of curve ends, or -1
    /// when they do not meet at all.</summary>
    private static int JointLevel(Curve a, bool aAtEnd, Curve b, bool bAtEnd, double tol)
    {
        // Each curve contributes either its start or its end. A gap wider than tol means the
        // curves do not touch (-1).
        double ta = aAtEnd ? a.Domain.T1 : a.Domain.T0;
        double tb = bAtEnd ? b.Domain.T1 : b.Domain.T0;
        // G0 needs only the two chosen ends to lie within tol.
        if (a.PointAt(ta).DistanceTo(b.PointAt(tb)) > tol) return -1;

        var da = a.TangentAt(ta);
        var db = b.TangentAt(tb);
        // After the flips, both tangents point from the joint into their own curves. A smooth
        // joint then has da opposite db. If a ends going +X and b starts going +X, da is -X and db
        // is +X, so the angle between da and -db is 0.
        if (aAtEnd) da = -da;           // orientation chosen by END, not by curve
        if (bAtEnd) db = -db;
        // A degenerate tangent cannot prove G1, so the joint counts as G0.
        if (da.IsTiny(1e-12) || db.IsTiny(1e-12)) return 0;
        // Tangents must agree within 1 degree for G1.
        if (Vector3d.VectorAngle(da, -db) * 180 / Math.PI > 1.0) return 0;

        var ca = a.CurvatureAt(ta);
        var cb = b.CurvatureAt(tb);
        // Curvature vectors do not depend on curve direction, so they are compared directly. The
        // 1e-4 absolute margin lets two straight lines (zero curvature) count as G2. Curvatures of
        // 0.1 and 0.104 differ by 0.004, which is within 0.0051, so they are G2.
        double mag = Math.Max(ca.Length, cb.Length);
        // The curvature vectors must agree within 5%.
        if ((ca - cb).Length > 0.05 * mag + 1e-4) return 1;

        return 2;
    }

    private static int BestJoint(Curve a, Curve b, double tol, out bool aEnd, out bool bEnd)
    {
        // Tries all four end pairings and keeps the highest level. The out flags report which ends
        // achieved it, and on ties the earlier pairing, start to start, is kept.
        int best = -1; aEnd = bEnd = false;
        foreach (bool ae in new[] { false, true })
            foreach (bool be in new[] { false, true })
            {
                int lv = JointLevel(a, ae, b, be, tol);
                if (lv > best) { best = lv; aEnd = ae; bEnd = be; }
            }
        return best;
    }

    /// <summary>
    /// -1 gives "not touching", and any level n gives "Gn".
    /// </summary>
    private static string LevelName(int lv) => lv >= 0 ? "G" + lv : "not touching";

    private static CheckResult Continuity(JsonElement spec, CheckContext ctx)
    {
        var between = J.StrList(spec, "between");
        // "between" must name exactly two tags.
        if (between.Count != 2) return CheckResult.Fail("This step's check is set up wrongly. Use Skip.");

        int need = Level(J.Str(spec, "level", "G1"));
        // Endpoints may be up to 0.01 apart even when the document tolerance is tighter.
        double tol = Math.Max(ctx.Tol, 0.01);
        Curve? a = TaggedCurve(ctx, between[0]), b = TaggedCurve(ctx, between[1]);
        if (a is null || b is null) return CheckResult.Fail(ctx.Missing("curves"));

        // A direct joint passes unless "allowDirect" is false, which forces a connecting curve.
        int direct = BestJoint(a, b, tol, out _, out _);
        if (direct >= need && J.Bool(spec, "allowDirect", true)) return CheckResult.Pass("The curves meet with " + LevelName(direct) + " continuity.");

        // The connecting curve: a NEW one that meets BOTH ends properly.
        int best = -2;
        foreach (RhinoObject o in ctx.All)
        {
            // Only curves created during the step (not in the snapshot) are candidate blends.
            if (ctx.State.Snapshot.Contains(o.Id)) continue;
            if (o.Geometry is not Curve c || c == a || c == b) continue;
            int l1 = BestJoint(a, c, tol, out _, out bool cEndAtA);
            int l2 = BestJoint(b, c, tol, out _, out bool cEndAtB);
            // The second out flag of each BestJoint call is c's end. Requiring different ends
            // means a and b must attach to opposite ends of c.
            if (l1 < 0 || l2 < 0 || cEndAtA == cEndAtB) continue;   // the same c end on both curves is no blend
            // A blend is only as good as its weaker joint.
            int lv = Math.Min(l1, l2);
            if (lv >= need) return CheckResult.Pass("The blend meets both curves with " + LevelName(lv) + " continuity.");
            best = Math.Max(best, lv);
        }

        // best starts at -2, and only joints of level 0 or higher update it, so a negative value
        // means no new curve touched both.
        if (best >= 0) return CheckResult.Fail("Your connecting curve is only " + LevelName(best) + ". Need G" + need + ".");
        return CheckResult.Fail("No new curve joins the two curve ends yet (aim for G" + need + ").");
    }

    // --------------------------------------------------------------------
    // surfacecontinuity: two tagged surfaces meet, directly or through a NEW
    // surface, with the continuity asked for, judged ACROSS the shared edge.
    // --------------------------------------------------------------------

    private static Brep? TaggedBrep(CheckContext ctx, string tag)
    {
        foreach (RhinoObject o in ctx.TaggedObjects(tag))
        {
            // Returns the first tagged object that converts to a Brep.
            Brep? b = Geo.AsBrep(o.Geometry);
            if (b != null) return b;
        }
        return null;
    }

    private static double NormalCurvature(SurfaceCurvature sc, Vector3d dir)
    {
        // Normal curvature in a given direction, from the two principal curvatures. A direction
        // that cannot be unitised gives 0.
        Vector3d k1 = sc.Direction(0);
        if (!k1.Unitize() || !dir.Unitize()) return 0;       // umbilic point
        double cos = k1 * dir, cos2 = cos * cos;
        return sc.Kappa(0) * cos2 + sc.Kappa(1) * (1 - cos2);  // Euler's formula
    }

    private static BrepFace? FaceAt(Brep b, ComponentIndex ci)
    {
        // Resolves a closest-point component to a face. A face index maps directly, an edge maps
        // to its first adjacent face, and a vertex maps only when the Brep has a single face.
        if (ci.ComponentIndexType == ComponentIndexType.BrepFace && ci.Index >= 0 && ci.Index < b.Faces.Count)
            return b.Faces[ci.Index];
        if (ci.ComponentIndexType == ComponentIndexType.BrepEdge && ci.Index >= 0 && ci.Index < b.Edges.Count)
        {
            var adj = b.Edges[ci.Index].AdjacentFaces();
            if (adj != null && adj.Length > 0) return b.Faces[adj[0]];
        }
        if (ci.ComponentIndexType == ComponentIndexType.BrepVertex && b.Faces.Count == 1)
            return b.Faces[0];
        return null;
    }

    /// <summary>Continuity of <paramref name="x"/>'s surface across its naked
    /// edge <paramref name="e"/>, judged against the nearest face of
    /// <paramref name="y"/>: normal vectors agree (G1) and the normal curvatures
    /// across the edge agree (G2). Sampled along the edge, because one
    /// naked edge can be shared by several patches.</summary>
    private static int EdgeLevel(Brep x, BrepEdge e, Brep y, double tol)
    {
        // A naked edge has one adjacent face, which is the side of x being judged.
        var adj = e.AdjacentFaces();
        if (adj is null || adj.Length == 0) return -1;
        BrepFace fx = x.Faces[adj[0]];

        int lv = 2;
        // Nine samples at 10% to 90% of the edge domain, leaving out the ends where neighbouring
        // edges meet.
        for (int i = 1; i <= 9; i++)
        {
            double t = e.Domain.ParameterAt(i / 10.0);
            Point3d p = e.PointAt(t);
            // Each sample must land on y within tol. A single sample off y makes the whole edge
            // "not touching".
            if (!y.ClosestPoint(p, out Point3d q, out ComponentIndex ci, out _, out _, 10 * tol, out _)) return -1;
            if (p.DistanceTo(q) > tol) return -1;
            BrepFace? fy = FaceAt(y, ci);
            // If the face or its parameters cannot be found, the edge is capped at G0.
            if (fy is null || !fx.ClosestPoint(p, out double u1, out double v1) || !fy.ClosestPoint(q, out double u2, out double v2))
                return Math.Min(lv, 0);

            Vector3d n1 = fx.NormalAt(u1, v1), n2 = fy.NormalAt(u2, v2);
            double ang = Vector3d.VectorAngle(n1, n2) * 180 / Math.PI;
            // Normals are folded, as for the CPlane, so faces with opposite orientation can still
            // be G1. Once any sample fails, the edge drops to G0, but later samples can still
            // return -1.
            if (Math.Min(ang, 180 - ang) > 1.0) { lv = 0; continue; }
            if (lv < 2) continue;                          // already only G1 across this edge

            SurfaceCurvature? k1 = fx.CurvatureAt(u1, v1), k2 = fy.CurvatureAt(u2, v2);
            if (k1 is null || k2 is null) continue;
            // dir lies in the tangent plane at right angles to the edge, so the curvatures are
            // compared across the seam, not along it.
            Vector3d dir = Vector3d.CrossProduct(k1.Normal, e.TangentAt(t));   // across the edge
            double a = NormalCurvature(k1, dir), b = NormalCurvature(k2, dir);
            // Flipping b keeps the sign convention the same when the two faces' normals oppose
            // each other.
            if (k1.Normal * k2.Normal < 0) b = -b;         // normals point opposite ways
            // The same 5% relative tolerance with a 1e-4 floor as for curves, so two flat faces
            // count as G2.
            if (Math.Abs(a - b) > 0.05 * Math.Max(Math.Abs(a), Math.Abs(b)) + 1e-4) lv = 1;
        }
        return lv;
    }

    private static int BrepJoint(Brep a, Brep b, double tol)
    {
        int lv = -1;
        // Naked edges are tried in both directions: a's edges against b, then b's edges against a.
        foreach (var pair in new[] { new[] { a, b }, new[] { b, a } })
            foreach (BrepEdge e in pair[0].Edges)
            {
                // Only naked edges can be seams between separate surfaces. Interior edges are
                // skipped.
                if (e.Valence != EdgeAdjacency.Naked) continue;
                lv = Math.Max(lv, EdgeLevel(pair[0], e, pair[1], tol));
                // G2 is the highest level, so the search stops early.
                if (lv >= 2) return lv;
            }
        return lv;
    }

    private static CheckResult SurfaceContinuity(JsonElement spec, CheckContext ctx)
    {
        var between = J.StrList(spec, "between");
        if (between.Count != 2) return CheckResult.Fail("This step's check is set up wrongly. Use Skip.");

        int need = Level(J.Str(spec, "level", "G1"));
        // tol is the larger of the document tolerance and the spec's "tol" (default 0.01).
        double tol = Math.Max(ctx.Tol, J.Num(spec, "tol", 0.01));
        Brep? a = TaggedBrep(ctx, between[0]), b = TaggedBrep(ctx, between[1]);
        if (a is null || b is null) return CheckResult.Fail(ctx.Missing("surfaces"));

        // The direct joint is kept for the final message even when it is below the level needed.
        int direct = BrepJoint(a, b, tol);
        if (direct >= need && J.Bool(spec, "allowDirect", true)) return CheckResult.Pass("The surfaces meet with " + LevelName(direct) + " continuity.");

        int best = -2;
        foreach (RhinoObject o in ctx.All)
        {
            // Only Breps created during the step are candidates. The new surface must touch both a
            // and b, along any of its naked edges.
            if (ctx.State.Snapshot.Contains(o.Id)) continue;
            Brep? c = Geo.AsBrep(o.Geometry);
            if (c is null) continue;
            int l1 = BrepJoint(c, a, tol), l2 = BrepJoint(c, b, tol);
            // A candidate must touch both tagged surfaces.
            if (l1 < 0 || l2 < 0) continue;
            int lv = Math.Min(l1, l2);
            if (lv >= need) return CheckResult.Pass("The new surface meets both with " + LevelName(lv) + " continuity.");
            best = Math.Max(best, lv);
        }

        if (best >= 0) return CheckResult.Fail("Your new surface meets them only with " + LevelName(best) + ". Need G" + need + ".");
        // With no new surface touching both, the direct joint is reported if there is one.
        if (direct >= 0) return CheckResult.Fail("The surfaces meet with " + LevelName(direct) + ". Need G" + need + ".");
        return CheckResult.Fail("Nothing joins the two surfaces yet (aim for G" + need + ").");
    }

    /// <summary>A NEW line tangent to the tagged circles. Judged per circle: one
    /// of the line's ends must sit on it, and the line must be perpendicular to
    /// the radius there.</summary>
    private static CheckResult TangentLine(JsonElement spec, CheckContext ctx)
    {
        // Every tag must yield a curve that Geo.TryCircle accepts with the Geo.Fit setting. One
        // that does not fails the whole check as missing circles.
        var tags = J.StrList(spec, "circles");
        var circles = new List<Circle>();
        foreach (string t in tags)
        {
            Curve? c = TaggedCurve(ctx, t);
            // The circle's centre and radius are used for the tangency test.
            if (c is null || !Geo.TryCircle(c, Geo.Fit, out Circle k)) return CheckResult.Fail(ctx.Missing("circles"));
            circles.Add(k);
        }
        double tol = Math.Max(ctx.Tol, 0.02);

        foreach (RhinoObject o in ctx.All)
        {
            if (ctx.State.Snapshot.Contains(o.Id)) continue;
            if (o.Geometry is not Curve l || !Geo.IsLine(l, tol)) continue;
            // The line's direction runs from its start to its end. A zero-length line is skipped.
            var dir = l.PointAtEnd - l.PointAtStart;
            if (!dir.Unitize()) continue;

            bool ok = true;
            foreach (Circle k in circles)
            {
                Point3d? end = null;
                // An endpoint lies on the circle when its distance from the centre is within tol
                // of the radius. If both ends qualify, the later one is used.
                foreach (Point3d p in new[] { l.PointAtStart, l.PointAtEnd })
                    if (Math.Abs(p.DistanceTo(k.Center) - k.Radius) <= tol) end = p;
                if (end is null) { ok = false; break; }
                var radial = end.Value - k.Center;
                // A dot product of at most 0.02 puts the radius within about 1.15 degrees of
                // perpendicular to the line.
                if (!radial.Unitize() || Math.Abs(radial * dir) > 0.02) { ok = false; break; }
            }
            if (ok) return CheckResult.Pass("That line is tangent to both circles.");
        }
        return CheckResult.Fail("No new line touches both circles at a tangent yet. Use the Tan snap at both ends.");
    }

    /// <summary>A NEW line from a tagged Point to a tagged line at 90 degrees:
    /// one end on the point, the other on the target curve, and the line
    /// perpendicular to the target.</summary>
    private static CheckResult PerpLine(JsonElement spec, CheckContext ctx)
    {
        // The point comes from the first tagged object whose geometry is a Point, and the target
        // from the first tagged curve.
        string pointTag = J.Str(spec, "point", "");
        string lineTag = J.Str(spec, "line", "");
        Point3d? p = null;
        foreach (RhinoObject o in ctx.TaggedObjects(pointTag))
            if (o.Geometry is Point pg) { p = pg.Location; break; }
        Curve? target = TaggedCurve(ctx, lineTag);
        if (p is null || target is null) return CheckResult.Fail(ctx.Missing("objects"));
        // The target's direction is its start-to-end chord, so only a straight target is judged
        // exactly.
        Vector3d targetDir = target.PointAtEnd - target.PointAtStart; targetDir.Unitize();
        double tol = Math.Max(ctx.Tol, 0.02);

        foreach (RhinoObject o in ctx.All)
        {
            if (ctx.State.Snapshot.Contains(o.Id)) continue;
            if (o.Geometry is not Curve l || !Geo.IsLine(l, tol)) continue;
            Point3d far;
            // The end on the point is found first, and the other end (far) must then lie on the
            // target.
            if (Geo.Near(l.PointAtStart, p.Value, tol)) far = l.PointAtEnd;
            else if (Geo.Near(l.PointAtEnd, p.Value, tol)) far = l.PointAtStart;
            else continue;
            // far must lie within tol of its closest point on the target.
            if (!target.ClosestPoint(far, out double t) || target.PointAt(t).DistanceTo(far) > tol) continue;
            var dir = far - p.Value;
            // The same 0.02 dot-product limit as the tangent test: about 1.15 degrees from a right
            // angle.
            if (dir.Unitize() && Math.Abs(dir * targetDir) <= 0.02) return CheckResult.Pass("That line is perpendicular.");
        }
        return CheckResult.Fail("No new line runs from the point to the line at 90 degrees yet. Use the Perp snap.");
    }

    // --------------------------------------------------------------------
    // all / any
    // --------------------------------------------------------------------

    private static CheckResult AllOf(JsonElement spec, CheckContext ctx)
    {
        // An empty list passes with "Done.". Otherwise the first failing child is returned, or the
        // last child's pass message when all pass.
        CheckResult r = CheckResult.Pass("Done.");
        foreach (JsonElement c in J.Arr(spec, "checks"))
        {
            r = Evaluate(c, ctx);
            if (!r.Ok) return r;
        }
        return r;
    }

    private static CheckResult AnyOf(JsonElement spec, CheckContext ctx)
    {
        // The first passing child wins. If none passes, the first failure is shown, and an empty
        // list fails with "Nothing to check."
        CheckResult? firstFail = null;
        foreach (JsonElement c in J.Arr(spec, "checks"))
        {
            CheckResult r = Evaluate(c, ctx);
            if (r.Ok) return r;
            firstFail ??= r;
        }
        return firstFail ?? CheckResult.Fail("Nothing to check.");
    }

    // --------------------------------------------------------------------
    // answer: the learner types a number, a point or a command option
    // --------------------------------------------------------------------

    private static CheckResult Answer(JsonElement spec, CheckContext ctx)
    {
        // Blank input gets a prompt rather than a wrong-answer result. The wording depends on
        // whether "choices" is present.
        string typed = (ctx.Answer ?? "").Trim();
        if (typed.Length == 0)
            return CheckResult.Fail(J.Has(spec, "choices") ? "Choose an answer, then press Submit." : "Type your answer, then press Submit.");

        // A discrete choice (Command Line Options).
        string? correct = J.Str(spec, "correct", null);
        if (correct != null)
        {
            // Wrong, unlike Fail, marks an answer that was given but is incorrect.
            if (!string.Equals(typed, correct, StringComparison.OrdinalIgnoreCase))
                return CheckResult.Wrong("Not quite. Have another go, or open the hint.");
            return CheckResult.Pass("Correct: " + correct + ".");
        }

        var accepts = J.StrList(spec, "accept");
        if (accepts.Count > 0)
        {
            // Both sides are squashed, so "Mid Point" matches an accepted "midpoint".
            string norm = Squash(typed);
            if (!accepts.Any(a => Squash(a) == norm))
                return CheckResult.Wrong("Not quite. Have another go, or open the hint.");
            return CheckResult.Pass("Correct.");
        }

        // A point (coordinates of a corner).
        if (J.TryProp(spec, "point", out JsonElement pt))
        {
            // A tag names the reference object: a Point's location, otherwise the
            // centre of its bounding box. Anything else is a literal point.
            if (!TryParsePoint(typed, out Point3d given)) return CheckResult.Fail("Type the point as x,y,z, for example 10,5,0.");
            Point3d expected;
            // A string names a tagged reference object. Any other value is read as a literal
            // point.
            if (pt.ValueKind == JsonValueKind.String)
            {
                string tag = pt.GetString()!;
                RhinoObject? ro = ctx.TaggedObjects(tag).FirstOrDefault();
                if (ro is null) return CheckResult.Fail(ctx.Missing("objects"));
                // A Point gives its location, and other geometry gives its box centre. If no box
                // can be read, the world origin is used.
                expected = (ro.Geometry is Point pg) ? pg.Location
                         : Geo.TryBox(ro, out BoundingBox b) ? b.Center : Point3d.Origin;
            }
            else if (!J.TryPoint(pt, out expected))
                return CheckResult.Fail("This step's check is set up wrongly. Use Skip.");
            // The typed point must lie within "tol" (default 0.05) of the expected one.
            double tol = J.Num(spec, "tol", 0.05);
            if (given.DistanceTo(expected) > tol) return CheckResult.Wrong("Not quite. Check the coordinates in the command history.");
            return CheckResult.Pass("Correct: " + J.Fmt(expected) + ".");
        }

        // A number (a length / distance).
        var candidates = NumberCandidates(typed);
        if (candidates.Count == 0) return CheckResult.Fail("Type a number.");

        double expectedValue;
        string what = "the answer";
        // A fixed "value" wins over "compute". With neither, the spec cannot be answered.
        double? fixedValue = J.NumOpt(spec, "value");
        if (fixedValue != null)
            expectedValue = fixedValue.Value;
        else if (J.TryProp(spec, "compute", out JsonElement comp))
        {
            if (!ComputeAnswer(comp, ctx, out expectedValue, out what))
                return CheckResult.Fail(ctx.Missing("objects"));
        }
        else
            return CheckResult.Fail("This step's check is set up wrongly. Use Skip.");

        // An explicit "tol" wins. Otherwise it is the larger of 0.01 and relTol (default 0.005)
        // times the value: 250 gives 1.25, and 1 gives 0.01.
        double numberTol = J.NumOpt(spec, "tol") ?? Math.Max(0.01, Math.Abs(expectedValue) * J.Num(spec, "relTol", 0.005));
        bool supplementary = J.Bool(spec, "supplementary", false);
        // Every reading of the input is tried. "3,550" is tested both as 3.55 and as 3550.
        foreach (double entered in candidates)
        {
            // With "supplementary", an angle may also be given as 180 degrees less.
            if (Math.Abs(entered - expectedValue) <= numberTol
                || supplementary && Math.Abs(entered - (180 - expectedValue)) <= numberTol)
                return CheckResult.Pass("Correct. " + Cap(what) + " is " + J.Fmt(expectedValue) + ".");
        }
        return CheckResult.Wrong("Not quite. Run the command again and read the command line.");
    }

    private static string Cap(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);

    /// <summary>An expected answer computed from the live model and multiplied by
    /// the spec's "factor"; false when it cannot be computed.</summary>
    internal static bool ComputeAnswer(JsonElement c, CheckContext ctx, out double value, out string what)
    {
        // "factor" (default 1) scales the computed value, and a NaN result reports failure.
        if (!Compute(c, ctx, out value, out what)) return false;
        value *= J.Num(c, "factor", 1);
        return !double.IsNaN(value);
    }

    /// <summary>Compute an expected answer from the live model. Yields false when
    /// the spec names no known quantity or its object is gone.</summary>
    private static bool Compute(JsonElement c, CheckContext ctx, out double value, out string what)
    {
        // Keys are tried in a fixed order, and the first key present decides, even if the spec
        // also holds later keys.
        value = double.NaN; what = "the answer";

        string? tag;
        if ((tag = J.Str(c, "length", null)) != null)
        {
            what = "the length";
            // "longest" picks the longest curve on the lesson's layers. Any other value is a tag.
            Curve? crv = string.Equals(tag, "longest", StringComparison.OrdinalIgnoreCase) ? LongestCurve(ctx) : TaggedCurve(ctx, tag);
            if (crv != null) { value = crv.GetLength(); return true; }
            return false;
        }

        if ((tag = J.Str(c, "faces", null)) != null)
        {
            what = "the face count";
            // The tag is wrapped as a JSON string element so ComputeTarget can resolve it.
            // "largest" then picks the largest object by area.
            var geo = ComputeTarget(ctx, JsonDocument.Parse("\"" + tag + "\"").RootElement.Clone(), solid: false);
            if (geo is null) return false;
            value = Geo.FaceCount(geo);
            return true;
        }

        if ((tag = J.Str(c, "radius", null)) != null)
        {
            what = "the radius";
            Curve? crv = TaggedCurve(ctx, tag);
            // A circle is tried first, then an arc. A curve that fits neither gives false.
            if (crv != null && Geo.TryCircle(crv, Geo.Fit, out Circle k)) { value = k.Radius; return true; }
            if (crv != null && Geo.TryArc(crv, Geo.Fit, out Arc a)) { value = a.Radius; return true; }
            return false;
        }

        // Curve properties a learner is asked to read off.
        if ((tag = J.Str(c, "degree", null)) != null)
        {
            what = "the degree";
            Curve? crv = TaggedCurve(ctx, tag);
            if (crv is null) return false;
            value = crv.Degree; return true;
        }
        if ((tag = J.Str(c, "points", null)) != null)
        {
            what = "the control point count";
            // The control-point count comes from the curve's NURBS form.
            NurbsCurve? nc = TaggedCurve(ctx, tag)?.ToNurbsCurve();
            if (nc is null) return false;
            value = nc.Points.Count; return true;
        }
        if ((tag = J.Str(c, "spans", null)) != null)
        {
            what = "the span count";
            Curve? crv = TaggedCurve(ctx, tag);
            if (crv is null) return false;
            value = crv.SpanCount; return true;
        }

        if ((tag = J.Str(c, "volume", null)) != null)
        {
            what = "the volume";
            double v = double.NaN;
            // The LARGEST match counts, not the first. For "largest": solids on
            // this lesson's layers first, any solid only when there are none.
            bool largestOnly = string.Equals(tag, "largest", StringComparison.OrdinalIgnoreCase);
            string? own = ctx.Lesson != null ? Exercise.LayerPath(ctx.Lesson) : null;
            // "largest" makes up to two passes: pass 0 looks only at solids on the lesson's
            // layers, and pass 1 looks at any solid if pass 0 found none. A tag gets a single pass
            // (see the break below).
            for (int pass = 0; pass < 2 && double.IsNaN(v); pass++)
            {
                foreach (RhinoObject o in ctx.All)
                {
                    if (largestOnly)
                    {
                        if (!Geo.IsSolid(o.Geometry)) continue;
                        if (pass == 0)
                        {
                            string full = Geo.LayerPath(ctx.Doc, o);
                            // Without a lesson, pass 0 skips everything, so the search falls
                            // through to pass 1.
                            if (own == null) continue;
                            if (!string.Equals(full, own, StringComparison.OrdinalIgnoreCase)
                                && !full.StartsWith(own + "::", StringComparison.OrdinalIgnoreCase))
                                continue;
                        }
                    }
                    else if (!ctx.Tagged(o, tag)) continue;
                    double got = Geo.VolumeOf(o);
                    // The largest readable volume among the matches is kept.
                    if (!double.IsNaN(got) && (double.IsNaN(v) || got > v)) v = got;
                }
                if (!largestOnly) break;
            }
            value = v;
            return !double.IsNaN(v);
        }

        if ((tag = J.Str(c, "nakedEdges", null)) != null)
        {
            what = "the number of naked edges";
            // "all" sums every object on this lesson's layers; otherwise the tag.
            int n = 0; bool any = false;
            string? own = ctx.Lesson != null ? Exercise.LayerPath(ctx.Lesson) : null;
            foreach (RhinoObject o in ctx.All)
            {
                // "all" counts objects on the lesson's layers. Without a lesson nothing is
                // counted, any stays false, and the method returns false.
                if (string.Equals(tag, "all", StringComparison.OrdinalIgnoreCase))
                {
                    string full = Geo.LayerPath(ctx.Doc, o);
                    if (own == null) continue;
                    if (!string.Equals(full, own, StringComparison.OrdinalIgnoreCase)
                        && !full.StartsWith(own + "::", StringComparison.OrdinalIgnoreCase))
                        continue;
                }
                else if (!ctx.Tagged(o, tag)) continue;
                int got = Geo.NakedEdgesOf(o);
                // A negative count means the object has no edges to count and is skipped.
                if (got >= 0) { n += got; any = true; }
            }
            value = n;
            return any;
        }

        JsonElement sum;
        if (J.TryProp(c, "areaSum", out sum) && sum.ValueKind == JsonValueKind.Object)
        {
            what = "the total area";
            string layer = J.Str(sum, "layer", "");
            double total = 0; bool found = false;
            foreach (RhinoObject o in ctx.All)
            {
                // Sums the area of every object whose layer path matches the requested layer,
                // according to Geo.LayerMatches.
                if (!Geo.LayerMatches(Geo.LayerPath(ctx.Doc, o), layer)) continue;
                double v = Geo.AreaOf(o);
                if (!double.IsNaN(v)) { total += v; found = true; }
            }
            value = total;
            return found;
        }

        JsonElement ar, w, disp;
        if (J.TryProp(c, "area", out ar))
        {
            what = "the area";
            var geo = ComputeTarget(ctx, ar, solid: false);
            value = geo is not null ? Geo.Area(geo) : double.NaN;
            return !double.IsNaN(value);
        }

        if (J.TryProp(c, "weight", out w) && w.ValueKind == JsonValueKind.Object)
        {
            what = "the weight in grams";
            // Without "of", the weight uses the largest solid. "density" defaults to 1.
            double volume = ComputeTarget(ctx, J.TryProp(w, "of", out var of) ? of : default, solid: true) is { } g ? Geo.Volume(g) : double.NaN;
            if (double.IsNaN(volume)) return false;
            double mmPerUnit = RhinoMath.UnitScale(ctx.Doc.ModelUnitSystem, UnitSystem.Millimeters);
            // The volume is converted to mm³ by cubing the unit scale, then divided by 1000 to
            // give cm³, so density acts per cm³. For example, 1000 mm³ at density 1 gives 1 g, and
            // 1 cm³ modelled in centimetres (mmPerUnit = 10) gives 1 g too.
            value = volume * mmPerUnit * mmPerUnit * mmPerUnit * J.Num(w, "density", 1) / 1000;   // grams
            return true;
        }

        if (J.TryProp(c, "displacement", out disp) && disp.ValueKind == JsonValueKind.Object)
        {
            what = "the displaced volume";
            var geo = ComputeTarget(ctx, J.TryProp(disp, "of", out var of) ? of : default, solid: true);
            Brep? hull = geo is not null ? Geo.AsBrep(geo) : null;
            if (hull is null || !hull.IsSolid) return false;
            // The waterline defaults to Z = 0. The Boolean tolerance is at least 0.001.
            value = VolumeBelow(hull, J.Num(disp, "waterline", 0), Math.Max(ctx.Doc.ModelAbsoluteTolerance, 0.001));
            return !double.IsNaN(value);
        }

        JsonElement ce;
        if (J.TryProp(c, "centroid", out ce) && ce.ValueKind == JsonValueKind.Object)
        {
            what = "the centre's " + J.Str(ce, "axis", "z") + " coordinate";
            // With "of", the target may be any object. Without it, the largest solid is used.
            var geo = J.TryProp(ce, "of", out var of) ? ComputeTarget(ctx, of, solid: false) : ComputeTarget(ctx, default, solid: true);
            var p = geo is null ? null : Geo.Centroid(geo);
            if (p is null) return false;
            string axis = J.Str(ce, "axis", "z").ToLowerInvariant();
            // Any axis other than x or y reads Z.
            value = axis == "x" ? p.Value.X : axis == "y" ? p.Value.Y : p.Value.Z;
            return true;
        }

        var pair = J.StrList(c, "distance");
        if (pair.Count == 2)
        {
            what = "the distance";
            if (!TaggedPoint(ctx, pair[0], out Point3d p1) || !TaggedPoint(ctx, pair[1], out Point3d p2)) return false;
            value = p1.DistanceTo(p2);
            return true;
        }

        pair = J.StrList(c, "angle");
        if (pair.Count == 2)
        {
            what = "the angle";
            Curve? c1 = TaggedCurve(ctx, pair[0]), c2 = TaggedCurve(ctx, pair[1]);
            if (c1 is null || c2 is null) return false;
            // The angle between the two chords runs from 0 to 180 degrees. Reversing one line
            // turns 60 into 120, which "supplementary" accepts.
            var d1 = c1.PointAtEnd - c1.PointAtStart; var d2 = c2.PointAtEnd - c2.PointAtStart;
            value = Vector3d.VectorAngle(d1, d2) * 180 / Math.PI;
            return true;
        }
        return false;
    }

    /// <summary>Resolve a compute target to a geometry object: an explicit tag
    /// wins (its first matching object), otherwise the largest object (by volume
    /// or area, whichever the request asked for).</summary>
    private static GeometryBase? ComputeTarget(CheckContext ctx, JsonElement spec, bool solid)
    {
        // A string other than "largest" is a tag: the first tagged object wins, and it must be
        // solid when a solid is requested. Any other value selects the largest object.
        string? tag = spec.ValueKind == JsonValueKind.String ? spec.GetString() : null;
        if (!string.IsNullOrEmpty(tag) && !string.Equals(tag, "largest", StringComparison.OrdinalIgnoreCase))
        {
            foreach (RhinoObject o in ctx.TaggedObjects(tag))
                if (!solid || Geo.IsSolid(o.Geometry)) return o.Geometry;
            return null;
        }

        // No tag: the largest on the lesson's layers, then across the file.
        string? own = ctx.Lesson != null ? Exercise.LayerPath(ctx.Lesson) : null;
        // Pass 0 searches the lesson's layers, and pass 1 searches the whole file when pass 0
        // found nothing.
        for (int pass = 0; pass < 2; pass++)
        {
            GeometryBase? best = null; double bestV = double.NaN;
            foreach (RhinoObject o in ctx.All)
            {
                if (pass == 0)
                {
                    string full = Geo.LayerPath(ctx.Doc, o);
                    if (own == null || (!string.Equals(full, own, StringComparison.OrdinalIgnoreCase)
                        && !full.StartsWith(own + "::", StringComparison.OrdinalIgnoreCase))) continue;
                }
                // Size is measured by volume for a solid request and by area otherwise.
                double v = solid ? Geo.VolumeOf(o) : Geo.AreaOf(o);
                if (!double.IsNaN(v) && (double.IsNaN(bestV) || v > bestV)) { bestV = v; best = o.Geometry; }
            }
            if (best is not null) return best;
        }
        return null;
    }

    /// <summary>The longest curve on the lesson's layers (any layer when there
    /// is no lesson).</summary>
    private static Curve? LongestCurve(CheckContext ctx)
    {
        string? own = ctx.Lesson != null ? Exercise.LayerPath(ctx.Lesson) : null;
        // bestLen starts at -1, so even a zero-length curve can be chosen.
        Curve? best = null; double bestLen = -1;
        foreach (RhinoObject o in ctx.All)
        {
            if (o.Geometry is not Curve c) continue;
            string full = Geo.LayerPath(ctx.Doc, o);
            if (own != null && !string.Equals(full, own, StringComparison.OrdinalIgnoreCase)
                && !full.StartsWith(own + "::", StringComparison.OrdinalIgnoreCase)) continue;
            double len = c.GetLength();
            if (len > bestLen) { bestLen = len; best = c; }
        }
        return best;
    }

    /// <summary>The volume of the hull that sits BELOW a horizontal waterline
    /// (the displaced volume).</summary>
    internal static double VolumeBelow(Brep hull, double waterline, double tol)
    {
        try
        {
            BoundingBox bb = hull.GetBoundingBox(true);
            // A hull entirely above the waterline displaces nothing.
            if (bb.Min.Z >= waterline) return 0;                 // waterline below the whole hull
            // A hull entirely at or below the waterline displaces its full volume.
            if (bb.Max.Z <= waterline) return Math.Abs(hull.GetVolume());   // waterline above the whole hull
            // The cutter box reaches past the hull by at least 1 unit, or by the hull's diagonal,
            // in X, Y and downwards, and stops at the waterline. For a hull spanning Z 0 to 10
            // with the waterline at 4, the box top is Z = 4.
            double pad = Math.Max(1.0, bb.Diagonal.Length);
            var box = new BoundingBox(
                new Point3d(bb.Min.X - pad, bb.Min.Y - pad, bb.Min.Z - pad),
                new Point3d(bb.Max.X + pad, bb.Max.Y + pad, waterline));
            var cutter = Brep.CreateFromBox(box);
            // The displaced part is the Boolean intersection of the hull with the cutter box.
            Brep[]? under = Brep.CreateBooleanIntersection(hull, cutter, tol);
            if (under is null || under.Length == 0) return double.NaN;
            double v = 0;
            // Absolute volumes are summed in case the intersection splits into several pieces.
            foreach (Brep p in under) v += Math.Abs(p.GetVolume());
            return v;
        }
        catch { return double.NaN; }
    }

    private static bool TaggedPoint(CheckContext ctx, string tag, out Point3d p)
    {
        // The first tagged object gives either its Point location or its box centre.
        p = Point3d.Origin;
        foreach (RhinoObject o in ctx.TaggedObjects(tag))
        {
            if (o.Geometry is Point pt) { p = pt.Location; return true; }
            if (Geo.TryBox(o, out BoundingBox b)) { p = b.Center; return true; }
        }
        return false;
    }

    // --------------------------------------------------------------------
    // Parsing what the learner typed
    // --------------------------------------------------------------------

    /// <summary>
    /// The NUMBERS a learner may legitimately type, most plausible first. Digit
    /// grouping ("1 234,5") and a trailing unit word are accepted; a single comma
    /// is read as a decimal separator ("3,5"), and where it could also group
    /// thousands ("3,550") both readings are offered.
    /// </summary>
    private static readonly Regex DigitGroupRx = new(@"(?<=\d)[ '_\u00A0\u202F](?=\d{3}(?!\d))", RegexOptions.Compiled);

    /// <summary>
    /// The first candidate, the decimal-comma reading, is returned as the number.
    /// </summary>
    public static bool TryParseNumber(string s, out double value)
    {
        var all = NumberCandidates(s);
        value = all.Count > 0 ? all[0] : double.NaN;
        return all.Count > 0;
    }

    public static List<double> NumberCandidates(string s)
    {
        var list = new List<double>();
        // Blank input gives an empty list.
        if (string.IsNullOrWhiteSpace(s)) return list;
        // Digit-group separators (space, apostrophe, underscore and the two non-breaking spaces)
        // are removed only before exactly three digits: "1 234,5" becomes "1234,5", while "12 34"
        // stays as it is.
        string body = DigitGroupRx.Replace(s.Trim(), "");
        // Only the first number-like token is used, so a trailing unit is ignored: "250 mm" reads
        // as "250".
        var m = NumberTokenRx.Match(body);
        if (!m.Success) return list;
        // Trailing separators are trimmed, so "5." and "5," read as 5.
        string t = m.Value.TrimEnd('.', ',');

        int commas = t.Count(ch => ch == ',');
        int dots = t.Count(ch => ch == '.');

        // "1.234,56" becomes 1234.56 with the comma as the decimal separator, and "1,234.56"
        // becomes 1234.56 with the dot as the decimal separator.
        if (commas > 0 && dots > 0)
        {
            // The LAST separator is the decimal point ("1.234,56" vs "1,234.56").
            t = t.LastIndexOf(',') > t.LastIndexOf('.') ? t.Replace(".", "").Replace(',', '.') : t.Replace(",", "");
            AddNumber(list, t);
        }
        else if (commas == 1)
        {
            // "3,5" gives 3.5 only. "3,550" gives 3.55 first, then 3550.
            AddNumber(list, t.Replace(',', '.'));          // comma as decimal point
            // A GROUPING comma ("3,550 mm") is a single comma followed by exactly
            // three digits and then a boundary - "3,5" / "3,55" / "4,50 m" are
            // decimals and must NOT be stripped.
            if (CommaThousandsRx.IsMatch(t)) AddNumber(list, t.Replace(",", ""));
        }
        else if (commas > 1) AddNumber(list, t.Replace(",", ""));
        else if (dots > 1) AddNumber(list, t.Replace(".", ""));
        else AddNumber(list, t);

        return list;
    }

    private static void AddNumber(List<double> list, string t)
    {
        // Each string is re-read with the plain number pattern. A value already in the list is not
        // added again.
        var m = NumberRx.Match(t);
        if (m.Success &&
            double.TryParse(m.Value, NumberStyles.Float, Inv, out double v) &&
            !list.Contains(v))
            list.Add(v);
    }

    /// <summary>
    /// A point answer - "2500 4700", "-800,900", "250,2180,0" - read as world
    /// coordinates. At least two numbers are needed; z defaults to 0.
    /// </summary>
    public static bool TryParsePoint(string s, out Point3d p)
    {
        p = Point3d.Origin;
        if (string.IsNullOrWhiteSpace(s)) return false;
        var nums = NumberRx.Matches(s);
        // A single number is rejected. Numbers after the third are ignored.
        if (nums.Count < 2) return false;                  // a single number is not coordinates
        double x = double.NaN, y = double.NaN, z = 0;
        // Commas separate coordinates here rather than marking decimals, so "250,2180,0" gives
        // (250, 2180, 0) and "2500 4700" gives (2500, 4700, 0).
        for (int i = 0; i < Math.Min(3, nums.Count); i++)
        {
            if (!double.TryParse(nums[i].Value, NumberStyles.Float, Inv, out double v)) return false;
            if (i == 0) x = v; else if (i == 1) y = v; else z = v;
        }
        p = new Point3d(x, y, z);
        return true;
    }

    private static string V(Vector3d v) => J.Fmt(v.X) + "," + J.Fmt(v.Y) + "," + J.Fmt(v.Z);

    /// <summary>
    /// Any of these words stops singularisation wherever it appears, ignoring case.
    /// </summary>
    private static readonly HashSet<string> Prepositions = new(StringComparer.OrdinalIgnoreCase)
    {
        "on", "of", "from", "with", "at", "in", "to", "towards", "through", "saying", "between",
        "above", "below", "twice", "into", "onto", "around", "along"
    };

    /// <summary>
    /// These stop words apply only after the first word and are matched case-sensitively.
    /// </summary>
    private static readonly HashSet<string> LaterStops = new(StringComparer.Ordinal)
    {
        "inside", "outside", "under", "over", "across", "within", "without", "beside", "behind",
        "beyond", "against", "past", "near", "for", "by", "per", "than", "that", "which", "who", "where"
    };

    /// <summary>
    /// Plurals that suffix rules would get wrong. The self-mapped adverbs keep their final s.
    /// </summary>
    private static readonly Dictionary<string, string> Irregular = new(StringComparer.OrdinalIgnoreCase)
    {
        { "halves", "half" }, { "leaves", "leaf" }, { "shelves", "shelf" }, { "knives", "knife" },
        { "vertices", "vertex" }, { "axes", "axis" }, { "outwards", "outwards" }, { "inwards", "inwards" },
        { "upwards", "upwards" }, { "downwards", "downwards" }, { "backwards", "backwards" }, { "forwards", "forwards" }
    };

    /// <summary>
    /// A sign, digits with an optional dot fraction (or a leading-dot fraction), and an optional
    /// exponent. Only "." is a decimal point here.
    /// </summary>
    private static readonly Regex NumberRx = new(@"[-+]?(\d+(\.\d*)?|\.\d+)([eE][-+]?\d+)?", RegexOptions.Compiled);

    /// <summary>
    /// Matches a digit, a comma and exactly three more digits with no digit after them: "3,550"
    /// matches, but "3,5500" and "3,55" do not.
    /// </summary>
    private static readonly Regex CommaThousandsRx = new(@"\d,\d{3}(?!\d)", RegexOptions.Compiled);

    /// <summary>
    /// A loose number token that keeps dots and commas together so they can be interpreted
    /// afterwards, for example "1.234,56".
    /// </summary>
    private static readonly Regex NumberTokenRx = new(@"[-+]?\.?\d[\d.,]*(?:[eE][-+]?\d+)?", RegexOptions.Compiled);
}
