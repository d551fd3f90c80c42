using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System.Text.Json;

namespace LearnRhino9;

/// <summary>
/// Exercise-layer additions: the Make dispatcher for every op that makes
/// geometry -- text/dim/hatch, meshes with stretch/noise/holes, BaseMesh's shapes (box, sphere,
/// cylinder, grid, surface, cage), SubD, points, faces, lofts/revolves/pipes/torus/sweeps,
/// booleans, fillet/chamfer edges, joins/extrudes, shells, developable lofts, patches and
/// contours -- plus every helper they share.
/// </summary>
internal static class ExerciseShapes
{
    /// <summary>
    /// One to several fresh, unattributed skeletons of a shape; empty for an unknown op or
    /// unusable input.
    /// </summary>
    public static List<GeometryBase> Make(string kind, JsonElement op, RhinoDoc doc)
    {
        // The tolerance never drops below 1e-3, so a document with a near-zero absolute tolerance
        // still gets workable joins, caps and fits.
        double tol = Math.Max(doc.ModelAbsoluteTolerance, 1e-3);
        var output = new List<GeometryBase>();
        switch (kind)
        {
            // ---- annotations
            case "text":
            {
                string text = J.Str(op, "text", "");
                if (text.Length == 0) break;
                Point3d at = J.Pt(op, "at") ?? Point3d.Origin;
                var textEntity = TextEntity.Create(text, new Plane(at, Vector3d.ZAxis), doc.DimStyles.Current, false, 0, 0);
                if (textEntity == null) break;
                double? h = J.NumOpt(op, "height");
                if (h.HasValue && h.Value > 0) textEntity.TextHeight = h.Value;
                // Fixes the scale at 1 so the text height is the size drawn, not scaled again by
                // the style. A failure to set it is ignored.
                try { textEntity.DimensionScale = 1.0; } catch { }
                output.Add(textEntity);
                break;
            }
            case "dim":
            {
                Point3d? d0 = J.Pt(op, "from"), d1 = J.Pt(op, "to");
                if (d0 == null || d1 == null) break;
                // For example, the midpoint of (0,0,0) and (10,4,0) is (5,2,0).
                Point3d mid = d0.Value + 0.5 * (d1.Value - d0.Value);
                // With no "line" point, the dimension line sits "offset" (default 10) units in +Y
                // from that midpoint, so the default example lands at (5,12,0).
                Point3d line = J.Pt(op, "line") ?? new Point3d(mid.X, mid.Y + J.Num(op, "offset", 10), mid.Z);
                var dim = LinearDimension.Create(AnnotationType.Aligned, doc.DimStyles.Current,
                    new Plane(new Point3d(0, 0, d0.Value.Z), Vector3d.ZAxis), Vector3d.XAxis,
                    d0.Value, d1.Value, line, 0);
                if (dim == null) break;
                // Same scale rule as for text, so the dimension keeps its style size.
                try { dim.DimensionScale = 1.0; } catch { }
                output.Add(dim);
                break;
            }
            case "hatch":
            {
                var pts = J.PtList(op, "points");
                if (pts.Count < 3) break;
                // Closes the boundary by repeating the first point when the ends differ, because a
                // hatch needs a closed loop.
                if (pts[0].DistanceTo(pts[pts.Count - 1]) > 1e-9) pts.Add(pts[0]);
                int index = HatchPatternIndex(doc, J.Str(op, "pattern", "Solid"));
                if (index < 0) break;
                // "rotation" arrives in degrees; 90 becomes pi/2.
                Hatch[] hs = Hatch.Create(new PolylineCurve(pts), index, J.Num(op, "rotation", 0) * Math.PI / 180, J.Num(op, "patternScale", 1), tol);
                if (hs == null) break;
                output.AddRange(hs);
                break;
            }

            // ---- meshes, SubDs and their conversions
            case "mesh":
            {
                var m = BaseMesh(op);
                if (m == null) break;
                // Welds coincident vertices first, so the closed and manifold tests in
                // FaceOutwards see shared edges rather than separate faces.
                m.Vertices.CombineIdentical(true, true);
                // "cage" is inside-out weirdness on purpose, so its macros leave it alone.
                if (!string.Equals(J.Str(op, "shape", "box"), "cage", StringComparison.OrdinalIgnoreCase))
                    FaceOutwards(m);
                // Order matters. Stretch runs before Bumps because the default noise size comes
                // from the stretched bounding box. Damage runs last so the holes cut into the
                // bumped surface.
                Stretch(m, op);
                Bumps(m, op);
                Damage(m, op);
                // Normals are recomputed after Damage, because rewound faces and deleted faces
                // make the old normals wrong.
                m.Normals.ComputeNormals();
                // Drops what the deleted hole faces left unused.
                m.Compact();
                output.Add(m);
                break;
            }
            case "subd":
            {
                var m = BaseMesh(op);
                if (m == null) break;
                // Welds coincident vertices first, as for "mesh", so the cage is one piece and only
                // its true open edges count as boundary.
                m.Vertices.CombineIdentical(true, true);
                // A SubD gets only the stretch; noise and damage apply to the "mesh" op alone.
                Stretch(m, op);
                var subd = SubD.CreateFromMesh(m);
                if (subd == null) break;
                // "creases": "all" creases every edge, "boundary" only the open edges.
                string creases = (J.Str(op, "creases", "") ?? "").ToLowerInvariant();
                // Any other value, including empty, leaves every edge smooth.
                if (creases == "all" || creases == "boundary")
                {
                    var pick = new List<SubDEdge>();
                    foreach (var edge in subd.Edges)
                        if (edge != null && (creases == "all" || edge.FaceCount == 1))
                            pick.Add(edge);
                    subd.Edges.SetEdgeTags(pick, SubDEdgeTag.Crease);
                    // After retagging, the tags and sector coefficients must be refreshed and
                    // cached evaluation cleared, or the SubD still evaluates as smooth.
                    subd.UpdateAllTagsAndSectorCoefficients();
                    subd.ClearEvaluationCache();
                }
                output.Add(subd);
                break;
            }
            case "tonurbs":
            {
                var options = J.Bool(op, "packed", false)
                    ? SubDToBrepOptions.DefaultPacked : SubDToBrepOptions.Default;
                foreach (var g in Built(op, "of", doc))
                    if (g is SubD subd)
                    {
                        var b = subd.ToBrep(options);
                        if (b != null) output.Add(b);
                    }
                break;
            }
            case "meshof":
            {
                foreach (var g in Built(op, "of", doc))
                {
                    var b = Geo.AsBrep(g);
                    if (b == null) continue;
                    var ms = Mesh.CreateFromBrep(b, MeshingParameters.QualityRenderMesh);
                    if (ms == null || ms.Length == 0) continue;
                    var joined = new Mesh();
                    // The brep mesher returns one mesh per face. They are appended into one mesh
                    // and welded so the result reads as a single object.
                    foreach (var piece in ms) joined.Append(piece);
                    joined.Vertices.CombineIdentical(true, true);
                    joined.Normals.ComputeNormals();
                    joined.Compact();
                    output.Add(joined);
                }
                break;
            }

            // ---- raw points: listed coordinates, plus an optional grid.
            case "points":
            {
                var pts = J.PtList(op, "points");
                // Grid points are added after the listed points, so the listed ones keep their
                // order at the front.
                if (J.TryProp(op, "grid", out var grid))
                    pts.AddRange(GridPoints(grid));
                if (pts.Count == 0) break;
                if (J.Bool(op, "cloud", false))
                    output.Add(new PointCloud(pts));
                else
                    output.AddRange(pts.Select(p => new Point(p)));
                break;
            }

            // ---- planar faces sewn into one solid
            case "faces":
            {
                var breps = new List<Brep>();
                foreach (var pts in J.PtLists(op, "faces"))
                {
                    // Faces with fewer than 3 points are dropped rather than failing the whole op.
                    if (pts.Count < 3) continue;
                    var cycle = new List<Point3d>(pts);
                    if (cycle[0].DistanceTo(cycle[cycle.Count - 1]) > 1e-9) cycle.Add(cycle[0]);
                    var planar = Brep.CreatePlanarBreps(new PolylineCurve(cycle), tol);
                    if (planar != null) breps.AddRange(planar);
                }
                if (breps.Count == 0) break;
                var joined = J.Bool(op, "join", true) ? Brep.JoinBreps(breps, tol) : null;
                // When joining is off or yields nothing, the loose planar faces are returned
                // instead.
                output.AddRange(joined != null && joined.Length > 0 ? joined : breps.ToArray());
                break;
            }
        }

        // The two switches cover disjoint kinds, so at most one case runs for any op.
        switch (kind)
        {
            // ---- lofts/revolves/pipes and the trickier solid ops
            case "loft":
            {
                var sections = new List<Curve>();
                bool smooth = J.Bool(op, "smooth", true), closedSections = J.Bool(op, "closedSections", false);
                foreach (var pts in J.PtLists(op, "sections"))
                    if (Section(pts, smooth, closedSections) is Curve cv) sections.Add(cv);
                // A loft needs at least two usable sections; fewer gives an empty result.
                if (sections.Count < 2) break;
                // Point3d.Unset means no start or end point, so the loft runs only through the
                // sections.
                var breps = Brep.CreateFromLoft(sections, Point3d.Unset, Point3d.Unset, LoftType.Normal, J.Bool(op, "closed", false));
                if (breps == null) break;
                foreach (var b in breps) output.Add(Tidy(b, J.Bool(op, "cap", false), tol));
                break;
            }
            case "revolve":
            {
                var pts = J.PtList(op, "points");
                if (pts.Count < 2) break;
                Curve profile = J.Bool(op, "smooth", false) && pts.Count > 2
                    ? Curve.CreateInterpolatedCurve(pts, 3) : new PolylineCurve(pts);
                var axisPts = J.PtList(op, "axis");
                // Without exactly two axis points, the profile revolves about world Z through the
                // origin.
                var axis = axisPts.Count == 2 ? new Line(axisPts[0], axisPts[1]) : new Line(Point3d.Origin, new Point3d(0, 0, 1));
                // "angle" is in degrees, with 360 making a full turn.
                var surface = profile != null ? RevSurface.Create(profile, axis, 0, J.Num(op, "angle", 360) * Math.PI / 180) : null;
                if (surface == null) break;
                bool cap = J.Bool(op, "cap", false);
                // The same flag caps both the start and the end.
                var solid = Brep.CreateFromRevSurface(surface, cap, cap);
                if (solid == null) break;
                output.Add(Ready(solid));
                break;
            }
            case "pipe":
            {
                var pts = J.PtList(op, "points");
                if (pts.Count < 2) break;
                Curve rail = J.Bool(op, "smooth", true) && pts.Count > 2
                    ? Curve.CreateInterpolatedCurve(pts, 3) : new PolylineCurve(pts);
                if (rail == null) break;
                var pipes = Brep.CreatePipe(rail, J.Num(op, "radius", 1), false,
                    J.Bool(op, "cap", true) ? PipeCapMode.Round : PipeCapMode.None, true, tol, RhinoMath.ToRadians(1));
                if (pipes == null) break;
                output.AddRange(pipes);
                break;
            }
            case "torus":
            {
                Point3d center = J.Pt(op, "center") ?? Point3d.Origin;
                // The normal defaults to Z, so the default torus lies flat in XY with major radius
                // 10 and tube radius 1.
                var ring = new Torus(new Plane(center, J.Vec(op, "normal") ?? Vector3d.ZAxis),
                    J.Num(op, "radius", 10), J.Num(op, "minorRadius", 1));
                var torus = Brep.CreateFromRevSurface(ring.ToRevSurface(), false, false);
                if (torus == null) break;
                output.Add(torus);
                break;
            }

            // ---- booleans and the ops built on top of them
            case "boolean":
            {
                var a = Solids(op, "a", doc);
                var b = Solids(op, "b", doc);
                Brep[] result;
                switch ((J.Str(op, "mode", "union") ?? "union").ToLowerInvariant())
                {
                    case "difference": result = Brep.CreateBooleanDifference(a, b, tol); break;
                    case "intersection": result = Brep.CreateBooleanIntersection(a, b, tol); break;
                    // Union treats "a" and "b" as one pool; any unknown mode also falls to union.
                    default: result = Brep.CreateBooleanUnion(a.Concat(b), tol); break;
                }
                if (result == null) break;
                output.AddRange(result);
                break;
            }
            // A rail and a profile, each from a nested op or a point list.
            case "sweep1":
            {
                var rail = Built(op, "railOp", doc).OfType<Curve>().FirstOrDefault()
                    ?? Section(J.PtList(op, "rail"), J.Bool(op, "railSmooth", true), J.Bool(op, "railClosed", false));
                var profile = Built(op, "profileOp", doc).OfType<Curve>().FirstOrDefault()
                    ?? Section(J.PtList(op, "profile"), J.Bool(op, "profileSmooth", false), J.Bool(op, "profileClosed", true));
                if (rail == null || profile == null) break;
                // The "railClosed" flag is passed again here to tell the sweep whether the rail
                // closes on itself.
                var swept = Brep.CreateFromSweep(rail, profile, J.Bool(op, "railClosed", false), tol);
                if (swept == null) break;
                foreach (var b in swept) output.Add(Tidy(b, J.Bool(op, "cap", false), tol));
                break;
            }
            // filletedges/chamferedges share edge picking: edge indices over the joined solid,
            // or "edges":"all"/"top"/"vertical" -- see EdgePick below.
            case "filletedges":
            {
                var solids = Solids(op, "of", doc);
                double r = J.Num(op, "radius", 1);
                foreach (var sol in solids)
                {
                    var edgeIdx = EdgePick(sol, op);
                    var done = edgeIdx.Count > 0
                        ? Brep.CreateFilletEdges(sol, edgeIdx,
                            edgeIdx.Select(_ => r), edgeIdx.Select(_ => r),
                            BlendType.Fillet, RailType.RollingBall, tol)
                        : null;
                    if (done != null && done.Length > 0) output.AddRange(done);
                    else output.Add(sol);
                }
                break;
            }
            case "chamferedges":
            {
                var solids = Solids(op, "of", doc);
                double cd = J.Num(op, "distance", 1);
                var rail = string.Equals(J.Str(op, "railType", ""), "betweenRails", StringComparison.OrdinalIgnoreCase)
                    ? RailType.DistanceBetweenRails : RailType.DistanceFromEdge;
                foreach (var sol in solids)
                {
                    var edgeIdx = EdgePick(sol, op);
                    var done = edgeIdx.Count > 0
                        ? Brep.CreateFilletEdges(sol, edgeIdx,
                            edgeIdx.Select(_ => cd), edgeIdx.Select(_ => cd),
                            BlendType.Chamfer, rail, tol)
                        : null;
                    if (done != null && done.Length > 0) output.AddRange(done);
                    else output.Add(sol);
                }
                break;
            }

            // ---- joining and extruding
            case "join":
            {
                var made = Built(op, "of", doc);
                var madeCurves = made.OfType<Curve>().ToList();
                // Curves and breps from the same "of" are handled separately, and both can appear
                // in the output.
                if (madeCurves.Count > 0)
                {
                    var joined = Curve.JoinCurves(madeCurves, tol);
                    output.AddRange(joined != null && joined.Length > 0 ? joined : madeCurves.ToArray());
                }
                // Curves fail AsBrep, so this keeps only the surface-like results.
                var madeBreps = made.Select(Geo.AsBrep).Where(b => b != null).ToList();
                if (madeBreps.Count == 0) break;
                var sewn = Brep.JoinBreps(madeBreps, tol);
                foreach (var brep in sewn != null && sewn.Length > 0 ? sewn : madeBreps.ToArray())
                    output.Add(J.Bool(op, "cap", false) ? Tidy(brep, true, tol) : brep);
                break;
            }
            case "extrudeof":
            {
                var made = Built(op, "of", doc).OfType<Curve>().ToList();
                if (made.Count == 0) break;
                var d = J.Vec(op, "direction") ?? new Vector3d(0, 0, J.Num(op, "height", 10));
                // A zero-length direction, such as "height": 0, makes no extrusion.
                if (d.IsTiny()) break;
                var joined = Curve.JoinCurves(made, tol);
                foreach (var curve in joined != null && joined.Length > 0 ? joined : made.ToArray())
                {
                    var b = Surface.CreateExtrusion(curve, d)?.ToBrep();
                    // Only closed profiles can be capped; open ones stay open surfaces even when
                    // "cap" is true.
                    if (b != null) output.Add(Tidy(b, curve.IsClosed && J.Bool(op, "cap", true), tol));
                }
                break;
            }
            // "removeFaces" names the faces to open; without them "removeTop" opens the highest face.
            case "shell":
            {
                foreach (var solid in Solids(op, "of", doc))
                {
                    // The list is rebuilt per solid because TopFace picks a face index for that
                    // solid alone.
                    var remove = J.NumList(op, "removeFaces").Select(x => (int)x).ToList();
                    if (remove.Count == 0 && J.Bool(op, "removeTop", true)) remove.Add(TopFace(solid));
                    // Face indices are passed straight through; an index that does not fit the
                    // solid is left to CreateShell to reject.
                    var shells = Brep.CreateShell(solid, remove, J.Num(op, "thickness", 1), tol);
                    if (shells != null && shells.Length > 0) output.AddRange(shells);
                }
                break;
            }

            // ---- developable loft between two sections, with a rulings count
            case "devloft":
            {
                // Developable loft sections are always open curves.
                var a = Section(J.PtList(op, "a"), J.Bool(op, "smooth", true), false);
                var b = Section(J.PtList(op, "b"), J.Bool(op, "smooth", true), false);
                if (a == null || b == null) break;
                // "rulings" sets how many straight lines span between the two sections, with a
                // default of 20.
                var surfaces = Brep.CreateDevelopableLoft(a, b, false, false, J.Int(op, "rulings", 20));
                if (surfaces == null) break;
                output.AddRange(surfaces);
                break;
            }

            // ---- a patch fitted through curves and points
            case "patch":
            {
                var references = new List<GeometryBase>();
                foreach (var pts in J.PtLists(op, "curves"))
                    if (Section(pts, J.Bool(op, "smooth", true), J.Bool(op, "closedCurves", false)) is Curve cv)
                        references.Add(cv);
                foreach (var p in J.PtList(op, "points"))
                    references.Add(new Point(p));
                if (references.Count == 0) break;
                // "u" and "v" set the patch's span counts, with a default of 10 each.
                var patched = Brep.CreatePatch(references, J.Int(op, "u", 10), J.Int(op, "v", 10), tol);
                if (patched == null) break;
                output.Add(patched);
                break;
            }

            // ---- cross sections of what was built
            case "contours":
            {
                foreach (var g in Built(op, "of", doc))
                    output.AddRange(Contours(g, op, tol));
                break;
            }
        }
        return output;
    }

