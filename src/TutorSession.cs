using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace LearnRhino9
{
    /// <summary>
    /// The tutor brain: curriculum, lesson state, step checking and commands. One instance, used by
    /// the panel and the scriptable commands, so the on-screen app and typed commands never disagree.
    /// Nothing here changes the model except Setup, the explicit "start this lesson" command.
    /// </summary>
    internal sealed class TutorSession
    {
        public static TutorSession Instance { get; private set; }

        public List<Course> Courses { get; private set; } = new List<Course>();
        public List<Field> Fields { get; private set; } = new List<Field>();
        public readonly List<string> Warnings = new List<string>();
        public readonly Progress Progress;

        public Lesson Lesson { get; private set; }
        public Step Step { get; private set; }

        /// <summary>Where the model stood when this step started (captured on change).</summary>
        public StepState State { get; private set; } = new StepState();

        /// <summary>Latest check verdict for the current step. Starts waiting so no claim is made early.</summary>
        public CheckResult Result { get; private set; } = CheckResult.Waiting;

        /// <summary>The learner's latest quiz answer, or null if none given.</summary>
        public string LastAnswer { get; private set; }

        /// <summary>True between reaching the lesson's last step and pressing Next. The last step stays
        /// on screen, so the completion message has to say so rather than assuming it is already read.</summary>
        public bool LessonFinished { get; private set; }

        /// <summary>True while a command typed into Rhino is still running, from its first keystroke until
        /// the command has actually been started. Lets the panel tell the difference between a practice
        /// answer and the instructor doing the exercise, even when no command-line events are delivered.</summary>
        const int CommandLineWindowMs = 600000; // true for 10 minutes after the last sign of activity

        int _commandLineAt;
        public bool CommandLineActive
        {
            // Environment.TickCount wraps, so age is taken as a subtraction, which stays right
            // across the wrap for the 10-minute window. A stored 0 means "off", so the getter
            // checks for it first.
            get => _commandLineAt != 0 && Environment.TickCount - _commandLineAt < CommandLineWindowMs;
            // TickCount can itself be 0, and 0 is kept for "not active", so a start at that
            // instant is stored as 1 instead.
            set => _commandLineAt = value ? (Environment.TickCount == 0 ? 1 : Environment.TickCount) : 0;
        }

        /// <summary>Fires when anything the panel shows has changed.</summary>
        public event EventHandler Changed;

        // StepState per document, kept while another document is active.
        readonly Dictionary<uint, StepState> _parked = new Dictionary<uint, StepState>();
        // Starting point captured when an answer is accepted: objects made before pressing Next
        // count towards the following step.
        StepState _nextState;
        Step _nextStateFor;

        TutorSession()
        {
            Progress = Progress.Load();
        }

        public static TutorSession Start()
        {
            if (Instance != null) return Instance;
            var ts = new TutorSession();
            Instance = ts;
            ts.Reload();
            if (!string.IsNullOrEmpty(ts.Progress.LoadProblem)) ts.Warnings.Add(ts.Progress.LoadProblem);
            ts.Hook();
            // This runs after Hook so the award pass sees a fully wired session, and before the
            // first lesson opens.
            ts.CreditEarlierSteps();
            var lesson = ts.FindLesson(ts.Progress.LessonId) ?? ts.AllLessons.FirstOrDefault();
            // A saved step index past the end of a lesson that got shorter is clamped to its last
            // step.
            if (lesson != null) ts.OpenLesson(lesson, Math.Min(ts.Progress.StepIndex, lesson.Steps.Count - 1), quiet: true);
            return ts;
        }

        public void Reload()
        {
            Warnings.Clear();
            Courses = CurriculumLoader.LoadAll(Warnings);
            Fields = CurriculumLoader.LoadFields(Courses, Warnings);
            // Keep the current step if its lesson still exists.
            if (Lesson != null)
            {
                var again = FindLesson(Lesson.Id);
                // Reloading keeps the step position, clamped if the lesson now has fewer steps.
                // This runs quietly, so the panel is not redrawn halfway through.
                if (again != null) OpenLesson(again, Math.Min(Step?.Index ?? 0, again.Steps.Count - 1), quiet: true);
            }
        }

        public IEnumerable<Lesson> AllLessons => Courses.SelectMany(c => c.Lessons);

        public Lesson FindLesson(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            return AllLessons.FirstOrDefault(l => string.Equals(l.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        // ------------------------------------------------------------------------------- status

        public bool IsDone(Step s) => s != null && Progress.Done.Contains(s.Key);
        public bool IsSkipped(Step s) => s != null && Progress.Skipped.Contains(s.Key);
        public bool IsHandled(Step s) => IsDone(s) || IsSkipped(s);

        public int LessonDoneCount(Lesson l) => l.Steps.Count(IsHandled);
        public bool IsLessonComplete(Lesson l) => l.Steps.All(IsHandled);

        public int TotalSteps => AllLessons.Sum(l => l.Steps.Count);

        public int TotalDone => AllLessons.Sum(LessonDoneCount);

        // ------------------------------------------------------------------ fields and progress paths

        /// <summary>The chosen field of study. Falls back to the whole curriculum if the choice is not there.</summary>
        public Field Field
        {
            get
            {
                var chosen = Fields.FirstOrDefault(f => string.Equals(f.Id, Progress.Field, StringComparison.OrdinalIgnoreCase));
                // If the saved field is gone, this uses the whole-curriculum field, then any
                // field. It returns null only when there are no fields.
                return chosen ?? Fields.FirstOrDefault(f => f.IsAll) ?? Fields.FirstOrDefault();
            }
        }

        public List<Course> FieldCourses => CurriculumLoader.CoursesIn(Field, Courses);

        /// <summary>Courses in the contents list. If a lesson from another field is open, its own course is
        /// shown too, so the step being worked on is always reachable.</summary>
        public List<Course> ListedCourses(Lesson current)
        {
            var path = FieldCourses;
            // A lesson outside the chosen field adds its own course to the list, keeping the
            // curriculum order.
            if (current?.Course == null || path.Contains(current.Course)) return path;
            return Courses.Where(c => path.Contains(c) || ReferenceEquals(c, current.Course)).ToList();
        }

        public IEnumerable<Lesson> FieldLessons => FieldCourses.SelectMany(c => c.Lessons);
        public int FieldSteps => FieldLessons.Sum(l => l.Steps.Count);
        public int FieldDone => FieldLessons.Sum(LessonDoneCount);

        public Field FindField(string id)
        {
            return string.IsNullOrWhiteSpace(id) ? null
                : Fields.FirstOrDefault(f => string.Equals(f.Id, id.Trim(), StringComparison.OrdinalIgnoreCase))
                  ?? Fields.FirstOrDefault(f => string.Equals(f.Title, id.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        List<Lesson> PathFor(Lesson l) => ListedCourses(l).SelectMany(c => c.Lessons).ToList();

        /// <summary>The next lesson along the path; steps through lesson order, so optional asides are reached too.</summary>
        public Lesson NextLesson(Lesson l)
        {
            var path = PathFor(l);
            var i = path.IndexOf(l);
            return i >= 0 && i + 1 < path.Count ? path[i + 1] : null;
        }

        public Lesson PreviousLesson(Lesson l)
        {
            var path = PathFor(l);
            var i = path.IndexOf(l);
            return i > 0 ? path[i - 1] : null;
        }

        public bool SetField(string id)
        {
            var field = FindField(id);
            if (field == null) return false;
            Progress.Field = field.Id;
            Progress.Save();
            if (Lesson == null)
            {
                var lessons = FieldLessons.ToList();
                // With no open lesson, changing field opens the first unfinished lesson in it, or
                // its first lesson when all are complete.
                var next = lessons.FirstOrDefault(l => !IsLessonComplete(l)) ?? lessons.FirstOrDefault();
                if (next != null) OpenLesson(next);
            }
            Raise();
            return true;
        }

        // ------------------------------------------------------------------ opening lessons and steps

        public void OpenLesson(Lesson lesson, int stepIndex = -1, bool quiet = false)
        {
            if (lesson == null) return;
            Lesson = lesson;
            LessonFinished = false;
            StartClock(lesson);
            if (stepIndex < 0)
                stepIndex = lesson.Steps.FirstOrDefault(s => !IsHandled(s))?.Index ?? 0;
            StartStep(Math.Max(0, Math.Min(stepIndex, lesson.Steps.Count - 1)), quiet);
        }

        public void StartStep(int index, bool quiet = false)
        {
            if (Lesson == null) return;
            var prev = Step;
            Step = Lesson.Steps[index];
            LessonFinished = false;
            var doc = RhinoDoc.ActiveDoc;
            // Objects built after an accepted answer were staged as part of the next step's starting
            // point. Only when the step actually advanced to the very next one and the document has
            // not changed in between.
            var carried = _nextState != null && prev != null && ReferenceEquals(_nextStateFor, prev)
                      && ReferenceEquals(prev.Lesson, Lesson) && prev.Index + 1 == index
                      && doc != null && _nextState.DocSerial == doc.RuntimeSerialNumber;
            State = carried ? _nextState : StepState.Capture(doc);
            // Parked states belong to the step that has just ended. Keeping them would bring an
            // old baseline back on a later document switch.
            _parked.Clear();
            _nextState = null;
            _nextStateFor = null;
            LastAnswer = null;
            _advanceAt = 0;
            Result = Step.IsInfo ? CheckResult.Info
                   : IsDone(Step) ? CheckResult.Pass("You've done this one. Carry on or do it again.")
                   : CheckResult.Waiting;
            // A carried baseline already holds objects built after the answer, so the "already
            // there from before" reading does not apply and is left cleared.
            if (carried) { _passedAtStart = false; _changedSinceStart = false; }
            else NoteStartingPoint(doc);
            Progress.LessonId = Lesson.Id;
            Progress.StepIndex = Step.Index;
            Progress.Save();
            if (!quiet) Raise();
        }

        public void Next()
        {
            if (Lesson == null) return;
            // Past the last step, Next does what the button at the end of a lesson says: it goes on to
            // the next lesson, rather than stepping onto a step that is no longer shown.
            if (LessonFinished) { GoToNextLesson(); return; }
            // An information step has nothing to check: Next meets it halfway by counting it as read.
            if (Step != null && Step.IsInfo) Mark(Step, true);
            if (Step != null && Step.Index + 1 < Lesson.Steps.Count)
            {
                StartStep(Step.Index + 1);
                return;
            }
            LessonFinished = true;
            _advanceAt = 0;
            // The picture is taken only when every step is handled, whether done or skipped.
            LessonPicture = IsLessonComplete(Lesson) ? ModelPicture.Capture(Lesson) : null;
            LessonDone();
            Raise();
        }

        public void Back()
        {
            if (Lesson == null || Step == null) return;
            // Back from the finished screen returns to the last step itself, not to the one before
            // it.
            if (LessonFinished) { LessonFinished = false; StartStep(Step.Index); return; }
            if (Step.Index > 0) { StartStep(Step.Index - 1); return; }
            var prev = PreviousLesson(Lesson);
            if (prev != null) OpenLesson(prev, prev.Steps.Count - 1);
        }

        /// <summary>Skip counts the step as handled (and earns nothing) so that progress reflects reality.</summary>
        public void Skip()
        {
            if (Step == null) return;
            if (LessonFinished) { GoToNextLesson(); return; }
            // Skipping a step that is already done leaves it done rather than moving it to
            // skipped.
            if (!IsDone(Step)) Mark(Step, done: false);
            Next();
        }

        public void GoToNextLesson()
        {
            var l = Lesson != null ? NextLesson(Lesson) : AllLessons.FirstOrDefault();
            if (l != null) OpenLesson(l);
        }

        /// <summary>Reset clears progress only. Lessons and steps are never deleted here.</summary>
        public void ResetProgress()
        {
            Progress.ClearAll();
            // The reset time is stored in UTC ticks.
            Progress.ResetAt = DateTime.UtcNow.Ticks;
            NewBadges.Clear();
            Moments.Clear();
            NewRank = null;
            // The Save(false) overload is used here.
            Progress.Save(false);
            var first = AllLessons.FirstOrDefault();
            if (first != null) OpenLesson(first, 0);
            else Raise();
        }

        public void SetAutoAdvance(bool on)
        {
            Progress.AutoAdvance = on;
            if (!on) _advanceAt = 0;
            Progress.Save();
            Raise();
        }

        public void SetGameOn(bool on)
        {
            Progress.GameOn = on;
            Progress.Save();
            Raise();
        }

        public void SetStreakTarget(int target)
        {
            Progress.StreakTarget = Game.ValidTarget(target);
            NewBadges.AddRange(Game.Award(this));      // may already meet the new target
            Progress.Save();
            Raise();
        }

        public void SetDailyGoal(int points)
        {
            Progress.DailyGoal = Game.ValidGoal(points);
            NewBadges.AddRange(Game.Award(this));      // might already meet the new target
            Progress.Save();
            Raise();
        }

        /// <summary>True while an accepted answer is waiting to move on to the next step.</summary>
        public bool AdvancePending => _advanceAt != 0;

        /// <summary>
        /// If an accepted answer is waiting to move on, move now. Used before anything that must run
        /// against the next exercise.
        /// </summary>
        /// <returns>True if a pending auto-advance was forced. Lets a command say so instead of silently
        /// moving you on while you ask "what is this step?".</returns>
        public bool AdvanceNowIfPending()
        {
            if (_advanceAt == 0) return false;
            _advanceAt = 0;
            // The move forward happens only if the step still shows a pass. The pending flag is
            // cleared either way, and true is returned.
            if (Result.Ok && Step != null && !LessonFinished) Next();
            return true;
        }

        public void SetAgent(string agent)
        {
            Progress.Agent = string.IsNullOrEmpty(agent) ? "auto" : agent;
            Progress.Save();
        }

        // --------------------------------------------------------------------------------- points

        void Mark(Step s, bool done)
        {
            var before = Game.Points(this);
            var pathBefore = Game.PathPoints(this);
            if (done)
            {
                Progress.Done.Add(s.Key);
                // Finishing a skipped step moves it from Skipped to Done, so it is no longer
                // counted as skipped.
                Progress.Skipped.Remove(s.Key);
                // A step is worth its points the first time it is ticked off; doing it again earns nothing.
                if (!Progress.Score.ContainsKey(s.Key)) { LastPoints = Game.StepWorth(Progress, s); Progress.Score[s.Key] = LastPoints; }
                else LastPoints = 0;
                LastPointsStep = s;
            }
            else Progress.Skipped.Add(s.Key);
            AfterGain(before, pathBefore);
        }

        /// <summary>Points the last completed step was worth (0 if it had been done before), for the panel to show.</summary>
        public int LastPoints { get; private set; }
        public Step LastPointsStep { get; private set; }
        /// <summary>Set when a completion raised the learner's rank; the panel shows it once and clears it.</summary>
        public string NewRank { get; set; }

        /// <summary>Badges newly earned, for the panel to announce.</summary>
        public readonly List<Badge> NewBadges = new List<Badge>();
        /// <summary>Short summaries of moments that just changed the score, for the read-out.</summary>
        public readonly List<string> Moments = new List<string>();

        /// <summary>How long the lesson just taken took, in whole seconds. Set the time it completes.</summary>
        public int LessonSeconds { get; private set; }
        /// <summary>True when LessonSeconds is this lesson's fastest completion.</summary>
        public bool LessonBest { get; private set; }
        /// <summary>Picture of the model taken when a completed lesson is finished, or null.</summary>
        public string LessonPicture { get; private set; }
        /// <summary>The fastest time before this one, so the completion line can say how much was cut off.</summary>
        public int LessonPreviousBest { get; private set; }

        /// <summary>Current score.</summary>
        public int Points => Game.Points(this);

        void AfterGain(int before, int pathBefore)
        {
            var now = Game.Points(this);
            if (now > before)
            {
                // Record activity for the streak calendar (once per day that earns points).
                var day = Game.Today;
                var earned = Progress.DayPoints.TryGetValue(day, out var stored) ? stored : 0;

                // First steps of a new day: acknowledge the comeback once (20 points), then count
                // the day's points once the claimed credits are known.
                if (earned == 0 && Game.IsComeback(Progress) && !Progress.Bonus.ContainsKey("comeback:" + day))
                {
                    Progress.Bonus["comeback:" + day] = Game.ComebackBonus;
                    now = Game.Points(this);
                    Moments.Add("Welcome back: " + Game.ComebackBonus + " points for coming back.");
                }

                Progress.Days.Add(day);
                // This is the day's running total, including the bonus. For example, 30 earned
                // earlier plus a gain from 100 to 125 stores 55.
                Progress.DayPoints[day] = earned + (now - before);

                // A gain that raises the rank is recorded for the panel to show once.
                var rankBefore = Game.RankFor(this, pathBefore);
                var rankNow = Game.RankOf(this);
                // The old rank is worked out from the path points taken before the gain, so only
                // an actual rise sets NewRank.
                if (rankNow.At > rankBefore.At) NewRank = rankNow.Name;
                // Streak messages are given only on the first gain of the day, so they appear once
                // per day.
                if (earned == 0)
                {
                    var st = Game.StreakOf(this.Progress);
                    if (st.RestoredOn == DateTime.Now.Date) Moments.Add("Your streak is back: " + st.Label + ".");
                    else if (st.Weekly && st.WeekDone == st.WeekTarget) Moments.Add("This week counts: " + st.Label + " streak.");
                    else if (!st.Weekly && st.Days >= 2) Moments.Add(st.Label + " streak.");
                }
                int goal = Game.ValidGoal(Progress.DailyGoal);
                // The message fires only on the gain that crosses the goal. With a goal of 50,
                // earned 40 and a gain of 15 reports 55, and later gains that day say nothing.
                if (earned < goal && earned + (now - before) >= goal)
                    Moments.Add("Daily goal reached: " + (earned + (now - before)) + " points today.");
            }
            NewBadges.AddRange(Game.Award(this));
            Progress.Save();
        }

        /// <summary>Record that a hint was shown for the current step.</summary>
        public void NoteHint()
        {
            if (Step == null || Step.IsInfo || IsDone(Step) || !Progress.GameOn) return;
            if (Progress.Hinted.Add(Step.Key)) Progress.Save();
        }

        /// <summary>Award the "second opinion" badge the first time the tutor is asked a question.</summary>
        public void NoteAsked()
        {
            if (Progress.Badges.ContainsKey("second-opinion")) return;
            Progress.Badges["second-opinion"] = Game.Today;
            NewBadges.Add(new Badge { Id = "second-opinion", Title = "Second opinion", Detail = "Ask the AI tutor a question.", Earned = true, When = Game.Today });
            Progress.Save();
            Raise();
        }

        /// <summary>Progress files from before scoring carry no per-step points; credit what is done.</summary>
        void CreditEarlierSteps()
        {
            var any = false;
            foreach (var l in AllLessons)
                foreach (var s in l.Steps)
                    if (Progress.Done.Contains(s.Key) && !Progress.Score.ContainsKey(s.Key))
                    {
                        // Earlier completions are credited at a flat 2 points for info steps and
                        // 10 for others.
                        Progress.Score[s.Key] = Game.StepMax(s);
                        any = true;
                    }
            // Award is also run to grant badges the credited points now earn. Any result forces a
            // save.
            if (Game.Award(this).Count > 0) any = true;
            if (any) Progress.Save();
        }

        // ------------------------------------------------------------------- running the clock

        /// <summary>Start timing a lesson when it is opened with nothing yet done, so its fastest time
        /// can be measured. A lesson already in progress is not timed.</summary>
        void StartClock(Lesson lesson)
        {
            // Reopening the lesson whose clock is already running keeps its start time, so moving
            // back and forth does not reset the timing.
            if (lesson == null || _clockLesson == lesson.Id) return;
            if (LessonDoneCount(lesson) == 0)
            {
                _clockLesson = lesson.Id;
                _clockStart = Environment.TickCount64;
            }
            else _clockLesson = null;
        }

        /// <summary>Called the first time a lesson is cleared: takes its time and announces an improvement.
        /// The time is whole elapsed seconds (never a fraction), and at least 1 so a blink still counts.</summary>
        void LessonDone()
        {
            LessonSeconds = 0; LessonBest = false; LessonPreviousBest = 0;
            if (Lesson == null || _clockLesson != Lesson.Id || !IsLessonComplete(Lesson)) return;
            _clockLesson = null;
            // A lesson is being done this session only if this panel started its clock. Opening one
            // that was already in progress never set a clock, so clearing it does not touch the fastest time.
            if (Lesson.Steps.Any(st => !IsDone(st))) return;   // a lesson with skipped steps earns no time
            // This is whole seconds, clamped to 1 or more. For example, 2500 ms gives 2 and 300 ms
            // gives 1.
            var secs = (int)Math.Max(1, Math.Min(int.MaxValue, (Environment.TickCount64 - _clockStart) / 1000));
            LessonSeconds = secs;
            LessonPreviousBest = Progress.Best.TryGetValue(Lesson.Id, out var was) ? was : 0;
            // A previous best of 0 means none was recorded, so the first timed completion is
            // always a best.
            LessonBest = LessonPreviousBest == 0 || secs < was;
            if (LessonBest) Progress.Best[Lesson.Id] = secs;
            // Before and after are read at the same moment, so no points are added. This only
            // records the day and saves.
            AfterGain(Game.Points(this), Game.PathPoints(this));
        }

        // ------------------------------------------------------------------------- the exercise

        public bool SetUpExercise(out string message, bool fromCommand = false)
        {
            message = "";
            var doc = RhinoDoc.ActiveDoc;
            if (Lesson == null) return false;
            if (doc == null) { message = "Open or start a Rhino model first."; return false; }
            // Setting up runs commands and reorganises the model. Typed in the command line while
            // another command is still running, it gets swallowed as that command's input and the
            // shape step is left behind. The panel's Set-up button is a button, so this block does
            // not apply there.
            if (!fromCommand && Rhino.Commands.Command.InCommand())
            { message = "Finish or cancel the current command first (Esc)."; return false; }
            var ok = Exercise.Build(doc, Lesson, out message);
            // A successful setup restarts the current step, so its baseline is captured after the
            // built exercise exists.
            if (ok) StartStep(Step?.Index ?? 0);
            return ok;
        }

        public int ExerciseObjectCount()
        {
            // This runs on every redraw, so a failure shows 0 rather than an error.
            try { return Exercise.CountObjects(RhinoDoc.ActiveDoc, Lesson); } catch { return 0; } // shown on the panel every redraw
        }

        // --------------------------------------------------------------------------- answering

        public void SubmitAnswer(string text)
        {
            LastAnswer = text ?? "";
            RunCheck(manual: true);
        }

        /// <summary>Run the check for the current step. Manual (button or command) reports every verdict.</summary>
        public CheckResult RunCheck(bool manual)
        {
            if (Step == null || Step.IsInfo || LessonFinished) return Result;
            // An automatic check on a quiz with no answer keeps the current verdict.
            if (Step.IsQuiz && LastAnswer == null && !manual) return Result;

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                SetResult(CheckResult.Fail("Open a Rhino model to work in."));
                return Result;
            }

            // The model changed since the step's starting point was captured (new document or another
            // tab): take a fresh reading rather than trusting the old one.
            if (doc.RuntimeSerialNumber != State.DocSerial) DocumentSwitched();

            // The context shares the session's own baseline so it can never be replaced mid-run.
            var ctx = new CheckContext
            {
                Doc = doc,
                State = State,
                Answer = LastAnswer,
                Tol = Math.Max(0.01, doc.ModelAbsoluteTolerance * 10),
                Lesson = Lesson,
            };
            var r = Checks.Evaluate(Step.Check, ctx);

            // Already there from before, checked automatically after every action rather than pressed
            // by the learner: hold back once instead of ticking something off that was never done.
            if (r.Ok && !manual && _passedAtStart && !_changedSinceStart && !IsDone(Step))
                r = CheckResult.Hold("This is already there in the model from before. Press Check to tick it off, or do the step again.");

            // A wrong quiz answer given on purpose is recorded while scoring is on and the step is not yet done.
            if (r.WrongAnswer && Step.IsQuiz && manual && Progress.GameOn && !IsDone(Step))
                if (Progress.Missed.Add(Step.Key)) Progress.Save();

            if (r.Ok)
            {
                // Accepting an answer opens the gap into the next step: objects built now count
                // towards it.
                if (!Result.Ok)
                {
                    _nextState = StepState.Capture(doc);
                    _nextStateFor = Step;
                    // Auto-advance is scheduled, not immediate: the learner sees the success state
                    // and moves on after a short beat.
                    if (Progress.AutoAdvance) _advanceAt = NonZero(Environment.TickCount + 1400);
                }
                Mark(Step, done: true);
                SetResult(r);
            }
            else if (manual || !Result.Ok)
            {
                // A manual verdict that is not a pass drops the staged next-step baseline, so an
                // answer that was later undone does not carry forward.
                if (manual) { _nextState = null; _nextStateFor = null; }
                SetResult(r);
            }
            return Result;
        }

        static int NonZero(int t) => t != 0 ? t : 1;

        void SetResult(CheckResult r)
        {
            // The panel is redrawn only when the shown verdict actually changes. Repeated equal
            // results from ticks raise nothing.
            var changed = r.Ok != Result.Ok || r.Pending != Result.Pending || r.Detail != Result.Detail;
            Result = r;
            if (changed) Raise();
        }

        // ----------------------------------------------------------------------------- watching

        /// <summary>Register the session's event handlers, once.</summary>
        void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            Rhino.Commands.Command.EndCommand += OnEndCommand;
            RhinoDoc.AddRhinoObject += OnObject;
            RhinoDoc.DeleteRhinoObject += OnObject;
            RhinoDoc.UndeleteRhinoObject += OnObject;
            RhinoDoc.ReplaceRhinoObject += OnReplace;
            RhinoDoc.ModifyObjectAttributes += OnAttributes;
            RhinoDoc.SelectObjects += OnSelect;
            RhinoDoc.DeselectObjects += OnSelect;
            RhinoDoc.DeselectAllObjects += OnDeselectAll;
            RhinoDoc.LayerTableEvent += OnLayer;
            RhinoDoc.EndOpenDocument += OnDocument;
            RhinoDoc.NewDocument += OnNewDocument;
            RhinoDoc.ActiveDocumentChanged += OnNewDocument;
            RhinoApp.Idle += OnIdle;
            // The timer is essential, not just a fallback: an idle handler can go silent while the
            // editor is focused. The timer is always the driver; the Idle handler simply adds speed.
            EnsureTimer();
        }

        public void EnsureTimer()
        {
            if (_timer != null) return;
            try
            {
                _timer = new UITimer { Interval = 0.4 };
                _timer.Elapsed += delegate { Tick(); };
                _timer.Start();
            }
            catch { _timer = null; }
        }

        void OnEndCommand(object sender, CommandEventArgs e)
        {
            try
            {
                var rec = new CmdRecord
                {
                    Name = e.CommandEnglishName ?? "",
                    Success = e.CommandResult == Rhino.Commands.Result.Success,
                };
                // A command that ran successfully counts as a change to the model, even without an
                // object-table event to say so.
                if (rec.Success) _changedSinceStart = true;
                // EndCommand fires for every command Rhino runs anywhere, not just commands started
                // in this document. Stamp the record with where it ended so a command finishing in
                // another window, or on a document that is not the one being checked, cannot be
                // credited to the current step.
                void Record(StepState st)
                {
                    if (st == null) return;
                    // A baseline with serial 0 was captured with no document, and an event serial
                    // of 0 names no document. Both are accepted instead of being dropped.
                    if (st.DocSerial == 0 || e.DocumentRuntimeSerialNumber == st.DocSerial || e.DocumentRuntimeSerialNumber == 0)
                        st.Commands.Add(rec);
                }
                // The command goes to both the current baseline and the staged next-step baseline,
                // so a command run between accepting an answer and moving on counts for the
                // following step.
                Record(State);
                Record(_nextState);
            }
            catch { /* never let session bookkeeping interrupt the user's command */ }
            // This is set outside the try, so a failed record still triggers a re-check.
            _dirty = true;
        }

        void OnObject(object sender, RhinoObjectEventArgs e)
        {
            _dirty = _changedSinceStart = true;
        }

        void OnReplace(object sender, RhinoReplaceObjectEventArgs e)
        {
            _dirty = _changedSinceStart = true;
        }

        void OnAttributes(object sender, RhinoModifyObjectAttributesEventArgs e)
        {
            _dirty = _changedSinceStart = true;
        }

        // --------------------------------------------------------------------- selection watching

        bool _selectionDirty;                 // selection changed since the last check
        Step _selectionStep;                  // step the cached value below refers to
        bool _stepUsesSelection;              // does that step's check read the selection?

        void OnSelect(object sender, RhinoObjectSelectionEventArgs e)
        {
            _selectionDirty = true;
        }

        void OnDeselectAll(object sender, RhinoDeselectAllObjectsEventArgs e)
        {
            _selectionDirty = true;
        }

        /// <summary>Does the current step's check read the selection at all? Computed once per step,
        /// so a plain drag-selection during an unrelated step costs a single string comparison per tick.</summary>
        bool StepUsesSelection()
        {
            if (!ReferenceEquals(_selectionStep, Step))
            {
                _selectionStep = Step;
                // This is a plain text search of the check's JSON for the keys "selection" or
                // "selected". It is cached against the step instance.
                var raw = Step != null && Step.HasCheck ? Step.Check.GetRawText() : "";
                _stepUsesSelection = raw.IndexOf("\"selection\"", StringComparison.OrdinalIgnoreCase) >= 0
                                  || raw.IndexOf("\"selected\"", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            return _stepUsesSelection;
        }

        void OnLayer(object sender, LayerTableEventArgs e)
        {
            _dirty = _changedSinceStart = true;
        }

        /// <summary>Take a one-time reading when a step begins, without letting the panel repaint.</summary>
        void NoteStartingPoint(RhinoDoc doc)
        {
            _passedAtStart = false;
            _changedSinceStart = false;
            if (Step == null || Step.IsInfo || Step.IsQuiz || IsDone(Step) || doc == null) return;
            // Polled checks read live state rather than a change from the baseline, so a reading
            // taken at step start is not used.
            if (Checks.NeedsPolling(Step.Check)) return; // state-only checks cannot be read cleanly here
            try
            {
                var ctx = new CheckContext { Doc = doc, State = State, Answer = null, Tol = Math.Max(0.01, doc.ModelAbsoluteTolerance * 10), Lesson = Lesson };
                _passedAtStart = Checks.Evaluate(Step.Check, ctx).Ok;
            }
            catch { _passedAtStart = false; }
        }

        void OnDocument(object sender, DocumentOpenEventArgs e)
        {
            // Merges and reference imports add to the open model without replacing it, so the
            // baseline is kept and only a re-check is asked for.
            if (e == null || e.Merge || e.Reference) { _dirty = true; return; }
            DocumentOpened(e.Document);
        }

        void OnNewDocument(object sender, DocumentEventArgs e)
        {
            DocumentSwitched();
        }

        void DocumentOpened(RhinoDoc doc)
        {
            if (Step == null) return;
            var active = RhinoDoc.ActiveDoc;
            doc = doc ?? active;
            if (doc == null) return;
            _parked.Remove(doc.RuntimeSerialNumber);
            // Opening a document that is not the active one only clears its parked state. The
            // baseline moves only when the opened document is the one in use.
            if (active != null && active.RuntimeSerialNumber != doc.RuntimeSerialNumber) return;
            State = StepState.Capture(doc);
            _nextState = null;
            _nextStateFor = null;
            _dirty = true;
        }

        void DocumentSwitched()
        {
            if (Step == null) return;
            var active = RhinoDoc.ActiveDoc;
            var serial = active?.RuntimeSerialNumber ?? 0;
            // Switching back to the document already in use keeps the baseline and only asks for a
            // re-check.
            if (serial == State.DocSerial) { _dirty = true; return; }
            // The state being left is parked under its serial, so going back to that tab restores
            // the baseline instead of re-capturing one that would already include the work.
            if (State.DocSerial != 0) _parked[State.DocSerial] = State;
            if (serial != 0 && _parked.TryGetValue(serial, out var saved))
            {
                _parked.Remove(serial);
                State = saved;
            }
            else State = StepState.Capture(active);
            _nextState = null;
            _nextStateFor = null;
            _dirty = true;
        }

        void OnIdle(object sender, EventArgs e)
        {
            Tick();
        }

        /// <summary>
        /// Runs the step's check. Object changes mark the session dirty; the check never runs more
        /// often than the last check's cost allows. Polled conditions (the check reads the model rather
        /// than reporting an event) additionally run on their own clock so they appear as soon as the
        /// condition is met, even if no object event is delivered.
        /// Quiz checks only ever run from an explicit submit.
        /// </summary>
        void Tick()
        {
            try
            {
                // Never during an active command: the model is mid-edit and answering now would be
                // checking a half-finished move.
                if (Rhino.Commands.Command.InCommand()) return;

                if (!Watching()) return;

                // A successful run schedules the move to the next step a beat later, so the learner
                // can see the result before the text changes under them.
                if (_advanceAt != 0 && Environment.TickCount - _advanceAt >= 0)
                { _advanceAt = 0; if (Result.Ok && Step != null && !LessonFinished) Next(); return; }

                if (Step == null || Step.IsInfo || Step.IsQuiz || LessonFinished) return;

                // Once the step is done, checking stops: the point has been won. Going back to the
                // step (Back, or Go to it) resumes the check.
                if (Result.Ok && IsDone(Step)) return;

                var now = Environment.TickCount;

                // A changed selection is a model change for selection-based checks: mark the session
                // dirty so the follow-on branch below runs the check. Without an object or command
                // event, no other path reaches it and "Done here." would wait for the next poll.
                if (_selectionDirty)
                {
                    _selectionDirty = false;
                    // A selection change marks the session dirty only when this step's check reads
                    // the selection.
                    if (StepUsesSelection()) _dirty = true;
                }
                // Never heavier than the time the last check took (and at most every 3s), so a
                // demanding check on a huge model keeps the panel itself responsive instead of running
                // on a fixed clock regardless of what each run costs.
                if (now - _lastCheckAt < Math.Min(3000, _lastCheckMs * 4)) return;
                // A large model is polled less often than a small one.
                var pollDue = now - _lastPoll > (State.ObjectCount < 20000 ? 450 : 3000);
                bool pollCheckDue = pollDue && Checks.NeedsPolling(Step.Check);
                // An object event runs the check at once only up to 50000 objects. Above that, a
                // dirty session still waits for the poll interval, and a polled check runs on its
                // own interval even when nothing is dirty.
                if ((_dirty && (State.ObjectCount <= 50000 || pollDue)) || pollCheckDue)
                {
                    _dirty = false;
                    _lastPoll = now;
                    RunCheck(manual: false);
                    _lastCheckAt = Environment.TickCount;
                    // Measured from the tick's start, this includes the whole check, and feeds the
                    // throttle above.
                    _lastCheckMs = Math.Max(0, _lastCheckAt - now);
                }
            }
            catch { /* checking must never break the user's document */ }
        }

        /// <summary>Set when the model changed since the last check.</summary>
        bool _dirty;
        /// <summary>When Tick last ran the check.</summary>
        int _lastPoll;
        int _advanceAt;               // when an accepted answer moves on to the next step (0: not scheduled)
        int _lastCheckAt;             // when the last automatic check finished
        int _lastCheckMs;             // how long that check took
        bool _passedAtStart;          // the step's check already passed when the step began
        bool _changedSinceStart;      // the model changed since the step began

        UITimer _timer;
        string _clockLesson;          // lesson whose fastest time is being measured
        long _clockStart;             // Environment.TickCount64 when its clock started
        bool _panelVisible;           // cached answer to "is the panel still in front?"
        int _lastVisibilityCheck;     // when that cache was last refreshed
        const int BehindTabWindowMs = 600_000;
        int _lastFrontAt;             // last time the panel was in front (and its tab)
        bool _hooked;                 // event handlers registered once per session

        /// <summary>True when the panel is showing, or was in front within the last ten minutes and is
        /// still open on another tab.</summary>
        bool Watching()
        {
            if (CommandLineActive) return true;          // the learner is in the middle of an answer, wherever that tab is
            var t = Environment.TickCount;
            // Re-read at most once a second.
            if (t - _lastVisibilityCheck > 1000)
            {
                _lastVisibilityCheck = t;
                try
                {
                    bool front = Rhino.UI.Panels.IsPanelVisible(LearnPanel.PanelId, true);
                    if (front) _lastFrontAt = NonZero(t);
                    bool behind = _lastFrontAt != 0 && t - _lastFrontAt < BehindTabWindowMs;
                    // A panel behind another tab counts as watched only if it was in front within
                    // the last 10 minutes.
                    _panelVisible = front || (behind && Rhino.UI.Panels.IsPanelVisible(LearnPanel.PanelId, false));
                }
                catch { _panelVisible = false; }
            }
            return _panelVisible;
        }

        void Raise()
        {
            // Handler exceptions are swallowed so a faulty listener cannot interrupt session state
            // changes.
            try { Changed?.Invoke(this, EventArgs.Empty); } catch { }
        }

        // ----------------------------------------------------------------------------------- SelfTest

        /// <summary>
        /// Proves the whole curriculum without a screen: sets every lesson up, runs every check against
        /// that starting point, then clears again. Also builds the panel so a control that cannot be
        /// created fails here rather than when a learner opens it.
        /// </summary>
        public List<string> SelfTest(RhinoDoc doc)
        {
            var problems = new List<string>();
            int lessons = 0, checks = 0;

            // Build the panel, to catch a control that cannot be created rather than discovering that
            // when a learner opens one.
            try { var p = new LearnPanel(); p.Dispose(); }
            catch (Exception ex) { problems.Add("Panel failed to build: " + ex.GetType().Name + ": " + ex.Message); }

            foreach (var l in AllLessons.ToList())
            {
                lessons++;
                string err;
                if (!Exercise.Build(doc, l, out err)) { problems.Add(l.Id + " set-up: " + err); continue; }

                var state = StepState.Capture(doc);

                foreach (var s in l.Steps)
                {
                    if (!s.HasCheck) continue;
                    checks++;
                    // Every check runs with the answer "1" and a fixed tolerance of 0.01. Only
                    // errors and unknown check types are reported, not failed verdicts.
                    var ctx = new CheckContext { Doc = doc, State = state, Answer = "1", Tol = 0.01, Lesson = l };
                    var r = Checks.Evaluate(s.Check, ctx);
                    if (r.Detail.StartsWith("The check hit an error", StringComparison.Ordinal) || r.Detail.Contains("unknown check"))
                        problems.Add(s.Key + ": " + r.Detail);
                }

                Exercise.Clear(doc, l);
            }

            doc.Views.Redraw();
            // The summary goes first and counts only the problems found so far.
            problems.Insert(0, "LEARN RHINO 9 self-test: " + lessons + " lessons set up and cleared, " + checks + " checks run, " + problems.Count + " problems.");
            return problems;
        }

        // ------------------------------------------------------------------------------ read-outs

        public string Position()
        {
            if (Lesson == null) return "No lesson open.";
            var all = Lesson.Course.Lessons;
            return Lesson.Course.Title + ", lesson " + (all.IndexOf(Lesson) + 1) + " of " + all.Count;
        }

        /// <summary>A few clear lines about the current step, for the command line.</summary>
        public List<string> Describe(bool withHint)
        {
            var lines = new List<string>();
            if (Lesson == null || Step == null)
            {
                lines.Add("LEARN RHINO 9: no lesson open. Run LearnRhino9 to open the panel.");
                return lines;
            }
            lines.Add("LEARN RHINO 9 | " + Lesson.Id + " " + Lesson.Title + " (" + Position() + ")");
            if (!string.IsNullOrEmpty(Lesson.Guide)) lines.Add(Lesson.GuideLine);
            if (LessonFinished)
                lines.Add("Lesson finished. Next lesson: " + (NextLesson(Lesson)?.Id ?? "none, course complete"));
            else
            {
                lines.Add("Step " + (Step.Index + 1) + " of " + Lesson.Steps.Count + (Step.Title.Length > 0 ? ": " + Step.Title : ""));
                lines.Add("Task: " + Step.Text);
                if (Step.CommandLabel.Length > 0) lines.Add("Command: " + Step.CommandLabel);
                if (Step.IsQuiz && Step.Choices.Count > 0)
                    lines.Add("Choices: " + string.Join(" | ", Step.Choices.Select((c, i) => (i + 1) + ") " + c)) + ". Answer with the number, e.g. _-LearnRhino9Tutor answer 2");
                else if (Step.IsQuiz)
                    lines.Add("Answer with _-LearnRhino9Tutor answer <value>. Put quotes round an answer with spaces.");
                var state = Step.IsInfo ? "READ (no check, press Next)" : Result.Ok ? "DONE" : Result.Pending ? "WAITING" : "NOT YET";
                lines.Add("Check: " + state + (Result.Detail.Length > 0 ? ". " + Result.Detail : ""));
                if (withHint && !string.IsNullOrEmpty(Step.Hint)) lines.Add("Hint: " + Step.Hint);
            }
            lines.Add("Points: " + Game.Number(Game.Points(this)) + " (" + Game.RankOf(this).Name + "), streak " + Game.StreakOf(Progress).Label + ", badges " + Progress.Badges.Count + ".");
            var field = Field;
            if (field != null && !field.IsAll)
                lines.Add("Field: " + field.Title + ". Progress: " + FieldDone + " of " + FieldSteps + " steps across its " + FieldCourses.Count + " courses (" + TotalDone + " of " + TotalSteps + " in all).");
            else
                lines.Add("Progress: " + TotalDone + " of " + TotalSteps + " steps across " + Courses.Count + " courses.");
            return lines;
        }
    }
}
