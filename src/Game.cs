using System;
using System.Collections.Generic;
using System.Linq;

namespace LearnRhino9;

/// <summary>A badge earned once per user, during use.</summary>
internal sealed class Badge
{
    public bool Earned;
    public string Id = "";
    public string Title = "";
    public string Detail = "";
    public string When = "";
}

/// <summary>A rank, awarded as points are earned along the chosen path.</summary>
internal sealed class Rank
{
    public int At;
    public string Name = "";
}

/// <summary>
/// The personal record, judged only against the user's own plan: points,
/// days of practice, streaks.
/// </summary>
internal static class Game
{
    /// <summary>An operation worked out first time, unaided.</summary>
    public const int TaskPoints = 10;

    /// <summary>An operation completed after a hint: worth more than a skim,
    /// not as much as working it out first time.</summary>
    public const int HintedPoints = 7;

    /// <summary>A quiz answered after a miss.</summary>
    public const int LateAnswerPoints = 5;

    /// <summary>A read that was actually stepped through, not just opened.</summary>
    public const int ReadPoints = TaskPoints / 5;

    /// <summary>The bonus for a lesson finished at two stars or better.</summary>
    public const int LessonBonus = TaskPoints * 2;

    /// <summary>An extra bonus for a lesson finished entirely on your own.</summary>
    public const int PerfectBonus = TaskPoints * 3;

    /// <summary>The bonus for finishing a whole course.</summary>
    public const int CourseBonus = LessonBonus * 5;

    /// <summary>The daily goal, in points - a clean lesson's bonuses a day.</summary>
    public const int DefaultDailyGoal = LessonBonus + PerfectBonus;

    /// <summary>
    /// A comeback needs a gap of more than ComebackAfterDays. Last worked on Monday and back on
    /// Friday is 4 days, which counts. Back on Thursday is 3, which doesn't.
    /// </summary>
    public const int ComebackBonus = 20;
    public const int ComebackAfterDays = 3;

    /// <summary>The bonus for each part of a course in parts, finished without a skip.</summary>
    public const int PartBonus = 50;

    /// <summary>
    /// The goal choices are 20, 50, 100 and 200, matched by position to GoalNames.
    /// </summary>
    public static readonly int[] Goals = { LessonBonus, DefaultDailyGoal, CourseBonus, CourseBonus * 2 };
    public static readonly string[] GoalNames = { "casual", "regular", "serious", "intense" };

    /// <summary>
    /// A stored goal that isn't one of the choices falls back to 50 rather than failing.
    /// </summary>
    public static int ValidGoal(int goal) => Goals.Contains(goal) ? goal : DefaultDailyGoal;

    /// <summary>The most a step can be worth: a task is ten, a read two.</summary>
    public static int StepMax(Step st) => st.IsInfo ? ReadPoints : TaskPoints;

    /// <summary>The most one lesson can be worth: every step at best, the lesson
    /// bonus, and the perfect one - the same arithmetic the award uses.</summary>
    public static int LessonMax(Lesson l) => l.Steps.Sum(StepMax) + LessonBonus + PerfectBonus;

    /// <summary>The most one course can be worth: every lesson, the course
    /// bonus, and a bonus for each part of a course in parts.</summary>
    public static int CourseMax(Course c) =>
        c.Lessons.Sum(LessonMax) + CourseBonus + (c.Parts.Count > 1 ? c.Parts.Count * PartBonus : 0);

    /// <summary>The most points the field's own path adds up to - what ranks
    /// are measured against, so finishing it is what reaches the top. At least
    /// 1, so a broken path can't divide by zero.</summary>
    public static int PathMax(TutorSession s) => Math.Max(1, s.FieldCourses.Sum(CourseMax));

    /// <summary>Where a path's ranks fall, as shares of that path's top score -
    /// eight of them, so every path fits the same bars. Rounded to whole tasks,
    /// so the bars show as numbers of tasks.</summary>
    public static List<Rank> RanksFor(TutorSession s)
    {
        // Rank thresholds are shares of the path's top score rounded to whole tasks, then turned
        // back into points. With a top of 1,234, Sketcher is 0.03 × 1234 / 10 = 3.702, which
        // rounds to 4 tasks, so 40 points. Math.Round rounds halves to even, so 2.5 tasks becomes
        // 20, not 30.
        int max = PathMax(s);
        return RankShares.Select(r => new Rank { Name = r.Name, At = (int)Math.Round(r.Share * max / TaskPoints) * TaskPoints }).ToList();
    }

