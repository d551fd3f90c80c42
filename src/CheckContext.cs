using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace LearnRhino9;

/// <summary>
/// Reads model state: finds exercise-tagged geometry.
/// Everything user-facing here is written in the Nonna voice.
/// </summary>
internal sealed class CheckContext
{
    public RhinoDoc Doc;
    public StepState State;
    public string Answer;

    /// <summary>The lesson being played.</summary>
    public Lesson Lesson;

    private List<RhinoObject> _all;
    /// <summary>
    /// The object list is built on first use and then cached, so it reflects the model at that
    /// moment.
    /// </summary>
    public List<RhinoObject> All => _all ??= Geo.Objects(Doc, true, false);

    /// <summary>True if the object carries the tag, and not a tag from some
    /// other lesson. Two lessons can both use "box"; without the lesson id,
    /// parabolic's boxes would satisfy sweep's check.</summary>
    public bool Tagged(RhinoObject o, string tag) =>
        Geo.HasTag(o, tag, Lesson?.Id);

    /// <summary>True if a <step start="..."> names this tag and lesson.</summary>
    public bool StartMatches(ObjStart s, string tag) =>
        s != null
        && string.Equals(s.Tag, tag, System.StringComparison.OrdinalIgnoreCase)
        && (Lesson == null || string.IsNullOrEmpty(s.Lesson)
            || string.Equals(s.Lesson, Lesson.Id, System.StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Why nothing was found. An object can be un-hidden and back on a layer
    /// that is off, and then no one can see or select it; the reader would
    /// otherwise be told to "show" something that is not the problem.
    /// </summary>
    public string Missing(string what = "objects")
    {
        // Any failure while probing falls back to the "not in the model" message rather than
        // throwing.
        try
        {
            string lesson = Lesson?.Id;
            var visible = new HashSet<System.Guid>(All.Select(v => v.Id));
            // Hidden and locked objects are enumerated here, unlike All, so exercise shapes the
            // reader cannot see are still found.
            foreach (var o in Doc.Objects.GetObjectList(new ObjectEnumeratorSettings
            {
                HiddenObjects = true, LockedObjects = true,
                IncludeLights = false, IncludeGrips = false }))
            {
                if (string.IsNullOrEmpty(o.Attributes.GetUserString("lr9.tag"))) continue;
                // With no lesson, any tagged object counts. With a lesson, a tag from another
                // lesson is skipped, just as Tagged does.
                if (lesson != null && !string.Equals(
                        o.Attributes.GetUserString("lr9.lesson"), lesson,
                        System.StringComparison.OrdinalIgnoreCase)) continue;
                // A tagged object that All already returned is visible, so it is not the reason.
                // Only a tagged object missing from All means hidden or on a layer that is off.
                if (visible.Contains(o.Id)) continue;
                return "The exercise " + what + " are hidden, or on a layer that's off. " +
                    "Run Show, or turn the layer on in the Layers panel.";
            }
        }
        catch { /* fall through to the plain message */ }
        return "The exercise " + what + " aren't in the model. Press Set up exercise first.";
    }

    /// <summary>
    /// Objects tagged <paramref name="tag"/>, oldest first. The ones that were
    /// in place when the step began sort first, so on a step that has them and
    /// something new, "all tagged" judges the reader's addition rather than a
    /// starting shape.
    /// </summary>
    public IEnumerable<RhinoObject> TaggedObjects(string tag)
    {
        var fresh = new List<RhinoObject>();
        foreach (var o in All)
        {
            if (!Tagged(o, tag)) continue;
            // Objects present in the step's starting snapshot are yielded as they are found. The
            // rest wait in fresh, so every starting shape comes before any new one.
            if (State != null && State.Snapshot.Contains(o.Id)) yield return o;
            else fresh.Add(o);
        }
        foreach (var o in fresh) yield return o;
    }

    public double Tol = 0.01;
}
