/*
 * Checks one Rhino object against a JSON "where" object and says in one clause why it fails. Match
 * reads a tolerance, then runs its tests in a fixed order: exercise tag, layer and space, then
 * closedness, curve measurements, bounding box, volume and surface shape, then text, dimension,
 * material, grips and selection. It then hands the same tolerance and kind name to MatchMore for
 * the remaining tests. The first failing test stops the walk and fills the out string through
 * Miss. A field that is absent from the JSON skips its test, so an empty where object matches
 * anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace LearnRhino9;

/// <summary>
/// <para>
/// Tests for <i>one object</i>: <c>type</c> alone cannot say <i>"a closed curve 20 long that runs from (0,0) to (5,0) and nothing else"</i>.
/// </para><para>
/// Every listed field of a <c>where</c> object must hold.
/// </para>
/// </summary>
internal static class Where
{
  /// <summary>
  /// <c>true</c> when the object satisfies everything. On <c>false</c>, <paramref name="why"/> holds one plain clause for the confirmation line,
  /// so a miss names the <i>thing</i> rather than the type: <i>not a closed curve</i>, not <i>not a curve</i>.
  /// </summary>
  /// <remarks>The order is worth keeping: context and kind first, so "that's a surface" beats "different from your box" when the student drew the wrong thing.</remarks>
  public static bool Match(RhinoObject o, JsonElement w, CheckContext ctx, out string? why)
  {
    // Stays null on success; every failing branch replaces it through Miss before returning false.
    why = null;
    // The default tolerance is the context tolerance but never below 0.01, so a document tolerance
    // of 0.001 still allows 0.01 here. An explicit "tol" field replaces it, and every later test
    // that uses tol shares it, including those in MatchMore.
    double tol = J.Num(w, "tol", Math.Max(ctx.Tol, 0.01));
    GeometryBase g = o.Geometry;
    Curve? crv = g as Curve;
    // Read once so each miss message can name what the student actually drew.
    string kind = Geo.KindName(o);

    // Runs before every geometric test, so an object from outside the exercise is rejected as
    // such, not for its shape.
    if (J.Str(w, "tag") is string tag && !ctx.Tagged(o, tag))
      return Miss(out why, "a " + kind + " that isn't from the exercise");

    // Layer, and which space the object lives in.
    string? layer = J.Str(w, "layer");
    // The layer path is looked up again for the message only on failure.
    if (layer != null && !Geo.LayerMatches(Geo.LayerPath(ctx.Doc, o), layer))
      return Miss(out why, "a " + kind + " on layer " + Geo.LayerPath(ctx.Doc, o) + ", not " + layer);

    // Unlike "layer", this accepts any layer below the named one, as LayerUnder decides.
    string? under = J.Str(w, "layerUnder");
    if (under != null && !Geo.LayerUnder(Geo.LayerPath(ctx.Doc, o), under))
      return Miss(out why, "a " + kind + " on layer " + Geo.LayerPath(ctx.Doc, o) + ", not under " + under);

    string? space = J.Str(w, "space");
    if (space != null)
    {
      // Any "space" value other than "page", in any letter case, means the model, so wantsPage is
      // false for it.
      bool onPage = o.Attributes.Space == ActiveSpace.PageSpace;
      bool wantsPage = string.Equals(space, "page", StringComparison.OrdinalIgnoreCase);
      if (onPage != wantsPage)
        return Miss(out why, "a " + kind + (onPage ? " on a layout" : " in the model, not on the layout"));
    }

    // Closed curves, closed solids.
    if (J.BoolOpt(w, "closed") is bool cls)
    {
      // A curve is closed by its own flag; any other geometry counts as closed only when it is a
      // solid.
      bool got = crv != null ? crv.IsClosed : Geo.IsSolid(g);
      if (got != cls)
        return Miss(out why, "a " + kind + " that is " + (got ? "closed" : "open"));
    }
    // Tests solidity on every kind of geometry, curve or not, independently of "closed".
    if (J.BoolOpt(w, "solid") is bool solid && Geo.IsSolid(g) != solid)
      return Miss(out why, "a " + kind + (solid ? " that is open (not a solid)" : " that is a closed solid"));

    // Curves: measurements, rather than the bare "Line" the type test can see.
    if (crv != null)
    {
      // Every test from here to the end of this block needs a curve, so a non-curve skips all of
      // them silently.
      if (J.BoolOpt(w, "planar") is bool planar && crv.IsPlanar(tol) != planar)
        return Miss(out why, planar ? "a curve that is not flat" : "a curve that is flat");
      if (J.NumOpt(w, "length") is double len)
      {
        double got = crv.GetLength();
        // The allowance is the larger of tol and len times relTol, where relTol defaults to zero.
        // Example: len 100, relTol 0.01, tol 0.01 gives an allowance of 1, so a length of 100.8
        // passes.
        if (Math.Abs(got - len) > Math.Max(tol, len * J.Num(w, "relTol", 0d)))
          return Miss(out why, "a curve " + J.Fmt(got) + " long (want " + J.Fmt(len) + ")");
      }
      if (J.NumOpt(w, "minLength") is double minLen && crv.GetLength() < minLen)
        return Miss(out why, "a curve only " + J.Fmt(crv.GetLength()) + " long");
      if (J.NumOpt(w, "maxLength") is double maxLen && crv.GetLength() > maxLen)
        return Miss(out why, "a curve " + J.Fmt(crv.GetLength()) + " long (too long)");
      // An "ends" value that is not an array is ignored.
      if (J.TryProp(w, "ends", out JsonElement pair) && pair.ValueKind == JsonValueKind.Array)
      {
        var want = new List<Point3d>();
        // Entries that don't read as points are dropped, so the pair test below runs only when
        // exactly two points survive.
        foreach (JsonElement p in pair.EnumerateArray()) if (J.TryPoint(p, out Point3d q)) want.Add(q);
        if (want.Count == 2 && !Geo.EndsMatch(crv, want[0], want[1], tol))
          return Miss(out why, "a curve from " + J.Fmt(crv.PointAtStart) + " to " + J.Fmt(crv.PointAtEnd) + " (want " + J.Fmt(want[0]) + " to " + J.Fmt(want[1]) + ")");
      }
      // The curve must come within tol of the point somewhere along its length. If ClosestPoint
      // fails, that also counts as a miss.
      if (J.Pt(w, "passesThrough") is Point3d through)
        if (!crv.ClosestPoint(through, out double t) || crv.PointAt(t).DistanceTo(through) > tol)
          return Miss(out why, "a curve that doesn't pass through " + J.Fmt(through));
      // Unlike passesThrough, this asks only about the start or end of the curve.
      if (J.Pt(w, "touches") is Point3d near && !Geo.Touches(crv, near, tol))
        return Miss(out why, "a curve that doesn't start or end at " + J.Fmt(near));
      if (J.Has(w, "vertices"))
      {
        // Corners returns null for a curve that isn't a polyline, and the message below reports
        // that case separately.
        List<Point3d> want = J.PtList(w, "vertices");
        List<Point3d>? have = Geo.Corners(crv, tol);
        if (!Geo.SetMatch(have, want, tol))
          return Miss(out why, have == null ? "a curve that isn't a polyline"
                                            : "a polyline with corners " + string.Join("  ", have.Select(J.Fmt)));
      }
      // Segments is called again inside the message, so the count it reports is the same one that
      // failed.
      if (J.IntOpt(w, "segments") is int segsExact && Geo.Segments(crv, tol) != segsExact)
        return Miss(out why, "a curve with " + Geo.Segments(crv, tol) + " segments (want " + segsExact + ")");
      if (J.IntOpt(w, "minSegments") is int segsMin && Geo.Segments(crv, tol) < segsMin)
        return Miss(out why, "a curve with only " + Geo.Segments(crv, tol) + " segments");
      // Radius and centre share one fitting step, so a shape is fitted once even when both fields
      // are given.
      double? radius = J.NumOpt(w, "radius");
      Point3d? at = J.Pt(w, "center");
      if (radius != null || at != null)
      {
        double gotR; Point3d gotC;
        // Fitting tries circle, then arc, then ellipse, then gives up. An ellipse has no single
        // radius, so it and the bounding-box fallback set gotR to NaN. The centre test still works
        // for any curve, but the radius test fails unless the curve is round.
        if (Geo.TryCircle(crv, Geo.Fit, out Circle cl)) { gotR = cl.Radius; gotC = cl.Center; }
        else if (Geo.TryArc(crv, Geo.Fit, out Arc a)) { gotR = a.Radius; gotC = a.Center; }
        else if (Geo.TryEllipse(crv, Geo.Fit, out Ellipse e)) { gotR = double.NaN; gotC = e.Plane.Origin; }
        else { gotR = double.NaN; gotC = crv.GetBoundingBox(true).Center; }
        if (radius is double r)
        {
          // NaN means the fit found no circle or arc. Otherwise SizeMixUp may add a note when the
          // radius is half or double the one wanted.
          if (double.IsNaN(gotR) || Math.Abs(gotR - r) > tol)
            return Miss(out why, double.IsNaN(gotR) ? "a curve that isn't round" : "radius " + J.Fmt(gotR) + " (want " + J.Fmt(r) + ")" + SizeMixUp(gotR, r, tol));
        }
        // at.Value is safe here because the null test is part of the same condition.
        if (at != null && gotC.DistanceTo(at.Value) > tol)
          return Miss(out why, "centre at " + J.Fmt(gotC) + " (want " + J.Fmt(at.Value) + ")");
      }
      if (J.TryProp(w, "ellipse", out JsonElement el))
      {
        // Without an ellipse fit there are no radii to compare, so this misses at once.
        if (!Geo.TryEllipse(crv, Geo.Fit, out Ellipse e))
          return Miss(out why, "a curve that isn't an ellipse");
        double r1 = J.Num(el, "r1"), r2 = J.Num(el, "r2");
        // Both sides are sorted into larger and smaller, so the order of r1 and r2 in the JSON
        // does not matter.
        double big = Math.Max(e.Radius1, e.Radius2), small = Math.Min(e.Radius1, e.Radius2);
        if (Math.Abs(big - Math.Max(r1, r2)) > tol || Math.Abs(small - Math.Min(r1, r2)) > tol)
          return Miss(out why, "an ellipse " + J.Fmt(big) + " by " + J.Fmt(small) + " (radii)");
        if (J.Pt(el, "center") is Point3d ec && e.Plane.Origin.DistanceTo(ec) > tol)
          return Miss(out why, "an ellipse centred at " + J.Fmt(e.Plane.Origin));
      }
      if (J.TryProp(w, "polygon", out JsonElement poly))
      {
        // Missing sides or radius fall back to whatever the J helpers return, and a missing centre
        // falls back to the world origin.
        int sides = J.Int(poly, "sides");
        Point3d pc = J.Pt(poly, "center") ?? Point3d.Origin;
        double pr = J.Num(poly, "radius");
        // A polygon is measured by where its corners sit, not by how long the segments are.
        List<Point3d>? pts = Geo.Corners(crv, tol);
        // The corner count must equal the side count exactly, and an open polyline never matches.
        if (pts == null || !crv.IsClosed || pts.Count != sides)
          return Miss(out why, "not a closed " + sides + "-sided polygon");
        // Either the corners or the middles of the sides lie on the circle.
        bool onCircle = pts.All(p => Math.Abs(p.DistanceTo(pc) - pr) <= tol);
        // Starts true and is switched off by any side whose midpoint is off the circle.
        bool onSides = true;
        // The modulo pairs the last corner with the first, so the closing side is tested too. For
        // a hexagon of radius 10, either every corner sits 10 from the centre or every side's
        // middle does.
        for (int i = 0; i < pts.Count; i++)
          if (Math.Abs((0.5 * (pts[i] + pts[(i + 1) % pts.Count])).DistanceTo(pc) - pr) > tol) onSides = false;
        // Either kind of fit is enough, so a polygon drawn by its corners and one drawn by its
        // sides both pass.
        if (!onCircle && !onSides)
          return Miss(out why, "a polygon that isn't radius " + J.Fmt(pr) + " about " + J.Fmt(pc));
      }
      // Degree and control points.
      if (J.IntOpt(w, "degree") is int wantDeg && crv.Degree != wantDeg)
        return Miss(out why, "a degree " + crv.Degree + " curve (want degree " + wantDeg + ")");
      // The control-point fields and "rational" share one NURBS conversion below.
      int? wantCps = J.IntOpt(w, "pointCount"), minCps = J.IntOpt(w, "minPointCount"), maxCps = J.IntOpt(w, "maxPointCount");
      bool? rational = J.BoolOpt(w, "rational");
      if (wantCps != null || minCps != null || maxCps != null || rational != null)
      {
        // A failed conversion leaves nc null, so every count test below sees 0 points.
        NurbsCurve? nc = crv.ToNurbsCurve();
        // With a null nc the count is 0; the rational test is then skipped rather than failed.
        int count = nc?.Points.Count ?? 0;
        if (wantCps is int exactCps && count != exactCps)
          return Miss(out why, "a curve with " + count + " control points (want " + exactCps + ")");
        if (minCps is int cMin && count < cMin)
          return Miss(out why, "a curve with only " + count + " control points");
        if (maxCps is int cMax && count > cMax)
          return Miss(out why, "a curve with " + count + " control points (want " + cMax + " or fewer)");
        // wantRat true with a non-rational curve is reported as weights still at 1.
        if (rational is bool wantRat && nc != null && nc.IsRational != wantRat)
          return Miss(out why, wantRat ? "all its weights are still 1" : "it has weighted points");
      }
      // Angle of a drawn line in plan.
      if (J.NumOpt(w, "angleXY") is double wantAngle)
      {
        // An angle is only measured on a straight line, so any other curve misses here first.
        if (!Geo.IsLine(crv, tol))
          return Miss(out why, "a curve that isn't a straight line");
        double got = Geo.AngleXY(crv);
        // angleTol defaults to 0.5 degrees here; the same key defaults to 2 degrees in the plane
        // test below.
        if (!Geo.AngleClose(got, wantAngle, J.Num(w, "angleTol", 0.5)))
          return Miss(out why, "a line at " + J.Fmt(got) + " degrees (want " + J.Fmt(wantAngle) + ")");
      }
      // A straight line along one of the world axes.
      if (J.Bool(w, "axisAligned"))
      {
        // The direction runs from the start point to the end point. It is only meaningful once
        // IsLine has passed.
        var dir = crv.PointAtEnd - crv.PointAtStart;
        // Each axis is checked with a 0.5 tolerance, so a line passes when it lies along X, Y or
        // Z.
        if (!Geo.IsLine(crv, tol) || (!Geo.Parallel(dir, Vector3d.XAxis, 0.5)
                                   && !Geo.Parallel(dir, Vector3d.YAxis, 0.5)
                                   && !Geo.Parallel(dir, Vector3d.ZAxis, 0.5)))
          return Miss(out why, "a line that isn't horizontal or vertical");
      }
      // Drawn on a plane facing the given direction.
      if (J.Vec(w, "normal") is Vector3d wantNormal)
      {
        // The curve must first have a plane within tol; a 3D curve misses here.
        if (!crv.TryGetPlane(out Plane pl, tol))
          return Miss(out why, "a curve that isn't flat");
        // This reads the same "angleTol" key as the angleXY test, but falls back to 2.0 when the
        // key is absent.
        if (!Geo.Parallel(pl.ZAxis, wantNormal, J.Num(w, "angleTol", 2.0)))
          return Miss(out why, "a curve drawn on a different plane");
      }
      // This is the reverse of "planar": nonPlanar true wants IsPlanar false, and so the miss
      // fires when the two are equal.
      if (J.BoolOpt(w, "nonPlanar") is bool nonFlat && crv.IsPlanar(tol) == nonFlat)
        return Miss(out why, nonFlat ? "a flat curve" : "a 3D curve");
    }

    // Size and position, by bounding box.
    if (J.Has(w, "bboxSize") || J.Has(w, "bboxCenter") || J.Has(w, "bboxSizeAnyOrder") || J.Has(w, "minZ") || J.Has(w, "maxZ")
        || J.Has(w, "minX") || J.Has(w, "maxX") || J.Has(w, "minY") || J.Has(w, "maxY"))
    {
      // The box is only computed when one of the nine fields above is present, and an object with
      // no box fails all of them.
      if (!Geo.TryBox(o, out BoundingBox box))
        return Miss(out why, "an object with no size");
      // Size is measured along the world axes, so a rotated box reads larger than its own sides.
      Vector3d size = box.Max - box.Min;
      // Each axis is compared separately within tol, so the order of the wanted sizes matters
      // here.
      if (J.Pt(w, "bboxSize") is Point3d wantSize
          && (Math.Abs(size.X - wantSize.X) > tol || Math.Abs(size.Y - wantSize.Y) > tol || Math.Abs(size.Z - wantSize.Z) > tol))
        return Miss(out why, "a " + kind + " sized " + J.Fmt(size.X) + " x " + J.Fmt(size.Y) + " x " + J.Fmt(size.Z));
      if (J.Pt(w, "bboxSizeAnyOrder") is Point3d anyOrder)
      {
        // Both triples are sorted so orientation doesn't matter. A box of 10 x 2 x 5 matches a
        // wanted 2 x 5 x 10.
        double[] haveSize = { size.X, size.Y, size.Z };
        double[] wantSizes = { anyOrder.X, anyOrder.Y, anyOrder.Z };
        Array.Sort(haveSize);
        Array.Sort(wantSizes);
        if (Math.Abs(haveSize[0] - wantSizes[0]) > tol || Math.Abs(haveSize[1] - wantSizes[1]) > tol || Math.Abs(haveSize[2] - wantSizes[2]) > tol)
          return Miss(out why, "a " + kind + " sized " + J.Fmt(size.X) + " x " + J.Fmt(size.Y) + " x " + J.Fmt(size.Z));
      }
      // The box centre is compared as a distance, within tol.
      if (J.Pt(w, "bboxCenter") is Point3d wantCenter && box.Center.DistanceTo(wantCenter) > tol)
        return Miss(out why, "a " + kind + " centred at " + J.Fmt(box.Center));
      // Each limit allows tol of slack. With minZ 0 and tol 0.01, a box dipping to -0.005 still
      // passes.
      if (J.NumOpt(w, "minZ") is double minZ && box.Min.Z < minZ - tol)
        return Miss(out why, "a " + kind + " that dips below z=" + J.Fmt(minZ));
      if (J.NumOpt(w, "maxZ") is double maxZ && box.Max.Z > maxZ + tol)
        return Miss(out why, "a " + kind + " that rises above z=" + J.Fmt(maxZ));
      if (J.NumOpt(w, "minX") is double minX && box.Min.X < minX - tol)
        return Miss(out why, "a " + kind + " that reaches past x=" + J.Fmt(minX));
      if (J.NumOpt(w, "maxX") is double maxX && box.Max.X > maxX + tol)
        return Miss(out why, "a " + kind + " that reaches past x=" + J.Fmt(maxX));
      if (J.NumOpt(w, "minY") is double minY && box.Min.Y < minY - tol)
        return Miss(out why, "a " + kind + " that reaches past y=" + J.Fmt(minY));
      if (J.NumOpt(w, "maxY") is double maxY && box.Max.Y > maxY + tol)
        return Miss(out why, "a " + kind + " that reaches past y=" + J.Fmt(maxY));
    }

    // Volume. Open or flat geometry has none, and a NaN must read as a reason, not as a different shape.
    double? volume = J.NumOpt(w, "volume"), volMin = J.NumOpt(w, "minVolume"), volMax = J.NumOpt(w, "maxVolume");
    // One volume measurement serves all three fields.
    if (volume != null || volMin != null || volMax != null)
    {
      // NaN marks geometry with no volume, and it is caught before any comparison can run.
      double got = Geo.VolumeOf(o);
      if (double.IsNaN(got)) return Miss(out why, "a " + kind + " that isn't a closed solid");
      // The allowance is the larger of tol and v times volTol, which defaults to 1 percent.
      // Example: v 1000 allows 10.
      if (volume is double v && Math.Abs(got - v) > Math.Max(tol, v * J.Num(w, "volTol", 0.01)))
        return Miss(out why, "a solid with volume " + J.Fmt(got) + " (want " + J.Fmt(v) + ")");
      // minVolume and maxVolume have no tolerance: they are hard limits.
      if (volMin is double lo && got < lo) return Miss(out why, "a solid with volume " + J.Fmt(got) + " (too small)");
      if (volMax is double hi && got > hi) return Miss(out why, "a solid with volume " + J.Fmt(got) + " (too big)");
    }

    // FaceCount is called again for the message, so it shows the count that failed.
    if (J.IntOpt(w, "minFaces") is int minFaces && Geo.FaceCount(g) < minFaces)
      return Miss(out why, "a " + kind + " with " + Geo.FaceCount(g) + " faces");

    // A surface's shape.
    if (J.Has(w, "degreeU") || J.Has(w, "degreeV") || J.Has(w, "pointCountU") || J.Has(w, "pointCountV"))
    {
      // Only the first surface Geo returns is measured, and degree and point counts come from its
      // NURBS form.
      NurbsSurface? ns = Geo.FirstSurface(g);
      if (ns == null) return Miss(out why, "a " + kind + " with no surface to measure");
      int du = ns.Degree(0), dv = ns.Degree(1);
      int pu = ns.Points.CountU, pv = ns.Points.CountV;
      int? wantDegU = J.IntOpt(w, "degreeU"), wantDegV = J.IntOpt(w, "degreeV");
      int? wantPtsU = J.IntOpt(w, "pointCountU"), wantPtsV = J.IntOpt(w, "pointCountV");
      // Defaults to true, so a surface whose U and V are swapped is also accepted.
      bool either = J.Bool(w, "eitherDirection", true);
      // Each wanted field that is null is ignored, and every other field must match in the
      // surface's own U and V order.
      bool direct = (wantDegU == null || du == wantDegU) && (wantDegV == null || dv == wantDegV)
                 && (wantPtsU == null || pu == wantPtsU) && (wantPtsV == null || pv == wantPtsV);
      // Here U and V are swapped. Wanting degreeU 3 and degreeV 1 accepts a surface with degree 1
      // in U and 3 in V.
      bool transposed = either && (wantDegU == null || dv == wantDegU) && (wantDegV == null || du == wantDegV)
                     && (wantPtsU == null || pv == wantPtsU) && (wantPtsV == null || pu == wantPtsV);
      if (!direct && !transposed)
        return Miss(out why, "a surface of degree " + du + "x" + dv + " with " + pu + "x" + pv + " points");
    }

    // Text the student typed, and what kind of dimension an object is.
    if (J.Str(w, "text") is string needle)
    {
      // Anything that isn't an annotation reads as empty text, so any non-empty needle misses.
      string have = (g as AnnotationBase)?.PlainText ?? "";
      // A case-insensitive substring, so "Plan" finds "Ground plan A".
      if (have.IndexOf(needle, StringComparison.OrdinalIgnoreCase) < 0)
        return Miss(out why, "text reading \"" + have + "\"");
    }
    // A "dim" of "any" turns this test off.
    if (J.Str(w, "dim") is string wantDim && !string.Equals(wantDim, "any", StringComparison.OrdinalIgnoreCase))
    {
      // The result is empty when the object isn't an annotation.
      string haveDim = DimKind(g);
      // "Linear" accepts both rotated dimensions (reported as Linear) and aligned ones. Any other
      // wanted kind must match exactly, ignoring case.
      bool match = string.Equals(wantDim, "Linear", StringComparison.OrdinalIgnoreCase)
        ? haveDim == "Linear" || haveDim == "Aligned"
        : string.Equals(haveDim, wantDim, StringComparison.OrdinalIgnoreCase);
      // When haveDim is empty the message names the object's kind instead.
      if (!match)
        return Miss(out why, (haveDim.Length > 0 ? "a " + haveDim.ToLowerInvariant() + " dimension" : "a " + kind) + " instead of a " + wantDim.ToLowerInvariant() + " dimension");
    }
    // Material, grips and selection are all simple true/false comparisons that name the wrong
    // state.
    if (J.BoolOpt(w, "material") is bool wantMat && Geo.HasMaterial(o) != wantMat)
      return Miss(out why, wantMat ? "an object with no material assigned" : "an object that has a material");

    if (J.BoolOpt(w, "gripsOn") is bool wantGrips && o.GripsOn != wantGrips)
      return Miss(out why, wantGrips ? "control points are off" : "control points are still on");
    if (J.BoolOpt(w, "selected") is bool wantSel && Geo.IsSelected(o) != wantSel)
      return Miss(out why, wantSel ? "it isn't selected" : "it is selected");
    // Reached only when every test above has passed; MatchMore receives the same tolerance and
    // kind name.
    return MatchMore(o, w, ctx, tol, kind, out why);
  }

  /// <summary>
  /// The kind of a dimension, in the words a "dim" field uses; empty for anything that isn't an annotation.
  /// </summary>
  private static string DimKind(GeometryBase g)
  {
    // A non-annotation returns empty, which the "dim" test reads as no dimension at all.
    if (g is not AnnotationBase a) return "";
    switch (a.AnnotationType)
    {
      // Aligned keeps its own name, and the "dim" test treats it as Linear as well.
      case AnnotationType.Aligned:
        return "Aligned";
      // A rotated dimension is what a "dim" value of Linear names.
      case AnnotationType.Rotated:
        return "Linear";
      // Both angular forms are reported as one kind.
      case AnnotationType.Angular:
      case AnnotationType.Angular3pt:
        return "Angular";
      // Diameter and radius dimensions are both reported as Radial.
      case AnnotationType.Diameter:
      case AnnotationType.Radius:
        return "Radial";
      case AnnotationType.Ordinate:
        return "Ordinate";
      // Any other annotation type is reported by its enum name, so a "dim" value can still name it
      // exactly.
      default:
        return a.AnnotationType.ToString();
    }
  }

  /// <summary>
  /// The rest of the "where" vocabulary: edges, validity, pieces, area, centroid, wall thickness, holes,
  /// faces, meshes, SubD creases, annotations, hatches, linetypes, print widths, blocks, names and locks.
  /// </summary>
  private static bool MatchMore(RhinoObject o, JsonElement w, CheckContext ctx, double tol, string kind, out string? why)
  {
    // Same contract as Match: why stays null only when this method returns true.
    why = null;
    GeometryBase g = o.Geometry;

    // Naked edges: an object with none is watertight.
    if (J.IntOpt(w, "nakedEdges") is int wantNaked)
    {
      // A negative count means the object has no edges to count.
      int got = Geo.NakedEdgesOf(o);
      if (got < 0) return Miss(out why, "a " + kind + ", which has no edges to check");
      // This is an upper bound, not an exact count: wanting 0 accepts only watertight objects.
      if (got > wantNaked)
        return Miss(out why, "a " + kind + " with " + got + " naked " + (got == 1 ? "edge" : "edges") + " (open, so not watertight)");
    }

    // The wanted state is compared with Geo's answer, so false can also be asked for.
    if (J.BoolOpt(w, "valid") is bool wantValid && Geo.IsValidGeometry(g) != wantValid)
      return Miss(out why, wantValid ? "a " + kind + " that Rhino reports as bad (run Check on it)"
                                     : "a valid " + kind);

    // Edges joined with a large tolerance look closed while their gaps stay open.
    if (J.NumOpt(w, "maxEdgeTolerance") is double maxTol)
    {
      // The worst edge tolerance is taken from the object; NaN means there were no edges.
      double got = Geo.WorstEdgeToleranceOf(o);
      if (double.IsNaN(got)) return Miss(out why, "a " + kind + " with no edges to measure");
      if (got > maxTol)
        return Miss(out why, "a " + kind + " with an edge forced together over a " + J.Fmt(got) + " gap (rebuild it rather than JoinEdge)");
    }

    // Must match exactly.
    if (J.IntOpt(w, "pieces") is int wantPieces)
    {
      // The number of separate pieces the object falls into, as Geo counts them.
      int got = Geo.PiecesOf(o);
      if (got != wantPieces)
        return Miss(out why, "a " + kind + " in " + got + " separate pieces (want " + wantPieces + ")");
    }
    // The false message only reads naturally for closed objects facing outwards.
    if (J.BoolOpt(w, "outward") is bool wantOutward && Geo.OutwardOf(o) != wantOutward)
      return Miss(out why, wantOutward ? "a " + kind + " whose normals point inwards, or that isn't closed (Dir shows them)"
                                       : "a " + kind + " facing outwards");

    // Enclosed area.
    double? wantArea = J.NumOpt(w, "area"), minArea = J.NumOpt(w, "minArea"), maxArea = J.NumOpt(w, "maxArea");
    // One area measurement serves all three fields.
    if (wantArea != null || minArea != null || maxArea != null)
    {
      // NaN marks something without an enclosed area, such as an open or 3D curve.
      double got = Geo.AreaOf(o);
      if (double.IsNaN(got)) return Miss(out why, "a " + kind + " with no area to measure (an open or 3D curve?)");
      // Same rule as volume: the larger of tol and a times areaTol, where areaTol defaults to 1
      // percent. Example: area 400 allows 4.
      if (wantArea is double a && Math.Abs(got - a) > Math.Max(tol, a * J.Num(w, "areaTol", 0.01)))
        return Miss(out why, "a " + kind + " with area " + J.Fmt(got) + " (want " + J.Fmt(a) + ")");
      // minArea and maxArea are hard limits with no tolerance.
      if (minArea is double lo && got < lo)
        return Miss(out why, "a " + kind + " with area " + J.Fmt(got) + " (too small)");
      if (maxArea is double hi && got > hi)
        return Miss(out why, "a " + kind + " with area " + J.Fmt(got) + " (too big)");
    }

    // Centred by mass.
    if (J.Pt(w, "centroid") is Point3d wantCentroid)
    {
      // Null means Geo could not compute a mass centre.
      Point3d? got = Geo.CentroidOf(o);
      if (got == null) return Miss(out why, "a " + kind + " with no centre to measure");
      // The default tolerance is the larger of tol and 0.5, and an explicit "centroidTol" field
      // replaces it.
      if (got.Value.DistanceTo(wantCentroid) > J.Num(w, "centroidTol", Math.Max(tol, 0.5)))
        return Miss(out why, "a " + kind + " centred (by mass) at " + J.Fmt(got.Value));
    }

    // How thin a solid's walls are.
    if (J.NumOpt(w, "minWallThickness") is double thinnest)
    {
      // Twice the required thickness is passed on to the wall measurement.
      double got = Geo.ThinnestWallOf(o, thinnest * 2d);
      // A NaN result passes, so a wall Geo could not measure is not reported. The slack is the
      // larger of tol and 2 percent: with thinnest 2 and tol 0.01, walls down to 1.96 pass.
      if (!double.IsNaN(got) && got < thinnest - Math.Max(tol, thinnest * 0.02))
        return Miss(out why, "a " + kind + " with a wall only " + J.Fmt(got) + " thick (want at least "
          + J.Fmt(thinnest) + "; ThicknessAnalysis shows where)");
    }

    // Holes, counted as inner loops.
    if (J.IntOpt(w, "minHoles") is int wantHoles)
    {
      // Holes are counted as inner loops, and the count is a minimum.
      int got = Geo.InnerLoopsOf(o);
      if (got < wantHoles)
        return Miss(out why, "a " + kind + " with " + got + (got == 1 ? " hole" : " holes") + " (want at least " + wantHoles + ")");
    }

    // Faces by count.
    int? wantFaces = J.IntOpt(w, "faces"), maxFaces = J.IntOpt(w, "maxFaces");
    // One face count serves both the exact and the maximum field.
    if (wantFaces != null || maxFaces != null)
    {
      int got = Geo.FaceCount(g);
      if (wantFaces is int exactFaces && got != exactFaces)
        return Miss(out why, "a " + kind + " with " + got + " faces (want " + exactFaces + ")");
      if (maxFaces is int capFaces && got > capFaces)
        return Miss(out why, "a " + kind + " with " + got + " faces (want " + capFaces + " or fewer)");
    }

    // Mesh-only tests.
    if (g is Mesh mesh)
    {
      // QuadFraction is a ratio; the message multiplies it by 100 to show a percentage.
      if (J.NumOpt(w, "minQuadFraction") is double quads && Geo.QuadFraction(mesh) < quads)
        return Miss(out why, "a mesh that's only " + J.Fmt(100 * Geo.QuadFraction(mesh)) + "% quads");

      // Manifold means no non-manifold edges, and either state can be asked for.
      if (J.BoolOpt(w, "manifold") is bool wantManifold)
      {
        int got = Geo.NonManifoldEdgeCount(mesh);
        bool isManifold = got == 0;
        if (isManifold != wantManifold)
          return Miss(out why, wantManifold ? "a mesh with " + got + " non-manifold edges" : "a manifold mesh");
      }
    }

    // Crease edges on a SubD.
    if (J.IntOpt(w, "minCreases") is int minCreases)
    {
      // A non-SubD misses outright instead of counting as having zero creases.
      if (g is not SubD sub) return Miss(out why, "a " + kind + ", not a SubD");
      int got = Geo.CreaseCount(sub);
      if (got < minCreases)
        return Miss(out why, "a SubD with " + got + " creased edges (want at least " + minCreases + ")");
    }

    // Text height, read off the text itself.
    if (J.NumOpt(w, "textHeight") is double wantHeight)
    {
      // Dimensions are annotations too, so their text height is tested the same way.
      if (g is not AnnotationBase text) return Miss(out why, "a " + kind + ", not text or a dimension");
      // The tolerance is its own "heightTol", defaulting to 0.05, and is not tied to tol.
      if (Math.Abs(text.TextHeight - wantHeight) > J.Num(w, "heightTol", 0.05))
        return Miss(out why, kind + " with text " + J.Fmt(text.TextHeight) + " high (want " + J.Fmt(wantHeight) + ")");
    }

    // The number a dimension reports, rather than what it looks like.
    if (J.NumOpt(w, "measured") is double wantValue)
    {
      // Only a dimension has a measured value; other annotations miss here.
      if (g is not Dimension dim) return Miss(out why, "a " + kind + ", not a dimension");
      // The allowance is the larger of tol and measuredTol, which defaults to 0.5.
      if (Math.Abs(dim.NumericValue - wantValue) > Math.Max(tol, J.Num(w, "measuredTol", 0.5)))
        return Miss(out why, "a dimension reading " + J.Fmt(dim.NumericValue) + " (want " + J.Fmt(wantValue) + ")");
    }

    // A hatch's pattern, by name or partial name.
    if (J.Str(w, "pattern") is string wantPattern)
    {
      if (g is not Hatch hatch) return Miss(out why, "a " + kind + ", not a hatch");
      string have = "";
      // Any failure looking up the pattern by index leaves the name empty, and the message then
      // reads "(none)".
      try { have = ctx.Doc.HatchPatterns[hatch.PatternIndex]?.Name ?? ""; }
      catch { have = ""; }
      // A case-insensitive substring, so a partial pattern name is enough.
      if (have.IndexOf(wantPattern, StringComparison.OrdinalIgnoreCase) < 0)
        return Miss(out why, "a hatch in pattern " + (have.Length > 0 ? have : "(none)") + " (want " + wantPattern + ")");
    }

    // The angle a hatch is drawn at, in degrees modulo 180.
    if (J.NumOpt(w, "hatchAngle") is double wantAngle)
    {
      // Unlike "pattern", no document lookup is needed here.
      if (g is not Hatch hatch) return Miss(out why, "a " + kind + ", not a hatch");
      double got = Geo.HatchAngle(hatch);
      // This folds any angle into the range 0 to 180, negative ones included. Example: -30 becomes
      // ((-30 % 180) + 180) % 180 = 150.
      double targ = ((wantAngle % 180) + 180) % 180;
      // The difference is taken on a half turn, wrapping around the ends of the range.
      double diff = Math.Abs(got - targ);
      // The shorter way round is used. With got 179 and targ 1, the difference is 178 but counts
      // as 2, which passes with the default 1 degree only if within it.
      if (Math.Min(diff, 180 - diff) > J.Num(w, "angleTol", 1.0))
        return Miss(out why, "a hatch turned " + J.Fmt(got) + " degrees (want " + J.Fmt(targ) + ")");
    }

    // Linetype the object displays, matched by name or partial name.
    if (J.Str(w, "linetype") is string wantLt)
    {
      // The name the object displays, as Geo resolves it.
      string have = Geo.LinetypeName(ctx.Doc, o);
      if (have.IndexOf(wantLt, StringComparison.OrdinalIgnoreCase) < 0)
        return Miss(out why, "a " + kind + " drawn " + have + " (want " + wantLt + ")");
    }

    // The printed width in millimetres. NaN can never equal a width.
    if (J.NumOpt(w, "printWidth") is double wantWidthMm)
    {
      // A NaN result always fails, since it compares unequal to everything.
      double got = Geo.PrintWidth(ctx.Doc, o);
      // The tolerance is a fixed 0.001 mm. A width of exactly 0 is described as the default width.
      if (double.IsNaN(got) || Math.Abs(got - wantWidthMm) > 0.001)
        return Miss(out why, "a " + kind + " printing " + (got == 0 ? "at the default width" : J.Fmt(got) + " mm wide")
          + " (want " + J.Fmt(wantWidthMm) + " mm)");
    }

    // The block's own name, not the reference's: two references of one definition are one block.
    if (J.Str(w, "blockName") is string wantBlock)
    {
      // Null means the object isn't a block reference, or its definition has no name.
      string? have = (o as InstanceObject)?.InstanceDefinition?.Name;
      if (have == null) return Miss(out why, "a " + kind + ", not a block");
      // A partial, case-insensitive match on the definition name.
      if (have.IndexOf(wantBlock, StringComparison.OrdinalIgnoreCase) < 0)
        return Miss(out why, "a block called " + have + " (want " + wantBlock + ")");
    }

    // An object without a name is searched as an empty string, so any non-empty wanted name
    // misses.
    if (J.Str(w, "name") is string wantName)
      if ((o.Attributes.Name ?? "").IndexOf(wantName, StringComparison.OrdinalIgnoreCase) < 0)
        return Miss(out why, "a " + kind + " named '" + o.Attributes.Name + "' (want '" + wantName + "')");

    // Locking is judged by Geo for the learner, which may differ from the object's own flag.
    if (J.BoolOpt(w, "locked") is bool wantLocked && Geo.IsLockedForLearner(ctx.Doc, o) != wantLocked)
      return Miss(out why, wantLocked ? "a " + kind + " that isn't locked" : "a " + kind + " that's still locked");

    // Reached only when every "where" test in both methods has passed.
    return true;
  }

  /// <summary>
  /// Lets each test set the reason and return false in one statement.
  /// </summary>
  private static bool Miss(out string why, string message) { why = message; return false; }

  /// <summary>
  /// The diameter-radius mix-up in one clause, or nothing: fires when the radius is half or double the one wanted.
  /// </summary>
  internal static string SizeMixUp(double got, double want, double tol)
  {
    // Non-positive sizes have no sensible half or double, so no note is given.
    if (want <= 0 || got <= 0) return "";
    // Half the wanted radius, within twice tol. With want 10 and got 5, 2 * 5 = 10 fires the
    // diameter note; got 20 fires the next one instead.
    if (Math.Abs(2 * got - want) <= 2 * tol)
      return ". That's " + J.Fmt(2 * got) + " across: Rhino took your number as a diameter. Click Radius on the command line, then type it.";
    // Double the wanted radius, within twice tol.
    if (Math.Abs(got - 2 * want) <= 2 * tol)
      return ". That's twice the size: Rhino took your number as a radius. Click Diameter on the command line, then type it.";
    // Any other size gets no note, so the miss message stays as it was.
    return "";
  }
}
