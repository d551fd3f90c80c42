/*
 * Tests how CurriculumLoader turns course pack JSON into courses, lessons, steps, parts and
 * fields, and which faults become warnings instead of failures. Load writes four packs through
 * TestHome.Fresh in a lenient JSON with single quotes, a comment and a trailing comma. It loads
 * them alongside the built-in packs, keeps only the dropped-in courses and calls NoPacks before
 * returning. The built-in test loads with no extra packs and expects no warnings at all.
 */
using System.Collections.Generic;
using System.Linq;
using LearnRhino9;
using Xunit;
using static TestHome;

public class CurriculumTests
{
    static List<Course> Load(List<string> warnings)
    {
        // a.json mixes good lessons with four faults: a lesson with no id, one with an empty step
        // list, one whose check is a string, and a part starting at an unknown lesson. b.json is
        // cut short. c.json has no id and a lesson a1 that differs from A1 only in case. d.json's
        // lesson has no steps.
        Fresh(("a.json", "{'id':'alpha','title':'Alpha','order':20,'fields':['modeling','Modeling']," +
                "'parts':[{'first':'a3','title':'Second'},{'first':'nope'}],'lessons':[" +
                "{'id':'A1','steps':[{'text':'read'},{'id':'draw','check':{'type':'command','name':'Line'}}]}," +
                "{'title':'no id','steps':[{'text':'x'}]}," +
                "{'id':'A2','steps':[]}," +
                "{'id':'A3','steps':[{'check':'not an object'}]}," +
                "{'id':'A4','steps':[{'text':'x'}]}, // comments and trailing commas are fine\n]}"),
              ("b.json", "{'id':'broken','lessons':["),
              ("c.json", "{'title':'gamma','order':10,'fields':'Rendering','lessons':[" +
                "{'id':'a1','steps':[{'text':'dup'}]},{'id':'G1','steps':[{'text':'g'}]}]}"),
              ("d.json", "{'id':'delta','lessons':[{'id':'D1'}]}"));
        // The built-in packs load too; these tests look at the dropped-in ones.
        var courses = CurriculumLoader.LoadAll(warnings).Where(c => !c.Source.StartsWith("built-in")).ToList();
        NoPacks();
        return courses;
    }

    [Fact]
    public void BrokenPacksAndLessonsAreSkippedWithAWarningWhileTheRestLoad()
    {
        var warnings = new List<string>();
        var courses = Load(warnings);
        Assert.Equal(new[] { "c", "alpha" }, courses.Select(c => c.Id));    // by order; id defaults to the file name
        Assert.Equal(new[] { "G1" }, courses[0].Lessons.Select(l => l.Id)); // a1 is alpha's A1
        var alpha = courses[1];
        // Index counts only kept lessons, so A3 is 1 even though A2 came between.
        Assert.Equal(new[] { ("A1", 0), ("A3", 1), ("A4", 2) }, alpha.Lessons.Select(l => (l.Id, l.Index)));
        var a1 = alpha.Lessons[0];
        // A step with no id takes its 1-based position, giving A1/1. A step with no check is an
        // info step.
        Assert.Equal(new[] { ("A1/1", true), ("A1/draw", false) }, a1.Steps.Select(s => (s.Key, s.IsInfo)));
        Assert.True(alpha.Lessons[1].Steps[0].IsInfo);                     // a check that isn't an object
        string[] expected = { "a lesson has no id", "lesson A2 has no steps", "part starts at nope",
                              "Skipped course pack b.json", "lesson id a1 is already used", "lesson D1 has no steps" };
        // Comparing the count as well stops unexpected extra warnings from passing.
        Assert.Equal(expected.Length, warnings.Count);
        foreach (var w in expected) Assert.Contains(warnings, x => x.Contains(w));
    }

    [Fact]
    public void PartsSplitACourseAtTheLessonsTheyNameAndEveryLessonHasOne()
    {
        var alpha = Load(new List<string>()).Single(c => c.Id == "alpha");
        Assert.Equal(2, alpha.Parts.Count);
        var (one, two) = (alpha.Parts[0], alpha.Parts[1]);
        string Ids(Part p) => string.Join(" ", p.Lessons.Select(l => l.Id));
        // The first part is implicit and takes the course title. The part starting at a3 matches
        // A3 and runs to the end, and the part naming nope is dropped with a warning.
        Assert.Equal(("Alpha", "Alpha, part 1: Alpha", "A1"), (one.Title, one.FullName, Ids(one)));
        Assert.Equal(("Alpha, part 2", "Alpha, part 2: Second", "A3 A4"), (two.Name, two.FullName, Ids(two)));
        Assert.All(alpha.Lessons, l => Assert.Same(l.Index == 0 ? one : two, l.Part));
    }

    [Fact]
    public void FieldsGroupTheCoursesThatNameThem()
    {
        var warnings = new List<string>();
        var courses = Load(warnings);
        var fields = CurriculumLoader.LoadFields(courses, warnings);
        // fields.json's own fields first, then those only a course names
        Assert.Equal(new[] { "all", "modeling", "drafting", "Rendering" }, fields.Select(f => f.Id));
        Assert.Equal(new[] { "basics", "alpha" }, fields[1].CourseIds);       // named twice, listed once
        Assert.Equal(new[] { "alpha" }, CurriculumLoader.CoursesIn(fields[1], courses).Select(c => c.Id));
        var all = CurriculumLoader.CoursesIn(fields[0], courses);
        Assert.Equal(courses, all);
        // The "all" field yields every course, but as a new list rather than the one passed in.
        Assert.NotSame(courses, all);
        var empty = new Field { Id = "x" };
        empty.CourseIds.Add("gone");
        Assert.Equal(courses, CurriculumLoader.CoursesIn(empty, courses));    // nothing loaded: show everything
    }

    [Fact]
    public void TheBuiltInPacksLoadWithNoWarningsInTheirFieldsAndParts()
    {
        Fresh();
        var warnings = new List<string>();
        var courses = CurriculumLoader.LoadAll(warnings);
        var fields = CurriculumLoader.LoadFields(courses, warnings);
        Assert.Empty(warnings);
        Assert.Equal(new[] { "basics", "drafting" }, courses.Select(c => c.Id));
        // The basics course is split into two parts at L1-04.
        Assert.Equal(new[] { "L1-01 L1-02 L1-03", "L1-04 L1-05" }, courses[0].Parts.Select(p => string.Join(" ", p.Lessons.Select(l => l.Id))));
        Assert.Equal(new[] { "drafting" }, CurriculumLoader.CoursesIn(fields.Single(f => f.Id == "drafting"), courses).Select(c => c.Id));
    }
}
