// Geometry and document helpers shared by the checks.
//
// Every question the checks ask of one object goes through here: which
// exercise it came from, what kind of thing it is, where it sits, and the
// numbers a step can test (area, volume, centroid, edges, pieces, walls,
// holes, mesh and SubD counts). A measurement that cannot be taken reads as
// NaN, null or -1, so the caller can word the reason instead of a number.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace LearnRhino9;

internal static class Geo
{
    // Circles, lines and polylines are recognised to this tolerance when no other is given.
    public const double Fit = 0.01;

    // --------------------------------------------------------------------
    // The document: objects, exercise tags, layers, display attributes
    // --------------------------------------------------------------------

    /// <summary>The live objects of the document. Without includeHidden, hidden objects and
    /// objects on layers that are off are left out, so the list is what the learner can see.</summary>
    public static List<RhinoObject> Objects(RhinoDoc doc, bool includeLocked, bool includeHidden)
    {
        var settings = new ObjectEnumeratorSettings
        {
            NormalObjects = true, LockedObjects = includeLocked, HiddenObjects = includeHidden,
            VisibleFilter = !includeHidden, IncludeLights = true, IncludeGrips = false, IncludePhantoms = false
        };
        return doc.Objects.GetObjectList(settings).Where(o => o != null && !o.IsDeleted).ToList();
    }

    /// <summary>True when the object carries the tag (ignoring case) and, with a lesson id, was
    /// set up by that lesson. A null tag accepts any exercise tag.</summary>
    public static bool HasTag(RhinoObject o, string tag, string lessonId)
    {
        string have = Tag(o);
        if (string.IsNullOrEmpty(have)) return false;
        if (!string.IsNullOrEmpty(tag) && !string.Equals(have, tag, StringComparison.OrdinalIgnoreCase)) return false;
        return lessonId == null || string.Equals(LessonOf(o), lessonId, StringComparison.OrdinalIgnoreCase);
    }

    // Exercise.Build writes both user strings on every object it adds.
    public static string Tag(RhinoObject o) => o?.Attributes?.GetUserString("lr9.tag");
    public static string LessonOf(RhinoObject o) => o?.Attributes?.GetUserString("lr9.lesson");

    /// <summary>A short noun for the object, as Rhino's own words put it. It follows "a" in
    /// messages, so no name starts with a vowel.</summary>
    public static string KindName(RhinoObject o)
    {
        if (o is InstanceObject) return "block";
        if (o is DetailViewObject) return "detail";
        switch (o?.Geometry)
        {
            case Curve c:
                if (IsLine(c, Fit)) return "line";
                if (TryCircle(c, Fit, out _)) return "circle";
                return Corners(c, Fit) != null ? "polyline" : "curve";
            case Brep:
            case Surface:
                return FaceCount(o.Geometry) > 1 ? "polysurface" : "surface";
            case Mesh: return "mesh";
            case SubD: return "SubD";
            case Point: return "point";
            case PointCloud: return "point cloud";
            case TextEntity: return "text";
            case AnnotationBase a: return a.AnnotationType == AnnotationType.Leader ? "leader" : "dimension";
            case Hatch: return "hatch";
            case Light: return "light";
            default: return "object";
        }
    }

