/*
 * Tests the tutor's command-line actions end to end in a test host, checking what each action
 * prints and what it changes in the model, the session and the saved progress file. DocKit gives
 * each test its starting point. Empty starts the host and deletes every object. Fresh then resets
 * progress, turns on the all-courses field, scoring and moving on, and opens a lesson through the
 * tutor command. All tests share one TutorSession and one active document, so each must begin with
 * Fresh, Empty or its own setup and put back any global setting it changes.
 */
using System;
using System.IO;
using System.Linq;
using LearnRhino9;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using Xunit;

// The document and session as the tests start each job from: an empty model, no progress.
static class DocKit
{
    public static RhinoDoc Doc => RhinoDoc.ActiveDoc;
    public static TutorSession S => TutorSession.Instance;

    public static void Empty()
    {
        TestRhino.Start();
        // ToList takes a snapshot first, so deleting does not alter the list being walked. Hidden
        // and locked objects are included so nothing from an earlier test is left behind.
        foreach (var o in Doc.Objects.GetObjectList(new ObjectEnumeratorSettings { HiddenObjects = true, LockedObjects = true }).ToList())
        { Doc.Objects.Unlock(o, true); Doc.Objects.Delete(o, true, true); }
    }

    // An empty model, progress cleared, scoring and moving on as they start, the lesson open.
    public static void Fresh(string lesson)
    {
        Empty();
        var s = TutorSession.Start();
        s.ResetProgress();
        // The field "all" makes every course's lessons reachable. Scoring must be on for checks to
        // earn points, and auto-advance must be on for a passed check to move to the next step;
        // tests 7 and 9 rely on both.
        s.SetField("all"); s.SetGameOn(true); s.SetAutoAdvance(true);
        // The lesson is opened through the tutor command itself; the quotes keep "goto L1-01"
        // together as one action.
        TestRhino.Run("-LearnRhino9Tutor \"goto " + lesson + "\"");
    }

    /// <summary>
    /// Returns the new object's id on layer 0 unless told otherwise. A curve goes through AddCurve
    /// and anything else is cast to Brep, so callers may pass only curves or breps.
    /// </summary>
    public static Guid Add(GeometryBase g, string tag = null, string lesson = null, int layer = 0)
    {
        var a = new ObjectAttributes { LayerIndex = layer };
        // Each user string is written only when given, so an untagged object reads back null for
        // lr9.tag.
        if (tag != null) a.SetUserString("lr9.tag", tag);
        if (lesson != null) a.SetUserString("lr9.lesson", lesson);
        return g is Curve c ? Doc.Objects.AddCurve(c, a) : Doc.Objects.AddBrep((Brep)g, a);
    }

    /// <summary>
    /// The box spans two opposite corners; Box(0, 0, 0, 1, 1, 1) gives a unit cube at the origin.
    /// </summary>
    public static Brep Box(double x0, double y0, double z0, double x1, double y1, double z1) =>
        Brep.CreateFromBox(new BoundingBox(new Point3d(x0, y0, z0), new Point3d(x1, y1, z1)));
}

public class CommandJobTests
{
    static TutorSession S => DocKit.S;
    static string Run(params string[] lines) => TestRhino.Run(lines);
    /// <summary>
    /// The action is wrapped in quotes so multi-word actions such as "goto l2-02" or "answer 1000"
    /// reach the command as one argument.
    /// </summary>
    static string Tutor(string action) => Run("-LearnRhino9Tutor \"" + action + "\"");
    /// <summary>
    /// Reads the file as it is on disk, so an assertion on it proves the value was actually saved
    /// and not only held in memory.
    /// </summary>
    static string Saved() => File.ReadAllText(Paths.ProgressFile);

    /// <summary>
    /// The panel counts as beside Layers when it reports the same dock bar as the Layers panel. The
    /// placed flag must be true both in memory and in the saved JSON.
    /// </summary>
    static void AssertBesideLayers()
    {
        Assert.True(Panels.IsPanelVisible(LearnPanel.PanelId));
        Assert.Equal(Panels.PanelDockBar(PanelIds.Layers), Panels.PanelDockBar(LearnPanel.PanelId));
        Assert.IsType<LearnPanel>(Panels.OpenPluginPanel());
        Assert.True(S.Progress.PanelPlaced);
        Assert.Contains("\"panelPlaced\": true", Saved());
    }

