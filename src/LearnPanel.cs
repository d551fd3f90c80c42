/*
 * Runs a Rhino tutoring panel built with Eto on top of one TutorSession (`_s`): a hand-painted
 * header, field, course and lesson pickers, the current step card, an AI tutor exchange, a
 * progress block and settings. The constructor builds every control once. After that, each session
 * Changed event runs Refresh, which re-reads the session and rebuilds only the lists, cards and
 * badge rows whose signature, step or finished state differ from what is shown. Control handlers
 * write back to the session, but they return while `_updating` is set, so Refresh setting a
 * selection does not feed back into the session. Three UI timers (theme poll, header animation,
 * note expiry) are started on load and demand and stopped on unload and dispose. After most
 * actions, QueueFit refits the page width to the scroll viewport once layout has settled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;

namespace LearnRhino9
{
  /// <summary>
  /// PanelId reads this attribute back through Type.GUID, so the id lives in one place.
  /// </summary>
  [Guid("86327AE8-DEDE-43F8-B355-F377029F28AD")]
  public sealed class LearnPanel : Panel
  {
    /// <summary>
    /// The one session the panel reads everything from and writes every choice to; it is kept for
    /// the panel's whole life.
    /// </summary>
    readonly TutorSession _s;
    readonly Drawable _header;
    /// <summary>
    /// Each of these drop downs has a SelectedIndexChanged handler that returns early while
    /// `_updating` is set.
    /// </summary>
    readonly DropDown _fieldDrop = new DropDown(), _courseDrop = new DropDown(), _lessonDrop = new DropDown(), _agentDrop = new DropDown();
    /// <summary>
    /// Most of these are shown through SetText, which hides a label whose text is empty.
    /// </summary>
    readonly Label _lessonTitle, _lessonGuide, _lessonSummary, _setupStatus, _aiAvailability, _aiStatus, _warnings;
    readonly IconText _objectives;
    readonly StackLayout _aiExchange, _aiLinks;
    readonly Label _aiQuestion, _aiActivity, _aiAnswer;
    readonly LinkButton _aiStop, _aiCopy, _aiOpen, _aiClear;
    /// <summary>
    /// The latest streamed answer text, which the Copy link puts on the clipboard; ShowQuestion and
    /// ClearExchange reset it to empty.
    /// </summary>
    string _answerText = "";
    /// <summary>
    /// True while an AI answer is in flight. It is set only through SetBusy, and it makes Ask
    /// refuse a second request and ClearExchange keep the exchange unless forced.
    /// </summary>
    bool _replying;
    Button _checkButton;
    /// <summary>
    /// The body's left and right padding, so FitGrids takes it off twice from the page width.
    /// </summary>
    const int BodyPadding = 10;
    /// <summary>
    /// Header height while the game is on; RefreshHeader switches to 68 when it is off, because the
    /// ring and points row are not drawn.
    /// </summary>
    const int HeaderHeight = 86;
    const string HeaderTip = "The ring is today's points against your daily goal. The dots are this course's lessons: click one to go to it. The bar is this lesson.";
    /// <summary>
    /// Holds the step card; its Content is replaced whenever BuildStepCard runs.
    /// </summary>
    readonly Panel _stepHost = new Panel();
    readonly TextBox _askBox = new TextBox();
    readonly CheckBox _autoAdvance = new CheckBox();
    readonly StackLayout _page;
    readonly Scrollable _scroll;
    Label _status;
    LinkButton _openGuide;
    /// <summary>
    /// Button grids in the body, built once and refitted by FitWidth; the step card's grids go in
    /// `_cardGrids`, which BuildStepCard clears on each rebuild.
    /// </summary>
    readonly List<ButtonGrid> _grids = new List<ButtonGrid>();
    /// <summary>
    /// Headings made through KeepKicker, kept so ApplyTheme can recolour them; headings inside the
    /// step card are rebuilt with the card instead.
    /// </summary>
    readonly List<Label> _kickers = new List<Label>();
    Button _askButton;
    /// <summary>
    /// The theme the colours were last applied for; the theme timer compares it with Theme.Dark.
    /// </summary>
    bool _darkShown;
    UITimer _themeTimer;
    readonly List<ButtonGrid> _cardGrids = new List<ButtonGrid>();
    /// <summary>
    /// The page width last applied. -1 means not fitted yet, and Grid and FitGrids skip fitting
    /// while it is not positive.
    /// </summary>
    int _fitWidth = -1;
    /// <summary>
    /// `_subscribed` makes Subscribe and Unsubscribe safe to repeat. `_fitQueued` folds many
    /// QueueFit calls into one. `_disposed` makes timers and queued callbacks stop once Dispose has
    /// run.
    /// </summary>
    bool _subscribed, _fitQueued, _disposed;
    /// <summary>
    /// `_updating` is true only inside Refresh. `_hintOpen` says whether the current card shows its
    /// hint text.
    /// </summary>
    bool _updating, _hintOpen;
    /// <summary>
    /// The step and finished flag the card was built for. Refresh rebuilds the card only when one
    /// of them differs, so setting `_shownStep` to null forces a rebuild.
    /// </summary>
    Step _shownStep;
    bool _shownFinished;
    Bitmap _picture;                    // The finished card's picture, disposed when the card is rebuilt.
    /// <summary>
    /// Signatures of what each picker was last filled with. An empty string never matches a real
    /// list of items, so clearing a signature forces a refill.
    /// </summary>
    string _fieldSig = "", _courseSig = "", _lessonSig = "";
    /// <summary>
    /// The parts in the same order as the course drop down's items, so a selected index maps
    /// straight back to a part.
    /// </summary>
    List<Part> _shownParts = new List<Part>();
    string _answerDraft = "";           // What you've typed or picked on the step you're on.
    /// <summary>
    /// The course name and position line, computed in RefreshHeader and painted under the title.
    /// </summary>
    string _headerSub = "";
    /// <summary>
    /// The lesson the setup status message belongs to; Refresh clears the message when the lesson
    /// changes.
    /// </summary>
    Lesson _statusLesson;
    /// <summary>
    /// The target for the header's bottom bar, from 0 (nothing done) to 1 (lesson finished).
    /// </summary>
    float _progress;

    // The game: settings, the welcome screen and the progress block.
    readonly DropDown _goalDrop = new DropDown(), _welcomeGoal = new DropDown();
    readonly DropDown _streakDrop = new DropDown(), _welcomeStreak = new DropDown();
    readonly CheckBox _welcomeGame = new CheckBox { Text = "Show points, stars and streaks" };
    readonly StackLayout _welcome;
    readonly Label _welcomeText;
    readonly CheckBox _gameToggle = new CheckBox { Text = "Points, streaks and badges" };
    Label _progressKicker;
    Control _progressDivider;
    StackLayout _progressBox;
    /// <summary>
    /// Hidden along with `_progressBox` when the game is off; RefreshGame fills them in only when
    /// it is on.
    /// </summary>
    readonly Label _gameNote, _rankLine;
    readonly Drawable _rankBar;
    readonly Label _streakLine, _commandsLine;
    readonly LinkButton _badgesToggle, _galleryLink;
    /// <summary>
    /// Holds the earned and unearned badge rows, rebuilt only when `_badgeSig` changes.
    /// </summary>
    readonly StackLayout _badgeBox = new StackLayout
    {
      Orientation = Orientation.Vertical,
      Spacing = 3,
      HorizontalContentAlignment = HorizontalAlignment.Stretch
    };
    bool _badgesOpen;
    /// <summary>
    /// The open state plus the earned badge ids when the list was last built; ApplyTheme and the
    /// Badges link clear it to force a rebuild.
    /// </summary>
    string _badgeSig = "";
    float _rankFraction;
    string _headerStats = "";

    // What the header shows while it counts up to the real numbers.
    int _shownPoints = -1, _targetPoints;
    /// <summary>
    /// The shown values move toward the targets on each Animate tick. `_shownPoints` starting at -1
    /// tells RefreshHeader that this is the first draw, so the values snap into place instead of
    /// counting up.
    /// </summary>
    float _shownToday = -1f, _targetToday;
    float _shownProgress = -1f;
    /// <summary>
    /// Points just earned, painted as "+n" beside the score for about 1.4 seconds from `_gainAt`.
    /// Animate sets it back to 0 after 1.5 seconds.
    /// </summary>
    int _gain;
    DateTime _gainAt;
    /// <summary>
    /// `_anim` runs only while something in the header is still moving; `_noteTimer` clears the
    /// game note after twelve seconds.
    /// </summary>
    UITimer _anim, _noteTimer;

    // News kept for the finished-lesson card.
    readonly List<Badge> _lessonBadges = new List<Badge>();
    /// <summary>
    /// Filled by TakeNews while `_badgeLesson` stays the current lesson, and read by AddGameNews
    /// when the lesson's finished card is built.
    /// </summary>
    readonly List<string> _lessonMoments = new List<string>();
    string _lessonRank;
    Lesson _badgeLesson;
    /// <summary>
    /// One delegate instance, so that Unsubscribe removes the same handler that Subscribe added.
    /// </summary>
    readonly EventHandler _onChanged;

    // The lesson map in the header.
    readonly List<KeyValuePair<float, Lesson>> _mapDots = new List<KeyValuePair<float, Lesson>>();
    /// <summary>
    /// The spacing between dots on the last paint. PaintMap falls back to 12 when there is a single
    /// dot, so the click reach stays usable.
    /// </summary>
    float _mapSpacing = 12f;
    Lesson _hoverLesson;
    /// <summary>
    /// Set only while the header paints with the game on. Its width is 0 until then, so HoverMap
    /// ignores the ring before it has been drawn.
    /// </summary>
    RectangleF _ringRect;
    bool _hoverRing;

    public static Guid PanelId
    {
      get { return typeof(LearnPanel).GUID; }
    }

    /// <summary>
    /// Read from the session's progress each time it is used, so toggling the game takes effect on
    /// the next refresh or paint.
    /// </summary>
    bool GameOn
    {
      get { return _s.Progress.GameOn; }
    }

    /// <summary>
    /// The parameterless form passes 0; the document serial number is not used anywhere in the
    /// constructor.
    /// </summary>
    public LearnPanel() : this(0u) { }
    public LearnPanel(uint documentSerialNumber)
    {
      // The session's timer is ensured here and again in OnLoad, so the session keeps ticking
      // whichever comes first.
      _s = TutorSession.Start();
      _s.EnsureTimer();
      // Recorded so the theme poll only reacts to a real change of theme.
      _darkShown = Theme.Dark;

      _header = new Drawable { Height = HeaderHeight };
      _header.Paint += PaintHeader;
      _header.ToolTip = HeaderTip;
      // Each mouse handler runs through Safe, so an exception is written to the Rhino command line
      // instead of leaving the event handler.
      _header.MouseMove += (o, e) => Safe(() => HoverMap(e.Location));
      _header.MouseDown += (o, e) => Safe(() => ClickMap(e.Location));
      // A label, so it wraps when the panel is narrow: the line after it is pushed
      // down instead of the two lines printing on top of each other.
      _gameNote = new Label { Font = SystemFonts.Bold(11), TextColor = Theme.Accent, Wrap = WrapMode.Word };
      // Wrapping lets the rank line push the bar below it down on narrow panels.
      _rankLine = new Label { Wrap = WrapMode.Word };
      _rankBar = new Drawable { Height = 6 };
      // A grey track across the full width, then an accent fill for the rank fraction clamped to
      // 0..1. For example, 0.4 on a 200 px bar fills 80 px.
      _rankBar.Paint += (o, e) =>
      {
        var g = e.Graphics;
        g.FillRectangle(Color.FromArgb(128, 128, 128, 60), 0, 0, _rankBar.Width, _rankBar.Height);
        g.FillRectangle(Theme.Accent, 0, 0, _rankBar.Width * Math.Max(0f, Math.Min(1f, _rankFraction)), _rankBar.Height);
      };
      _streakLine = new Label { TextColor = Theme.Muted, Font = SystemFonts.Default(10), Wrap = WrapMode.Word };
      _commandsLine = new Label { TextColor = Theme.Muted, Font = SystemFonts.Default(10), Wrap = WrapMode.Word };
      // The folder is created first, so the open call always has a folder to show even before any
      // picture exists.
      _galleryLink = Link("Your models", () =>
      {
        Directory.CreateDirectory(ModelPicture.GalleryFolder);
        Application.Instance.Open(new Uri(ModelPicture.GalleryFolder).AbsoluteUri);
      });
      _galleryLink.ToolTip = "A picture of your model from every lesson you've finished";
      // Clearing `_badgeSig` makes RefreshGame rebuild the badge rows for the new open state, even
      // though the earned badges are the same.
      _badgesToggle = Link("Badges", () =>
      {
        _badgesOpen = !_badgesOpen;
        _badgeSig = "";
        RefreshGame();
      });
      // An empty text hides the note until ShowNote gives it something to say.
      SetText(_gameNote, "");

      // Drop downs: your daily goal and how often you practise. On the start page
      // and in Settings, so you can set them before you've finished anything.
      foreach (var d in new[] { _goalDrop, _welcomeGoal })
      {
        // Both goal drops list Game.Goals in order, so a selected index maps straight back to a
        // goal. Refresh selects an item with Array.IndexOf on the same array.
        for (int k = 0; k < Game.Goals.Length; k++)
          d.Items.Add("Daily goal: " + Game.Goals[k] + " points (" + Game.GoalNames[k] + ")");
        d.ToolTip = "Points a day to aim for. A lesson done cleanly is about 100.";
        d.SelectedIndexChanged += (o, e) =>
        {
          // Refresh sets SelectedIndex itself; without this check, that would call SetDailyGoal
          // back with the value just read.
          if (_updating) return;
          int goalIndex = d.SelectedIndex;
          // The index is checked against the goal list, so -1 (nothing selected) changes nothing.
          if (goalIndex >= 0 && goalIndex < Game.Goals.Length)
            Safe(() => _s.SetDailyGoal(Game.Goals[goalIndex]));
        };
      }
      foreach (var d in new[] { _streakDrop, _welcomeStreak })
      {
        // The same index scheme as the goals, over Game.StreakTargets.
        foreach (var t in Game.StreakTargets) d.Items.Add("Streak: " + Game.TargetName(t));
        d.ToolTip = "Daily: two days off in any seven don't break it. Or pick how many days a week, and it counts weeks.";
        d.SelectedIndexChanged += (o, e) =>
        {
          if (_updating) return;
          int targetIndex = d.SelectedIndex;
          if (targetIndex >= 0 && targetIndex < Game.StreakTargets.Length)
            Safe(() => _s.SetStreakTarget(Game.StreakTargets[targetIndex]));
        };
      }
      // Checked is a nullable bool, so comparing with true treats an undetermined state as off.
      _welcomeGame.CheckedChanged += (o, e) => { if (!_updating) Safe(() => _s.SetGameOn(_welcomeGame.Checked == true)); };
      _welcome = new StackLayout
      {
        Orientation = Orientation.Vertical,
        Spacing = 4,
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        Items = { (_welcomeText = new Label { Font = SystemFonts.Bold(11), TextColor = Theme.Accent, Wrap = WrapMode.Word }),
                  _welcomeGame, _welcomeGoal, _welcomeStreak }
      };
      // Hidden until Refresh finds no done steps at all.
      _welcome.Visible = false;

      _lessonTitle = new Label { Font = SystemFonts.Bold(15), Wrap = WrapMode.Word };
      _lessonGuide = new Label { Font = SystemFonts.Default(10), TextColor = Theme.Muted, Wrap = WrapMode.Word };
      _lessonSummary = new Label { Wrap = WrapMode.Word };
      _objectives = new IconText { TextColor = Theme.Muted, Font = SystemFonts.Default(10) };
      _setupStatus = new Label { TextColor = Theme.Muted, Font = SystemFonts.Default(10), Wrap = WrapMode.Word };
      _aiAvailability = new Label { TextColor = Theme.Muted, Font = SystemFonts.Default(10), Wrap = WrapMode.Word };
      _aiStatus = new Label { Font = SystemFonts.Default(10), Wrap = WrapMode.Word };

      _aiQuestion = new Label { TextColor = Theme.Muted, Font = SystemFonts.Default(10), Wrap = WrapMode.Word };
      _aiActivity = new Label { TextColor = Theme.Muted, Font = SystemFonts.Default(10), Wrap = WrapMode.Word };
      _aiAnswer = new Label { Wrap = WrapMode.Word };
      _aiStop = Link("Stop", StopReply);
      _aiCopy = Link("Copy", () => Copy(_answerText, "Answer copied."));
      _aiOpen = Link("AI panel", AiTutor.ShowAiPanel);
      _aiOpen.ToolTip = "The whole conversation, with the tools the agent used";
      _aiClear = Link("Clear", ClearExchange);
      _aiLinks = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 14 };
      _aiExchange = new StackLayout
      {
        Orientation = Orientation.Vertical,
        Spacing = 4,
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        Items = { _aiQuestion, _aiActivity, _aiAnswer, _aiLinks }
      };
      // Stays hidden until ShowQuestion or ShowReply has something to show.
      _aiExchange.Visible = false;
      _warnings = new Label { TextColor = Theme.Muted, Font = SystemFonts.Default(9), Wrap = WrapMode.Word };
      // The three message labels start empty and hidden, and take room only once a message
      // arrives.
      SetText(_setupStatus, "");
      SetText(_aiStatus, "");
      SetText(_warnings, "");

      // These handlers check `_updating` inside OnFieldChosen, OnCourseChosen and OnLessonChosen,
      // not here.
      _fieldDrop.SelectedIndexChanged += (o, e) => Safe(OnFieldChosen);
      _fieldDrop.ToolTip = "Your field: shows only the courses for your kind of work, in the same order as All courses. Your rank counts the points you earn in them.";
      _courseDrop.SelectedIndexChanged += (o, e) => Safe(OnCourseChosen);
      _lessonDrop.SelectedIndexChanged += (o, e) => Safe(OnLessonChosen);
      _openGuide = new LinkButton { Text = "McNeel guide" };
      // The link opens the lesson's URL only when there is one. RefreshCourses chooses which text
      // the link shows.
      _openGuide.Click += (o, e) => Safe(() => { var u = _s.Lesson?.Url; if (!String.IsNullOrEmpty(u)) Application.Instance.Open(u); });
      var setup = Btn("Set up exercise", () => SetUpExercise());

      _askBox.PlaceholderText = "Ask the AI tutor about this step";
      // Enter asks a plain question, never a model check. Marking the key handled keeps the text
      // box from acting on it as well.
      _askBox.KeyDown += (o, e) => { if (e.Key == Keys.Enter) { e.Handled = true; Safe(() => Ask(false)); } };
      _autoAdvance.Text = "Move on when a step is done";
      _gameToggle.ToolTip = "Turn off to hide the points, the daily goal and the badges. They keep counting, so turning it back on loses nothing.";
      _gameToggle.CheckedChanged += (o, e) => { if (!_updating) Safe(() => _s.SetGameOn(_gameToggle.Checked == true)); };
      _autoAdvance.CheckedChanged += (o, e) => { if (!_updating) Safe(() => _s.SetAutoAdvance(_autoAdvance.Checked == true)); };
      // The item order matters: the handler below and Refresh both map index 0 to "auto", 1 to the
      // first named agent and 2 to the second.
      _agentDrop.Items.Add("AI agent: automatic");
      _agentDrop.Items.Add("AI agent: Claude");
      _agentDrop.Items.Add("AI agent: Codex");
      _agentDrop.SelectedIndexChanged += (o, e) =>
      {
        if (_updating) return;
        Safe(() =>
        {
          var agents = new[] { "auto", "Claude", "Codex" };
          int i = _agentDrop.SelectedIndex;
          // Any index outside the array falls back to "auto".
          _s.SetAgent(i >= 0 && i < agents.Length ? agents[i] : "auto");
          // The availability line is updated at once rather than waiting for the next Refresh.
          _aiAvailability.Text = AiTutor.Availability(_s.Progress.Agent);
        });
      };

      // The body's item order is the order on screen, from top to bottom.
      var body = new StackLayout
      {
        Orientation = Orientation.Vertical,
        Spacing = 6,
        Padding = new Padding(BodyPadding, 8, BodyPadding, 12),
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        Items =
        {
          _welcome,
          _gameNote,
          _fieldDrop,
          _courseDrop,
          LessonRow(),
          Divider(),
          _lessonTitle,
          _lessonGuide,
          _lessonSummary,
          _objectives,
          SetupRow(setup, _openGuide),
          _setupStatus,
          Divider(),
          _stepHost,
          Divider(),
          KeepKicker("AI TUTOR"),
          _aiAvailability,
          _askBox,
          Grid(_grids, 3,
               WithIcon(_askButton = Btn("Ask", () => Ask(false)), "AI"),
               _checkButton = Btn("Check my model", () => Ask(true)),
               Btn("Copy prompt", CopyPrompt)),
          _aiStatus,
          _aiExchange,
          // The whole block disappears when the game is off, not just the bits
          // inside it: a heading over nothing read as a bug.
          (_progressBox = new StackLayout
          {
            Orientation = Orientation.Vertical,
            Spacing = 6,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Items =
            {
              (_progressDivider = Divider()),
              (_progressKicker = KeepKicker("YOUR PROGRESS")),
              _rankLine,
              _rankBar,
              _streakLine,
              _commandsLine,
              _badgesToggle,
              _badgeBox,
              _galleryLink
            }
          }),
          Divider(),
          KeepKicker("SETTINGS"),
          _autoAdvance,
          _gameToggle,
          _goalDrop,
          _streakDrop,
          _agentDrop,
          Grid(_grids, 3, Btn("Reload lessons", ReloadLessons),
                          Btn("Course packs", OpenPacksFolder),
                          Btn("Reset progress", ResetProgress)),
          _warnings
        }
      };

      // The header sits on top of the page and scrolls with it.
      _page = new StackLayout
      {
        Orientation = Orientation.Vertical,
        Spacing = 0,
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        Items = { _header, body }
      };

      _scroll = new Scrollable
      {
        Content = _page,
        ExpandContentWidth = true,
        Border = BorderType.None
      };
      // Fit the page to whatever width the viewport really has, less room for
      // the scrollbar. SizeChanged covers the scrollbar arriving or leaving.
      _scroll.SizeChanged += (o, e) => Safe(FitWidth);
      // Each button grid passes its Fit width from `_fitWidth`, which only FitWidth sets, so this
      // handler drives all of their layout.
      Content = _scroll;
      // The point numbers in these tooltips are fixed text, not read from Game.
      _askButton.ToolTip = "Asking about a step you haven't done yet counts as its hint: 7 points, not 10.";
      _checkButton.ToolTip = "The AI looks at your model and says what to fix next. Asking about a step you haven't done yet counts as its hint: 7 points, not 10.";

      // Changed events from the session refresh the panel, with any exception reported by Safe.
      _onChanged = (o, e) => Safe(Refresh);
      // Subscribing before the first Refresh means a change made while the panel is being built is
      // not missed.
      Subscribe();
      Refresh();
      // One-off notes on opening: a summary of last week when a new week has begun, and where to
      // resume a half-done lesson.
      Safe(() =>
      {
        var notes = new List<string>();
        var p = _s.Progress;
        var start = Game.WeekStart(DateTime.Now);
        // The points for the day before this week starts, which is a day in last week.
        int last = Game.WeekPoints(p, start.AddDays(-1));
        // Shown only when the game is on, last week earned points and this week has none yet. For
        // example, last week 450 points with a best of 450 reads "your best week yet".
        if (GameOn && last > 0 && Game.ThisWeek(p) == 0)
        {
          int best = Game.BestWeek(p);
          notes.Add("New week. Last week you earned " + Game.Number(last) + " points"
                    + (last >= best ? ", your best week yet." : " (best week " + Game.Number(best) + ")."));
        }
        var lesson = _s.Lesson;
        var step = _s.Step;
        // The resume line needs a lesson that is started, not at its finished card and not
        // complete.
        if (lesson != null && step != null && !_s.LessonFinished && _s.LessonDoneCount(lesson) > 0
            && !_s.IsLessonComplete(lesson))
          notes.Add("Pick up where you left off: " + lesson.Id + ", step " + (step.Index + 1) +
                    " of " + lesson.Steps.Count + ".");
        // Both notes go into one game note, one per line, so the second does not replace the
        // first.
        if (notes.Count > 0) ShowNote(string.Join("\n", notes));
      });
    }

    void Subscribe()
    {
      // Only one subscription is held at a time. OnLoad calls this again after OnUnLoad has
      // unsubscribed.
      if (_subscribed || _onChanged == null) return;
      _s.Changed += _onChanged;
      _subscribed = true;
    }

    void Unsubscribe()
    {
      if (!_subscribed) return;
      _s.Changed -= _onChanged;
      _subscribed = false;
    }

    protected override void OnLoad(EventArgs e)
    {
      // Changes made while unloaded were not heard, so the panel refreshes on load and refits its
      // width, then resumes the theme poll.
      base.OnLoad(e);
      Subscribe();
      _s.EnsureTimer();
      Safe(Refresh);
      Safe(FitWidth);
      Safe(StartThemeWatch);
    }

    protected override void OnUnLoad(EventArgs e)
    {
      // Stops listening and stops every timer, so an unloaded panel does no work until OnLoad
      // starts them again.
      base.OnUnLoad(e);
      Unsubscribe();
      StopThemeWatch();
      StopAnim();
      StopNoteTimer();
    }

    protected override void Dispose(bool disposing)
    {
      // Set first, so a timer tick or AsyncInvoke callback already queued sees it and does
      // nothing.
      _disposed = true;
      if (disposing)
      {
        Unsubscribe();
        StopThemeWatch();
        StopAnim();
        StopNoteTimer();
        // The finished card's bitmap is owned by the panel, not by the ImageView that shows it.
        _picture?.Dispose();
      }
      base.Dispose(disposing);
    }

    void StartThemeWatch()
    {
      // Only one theme timer exists at a time, and none is created after dispose.
      if (_themeTimer != null || _disposed) return;
      // UITimer intervals are in seconds, so the theme is polled every two seconds.
      _themeTimer = new UITimer { Interval = 2 };
      _themeTimer.Elapsed += (o, e) =>
      {
        if (!_disposed && Theme.Dark != _darkShown) Safe(ApplyTheme);
      };
      _themeTimer.Start();
    }

    void StopThemeWatch()
    {
      // Errors from stopping or disposing are ignored. The field is cleared so StartThemeWatch can
      // create a fresh timer later.
      try { _themeTimer?.Stop(); _themeTimer?.Dispose(); } catch { }
      _themeTimer = null;
    }

    void ApplyTheme()
    {
      _darkShown = Theme.Dark;
      // Long-lived labels are recoloured in place. Rows built on the fly are rebuilt instead:
      // clearing `_badgeSig` makes the Refresh below rebuild the badge list.
      foreach (var l in new[] { _lessonGuide, _setupStatus, _aiAvailability, _aiQuestion, _warnings, _streakLine, _commandsLine })
        l.TextColor = Theme.Muted;
      _gameNote.TextColor = Theme.Accent;
      _badgeSig = "";
      _rankBar.Invalidate();
      // Only a busy activity line uses the muted colour; finished replies use Theme.Text, which
      // ShowReply sets.
      if (_replying) _aiActivity.TextColor = Theme.Muted;
      foreach (var k in _kickers) k.TextColor = Theme.Accent;
      _objectives.TextColor = Theme.Muted;
      _objectives.Restyle();
      if (_askButton != null) WithIcon(_askButton, "AI");  // The sparkle goes white or black with the theme.
      _header.Invalidate();
      // The step card is rebuilt here, because its labels took their colours when they were built.
      // The step is the same, so the typed draft and the open hint are kept.
      _stepHost.Content = BuildStepCard();
      Refresh();
    }

    void FitWidth()
    {
      if (_disposed || _scroll == null || _page == null) return;
      // Before the first layout the width is 0, so nothing is fitted until a real size arrives.
      int viewport = _scroll.Width;
      if (viewport <= 0) return;
      int target = viewport;
      if (Eto.Platform.Instance.IsMac)
      {
        // The visible scroll area is the scroll view's content view, so that is
        // the clamp on the Mac, without reserving space for a scrollbar.
        int client = _scroll.ClientSize.Width;
        // On the Mac, a 300 px viewport with a 285 px content view gives 285.
        if (client > 0) target = Math.Min(target, client);
      }
      else target -= 18; // Windows/GTK scrollbar gutter.
      // On other platforms, a 300 px viewport gives 282, and 150 px gives 132, which is raised to
      // the 180 px minimum.
      target = Math.Max(180, target);
      // Skipping equal widths keeps SizeChanged and queued fits from relaying out the page for
      // nothing.
      if (target == _fitWidth) return;      // Nothing changed.
      _fitWidth = target;
      _page.Width = target;
      FitGrids(_grids);
      FitGrids(_cardGrids);
    }

    void FitGrids(List<ButtonGrid> grids)
    {
      if (_fitWidth <= 0) return;
      // For example, a page width of 282 gives each grid 262 px.
      foreach (var g in grids) g.Fit(_fitWidth - BodyPadding * 2);
    }

    static Label Kicker(string text)
    {
      return new Label { Text = text, Font = SystemFonts.Bold(9), TextColor = Theme.Accent };
    }

    Label KeepKicker(string text)
    {
      // Like Kicker, but remembered so ApplyTheme can recolour it.
      var l = Kicker(text);
      _kickers.Add(l);
      return l;
    }

    static Label Body(string text, bool muted = false)
    {
      var l = new Label { Text = text ?? "", Wrap = WrapMode.Word };
      if (muted) l.TextColor = Theme.Muted;
      return l;
    }

    static Control Divider()
    {
      // A faint grey rule, one pixel high, across the control's own width.
      var rule = new Drawable { Height = 9 };
      // Drawn at y 4 in a 9 px high control, so the rule sits in the middle of its gap.
      rule.Paint += (o, e) =>
        e.Graphics.FillRectangle(Color.FromArgb(128, 128, 128, 60),
                                 0, 4, rule.Width, 1);
      return rule;
    }

    Button Btn(string text, Action action)
    {
      var b = new Button { Text = text };
      // Each button's action runs through Safe, then a refit is queued, because most actions
      // change text and therefore height.
      b.Click += (o, e) => { Safe(action); QueueFit(); };
      return b;
    }

    // Same, for the small words under it.
    LinkButton Link(string text, Action action)
    {
      // Same wrapping as Btn: Safe, then a queued refit.
      var b = new LinkButton { Text = text };
      b.Click += (o, e) => { Safe(action); QueueFit(); };
      return b;
    }

    static Button WithIcon(Button button, string command)
    {
      // When no icon is found, the button stays as it was. ApplyTheme calls this again, so the
      // icon is fetched afresh.
      var image = CommandIcons.Get(command, 16);
      if (image != null) { button.Image = image; button.ImagePosition = ButtonImagePosition.Left; }
      return button;
    }

    ButtonGrid Grid(List<ButtonGrid> owner, int maxColumns, params Control[] items)
    {
      // The grid joins its owner list so FitWidth can refit it later. It is fitted at once when a
      // width is already known.
      var g = new ButtonGrid(maxColumns, items);
      owner.Add(g);
      if (_fitWidth > 0) g.Fit(_fitWidth - BodyPadding * 2);
      return g;
    }

    Control LessonRow()
    {
      // The arrows keep a 36 px minimum, and the lesson drop down takes the rest of the row.
      var prev = Btn("‹", () => Go(-1));
      var next = Btn("›", () => Go(1));
      prev.ToolTip = "Previous lesson"; next.ToolTip = "Next lesson";
      prev.MinimumSize = new Size(36, 0); next.MinimumSize = new Size(36, 0);
      var t = new TableLayout { Spacing = new Size(6, 0) };
      t.Rows.Add(new TableRow(
        new TableCell(prev, false),
        new TableCell(_lessonDrop, true),
        new TableCell(next, false)));
      return t;
    }

    // The guide link shares the row with Set up instead of taking a line of its
    // own under it. The label is top-aligned in its own cell so the link can't
    // stretch down into the table layout's empty second row.
    static Control SetupRow(Button setup, LinkButton guide)
    {
      // The guide link sits in a horizontal stack so that its cell, not the link, stretches.
      var guideCell = new StackLayout
      {
        Orientation = Orientation.Horizontal,
        VerticalContentAlignment = VerticalAlignment.Top,
        Items = { guide }
      };
      var t = new TableLayout { Spacing = new Size(10, 0) };
      t.Rows.Add(new TableRow(new TableCell(setup, false), new TableCell(guideCell, true)));
      return t;
    }

    static StackLayout Row(params Control[] controls)
    {
      var row = new StackLayout
      {
        Orientation = Orientation.Horizontal,
        Spacing = 6,
        VerticalContentAlignment = VerticalAlignment.Top
      };
      foreach (var c in controls)
        if (c != null) row.Items.Add(new StackLayoutItem(c, false));
      return row;
    }

    // Whether a bare word in a step's prose is worth marking: the commands this
    // lesson's steps already use, or another CamelCase word that this Rhino knows
    // as a command. Rhino's own vocabulary decides the rest, so objects that
    // happen to share a command's name ("Wall", "Sweep") are not marked.
    static Func<string, bool> CommandWords(Lesson lesson)
    {
      // With no lesson there is no predicate, and IconText receives null.
      if (lesson == null) return null;
      var own = new HashSet<string>(lesson.Steps.SelectMany(st => st.Commands), StringComparer.Ordinal);
      return word =>
      {
        // A word from the lesson's own commands is marked at once. Any other word must be longer
        // than two characters, start uppercase, have another capital, be all letters or digits,
        // and pass Step.RhinoHasCommand. For example, "ExtrudeCrv" passes the form test and then
        // asks Rhino, while "Loft" has one capital, so it is marked only if the lesson uses it.
        if (own.Contains(word)) return true;
        return word.Length > 2 && char.IsUpper(word[0]) &&
               word.Skip(1).Any(char.IsUpper) && word.All(char.IsLetterOrDigit) &&
               Step.RhinoHasCommand(word);
      };
    }

    static void SetText(Label label, string text)
    {
      label.Text = text ?? "";
      // Every label set through here is hidden when empty and shown again as soon as it has text.
      label.Visible = label.Text.Length > 0;     // Empty labels waste space in these small cards.
    }

    void Safe(Action a)
    {
      // Any exception is reduced to a one-line message on the Rhino command line, and a failure to
      // write that message is swallowed too.
      try { a(); }
      catch (Exception ex) { try { RhinoApp.WriteLine("LEARN RHINO 9: " + ex.Message); } catch { } }
    }

    void PaintHeader(object sender, PaintEventArgs e)
    {
      var g = e.Graphics;
      g.AntiAlias = true;
      float w = _header.Width, h = _header.Height;
      // Two layouts share this method. With the game off: title, course line, map and bar. With it
      // on: a ring at the right and a points row, and the text is narrowed to leave room.
      g.FillRectangle(Theme.HeaderBg, 0, 0, w, h);

      if (!GameOn)
      {
        g.DrawText(SystemFonts.Bold(15), Colors.White, 10, 6, "LEARN RHINO 9");
        var subFont = SystemFonts.Default(10);
        // GameDraw.Fit is given the width the text may use, 20 px less than the header.
        g.DrawText(subFont, Theme.HeaderSub, 10, 29, GameDraw.Fit(g, subFont, _headerSub, w - 20));
        PaintMap(g, 15, w - 10 - 5);
        g.FillRectangle(Theme.Track, 0, h - 5, w, 5);
        // The bottom 5 px hold the lesson bar: the track, then the fill for `_shownProgress`
        // clamped to 0..1.
        g.FillRectangle(Theme.Fill, 0, h - 5, w * Math.Max(0, Math.Min(1, _shownProgress)), 5);
        return;
      }

      // The ring is today against the daily goal.
      const float ringSize = 46, ringStroke = 5;
      // For a header 300 wide and 86 high, the ring sits at x 244, y 17.5.
      float rx = w - 10 - ringSize, ry = (h - 5 - ringSize) / 2;   // 5 px left for the progress bar.
      int goal = Game.ValidGoal(_s.Progress.DailyGoal);
      float td = Math.Max(0, _shownToday);
      // Reaching the goal turns the ring's stroke white instead of the fill colour.
      bool goalMet = td >= goal;
      GameDraw.Ring(g, rx, ry, ringSize, ringStroke, td / goal,
                    Theme.Track, goalMet ? Colors.White : Theme.Fill);
      // Remembered for HoverMap's ring test.
      _ringRect = new RectangleF(rx, ry, ringSize, ringSize);

      // Sized to fit the ring and centred as a pair.
      string big = ((int)Math.Round(td)).ToString(CultureInfo.InvariantCulture);
      // More than three digits switch to the smaller font, so a score like 1250 still fits inside
      // the 46 px ring.
      var bigFont = SystemFonts.Bold(big.Length > 3 ? 8 : 10);
      var smallFont = SystemFonts.Default(7);
      string small = "of " + goal.ToString(CultureInfo.InvariantCulture);
      var bigSize = g.MeasureString(bigFont, big);
      var smallSize = g.MeasureString(smallFont, small);
      // The number and the "of n" line are centred as one block; the second line is drawn 2 px up
      // into the first so the pair stays compact.
      float stack = ry + (ringSize - bigSize.Height - smallSize.Height + 2) / 2;
      g.DrawText(bigFont, Colors.White, rx + (ringSize - bigSize.Width) / 2, stack, big);
      g.DrawText(smallFont, Theme.HeaderSub, rx + (ringSize - smallSize.Width) / 2,
                 stack + bigSize.Height - 2, small);

      // Title on the left, progress down the right, between it and the ring.
      float textRight = rx - 10;
      g.DrawText(SystemFonts.Bold(15), Colors.White, 10, 6, "LEARN RHINO 9");

      // The line under the title keeps the course name and where you are in it.
      var sub = SystemFonts.Default(10);
      // Here the course line stops 10 px short of the ring instead of at the header's edge.
      g.DrawText(sub, Theme.HeaderSub, 10, 29, GameDraw.Fit(g, sub, _headerSub, textRight - 10));
      PaintMap(g, 15, textRight - 5);      // 5 px left for the progress bar.

      // The score counts up to the new total when a step is earned (Animate), and
      // the points gained fly up beside it and fade.
      var pointsFont = SystemFonts.Bold(10);
      // The score shown is the animated `_shownPoints`, never below 0.
      string n = Game.Number(Math.Max(0, _shownPoints)) + " pts";
      const float statY = 62;
      g.DrawText(pointsFont, Colors.White, 10, statY, n);
      // The x where the points text ends, where either the "+n" gain or the stats line starts.
      float afterN = 10 + g.MeasureString(pointsFont, n).Width;
      double t = (DateTime.Now - _gainAt).TotalSeconds;
      // The gain stays fully opaque until 0.8 s, then fades to nothing at 1.4 s: (1.4 - t) / 0.6,
      // so at t = 1.1 the alpha is about 127. It also rises 3 px during the first 0.3 s. The stats
      // line is hidden while the gain shows.
      if (_gain > 0 && t < 1.4)
      {
        int a = (int)(255 * Math.Max(0, Math.Min(1, (1.4 - t) / 0.6)));
        g.DrawText(SystemFonts.Bold(11), Color.FromArgb(255, 255, 255, a),
                   afterN + 8, statY - 1 - (float)Math.Min(t, 0.3) * 10, "+" + _gain);
      }
      else
      {
        g.DrawText(sub, Theme.HeaderSub, afterN, statY, GameDraw.Fit(g, sub, _headerStats, textRight - afterN));
      }

      g.FillRectangle(Theme.Track, 0, h - 5, w, 5);
      g.FillRectangle(Theme.Fill, 0, h - 5, w * Math.Max(0, Math.Min(1, _shownProgress)), 5);
    }

    void PaintMap(Graphics g, float x0, float x1)
    {
      // Cleared on every paint, so hit tests only ever see the dots that were last drawn.
      _mapDots.Clear();
      var lesson = _s.Lesson;
      if (lesson?.Part == null || x1 <= x0) return;
      var lessons = lesson.Part.Lessons;
      int n = lessons.Count;
      // A lesson not found in its part is treated as the first one.
      int cur = Math.Max(0, lessons.IndexOf(lesson));
      if (n == 0) return;

      // All the lessons while they fit, up to 16 px apart. When they don't, the
      // run is cut to the lessons around where you are, with a short line off
      // each end that has more.
      int visible = n;
      // Spacing spreads the part's lessons across the width, up to 16 px. For example, 11 lessons
      // over 200 px would be 20 px apart and are capped to 16.
      float sp = n > 1 ? Math.Min(16, (x1 - x0) / (n - 1)) : 0;
      int first = 0;
      // Below 9 px the run is cut. For example, 40 lessons over 200 px gives 5.1 px, so 23 dots
      // are shown about 9.1 px apart. With the current lesson at index 30, the first dot shown is
      // index 17, since it cannot start past 40 − 23.
      if (n > 1 && sp < 9)
      {
        visible = Math.Max(2, (int)((x1 - x0) / 9) + 1);
        sp = (x1 - x0) / (visible - 1);
        first = Math.Max(0, Math.Min(n - visible, cur - visible / 2));
      }
      // The hit test uses this spacing; a single dot has spacing 0 and gets 12.
      _mapSpacing = sp > 0 ? sp : 12;

      // The line the dots look as though they sit on.
      var line = Color.FromArgb(255, 255, 255, 70);
      float last = x0 + (visible - 1) * sp;
      if (visible > 1) g.FillRectangle(line, x0, 49.5f, last - x0, 1);
      // The short stubs past either end show that more lessons lie off that side.
      if (first > 0) g.FillRectangle(line, x0 - 5, 49.5f, 4, 1);
      if (first + visible < n) g.FillRectangle(line, last + 1, 49.5f, 4, 1);

      for (int k = 0; k < visible; k++)
      {
        var dotLesson = lessons[first + k];
        float x = x0 + k * sp;
        _mapDots.Add(new KeyValuePair<float, Lesson>(x, dotLesson));
        // Full marks draw a star only when the game is on; otherwise three stars draw the same
        // white dot as one or two.
        int s = Game.Stars(_s, dotLesson);
        if (s == 3 && GameOn)                   // Full marks
          g.FillPolygon(Colors.White, GameDraw.Star(x, MapY, 5.5f));
        else if (s > 0)                         // Finished, a little way short
          g.FillEllipse(Colors.White, x - 4, 46, 8, 8);
        else if (_s.LessonDoneCount(dotLesson) > 0)     // Started
          g.FillEllipse(Theme.Fill, x - 3.5f, 46.5f, 7, 7);
        else                                    // Not yet
        {
          g.FillEllipse(Theme.HeaderBg, x - 3.5f, 46.5f, 7, 7);
          using (var pen = new Pen(Color.FromArgb(200, 222, 255, 170), 1))
            g.DrawEllipse(pen, x - 3.5f, 46.5f, 7, 7);
        }
        // The current lesson gets a white ring around whichever dot style it has.
        if (dotLesson == lesson)                        // Where you are now
        {
          using (var pen = new Pen(Colors.White, 1.5f))
            g.DrawEllipse(pen, x - 7, MapY - 7, 14, 14);
        }
      }
    }

    /// <summary>
    /// The centre line of the map. Dots are drawn from 46 to 54, and the hit test and the
    /// current-lesson ring use this value.
    /// </summary>
    const float MapY = 50;

    // The dot a point is at, or null: the first one that's close enough.
    Lesson MapLessonAt(PointF at)
    {
      // Points more than 9 px above or below the map line hit nothing.
      if (Math.Abs(at.Y - MapY) > 9) return null;
      // Half the measured spacing, so a dot stays clickable when a long run is
      // squeezed down and the dots crowd together.
      float reach = Math.Max(5, _mapSpacing / 2);
      foreach (var d in _mapDots)
        if (Math.Abs(at.X - d.Key) <= reach) return d.Value;
      return null;
    }

    // Pointing at the ring says how today stands; pointing at a dot names its lesson.
    void HoverMap(PointF at)
    {
      // The ring only counts once it has been painted and the game is on.
      bool over = GameOn && _ringRect.Width > 0 && _ringRect.Contains(at);
      // The tooltip is replaced only when the pointer crosses the ring's edge. Leaving the ring
      // clears `_hoverLesson`, so the dot test below sets a fresh tooltip.
      if (over != _hoverRing)
      {
        _hoverRing = over;
        _hoverLesson = null;
        int goal = Game.ValidGoal(_s.Progress.DailyGoal);
        int today = Game.TodayPoints(_s.Progress);
        _header.ToolTip = over
          ? "Today: " + Game.Number(today) + " of your daily goal of " + Game.Number(goal) +
            " points. A lesson done cleanly is about 100."
          : HeaderTip;
        if (over) return;
      }
      if (over) return;

      Lesson lesson = MapLessonAt(at);
      // Moves within the same dot, or across empty space, change nothing, so the tooltip is not
      // rewritten on every mouse move.
      if (ReferenceEquals(lesson, _hoverLesson)) return;
      _hoverLesson = lesson;
      if (lesson == null)
      {
        _header.ToolTip = HeaderTip;
        _header.Cursor = Cursors.Default;
        return;
      }
      int stars = Game.Stars(_s, lesson);
      _header.ToolTip = lesson.Id + "  " + lesson.Title +
                        (stars > 0 ? "  " + Game.StarText(stars) : (_s.LessonDoneCount(lesson) > 0 ? "  (started)" : ""));
      _header.Cursor = Cursors.Pointer;
    }

    void ClickMap(PointF at)
    {
      Lesson lesson = MapLessonAt(at);
      // Clicking the current lesson's dot does nothing; any other dot opens that lesson with -1
      // for the step.
      if (lesson != null && !ReferenceEquals(lesson, _s.Lesson))
        _s.OpenLesson(lesson, -1, false);
    }

    void StartAnim()
    {
      if (_anim != null || _disposed) return;
      // A tick every 25 ms, about 40 frames a second. Only one animation timer runs at a time.
      _anim = new UITimer { Interval = 0.025 };
      _anim.Elapsed += (o, e) => Safe(Animate);
      _anim.Start();
    }

    void StopAnim()
    {
      try { _anim?.Stop(); _anim?.Dispose(); } catch { }
      _anim = null;
    }

    void Animate()
    {
      // A tick that arrives after dispose stops the timer instead of touching disposed controls.
      if (_disposed) { StopAnim(); return; }
      bool running = false;
      if (_shownPoints != _targetPoints)
      {
        // Integer steady counting, big steps when far and small steps when close.
        int diff = _targetPoints - _shownPoints;
        // Each tick covers a sixth of the gap, and at least 1 point. For example, 0 toward 120
        // goes 20, 36, 50 and so on, then 1 a tick at the end.
        _shownPoints += Math.Sign(diff) * Math.Max(1, Math.Abs(diff) / 6);
        running = true;
      }
      // Ease the ring and the bar toward their targets.
      running |= Slide(ref _shownToday, _targetToday, 0.5f);
      // The bar snaps once within 0.002 of its target, and today's points once within 0.5.
      running |= Slide(ref _shownProgress, _progress, 0.002f);
      // The gain label keeps the timer going through its fade, then goes.
      if (_gain > 0 && (DateTime.Now - _gainAt).TotalSeconds < 1.5) running = true;
      else _gain = 0;
      _header.Invalidate();
      // The timer stops as soon as nothing is still moving; RefreshHeader starts it again on the
      // next change.
      if (!running) StopAnim();
    }

    static bool Slide(ref float shown, float target, float close)
    {
      // Within `close`, the value snaps to the target and reports whether that was a move.
      // Otherwise it covers 18% of the gap: 0 toward 100 goes 18, then 32.76, and so on.
      if (Math.Abs(target - shown) <= close) { bool moved = shown != target; shown = target; return moved; }
      shown += (target - shown) * 0.18f;
      return true;
    }

    void Refresh()
    {
      // Everything below sets control values, and `_updating` keeps their change handlers from
      // writing them back to the session.
      _updating = true;
      try
      {
        RefreshHeader();
        // TakeNews runs before the step card check, because on a finished lesson it sets
        // `_shownStep` to null. That forces the rebuild below, so the finished card includes this
        // lesson's news.
        TakeNews();
        RefreshFields();
        RefreshCourses();
        RefreshLessons();
        var lesson = _s.Lesson;
        // The setup message is cleared only when the lesson changes, so it survives refreshes
        // caused by step changes.
        if (!ReferenceEquals(lesson, _statusLesson))
        {
          _statusLesson = lesson;
          SetText(_setupStatus, "");
        }
        _lessonTitle.Text = lesson != null ? lesson.Id + "  " + lesson.Title : "No lessons found";
        SetText(_lessonGuide, lesson?.GuideLine ?? "");
        _lessonSummary.Text = lesson?.Summary ?? "";
        _objectives.SetText(lesson != null && lesson.Objectives.Count > 0
          ? "You'll learn: " + String.Join("; ", lesson.Objectives) + "."
          : "", CommandWords(lesson));
        // Rebuilding the card for the same step would lose focus and typed state, so it happens
        // only when the step or the finished flag changes.
        bool rebuild = !ReferenceEquals(_shownStep, _s.Step) || _shownFinished != _s.LessonFinished;
        if (rebuild)
        {
          // The draft and the open hint belong to one step, so a new step resets them. A rebuild
          // of the same step, such as after ApplyTheme, keeps them.
          if (!ReferenceEquals(_shownStep, _s.Step)) { _hintOpen = false; _answerDraft = ""; }
          _shownStep = _s.Step;
          _shownFinished = _s.LessonFinished;
          _stepHost.Content = BuildStepCard();
        }
        UpdateStatus();
        RefreshGame();
        _autoAdvance.Checked = _s.Progress.AutoAdvance;
        _goalDrop.SelectedIndex = _welcomeGoal.SelectedIndex =
          Array.IndexOf(Game.Goals, Game.ValidGoal(_s.Progress.DailyGoal));
        // The welcome screen is the empty state: nothing done yet, nothing started.
        bool empty = _s.Progress.Done.Count == 0;
        // Visible is set only on a real change, so the layout is not redone on every refresh.
        if (_welcome.Visible != empty) _welcome.Visible = empty;
        _welcomeText.Text = GameOn
          ? "Welcome. Pick the courses for your work below, a daily goal and how often you'll practise, then press Set up exercise. Every step earns points."
          : "Welcome. Pick the courses for your work below, then press Set up exercise.";
        _streakDrop.SelectedIndex = _welcomeStreak.SelectedIndex =
          Array.IndexOf(Game.StreakTargets, Game.ValidTarget(_s.Progress.StreakTarget));
        foreach (var c in new Control[] { _welcomeGoal, _welcomeStreak, _goalDrop, _streakDrop })
          if (c.Visible != GameOn) c.Visible = GameOn;
        _gameToggle.Checked = _welcomeGame.Checked = GameOn;
        // Any agent value other than the two named ones selects automatic.
        _agentDrop.SelectedIndex = _s.Progress.Agent == "Claude" ? 1 : _s.Progress.Agent == "Codex" ? 2 : 0;
        _aiAvailability.Text = AiTutor.Availability(_s.Progress.Agent);
        SetText(_warnings, _s.Warnings.Count > 0 ? String.Join("\n", _s.Warnings) : "");
      }
      finally { _updating = false; }
      // Queued after the finally block, because the labels just set can change height and the page
      // must refit.
      QueueFit();
    }

    // The words under the title and the numbers the header counts up to.
    void RefreshHeader()
    {
      // Without a lesson in a part, the course line is empty and the bar reads 0.
      var lesson = _s.Lesson;
      if (lesson != null && lesson.Part != null)
      {
        var part = lesson.Part;
        int lessonNumber = part.Lessons.IndexOf(lesson) + 1;
        int toDo = part.Lessons.Count(l => !_s.IsLessonComplete(l));
        int done = part.Lessons.Count - toDo;
        // A finished lesson fills the bar; otherwise done steps over all steps, so 3 of 8 gives
        // 0.375. A lesson with no steps gives 0.
        _progress = _s.LessonFinished ? 1
          : lesson.Steps.Count > 0 ? (float)_s.LessonDoneCount(lesson) / lesson.Steps.Count : 0;
        string sub = part.Name + "  |  lesson " + lessonNumber + " of " + part.Lessons.Count;
        if (toDo == 0) sub += ", all done";
        else if (done * 2 >= part.Lessons.Count) sub += ", " + toDo + " to go";
        _headerSub = sub;
      }
      else { _progress = 0; _headerSub = ""; }

      int height = GameOn ? HeaderHeight : 68;
      // Set only when it differs, to avoid a relayout on every refresh.
      if (_header.Height != height) _header.Height = height;

      int total = Game.Points(_s);
      var streak = Game.StreakOf(_s.Progress);
      int today = Game.TodayPoints(_s.Progress);
      string rank = Game.RankOf(_s).Name;
      // The stats line picks one message: a streak at risk, a lapsed streak that can still be won
      // back, or the rank with any running streak.
      if (streak.AtRisk)
        _headerStats = "  |  a step today keeps your " + streak.Label + " streak";
      else if (streak.Days == 0 && streak.EarnBack > 0)
        _headerStats = "  |  " + streak.EarnBackLeft + " more day" + (streak.EarnBackLeft == 1 ? "" : "s") +
                       " wins back your " + streak.EarnBack + "-day streak";
      else
        _headerStats = "  |  " + rank + (streak.Days > 0 ? "  |  " + streak.Label + " streak" : "");

      // First draw: snap to current values. After that, count up to them (Animate).
      if (_shownPoints < 0)
      {
        // First time here: every shown value snaps to its target, with no count-up and no "+n".
        _targetPoints = _shownPoints = total;
        _shownToday = _targetToday = today;
        _shownProgress = _progress;
      }
      else
      {
        // Only a rise counts as a gain. For example, 1200 to 1310 shows +110, while a fall such as
        // after a reset just counts down.
        if (total > _targetPoints) { _gain = total - _targetPoints; _gainAt = DateTime.Now; }
        _targetPoints = total;
        _targetToday = today;
        // The animation starts only when something differs from what is shown.
        if (_shownPoints != _targetPoints || _shownToday != _targetToday || _shownProgress != _progress || _gain > 0)
          StartAnim();
      }
      _header.Invalidate();
    }

    void TakeNews()
    {
      // News for a lesson that's already gone (switched lesson without finishing) is dropped.
      if (!ReferenceEquals(_s.Lesson, _badgeLesson))
      {
        _badgeLesson = _s.Lesson;
        _lessonBadges.Clear();
        _lessonMoments.Clear();
        _lessonRank = null;
      }
      // Nothing queued means nothing to show or move.
      if (_s.NewBadges.Count == 0 && _s.NewRank == null && _s.Moments.Count == 0) return;
      if (!GameOn)
      {
        // Earned regardless of the game. The *display* is what's off, and every
        // badge becomes visible at once when it's turned back on, marked with
        // the date it came.
        _s.NewBadges.Clear(); _s.Moments.Clear(); _s.NewRank = null;
        return;
      }
      // Moments go both to the note and to the lesson's list, then leave the session's queue, so
      // each one is taken only once.
      var lines = new List<string>(_s.Moments);
      _lessonMoments.AddRange(_s.Moments);
      _s.Moments.Clear();
      if (_s.NewRank != null)
      {
        _lessonRank = _s.NewRank;
        // The next rank is worked out from the path points, the same measure RefreshGame uses for
        // the rank line.
        var next = Game.NextRank(_s, Game.PathPoints(_s));
        lines.Add("New rank: " + _s.NewRank + "." + (next != null
          ? " Next, " + next.Name + " at " + Game.Number(next.At) + "." : ""));
        _s.NewRank = null;
      }
      foreach (var b in _s.NewBadges)
      {
        _lessonBadges.Add(b);
        lines.Add("New badge: " + b.Title + ". " + b.Detail);
      }
      _s.NewBadges.Clear();
      // On a finished lesson the note is skipped, because the finished card shows the news.
      // Nulling `_shownStep` makes Refresh rebuild the card with it.
      if (_s.LessonFinished) { _shownStep = null; return; }
      ShowNote(string.Join("\n", lines));
    }

    // Shown for twelve seconds, then cleared.
    void ShowNote(string text)
    {
      // An empty text hides the note and leaves no timer. Each new note restarts the twelve
      // seconds.
      SetText(_gameNote, text);
      StopNoteTimer();
      if (String.IsNullOrEmpty(text) || _disposed) return;
      _noteTimer = new UITimer { Interval = 12 };
      // The tick stops its own timer first, so a note is cleared once only.
      _noteTimer.Elapsed += (o, e) => Safe(() => { StopNoteTimer(); SetText(_gameNote, ""); QueueFit(); });
      _noteTimer.Start();
    }

    void StopNoteTimer()
    {
      try { _noteTimer?.Stop(); _noteTimer?.Dispose(); } catch { }
      _noteTimer = null;
    }

    void RefreshGame()
    {
      var p = _s.Progress;
      // The picture count is read on each refresh, so the link's number follows new pictures.
      int pictures = ModelPicture.Count;
      _galleryLink.Text = "Your models (" + pictures + ")";
      // The gallery link shows only with the game on and at least one picture.
      bool show = GameOn && pictures > 0;
      if (_galleryLink.Visible != show) _galleryLink.Visible = show;
      // The whole block goes with the game, heading and all.
      if (_progressBox != null && _progressBox.Visible != GameOn) _progressBox.Visible = GameOn;
      if (!GameOn)
      {
        _badgeBox.Visible = false;
        _badgeSig = "";
        return;
      }

      int points = Game.Points(_s);
      int pathPoints = Game.PathPoints(_s);
      var rank = Game.RankFor(_s, pathPoints);
      var next = Game.NextRank(_s, pathPoints);
      var field = _s.Field;
      string onPath = field != null && !field.IsAll ? " on the " + field.Title + " path" : "";
      // For example: rank name, the field path if one is chosen, total points, then how many more
      // path points the next rank needs, or the top-rank line.
      _rankLine.Text = rank.Name + onPath + ". " + Game.Number(points) + " points in all. "
        + (next != null
            ? Game.Number(next.At - pathPoints) + " more "
              + (onPath.Length > 0 ? "in its courses " : "") + "for " + next.Name + "."
            : "That's the top rank.");
      // For a rank at 500, the next at 1000 and 750 path points, the bar is half full. Max(1, …)
      // keeps the divisor above zero when two ranks share a threshold.
      float fraction = next == null ? 1
        : (float)(pathPoints - rank.At) / Math.Max(1, next.At - rank.At);
      // The bar is repainted only on a real change in the fraction.
      if (Math.Abs(fraction - _rankFraction) > 0.0001f)
      {
        _rankFraction = fraction;
        _rankBar.Invalidate();
      }

      int days = Game.StreakOf(p).Days;
      var streak = Game.StreakOf(p);
      int best = Math.Max(streak.Days, streak.Best);
      int goal = Game.ValidGoal(p.DailyGoal);
      int today = Game.TodayPoints(p);
      int week = Game.ThisWeek(p);
      int weekBest = Game.BestWeek(p);
      string unit = streak.Weekly ? " week" : " day";
      // Weekly and daily streaks read differently. For a weekly streak of 3 with a best of 5 and 2
      // of 3 days done, not at risk, it reads "Streak: 3 weeks (best 5). This week: 2 of 3 days."
      string line = streak.Weekly
        ? (days > 0 ? "Streak: " + days + unit + (days == 1 ? "" : "s")
                      + (best > days ? " (best " + best + ")" : "") + ". " : "No streak yet. ")
          + "This week: " + streak.WeekDone + " of " + streak.WeekTarget + " days"
          + (streak.WeekDone >= streak.WeekTarget ? ", it counts."
             : streak.AtRisk ? ": do a step today to keep it." : ".")
        : (days > 0 ? "Streak: " + days + unit + (days == 1 ? "" : "s")
                      + (best > days ? " (best " + best + ")" : "") + ". "
                      + (streak.AtRisk ? "Do a step today to keep it."
                         : streak.RestLeft == 0 ? "Don't miss a day for a while: two days off in 7 is the most it allows."
                         : "It allows " + streak.RestLeft + " more day" + (streak.RestLeft == 1 ? "" : "s") + " off in the last 7.")
                    : streak.EarnBack > 0
                      ? "Busy week? Practise on " + streak.EarnBackLeft + " more day"
                        + (streak.EarnBackLeft == 1 ? "" : "s") + " by "
                        + streak.EarnBackBy.ToString("dddd d MMM", CultureInfo.InvariantCulture)
                        + " and your " + streak.EarnBack + "-day streak comes back."
                      : "No streak yet: a step today starts one. Up to 2 days off a week won't break it.");
      // With a goal of 150 and 90 today, this adds "60 to go for the daily goal of 150."
      line += " Today: " + Game.Number(today) + " points, " +
              (today >= goal ? "daily goal of " + Game.Number(goal) + " reached."
               : Game.Number(goal - today) + " to go for the daily goal of " + Game.Number(goal) + ".");
      line += " This week: " + Game.Number(week) + " points" +
              (weekBest > 0 ? (week > weekBest ? ", your best week yet." : " (best week " + Game.Number(weekBest) + ").") : ".");
      SetText(_streakLine, line);

      int used = Game.CommandsLearned(_s);
      // FirstOrDefault gives 0 when no milestone is above the count, and the "Next milestone" part
      // is then left out.
      int nextMilestone = Game.CommandMilestones.FirstOrDefault(m => m > used);
      _commandsLine.Text = "Commands used in your steps: " + used +
        (nextMilestone > 0 ? ". Next milestone: " + nextMilestone + "." : ".");

      var all = Game.AllBadges(_s);
      int got = all.Count(b => b.Earned);
      _badgesToggle.Text = (_badgesOpen ? "Hide badges" : "Badges") + " (" + got + " of " + all.Count + ")";
      // Cheap enough to redraw, but rebuilding on every tick would flicker.
      string sig = _badgesOpen + "|" + String.Join(",", all.Where(b => b.Earned).Select(b => b.Id));
      // The same open state and the same earned ids mean the rows already on screen are right.
      if (sig == _badgeSig) return;
      _badgeSig = sig;
      _badgeBox.Items.Clear();
      if (!_badgesOpen) { _badgeBox.Visible = false; return; }
      _badgeBox.Visible = true;
      // Earned first, newest on top, each with the day it came.
      foreach (var b in all.Where(x => x.Earned).OrderByDescending(x => x.When, StringComparer.Ordinal))
      {
        // Earned badges are ordered by their day string, compared ordinally and descending, which
        // puts yyyy-MM-dd dates newest first. Each shows its day through ShortDate.
        var l = Body("✓ " + b.Title + (b.When.Length > 0 ? "  (" + ShortDate(b.When) + ")" : ""));
        l.TextColor = Theme.Accent;
        _badgeBox.Items.Add(l);
      }
      // Still to get, and how.
      foreach (var b in all.Where(x => !x.Earned))
      {
        // Unearned badges are muted and in a smaller font, and list how to earn them.
        var l = Body("○ " + b.Title + ": " + b.Detail, true);
        l.Font = SystemFonts.Default(10);
        _badgeBox.Items.Add(l);
      }
      QueueFit();
    }

    // "2026-03-04" read as "4 Mar 2026"; anything else is shown as it is.
    static string ShortDate(string day)
    {
      // Parsing is exact and culture-invariant; an empty or differently shaped string is returned
      // unchanged.
      DateTime d;
      return DateTime.TryParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture,
          DateTimeStyles.None, out d)
        ? d.ToString("d MMM yyyy", CultureInfo.InvariantCulture)
        : day;
    }

    // Fit again once the layout has settled.
    void QueueFit()
    {
      // At most one fit is queued. AsyncInvoke runs it after the current event returns, when the
      // new layout has been measured.
      if (_fitQueued || _disposed) return;
      try
      {
        _fitQueued = true;
        Application.Instance.AsyncInvoke(() =>
        {
          _fitQueued = false;
          if (!_disposed) Safe(FitWidth);
        });
      }
      catch { _fitQueued = false; }
    }

    void RefreshFields()
    {
      // The signature changes only when a field's id or title changes; the items themselves show
      // each field's Label.
      string sig = String.Join("|", _s.Fields.Select(f => f.Id + "=" + f.Title));
      if (sig != _fieldSig)
      {
        _fieldSig = sig;
        _fieldDrop.Items.Clear();
        foreach (var f in _s.Fields) _fieldDrop.Items.Add(f.Label);
      }
      int index = _s.Fields.IndexOf(_s.Field);
      // A field that is not in the list selects nothing, -1.
      if (_fieldDrop.SelectedIndex != index) _fieldDrop.SelectedIndex = index;
    }

    void RefreshCourses()
    {
      // The listed courses' parts are flattened into one list, so the drop down shows each part,
      // or the whole course as one entry.
      var parts = _s.ListedCourses(_s.Lesson).SelectMany(c => c.Parts).ToList();
      // The completion mark is in the signature, so finishing a part refills the list to show its
      // tick.
      string sig = String.Join("|", parts.Select(p => p.Course.Id + p.Index + (Game.PartComplete(_s, p) ? "+" : "")));
      if (sig != _courseSig)
      {
        _courseSig = sig;
        _shownParts = parts;
        _courseDrop.Items.Clear();
        foreach (var p in parts)
        {
          // A whole course shows its title, plus its subtitle when it has one; a part shows its
          // full name.
          string name = p.IsWholeCourse ? p.Course.Title + (p.Course.Subtitle.Length > 0 ? "  (" + p.Course.Subtitle + ")" : "") : p.FullName;
          _courseDrop.Items.Add((Game.PartComplete(_s, p) ? "✓ " : "") + name);
        }
      }
      // -1 when the current part is not among the listed courses, leaving the course drop down
      // blank.
      int index = _s.Lesson?.Part != null ? _shownParts.IndexOf(_s.Lesson.Part) : -1;
      if (_courseDrop.SelectedIndex != index) _courseDrop.SelectedIndex = index;

      string url = _s.Lesson?.Url ?? "";
      if (_openGuide != null)
        _openGuide.Text = url.IndexOf("mcneel.com", StringComparison.OrdinalIgnoreCase) >= 0
          ? "McNeel guide" : "Sources";
    }

    void RefreshLessons()
    {
      var part = _s.Lesson?.Part;
      // With no part, the lesson list is emptied, and its signature is reset so it refills once a
      // part appears.
      if (part == null) { _lessonDrop.Items.Clear(); _lessonSig = ""; return; }
      // Each lesson's done count and stars are in the signature, so the marks refresh as steps are
      // done.
      string sig = part.Course.Id + part.Index + "|" + String.Join("|",
        part.Lessons.Select(l => l.Id + ":" + _s.LessonDoneCount(l) + ":" + Game.Stars(_s, l)));
      if (sig != _lessonSig)
      {
        _lessonSig = sig;
        _lessonDrop.Items.Clear();
        foreach (var l in part.Lessons)
        {
          int stars = Game.Stars(_s, l);
          // Stars for a finished lesson, a half-filled circle for a started one, nothing for one
          // not yet begun.
          string mark = stars > 0 ? Game.StarText(stars) + "  " : (_s.LessonDoneCount(l) > 0 ? "◐  " : "");
          _lessonDrop.Items.Add(mark + l.Id + "  " + l.Title);
        }
      }
      int index = part.Lessons.IndexOf(_s.Lesson);
      if (_lessonDrop.SelectedIndex != index) _lessonDrop.SelectedIndex = index;
    }

    Control BuildStepCard()
    {
      var lesson = _s.Lesson;
      var step = _s.Step;
      var card = new StackLayout
      {
        Orientation = Orientation.Vertical,
        Spacing = 6,
        HorizontalContentAlignment = HorizontalAlignment.Stretch
      };
      // The old card's status label and button grids go with it, so the references are dropped
      // before a new card is built.
      _status = null;
      _cardGrids.Clear();

      // With nothing to show, the card is a single prompt and has no status label, so UpdateStatus
      // does nothing.
      if (lesson == null || step == null)
      {
        card.Items.Add(Body("Pick a lesson to start.", true));
        return card;
      }

      if (_s.LessonFinished)
      {
        // A pending game note is hidden, because the finished card shows the same news.
        ShowNote("");
        BuildFinishedCard(card, lesson);
        return card;
      }

      string kind = step.IsInfo ? "READ" : step.IsQuiz ? "QUESTION" : "TASK";
      card.Items.Add(Kicker("STEP " + (step.Index + 1) + " OF " + lesson.Steps.Count + "  |  " + kind));
      if (step.Title.Length > 0)
        card.Items.Add(new Label { Text = step.Title, Font = SystemFonts.Bold(13), Wrap = WrapMode.Word });
      card.Items.Add(Body(step.Text, false));

      // Runnable commands get a button that runs the tool and lets the player
      // use it. No canned drawing, because every command wants its own input.
      string runnable = step.RunnableCommand;
      // Only a single command word gets a Start button; others are left to the step text.
      if (IsRunnable(runnable))
        card.Items.Add(Row(WithIcon(Btn("Start " + runnable, () => StartCommand(runnable)), runnable)));
      if (step.Code.Length > 0)
      {
        var code = new TextArea
        {
          Text = step.Code,
          ReadOnly = true,
          Wrap = false,
          Height = 120,
          Font = new Font(FontFamilies.Monospace, 10)
        };
        card.Items.Add(code);
        // The Copy code button copies the step's code, not whatever is selected in the box.
        card.Items.Add(Row(Btn("Copy code", () => Copy(step.Code, "Code copied."))));
      }

      if (step.IsQuiz)
      {
        if (step.Choices.Count > 0)
        {
          var choices = new DropDown();
          choices.Items.Add("Choose an answer");
          foreach (var c in step.Choices) choices.Items.Add(c);
          // The first item is the placeholder, so a missing draft gives IndexOf −1 + 1 = 0, and a
          // draft equal to the second choice gives 2.
          choices.SelectedIndex = step.Choices.IndexOf(_answerDraft) + 1;
          choices.SelectedIndexChanged += (o, e) =>
          {
            int i = choices.SelectedIndex - 1;
            // Picking the placeholder clears the draft.
            _answerDraft = i >= 0 && i < step.Choices.Count ? step.Choices[i] : "";
          };
          card.Items.Add(choices);
        }
        else
        {
          var answer = new TextBox { PlaceholderText = "Your answer", Text = _answerDraft };
          // The draft lives in a field, so a rebuild of the same step keeps what was typed.
          answer.TextChanged += (o, e) => _answerDraft = answer.Text ?? "";
          answer.KeyDown += (o, e) =>
          {
            if (e.Key == Keys.Enter) { e.Handled = true; Safe(() => _s.SubmitAnswer(_answerDraft)); }
          };
          card.Items.Add(answer);
        }
        // Submit sends the draft as it stands, empty or not; the session judges the answer.
        card.Items.Add(Row(Btn("Submit", () => _s.SubmitAnswer(_answerDraft))));
      }

      if (step.Hint.Length > 0)
      {
        // The hint is free to show with the game off, on a done or info step, or once already
        // hinted. Otherwise the label warns what it costs.
        bool asked = !GameOn || _s.IsDone(step) || step.IsInfo || _s.Progress.Hinted.Contains(step.Key);
        var hint = new LinkButton
        {
          Text = _hintOpen ? "Hide hint"
            : (asked ? "Show hint" : "Show hint (the step then earns " + Game.HintedPoints + ", not " + Game.TaskPoints + ")")
        };
        // The card is rebuilt here because Refresh would not rebuild it for the same step. The
        // status is refilled because the new card has a new status label.
        hint.Click += (o, e) => Safe(() =>
        {
          _hintOpen = !_hintOpen;
          if (_hintOpen) _s.NoteHint();
          _stepHost.Content = BuildStepCard();
          UpdateStatus();
          QueueFit();
        });
        card.Items.Add(hint);
        if (_hintOpen) card.Items.Add(Body(step.Hint, true));
      }

      _status = new Label { Font = SystemFonts.Bold(11), Wrap = WrapMode.Word };
      card.Items.Add(_status);

      // Info steps get Back and Next; quizzes add Skip; tasks also get Check, which calls
      // RunCheck(true).
      if (step.IsInfo)
        card.Items.Add(Grid(_cardGrids, 2, Btn("Back", _s.Back), Btn("Next", _s.Next)));
      else if (step.IsQuiz)
        card.Items.Add(Grid(_cardGrids, 3, Btn("Back", _s.Back), Btn("Skip", _s.Skip), Btn("Next", _s.Next)));
      else
        card.Items.Add(Grid(_cardGrids, 4, Btn("Back", _s.Back),
                                           Btn("Check", () => _s.RunCheck(true)),
                                           Btn("Skip", _s.Skip),
                                           Btn("Next", _s.Next)));
      return card;
    }

    // The end of a finished lesson: stars, points, time, and where to go next.
    void BuildFinishedCard(StackLayout card, Lesson l)
    {
      // `skipped` holds steps that were skipped and never done; `unhandled` holds steps the
      // session does not count as handled yet.
      var next = _s.NextLesson(l);
      int starred = Game.Stars(_s, l);
      var skipped = l.Steps.Where(st => !_s.IsDone(st) && _s.IsSkipped(st)).ToList();
      var unhandled = l.Steps.Where(st => !_s.IsHandled(st)).ToList();  // Steps not handled yet.
      bool all = unhandled.Count == 0;
      bool courseDone = Game.CourseComplete(_s, l.Course);
      var part = l.Part;
      bool partDone = part != null && Game.PartComplete(_s, part);
      // The heading names the biggest thing finished: the course, then a part that is not a whole
      // course, then the lesson.
      card.Items.Add(Kicker(!all ? "END OF THE LESSON"
        : courseDone ? "LESSON COMPLETE  |  COURSE COMPLETE"
        : partDone && !part.IsWholeCourse ? "LESSON COMPLETE  |  PART COMPLETE"
        : "LESSON COMPLETE"));

      // The picture of your model, once every step is handled.
      string pic = all ? _s.LessonPicture : null;
      // Only a finished lesson with every step handled shows the picture. The old bitmap is
      // disposed before the new one replaces it, and a file that will not load simply leaves the
      // picture out.
      if (!String.IsNullOrEmpty(pic) && File.Exists(pic))
      {
        try
        {
          _picture?.Dispose();
          card.Items.Add(new ImageView
          {
            Image = _picture = new Bitmap(pic),
            Height = 170
          });
        }
        catch { }
      }
      card.Items.Add(new StarBurst(starred));

      var hinted = l.Steps.Where(st => _s.Progress.Hinted.Contains(st.Key)).ToList();
      var missed = l.Steps.Where(st => _s.Progress.Missed.Contains(st.Key)).ToList();
      // The verdict follows the stars. For two stars with a hint on step 4 and a wrong first
      // answer on step 6, it reads "Two stars: the hint on step 4 and a wrong first answer on step
      // 6."
      string verdict;
      if (!all) verdict = StepList(unhandled) + (unhandled.Count == 1 ? " isn't" : " aren't") + " done yet. Finish " + (unhandled.Count == 1 ? "it" : "them") + " for the stars.";
      else if (starred == 3) verdict = "Three stars: no hints, no skips, no wrong answers.";
      else if (starred == 2)
      {
        var why = new List<string>();
        if (hinted.Count > 0) why.Add("the hint on " + StepList(hinted));
        if (missed.Count > 0) why.Add("a wrong first answer on " + StepList(missed));
        verdict = "Two stars: " + String.Join(" and ", why) + ".";
      }
      else verdict = "One star: " + StepList(skipped) + (skipped.Count == 1 ? " was" : " were") +
                     " skipped. Do " + (skipped.Count == 1 ? "it" : "them") + " for more stars.";
      card.Items.Add(new Label { Text = verdict, Wrap = WrapMode.Word, Font = SystemFonts.Bold(11) });

      if (GameOn && all)
      {
        // The lesson's points are the scores stored for its steps plus the session's bonus for the
        // lesson; a step with no score counts 0.
        int gotPoints = l.Steps.Sum(st => _s.Progress.Score.TryGetValue(st.Key, out int s) ? s : 0);
        int bonus = Game.LessonBonusFor(_s, l);
        string pts = Game.Number(gotPoints + bonus) + " points: " + gotPoints + " for the steps";
        // A bonus is worded as finishing plus a clean run only at three stars; no bonus is
        // explained as a skipped step.
        if (bonus > 0) pts += starred == 3
          ? ", " + Game.LessonBonus + " for finishing and " + Game.PerfectBonus + " for a clean run."
          : " and " + Game.LessonBonus + " for finishing.";
        else pts += ". No bonus with a skipped step.";
        card.Items.Add(Body(pts, false));
      }
      if (_s.LessonSeconds > 0)
      {
        string tt = "Time: " + Game.Duration(_s.LessonSeconds);
        // A previous best of 0 means no earlier time, so only this run's time is shown.
        if (_s.LessonPreviousBest == 0) tt += ".";
        else if (_s.LessonBest) tt += ", a new best (was " + Game.Duration(_s.LessonPreviousBest) + ").";
        else tt += " (best " + Game.Duration(_s.LessonPreviousBest) + ").";
        card.Items.Add(Body(tt, true));
      }

      if (GameOn) AddGameNews(card, l);

      // The redo button goes to the first unhandled step, or else the first skipped one. With
      // neither, there is no button.
      var redo = unhandled.Count > 0 ? unhandled[0] : skipped.Count > 0 ? skipped[0] : null;
      if (redo != null)
        card.Items.Add(Row(Btn("Do step " + (redo.Index + 1), () => _s.OpenLesson(l, redo.Index, false))));

      var np = next == null ? null : next.Part;
      // "Up next" describes the next part only when the next lesson is in another part and this
      // part or course is done.
      if (next != null && !ReferenceEquals(np, part) && (partDone || courseDone) && np != null)
        card.Items.Add(Body("Up next: " + (np.IsWholeCourse ? np.Course.Title : np.FullName) +
                            ", " + np.Lessons.Count + " lessons. First, " + next.Title + ".", false));
      // The button says where it goes: the next lesson, the next part or another course.
      string goLabel = next == null ? null
        : ReferenceEquals(np, part) ? "Next lesson: " + next.Id
        : ReferenceEquals(next.Course, l.Course) ? "Start part " + (np.Index + 1)
        : "Start " + next.Course.Title;
      // The go button's text says whether it leads to the next lesson, the next part of this
      // course or another course. With no next lesson, only Back is offered.
      card.Items.Add(next == null ? (Control)Row(Btn("Back", _s.Back))
                                   : Grid(_cardGrids, 2, Btn("Back", _s.Back),
                                                        Btn(goLabel, _s.GoToNextLesson)));

      // A last lesson ends on a pointer to the lists. Moving on to another part with this one
      // unfinished gets a warning instead.
      if (next == null)
        card.Items.Add(Body(courseDone
          ? "That's the whole course done. Pick the next one from the list above."
          : "That's the last lesson here. Lessons without stars in the list above are still to do.", true));
      // Moving on to another part with this one unfinished gets a word.
      else if (!ReferenceEquals(np, part) && !partDone)
        card.Items.Add(Body("Some lessons in " + (part?.Name ?? l.Course.Title) +
                            " aren't finished yet: they're the dots without a fill on the map.", true));
    }

    // What the badge and rank moments of the finished lesson add to the card.
    void AddGameNews(StackLayout card, Lesson l)
    {
      // A finished part reads differently from a finished course, so it gets its
      // own line ahead of the generic badge list (which still names the badge).
      var part = l.Part;
      // Badge ids are built from the course id and the part's 1-based number: course "c1", part
      // index 0, gives "part-c1-1".
      if (part != null && !part.IsWholeCourse &&
          _lessonBadges.Any(b => b.Id == "part-" + l.Course.Id + "-" + (part.Index + 1)))
      {
        card.Items.Add(new Label { Text = part.Name + " finished without a skip: " + Game.PartBonus + " more points.", Wrap = WrapMode.Word, Font = SystemFonts.Bold(11), TextColor = Theme.Accent });
      }
      if (_lessonBadges.Any(b => b.Id == "course-" + l.Course.Id))
        card.Items.Add(new Label { Text = l.Course.Title + " finished without a skip: " + Game.CourseBonus + " more points.", Wrap = WrapMode.Word, Font = SystemFonts.Bold(11), TextColor = Theme.Accent });
      // Celebrate on the card only.
      if (_lessonRank != null)
        card.Items.Add(new Label { Text = "New rank: " + _lessonRank + ".", Wrap = WrapMode.Word, Font = SystemFonts.Bold(11), TextColor = Theme.Accent });
      if (_lessonBadges.Count > 0)
      {
        var lbl = new Label
        {
          Text = (_lessonBadges.Count == 1 ? "New badge: " : "New badges: ")
                 + String.Join(", ", _lessonBadges.Select(x => x.Title)) + ".",
          Wrap = WrapMode.Word, Font = SystemFonts.Bold(11), TextColor = Theme.Accent
        };
        card.Items.Add(lbl);
      }
      // Today's numbers, then the lesson's other moments (the daily goal and
      // streak ones are in this line already).
      int goal = Game.ValidGoal(_s.Progress.DailyGoal);
      // One line of today's numbers, with the streak label capitalised on its first letter.
      int today = Game.TodayPoints(_s.Progress);
      var streak = Game.StreakOf(_s.Progress);
      string day = "Today: " + Game.Number(today) + " points, " + (today >= goal
        ? "daily goal of " + Game.Number(goal) + " reached."
        : Game.Number(goal - today) + " to go for the daily goal of " + Game.Number(goal) + ".");
      if (streak.Days > 0) day += " " + char.ToUpperInvariant(streak.Label[0]) + streak.Label.Substring(1) + " streak.";
      card.Items.Add(Body(day, true));
      // Daily goal and streak moments are left out, because the line above already says them;
      // repeated moments show once.
      foreach (var m in _lessonMoments
                 .Where(m => !m.StartsWith("Daily goal reached", StringComparison.Ordinal)
                             && !m.EndsWith("-day streak.", StringComparison.Ordinal)).Distinct())
        card.Items.Add(Body(m, true));
    }

    // "step 4", "steps 6, 9 and 11" or "a step", for the finished-lesson text.
    static string StepList(IEnumerable<Step> list)
    {
      // The numbers are 1-based. No steps gives "a step"; steps 6, 9 and 11 read "steps 6, 9 and
      // 11".
      var nums = list.Select(st => (st.Index + 1).ToString(CultureInfo.InvariantCulture)).ToList();
      if (nums.Count == 0) return "a step";
      return (nums.Count == 1 ? "step " : "steps ") +
             (nums.Count > 1 ? String.Join(", ", nums.Take(nums.Count - 1)) + " and " + nums.Last()
              : nums[0]);
    }

    void UpdateStatus()
    {
      // The finished card and the empty card have no status label, so there is nothing to update.
      if (_status == null || _s.Step == null) return;
      var step = _s.Step;
      var result = _s.Result;
      if (step.IsInfo)
      {
        _status.Text = "Read this, then press Next.";
        _status.TextColor = Theme.Muted;
      }
      else if (result.Ok)
      {
        bool last = step.Index == step.Lesson.Steps.Count - 1;
        // The "+n" shows only for the step that earned it, and only with the game on.
        string got = (GameOn && ReferenceEquals(_s.LastPointsStep, step) && _s.LastPoints > 0)
          ? "  +" + _s.LastPoints : "";
        // When the session is about to move on, the status adds "Moving on", or "Lesson done" on
        // the last step.
        _status.Text = "✓ " + result.Detail + got + (_s.AdvancePending ? (last ? " Lesson done." : " Moving on.") : "");
        _status.TextColor = Theme.Accent;
      }
      else if (result.Pending)
      {
        // Don't print the usual waiting words on top of a message that already
        // explains them.
        bool explained = result.Detail.Length > 0 && !ReferenceEquals(result, CheckResult.Waiting);
        // A waiting result with its own detail shows that detail. The shared CheckResult.Waiting
        // instance, or an empty detail, shows the standard waiting line. Quizzes always ask for an
        // answer.
        _status.Text = step.IsQuiz ? "Answer, then press Submit."
          : explained ? result.Detail
          : "Waiting for you. This ticks itself off when it's done.";
        _status.TextColor = Theme.Muted;
      }
      else
      {
        // A failed check leads with "Not yet." and then the check's own detail.
        _status.Text = "Not yet. " + result.Detail;
        _status.TextColor = Theme.Text;   // Theme text: high contrast in both themes.
      }
    }

    void OnFieldChosen()
    {
      // Refresh selecting the current field must not set it again, so `_updating` stops it here.
      if (_updating) return;
      int index = _fieldDrop.SelectedIndex;
      if (index < 0 || index >= _s.Fields.Count) return;
      // Choosing the field already set does nothing.
      if (!ReferenceEquals(_s.Fields[index], _s.Field))
        _s.SetField(_s.Fields[index].Id);
    }

    void OnCourseChosen()
    {
      if (_updating) return;
      int index = _courseDrop.SelectedIndex;
      if (index < 0 || index >= _shownParts.Count) return;
      var part = _shownParts[index];
      // Re-picking the current part does nothing, so Refresh's own selection cannot reopen the
      // lesson.
      if (_s.Lesson != null && ReferenceEquals(_s.Lesson.Part, part)) return;
      // A part opens at its first incomplete lesson, or at its first lesson when all are complete;
      // an empty part opens nothing.
      var first = part.Lessons.FirstOrDefault(l => !_s.IsLessonComplete(l)) ?? part.Lessons.FirstOrDefault();
      if (first != null) _s.OpenLesson(first, -1, false);
    }

    void OnLessonChosen()
    {
      if (_updating) return;
      var part = _s.Lesson?.Part;
      int index = _lessonDrop.SelectedIndex;
      if (part == null || index < 0 || index >= part.Lessons.Count) return;
      // Only a different lesson is opened, with -1 for the step.
      if (!ReferenceEquals(part.Lessons[index], _s.Lesson)) _s.OpenLesson(part.Lessons[index], -1, false);
    }

    void Go(int delta)
    {
      if (_s.Lesson == null) return;
      // The session decides the neighbour; at either end it returns null and nothing opens.
      var next = delta > 0 ? _s.NextLesson(_s.Lesson) : _s.PreviousLesson(_s.Lesson);
      if (next != null) _s.OpenLesson(next, -1, false);
    }

    void SetUpExercise()
    {
      if (_s.Lesson == null) return;
      // Confirmation is asked only when the exercise layer already has objects. Anything but Yes
      // leaves the model alone.
      int old = _s.ExerciseObjectCount();
      if (old > 0 && MessageBox.Show(this,
            "Start this exercise again? This removes the " + old + " objects on the layer " +
            Exercise.LayerName(_s.Lesson) + ". Nothing else in your model is touched.",
            "LEARN RHINO 9", MessageBoxButtons.YesNo, MessageBoxType.Question) != DialogResult.Yes)
        return;
      string message;
      _s.SetUpExercise(out message, false);
      // The session's message about the set-up appears under the Set up row.
      SetText(_setupStatus, message);
    }

    // Lesson steps name runnable commands, but only offer a Start button for
    // what's safe to type: one command word, no options.
    static bool IsRunnable(string command)
    {
      // For example "Loft" passes, but "Loft _Pause" fails on the space, and anything over 40
      // characters fails.
      return !String.IsNullOrWhiteSpace(command) && command.Length <= 40 &&
             command.All(ch => Char.IsLetterOrDigit(ch) || ch == '-' || ch == '_');
    }

    // Run a command from its button, from outside a command, after the
    // current panel interaction has returned.
    void StartCommand(string command)
    {
      // A command already running would take the script as its input, so the user is asked to end
      // it first.
      if (Rhino.Commands.Command.InCommand())
      {
        SetText(_setupStatus, "Finish or cancel the current command first (Esc).");
        return;
      }
      // _ runs the English command name, whatever Rhino's language.
      string macro = "_" + command.TrimStart('_');
      // Leading underscores are trimmed before one is added, so "__Loft" becomes "_Loft". The
      // script is handed to WhenIdle.Run, not run inside the click.
      WhenIdle.Run(() => RhinoApp.RunScript(macro, true));
    }

    void Ask(bool review)
    {
      string question = _askBox.Text ?? "";
      // A model check needs no text; a plain question must have some.
      if (!review && question.Trim().Length == 0)
      {
        SetText(_aiStatus, "Type a question first, or press Check my model.");
        return;
      }
      if (_replying)
      {
        SetText(_aiStatus, "Wait for this answer to finish, or press Stop.");
        return;
      }
      SetText(_aiStatus, "");
      // The completion callback can run before AiTutor.Ask returns. `finished` records that, so
      // the starting message does not overwrite a result that has already arrived.
      bool finished = false;
      string started;
      if (AiTutor.Ask(_s, question, review,
            (ok, result) => Safe(() =>
            {
              finished = true;
              // The ask and hint are noted before the disposed check, so they count even when the
              // panel is gone.
              if (ok) { _s.NoteAsked(); _s.NoteHint(); }    // It counts even if the panel is gone
              if (_disposed) return;
              if (ok && !review) _askBox.Text = "";
              if (ok && result.Length == 0) return;          // The panel has the detail
              if (ok) ShowActivity(result, Theme.Accent);
              else { ClearExchange(true); SetText(_aiStatus, result); _aiStatus.TextColor = Theme.Text; }
              QueueFit();
            }),
            reply => Safe(() => { if (!_disposed) ShowReply(reply); }),
            out started))
      {
        // Ask returned true, so a request started: the question is shown, and `started` is the
        // tutor's opening note.
        ShowQuestion(review ? "Check my model" : question.Trim());
        // Until the first reply arrives, show what the tutor said on starting.
        if (!finished) ShowActivity(started, Theme.Muted, busy: true);
      }
      else
      {
        // Ask returned false, so nothing started and `started` holds the reason.
        SetText(_aiStatus, started);
        _aiStatus.TextColor = Theme.Text;
      }
      QueueFit();
    }

    // The question appears at once, above the answer as it streams in below it.
    void ShowQuestion(string question)
    {
      // A new question wipes the previous answer, activity and copy text before anything streams
      // in.
      _answerText = "";
      SetText(_aiQuestion, "You: " + question);
      SetText(_aiAnswer, "");
      SetText(_aiActivity, "");
      _aiExchange.Visible = true;
    }

    // A note in the exchange's activity line, busy while an answer is in flight.
    void ShowActivity(string note, Color colour, bool busy = false)
    {
      // A busy note offers only the link to the AI panel; a settled one also offers Clear.
      SetText(_aiActivity, note);
      _aiActivity.TextColor = colour;
      SetBusy(busy);
      SetLinks(busy ? new[] { _aiOpen } : new[] { _aiOpen, _aiClear });
    }

    // Set the exchange's link row in one step.
    void SetLinks(params LinkButton[] links)
    {
      // The row is emptied and refilled, so the links appear in the order given.
      _aiLinks.Items.Clear();
      foreach (var l in links) _aiLinks.Items.Add(l);
    }

    void ShowReply(AiReply r)
    {
      _answerText = r.Text;
      SetText(_aiAnswer, r.Text);
      // While it works, the latest activity line is what's happening now; once it's
      // done, the activity line becomes how it went.
      string line = r.Done ? r.Problem : r.Activity;
      // A done reply shows its problem, which may be empty; a running one shows its latest
      // activity. A question from the agent is added to either.
      if (r.AsksUser)
        line = (line.Length > 0 ? line + " " : "") + r.Agent + " asked you something. Answer it in the AI panel.";
      SetText(_aiActivity, line);
      _aiActivity.TextColor = r.Done || r.AsksUser ? Theme.Text : Theme.Muted;
      // Busy until the reply is done, so Ask and Check can't start a second one.
      SetBusy(!r.Done);
      // While it runs, the links are Stop and the AI panel. When done, Copy is offered only if
      // there is answer text.
      if (!r.Done)
        SetLinks(_aiStop, _aiOpen);                     // Nothing to copy or clear until it answers
      else if (r.Text.Length > 0)
        SetLinks(_aiCopy, _aiOpen, _aiClear);
      else
        SetLinks(_aiOpen, _aiClear);
      _aiExchange.Visible = true;
      QueueFit();
    }

    // While an answer is arriving, a second Send could only start a second agent
    // answering into the same panel, so the buttons wait until it has finished.
    void SetBusy(bool busy)
    {
      // The two buttons follow the same flag that Ask checks.
      _replying = busy;
      if (_askButton != null) _askButton.Enabled = !busy;
      if (_checkButton != null) _checkButton.Enabled = !busy;
    }

    void StopReply()
    {
      var reply = AiReplyWatch.Current;
      // No current reply means nothing to stop, so the status line is left as it is.
      if (reply == null) return;                 // Already finished
      SetText(_aiActivity, "Stopping...");
      _aiActivity.TextColor = Theme.Muted;
      reply.Stop();
    }

    void ClearExchange() { ClearExchange(false); }

    void ClearExchange(bool force)
    {
      // Without force, a running reply keeps its exchange, because clearing would not stop the
      // agent; the failure path in Ask passes force.
      if (_replying && !force) return;           // Clearing doesn't stop the agent
      SetBusy(false);
      _answerText = "";
      SetText(_aiQuestion, "");
      SetText(_aiActivity, "");
      SetText(_aiAnswer, "");
      _aiExchange.Visible = false;
    }

    void CopyPrompt()
    {
      // Nothing typed means "check my model", and the clipboard gets that same text.
      string prompt = AiTutor.BuildPrompt(_s, _askBox.Text,
        String.IsNullOrWhiteSpace(_askBox.Text));
      // Empty or blank text builds the model check prompt, matching what Check my model asks.
      Copy(prompt, "Prompt copied. Paste it into Claude (with the Rhino connector) or any AI.");
    }

    void Copy(string text, string message)
    {
      try
      {
        // A failed clipboard write shows its message in the AI status line instead of the
        // confirmation.
        var clipboard = new Clipboard();
        clipboard.Text = text ?? "";
        SetText(_aiStatus, message);
        _aiStatus.TextColor = Theme.Accent;
      }
      catch (Exception ex) { SetText(_aiStatus, "Couldn't copy: " + ex.Message); }
      QueueFit();
    }

    void ReloadLessons()
    {
      // Every signature is cleared and `_shownStep` nulled, so each list and the step card are
      // rebuilt even if the reloaded lessons match the old ones.
      _s.Reload();
      _fieldSig = _courseSig = _lessonSig = "";
      _shownStep = null;
      Refresh();
      // The message points to Settings, where Refresh has just shown any warnings.
      SetText(_setupStatus, "Lessons reloaded" + (_s.Warnings.Count > 0 ? " with warnings (see Settings)." : "."));
    }

    void OpenPacksFolder()
    {
      // The folder is created before opening, so the open call always has a folder to show.
      Directory.CreateDirectory(Paths.CoursesFolder);
      Application.Instance.Open(new Uri(Paths.CoursesFolder).AbsoluteUri);
      SetText(_setupStatus, "Drop course pack .json files in " + Paths.CoursesFolder + ", then press Reload lessons.");
    }

    void ResetProgress()
    {
      // The session resets only on Yes; the panel does not call Refresh here.
      if (MessageBox.Show(this,
            "Clear all ticks and start again from the first lesson? Your models are not touched.",
            "LEARN RHINO 9", MessageBoxButtons.YesNo, MessageBoxType.Question) == DialogResult.Yes)
        _s.ResetProgress();
    }
  }
}
