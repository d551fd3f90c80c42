/*
 * Tests the tutor's docked panel through PanelScreen. Each '!' line acts on a control by its label
 * (click, pick, tick, type), and a bare '!' returns the screen as text for the tests to search.
 * Ui.At gives each test one start: it opens the panel, stops any running AiReplyWatch, clicks
 * Clear, deletes all objects, resets progress and settings, and opens a lesson at a step. Pump
 * runs the host loop, which is needed wherever the panel reacts later, such as moving on after a
 * check. Reply queues the answer to the next prompt.
 */
using System;
using System.IO;
using System.Linq;
using Eto.Forms;
using LearnRhino9;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using Xunit;

// The panel as the stand-in Rhino shows it, driven through its screen ('!' lines) and pumped as Rhino's loop does.
static class Ui
{
  public static TutorSession S => TutorSession.Instance;
  public static RhinoDoc Doc => RhinoDoc.ActiveDoc;

  public static Control Panel
  {
    get
    {
      // Reading Panel opens the panel with the LearnRhino9 command if it is not already open, so
      // any test can start by touching it.
      TestRhino.Start();
      if (Panels.OpenPluginPanel() == null) TestRhino.Run("LearnRhino9");
      return (Control)Panels.OpenPluginPanel();
    }
  }

  /// <summary>
  /// Returns the screen text from all the lines, joined in order.
  /// </summary>
  public static string Act(params string[] lines) => string.Concat(lines.Select(l => PanelScreen.Act(l, Panel)));
  public static string Show() => Act("!");
  public static void Pump(double seconds = 0.1) => Host.PumpFor(seconds);
  /// <summary>
  /// Swaps RhinoApp.InputReader for one over the line plus a newline, so the next prompt or yes/no
  /// question reads it. Several answers can be joined with \n, as the Box test does.
  /// </summary>
  public static void Reply(string line) => RhinoApp.InputReader = new StringReader(line + "\n");

  // The starting point: an empty model, no progress, default settings, the lesson open at that step.
  public static void At(string lesson, int step = 0)
  {
    _ = Panel;
    // Keeps stopping and pumping until no reply watch is current, so one left running by an
    // earlier test cannot act during this one.
    while (AiReplyWatch.Current != null) { AiReplyWatch.Current.Stop(); Pump(0.3); }
    Act("!click Clear");
    foreach (var o in Doc.Objects.GetObjectList(new ObjectEnumeratorSettings { HiddenObjects = true }).ToList()) Doc.Objects.Delete(o, true, true);
    S.ResetProgress();
    S.SetAutoAdvance(true); S.SetGameOn(true); S.SetAgent("auto"); S.SetField("all");
    // The step index is zero-based: At("L1-02", 1) opens the quiz, the second step.
    S.OpenLesson(S.FindLesson(lesson), step);
    Pump();
  }

  /// <summary>
  /// Adds an untagged cube with its corner at (x0, 0, 0); AddBox(0, 10) spans 0 to 10 on each axis.
  /// </summary>
  public static Guid AddBox(double x0, double size) =>
    Doc.Objects.AddBrep(Brep.CreateFromBox(new BoundingBox(new Point3d(x0, 0, 0), new Point3d(x0 + size, size, size))), new ObjectAttributes());
}

public class PanelJobTests
{
  static TutorSession S => Ui.S;

  [Fact]
  public void FieldCourseAndLessonDropDownsSwitchTheLesson()
  {
    Ui.At("L1-01");
    // Picking a field limits the course list. Picking a course then opens its first lesson, and
    // the old course disappears from the screen.
    Ui.Act("!pick Courses for drafting");
    Assert.Equal("drafting", S.Field.Id);
    Ui.Act("!pick Drafting basics");
    Assert.Equal("L2-01", S.Lesson.Id);
    Assert.DoesNotContain("Rhino basics", Ui.Show());
    Ui.Act("!pick L2-02");
    Assert.Equal("L2-02", S.Lesson.Id);
    Assert.Contains("L2-02  Holes", Ui.Show());
  }