    [Fact] // 1
    public void LoadOpensThePanelBesideLayersOnTheFirstRunAndSavesThat()
    {
        TestRhino.Start();
        // Closing the panel and clearing PanelPlaced before saving puts the progress back into its
        // first-run state.
        Panels.ClosePanel(LearnPanel.PanelId);
        S.Progress.PanelPlaced = false;
        S.Progress.Save(false);
        string error = "";
        Assert.Equal(Rhino.PlugIns.LoadReturnCode.Success, LearnRhino9PlugIn.Instance.CallOnLoad(ref error));
        // Pumping the host loop for 0.3 seconds lets work queued during loading finish before the
        // panel is checked.
        Rhino.Host.PumpFor(0.3);
        AssertBesideLayers();
    }

    [Fact] // 2
    public void LearnRhino9OpensThePanelDockedAndSavesThat()
    {
        TestRhino.Start();
        Panels.ClosePanel(LearnPanel.PanelId);
        S.Progress.PanelPlaced = false;
        S.Progress.Save(false);
        Run("LearnRhino9");
        AssertBesideLayers();
    }

    [Fact] // 3
    public void StatusShowsTheStepAndAHintedStepEarnsSevenNotTen()
    {
        DocKit.Fresh("L1-01");
        Tutor("next");
        var status = Tutor("status");
        Assert.Contains("L1-01 The command line (Rhino basics, lesson 1 of 5)", status);
        Assert.Contains("Step 2 of 2: Draw a line", status);
        Assert.Contains("Check: WAITING", status);
        // Moving past the first step with next counts it, so progress reads 1 out of the 12 steps
        // that diag reports across all loaded lessons.
        Assert.Contains("Progress: 1 of 12 steps", status);
        // Asking for the hint marks the step as hinted, which is why the check below scores 7
        // rather than 10.
        Assert.Contains("Hint: Type Line and press Enter.", Tutor("hint"));
        Run("Line 0,0,0 10,0,0");
        Tutor("check");
        // Score keys are the lesson id, a slash and the step id.
        Assert.Equal(7, S.Progress.Score["L1-01/" + S.FindLesson("L1-01").Steps[1].Id]);
    }

    [Fact] // 4
    public void LessonsGotoAndFieldListOpenAndRefuseUnknownIds()
    {
        DocKit.Fresh("L1-01");
        Tutor("next");
        var list = Tutor("lessons");
        Assert.Contains("Drafting basics (Lines and circles to size)", list);
        Assert.Contains("  L1-01  The command line  [1/2]", list);
        // Goto matches ids regardless of case: "l2-02" opens L2-02. An unknown id only prints a
        // refusal and leaves the open lesson unchanged.
        Assert.Contains("LEARN RHINO 9 | L2-02 Holes", Tutor("goto l2-02"));
        Assert.Equal("L2-02", S.Lesson.Id);
        Assert.Contains("no lesson called L9-99", Tutor("goto L9-99"));
        Assert.Equal("L2-02", S.Lesson.Id);
        Assert.Contains("drafting (", Tutor("field"));
        Assert.Contains("Courses: Drafting basics.", Tutor("field drafting"));
        // With the drafting field chosen, lessons lists only that field's courses; "lessons all"
        // overrides the filter for one listing.
        Assert.DoesNotContain("Rhino basics", Tutor("lessons"));
        Assert.Contains("Rhino basics", Tutor("lessons all"));
        Assert.Contains("no field called nowhere", Tutor("field nowhere"));
        Assert.Equal("drafting", S.Field.Id);
        // Restores the shared session's field so later tests are not filtered to drafting.
        S.SetField("all");
    }

    [Fact] // 5
    public void NextBackAndSkipMoveThroughStepsAndLessonsAndSkipEarnsNothing()
    {
        DocKit.Fresh("L1-02");
        var first = S.Step;
        Assert.Contains("Step 2 of 2", Tutor("skip"));
        Assert.True(S.IsSkipped(first));
        // A skipped step gets no score entry at all, not a zero.
        Assert.False(S.Progress.Score.ContainsKey(first.Key));
        Assert.Equal(0, S.Points);
        Assert.Contains("Step 1 of 2", Tutor("back"));
        Tutor("next");
        // On the last step, next first reports the lesson finished and names the next lesson; only
        // the following next opens it.
        Assert.Contains("Lesson finished. Next lesson: L1-03", Tutor("next"));
        Assert.Contains("L1-03 Boxes and spheres", Tutor("next"));
        // Back from a lesson's first step returns to the previous lesson.
        Assert.Contains("L1-02 Circles", Tutor("back"));
    }

