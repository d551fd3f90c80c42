using System;
using System.Linq;
using System.Text;
using LearnRhino9;
using Xunit;
using static TestHome;

public class GameTests
{
    const string Task = "{'type':'command','name':'Line'}", Quiz = "{'type':'answer','value':1}";

    [Theory]
    [InlineData(null, true, true, 2)]     // a read is worth two, whatever happened
    [InlineData(Task, false, false, 10)]  // worked out unaided
    [InlineData(Task, true, false, 7)]    // after a hint
    [InlineData(Task, false, true, 10)]   // a miss only costs on a quiz
    [InlineData(Quiz, true, true, 5)]     // a missed quiz scores 5 even when hinted too
    [InlineData(Quiz, true, false, 7)]
    public void StepWorthDropsAfterAHintAndMoreAfterAMissedQuiz(string check, bool hinted, bool missed, int worth)
    {
        var step = new Step { Id = "1", Lesson = new Lesson { Id = "L" } };
        if (check != null) { step.Check = Json(check); step.HasCheck = true; }
        var p = new Progress();
        if (hinted) p.Hinted.Add("L/1");
        if (missed) p.Missed.Add("L/1");
        Assert.Equal(worth, Game.StepWorth(p, step));
    }

    [Fact]
    public void StarsBonusesAndPointsFollowHowCleanlyALessonWent()
    {
        var s = Session(("p.json", "{'id':'c','lessons':[{'id':'L','steps':[{'text':'read'}," +
            "{'check':" + Task + "},{'check':" + Quiz + "}]}]}"));
        var l = s.FindLesson("L"); var c = l.Course; var p = s.Progress;
        Assert.Equal(0, Game.Stars(s, l));
        Assert.Equal(0, Game.LessonBonusFor(s, l));
        foreach (var k in new[] { "L/1", "L/2", "L/3" }) { p.Done.Add(k); p.Score[k] = 10; }
        Assert.Equal(3, Game.Stars(s, l));
        Assert.Equal(30 + 20 + 30, Game.LessonPoints(s, l));
        Assert.Equal(80 + Game.CourseBonus, Game.Points(s));
        p.Missed.Add("L/3");
        Assert.Equal(2, Game.Stars(s, l));
        Assert.Equal(20, Game.LessonBonusFor(s, l));
        Assert.True(Game.CourseFinished(s, c));
        p.Missed.Clear(); p.Hinted.Add("L/2");
        Assert.Equal(2, Game.Stars(s, l));
        p.Hinted.Clear(); p.Done.Remove("L/2"); p.Score.Remove("L/2"); p.Skipped.Add("L/2");
        Assert.Equal(1, Game.Stars(s, l));
        Assert.Equal(0, Game.LessonBonusFor(s, l));
        Assert.True(Game.CourseComplete(s, c));
        Assert.False(Game.CourseFinished(s, c));    // reaching every lesson is not finishing
        p.Bonus["a"] = 15; p.Bonus["b"] = -40;      // a stored negative never lowers the total
        Assert.Equal(20 + 15, Game.Points(s));
        p.Done.Add("L/2");                          // doing a skipped step later lifts the lesson
        Assert.Equal(3, Game.Stars(s, l));
    }

    [Fact]
    public void RanksAreSharesOfTheChosenFieldsPathIncludingReadsAndParts()
    {
        // Each lesson: 34 tasks (340) + 5 reads (10) + bonuses (50) = 400; two lessons, the
        // course bonus and two part bonuses make the path's top 1,000. The other course is off the path.
        string Lesson(string id) => "{'id':'" + id + "','steps':[" + string.Join(",",
            Enumerable.Range(0, 39).Select(i => i < 34 ? "{'check':" + Task + "}" : "{'text':'r'}")) + "]}";
        var s = Session(("a.json", "{'id':'a','fields':['f'],'parts':[{'first':'B'}],'lessons':[" + Lesson("A") + "," + Lesson("B") + "]}"),
                        ("z.json", "{'id':'z','lessons':[" + Lesson("Z") + "]}"));
        s.Progress.Field = "f";
        Assert.Equal(1000, Game.PathMax(s));
        Assert.Equal(new[] { 0, 30, 100, 200, 320, 460, 620, 850 }, Game.RanksFor(s).Select(r => r.At));
        Assert.Equal("Starter", Game.RankFor(s, 29).Name);
        Assert.Equal("Sketcher", Game.RankFor(s, 30).Name);
        Assert.Equal("Specialist", Game.RankFor(s, 849).Name);
        Assert.Equal("Master", Game.RankFor(s, 5000).Name);
        Assert.Equal(100, Game.NextRank(s, 30).At);
        Assert.Null(Game.NextRank(s, 850));
    }