  [Fact]
  public void HeaderMapDotOpensItsLesson()
  {
    Ui.At("L1-01");
    var header = Ui.Panel is Panel p ? ((Container)p).Children.OfType<Drawable>().First() : null;
    // Invalidating and pumping gives the header a paint pass before its width is used.
    header.Invalidate(); Ui.Pump();
    // Mouse-downs are raised left to right along y 50 until one changes the lesson; the first
    // change must have opened L1-02.
    for (int x = 0; x < header.Width && S.Lesson.Id == "L1-01"; x++)
      HeadlessEto.Raise(header, "OnMouseDown", new MouseEventArgs(MouseButtons.Primary, Keys.None, new Eto.Drawing.PointF(x, 50)));
    Assert.Equal("L1-02", S.Lesson.Id);
  }

  [Fact]
  public void StepCardBackSkipNextAndCheckMove()
  {
    Ui.At("L1-03");
    Assert.Contains("STEP 1 OF 2  |  TASK", Ui.Show());
    Ui.Act("!click Check");
    Assert.Contains("Not yet.", Ui.Show());
    Ui.Act("!click Skip");
    Assert.Contains("STEP 2 OF 2", Ui.Show());
    // Skip records exactly one skipped key for the lesson.
    Assert.Contains("L1-03/", S.Progress.Skipped.Single());
    Ui.Act("!click Back");
    Assert.Equal(0, S.Step.Index);
    Ui.Act("!click Next");
    Assert.Equal(1, S.Step.Index);
    Assert.Contains("[Copy code]", Ui.Show());
  }

  [Fact]
  public void HintLinkShowsTheHintAndCostsThreePoints()
  {
    Ui.At("L1-03");
    Ui.Act("!click Show hint");
    var shown = Ui.Show();
    Assert.Contains("The two corners sit across the box", shown);
    Assert.Contains("<Hide hint>", shown);
    // Opening the hint marks the step as hinted, so the later check scores 7.
    Assert.Contains(S.Step.Key, S.Progress.Hinted);
    Ui.AddBox(0, 10);
    Ui.Act("!click Check");
    Assert.Equal(7, S.Progress.Score[S.Progress.Done.Single()]);
  }

