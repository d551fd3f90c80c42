using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace LearnRhino9
{
    /// <summary>Where the plugin keeps its files, and what it's called — built-in lessons are read straight out
    /// of the assembly, whichever folder it was installed in.</summary>
    internal static class Paths
    {
        /// <summary>%LOCALAPPDATA%\LearnRhino9 — progress and the courses read at run time.</summary>
        public static string Root
        {
            get
            {
                var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // Falls back to the user profile when no local application data folder is
                // reported.
                if (string.IsNullOrEmpty(root)) root = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                return Path.Combine(root, "LearnRhino9");
            }
        }

        public static string ProgressFile => Path.Combine(Root, "progress.json");
        public static string CoursesFolder => Path.Combine(Root, "Courses");
    }

    /// <summary>
    /// Finds, parses and checks courses — the scripting surface for making more: drop another *.json course
    /// into %LocalAppData%\LearnRhino9\Courses and it shows up; no compiling.
    /// Lenient by design: a course that fails to read is skipped and the problem is shown, the others still load.
    /// </summary>
    internal static class CurriculumLoader
    {
        private const string ResourcePrefix = "LearnRhino9.Lessons.";
        private const string FieldsResource = "LearnRhino9.fields.json";

        /// <summary>Course packs may hold trailing commas and comments.</summary>
        private static JsonDocumentOptions PackOptions => new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };

        public static List<Course> LoadAll(List<string> warnings)
        {
            var courses = new List<Course>();
            // Shared across every pack, so a lesson id is unique over all courses, compared
            // ignoring case; the first pack read keeps it.
            var lessonIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // the ones that ship with the plugin
            var asm = typeof(CurriculumLoader).Assembly;
            // Sorted by name so built-in packs load, and claim lesson ids, in the same order every
            // time.
            var names = asm.GetManifestResourceNames().OrderBy(n => n, StringComparer.Ordinal);
            foreach (var name in names)
            {
                if (!name.StartsWith(ResourcePrefix, StringComparison.Ordinal) || !name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    using var stream = asm.GetManifestResourceStream(name);
                    using var reader = new StreamReader(stream, Encoding.UTF8);
                    // The label drops the resource prefix; Parse also uses it for the default
                    // course id.
                    Parse(reader.ReadToEnd(), "built-in " + name.Substring(ResourcePrefix.Length), courses, lessonIds, warnings);
                }
                catch (Exception ex) { warnings.Add("Could not read built-in lessons " + name + ": " + ex.Message); }
            }

            // courses added on this Rhino install
            try
            {
                if (Directory.Exists(Paths.CoursesFolder))
                    foreach (var file in Directory.GetFiles(Paths.CoursesFolder, "*.json").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                    {
                        // One pack that fails to parse is reported and skipped; the others still
                        // load.
                        try { Parse(File.ReadAllText(file, Encoding.UTF8), file, courses, lessonIds, warnings); }
                        catch (Exception ex) { warnings.Add("Skipped course pack " + Path.GetFileName(file) + ": " + ex.Message); }
                    }
            }
            catch (Exception ex) { warnings.Add("Could not read the course pack folder: " + ex.Message); }

            // Order first, then title ignoring case, so equal orders still sort the same way every
            // run.
            courses.Sort((a, b) => { int c = a.Order.CompareTo(b.Order); return c != 0 ? c : string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase); });
            return courses;
        }

        /// <summary>One course pack (a JSON document) onto <paramref name="courses"/>.</summary>
        private static void Parse(string json, string source, List<Course> courses, HashSet<string> lessonIds, List<string> warnings)
        {
            // The document is disposed when Parse ends, which is why setup and check are cloned
            // below.
            using var document = JsonDocument.Parse(json, PackOptions);
            var doc = document.RootElement;

            var course = new Course
            {
                Id = J.Str(doc, "id", Path.GetFileNameWithoutExtension(source)),
                Title = J.Str(doc, "title", "Course"),
                Subtitle = J.Str(doc, "subtitle", ""),
                GuideTitle = J.Str(doc, "guideTitle", ""),
                GuideUrl = J.Str(doc, "guideUrl", ""),
                Order = J.Int(doc, "order", 100),
                Source = source,
            };
            course.Fields.AddRange(J.StrList(doc, "fields"));

            // n only counts lessons kept, so indexes stay without gaps after skipped ones.
            int n = 0;  // lessons are numbered within their course
            foreach (var item in J.Arr(doc, "lessons"))
            {
                var id = J.Str(item, "id", "");
                if (string.IsNullOrWhiteSpace(id)) { warnings.Add(source + ": a lesson has no id and was skipped."); continue; }
                // The id is claimed before the steps are read, so a lesson later dropped for
                // having no steps still holds its id.
                if (!lessonIds.Add(id)) { warnings.Add(source + ": lesson id " + id + " is already used and was skipped."); continue; }

                var lesson = new Lesson
                {
                    Id = id,
                    Title = J.Str(item, "title", id),
                    Guide = J.Str(item, "guide", ""),
                    GuideUrl = J.Str(item, "guideUrl", ""),
                    Summary = J.Str(item, "summary", ""),
                    Course = course,
                    Index = n,
                };
                lesson.Objectives.AddRange(J.StrList(item, "objectives"));
                // the lesson's setup, when it is an array
                if (item.TryProp("setup", out var setupEl) && setupEl.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    // Cloned so the element survives the disposal of the document.
                    lesson.Setup = setupEl.Clone();
                    // An empty setup array is kept but marked as having no setup.
                    lesson.HasSetup = setupEl.GetArrayLength() > 0;
                }

                int s = 0;  // steps are numbered within their lesson
                foreach (var st in J.Arr(item, "steps"))
                {
                    var step = new Step
                    {
                        Id = J.Str(st, "id", (s + 1).ToString()),
                        Title = J.Str(st, "title", ""),
                        Text = J.Str(st, "text", ""),
                        Command = J.Str(st, "command", ""),
                        Hint = J.Str(st, "hint", ""),
                        Code = J.Str(st, "code", ""),
                        Lesson = lesson,
                        Index = s,
                    };
                    if (st.TryProp("check", out var check) && check.ValueKind == JsonValueKind.Object)
                    {
                        // Cloned for the same reason as setup; a check that isn't an object leaves
                        // the step as reading only.
                        step.Check = check.Clone();
                        step.HasCheck = true;
                        step.Choices.AddRange(J.StrList(check, "choices"));
                    }
                    lesson.Steps.Add(step);
                    s++;
                }
                if (lesson.Steps.Count == 0) { warnings.Add(source + ": lesson " + id + " has no steps and was skipped."); continue; }

                course.Lessons.Add(lesson);
                n++;
            }

            // A course with no usable lessons is dropped quietly, after its lessons already gave
            // warnings.
            if (course.Lessons.Count == 0) return;
            BuildParts(course, doc, source, warnings);
            courses.Add(course);
        }

        /// <summary>"parts" - where the course breaks into its stretches, as the lesson a stretch starts at - or one, for a course with none written (most are one stretch).</summary>
        private static void BuildParts(Course course, JsonElement root, string source, List<string> warnings)
        {
            var firsts = new List<KeyValuePair<int, string>>();   // each starting lesson, and the stretch's own title
            foreach (var pt in J.Arr(root, "parts"))
            {
                var first = J.Str(pt, "first", "");
                // Part starts are matched to lesson ids ignoring case, the same way ids are kept
                // unique.
                int at = course.Lessons.FindIndex(l => string.Equals(l.Id, first, StringComparison.OrdinalIgnoreCase));
                if (at < 0) { warnings.Add(source + ": a part starts at " + first + ", which isn't a lesson in " + course.Title + "."); continue; }
                firsts.Add(new KeyValuePair<int, string>(at, J.Str(pt, "title", course.Title)));
            }
            // Two parts starting at the same lesson keep the first one written; then starts are
            // put in lesson order.
            firsts = firsts.GroupBy(x => x.Key).Select(g => g.First()).OrderBy(x => x.Key).ToList();
            // The course always opens with a part, titled by the course, when none starts at its
            // first lesson.
            if (firsts.Count == 0 || firsts[0].Key != 0) firsts.Insert(0, new KeyValuePair<int, string>(0, course.Title));
            for (int i = 0; i < firsts.Count; i++)
            {
                var part = new Part { Title = firsts[i].Value, Course = course, Index = i };
                // Each part runs up to the next start; the last one runs to the end, so every
                // lesson belongs to exactly one part.
                int end = i + 1 < firsts.Count ? firsts[i + 1].Key : course.Lessons.Count;
                for (int k = firsts[i].Key; k < end; k++)
                {
                    part.Lessons.Add(course.Lessons[k]);
                    course.Lessons[k].Part = part;
                }
                course.Parts.Add(part);
            }
        }

        /// <summary>The built-in list of fields, with each course added to the fields it names — a field a course
        /// names that isn't on the built-in list still gets offered.</summary>
        public static List<Field> LoadFields(List<Course> courses, List<string> warnings)
        {
            var fields = new List<Field>();
            try
            {
                using var stream = typeof(CurriculumLoader).Assembly.GetManifestResourceStream(FieldsResource);
                // A missing fields resource is no error; only the "All" field and the fields
                // courses name are offered then.
                if (stream != null)
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                    using (var doc = JsonDocument.Parse(reader.ReadToEnd(), PackOptions))
                        foreach (var item in J.Arr(doc.RootElement, "fields"))
                        {
                            var id = J.Str(item, "id", "");
                            // A repeated field id keeps the first entry, compared ignoring case.
                            if (string.IsNullOrWhiteSpace(id) || fields.Any(f => string.Equals(f.Id, id, StringComparison.OrdinalIgnoreCase))) continue;
                            var f = new Field { Id = id, Title = J.Str(item, "title", id), Summary = J.Str(item, "summary", "") };
                            f.CourseIds.AddRange(J.StrList(item, "courses"));
                            fields.Add(f);
                        }
            }
            catch (Exception ex) { warnings.Add("Could not read the list of fields: " + ex.Message); }

            // "All" is always present, put first when the list did not have it.
            if (!fields.Any(f => f.IsAll)) fields.Insert(0, new Field { Id = Field.AllId, Title = "All courses" });

            // a field named by a course but not on the built-in list is offered after all
            foreach (var course in courses)
                foreach (var fid in course.Fields)
                {
                    // Courses naming "all" are skipped; that field lists everything anyway.
                    if (string.IsNullOrWhiteSpace(fid) || string.Equals(fid, Field.AllId, StringComparison.OrdinalIgnoreCase)) continue;
                    var f = fields.FirstOrDefault(x => string.Equals(x.Id, fid, StringComparison.OrdinalIgnoreCase));
                    if (f == null) { f = new Field { Id = fid, Title = fid }; fields.Add(f); }
                    // Added only once per field even if a course names it twice.
                    if (!f.CourseIds.Contains(course.Id, StringComparer.OrdinalIgnoreCase)) f.CourseIds.Add(course.Id);
                }
            return fields;
        }

        /// <summary>Every course in a field, with a field that turns out empty shown as everything instead.</summary>
        public static List<Course> CoursesIn(Field field, List<Course> courses)
        {
            // Copied so a caller changing the list never changes the loaded courses.
            if (field == null || field.IsAll) return courses.ToList();
            var mine = courses.Where(c => field.CourseIds.Contains(c.Id, StringComparer.OrdinalIgnoreCase)).ToList();
            // A field with no matching course loaded shows every course rather than an empty list.
            return mine.Count > 0 ? mine : courses.ToList();
        }
    }
}