    // ---------- helpers the shape ops share ----------

    // Built skeletons for one key of an op that takes an earlier result: a nested op object or
    // an array of them, re-built statelessly.
    private static List<GeometryBase> Built(JsonElement op, string key, RhinoDoc doc)
    {
        // Nested specs run back through MakeShapes, so any shape op can feed another. The op name
        // is lower-cased to match the case labels, and an empty name yields nothing.
        var built = new List<GeometryBase>();
        if (!J.TryProp(op, key, out var nested)) return built;
        IEnumerable<JsonElement> specs = nested.ValueKind == JsonValueKind.Array
            ? nested.EnumerateArray() : new[] { nested };
        foreach (var s in specs)
            if (s.ValueKind == JsonValueKind.Object)
                foreach (var g in Exercise.MakeShapes((J.Str(s, "op", "") ?? "").ToLowerInvariant(), s, doc))
                    built.Add(g);
        return built;
    }

    // The breps built under one key (extrusions converted with caps), each normalized by Ready.
    private static List<Brep> Solids(JsonElement op, string key, RhinoDoc doc)
        => Built(op, key, doc)
            .Select(g => g is Extrusion e ? e.ToBrep(true) : Geo.AsBrep(g))
            .Where(b => b != null)
            .Select(Ready).ToList();