  [Fact]
  public void ThemeSwitchKeepsTheTypedAnswerAndTheOpenHint()
  {
    Ui.At("L2-02");
    Ui.Act("!type 1 12", "!click Show hint");
    // Reflection reaches the headless SystemColors values so ControlBackground can be overridden
    // to black.
    var colours = (System.Collections.Generic.Dictionary<string, object>)typeof(HeadlessHandler)
      .GetField("_values", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
      .GetValue(Eto.Platform.Instance.CreateShared<Eto.Drawing.SystemColors.IHandler>());
    colours["ControlBackground"] = Eto.Drawing.Colors.Black;  // the app turns dark
    try
    {
      // The 2.5-second pump lets the panel react to the colour change before the screen is read.
      Ui.Pump(2.5);
      var shown = Ui.Show();
      Assert.Contains("{12}", shown);
      Assert.Contains("<Hide hint>", shown);
    }
    finally { colours.Remove("ControlBackground"); Ui.Pump(2.5); }
  }

  [Fact]
  public void ChoiceAndSubmitAnswerAQuiz()
  {
    Ui.At("L1-02", 1);
    Ui.Act("!pick Box", "!click Submit");
    Assert.Contains("Not yet.", Ui.Show());
    // A wrong choice is recorded in Missed. The quiz stays open, so Sphere can still be submitted.
    Assert.Contains(S.Step.Key, S.Progress.Missed);
    Ui.Act("!pick Sphere", "!click Submit");
    Assert.Contains("✓", Ui.Show());
    Assert.Contains(S.Step.Key, S.Progress.Done);
  }

  [Fact]
  public void AnswerBoxAndSubmitTakeAComputedValue()
  {
    Ui.At("L2-02");
    // The answer 12 only makes sense after the exercise is built, since the value is computed from
    // the model.
    Ui.Act("!click Set up exercise", "!type 1 12", "!click Submit");
    Assert.Contains("✓", Ui.Show());
    Assert.True(S.IsDone(S.Lesson.Steps[0]));
  }

  [Fact]
  public void StartButtonRunsTheStepsCommand()
  {
    Ui.At("L1-03");
    // The two lines answer the Box command's two corner prompts in turn.
    Ui.Reply("0,0,0\n10,10,10");
    Ui.Act("!click Start Box");
    // Pumping lets the command finish and the step check itself without a Check click.
    Ui.Pump(1.5);
    Assert.Contains("Box from 0,0,0 to 10,10,10.", RhinoApp.CommandHistoryWindowText);
    Assert.True(S.IsDone(S.Lesson.Steps[0]));
  }

  [Fact]
  public void FinishedLessonCardShowsStarsPointsAndTheNextLesson()
  {
    Ui.At("L1-01");
    Ui.Act("!click Next");
    TestRhino.Run("_Line 0,0,0 10,0,0");
    Ui.Act("!click Check");
    Ui.Pump(2);
    var card = Ui.Show();
    Assert.Contains("LESSON COMPLETE", card);
    Assert.Contains("Three stars", card);
    // The card's total is its own sum: 12 + 20 + 30 = 62.
    Assert.Contains("62 points: 12 for the steps, 20 for finishing and 30 for a clean run.", card);
    Ui.Act("!click Next lesson: L1-02");
    Assert.Equal("L1-02", S.Lesson.Id);
  }

  [Fact]
  public void SetUpExerciseKeepsAFilledLayerOnNoAndRebuildsOnYes()
  {
    Ui.At("L1-04");
    Ui.Act("!click Set up exercise");
    var built = S.ExerciseObjectCount();
    var first = Ui.Doc.Objects.GetObjectList(new ObjectEnumeratorSettings()).Select(o => o.Id).ToList();
    Assert.Equal(4, built);
    // "n" to the rebuild question keeps the layer as it is. "y" rebuilds it with the same count
    // but no old ids.
    Ui.Reply("n");
    Ui.Act("!click Set up exercise");
    Assert.Equal(first, Ui.Doc.Objects.GetObjectList(new ObjectEnumeratorSettings()).Select(o => o.Id).ToList());
    Ui.Reply("y");
    Ui.Act("!click Set up exercise");
    var now = Ui.Doc.Objects.GetObjectList(new ObjectEnumeratorSettings()).Select(o => o.Id).ToList();
    Assert.Equal(built, now.Count);
    Assert.Empty(now.Intersect(first));
  }

  [Fact]
  public void CheckTicksOffAndMovesOnAfterABeat()
  {
    Ui.At("L1-03");
    Ui.AddBox(0, 10);
    Ui.Act("!click Check");
    Assert.Contains("+10 Moving on.", Ui.Show());
    // The check passes at once, but the step stays at index 0 until the pause shown by "Moving
    // on." has passed.
    Assert.Equal(0, S.Step.Index);
    Ui.Pump(2);
    Assert.Equal(1, S.Step.Index);
  }

  [Fact]
  public void MoveOnWhenDoneOffKeepsTheCheckedStep()
  {
    Ui.At("L1-03");
    // At turned auto-advance on, so one tick turns it off.
    Ui.Act("!tick Move on when a step is done");
    Assert.False(S.Progress.AutoAdvance);
    Ui.AddBox(0, 10);
    Ui.Act("!click Check");
    Ui.Pump(2);
    Assert.Equal(0, S.Step.Index);
    Assert.DoesNotContain("Moving on", Ui.Show());
  }

  [Fact]
  public void PointsOffHidesTheProgressBlockAndKeepsCounting()
  {
    Ui.At("L1-01");
    Ui.Act("!tick Points, streaks and badges");
    Assert.False(S.Progress.GameOn);
    // A second tick turns points back on and the block returns.
    Assert.DoesNotContain("YOUR PROGRESS", Ui.Show());
    Ui.Act("!tick Points, streaks and badges");
    Assert.Contains("YOUR PROGRESS", Ui.Show());
  }

  [Fact]
  public void DailyGoalAndStreakTargetAreSavedAndShown()
  {
    Ui.At("L1-01");
    Ui.Act("!pick Daily goal: 100", "!pick Streak: 3 days");
    Assert.Equal(100, S.Progress.DailyGoal);
    Assert.Equal(3, S.Progress.StreakTarget);
    Assert.Contains("daily goal of 100", Ui.Show());
    var file = File.ReadAllText(Paths.ProgressFile);
    // Both choices are written to the progress file as well as held in the session.
    Assert.Contains("\"dailyGoal\": 100", file);
    Assert.Contains("\"streakTarget\": 3", file);
  }

  [Fact]
  public void CoursePacksOpensTheFolder()
  {
    Ui.At("L1-01");
    // Opening the folder is seen on console output as its file URI, so output is captured and
    // restored even if the click throws.
    var was = Console.Out; var seen = new StringWriter();
    Console.SetOut(seen);
    try { Ui.Act("!click Course packs"); } finally { Console.SetOut(was); }
    Assert.True(Directory.Exists(Paths.CoursesFolder));
    Assert.Contains("Open: " + new Uri(Paths.CoursesFolder).AbsoluteUri, seen.ToString());
    Assert.Contains("Drop course pack .json files in", Ui.Show());
  }

  [Fact]
  public void ResetProgressClearsOnlyAfterYes()
  {
    Ui.At("L1-03");
    Ui.Act("!click Skip");
    // Reset asks first. "n" keeps the skipped step, and "y" clears it and returns to L1-01.
    Ui.Reply("n");
    Ui.Act("!click Reset progress");
    Assert.Single(S.Progress.Skipped);
    Ui.Reply("y");
    Ui.Act("!click Reset progress");
    Assert.Empty(S.Progress.Skipped);
    Assert.Equal("L1-01", S.Lesson.Id);
  }

  [Fact]
  public void ProgressIsSavedMergedWithTheFileAndReadBack()
  {
    Ui.At("L1-01");
    Ui.Act("!click Next");
    Assert.Contains("\"L1-01/", File.ReadAllText(Paths.ProgressFile));
    // Another Rhino window ticks off a step in the meantime.
    var other = File.ReadAllText(Paths.ProgressFile).Replace("\"done\": [", "\"done\": [\n    \"L2-01/1\",");
    File.WriteAllText(Paths.ProgressFile, other);
    // The save after Skip keeps the other window's entry: it shows up in the file read back and in
    // the session.
    Ui.Act("!click Skip");
    var back = Progress.Load();
    Assert.Contains("L2-01/1", back.Done);
    Assert.Contains(S.Lesson.Steps[1].Key, back.Skipped);
    Assert.Contains("L2-01/1", S.Progress.Done);
  }

  [Fact]
  public void CoursePackShowsAfterReloadAndABrokenOneIsSkippedWithAWarning()
  {
    Ui.At("L1-01");
    Directory.CreateDirectory(Paths.CoursesFolder);
    string good = Path.Combine(Paths.CoursesFolder, "zz-pack.json"), bad = Path.Combine(Paths.CoursesFolder, "broken.json");
    File.WriteAllText(good, "{\"id\":\"pk\",\"title\":\"Pack course\",\"order\":60,\"lessons\":[{\"id\":\"PK-01\",\"title\":\"Packed\",\"steps\":[{\"text\":\"Read.\"}]}]}");
    File.WriteAllText(bad, "{ \"id\": ");
    try
    {
      // Both packs go into the courses folder before the reload. The broken one is named in the
      // panel and in diag, while the good one becomes pickable.
      Ui.Act("!click Reload lessons");
      var shown = Ui.Show();
      Assert.Contains("Pack course", shown);
      Assert.Contains("Skipped course pack broken.json", shown);
      Assert.Contains("Lessons reloaded with warnings", shown);
      Assert.Contains("Skipped course pack broken.json", TestRhino.Run("-LearnRhino9Tutor diag"));
      Ui.Act("!pick Pack course");
      Assert.Equal("PK-01", S.Lesson.Id);
    }
    finally { File.Delete(good); File.Delete(bad); Ui.Act("!click Reload lessons"); }
  }

  [Fact]
  public void FinishedLessonPictureGoesToTheGallery()
  {
    Ui.At("L1-03");
    // The gallery is emptied first so the count shown afterwards is exactly one.
    foreach (var f in Directory.Exists(ModelPicture.GalleryFolder) ? Directory.GetFiles(ModelPicture.GalleryFolder) : new string[0]) File.Delete(f);
    Ui.Act("!click Set up exercise");
    TestRhino.Run("_Box 0,0,0 10,10,10");
    // Skipping both steps finishes the lesson, which saves the lesson's picture as L1-03.png.
    Ui.Act("!click Skip", "!click Skip");
    var png = Path.Combine(ModelPicture.GalleryFolder, "L1-03.png");
    Assert.True(File.Exists(png));
    Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(png).Take(4));
    var shown = Ui.Show();
    Assert.Contains("(picture)", shown);
    Assert.Contains("<Your models (1)>", shown);
  }
}