    [Fact] // 6
    public void SetupBuildsTheExerciseOnItsLayerAndKeepsAFilledLayerUnlessRebuilt()
    {
        DocKit.Fresh("L1-04");
        Assert.Contains("Exercise ready on layer L1-04 Moving objects.", Tutor("setup"));
        var doc = DocKit.Doc;
        // The exercise sits on a Shapes sublayer under LEARN RHINO 9 and the lesson's own layer.
        Assert.True(doc.Layers.FindByFullPath("LEARN RHINO 9::L1-04 Moving objects::Shapes", -1) >= 0);
        var objs = doc.Objects.GetObjectList(new ObjectEnumeratorSettings()).ToList();
        Assert.Equal(new[] { "ball", "box", "label", "rail" }, objs.Select(o => o.Attributes.GetUserString("lr9.tag")).OrderBy(t => t));
        Assert.All(objs, o => Assert.Equal("L1-04", o.Attributes.GetUserString("lr9.lesson")));
        Assert.Equal("box", Assert.Single(doc.Objects.GetSelectedObjects(false, false)).Attributes.GetUserString("lr9.tag"));
        // A second setup finds the layer already filled and builds nothing, so the four original
        // ids survive unchanged.
        Assert.Contains("already has 4 objects", Tutor("setup"));
        Assert.Equal(objs.Select(o => o.Id), doc.Objects.GetObjectList(new ObjectEnumeratorSettings()).Select(o => o.Id));
        Tutor("rebuild");
        var again = doc.Objects.GetObjectList(new ObjectEnumeratorSettings()).ToList();
        Assert.Equal(4, again.Count);
        // Rebuild replaces rather than adds: the count stays at four and no old id remains.
        Assert.Empty(again.Select(o => o.Id).Intersect(objs.Select(o => o.Id)));
    }

    [Fact] // 7
    public void CheckTicksOffWithPointsAndMovesOnAtOnce()
    {
        DocKit.Fresh("L1-03");
        var first = S.Step;
        Assert.Contains("Check: NOT YET. New boxes: found 0, need one.", Tutor("check"));
        Run("Box 0,0,0 10,10,10");
        var said = Tutor("check");
        Assert.Contains("Check: DONE. Found 1 box.", said);
        Assert.Contains("done, moved on to the next step", said);
        // Because auto-advance is on, a passing check moves straight to step index 1 and records
        // the full 10 points.
        Assert.Equal(1, S.Step.Index);
        Assert.Equal(10, S.Progress.Score[first.Key]);
    }

    [Fact] // 8
    public void AChangeToTheModelIsCheckedByItselfAndEarnsPoints()
    {
        DocKit.Fresh("L1-03");
        var first = S.Step;
        Run("Box 0,0,0 10,10,10");
        // No check command is run. Pumping for one second gives the session time to notice the
        // model change and check the step by itself.
        Rhino.Host.PumpFor(1);
        Assert.True(S.IsDone(first));
        Assert.Equal(10, S.Progress.Score[first.Key]);
    }

    [Fact] // 8
    public void AStateAlreadyThereAtTheStepsStartIsHeldBackOnce()
    {
        // A pack lesson whose check reads a state rather than a change, so the model can meet it at once.
        string pack = Path.Combine(Paths.CoursesFolder, "held-test.json");
        // The courses folder may not exist yet in a fresh home.
        Directory.CreateDirectory(Paths.CoursesFolder);
        File.WriteAllText(pack, "{\"id\":\"heldtest\",\"title\":\"Held\",\"lessons\":[{\"id\":\"HT-01\",\"title\":\"Held\",\"steps\":["
            + "{\"title\":\"A box\",\"text\":\"Draw a box.\",\"check\":{\"type\":\"exists\",\"kind\":\"brep\"}}]}]}");
        try
        {
            // Reload must come before Fresh so the new pack's HT-01 can be found by goto.
            S.Reload();
            DocKit.Fresh("HT-01");
            var step = S.Step;
            // The box is added before StartStep so it is already in the model when the step
            // starts.
            DocKit.Add(DocKit.Box(0, 0, 0, 1, 1, 1));
            S.StartStep(0);                      // as the panel starts a step: the box is there already
            Run("Move 0,0,0 1,0,0");             // nothing selected: a command ends, the model is unchanged
            Rhino.Host.PumpFor(1);
            Assert.False(S.IsDone(step));
            // The pre-existing box alone does not pass; the detail says why.
            Assert.Contains("already there in the model from before", S.Result.Detail);
            // A new box is a change made after the step started, so the check now passes.
            Run("Box 0,0,0 10,10,10");
            Rhino.Host.PumpFor(1);
            Assert.True(S.IsDone(step));
        }
        finally { File.Delete(pack); S.Reload(); Tutor("goto L1-01"); }
    }