    private static readonly (string Name, double Share)[] RankShares = {
        ("Starter", 0.0), ("Sketcher", 0.03), ("Drafter", 0.10), ("Modeller", 0.20),
        ("Surfacer", 0.32), ("Detailer", 0.46), ("Specialist", 0.62), ("Master", 0.85),
    };

    /// <summary>
    /// Day keys and parsing use the invariant culture, so stored "yyyy-MM-dd" keys match whatever
    /// the user's locale is.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    public static string Day(DateTime d) => d.ToString("yyyy-MM-dd", Inv);
    public static string Today => Day(DateTime.Now);

    /// <summary>What a step is worth today: a hint, or a missed quiz, scores
    /// less than one worked through first time.</summary>
    public static int StepWorth(Progress p, Step s)
    {
        if (s.IsInfo) return ReadPoints;
        // A missed quiz is checked before hints, so a quiz that was both missed and hinted scores
        // LateAnswerPoints (5), not HintedPoints (7).
        if (s.IsQuiz && p.Missed.Contains(s.Key)) return LateAnswerPoints;
        if (!p.Hinted.Contains(s.Key)) return TaskPoints;
        return HintedPoints;
    }

    /// <summary>Stars for a finished lesson: 3 clean, 2 with hints or a miss,
    /// 1 if anything was skipped. 0 = not finished.</summary>
    public static int Stars(TutorSession s, Lesson l)
    {
        if (!s.IsLessonComplete(l)) return 0;
        // A step drops the lesson to one star only if it was skipped and never done afterwards.
        // Doing it later lifts the lesson again.
        if (l.Steps.Any(st => !s.IsDone(st) && s.IsSkipped(st))) return 1;
        if (l.Steps.Any(st => s.Progress.Hinted.Contains(st.Key) || s.Progress.Missed.Contains(st.Key))) return 2;
        return 3;
    }

    /// <summary>
    /// Values outside 0 to 3 are clamped, so the text never gets a negative length.
    /// </summary>
    public static string StarText(int stars) => new string('★', Math.Max(0, stars)) + new string('☆', Math.Max(0, 3 - stars));

    /// <summary>The bonus for a finished lesson, by how cleanly it went: the
    /// lesson bonus at two stars, plus the perfect bonus at three, nothing
    /// below. Computed, never stored.</summary>
    public static int LessonBonusFor(TutorSession s, Lesson l)
    {
        int stars = Stars(s, l);
        // Zero and one star both earn nothing. A finished lesson with two stars gets 20, and one
        // with three gets 20 + 30 = 50.
        if (stars < 2) return 0;
        return LessonBonus + (stars == 3 ? PerfectBonus : 0);
    }

    /// <summary>Points a lesson is worth right now - steps, plus the bonus
    /// goes with the stars. Computed, so a miss earns what it's owed.</summary>
    public static int LessonPoints(TutorSession s, Lesson l)
    {
        int p = 0;
        foreach (var st in l.Steps)
            if (s.Progress.Score.TryGetValue(st.Key, out int pts)) p += pts;
        return p + LessonBonusFor(s, l);
    }

    /// <summary>A part is finished at two stars - every lesson done cleanly
    /// or with hints; a single skipped step drops it to one, and owes the retry.</summary>
    public static bool PartFinished(TutorSession s, Part p) =>
        p.Lessons.Count > 0 && p.Lessons.All(l => Stars(s, l) >= 2);

    /// <summary>A part is worked through at any star count, once every lesson
    /// has been reached.</summary>
    public static bool PartComplete(TutorSession s, Part p) =>
        p.Lessons.Count > 0 && p.Lessons.All(s.IsLessonComplete);

    public static bool CourseComplete(TutorSession s, Course c) =>
        c.Lessons.Count > 0 && c.Lessons.All(s.IsLessonComplete);

    /// <summary>A course is finished at two stars on every lesson - hints or
    /// misses are fine; a skipped step in any lesson drops the star to one
    /// and owes the clean go.</summary>
    public static bool CourseFinished(TutorSession s, Course c) =>
        c.Lessons.Count > 0 && c.Lessons.All(l => Stars(s, l) >= 2);