    // Normalize a finished solid: split kinked faces, and flip it if it faces inward.
    private static Brep Ready(Brep b)
    {
        // Both steps are best-effort; if either throws, the brep is returned as it was.
        try { b.Faces.SplitKinkyFaces(RhinoMath.ToRadians(1), true); } catch { }
        try { if (b.IsSolid && b.SolidOrientation == BrepSolidOrientation.Inward) b.Flip(); } catch { }
        return b;
    }

    // Clean up a drawn brep: split kinked faces, join naked edges, optionally cap planar holes,
    // and face a solid outward.
    private static Brep Tidy(Brep b, bool cap, double tol)
    {
        // Kinked faces are split first so that the naked-edge join and capping work on smooth
        // faces.
        try { b.Faces.SplitKinkyFaces(RhinoMath.ToRadians(1), true); } catch { }
        try { if (!b.IsSolid) b.JoinNakedEdges(tol); } catch { }
        // A brep that is already solid is never re-capped.
        if (cap && !b.IsSolid)
        {
            Brep capped = null;
            try { capped = b.CapPlanarHoles(tol); } catch { }
            // When CapPlanarHoles leaves it open, planar loops get capped from their own curves instead.
            if ((capped == null || !capped.IsSolid) && CapLoops(b, tol) is Brep loopCapped)
                capped = loopCapped;
            if (capped != null) b = capped;
        }
        // Orientation is checked last because capping can produce an inward-facing solid.
        try { if (b.IsSolid && b.SolidOrientation == BrepSolidOrientation.Inward) b.Flip(); }
        catch { }
        return b;
    }

