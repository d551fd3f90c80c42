using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using Rhino.Geometry;

namespace LearnRhino9
{
    /// <summary>
    /// Small helpers for reading course packs out of System.Text.Json. A course pack is plain JSON, so
    /// every lookup here is lenient — a missing, null or oddly-typed field just falls back.
    /// </summary>
    internal static class J
    {
        /// <summary>Looks up a property that exists and isn't null — JSON null behaves the same as absent.</summary>
        public static bool TryProp(this JsonElement e, string name, out JsonElement value)
        {
            // Cleared first so every early return below leaves value at its default, never a
            // half-found element.
            value = default;
            if (e.ValueKind != JsonValueKind.Object) return false;
            if (!e.TryGetProperty(name, out value)) return false;
            // A property written as null counts as missing, so each lenient reader falls back for
            // "x": null just as for no "x".
            return value.ValueKind != JsonValueKind.Null && value.ValueKind != JsonValueKind.Undefined;
        }

        public static bool Has(this JsonElement e, string name) => e.TryProp(name, out _);

        /// <summary>A string; numbers and booleans are written out; anything else gives the fallback.</summary>
        public static string Str(this JsonElement e, string name, string fallback = null)
        {
            if (!e.TryProp(name, out var el)) return fallback;
            switch (el.ValueKind)
            {
                case JsonValueKind.String: return el.GetString();
                // The raw text keeps the number exactly as written, so 1.50 comes back as "1.50",
                // not "1.5".
                case JsonValueKind.Number: return el.GetRawText();
                case JsonValueKind.True: return "true";
                case JsonValueKind.False: return "false";
                default: return fallback;
            }
        }

        public static double? NumOpt(this JsonElement e, string name)
        {
            if (!e.TryProp(name, out var el)) return null;
            // TryGetDouble can still fail on a number too large for a double, and that case also
            // gives null.
            if (el.ValueKind == JsonValueKind.Number && el.TryGetDouble(out var d)) return d;
            // Invariant culture so "3.5" reads the same on a machine whose decimal separator is a
            // comma.
            if (el.ValueKind == JsonValueKind.String && double.TryParse(el.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
            return null;
        }

        public static double Num(this JsonElement e, string name, double fallback = 0) => e.NumOpt(name) ?? fallback;

        public static int Int(this JsonElement e, string name, int fallback = 0)
        {
            var d = e.NumOpt(name);
            // Rounded rather than cut off, so 2.6 gives 3 and -2.6 gives -3; a value outside the
            // int range does not fall back here.
            return d == null ? fallback : (int)Math.Round(d.Value);
        }

        /// <summary>
        /// Stricter than Int: only a JSON number that fits a long exactly is taken, so "5" as a
        /// string or 5.5 gives the fallback, and JSON null also gives the fallback.
        /// </summary>
        public static long Long(this JsonElement e, string name, long fallback) =>
            e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out var v)
                ? v : fallback;

        public static int? IntOpt(this JsonElement e, string name)
        {
            var d = e.NumOpt(name);
            return d == null ? (int?)null : (int)Math.Round(d.Value);
        }

        public static bool? BoolOpt(this JsonElement e, string name)
        {
            if (!e.TryProp(name, out var el)) return null;
            if (el.ValueKind == JsonValueKind.True) return true;
            if (el.ValueKind == JsonValueKind.False) return false;
            // bool.TryParse ignores case, so "True" and "false" are read as well as real booleans.
            if (el.ValueKind == JsonValueKind.String && bool.TryParse(el.GetString(), out var b)) return b;
            return null;
        }

        public static bool Bool(this JsonElement e, string name, bool fallback = false) => e.BoolOpt(name) ?? fallback;

        /// <summary>A list of strings — accepts a single string or an array of strings (and numbers).</summary>
        public static List<string> StrList(this JsonElement e, string name)
        {
            var result = new List<string>();
            if (!e.TryProp(name, out var el)) return result;
            if (el.ValueKind == JsonValueKind.String) result.Add(el.GetString());
            else if (el.ValueKind == JsonValueKind.Array)
                foreach (var item in el.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.String) result.Add(item.GetString());
                    else if (item.ValueKind == JsonValueKind.Number) result.Add(item.GetRawText());
                }
            return result;
        }