    // days: how many days ago each worked day was; by: EarnBackBy in days from today (0 = nothing banked)
    [Theory]
    [InlineData("0 1 2 3 4", 5, 5, 0, 0, 0, false, 2)]              // unbroken
    [InlineData("0 1 2 5 6", 5, 5, 0, 0, 0, false, 0)]              // two days off in seven: kept
    [InlineData("0 1 2 6 7", 3, 3, 0, 0, 0, false, 2)]              // three off breaks; a run of 2 is not banked
    [InlineData("0 1 2 10 11 12 13 14", 8, 8, 0, 0, 0, false, 2)]   // run of 5 banked, earned back on the 7th day
    [InlineData("1 2 6 7 8 9 10", 2, 5, 5, 1, 4, false, 1)]         // still owed one day, by 7 days after the break
    [InlineData("0 1 2 11 12 13 14 15", 3, 5, 0, 0, 0, false, 2)]   // third day came on the 8th: lapsed
    [InlineData("3 4 5", 3, 3, 0, 0, 0, true, 0)]                   // a third day off today would break it
    public void DailyStreakAllowsTwoDaysOffInSevenAndEarnsBackABrokenRun(string days, int len, int best,
        int earnBack, int left, int by, bool atRisk, int restLeft)
    {
        var p = new Progress();
        foreach (var d in days.Split(' ')) p.Days.Add(DaysAgo(int.Parse(d)));
        var info = Game.StreakOf(p);
        Assert.False(info.Weekly);
        Assert.Equal((len, best, earnBack, left, atRisk, restLeft),
            (info.Days, info.Best, info.EarnBack, info.EarnBackLeft, info.AtRisk, info.RestLeft));
        if (earnBack > 0) Assert.Equal(Today.AddDays(by), info.EarnBackBy);
    }

    [Fact]
    public void WeeklyStreakCountsFinishedWeeksThatReachTheTarget()
    {
        var monday = Game.WeekStart(Today);
        var p = new Progress { StreakTarget = 3 };
        // weeks back: 4 and 3 reach 3 days, 2 falls short, 1 reaches; this week only today so far
        foreach (var (week, n) in new[] { (4, 3), (3, 3), (2, 2), (1, 3) })
            for (int i = 0; i < n; i++) p.Days.Add(Game.Day(monday.AddDays(-7 * week + i)));
        p.Days.Add(Game.Day(Today));
        var info = Game.StreakOf(p);
        Assert.Equal((true, 1, 2, 1, 3, false), (info.Weekly, info.Days, info.Best, info.WeekDone, info.WeekTarget, info.AtRisk));
        Assert.Equal(("1-week", 7), (info.Label, info.InDays));

        p.StreakTarget = 1;                         // every week reaches one day, this one too
        Assert.Equal((5, 5), (Game.StreakOf(p).Days, Game.StreakOf(p).Best));
        p.Days.Remove(Game.Day(Today));             // an open week short of the target doesn't reset the run
        info = Game.StreakOf(p);
        Assert.Equal(4, info.Days);
        // at risk only when the days left this week (today included) are no more than those needed
        Assert.Equal(Today.DayOfWeek == DayOfWeek.Sunday, info.AtRisk);

        p.StreakTarget = 9;                         // not a choice: the daily streak
        Assert.False(Game.StreakOf(p).Weekly);
    }

    [Fact]
    public void ComebackNeedsAGapOfMoreThanThreeDays()
    {
        var p = new Progress();
        p.Days.Add(DaysAgo(0));
        Assert.False(Game.IsComeback(p));           // today alone is no comeback
        p.Days.Add(DaysAgo(4));
        Assert.True(Game.IsComeback(p));
        p.Days.Add(DaysAgo(3));
        Assert.False(Game.IsComeback(p));
    }

    [Fact]
    public void WeeksRunMondayToSundayAcrossTheYearEnd()
    {
        var sunday = new DateTime(2023, 1, 1, 18, 30, 0);
        Assert.Equal(new DateTime(2022, 12, 26), Game.WeekStart(sunday));
        Assert.Equal(new DateTime(2022, 12, 26), Game.WeekStart(new DateTime(2022, 12, 26)));
        var p = new Progress();
        foreach (var (day, pts) in new[] { ("2022-12-25", 1), ("2022-12-26", 10), ("2022-12-31", 20), ("2023-01-01", 30), ("2023-01-02", 100) })
            p.DayPoints[day] = pts;
        Assert.Equal(60, Game.WeekPoints(p, new DateTime(2022, 12, 28)));
        // the best week counts finished weeks only
        p.DayPoints[Game.Day(Today)] = 500;
        Assert.Equal(100, Game.BestWeek(p));
    }

    [Fact]
    public void AwardRecordsBadgesMetByTheRecordOnceEach()
    {
        var s = Session();
        var p = s.Progress;
        p.Done.Add("x/1");
        p.DailyGoal = 999;                          // not a goal choice: judged against 50
        p.DayPoints[Game.Today] = 50;
        foreach (var n in new[] { 0, 1, 2 }) p.Days.Add(DaysAgo(n));
        p.Bonus["x"] = 1200; p.Bonus["y"] = -500;
        var won = Game.Award(s);
        Assert.Equal(new[] { "first-step", "goal", "streak-3", "points-1000" }, won.Select(b => b.Id));
        Assert.All(won, b => Assert.Equal(Game.Today, p.Badges[b.Id]));
        Assert.Empty(Game.Award(s));
        Assert.Equal(won.Count, Game.AllBadges(s).Count(b => b.Earned));
    }
}