    // Fallback cap for what Rhino's CapPlanarHoles leaves open: the naked edges are joined into
    // loops, each loop gets a planar patch, and everything is joined back into one solid. Null
    // when a loop can't be closed or capped, or the join isn't a single solid.
    private static Brep CapLoops(Brep b, double tol)
    {
        try
        {
            // Naked edges are the open boundary; a brep with none has nothing to cap.
            var holes = b.DuplicateNakedEdgeCurves(true, false);
            if (holes == null || holes.Length == 0) return null;
            // Ten times the tolerance bridges small gaps between naked edges so each hole joins
            // into one loop.
            var loops = Curve.JoinCurves(holes, tol * 10);
            if (loops == null || loops.Length == 0) return null;
            // The brep is duplicated so a failed attempt leaves the caller's brep untouched.
            var parts = new List<Brep> { b.DuplicateBrep() };
            foreach (var loop in loops)
            {
                // A single loop that can't be closed abandons the whole cap, so a partly capped
                // result is never returned.
                if (!loop.IsClosed && !loop.MakeClosed(tol * 10)) return null;
                var caps = Brep.CreatePlanarBreps(loop, tol * 10);
                if (caps == null || caps.Length == 0) return null;
                parts.AddRange(caps);
            }
            var joined = Brep.JoinBreps(parts, tol * 10);
            // Anything other than exactly one solid counts as failure.
            return joined != null && joined.Length == 1 && joined[0].IsSolid ? joined[0] : null;
        }
        catch { return null; }
    }

