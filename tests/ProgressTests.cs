/*
 * Exercises Progress loading and saving against an emptied data folder; each test calls Fresh
 * first so files from earlier tests cannot leak in. The tests cover merging two copies loaded at
 * once, a newer reset stamp clearing an older copy, lenient reading and clamping of a hand-edited
 * file, keeping an unreadable file as a copy, and trimming old day records when writing. Loads and
 * saves run in a fixed order so each later save finds what the earlier one wrote.
 */
using System.IO;
using System.Linq;
using LearnRhino9;
using Xunit;
using static TestHome;

public class ProgressTests
{
    [Fact]
    public void SaveMergesWhatAnotherCopyWroteKeepingTheBetterOfEach()
    {
        Fresh();
        var a = Progress.Load();
        var b = Progress.Load();                    // another Rhino, loaded before a saved
        a.Done.Add("L/1"); a.Skipped.Add("L/3"); a.Score["L/1"] = 10; a.Best["L"] = 120;
        a.Badges["first-step"] = "2024-05-02"; a.DayPoints["2024-05-02"] = 40; a.Bonus["k"] = 20; a.Hinted.Add("L/1");
        a.Save();
        // b's values are chosen to win or lose against a on each field: the asserts expect the
        // higher score (12 over 10), the lower best (90 over 120), the higher day total (40 over
        // 30) and bonus (20 over 5), and a's earlier badge date.
        b.Done.Add("L/3"); b.Score["L/1"] = 12; b.Best["L"] = 90; b.Badges["first-step"] = "2024-06-01";
        b.DayPoints["2024-05-02"] = 30; b.Bonus["k"] = 5; b.Missed.Add("L/2"); b.StreakTarget = 3; b.DailyGoal = 100;
        b.Save();
        var c = Progress.Load();
        Assert.Equal(new[] { "L/1", "L/3" }, c.Done.OrderBy(x => x));
        Assert.Empty(c.Skipped);                    // done here, so the disk's skip is dropped
        Assert.Equal((12, 90, 40, 20), (c.Score["L/1"], c.Best["L"], c.DayPoints["2024-05-02"], c.Bonus["k"]));
        Assert.Equal("2024-05-02", c.Badges["first-step"]);
        // Set members from both copies survive (Hinted from a, Missed from b), while StreakTarget
        // and DailyGoal come from b, the copy that saved last.
        Assert.Equal((true, true, 3, 100), (c.Hinted.Contains("L/1"), c.Missed.Contains("L/2"), c.StreakTarget, c.DailyGoal));
    }

    [Fact]
    public void ANewerResetOnDiskClearsTheOlderCopy()
    {
        Fresh();
        var old = Progress.Load();
        old.Done.Add("L/1"); old.Save();
        var cleared = Progress.Load();
        // merge: false writes the cleared state as it is, so the disk's L/1 is not folded back in,
        // and the stamp 5 is newer than the one old loaded with.
        cleared.ClearAll(); cleared.ResetAt = 5; cleared.Save(merge: false);
        old.Done.Add("L/2"); old.Score["L/2"] = 10;
        // old still holds the older stamp, so this save must drop its ticks, L/2 and its score
        // included.
        old.Save();
        var now = Progress.Load();
        Assert.Equal(5, now.ResetAt);
        Assert.Empty(now.Done);                     // the reset wins over ticks made before it
        now.Done.Add("L/3"); now.Save();
        cleared.Save();                             // an equal stamp merges as usual
        Assert.Contains("L/3", Progress.Load().Done);
    }

    [Fact]
    public void LoadReadsAHandEditedFileAndPutsBadValuesRight()
    {
        Fresh();
        // Q turns the single quotes into double ones; the text still has a comment, a trailing
        // comma and a bare string for done, and Load must read it without a LoadProblem.
        File.WriteAllText(Paths.ProgressFile, Q("{ // edited by hand\n 'step': -3, 'dailyGoal': 37, 'streakTarget': 9," +
            "'best': {'A': 0, 'B': -1, 'C': 5}, 'badges': {'x': 3}, 'done': 'L/1', }"));
        var p = Progress.Load();
        Assert.Null(p.LoadProblem);
        // Step -3 becomes 0, a daily goal of 37 becomes 50, a streak target of 9 becomes 0, bests
        // that are not positive are dropped, and a non-string badge becomes empty.
        Assert.Equal((0, 50, 0), (p.StepIndex, p.DailyGoal, p.StreakTarget));
        Assert.Equal(new[] { "C" }, p.Best.Keys);
        Assert.Equal("", p.Badges["x"]);
        Assert.Contains("L/1", p.Done);
    }

    [Fact]
    public void AnUnreadableFileIsKeptAsACopyAndReplaced()
    {
        Fresh();
        File.WriteAllText(Paths.ProgressFile, "{ 'done': [");
        var p = Progress.Load();
        Assert.NotNull(p.LoadProblem);
        // Single requires exactly one copy under Paths.Root holding the raw text.
        var copy = Directory.GetFiles(Paths.Root, "progress-unreadable-*.json").Single();
        Assert.Equal("{ 'done': [", File.ReadAllText(copy));
        // The save replaces the bad file, so the next load reads it.
        p.Done.Add("L/1"); p.Save();
        Assert.Contains("L/1", Progress.Load().Done);
    }

    [Fact]
    public void OnlyTheLatestDaysAndDayTotalsAreWritten()
    {
        Fresh();
        var p = Progress.Load();
        var first = new System.DateTime(2023, 1, 1);
        // 401 days are written, with day totals for the last 61 (i from 340 to 400).
        for (int i = 0; i < 401; i++) { p.Days.Add(Game.Day(first.AddDays(i))); if (i >= 340) p.DayPoints[Game.Day(first.AddDays(i))] = i; }
        p.Save();
        var q = Progress.Load();
        // Save keeps the latest 400 days, so only the first is lost; for day totals it keeps the
        // latest 60, so 341 becomes the earliest.
        Assert.Equal((400, Game.Day(first.AddDays(1))), (q.Days.Count, q.Days.Min));
        Assert.Equal((60, Game.Day(first.AddDays(341))), (q.DayPoints.Count, q.DayPoints.Keys.Min()));
    }
}