        /// <summary>An array property as JSON elements (empty when absent or not an array).</summary>
        public static IEnumerable<JsonElement> Arr(this JsonElement e, string name)
        {
            if (e.TryProp(name, out var el) && el.ValueKind == JsonValueKind.Array)
                foreach (var item in el.EnumerateArray())
                    yield return item;
        }

        /// <summary>
        /// Only the first three entries are read; a fourth or later one is ignored and never
        /// checked.
        /// </summary>
        public static bool TryPoint(JsonElement a, out Point3d point)
        {
            point = Point3d.Unset;
            if (a.ValueKind != JsonValueKind.Array) return false;
            var v = new double[3];
            int n = 0;
            foreach (var item in a.EnumerateArray())
            {
                // Stops at three values so v is never written past its third slot.
                if (n > 2) break;
                // One entry that isn't a number throws out the whole point, not just that value.
                if (item.ValueKind != JsonValueKind.Number || !item.TryGetDouble(out v[n])) return false;
                n++;
            }
            // Two values are enough; the missing z stays zero, so [1,2] becomes (1,2,0). Fewer
            // than two fail.
            if (n < 2) return false;
            point = new Point3d(v[0], v[1], v[2]);
            return true;
        }

        /// <summary>A point — [x,y,z] (a trailing zero can be left off).</summary>
        public static Point3d? Pt(this JsonElement e, string name) =>
            e.TryProp(name, out var el) && TryPoint(el, out var p) ? p : (Point3d?)null;

        public static Vector3d? Vec(this JsonElement e, string name) =>
            e.Pt(name) is { } p ? new Vector3d(p.X, p.Y, p.Z) : (Vector3d?)null;

        /// <summary>A list of numbers — accepts a single number or an array of numbers.</summary>
        public static List<double> NumList(this JsonElement e, string name)
        {
            var result = new List<double>();
            if (!e.TryProp(name, out var el)) return result;
            if (el.ValueKind == JsonValueKind.Number && el.TryGetDouble(out var d)) result.Add(d);
            else if (el.ValueKind == JsonValueKind.Array)
                foreach (var item in el.EnumerateArray())
                    if (item.ValueKind == JsonValueKind.Number && item.TryGetDouble(out var v)) result.Add(v);
            return result;
        }

        /// <summary>An array of point lists — each inner array is a curve: [[p0,p1,p2],[p0,p1,...]].</summary>
        public static List<List<Point3d>> PtLists(this JsonElement e, string name)
        {
            var result = new List<List<Point3d>>();
            foreach (var curve in e.Arr(name))
            {
                if (curve.ValueKind != JsonValueKind.Array) continue;
                var pts = new List<Point3d>();
                foreach (var item in curve.EnumerateArray())
                    if (TryPoint(item, out var p)) pts.Add(p);
                // A curve keeps its place even when none of its points parse, so list positions
                // still match the JSON.
                result.Add(pts);
            }
            return result;
        }

        /// <summary>A single point list — [[x,y,z],…].</summary>
        public static List<Point3d> PtList(this JsonElement e, string name)
        {
            var result = new List<Point3d>();
            foreach (var item in e.Arr(name))
                if (TryPoint(item, out var p)) result.Add(p);
            return result;
        }

        /// <summary>Formats a number for a Rhino command line, e.g. "3.5".</summary>
        public static string Fmt(double d) => d.ToString("0.###", CultureInfo.InvariantCulture);
        /// <summary>
        /// Three decimals at most, so 1.23456 prints as "1.235" and 2.0 as "2".
        /// </summary>
        public static string Fmt(Point3d p) => Fmt(p.X) + "," + Fmt(p.Y) + "," + Fmt(p.Z);
    }
}