    // Edge selection for fillet/chamfer macros: {"edges":[int,...]} indices, or a named group.
    // "top" is every edge lying at the highest z, "vertical" the edges running straight along z.
    private static List<int> EdgePick(Brep b, JsonElement op)
    {
        var list = new List<int>();
        // An explicit index array wins over any named mode. Out-of-range and non-integer entries
        // are dropped, so the list can end up empty.
        if (J.TryProp(op, "edges", out var sel) && sel.ValueKind == JsonValueKind.Array)
        {
            foreach (var x in sel.EnumerateArray())
                if (x.ValueKind == JsonValueKind.Number && x.TryGetInt32(out var i) && i >= 0 && i < b.Edges.Count)
                    list.Add(i);
            return list;
        }
        // Unknown mode names match no edge and give an empty list.
        string mode = J.Str(op, "edges", "all").ToLowerInvariant();
        var bb = b.GetBoundingBox(true);
        // The tolerance scales with the part. A box with a 100-unit diagonal gets 1e-4, while tiny
        // parts keep a floor of 1e-6.
        double topZ = bb.Max.Z, eps = Math.Max(1e-6, bb.Diagonal.Length * 1e-6);
        for (int i = 0; i < b.Edges.Count; i++)
        {
            var e = b.Edges[i];
            var a = e.PointAtStart; var c = e.PointAtEnd;
            // Only the end points are tested, so a curved edge with both ends at the top counts as
            // top.
            bool onTop = Math.Abs(a.Z - topZ) < eps && Math.Abs(c.Z - topZ) < eps;
            // Vertical means the ends share x and y within the tolerance and differ in z.
            bool vertical = Math.Abs(a.X - c.X) < eps && Math.Abs(a.Y - c.Y) < eps && Math.Abs(a.Z - c.Z) > eps;
            if (mode == "all" || (mode == "top" && onTop) || (mode == "vertical" && vertical))
                list.Add(i);
        }
        return list;
    }

    /// <summary>The face to remove for an opening: the one with the highest center (Top reads as +Z).</summary>
    private static int TopFace(Brep b)
    {
        // A brep with no faces still returns 0.
        int best = 0; double bestZ = double.MinValue;
        for (int i = 0; i < b.Faces.Count; i++)
        {
            double z = b.Faces[i].GetBoundingBox(true).Center.Z;
            // Strictly greater, so among faces at the same height the first one wins.
            if (z > bestZ) { bestZ = z; best = i; }
        }
        return best;
    }

    /// <summary>
    /// Cross sections of whatever was built: the op's "planes" list (origin/normal objects), else
    /// cuts across the build's own bounding box along an axis at the given spacing, from "from" or
    /// the first spacing multiple at or above the bottom. Contours come from CreateContourCurves
    /// (mesh or brep) and are joined, with nearly closed ones closed.
    /// </summary>
    private static List<GeometryBase> Contours(GeometryBase g, JsonElement op, double tol)
    {
        // Caps the cut count, so for example a spacing of 1e-6 over a 100-unit part stops at 500
        // planes.
        const int maxCuts = 500;   // guards against runaway spacing, not a tunable

        var output = new List<GeometryBase>();
        var planes = new List<Plane>();
        foreach (var p in J.Arr(op, "planes"))
            planes.Add(new Plane(J.Pt(p, "origin") ?? Point3d.Origin, J.Vec(p, "normal") ?? Vector3d.ZAxis));
        if (planes.Count == 0)
        {
            var bb = g.GetBoundingBox(true);
            string axis = J.Str(op, "axis", "z").ToLowerInvariant();
            Vector3d normal = axis == "x" ? Vector3d.XAxis : axis == "y" ? Vector3d.YAxis : Vector3d.ZAxis;
            double lo = axis == "x" ? bb.Min.X : axis == "y" ? bb.Min.Y : bb.Min.Z;
            double hi = axis == "x" ? bb.Max.X : axis == "y" ? bb.Max.Y : bb.Max.Z;
            double spacing = J.Num(op, "spacing", 1);
            // A spacing of zero or less yields no contours at all.
            if (spacing <= 0) return output;
            // Cuts snap to multiples of the spacing. With a bottom of 2.3 and a spacing of 1, the
            // first cut is at 3.
            double at = J.NumOpt(op, "from") ?? (Math.Ceiling(lo / spacing) * spacing);
            while (at <= hi + 1e-9 && planes.Count < maxCuts)
            {
                // A "from" below the bottom is stepped up without adding planes that miss the
                // object.
                if (at >= lo - 1e-9)
                    planes.Add(new Plane(new Point3d(axis == "x" ? at : 0, axis == "y" ? at : 0, axis != "x" && axis != "y" ? at : 0), normal));
                at += spacing;
            }
        }
        foreach (var pl in planes)
        {
            Curve[] cuts = null;
            if (g is Mesh mesh)
                cuts = Mesh.CreateContourCurves(mesh, pl);
            else if (Geo.AsBrep(g) is Brep b)
                cuts = Brep.CreateContourCurves(b, pl);
            if (cuts == null) continue;
            // A failed join keeps the raw cut pieces.
            var joined = Curve.JoinCurves(cuts, tol) ?? cuts;
            // Ends within ten times the tolerance are closed: a planar cut of a solid is one ring.
            foreach (var curve in joined)
                if (!curve.IsClosed && curve.PointAtStart.DistanceTo(curve.PointAtEnd) <= tol * 10)
                    curve.MakeClosed(tol * 10);
            output.AddRange(joined);
        }
        return output;
    }

