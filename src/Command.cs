/*
 * Two Rhino commands work on a session obtained from TutorSession.Start. The first shows the
 * docked panel and, on its first run, sets the PanelPlaced flag in the saved progress. The second
 * reads one action word from the command line, with an optional argument after it, and sends it
 * through a switch to the session, Game, Exercise and other helpers. Most actions then print the
 * session's description lines. The check and answer actions also call MoveOnIfPassed, which moves
 * to the next step only when the session reports that a move is waiting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace LearnRhino9;

// Opens the LEARN RHINO 9 panel docked and records that it has been placed once.
[System.Runtime.InteropServices.Guid("77637039-8e16-4952-a4a7-52615fb9bce3")]
public sealed partial class LearnRhino9Command : Command
{
    public override string EnglishName => "LearnRhino9";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var s = TutorSession.Start();
        PanelPlacement.ShowDocked();
        // The flag is written and saved only once, so later runs open the panel without touching
        // the progress file.
        if (!s.Progress.PanelPlaced)
        {
            s.Progress.PanelPlaced = true;
            s.Progress.Save(true);
        }
        return Result.Success;
    }
}

// A command-line twin of the panel: it drives the same session so a macro can walk a lesson's steps.
[System.Runtime.InteropServices.Guid("1261b03d-80b8-4c40-ad7a-b4ff7f2f01e7")]
[CommandStyle(Style.DoNotRepeat)]
public sealed class LearnRhino9TutorCommand : Command
{
    public override string EnglishName => "LearnRhino9Tutor";

    // The words this command answers to, shown when one was not recognised.
    private const string Actions = "status, check, hint, next, back, skip, setup, rebuild, lessons, goto, answer, field, score";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var s = TutorSession.Start();
        s.CommandLineActive = true;
        var action = "status";
        // The prompt starts with status as its default, so pressing Enter gives the status action.
        // Only a cancel ends the command here.
        if (RhinoGet.GetString("LEARN RHINO 9 action (" + Actions + ")", true, ref action) == Result.Cancel)
            return Result.Cancel;
        action = (action ?? "").Trim();
        if (action.Length == 0) action = "status";
        // The text splits into at most two pieces, so "goto L1-07" gives the verb goto and the
        // argument L1-07, and "field my field" keeps "my field" whole. The trimmed text is never
        // empty, so parts[0] always exists. Only the verb is lowercased.
        string[] parts = action.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
        string verb = parts[0].ToLowerInvariant();
        string argument = parts.Length > 1 ? parts[1].Trim() : null;
        // begs an argument that was not given on the line
        if ((verb == "goto" || verb == "answer") && string.IsNullOrEmpty(argument))
        {
            string typed = "";
            // This second prompt does not accept an empty reply, and any result but success
            // cancels the whole command.
            if (RhinoGet.GetString(verb == "goto" ? "Lesson id, for example L1-07" : "Answer", false, ref typed) != Result.Success)
                return Result.Cancel;
            argument = (typed ?? "").Trim();
        }

        switch (verb)
        {
            case "status":
                Print(s.Describe(false));
                break;
            case "hint":
                s.NoteHint();
                Print(s.Describe(true));
                break;
            case "check":
                s.RunCheck(true);
                Print(s.Describe(false));
                MoveOnIfPassed(s);
                break;
            case "score":
            {
                // the learner's state: points, rank, streak, weekly target and badges
                int points = Game.Points(s);
                int pathPoints = Game.PathPoints(s);
                Rank rank = Game.NextRank(s, pathPoints);
                Game.StreakInfo st = Game.StreakOf(s.Progress);
                var earned = Game.AllBadges(s);
                // rank is null when no further rank exists, and then the "more for" part is left
                // out. Example: with 340 path points and a next rank at 500, the text reads "160
                // more for" that rank.
                RhinoApp.WriteLine("LEARN RHINO 9: " + Game.Number(points) + " points, " + Game.RankFor(s, pathPoints).Name + " on the "
                                   + (s.Field?.Title ?? "All courses") + " path (" + Game.Number(pathPoints) + " points in its courses"
                                   + (rank != null ? ", " + Game.Number(rank.At - pathPoints) + " more for " + rank.Name : "") + ").");
                // The best value shown is the larger of the current run and the recorded best, so
                // a streak that passes its record is still shown in full. The at-risk note wins
                // over the earn-back note, which appears only when the streak is zero and
                // something can be won back.
                RhinoApp.WriteLine("Streak " + st.Label + " (best " + Math.Max(st.Days, st.Best) + (st.Weekly ? " weeks" : " days") + ", "
                                   + Game.TargetName(s.Progress.StreakTarget) + ")" + (st.AtRisk ? ", a step today keeps it" : st.Days == 0 && st.EarnBack > 0 ? ", " + st.EarnBackLeft + " more days win back " + st.EarnBack : "") + ". Today " + Game.TodayPoints(s.Progress) + " of " + Game.ValidGoal(s.Progress.DailyGoal) + ". This week " + Game.ThisWeek(s.Progress) + " (best week " + Game.BestWeek(s.Progress) + ").");
                // AllBadges returns both earned and unearned badges, so the total counts them all
                // and only the earned titles are listed.
                RhinoApp.WriteLine("Badges " + earned.Count(b => b.Earned) + " of " + earned.Count + ": " + string.Join(", ", earned.Where(b => b.Earned).Select(b => b.Title)) + ".");
                break;
            }
            case "goto":
            {
                // An unknown id ends the command with Failure and suggests the lessons action.
                Lesson l = s.FindLesson(argument);
                if (l == null)
                {
                    RhinoApp.WriteLine("LEARN RHINO 9: no lesson called " + argument + ". Try _-LearnRhino9Tutor lessons.");
                    return Result.Failure;
                }
                s.OpenLesson(l, -1, false);
                Print(s.Describe(false));
                break;
            }
            case "answer":
            {
                // A number picks that choice, unless one of the choices reads exactly like it.
                Step st = s.Step;
                string given = argument;
                // Example: with the choices Box, Sphere and 3, an answer of 2 becomes Sphere, but
                // 3 stays 3 because one choice reads exactly like it. Numbers outside 1 to the
                // choice count are sent as typed.
                if (st != null && st.Choices.Count > 0 && int.TryParse(given, out int n) && n >= 1 && n <= st.Choices.Count
                    && !st.Choices.Any(c => string.Equals(c, given, StringComparison.OrdinalIgnoreCase)))
                    given = st.Choices[n - 1];
                s.SubmitAnswer(given);
                Print(s.Describe(false));
                MoveOnIfPassed(s);
                break;
            }
            case "next":
                s.Next();
                Print(s.Describe(false));
                break;
            case "back":
                s.Back();
                Print(s.Describe(false));
                break;
            case "skip":
                s.Skip();
                Print(s.Describe(false));
                break;
            case "setup":
            case "rebuild":
            {
                // A layer that already holds objects is only built again when asked to.
                bool force = verb == "rebuild" || string.Equals(argument, "force", StringComparison.OrdinalIgnoreCase);
                int existing = s.ExerciseObjectCount();
                // The command stops with Nothing and leaves the objects where they are.
                if (existing > 0 && !force)
                {
                    RhinoApp.WriteLine("LEARN RHINO 9: the layer " + (s.Lesson == null
                        ? "for this lesson" : Exercise.LayerName(s.Lesson))
                        + " already has " + existing + " objects, which may be the learner's work. Run _-LearnRhino9Tutor rebuild to clear them and build the exercise again.");
                    return Result.Nothing;
                }
                // SetUpExercise reports whether it built anything. Its message is printed either
                // way, but the step description is printed only on success.
                bool made = s.SetUpExercise(out string message, true);
                RhinoApp.WriteLine("LEARN RHINO 9: " + message);
                if (made) Print(s.Describe(false));
                break;
            }
            case "lessons":
            {
                var shownCourses = new List<Course>();
                // The argument "all" lists every course. Any other argument, or none, lists only
                // the courses of the current field.
                if (string.Equals(argument, "all", StringComparison.OrdinalIgnoreCase))
                    shownCourses.AddRange(s.Courses);
                else
                    shownCourses = s.FieldCourses;
                foreach (Course c in shownCourses)
                {
                    RhinoApp.WriteLine(c.Title + (c.Subtitle.Length > 0 ? " (" + c.Subtitle + ")" : ""));
                    foreach (Lesson l in c.Lessons)
                    {
                        int stars = Game.Stars(s, l);
                        // Each lesson shows its finished steps out of its total steps, and shows
                        // stars only when it has earned at least one.
                        RhinoApp.WriteLine("  " + l.Id + "  " + l.Title + "  [" + s.LessonDoneCount(l) + "/" + l.Steps.Count + "]" + (stars > 0 ? "  " + Game.StarText(stars) : ""));
                    }
                }
                break;
            }
            case "field":
                // With no argument this action only reports the current field and lists all
                // fields. A name that SetField rejects ends the command with Failure.
                if (string.IsNullOrEmpty(argument))
                    RhinoApp.WriteLine("LEARN RHINO 9 field: " + (s.Field?.Title ?? "All courses")
                                       + ". Fields: " + string.Join(", ", s.Fields.Select(f => f.Id + " (" + f.Title + ")")) + ". Switch with _-LearnRhino9Tutor \"field <id>\".");
                else if (!s.SetField(argument))
                {
                    RhinoApp.WriteLine("LEARN RHINO 9: no field called " + argument + ". Fields: " + string.Join(", ", s.Fields.Select(f => f.Id)) + ".");
                    return Result.Failure;
                }
                else
                {
                    RhinoApp.WriteLine("LEARN RHINO 9 field: " + s.Field.Title + ". Courses: " + string.Join(", ", s.FieldCourses.Select(c => c.Title)) + ".");
                    Print(s.Describe(false));
                }
                break;
            case "selftest":
            {
                // Builds and clears the exercise for every lesson, so run it on a model with nothing else on it.
                int existing = Geo.Objects(doc, true, true).Count;
                if (existing > 0 && !string.Equals(argument, "force", StringComparison.OrdinalIgnoreCase))
                {
                    RhinoApp.WriteLine("LEARN RHINO 9: the self-test builds and clears every lesson's exercise layer. This model has "
                                       + existing + " objects, so open a new, empty model and run it there.");
                    return Result.Nothing;
                }
                foreach (string line in s.SelfTest(doc))
                    RhinoApp.WriteLine(line);
                break;
            }
            case "echo":
            {
                var g = new GetString();
                g.SetCommandPrompt("Text to echo");
                // GetLiteralString takes the whole typed line, spaces included, and the brackets
                // make any leading or trailing spaces visible.
                if (g.GetLiteralString() != GetResult.String) return Result.Cancel;
                RhinoApp.WriteLine("LEARN RHINO 9 echo: [" + g.StringResult() + "]");
                break;
            }
            case "diag":
            {
                // Prints the versions, the content counts, the load warnings, the file locations,
                // the AI availability and the panel state, so a problem can be reported in one
                // place.
                Version v = typeof(LearnRhino9TutorCommand).Assembly.GetName().Version;
                RhinoApp.WriteLine("LEARN RHINO 9 " + v + " | Rhino " + RhinoApp.Version + " | .NET " + Environment.Version);
                RhinoApp.WriteLine("Courses: " + s.Courses.Count + ", lessons: " + s.AllLessons.Count() + ", steps: " + s.TotalSteps + ", done: " + s.TotalDone);
                foreach (string w in s.Warnings)
                    RhinoApp.WriteLine("Warning: " + w);
                RhinoApp.WriteLine("Progress file: " + Paths.ProgressFile);
                RhinoApp.WriteLine("Course packs: " + Paths.CoursesFolder);
                RhinoApp.WriteLine("AI: " + AiTutor.Availability(s.Progress.Agent));
                RhinoApp.WriteLine("Panel: " + PanelPlacement.Describe());
                break;
            }
            default:
                // selftest, echo and diag are accepted above but are not named in Actions, so this
                // message lists only the public actions. An unknown word ends with Nothing, not
                // Failure.
                RhinoApp.WriteLine("LEARN RHINO 9: unknown action '" + verb + "'. Use one of: " + Actions + ".");
                return Result.Nothing;
        }
        return Result.Success;
    }

    // After a pass that is waiting to move on, move on now and show the next step.
    private static void MoveOnIfPassed(TutorSession s)
    {
        // AdvanceNowIfPending returns false when no move is waiting, and then nothing more is
        // printed.
        if (!s.AdvanceNowIfPending()) return;
        RhinoApp.WriteLine("LEARN RHINO 9: done, moved on to the next step.");
        Print(s.Describe(false));
    }

    private static void Print(IEnumerable<string> lines)
    {
        foreach (string line in lines)
            RhinoApp.WriteLine(line);
    }
}