    /// <summary>The running total: every course's lessons plus its bonus when
    /// it's finished, plus the record's own bonuses. Derived, not
    /// stored, so it's always exactly computable.</summary>
    public static int Points(TutorSession s)
    {
        int t = 0;
        foreach (var c in s.Courses)
        {
            foreach (var l in c.Lessons) t += LessonPoints(s, l);
            // The course bonus needs two stars on every lesson. Only reaching every lesson isn't
            // enough.
            if (CourseFinished(s, c)) t += CourseBonus;
            // Then the bonus for each part of a course in parts, finished without a skip.
            if (c.Parts.Count > 1) t += c.Parts.Count(p => PartFinished(s, p)) * PartBonus;
        }
        // Stored bonuses below zero are counted as zero, so they can never lower the total.
        foreach (var b in s.Progress.Bonus.Values) t += Math.Max(0, b);
        return t;
    }

    /// <summary>The points the chosen field's path adds up to - what ranks are
    /// measured against, so completing every course (and its bonus) is what
    /// reaches the top. Commands, badges and other courses don't count toward it.</summary>
    public static int PathPoints(TutorSession s)
    {
        int t = 0;
        foreach (var c in s.FieldCourses)
        {
            foreach (var l in c.Lessons) t += LessonPoints(s, l);
            if (CourseFinished(s, c)) t += CourseBonus;
            // Then the bonus for each part of a course in parts, finished without a skip.
            if (c.Parts.Count > 1) t += c.Parts.Count(p => PartFinished(s, p)) * PartBonus;
        }
        return t;
    }

    public static Rank RankOf(TutorSession s) => RankFor(s, PathPoints(s));

    /// <summary>The highest rank reached at that many points along the path.</summary>
    public static Rank RankFor(TutorSession s, int points)
    {
        var ranks = RanksFor(s);
        // The first rank has a share of 0, so At is 0 and any points from zero up reach at least
        // it.
        var current = ranks[0];
        foreach (var r in ranks)
            if (points >= r.At) current = r;
        return current;
    }

    /// <summary>The next rank ahead, or null at the top.</summary>
    public static Rank? NextRank(TutorSession s, int points) =>
        RanksFor(s).FirstOrDefault(r => r.At > points);

