using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LearnRhino9
{
    // ---------------------------------------------------------------- the curriculum model

    /// <summary>One course: a guide, its lessons, and the fields it belongs to.</summary>
    internal sealed class Course
    {
        public string Id = "";
        public string Title = "";
        public string Subtitle = "";
        public string GuideTitle = "";
        public string GuideUrl = "";
        public string Source = "";   // which .json file it came from (shown in warnings)
        /// <summary>
        /// Same default the loader uses when a pack has no "order", so an unnumbered course sorts
        /// after low numbers.
        /// </summary>
        public int Order = 100;
        public readonly List<Lesson> Lessons = new List<Lesson>();
        public readonly List<string> Fields = new List<string>();   // fields this course belongs to, in order
        /// <summary>The parts the course is split into — filled in by the loader.</summary>
        public readonly List<Part> Parts = new List<Part>();
    }

    /// <summary>
    /// A stretch of a course — most courses are one part; a long one is split into several.
    /// </summary>
    internal sealed class Part
    {
        public Course Course;
        public int Index;
        /// <summary>Its own lessons — the same objects the course holds, so the numbers carry through.</summary>
        public readonly List<Lesson> Lessons = new List<Lesson>();
        /// <summary>Whether this part is the whole course (no course, or a course of just one part).</summary>
        public bool IsWholeCourse => Course == null || !(Course.Parts.Count > 1);
        /// <summary>The text for the picker and the heading — just what a short course is called.</summary>
        public string Name => IsWholeCourse ? Course?.Title ?? Title : Course.Title + ", part " + (Index + 1);
        /// <summary>Every stretch of a course carries a part's title — the course's own title, or the one for that part.</summary>
        public string Title = "";
        /// <summary>"Course title, part 3: Part title".</summary>
        public string FullName => IsWholeCourse ? Name : Name + ": " + Title;
    }

    /// <summary>
    /// A field — one thread a course belongs to ("modeling", "rendering"). The picker reads them with
    /// "Courses for" in front, so "Modeling" becomes "Courses for modeling" and shows <see cref="Summary"/>
    /// beside it; "All" is the one entry that isn't a thread but the whole list.
    /// </summary>
    internal sealed class Field
    {
        public const string AllId = "all";

        public string Id = "";
        public string Title = "";          // as the course writes it
        public string Summary = "";        // shown beside the field
        public readonly List<string> CourseIds = new List<string>();

        /// <summary>The heading the picker gives a field: "Courses for modeling", or for the whole list its own title ("All courses" when it has none).</summary>
        public string Label
        {
            get
            {
                var t = (Title ?? "").Trim();
                if (t.Length == 0) t = Id ?? "";
                // The whole-list field never gets the "Courses for" prefix.
                if (IsAll) return t.Length > 0 ? t : "All courses";
                // "Modeling" -> "modeling", but an acronym (USD) is left as it is.
                if (t.Length > 1 && char.IsUpper(t[0]) && char.IsLower(t[1]))
                    t = char.ToLowerInvariant(t[0]) + t.Substring(1);
                return "Courses for " + t;
            }
        }

        public bool IsAll => string.Equals(Id, AllId, StringComparison.OrdinalIgnoreCase);
    }

    internal sealed class Lesson
    {
        public string Id = "";
        public string Title = "";
        public string Guide = "";        // which guide this lesson follows
        public string GuideUrl = "";     // the same guide's online URL — may be empty
        public string Summary = "";
        public readonly List<string> Objectives = new List<string>();
        public readonly List<Step> Steps = new List<Step>();

        public Course Course;
        // the lesson's "setup" array, when it has one
        public System.Text.Json.JsonElement Setup;
        public bool HasSetup = false;

        public Part Part;
        public int Index;

        /// <summary>
        /// The lesson's own URL wins; otherwise the course's, which may itself be empty or null
        /// when there is no course.
        /// </summary>
        public string Url => !string.IsNullOrEmpty(GuideUrl) ? GuideUrl : Course?.GuideUrl;
        /// <summary>"Follows: X" for the guide, or "Based on: X" for the later courses — just the name.</summary>
        public string GuideLine => !string.IsNullOrEmpty(Guide) ? ((Course?.Order ?? 0) < 40 ? "Follows: " : "Based on: ") + Guide : "";
    }

    internal sealed class Step
    {
        public string Id = "";
        public string Title = "";
        public string Text = "";
        public string Command = "";      // "DropSphere" or "DropSphere|_Sphere" (try the first command Rhino has)
        public string Hint = "";
        public string Code = "";         // RhinoCommon or RhinoScript

        public System.Text.Json.JsonElement Check;
        public bool HasCheck = false;
        public readonly List<string> Choices = new List<string>();

        public Lesson Lesson;
        public int Index;
        /// <summary>"<lesson id>/<step id>" - how a course writes a step, so a hint can name the exact one.</summary>
        public string Key => Lesson.Id + "/" + Id;

        /// <summary>The alternative commands of a step, split on '|', trimmed, empty ones left out.</summary>
        public IEnumerable<string> Commands { get { return (Command ?? "").Split('|').Select(c => c.Trim()).Where(c => c.Length > 0); } }

        /// <summary>The first of the commands that Rhino has; null when it has none of them.</summary>
        public string RunnableCommand { get { return Commands.FirstOrDefault(RhinoHasCommand); } }

        public string CommandLabel { get { return RunnableCommand ?? Commands.FirstOrDefault() ?? ""; } }

        private static System.Collections.Generic.HashSet<string> _allCommands;     // every command name Rhino lists, built once and refreshed after a while
        private static int _allCommandsAt = 0;

        /// <summary>Whether Rhino has a command: a direct lookup first (English names too), then the full list of
        /// command names, cached for a minute. When the lookup itself fails, the command is taken as there.</summary>
        internal static bool RhinoHasCommand(string name)
        {
            try
            {
                // the direct lookup first
                if (Rhino.Commands.Command.LookupCommandId(name, true) != System.Guid.Empty) return true;
                // then the list of every command name, cached a while
                int now = System.Environment.TickCount;
                // TickCount wraps, but the subtraction stays correct across the wrap, so the
                // minute is still measured right.
                if (_allCommands == null || now - _allCommandsAt > 60000)
                {
                    // A null from the name list gives an empty set rather than throwing.
                    _allCommands = new System.Collections.Generic.HashSet<string>(Rhino.Commands.Command.GetCommandNames(true, false) ?? new string[0], System.StringComparer.OrdinalIgnoreCase);
                    _allCommandsAt = now;
                }
                return _allCommands.Contains(name);
            }
            catch { return true; }  // a failed lookup never hides a command
        }

        /// <summary>
        /// A step with no check object is shown as reading only.
        /// </summary>
        public bool IsInfo => !HasCheck;
        public bool IsQuiz => HasCheck && string.Equals(J.Str(Check, "type"), "answer", StringComparison.OrdinalIgnoreCase);
    }
}