    // A curve for a point list: closed curves get their ends welded (a "closed" section that
    // isn't is a fit engine's kink magnet), smooth interpolates.
    private static Curve Section(List<Point3d> sec, bool smooth, bool closed)
    {
        // A single point or an empty list yields no curve.
        if (sec.Count < 2) return null;
        var pts = new List<Point3d>(sec);
        // Closing needs at least three points; with two, a closed request just gives the open
        // segment.
        if (closed && pts.Count > 2 && pts[0].DistanceTo(pts[pts.Count - 1]) > 1e-9)
            pts.Add(pts[0]);
        // Two points are always a straight segment, even when smooth is requested.
        if (smooth && pts.Count > 2)
        {
            if (!closed) return Curve.CreateInterpolatedCurve(pts, 3);

            // Closed-smooth: periodic first, then periodic without the wrap point, and plain
            // chord interpolation the last resort.
            var cv = Curve.CreateInterpolatedCurve(pts, 3, CurveKnotStyle.ChordPeriodic);
            if (cv != null && cv.IsClosed) return cv;
            // The second try drops the repeated closing point, since a periodic fit may treat the
            // duplicate as an extra point.
            cv = Curve.CreateInterpolatedCurve(pts.Take(pts.Count - 1).ToList(), 3, CurveKnotStyle.ChordPeriodic);
            if (cv != null && cv.IsClosed) return cv;
            return Curve.CreateInterpolatedCurve(pts, 3, CurveKnotStyle.Chord);
        }
        return new PolylineCurve(pts);
    }

    /// <summary>
    /// A hatch pattern index by name: one already in the document, else a library default added
    /// to it (the named defaults, any other library pattern by name, Solid as the fallback);
    /// -1 on failure.
    /// </summary>
    private static int HatchPatternIndex(RhinoDoc doc, string name)
    {
        try
        {
            // A pattern already in the document wins, even over the library default of the same
            // name.
            var found = doc.HatchPatterns.FindName(name);
            if (found != null && !found.IsDeleted) return found.Index;
            var lib = (name ?? "").ToLowerInvariant() switch
            {
                "hatch1" => HatchPattern.Defaults.Hatch1,
                "hatch2" => HatchPattern.Defaults.Hatch2,
                "hatch3" => HatchPattern.Defaults.Hatch3,
                "grid" => HatchPattern.Defaults.Grid,
                "dash" => HatchPattern.Defaults.Dash,
                "plus" => HatchPattern.Defaults.Plus,
                "squares" => HatchPattern.Defaults.Squares,
                _ => LibraryPattern(name) ?? HatchPattern.Defaults.Solid,
            };
            // The library pattern may already be in the document under its own name, which can
            // differ from the requested name when the fallback applies, so it is reused rather
            // than added twice.
            var pattern = doc.HatchPatterns.FindName(lib.Name);
            if (pattern != null && !pattern.IsDeleted) return pattern.Index;
            return doc.HatchPatterns.Add(lib);
        }
        catch { return -1; }
    }

    /// <summary>A library default hatch pattern by name, looked up by reflection; null when unavailable.</summary>
    private static HatchPattern LibraryPattern(string name)
    {
        try
        {
            // The method is found at run time; when it is absent, the lookup returns null and the
            // caller falls back to Solid.
            var getDefaults = typeof(HatchPattern).GetMethod("GetDefaultHatchPatterns", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, Type.EmptyTypes, null);
            var all = getDefaults?.Invoke(null, null) as HatchPattern[];
            return all?.FirstOrDefault(h => h != null && string.Equals(h.Name, name, StringComparison.OrdinalIgnoreCase));
        }
        catch { return null; }
    }

    /// <summary>Division count at index i (at least 1), else a fallback.</summary>
    private static int Div(List<double> div, int i, int fallback)
        => i < div.Count ? Math.Max(1, (int)Math.Round(div[i])) : fallback;