    /// <summary>Distinct Rhino commands met in finished operations.
    /// Informational. Points don't come from this.</summary>
    public static int CommandsLearned(TutorSession s)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var l in s.AllLessons)
            foreach (var st in l.Steps)
                if (!st.IsInfo && s.IsDone(st))
                {
                    // Only a step's first command is counted. Names are compared ignoring case, so
                    // "Move" and "move" count as one.
                    string cmd = st.Commands.FirstOrDefault() ?? "";
                    if (!string.IsNullOrEmpty(cmd)) seen.Add(cmd);
                }
        return seen.Count;
    }

    public static readonly int[] CommandMilestones = { 10, 25, 50, 100, 150, 200, 300 };

    #region Streak

    /// <summary>The target choices, in the menu's order - 0 is the daily
    /// streak: consecutive days of practice, allowing two days off in any
    /// seven. The others run on weeks instead.</summary>
    public static readonly int[] StreakTargets = { 0, 4, 3, 2, 1 };

    /// <summary>
    /// An unknown stored target falls back to the daily streak.
    /// </summary>
    public static int ValidTarget(int target) => StreakTargets.Contains(target) ? target : 0;

    public static string TargetName(int target) =>
        target == 0 ? $"daily ({RestDays} days off a week allowed)"
        : $"{target} day{(target == 1 ? "" : "s")} a week";

    /// <summary>Two days off in any seven are allowed without breaking a daily
    /// streak. A run of three days or more that breaks anyway is banked: three
    /// worked days in the seven days following restore it.</summary>
    public const int RestDays = 2;
    public const int EarnBackDays = 3;
    public const int EarnBackWindow = 7;

    /// <summary>The streak, measured in the user's own unit: days for a daily
    /// streak, weeks for a weekly target. InDays converts for the summary
    /// page's day counts; Label is how the number reads.</summary>
    public sealed class StreakInfo
    {
        public bool Weekly;
        public int Days;
        public int Best;
        public bool AtRisk;

        /// <summary>How many days off the current streak can still take - two,
        /// less any missed in the last seven days.</summary>
        public int RestLeft;

        /// <summary>Weekly streaks: the days worked this week, and the target.</summary>
        public int WeekDone;
        public int WeekTarget;

        /// <summary>A broken run of three days or more is banked, not lost -
        /// three worked days within the window restore the streak.</summary>
        public int EarnBack;
        public int EarnBackLeft;
        public DateTime EarnBackBy;
        public DateTime RestoredOn;

        public string Label => Days + (Weekly ? "-week" : "-day");
        public int InDays => Weekly ? Days * 7 : Days;
    }

    /// <summary>A daily streak survives up to two missed days in any seven; a
    /// run of three days or more that breaks is banked, and three worked days
    /// in the seven days following restore it. A weekly target instead counts
    /// consecutive weeks that reach it, shown in weeks.</summary>
    public static StreakInfo StreakOf(Progress p)
    {
        // Every nonzero valid target uses weekly counting. 0 is the only daily choice.
        if (ValidTarget(p.StreakTarget) != 0) return WeeklyStreak(p, ValidTarget(p.StreakTarget));
        return DailyStreak(p);
    }

    static HashSet<DateTime> ActiveDays(Progress p)
    {
        var active = new HashSet<DateTime>();
        foreach (var d in p.Days)
            if (DateTime.TryParseExact(d, "yyyy-MM-dd", Inv, System.Globalization.DateTimeStyles.None, out var dt))
                active.Add(dt.Date);
        return active;
    }

    static StreakInfo DailyStreak(Progress p)
    {
        var info = new StreakInfo { RestLeft = RestDays };
        var active = ActiveDays(p);
        int MissedSince(DateTime from, DateTime to)
        {
            int missed = 0;
            for (var d = from; d <= to; d = d.AddDays(1)) if (!active.Contains(d)) missed++;
            return missed;
        }
        var today = DateTime.Now.Date;
        if (active.Count == 0) return info;
        var firstDay = active.Min();
        // Days recorded after today would otherwise start the loop past its end. Clamping to today
        // still runs the loop once.
        if (firstDay > today) firstDay = today;
        int run = 0, bank = 0, owed = 0;
        var runStart = firstDay;
        DateTime bankedOn = DateTime.MinValue;
        // The daily streak is replayed from the earliest worked day through today. A run breaks
        // when more than RestDays are missed within the last seven days, counted from no earlier
        // than the run's start. For example, five worked days followed by three missed days break
        // on the third miss, and the run of 5 is banked. Three worked days within seven days of
        // that break then give 3 + 5 = 8.
        for (var d = firstDay; d <= today; d = d.AddDays(1))
        {
            // Three worked days within the window, or the banked run is lost.
            if (bank > 0 && (d - bankedOn).TotalDays > EarnBackWindow) bank = 0;
            if (active.Contains(d))
            {
                if (run == 0) runStart = d;
                run++;
                // owed only counts while something is banked, and it was reset when the bank was
                // made. So only days worked after a break count toward earning it back.
                if (bank > 0 && ++owed >= EarnBackDays)
                {
                    run += bank;
                    bank = 0;
                    info.RestoredOn = d;
                }
                info.Best = Math.Max(info.Best, run);
            }
            else if (run > 0 && d < today)
            {
                if (MissedSince(d.AddDays(-6) > runStart ? d.AddDays(-6) : runStart, d) > RestDays)
                {
                    // A run of three days or more is banked
                    // against the seven days that follow.
                    if (run >= RestDays + 1) { bank = run; bankedOn = d; owed = 0; }
                    run = 0;
                }
            }
        }
        info.Days = run;
        if (run > 0)
        {
            // If today is worked, misses are counted up to yesterday. Otherwise today counts as
            // missed, so AtRisk means that leaving today unworked would be more than RestDays
            // missed in seven days.
            int missed = MissedSince(today.AddDays(-6) > runStart ? today.AddDays(-6) : runStart,
                                     active.Contains(today) ? today.AddDays(-1) : today);
            info.RestLeft = Math.Max(0, RestDays - missed);
            // Only a streak that is still running can be at risk.
            info.AtRisk = !active.Contains(today) && missed > RestDays;
        }
        // EarnBackBy is seven days after the break. EarnBackLeft is how many worked days are still
        // needed, out of three.
        if (bank > 0) { info.EarnBack = bank; info.EarnBackLeft = EarnBackDays - owed; info.EarnBackBy = bankedOn.AddDays(EarnBackWindow); }
        return info;
    }

    // Monday-based, wherever it's used, and across month and year boundaries.
    static StreakInfo WeeklyStreak(Progress p, int target)
    {
        var info = new StreakInfo { Weekly = true, WeekTarget = target };
        var active = ActiveDays(p);
        int DaysIn(DateTime weekStart)
        {
            int n = 0;
            for (int i = 0; i < 7; i++) if (active.Contains(weekStart.AddDays(i))) n++;
            return n;
        }
        var today = DateTime.Now.Date;
        var thisWeek = WeekStart(today);
        info.WeekDone = DaysIn(thisWeek);
        if (active.Count == 0) return info;
        int run = 0;
        // Only finished weeks can break the run. A week short of the target resets it to zero.
        for (var w = WeekStart(active.Min()); w < thisWeek; w = w.AddDays(7))
        {
            run = DaysIn(w) >= target ? run + 1 : 0;
            info.Best = Math.Max(info.Best, run);
        }
        // The current week only adds to the run once it reaches the target. Falling short so far
        // doesn't reset the run, because the week is still open.
        if (info.WeekDone >= target) run++;
        info.Best = Math.Max(info.Best, run);
        info.Days = run;
        // At risk: today isn't worked yet, and the days left this week, today
        // included, are no more than the days still needed.
        int daysNeeded = target - info.WeekDone;
        // Days left this week, today included. On a Wednesday this is next Monday minus Wednesday
        // = 5 days (Wednesday to Sunday).
        int daysLeft = (int)(thisWeek.AddDays(7) - today).TotalDays;
        // A week that still has enough days left, or a streak of zero, is never shown as at risk.
        info.AtRisk = run > 0 && daysNeeded > 0 && !active.Contains(today) && daysNeeded >= daysLeft;
        return info;
    }

    public static int Streak(Progress p) => StreakOf(p).Days;

    /// <summary>The best streak ever reached - the record never drops, even
    /// when a lapse starts a new run.</summary>
    public static int BestStreak(Progress p) => StreakOf(p).Best;

    /// <summary>How many of the last 90 days had any points - calendar days
    /// with work in them, not consecutive ones, so a busy week followed by a
    /// long lull still counts.</summary>
    public static int ActiveDays90(Progress p)
    {
        // The cut is 89 days back, so the window is 90 days including today. Every parseable entry
        // on or after it is counted.
        var cut = DateTime.Now.Date.AddDays(-89);
        int n = 0;
        foreach (var d in p.Days)
            if (DateTime.TryParseExact(d, "yyyy-MM-dd", Inv,
                    System.Globalization.DateTimeStyles.None, out var dt) && dt.Date >= cut) n++;
        return n;
    }

    /// <summary>
    /// A day with no entry counts as 0 points.
    /// </summary>
    public static int TodayPoints(Progress p) => p.DayPoints.TryGetValue(Today, out var n) ? n : 0;

    /// <summary>The most recent day before <paramref name="today"/> that had any
    /// points. Used to notice a comeback - even with no streak to speak of, a
    /// gap followed by coming back counts as one.</summary>
    public static DateTime? LastDayBefore(Progress p, DateTime today)
    {
        DateTime? best = null;
        foreach (var d in p.Days)
            if (DateTime.TryParseExact(d, "yyyy-MM-dd", Inv,
                    System.Globalization.DateTimeStyles.None, out var dt)
                && dt.Date < today.Date && (best == null || dt > best))
                best = dt.Date;
        return best;
    }

    public static bool IsComeback(Progress p)
    {
        var today = DateTime.Now.Date;
        var last = LastDayBefore(p, today);
        return last != null && (today - last.Value).TotalDays > ComebackAfterDays;
    }

    /// <summary>Any day belongs to a Monday-to-Sunday week - one rule for the
    /// weekly total and the weekly streak.</summary>
    public static DateTime WeekStart(DateTime d) => d.Date.AddDays(-((6 + (int)d.DayOfWeek) % 7));

    public static int WeekPoints(Progress p, DateTime anyDay)
    {
        var monday = WeekStart(anyDay);
        int n = 0;
        for (int i = 0; i < 7; i++)
            if (p.DayPoints.TryGetValue(Day(monday.AddDays(i)), out var pts)) n += pts;
        return n;
    }

    public static int ThisWeek(Progress p) => WeekPoints(p, DateTime.Now);

    /// <summary>The most points any finished Monday-to-Sunday week brought in -
    /// weeks still in progress don't count, since they haven't finished.</summary>
    public static int BestWeek(Progress p)
    {
        var thisMonday = WeekStart(DateTime.Now);
        int best = 0;
        foreach (var k in p.DayPoints.Keys)
            if (DateTime.TryParseExact(k, "yyyy-MM-dd", Inv, System.Globalization.DateTimeStyles.None, out var day)
                && WeekStart(day) < thisMonday)
                best = Math.Max(best, WeekPoints(p, day));
        return best;
    }

    /// <summary>
    /// The invariant culture always groups with commas: 12345 shows as "12,345".
    /// </summary>
    public static string Number(int n) => n.ToString("#,0", Inv);

    #endregion

    #region Badges

    // A badge is earned once, and every rule is judged against the record as
    // it stands.

    static int Clean(TutorSession s) => s.AllLessons.Count(l => Stars(s, l) == 3);

    static int OnYourOwn(TutorSession s) =>
        s.AllLessons.SelectMany(l => l.Steps)
         .Count(st => !st.IsInfo && !st.IsQuiz && s.IsDone(st) && !s.Progress.Hinted.Contains(st.Key));

    static IEnumerable<Rule> Rules(TutorSession s)
    {
        yield return new Rule { Id = "first-step", Title = "First step", Detail = "Do your first step.",
            Met = x => x.Progress.Done.Count > 0 };
        yield return new Rule { Id = "first-lesson", Title = "First lesson", Detail = "Finish a lesson.",
            Met = x => x.AllLessons.Any(x.IsLessonComplete) };
        yield return new Rule { Id = "clean-sheet", Title = "Clean sheet",
            Detail = "Finish a lesson with no hints, skips or wrong answers (three stars).", Met = x => Clean(x) >= 1 };
        yield return new Rule { Id = "clean-5", Title = "Five clean sheets", Detail = "Three stars on five lessons.",
            Met = x => Clean(x) >= 5 };
        yield return new Rule { Id = "clean-25", Title = "Twenty-five clean sheets", Detail = "Three stars on twenty-five lessons.",
            Met = x => Clean(x) >= 25 };
        yield return new Rule { Id = "own-25", Title = "On your own", Detail = "Do 25 tasks without opening a hint.",
            Met = x => OnYourOwn(x) >= 25 };
        yield return new Rule { Id = "own-100", Title = "Self-taught", Detail = "Do 100 tasks without opening a hint.",
            Met = x => OnYourOwn(x) >= 100 };
        yield return new Rule { Id = "quick", Title = "Quick study",
            Detail = "Finish a lesson of five or more steps in one go in under 10 minutes.",
            Met = x => x.Progress.Best.Any(kv => kv.Value < 10 * 60 && (x.FindLesson(kv.Key)?.Steps.Count ?? 0) >= 5) };
        yield return new Rule { Id = "goal", Title = "Daily goal", Detail = "Reach your daily goal.",
            Met = x => TodayPoints(x.Progress) >= ValidGoal(x.Progress.DailyGoal) };
        yield return new Rule { Id = "streak-3", Title = "Three-day streak", Detail = "Keep a streak going for 3 days.",
            Met = x => StreakOf(x.Progress).InDays >= 3 };
        yield return new Rule { Id = "streak-7", Title = "Seven-day streak", Detail = "Keep a streak going for 7 days.",
            Met = x => StreakOf(x.Progress).InDays >= 7 };
        // InDays turns weekly streaks into days by multiplying weeks by 7.
        yield return new Rule { Id = "streak-30", Title = "Thirty-day streak", Detail = "Keep a streak going for 30 days.",
            Met = x => StreakOf(x.Progress).InDays >= 30 };
        yield return new Rule { Id = "regular", Title = "Regular",
            Detail = "Practise on 30 different days within 90.", Met = x => ActiveDays90(x.Progress) >= 30 };

        yield return new Rule { Id = "points-1000", Title = "1,000 points", Detail = "Reach 1,000 points.", Met = x => Points(x) >= 1000 };
        yield return new Rule { Id = "points-5000", Title = "5,000 points", Detail = "Reach 5,000 points.", Met = x => Points(x) >= 5000 };
        yield return new Rule { Id = "points-10000", Title = "10,000 points", Detail = "Reach 10,000 points.", Met = x => Points(x) >= 10000 };
        // Distinct commands on the steps done.
        yield return new Rule { Id = "commands-25", Title = "25 commands", Detail = "Use 25 different commands in steps you've done.", Met = x => CommandsLearned(x) >= 25 };
        yield return new Rule { Id = "commands-50", Title = "50 commands", Detail = "Use 50 different commands in steps you've done.", Met = x => CommandsLearned(x) >= 50 };
        yield return new Rule { Id = "commands-100", Title = "100 commands", Detail = "Use 100 different commands in steps you've done.", Met = x => CommandsLearned(x) >= 100 };
        yield return new Rule { Id = "explorer", Title = "Explorer", Detail = "Do steps in five different courses.",
            Met = x => x.Courses.Count(c => c.Lessons.Any(l => l.Steps.Any(x.IsDone))) >= 5 };
        yield return new Rule { Id = "fixer", Title = "Fixer", Detail = "Do 20 steps in Problem solving.",
            Met = x => x.Courses.Where(c => c.Id == "fixing").SelectMany(c => c.Lessons).SelectMany(l => l.Steps).Count(x.IsDone) >= 20 };
        yield return new Rule { Id = "second-opinion", Title = "Second opinion",
            Detail = "Ask the AI tutor a question.", Met = x => x.Progress.Badges.ContainsKey("second-opinion") };
        yield return new Rule { Id = "field", Title = "Field finished",
            Detail = "Finish every course on your field's path without skipping (pick a field first).",
            Met = x => x.Field != null && !x.Field.IsAll && x.FieldCourses.Count > 0 && x.FieldCourses.All(c => CourseFinished(x, c)) };

        foreach (var course in s.Courses)
        {
            // A course in parts earns a badge for each part as well.
            if (course.Parts.Count > 1)
                foreach (var part in course.Parts)
                    yield return new Rule { Id = $"part-{course.Id}-{part.Index + 1}", Title = $"{part.Name} finished",
                        Detail = $"Finish every lesson in {part.FullName} without skipping a step.",
                        Met = x => PartFinished(x, part) };
            yield return new Rule { Id = $"course-{course.Id}", Title = $"{course.Title} finished",
                Detail = $"Finish every lesson in {course.Title} without skipping a step.",
                Met = x => CourseFinished(x, course) };
        }
    }

    /// <summary>All the record's badges, earned or not, in their order.</summary>
    public static List<Badge> AllBadges(TutorSession s) => Rules(s).Select(r =>
    {
        // When is only set for earned badges. Unearned ones show an empty string.
        bool earned = s.Progress.Badges.TryGetValue(r.Id, out var when);
        return new Badge { Id = r.Id, Title = r.Title, Detail = r.Detail, Earned = earned, When = when ?? "" };
    }).ToList();

    /// <summary>Judge every unearned rule against the record now; new ones are
    /// recorded, with the day, and returned.</summary>
    public static List<Badge> Award(TutorSession s)
    {
        var won = new List<Badge>();
        foreach (var r in Rules(s))
        {
            if (s.Progress.Badges.ContainsKey(r.Id)) continue;
            bool met;
            // A rule that throws counts as not met for now. Because nothing is recorded, it is
            // judged again on the next call.
            try { met = r.Met(s); } catch { met = false; }
            if (!met) continue;
            // The Id is the key the earned day is stored under. Changing an Id makes an earned
            // badge look unearned again and lets it be awarded a second time.
            s.Progress.Badges[r.Id] = Today;
            won.Add(new Badge { Id = r.Id, Title = r.Title, Detail = r.Detail, Earned = true, When = Today });
        }
        return won;
    }

    sealed class Rule
    {
        public string Id = "", Title = "", Detail = "";
        public Func<TutorSession, bool> Met = _ => false;
    }

    public static string Duration(int seconds)
    {
        // 125 seconds reads "2 min 5 s", and 45 reads "45 s".
        int m = seconds / 60, s = seconds % 60;
        return m > 0 ? $"{m} min {s} s" : $"{s} s";
    }

    #endregion
}