    [Fact] // 9
    public void AChoiceNumberAnswersAndAWrongAnswerIsRecorded()
    {
        DocKit.Fresh("L1-02");
        Tutor("next");
        var quiz = S.Step;
        // A wrong choice records the step in Missed and keeps the quiz open.
        Assert.Contains("Not quite.", Tutor("answer 1"));
        Assert.Contains(quiz.Key, S.Progress.Missed);
        Assert.Same(quiz, S.Step);
        var said = Tutor("answer 2");
        Assert.Contains("Check: DONE. Correct: Sphere.", said);
        Assert.Contains("Lesson finished.", said);
        // The quiz was missed once before being answered correctly, so it earns 5 instead of 10.
        Assert.Equal(5, S.Progress.Score[quiz.Key]);
    }

    [Fact] // 9
    public void ATypedValueIsJudgedAgainstOneComputedFromTheModel()
    {
        DocKit.Fresh("L1-05");
        // Setup builds the model whose volume, 1000, is the value the answer is judged against.
        Tutor("setup");
        Assert.Contains("Not quite.", Tutor("answer 900"));
        Assert.Contains("Correct. The volume is 1000.", Tutor("answer 1000"));
        Assert.True(S.IsDone(S.FindLesson("L1-05").Steps[0]));
    }

    [Fact] // 10
    public void ScoreReportsPointsRankStreakTodayAndBadges()
    {
        DocKit.Fresh("L1-03");
        Run("Box 0,0,0 10,10,10");
        Tutor("check");
        var said = Tutor("score");
        // One checked box earns 10 points, which shows as the total, the path's share, today's
        // points and this week's points.
        Assert.Contains("LEARN RHINO 9: 10 points, ", said);
        Assert.Contains(" on the All courses path (10 points in its courses", said);
        Assert.Contains(". Today 10 of ", said);
        Assert.Contains("This week 10 ", said);
        Assert.Contains("Badges ", said);
    }

    [Fact] // 11
    public void SelftestRefusesAModelWithObjectsAndOtherwiseReports()
    {
        DocKit.Empty();
        var mine = DocKit.Add(new LineCurve(new Point3d(0, 0, 0), new Point3d(1, 0, 0)));
        // Selftest refuses while the model holds any object.
        Assert.Contains("This model has 1 objects", Tutor("selftest"));
        const string report = "LEARN RHINO 9 self-test: 7 lessons set up and cleared, 11 checks run, 0 problems.";
        // With force it runs anyway. The following assertion shows it leaves the user's own line
        // as the only object, hidden ones included.
        Assert.Contains(report, Tutor("selftest force"));
        Assert.Equal(mine, Assert.Single(DocKit.Doc.Objects.GetObjectList(new ObjectEnumeratorSettings { HiddenObjects = true })).Id);
        DocKit.Empty();
        // On an empty model the same report comes without force.
        Assert.Contains(report, Tutor("selftest"));
    }

    [Fact] // 12
    public void EchoRepeatsTheLiteralAndDiagPrintsCountsPathsAndPanel()
    {
        TestRhino.Start();
        // Echo shows the literal between brackets, so the double space proves the quoted argument
        // arrives intact.
        Assert.Contains("LEARN RHINO 9 echo: [two  words]", Run("-LearnRhino9Tutor echo \"two  words\""));
        var diag = Tutor("diag");
        Assert.Contains("Courses: 2, lessons: 7, steps: 12", diag);
        Assert.Contains("Progress file: " + Paths.ProgressFile, diag);
        Assert.Contains("Panel: panel open: ", diag);
    }
}