    /// <summary>
    /// A mesh skeleton for a parameterized shape (box, sphere, cylinder, grid, surface, cage);
    /// null for an unknown shape or unusable input.
    /// </summary>
    private static Mesh BaseMesh(JsonElement op)
    {
        var div = J.NumList(op, "div");
        switch ((J.Str(op, "shape", "box") ?? "box").ToLowerInvariant())
        {
            case "box":
            {
                Point3d? min = J.Pt(op, "min"), max = J.Pt(op, "max");
                if (min == null || max == null) return null;
                // A box defaults to one division per side, giving six quads.
                return Mesh.CreateFromBox(new BoundingBox(min.Value, max.Value), Div(div, 0, 1), Div(div, 1, 1), Div(div, 2, 1));
            }
            case "sphere":
                return Mesh.CreateFromSphere(new Sphere(J.Pt(op, "center") ?? Point3d.Origin, J.Num(op, "radius", 10)),
                    Div(div, 0, 32), Div(div, 1, 16));
            case "cylinder":
            {
                var circle = new Circle(new Plane(J.Pt(op, "base") ?? Point3d.Origin, Vector3d.ZAxis), J.Num(op, "radius", 10));
                bool cap = J.Bool(op, "cap", true);
                // The argument order is swapped here: div[0] is the count around (default 24) and
                // div[1] the count along the height (default 4).
                return Mesh.CreateFromCylinder(new Cylinder(circle, J.Num(op, "height", 20)), Div(div, 1, 4), Div(div, 0, 24), cap, cap);
            }
            case "grid":
                return GridMesh(op, div);
            case "surface":
            {
                var pts = J.PtList(op, "points");
                int u = J.Int(op, "u", 0), v = J.Int(op, "v", 0);
                // The point count must equal u*v exactly, or no surface is made.
                if (u < 2 || v < 2 || pts.Count != u * v) return null;
                // The degree is capped by the point count, so u=2 gives a linear direction and
                // u>=4 gives a cubic one.
                var surface = NurbsSurface.CreateFromPoints(pts, u, v, Math.Min(3, u - 1), Math.Min(3, v - 1));
                if (surface == null) return null;
                return SampleSurface(surface, Div(div, 0, 24), Div(div, 1, 24));
            }
            case "cage":
            {
                var verts = J.PtList(op, "vertices");
                if (verts.Count < 3) return null;
                var m = new Mesh();
                foreach (var p in verts) m.Vertices.Add(p);
                foreach (var face in J.Arr(op, "faces"))
                {
                    var idx = new List<int>();
                    if (face.ValueKind == JsonValueKind.Array)
                        foreach (var x in face.EnumerateArray())
                            if (x.ValueKind == JsonValueKind.Number && x.TryGetInt32(out var i) && i >= 0 && i < verts.Count)
                                idx.Add(i);
                    // Faces with other than three or four valid indices are skipped, so bad
                    // indices only drop that face.
                    if (idx.Count == 3) m.Faces.AddFace(idx[0], idx[1], idx[2]);
                    else if (idx.Count == 4) m.Faces.AddFace(idx[0], idx[1], idx[2], idx[3]);
                }
                // Listed vertices with no valid face give null, not an empty mesh.
                return m.Faces.Count > 0 ? m : null;
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// Turn a closed mesh outward: unify its normals unless it is manifold and oriented, then
    /// flip it if its signed volume is still negative.
    /// </summary>
    private static void FaceOutwards(Mesh m)
    {
        try
        {
            // Open meshes are skipped because signed volume only means something for a closed
            // mesh.
            if (!m.IsClosed) return;
            if (!m.IsManifold(true, out var oriented, out _) || !oriented) m.UnifyNormals();
            // A negative volume after unifying means every face points in, so the whole mesh is
            // flipped.
            if (Geo.SignedVolume(m) < 0) m.Flip(true, true, true);
        }
        catch { }
    }

    private static Mesh GridMesh(JsonElement op, List<double> div)
    {
        Point3d corner = J.Pt(op, "corner") ?? Point3d.Origin;
        var size = J.NumList(op, "size");
        // A missing y size copies x, so "size":[50] gives a 50x50 square.
        double sx = size.Count > 0 ? size[0] : 100, sy = size.Count > 1 ? size[1] : sx;
        int nx = Div(div, 0, 10), ny = Div(div, 1, 10);
        var heights = J.NumList(op, "heights");   // row-major, rows of nx+1
        double wave = J.Num(op, "wave", 0);
        var m = new Mesh();
        // Vertices run row by row, with nx+1 per row, so vertex (i,j) has index j*(nx+1)+i.
        for (int j = 0; j <= ny; j++)
            for (int i = 0; i <= nx; i++)
            {
                int k = j * (nx + 1) + i;
                double z = k < heights.Count ? heights[k]
                    : wave * Math.Sin(Math.PI * i / nx) * Math.Cos(Math.PI * j / ny);
                m.Vertices.Add(corner.X + sx * i / nx, corner.Y + sy * j / ny, corner.Z + z);
            }
        for (int j = 0; j < ny; j++)
            for (int i = 0; i < nx; i++)
            {
                int k = j * (nx + 1) + i;
                // For nx=2, k=0 gives the quad 0,1,4,3, ordered counter-clockwise seen from +Z.
                m.Faces.AddFace(k, k + 1, k + nx + 2, k + nx + 1);
            }
        return m;
    }

    /// <summary>Uniform quad grid of points sampled over a surface's domain.</summary>
    private static Mesh SampleSurface(Surface s, int nu, int nv)
    {
        var d0 = s.Domain(0); var d1 = s.Domain(1);
        var m = new Mesh();
        for (int j = 0; j <= nv; j++)
            for (int i = 0; i <= nu; i++)
                m.Vertices.Add(s.PointAt(d0.ParameterAt((double)i / nu), d1.ParameterAt((double)j / nv)));
        for (int j = 0; j < nv; j++)
            for (int i = 0; i < nu; i++)
            {
                int k = j * (nu + 1) + i;
                m.Faces.AddFace(k, k + 1, k + nu + 1 + 1, k + nu + 1);
            }
        return m;
    }

    /// <summary>"stretch": per-axis scale factors about the bounding-box center; changes the size, never the topology.</summary>
    private static void Stretch(Mesh m, JsonElement op)
    {
        if (!J.TryProp(op, "stretch", out var p) || !J.TryPoint(p, out var s)) return;
        // Any zero or negative factor cancels the whole stretch, so the mesh never collapses or
        // mirrors.
        if (s.X <= 0 || s.Y <= 0 || s.Z <= 0) return;
        var c = m.GetBoundingBox(true).Center;
        // Scaling about the center keeps the mesh in place, so a 2x stretch grows it equally on
        // both sides.
        m.Transform(Transform.Scale(new Plane(c, Vector3d.ZAxis), s.X, s.Y, s.Z));
    }

    /// <summary>
    /// "noise": smooth displacement of every vertex along its normal (+/-noise, built from sine
    /// terms scaled by noiseSize and shifted by seed).
    /// </summary>
    private static void Bumps(Mesh m, JsonElement op)
    {
        double amp = J.Num(op, "noise", 0);
        if (amp <= 0) return;
        int seed = J.Int(op, "seed", 1);
        // Normals are computed first because each vertex moves along its own normal.
        m.Normals.ComputeNormals();
        var bb = m.GetBoundingBox(true);
        // The default wavelength is a quarter of the bounding-box diagonal, so the bumps scale
        // with the part.
        double size = J.Num(op, "noiseSize", Math.Max(1e-6, bb.Diagonal.Length / 4));
        double ph1 = seed * 1.31, ph2 = seed * 2.17, ph3 = seed * 0.73, ph4 = seed * 3.11;
        for (int i = 0; i < m.Vertices.Count; i++)
        {
            var v = m.Vertices.Point3dAt(i);
            double px = 2 * Math.PI * v.X / size, py = 2 * Math.PI * v.Y / size, pz = 2 * Math.PI * v.Z / size;
            // The weights 0.5, 0.3 and 0.2 sum to 1, so f stays within +/-1 and no vertex moves
            // further than "noise".
            double f = 0.5 * Math.Sin(px + ph1) * Math.Cos(py + ph2) + 0.3 * Math.Sin(1.7 * pz + ph3)
                + 0.2 * Math.Cos(2.3 * (px + py + pz) + ph4);
            var n = (Vector3d)m.Normals[i];
            m.Vertices.SetVertex(i, v + n * (amp * f));
        }
    }

    /// <summary>Deterministic [0,1) value keyed by an integer and a seed -- the damage placer.</summary>
    private static double Hash(int k, int seed)
    {
        // Takes the fractional part of a large sine. The same k and seed always give the same
        // value, so damage is reproducible.
        double x = Math.Sin(k * 12.9898 + seed * 78.233) * 43758.5453;
        return x - Math.Floor(x);
    }

    /// <summary>A hole's one-ring patch is the seed face plus its connected neighbors.</summary>
    private static HashSet<int> Patch(Mesh m, int face)
    {
        var s = new HashSet<int> { face };
        try
        {
            foreach (int v in m.TopologyVertices.IndicesFromFace(face))
                foreach (int f in m.TopologyVertices.ConnectedFaces(v)) s.Add(f);
        }
        catch { }
        return s;
    }

    /// <summary>
    /// "holes"/"flipped": damage a closed mesh so inspection can find it. Holes are patches of
    /// faces removed, leaving naked edges; flipped faces are rewound, reversing just those faces'
    /// normals. Patches are picked so that their grown neighborhoods don't overlap.
    /// </summary>
    private static void Damage(Mesh m, JsonElement op)
    {
        int holes = J.Int(op, "holes", 0), flipped = J.Int(op, "flipped", 0);
        if (holes <= 0 && flipped <= 0) return;
        int seed = J.Int(op, "seed", 1), faceCount = m.Faces.Count;
        // Meshes with fewer than 20 faces are left undamaged.
        if (faceCount < 20) return;                // too few faces for disjoint one-rings
        var used = new HashSet<int>();
        var holeSel = new List<HashSet<int>>();
        var flipSel = new List<HashSet<int>>();
        // At most 200 attempts are made, so the loop ends even when the requested holes can't all
        // fit. The counter starts at 1 because it is incremented in the condition.
        for (int i = 0; (holeSel.Count < holes || flipSel.Count < flipped) && i++ < 200; )
        {
            // The Min keeps the index in range even if the hash reaches 1.
            int f0 = Math.Min(faceCount - 1, (int)(Hash(i, seed) * faceCount));
            var pat = Patch(m, f0);
            // Reserving the neighbors of the patch too leaves at least a ring of intact faces
            // between any two damaged patches.
            var grownPatch = new HashSet<int>(pat.SelectMany(f => Patch(m, f)));
            if (grownPatch.Overlaps(used)) continue;
            used.UnionWith(grownPatch);
            // Holes are filled first; only after that do patches go to the flip list.
            if (holeSel.Count < holes) holeSel.Add(pat); else flipSel.Add(pat);
        }
        foreach (var pat in flipSel)
            foreach (int f in pat)
            {
                var fc = m.Faces[f];
                // Swapping the order of the face's corners reverses its winding, and so its
                // normal, without moving any vertex.
                m.Faces.SetFace(f, fc.IsQuad ? new MeshFace(fc.A, fc.D, fc.C, fc.B) : new MeshFace(fc.A, fc.C, fc.B));
            }
        var del = holeSel.SelectMany(p => p).Distinct().ToList();
        // Faces are deleted last so the face indices used for flipping stay valid.
        if (del.Count > 0) m.Faces.DeleteFaces(del, true);
    }

    /// <summary>
    /// Grid points for "points": count x count points at a spacing from a corner, with optional
    /// per-point z values (row-major) and a seeded hash "jitter" in x and y.
    /// </summary>
    private static List<Point3d> GridPoints(JsonElement g)
    {
        var pts = new List<Point3d>();
        Point3d corner = J.Pt(g, "corner") ?? Point3d.Origin;
        var spacing = J.NumList(g, "spacing");
        var count = J.NumList(g, "count");
        var z = J.NumList(g, "z");
        // A missing y spacing copies x, and likewise for the count below.
        double dx = spacing.Count > 0 ? spacing[0] : 10, dy = spacing.Count > 1 ? spacing[1] : dx;
        int nx = count.Count > 0 ? (int)count[0] : 10, ny = count.Count > 1 ? (int)count[1] : nx;
        double jitter = J.Num(g, "jitter", 0);
        int seed = J.Int(g, "seed", 1);
        for (int row = 0; row < ny; row++)
        {
            for (int col = 0; col < nx; col++)
            {
                int k = row * nx + col;
                // The keys 2k and 2k+1 give independent x and y offsets, each within +/- jitter/2.
                double jx = jitter * (Hash(2 * k, seed) - 0.5), jy = jitter * (Hash(2 * k + 1, seed) - 0.5);
                pts.Add(new Point3d(corner.X + col * dx + jx, corner.Y + row * dy + jy,
                    corner.Z + (k < z.Count ? z[k] : 0)));
            }
        }
        return pts;
    }
}