    /// <summary>Does the object pass a check's "kind" filter? The words are those of
    /// DescribeKind; any other word is compared with KindName.</summary>
    public static bool MatchKind(RhinoObject o, string kind, double tol)
    {
        string k = (kind ?? "").Trim().ToLowerInvariant();
        if (k == "" || k == "any") return true;
        GeometryBase g = o?.Geometry;
        Curve c = g as Curve;
        switch (k)
        {
            case "curve": return c != null;
            case "line": return c != null && IsLine(c, tol);
            case "circle": return c != null && TryCircle(c, tol, out _);
            case "arc": return c != null && TryArc(c, tol, out _);
            case "ellipse": return c != null && TryEllipse(c, tol, out _);
            case "polyline": return c != null && Corners(c, tol) is { Count: > 2 };
            case "closedcurve": return c != null && c.IsClosed;
            case "opencurve": return c != null && !c.IsClosed;
            // A brep is any surface-like object; a surface has one face and a polysurface more.
            case "brep": return g is Brep || g is Surface;
            case "surface": return (g is Brep || g is Surface) && FaceCount(g) == 1;
            case "polysurface": return (g is Brep || g is Surface) && FaceCount(g) > 1;
            case "extrusion": return g is Extrusion;
            case "solid": return IsSolid(g);
            case "mesh": return g is Mesh;
            case "subd": return g is SubD;
            case "point": return g is Point;
            case "pointcloud": return g is PointCloud;
            case "text": return g is TextEntity;
            case "dimension": return g is Dimension;
            case "annotation": return g is AnnotationBase;
            case "hatch": return g is Hatch;
            case "block": return o is InstanceObject;
            case "light": return g is Light;
            default: return string.Equals(KindName(o), kind.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>The object's accurate world bounding box; false when it has none.</summary>
    public static bool TryBox(RhinoObject o, out BoundingBox box)
    {
        box = BoundingBox.Empty;
        if (o?.Geometry == null) return false;
        box = o.Geometry.GetBoundingBox(true);
        return box.IsValid;
    }

    private static Layer LayerOf(RhinoDoc doc, RhinoObject o)
    {
        int i = o?.Attributes?.LayerIndex ?? -1;
        return doc != null && i >= 0 && i < doc.Layers.Count ? doc.Layers[i] : null;
    }

    /// <summary>The full "::" path of the object's layer; empty when it has none.</summary>
    public static string LayerPath(RhinoDoc doc, RhinoObject o) => LayerOf(doc, o)?.FullPath ?? "";

    /// <summary>The layer is the one wanted: the full path, or its last segments ("Walls" or
    /// "House::Walls"), ignoring case. An empty wanted name accepts every layer.</summary>
    public static bool LayerMatches(string layerPath, string wanted)
    {
        if (string.IsNullOrEmpty(wanted)) return true;
        string p = layerPath ?? "";
        return string.Equals(p, wanted, StringComparison.OrdinalIgnoreCase)
            || p.EndsWith("::" + wanted, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The layer is the parent itself or anywhere below it, ignoring case. The parent
    /// may be a full path or a name met anywhere along the path.</summary>
    public static bool LayerUnder(string layerPath, string parent)
    {
        if (string.IsNullOrEmpty(parent)) return true;
        // Wrapping both in "::" lets one test cover the start, the middle and the end of the path.
        return ("::" + (layerPath ?? "") + "::").IndexOf("::" + parent + "::", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>The family a colour belongs to, by hue and lightness: red, orange, yellow, green,
    /// cyan, blue, purple, magenta, pink, brown, black, white or grey.</summary>
    public static string ColourFamily(System.Drawing.Color c)
    {
        float h = c.GetHue(), s = c.GetSaturation(), l = c.GetBrightness();
        // Very dark and very light colours read as black and white whatever their hue.
        if (l <= 0.12f) return "black";
        if (l >= 0.92f) return "white";
        if (s < 0.15f) return l < 0.2f ? "black" : l > 0.85f ? "white" : "grey";
        if (h < 15 || h >= 345) return l > 0.75f ? "pink" : "red";
        if (h < 45) return l < 0.4f ? "brown" : "orange";
        if (h < 70) return "yellow";
        if (h < 165) return "green";
        if (h < 190) return "cyan";
        if (h < 250) return "blue";
        if (h < 285) return "purple";
        // Dark magenta is what most people call purple.
        if (h < 330) return l < 0.4f ? "purple" : "magenta";
        return "pink";
    }

    /// <summary>The name of the linetype the object is drawn with: its own, or its layer's.
    /// Continuous when neither names one.</summary>
    public static string LinetypeName(RhinoDoc doc, RhinoObject o)
    {
        var a = o.Attributes;
        int i = a.LinetypeSource == ObjectLinetypeSource.LinetypeFromObject ? a.LinetypeIndex : LayerOf(doc, o)?.LinetypeIndex ?? -1;
        if (i < 0) return "Continuous";
        try { return doc.Linetypes[i]?.Name ?? "Continuous"; }
        catch { return "Continuous"; }
    }

    /// <summary>The print width in mm: the object's own or its layer's. 0 is the default width;
    /// NaN when the layer cannot be read.</summary>
    public static double PrintWidth(RhinoDoc doc, RhinoObject o)
    {
        var a = o.Attributes;
        if (a.PlotWeightSource == ObjectPlotWeightSource.PlotWeightFromObject) return a.PlotWeight;
        return LayerOf(doc, o)?.PlotWeight ?? double.NaN;
    }

    /// <summary>Locked for the learner: the object itself, or its layer or any parent layer.</summary>
    public static bool IsLockedForLearner(RhinoDoc doc, RhinoObject o)
    {
        if (o.IsLocked) return true;
        for (Layer l = LayerOf(doc, o); l != null; l = l.ParentLayerId == Guid.Empty ? null : doc.Layers.FindId(l.ParentLayerId))
            if (l.IsLocked) return true;
        return false;
    }

    /// <summary>A render material is assigned: on the object, or on its layer when the object
    /// takes its material from there.</summary>
    public static bool HasMaterial(RhinoObject o)
    {
        var a = o.Attributes;
        if (a.MaterialSource == ObjectMaterialSource.MaterialFromObject) return a.MaterialIndex >= 0;
        // The object carries no document, so its layer is read from the active one.
        return (LayerOf(RhinoDoc.ActiveDoc, o)?.RenderMaterialIndex ?? -1) >= 0;
    }

    public static bool IsSelected(RhinoObject o) => o.IsSelected(false) > 0;

    // --------------------------------------------------------------------
    // Directions, points and curves
    // --------------------------------------------------------------------

    /// <summary>Parallel or opposite within the angle; a zero vector is neither.</summary>
    public static bool Parallel(Vector3d a, Vector3d b, double angleTolDegrees)
    {
        double la = a.Length, lb = b.Length;
        if (la <= 1e-12 || lb <= 1e-12) return false;
        double cos = Math.Min(1, Math.Abs(a * b) / (la * lb));
        return Math.Acos(cos) * 180 / Math.PI <= angleTolDegrees;
    }

    public static bool Near(Point3d a, Point3d b, double tol) => a.DistanceTo(b) <= tol;

    /// <summary>Angles equal modulo 180, since a line drawn either way has one direction.</summary>
    public static bool AngleClose(double gotDegrees, double wantDegrees, double tolDegrees)
    {
        double d = ((gotDegrees - wantDegrees) % 180 + 180) % 180;
        return Math.Min(d, 180 - d) <= tolDegrees;
    }

    /// <summary>A straight, open curve with two distinct ends, so its chord is its direction.</summary>
    public static bool IsLine(Curve c, double tol)
        => c != null && !c.IsClosed && c.PointAtStart.DistanceTo(c.PointAtEnd) > tol
           && (c is LineCurve || c.IsLinear(tol));

    public static bool TryCircle(Curve c, double tol, out Circle circle)
    {
        circle = default;
        return c != null && c.IsClosed && c.TryGetCircle(out circle, tol);
    }

    // A full circle is TryCircle's, so an arc here is open.
    public static bool TryArc(Curve c, double tol, out Arc arc)
    {
        arc = default;
        return c != null && !c.IsClosed && c.TryGetArc(out arc, tol);
    }

    public static bool TryEllipse(Curve c, double tol, out Ellipse ellipse)
    {
        ellipse = default;
        return c != null && c.TryGetEllipse(out ellipse, tol);
    }

    /// <summary>The curve runs from a to b, in either direction.</summary>
    public static bool EndsMatch(Curve c, Point3d a, Point3d b, double tol)
        => (Near(c.PointAtStart, a, tol) && Near(c.PointAtEnd, b, tol))
        || (Near(c.PointAtStart, b, tol) && Near(c.PointAtEnd, a, tol));

    /// <summary>The curve starts or ends at p.</summary>
    public static bool Touches(Curve c, Point3d p, double tol)
        => Near(c.PointAtStart, p, tol) || Near(c.PointAtEnd, p, tol);

    /// <summary>The corners of a curve that is a polyline, or null when it isn't one. Repeated
    /// points, points part-way along a straight run and a closed curve's repeated end are
    /// dropped, so a rectangle has four corners however it was drawn.</summary>
    public static List<Point3d> Corners(Curve c, double tol)
    {
        if (c == null || !c.TryGetPolyline(out Polyline pl) || pl == null || pl.Count < 2) return null;
        var pts = new List<Point3d>();
        foreach (Point3d p in pl)
            if (pts.Count == 0 || pts[pts.Count - 1].DistanceTo(p) > tol) pts.Add(p);
        bool closed = c.IsClosed;
        if (closed && pts.Count > 1 && pts[0].DistanceTo(pts[pts.Count - 1]) <= tol) pts.RemoveAt(pts.Count - 1);
        // A point is a corner unless it lies on the straight line between its neighbours. The ends
        // of an open curve always count.
        for (int i = closed ? 0 : 1; pts.Count > 2 && i < pts.Count - (closed ? 0 : 1); )
        {
            Point3d a = pts[(i + pts.Count - 1) % pts.Count], b = pts[(i + 1) % pts.Count];
            Vector3d ab = b - a;
            double off = ab.Length > tol ? Vector3d.CrossProduct(pts[i] - a, ab).Length / ab.Length : pts[i].DistanceTo(a);
            if (off <= tol && (pts[i] - a) * (b - pts[i]) > 0) pts.RemoveAt(i);
            else i++;
        }
        return pts;
    }

    /// <summary>The same points within tol, in any order and from any start.</summary>
    public static bool SetMatch(List<Point3d> have, List<Point3d> want, double tol)
    {
        if (have == null || want == null || have.Count != want.Count) return false;
        var left = new List<Point3d>(have);
        foreach (Point3d w in want)
        {
            int i = left.FindIndex(p => p.DistanceTo(w) <= tol);
            if (i < 0) return false;
            left.RemoveAt(i);
        }
        return true;
    }

    /// <summary>The number of segments: sides of a polyline, pieces of a polycurve, spans of any
    /// other degree-1 curve; a smooth curve is one.</summary>
    public static int Segments(Curve c, double tol)
    {
        var corners = Corners(c, tol);
        if (corners != null) return c.IsClosed ? corners.Count : corners.Count - 1;
        if (c is PolyCurve pc) return pc.SegmentCount;
        return c.Degree == 1 ? c.SpanCount : 1;
    }

    /// <summary>The plan angle of a line's start-to-end direction, in [0, 180) degrees.</summary>
    public static double AngleXY(Curve c)
    {
        Vector3d d = c.PointAtEnd - c.PointAtStart;
        double deg = Math.Atan2(d.Y, d.X) * 180 / Math.PI;
        return (deg % 180 + 180) % 180;
    }

    // --------------------------------------------------------------------
    // Surfaces and solids
    // --------------------------------------------------------------------

    /// <summary>The geometry as a Brep: breps as they are, extrusions split at their kinks (the
    /// faces the learner sees), faces and surfaces made into breps; null for anything else.</summary>
    public static Brep AsBrep(GeometryBase g) => g switch
    {
        Brep b => b,
        Extrusion e => e.ToBrep(true),
        BrepFace f => f.DuplicateFace(false),
        Surface s => s.ToBrep(),
        _ => null,
    };

    // A Brep to measure: AsBrep, and a SubD through its NURBS form.
    private static Brep Measurable(GeometryBase g) => g is SubD s ? s.ToBrep(SubDToBrepOptions.Default) : AsBrep(g);

    /// <summary>A closed solid: a solid brep or extrusion, a closed mesh, a solid SubD.</summary>
    public static bool IsSolid(GeometryBase g) => g switch
    {
        Brep b => b.IsSolid,
        Extrusion e => e.IsSolid,
        Mesh m => m.IsClosed,
        SubD s => s.IsSolid,
        _ => false,
    };

    public static bool IsValidGeometry(GeometryBase g) => g != null && g.IsValid;

    public static int FaceCount(GeometryBase g) => g switch
    {
        Brep b => b.Faces.Count,
        Extrusion e => AsBrep(e)?.Faces.Count ?? 0,
        Surface => 1,
        Mesh m => m.Faces.Count,
        SubD s => s.Faces.Count,
        _ => 0,
    };

    /// <summary>The first face as a NURBS surface, to read its degree and point counts.</summary>
    public static NurbsSurface FirstSurface(GeometryBase g) => g switch
    {
        Brep b => b.Faces.Count > 0 ? b.Faces[0].ToNurbsSurface() : null,
        Surface s => s.ToNurbsSurface(),
        _ => null,
    };

    // Area properties of a closed flat curve, a mesh or anything with a Brep form; null otherwise.
    private static AreaMassProperties AreaProps(GeometryBase g) => g switch
    {
        Curve c => c.IsClosed ? AreaMassProperties.Compute(c) : null,
        Mesh m => AreaMassProperties.Compute(m),
        _ => Measurable(g) is Brep b ? AreaMassProperties.Compute(b) : null,
    };

    // Volume properties of a closed solid; null otherwise.
    private static VolumeMassProperties VolumeProps(GeometryBase g)
        => !IsSolid(g) ? null : g is Mesh m ? VolumeMassProperties.Compute(m)
         : Measurable(g) is Brep b ? VolumeMassProperties.Compute(b) : null;

    /// <summary>Surface area, or the area a closed flat curve encloses; NaN when there is none.</summary>
    public static double Area(GeometryBase g) => AreaProps(g)?.Area ?? double.NaN;

    /// <summary>The volume of a closed solid; NaN when it isn't one.</summary>
    public static double Volume(GeometryBase g) => VolumeProps(g) is { } v ? Math.Abs(v.Volume) : double.NaN;

    /// <summary>The centre of mass: of the volume for a solid, of the area otherwise; null when
    /// the geometry has neither.</summary>
    public static Point3d? Centroid(GeometryBase g) => VolumeProps(g)?.Centroid ?? AreaProps(g)?.Centroid;

    public static double AreaOf(RhinoObject o) => Area(o?.Geometry);
    public static double VolumeOf(RhinoObject o) => Volume(o?.Geometry);
    public static Point3d? CentroidOf(RhinoObject o) => Centroid(o?.Geometry);

    /// <summary>Edges used by one face only; -1 for an object that has no edges.</summary>
    public static int NakedEdgesOf(RhinoObject o)
    {
        GeometryBase g = o?.Geometry;
        if (g is Mesh m)
        {
            int n = 0;
            for (int i = 0; i < m.TopologyEdges.Count; i++)
                if (m.TopologyEdges.GetConnectedFaces(i).Length == 1) n++;
            return n;
        }
        if (g is SubD s) return s.Edges.Count(e => e.FaceCount == 1);
        Brep b = AsBrep(g);
        return b == null ? -1 : b.Edges.Count(e => e.Valence == EdgeAdjacency.Naked);
    }

    /// <summary>The largest gap an edge was joined over; NaN when there are no edges.</summary>
    public static double WorstEdgeToleranceOf(RhinoObject o)
    {
        Brep b = Measurable(o?.Geometry);
        if (b == null || b.Edges.Count == 0) return double.NaN;
        return b.Edges.Max(e => e.Tolerance);
    }

    /// <summary>How many separate pieces the object is made of.</summary>
    public static int PiecesOf(RhinoObject o) => o?.Geometry switch
    {
        Mesh m => Math.Max(1, m.SplitDisjointPieces()?.Length ?? 1),
        GeometryBase g when AsBrep(g) is Brep b => Math.Max(1, b.GetConnectedComponents()?.Length ?? 1),
        _ => 1,
    };

    /// <summary>A closed solid whose normals point out; false when open or inward.</summary>
    public static bool OutwardOf(RhinoObject o)
    {
        GeometryBase g = o?.Geometry;
        if (g is Mesh m) return m.IsClosed && SignedVolume(m) > 0;
        Brep b = Measurable(g);
        return b != null && b.IsSolid && b.SolidOrientation == BrepSolidOrientation.Outward;
    }

    /// <summary>
    /// The thinnest wall of a solid brep found within the search distance. Points are sampled
    /// over each face and a probe walks inward from each. While the nearest surface is still the
    /// face it left, the probe is inside that wall; once the nearest surface lies ahead of it, the
    /// wall is the distance walked plus the distance ahead. NaN when the object is no solid brep;
    /// infinity when no wall that thin was found.
    /// </summary>
    public static double ThinnestWallOf(RhinoObject o, double searchDistance)
    {
        Brep b = Measurable(o?.Geometry);
        if (b == null || !b.IsSolid || !(searchDistance > 0)) return double.NaN;
        // Inward is against the face normal, unless the solid's normals point in.
        double inward = b.SolidOrientation == BrepSolidOrientation.Inward ? 1 : -1;
        const int Samples = 6, Steps = 16;
        double tol = Math.Max(searchDistance * 1e-4, 1e-6), best = double.PositiveInfinity;
        for (int f = 0; f < b.Faces.Count; f++)
        {
            BrepFace face = b.Faces[f];
            Interval du = face.Domain(0), dv = face.Domain(1);
            for (int i = 0; i < Samples; i++)
                for (int j = 0; j < Samples; j++)
                {
                    double u = du.ParameterAt((i + 0.5) / Samples), v = dv.ParameterAt((j + 0.5) / Samples);
                    Point3d p = face.PointAt(u, v);
                    // A sample outside the face's trim is not on the solid and is skipped.
                    if (!b.ClosestPoint(p, out Point3d onBrep, out _, out _, out _, 0, out _) || onBrep.DistanceTo(p) > tol) continue;
                    Vector3d n = face.NormalAt(u, v) * inward;
                    if (!n.Unitize()) continue;
                    for (int k = 1; k <= Steps; k++)
                    {
                        double h = searchDistance * k / Steps;
                        Point3d q = p + n * h;
                        if (!b.ClosestPoint(q, out Point3d cp, out _, out _, out _, h + tol, out _)) continue;
                        Vector3d ahead = cp - q;
                        double r = ahead.Length;
                        // The nearest surface must lie ahead, not to the side: a probe near a
                        // convex edge meets the neighbouring face first, and that is no wall.
                        if (r >= h - tol || !ahead.Unitize() || ahead * n < 0.7) continue;
                        best = Math.Min(best, h + r);
                        break;
                    }
                }
        }
        return best;
    }

    /// <summary>Holes, counted as inner trim loops. In a solid a hole through it trims two faces,
    /// so the loops are halved (rounding up, so a single blind hole still counts).</summary>
    public static int InnerLoopsOf(RhinoObject o)
    {
        Brep b = Measurable(o?.Geometry);
        if (b == null) return 0;
        int n = 0;
        for (int f = 0; f < b.Faces.Count; f++)
            n += b.Faces[f].Loops.Count(l => l.LoopType == BrepLoopType.Inner);
        return b.IsSolid ? (n + 1) / 2 : n;
    }

    // --------------------------------------------------------------------
    // Meshes, SubD, hatches
    // --------------------------------------------------------------------

    /// <summary>A copy of the mesh ready to add: normals computed, unused vertices dropped. The
    /// faces keep their order and direction.</summary>
    public static Mesh Fresh(Mesh m)
    {
        Mesh copy = m.DuplicateMesh() ?? m;
        copy.Normals.ComputeNormals();
        copy.Compact();
        return copy;
    }

    /// <summary>The volume a closed mesh encloses, summed as tetrahedra from its first vertex
    /// (quads split in two). Negative when the faces point inward.</summary>
    public static double SignedVolume(Mesh m)
    {
        if (m.Vertices.Count == 0) return 0;
        Point3d o = m.Vertices.Point3dAt(0);
        double six = 0;
        for (int i = 0; i < m.Faces.Count; i++)
        {
            MeshFace f = m.Faces[i];
            Vector3d a = m.Vertices.Point3dAt(f.A) - o, b = m.Vertices.Point3dAt(f.B) - o, c = m.Vertices.Point3dAt(f.C) - o;
            six += a * Vector3d.CrossProduct(b, c);
            if (f.IsQuad) six += a * Vector3d.CrossProduct(c, m.Vertices.Point3dAt(f.D) - o);
        }
        return six / 6;
    }

    /// <summary>The share of quads among the faces, 0 to 1.</summary>
    public static double QuadFraction(Mesh m) => m.Faces.Count == 0 ? 0 : (double)m.Faces.QuadCount / m.Faces.Count;

    /// <summary>Edges shared by more than two faces.</summary>
    public static int NonManifoldEdgeCount(Mesh m)
    {
        int n = 0;
        for (int i = 0; i < m.TopologyEdges.Count; i++)
            if (m.TopologyEdges.GetConnectedFaces(i).Length > 2) n++;
        return n;
    }

    public static int CreaseCount(SubD s) => s.Edges.Count(e => e.Tag == SubDEdgeTag.Crease);

    /// <summary>The hatch pattern's rotation in degrees, in [0, 180): a pattern turned half way
    /// round looks the same.</summary>
    public static double HatchAngle(Hatch h)
    {
        double deg = h.PatternRotation * 180 / Math.PI;
        return (deg % 180 + 180) % 180;
    }
}
