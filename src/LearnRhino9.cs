/*
 * Sends a tutor question about the learner's current step to an AI agent in Rhino's AI panel, and
 * shows the agent's answer back in the tutor panel. AiTutor.Ask builds a prompt from the session
 * and picks an agent command. When Rhino is next idle, it runs that command as a script and checks
 * the command's result and any new command-history text for refusals. If that succeeds,
 * AiReplyWatch finds the agent's runner through reflection and polls its conversation twice a
 * second, rebuilding the reply from its events and passing each changed reply to a callback until
 * the turn completes. If it fails, the prompt goes to the clipboard instead. StepState and
 * CheckResult hold a step's starting model and camera state and the outcome of its check.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.UI;

namespace LearnRhino9
{
    /// <summary>
    /// Signature joins every shown field except Agent, so Poll can tell whether anything visible
    /// changed since the last update it passed on.
    /// </summary>
    internal sealed class AiReply { public bool Done; public bool AsksUser; public string Signature => Done + "|" + AsksUser + "|" + Activity + "|" + Problem + "|" + Text; public string Agent = ""; public string Text = ""; public string Activity = ""; public string Problem = ""; }

    /// <summary>
    /// Owns a UI timer while polling. Dispose stops the timer and, if this watch is still Current,
    /// clears Current.
    /// </summary>
    internal sealed class AiReplyWatch : IDisposable
    {
        /// <summary>
        /// Reflection needs these flags so that internal and private members of the agent's types
        /// are found as well as public ones.
        /// </summary>
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// BuildPrompt starts every prompt with this same text, and FindTurn accepts only turns
        /// whose prompt starts with it.
        /// </summary>
        public const string PromptTag = "[LEARN RHINO 9]";
        const double StartTimeoutSeconds = 60.0; // After this long with no turn at all, assume the agent is stuck (e.g. waiting to sign in).
        /// <summary>
        /// Matches an event text made of one word, then " failed: ", then the reason, and captures
        /// the reason. Singleline lets the reason span lines. For example "Turn failed: not logged
        /// in" captures "not logged in".
        /// </summary>
        static readonly Regex FailedRx = new Regex(@"^\s*\w+ failed: (.+)$", RegexOptions.Compiled | RegexOptions.Singleline);
        readonly object _runner, _conversation;
        readonly DateTimeOffset _sentAt;
        readonly Action<AiReply> _update;
        readonly string _agent;
        UITimer _timer;
        /// <summary>
        /// Found on the first Poll that can match it, then kept for the rest of the watch.
        /// </summary>
        object _turn;
        bool _disposed;
        /// <summary>
        /// The last Signature passed to the callback.
        /// </summary>
        string _shown = "";
        /// <summary>
        /// Set by Stop. Read uses it for the "Stopping..." activity and the final "Stopped."
        /// problem.
        /// </summary>
        bool _stopped;

        /// <summary>
        /// The agent's display name comes from the runner's Name property, formatted by Display.
        /// </summary>
        AiReplyWatch(object runner, object conversation, DateTimeOffset sentAt, Action<AiReply> update)
        { _runner = runner; _conversation = conversation; _sentAt = sentAt; _update = update; _agent = Display(Get(runner, "Name") as string); }

        /// <summary>
        /// Holds the single live watch. Begin disposes and replaces it.
        /// </summary>
        public static AiReplyWatch Current { get; private set; }
        public bool Finished => _disposed;
        public string Agent => _agent;

        /// <summary>
        /// Cached once true and never reset. _lastLook is the tick count of the last look that
        /// failed, with 0 meaning no look yet.
        /// </summary>
        static bool _supported;
        static int _lastLook;
        public static bool Supported
        {
            get
            {
                if (_supported) return true;
                // A first miss says nothing for good, so it's looked for again at most every 30 seconds.
                int now = Environment.TickCount;
                // The unchecked subtraction stays correct when TickCount wraps from int.MaxValue
                // to a negative value, so a wrap can't block looking for a long time.
                if (_lastLook != 0 && unchecked(now - _lastLook) < 30000) return false;
                // 0 is kept to mean "never looked", so a tick of exactly 0 is stored as 1.
                _lastLook = now == 0 ? 1 : now;
                try { _supported = FindActiveMethod() != null; } catch { _supported = false; }
                return _supported;
            }
        }

        /// <summary>
        /// Returns null when the plug-in isn't loaded, its assembly has no such type, or the type
        /// has no such method. Type.GetType with false returns null instead of throwing.
        /// </summary>
        static MethodInfo FindActiveMethod()
        {
            var plugIn = PlugIn.Find(AiTutor.RhinoAiPlugInId);
            var agentHost = plugIn?.GetType().Assembly.GetType("Rhino.AI.AgentHost", false);
            return agentHost?.GetMethod("TryFindActive", Any);
        }

        public static AiReplyWatch Start(RhinoDoc doc, DateTimeOffset sentAt, Action<AiReply> update)
        {
            if (doc == null || update == null) return null;
            try
            {
                // AgentHost is internal, so read it off the loaded Rhino.AI assembly. Nothing here is guessed: if the agent or its API can't be found, this returns null and the caller falls back.
                var method = FindActiveMethod();
                if (method == null) return null;
                // The second slot is the method's out parameter. Invoke writes the out value back
                // into args[1].
                var args = new object[] { doc, null };
                // Both a true bool result and a non-null runner are needed. Anything else counts
                // as "no active agent".
                if (!(method.Invoke(null, args) is bool ready) || !ready || args[1] == null) return null;

                var runner = args[1];
                var conversation = Get(runner, "Conversation");
                // Without a Turns property, FindTurn could never find the prompt, so the caller's
                // fallback is used instead.
                if (conversation == null || conversation.GetType().GetProperty("Turns", Any) == null) return null;
                return Begin(runner, conversation, sentAt, update);
            }
            catch { return null; }
        }

        // timer: false lets a unit test drive Poll directly, without a UI thread.
        internal static AiReplyWatch Begin(object runner, object conversation, DateTimeOffset sentAt, Action<AiReply> update, bool timer = true)
        {
            Current?.Dispose(); // only one question runs at a time, so the last watch replaces any earlier one
            var w = new AiReplyWatch(runner, conversation, sentAt, update); Current = w;
            if (timer)
            {
                // UITimer's interval is in seconds, so this polls twice a second.
                w._timer = new UITimer { Interval = 0.5 };
                w._timer.Elapsed += (o, e) => w.Poll();
                w._timer.Start();
            }
            // The first read happens at once, so the caller gets its first update before the first
            // tick.
            w.Poll();
            return w;
        }

        /// <summary>
        /// Any exception while finding or reading the turn becomes a finished reply with a Problem,
        /// so a reading fault ends the watch instead of repeating every tick.
        /// </summary>
        internal void Poll()
        {
            if (_disposed) return;
            AiReply reply;
            try { if (_turn == null) _turn = FindTurn(); reply = Read(); }
            catch (Exception ex) { reply = new AiReply { Agent = _agent, Done = true, Problem = "The reply couldn't be read here (" + ex.Message + "). It's in the AI panel." }; }

            // The callback runs only when the signature changes. Its exceptions are swallowed so
            // polling carries on.
            if (reply.Signature != _shown) { _shown = reply.Signature; try { _update(reply); } catch { } }
            // Disposing stops the timer. Any tick still queued returns at the _disposed check.
            if (reply.Done) Dispose();
        }

        /// <summary>
        /// Asks the runner to cancel through a parameterless Cancel method, if it has one. The
        /// watch keeps polling until the turn reports Completed, and then Read reports "Stopped.".
        /// </summary>
        public void Stop()
        {
            _stopped = true;
            try { _runner.GetType().GetMethod("Cancel", Any, null, Type.EmptyTypes, null)?.Invoke(_runner, null); } catch { }
        }
        /// <summary>
        /// Safe to call more than once. Only the first call stops the timer.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return; _disposed = true;
            try { _timer?.Stop(); _timer?.Dispose(); } catch { }
            _timer = null;
            // A watch disposed after it was replaced doesn't clear its successor.
            if (ReferenceEquals(Current, this)) Current = null;
        }

        // The turn is the agent's record of one prompt and its answer.
        object FindTurn()
        {
            // The last matching turn in the list wins. A turn with no StartedAt value isn't
            // filtered by time.
            object match = null;
            foreach (var turn in Items(Get(_conversation, "Turns")))
            {
                if (!(Get(turn, "Prompt") as string ?? "").StartsWith(PromptTag, StringComparison.Ordinal)) continue;
                // The two-second margin still accepts a turn that starts just before the send
                // time. With a send time of 100 s, a turn at 99 s is accepted and one at 97 s is
                // skipped.
                if (Get(turn, "StartedAt") is DateTimeOffset started && started < _sentAt.AddSeconds(-2)) continue; // An earlier question with the same wording.
                match = turn;
            }
            return match;
        }

        AiReply Read()
        {
            var reply = new AiReply { Agent = _agent };
            if (_turn == null)
            {
                // Before any turn appears, a lifecycle note seen more than 3 seconds after sending
                // ends the watch with that note as the problem. Otherwise the watch gives up after
                // StartTimeoutSeconds.
                var note = LatestNote();
                double waited = (DateTimeOffset.UtcNow - _sentAt).TotalSeconds;
                if (note.Length > 0 && waited > 3) { reply.Done = true; reply.Problem = note; }
                else if (waited > StartTimeoutSeconds) { reply.Done = true; reply.Problem = "No reply has started. The AI panel may be waiting for you, to sign in for example."; }
                else reply.Activity = _agent + " is starting...";
                return reply;
            }

            var said = new List<(string Text, bool NewParagraph)>(); // SDK events are individual chunks, so the breaks between paragraphs have to be put back.
            string refusal = null;
            // pending marks a tool use since the last text, toolRunning tracks whether that tool
            // call is unfinished, and busyWith holds the latest tool's name.
            bool pending = false, toolRunning = false; string busyWith = null;
            foreach (var ev in Items(Get(_turn, "Events")))
            {
                // ToString lets Kind be an enum or a string.
                var kind = Get(ev, "Kind")?.ToString() ?? "";
                var text = Get(ev, "Text") as string ?? "";
                if (kind == "AssistantText" || kind == "Result")
                {
                    if (text.Length == 0) continue;
                    var failed = FailedRx.Match(text);
                    // A failure line becomes the refusal instead of shown text. A later failure
                    // replaces an earlier one.
                    if (failed.Success) { refusal = failed.Groups[1].Value.Trim(); continue; }
                    // Text after a tool use, or a Result event, starts a new paragraph.
                    said.Add((text, pending || kind == "Result"));
                    // Text after a tool means that tool has finished, so both flags reset.
                    pending = false; toolRunning = false;
                }
                else if (kind == "ToolUse")
                {
                    // toolRunning is true only while the latest tool call hasn't finished, so the
                    // activity names the tool only while it is actually running.
                    busyWith = text; pending = true; toolRunning = !(Get(ev, "Done") is bool done && done);
                }
            }

            var body = new StringBuilder();
            foreach (var line in said)
            {
                // Drops a text chunk that repeats the refusal, so it isn't shown as both answer
                // and problem.
                if (refusal != null && line.Text.Trim() == refusal) continue;
                // For example, "Let me look.", then a tool use, then "Two curves." gives "Let me
                // look.", a blank line, and "Two curves.". A first chunk never gets a leading
                // break.
                if (line.NewParagraph && body.Length > 0) body.Append("\n\n");
                body.Append(line.Text);
            }
            // Refusals that mention being logged in or /login get sign-in advice. Any other
            // refusal is quoted as it stands.
            if (refusal != null) reply.Problem = refusal.IndexOf("logged in", StringComparison.OrdinalIgnoreCase) >= 0 || refusal.IndexOf("/login", StringComparison.OrdinalIgnoreCase) >= 0
                ? _agent + " isn't signed in yet. Open the AI panel, type /login and sign in, then ask again."
                : _agent + " couldn't answer: " + refusal;
            reply.Text = AiText.Plain(body.ToString());
            // The reply is done only when Completed is a bool that is true. A missing property
            // keeps the watch polling.
            reply.Done = Get(_turn, "Completed") is bool fin && fin;
            reply.AsksUser = AsksUser();
            // Stop takes priority over the empty-answer message. An empty answer is reported only
            // when no refusal already explains it.
            if (!reply.Done) reply.Activity = _stopped ? "Stopping..." : _agent + " is " + (toolRunning && busyWith != null ? Doing(busyWith) : "thinking") + "...";
            else if (_stopped) reply.Problem = "Stopped.";
            else if (reply.Text.Length == 0 && reply.Problem.Length == 0) reply.Problem = "No answer came back. The AI panel shows what happened.";
            return reply;
        }

        // A note logged after our prompt is usually a refusal. Earlier notes belong to the conversation's opening, so they don't count.
        string LatestNote()
        {
            string note = "";
            foreach (var entry in Items(Get(_conversation, "Lifecycle")))
            {
                var at = Get(entry, "At");
                if (!(at is DateTimeOffset logged) || logged < _sentAt.AddSeconds(-1)) continue;
                string text = Get(entry, "Text") as string ?? "";
                if (text.Length > 0 && !text.Equals("session started", StringComparison.OrdinalIgnoreCase)) note = text;
            }
            return note;
        }

        /// <summary>
        /// True when the conversation's TryGetPendingQuestions returns true. Its out value isn't
        /// used. A missing method or an exception gives false.
        /// </summary>
        bool AsksUser()
        {
            try
            {
                var m = _conversation.GetType().GetMethod("TryGetPendingQuestions", Any);
                if (m == null) return false;
                object[] a = { null };
                return (m.Invoke(_conversation, a) is bool ok && ok);
            }
            catch { return false; }
        }

        /// <summary>
        /// Drops everything up to the last "__" in a tool name, then maps known tools to plain
        /// phrases. So "x__run_command" gives "running a Rhino command", "bake_mesh" gives "using
        /// bake mesh", and an empty or null name gives "working".
        /// </summary>
        internal static string Doing(string tool)
        {
            string name = tool ?? "";
            int ns = name.LastIndexOf("__", StringComparison.Ordinal);
            if (ns >= 0) name = name.Substring(ns + 2);
            switch (name.ToLowerInvariant())
            {
                case "get_context": case "list_layers": case "list_objects": case "get_selection": return "looking at your model";
                case "get_viewport_image": return "looking at your viewport";
                case "run_command": return "running a Rhino command";
                case "run_csharp": case "run_python": return "running a script in Rhino";
                case "ask_user": return "asking you something in the AI panel";
                default: return name.Length > 0 ? "using " + name.Replace('_', ' ') : "working";
            }
        }

        /// <summary>
        /// Trims the name and capitalises its first letter, so " agent" becomes "Agent". A null or
        /// blank name becomes "The AI".
        /// </summary>
        static string Display(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "The AI";
            name = name.Trim();
            return char.ToUpperInvariant(name[0]) + name.Substring(1);
        }
        /// <summary>
        /// Gives null for a null object, a missing property or a getter that throws, so callers
        /// test the result's type instead of catching.
        /// </summary>
        static object Get(object o, string property)
        { try { return o?.GetType().GetProperty(property, Any)?.GetValue(o, null); } catch { return null; } }
        /// <summary>
        /// A null or non-enumerable value reads as an empty list.
        /// </summary>
        static IEnumerable Items(object list) => list as IEnumerable ?? Array.Empty<object>();
    }

    // Turns an agent's markdown into plain text for the tutor panel.
    internal static class AiText
    {
        static readonly Regex Fence = new Regex(@"^\s*```", RegexOptions.Compiled);
        static readonly Regex Heading = new Regex(@"^\s{0,3}#{1,6}\s+", RegexOptions.Compiled);
        static readonly Regex Bullet = new Regex(@"^(\s*)[-*+]\s+", RegexOptions.Compiled);
        /// <summary>
        /// Matches a line of three or more of the same -, * or _ character, with optional spaces,
        /// such as "- - -" or "***".
        /// </summary>
        static readonly Regex Rule = new Regex(@"^\s*([-*_])(\s*\1){2,}\s*$", RegexOptions.Compiled);
        static readonly Regex Bold = new Regex(@"\*\*(.+?)\*\*|__(.+?)__", RegexOptions.Compiled);
        /// <summary>
        /// Matches single asterisks that aren't next to a word character, another asterisk or inner
        /// spaces, so "a*b*c" and stray bold markers stay as they are.
        /// </summary>
        static readonly Regex Italic = new Regex(@"(?<![\*\w])\*(?![\s\*])(.+?)(?<![\s\*])\*(?![\*\w])", RegexOptions.Compiled);
        static readonly Regex Code = new Regex(@"`([^`]+)`", RegexOptions.Compiled);
        static readonly Regex Link = new Regex(@"\[([^\]]+)\]\((\S+?)\)", RegexOptions.Compiled);
        static readonly Regex Gaps = new Regex(@"\n{3,}", RegexOptions.Compiled);

        /// <summary>
        /// Works line by line. Fence lines switch code mode and are dropped. Lines inside a fence
        /// are indented four spaces and keep their inner text. Every other line loses its markdown
        /// markers.
        /// </summary>
        public static string Plain(string markdown)
        {
            if (string.IsNullOrEmpty(markdown)) return "";
            var sb = new StringBuilder();
            bool inCode = false;
            // Turns CRLF and lone CR into LF first, so Split sees one kind of line break.
            foreach (var raw in markdown.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            {
                string line = raw;
                if (Fence.IsMatch(line)) inCode = !inCode;
                else if (inCode) sb.Append("    ").Append(line.TrimEnd()).Append('\n');
                else if (Rule.IsMatch(line)) sb.Append('\n');
                else
                {
                    line = Heading.Replace(line, "");
                    line = Bullet.Replace(line, m => m.Groups[1].Value + "• ");
                    // [text](target) becomes "text (target)". When text and target are the same,
                    // it is shown once.
                    line = Link.Replace(line, m => m.Groups[1].Value == m.Groups[2].Value ? m.Groups[1].Value : m.Groups[1].Value + " (" + m.Groups[2].Value + ")");
                    // Bold is removed before italic, so the double asterisks aren't read as two
                    // italic markers.
                    line = Bold.Replace(line, m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
                    line = Italic.Replace(line, "$1");
                    line = Code.Replace(line, "$1");
                    sb.Append(line.TrimEnd()).Append('\n');
                }
            }
            // Runs of three or more newlines collapse to a single blank line, and the result is
            // trimmed at both ends.
            return Gaps.Replace(sb.ToString(), "\n\n").Trim();
        }
    }

    /// <summary>
    /// Pass, Fail and Wrong are settled results, and Wrong also sets WrongAnswer. Hold, Waiting and
    /// Info are pending. Detail is never null.
    /// </summary>
    internal sealed class CheckResult
    {
        public readonly bool Ok, Pending; public readonly string Detail; public readonly bool WrongAnswer;
        CheckResult(bool ok, string detail, bool pending, bool wrong = false) { Ok = ok; Detail = detail ?? ""; Pending = pending; WrongAnswer = wrong; }
        public static CheckResult Pass(string detail) { return new CheckResult(true, detail, false); }
        public static CheckResult Fail(string detail) { return new CheckResult(false, detail, false); }
        public static CheckResult Wrong(string detail) { return new CheckResult(false, detail, false, wrong: true); }
        public static CheckResult Hold(string detail) { return new CheckResult(false, detail, true); }
        public static readonly CheckResult Waiting = new CheckResult(false, "Waiting for you.", true);
        public static readonly CheckResult Info = new CheckResult(false, "", true);
    }

    internal sealed class CmdRecord { public string Name; public bool Success; }
    internal sealed class CamState { public Point3d Location, Target; public double Lens; public bool Parallel; }
    /// <summary>
    /// Length stays NaN unless the object is a curve whose length could be measured.
    /// </summary>
    internal sealed class ObjStart { public string Tag, Lesson; public Point3d Center, Min, Max; public double Length = double.NaN; }
    /// <summary>
    /// A picture of the document taken when a step starts.
    /// </summary>
    internal sealed class StepState
    {
        public uint DocSerial;
        public int ObjectCount;
        public readonly HashSet<Guid> Snapshot = new HashSet<Guid>();
        public readonly List<CmdRecord> Commands = new List<CmdRecord>();
        public readonly Dictionary<Guid, ObjStart> Starts = new Dictionary<Guid, ObjStart>();
        public readonly Dictionary<string, CamState> Cameras = new Dictionary<string, CamState>(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<Guid> PanelsSeen = new HashSet<Guid>();

        /// <summary>
        /// A null document gives an empty state whose DocSerial is 0.
        /// </summary>
        public static StepState Capture(RhinoDoc doc)
        {
            var s = new StepState();
            if (doc == null) return s;
            s.DocSerial = doc.RuntimeSerialNumber;
            try
            {
                foreach (var ro in Geo.Objects(doc, true, true))
                {
                    s.Snapshot.Add(ro.Id);
                    string tag = Geo.Tag(ro);
                    BoundingBox bb;
                    // Only objects that have a tag and a bounding box get a start record. Every
                    // object returned by Geo.Objects goes into the snapshot.
                    if (!string.IsNullOrEmpty(tag) && Geo.TryBox(ro, out bb))
                    {
                        var os = new ObjStart { Tag = tag, Lesson = Geo.LessonOf(ro), Center = bb.Center, Min = bb.Min, Max = bb.Max };
                        // A curve whose length throws keeps NaN.
                        if (ro.Geometry is Curve cv) { try { os.Length = cv.GetLength(); } catch { } }
                        s.Starts[ro.Id] = os;
                    }
                }
                s.ObjectCount = s.Snapshot.Count;
            }
            catch { }
            // Cameras are keyed by viewport name, ignoring case. A later view with the same name
            // overwrites an earlier one. A failure here leaves the object data already captured in
            // place.
            try { foreach (var v in doc.Views.GetStandardRhinoViews()) { var vp = v.MainViewport; if (vp != null && !string.IsNullOrEmpty(vp.Name)) s.Cameras[vp.Name] = new CamState { Location = vp.CameraLocation, Target = vp.CameraTarget, Lens = vp.Camera35mmLensLength, Parallel = vp.IsParallelProjection }; } }
            catch { }
            return s;
        }
    }

    // Shared by the Ask buttons and the Ask Claude command.
    internal static class AiTutor
    {
        public static readonly Guid RhinoAiPanelId = new Guid("fb948c98-5987-45a3-8dcb-2814ed77ee3b");
        internal static readonly Guid RhinoAiPlugInId = new Guid("2668d7ed-f507-4a68-8295-8172147a0e39");
        /// <summary>
        /// The order matters: in auto mode, the first name that is a Rhino command is used.
        /// </summary>
        static readonly string[] Agents = { "Claude", "Codex" }; // Either can answer.
        /// <summary>
        /// Matched, ignoring case, against the command-history text added while the agent command
        /// ran.
        /// </summary>
        static readonly string[] Refusals = { "No agent available", "could not start an MCP server", "a turn is already running", "Internet Access is set to do not allow" };

        static bool IsCommand(string name) { try { return Rhino.Commands.Command.IsCommand(name); } catch { return false; } }

        // The plug-in's own default is read from the AI panel's settings, so nothing is duplicated between them.
        static string DefaultAgentName()
        {
            // When the setting is unset, the default given here is used. A blank name gives null,
            // so AgentCommand falls back to the first available agent.
            try { var name = PlugIn.Find(RhinoAiPlugInId)?.Settings?.GetString("DefaultAgentName", "claude"); return string.IsNullOrWhiteSpace(name) ? null : name.Trim(); }
            catch { return null; }
        }

        static bool AiPanelInstalled()
        {
            try { return PlugIn.Find(RhinoAiPlugInId) != null || Agents.Any(IsCommand); } catch { return Agents.Any(IsCommand); }
        }

        /// <summary>
        /// An explicit preference other than "auto" is used only if it is a command. Otherwise the
        /// AI panel's default must be one of Agents and also a command. A default outside that list
        /// gives null, with no fallback.
        /// </summary>
        public static string AgentCommand(string preference)
        {
            if (!string.IsNullOrEmpty(preference) && !string.Equals(preference, "auto", StringComparison.OrdinalIgnoreCase))
            { return IsCommand(preference) ? preference : null; }
            string chosen = DefaultAgentName();
            if (chosen != null) { var wanted = Agents.FirstOrDefault(a => string.Equals(a, chosen, StringComparison.OrdinalIgnoreCase)); return wanted != null && IsCommand(wanted) ? wanted : null; }
            return Agents.FirstOrDefault(IsCommand);
        }

        // What an Ask shows before anything is sent, so a click is never a surprise.
        public static string Availability(string preference)
        {
            // There are three cases: an agent command whose reply can be watched, an agent command
            // whose reply can't be watched, and no usable command at all.
            string agent = AgentCommand(preference);
            if (agent != null) return AiReplyWatch.Supported
                ? "Asks " + agent + " through Rhino's AI panel. " + agent + " can see your model, and the answer shows here."
                : "Asks Rhino's AI panel (" + agent + "), which can see your model.";
            if (AiPanelInstalled()) return "Your AI panel's agent can't take questions from a plug-in, so Ask puts the question on the clipboard to paste into the AI panel.";
            return "Rhino's AI panel isn't installed. It's built into Rhino 9. In Rhino 8, add Rhino-MCP-Platform from the Package Manager. Copy prompt works with any AI.";
        }

        // Kept short and plain: it has to travel through a command line.
        public static string BuildPrompt(TutorSession s, string question, bool review)
        {
            var sb = new StringBuilder();
            sb.Append("[LEARN RHINO 9] I'm learning Rhino with the LEARN RHINO 9 plug-in. Be my tutor: coach me, keep it short and practical, and don't do the step for me unless I ask. ");
            // The tutor panel shows the reply as plain text.
            sb.Append("Your reply shows in the tutor's panel as plain text, so write a few short sentences or a short list, with no headings or tables. ");
            if (review) sb.Append("Review what I've done for this step and tell me the one thing to fix next. ");
            else sb.Append("My question: ").Append(Limit(string.IsNullOrWhiteSpace(question) ? "What should I do next?" : question.Trim(), 1200)).Append(' ');
            if (s.Lesson != null && s.Step != null)
            {
                sb.Append("Where I am: lesson ").Append(s.Lesson.Id).Append(" '").Append(Limit(s.Lesson.Title, 120)).Append("'");
                // Courses with an Order of 40 or more are named by their course title, with their
                // guide as the basis. Lower courses only name the guide.
                if ((s.Lesson.Course?.Order ?? 0) >= 40) // naming its origin for lessons that don't come from McNeel would only mislead the tutor
                    sb.Append(" in the ").Append(Limit(s.Lesson.Course.Title, 60)).Append(" course").Append(string.IsNullOrEmpty(s.Lesson.Guide) ? "" : ", based on " + Limit(s.Lesson.Guide, 160));
                else if (!string.IsNullOrEmpty(s.Lesson.Guide)) sb.Append(", which follows McNeel's ").Append(Limit(s.Lesson.Guide, 160));
                // Index is zero-based, so Index 2 in a lesson of 5 steps reads "Step 3 of 5".
                sb.Append(". Step ").Append(s.Step.Index + 1).Append(" of ").Append(s.Lesson.Steps.Count).Append(": ").Append(Limit(s.Step.Text, 800)).Append(' ');
                if (s.Step.CommandLabel.Length > 0) sb.Append("Suggested command: ").Append(s.Step.CommandLabel).Append(". ");
                // Checked in order: an info step, then a pass, then pending. Only a failure
                // includes the check's detail.
                string verdict = s.Step.IsInfo ? "a reading step with no check" : s.Result.Ok ? "done" : s.Result.Pending ? "waiting" : "not yet (" + Limit(s.Result.Detail, 300) + ")";
                sb.Append("The plug-in's own check says: ").Append(verdict).Append(". ");
            }
            sb.Append("Look at my model with get_context, list_objects or get_viewport_image before answering. ");
            sb.Append("To read or re-check my step yourself, use run_command with _-LearnRhino9Tutor status or _-LearnRhino9Tutor check. ");
            sb.Append("The panel ticks my step off by itself once it's done, so don't ask me to run tutor commands.");
            // Strip quotes so the text survives being wrapped in quotes on the command line below.
            return Clean(sb.ToString());
        }

        /// <summary>
        /// A null value becomes "". Longer text is cut to max characters, trimmed at its end, and
        /// given "...". A 1300-character question keeps its first 1200.
        /// </summary>
        static string Limit(string s, int max) => string.IsNullOrEmpty(s) || s.Length <= max ? (s ?? "") : s.Substring(0, max).TrimEnd() + "...";

        // A quote or a stray line break in the text would end the command early or split it into two commands.
        public static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (c == '"') sb.Append('\'');
                else if (c == '\r' || c == '\n' || c == '\t') sb.Append(' ');
                else if (!char.IsControl(c)) sb.Append(c);
            }
            string t = sb.ToString();
            while (t.Contains("  ")) t = t.Replace("  ", " ");
            t = t.Trim();
            return t.Length > 3500 ? t.Substring(0, 3500) : t;
        }

        // Returns true when a question was sent. done() fires with the outcome once the AI panel has acted, or done(false, reason) if it failed; out message is for the tutor panel to show.
        public static bool Ask(TutorSession s, string question, bool review, Action<bool, string> done, Action<AiReply> reply, out string message)
        {
            string prompt = BuildPrompt(s, question, review);
            string agent = AgentCommand(s.Progress.Agent);
            // With no usable agent command, nothing is sent and false is returned. The prompt is
            // copied to the clipboard only if the AI panel is present.
            if (agent == null)
            {
                // No agent command can take the question, so it goes to the clipboard for pasting into the panel.
                if (!AiPanelInstalled()) { message = "Rhino's AI panel isn't available in this Rhino. Use Copy prompt and paste it into Claude instead."; return false; }
                message = ToClipboard(prompt) ? "The question is on your clipboard. Paste it into the AI panel's box." : "Press Copy prompt and paste it into the AI panel.";
                ShowAiPanel();
                return false;
            }
            if (Rhino.Commands.Command.InCommand()) { message = "Finish or cancel the current command first (Esc), then ask again."; return false; }

            // The command runs when Rhino is next idle, not from the button's own click.
            var script = "_" + agent + " \"" + prompt + "\"";
            WhenIdle.Run(() =>
            {
                // Stays null if no end event for the agent command arrives while the script runs.
                // Null then counts as not taken.
                bool? took = null;
                EventHandler<CommandEventArgs> onEnd = (o, e) =>
                {
                    // Other commands can end while the script runs, so only the agent command's
                    // end is recorded.
                    if (!string.Equals(e.CommandEnglishName, agent, StringComparison.OrdinalIgnoreCase)) return;
                    took = e.CommandResult == Rhino.Commands.Result.Success;
                };
                // The history before and after is compared, so only text written by this run is
                // searched for refusals.
                var before = History();
                // The watch compares turn start times and lifecycle notes against this time.
                var asked = DateTimeOffset.UtcNow;
                // The handler is attached only for the duration of RunScript and is always
                // removed, even if RunScript throws.
                Rhino.Commands.Command.EndCommand += onEnd;
                try { RhinoApp.RunScript(script, false); }
                catch { took = false; }
                finally { Rhino.Commands.Command.EndCommand -= onEnd; }

                var said = Added(before, History());
                // The first entry of Refusals, in list order, found in the new history text.
                var refusal = Refusals.FirstOrDefault(r => said.IndexOf(r, StringComparison.OrdinalIgnoreCase) >= 0);
                // Success needs both a successful end for the agent command and no refusal text.
                if (took == true && refusal == null)
                {
                    // The watch reads the agent's turn, so the answer appears in the tutor panel.
                    // Where its API can't be found it's null, and the question has already gone to the agent: open its panel rather than pretending it's lost.
                    if ((reply != null ? AiReplyWatch.Start(RhinoDoc.ActiveDoc, asked, reply) : null) != null) { done?.Invoke(true, ""); return; }
                    ShowAiPanel();
                    done?.Invoke(true, "Sent to " + agent + " in Rhino's AI panel."); return;
                }

                // Put the question on the clipboard as a fallback regardless, so nothing the learner wrote is lost.
                bool onClipboard = ToClipboard(prompt);
                // The explanation depends on the refusal: a turn already running, no agent set up,
                // Rhino 8 on Mac, or otherwise general setup advice.
                string why = refusal != null && refusal.StartsWith("a turn", StringComparison.Ordinal) ? " The agent is still answering the last question: wait for it, or press Stop in the AI panel."
                          : refusal != null && refusal.StartsWith("No agent", StringComparison.Ordinal) ? " No agent is set up yet: open the AI panel's settings and sign in to one."
                          : RhinoApp.Version.Major == 8 && Eto.Platform.Instance.IsMac ? " Rhino 8 for Mac can't pass text to it from a plug-in."
                          : " Check that Rhino's options allow internet access and that an agent is set up in the AI panel.";
                var msg = (onClipboard ? "The AI panel didn't take the question, so it's on your clipboard. Paste it into the AI panel's box."
                                       : "The AI panel didn't take the question. Press Copy prompt and paste it into the AI panel.") + why;
                RhinoApp.WriteLine("LEARN RHINO 9: " + msg);
                done?.Invoke(false, msg);
            });
            message = "Sending to " + agent + "...";
            return true;
        }

        /// <summary>
        /// Errors while opening the panel are ignored.
        /// </summary>
        internal static void ShowAiPanel() { try { Panels.OpenPanel(RhinoAiPanelId, true); } catch { } }

        /// <summary>
        /// Returns false if setting the clipboard text throws, so callers can tell the learner to
        /// use Copy prompt instead.
        /// </summary>
        static bool ToClipboard(string text) { try { new Eto.Forms.Clipboard().Text = text ?? ""; return true; } catch { return false; } }

        static string History() { try { return RhinoApp.CommandHistoryWindowText ?? ""; } catch { return ""; } }
        // What the command history gained since before; if the history was trimmed, only its last 800 characters.
        static string Added(string before, string after)
        {
            // When the new history still begins with the old text, only the tail is returned: "A"
            // then "AB" gives "B". Otherwise only the last 800 characters are searched.
            if (after.Length >= before.Length && after.StartsWith(before, StringComparison.Ordinal)) return after.Substring(before.Length);
            return after.Length <= 800 ? after : after.Substring(after.Length - 800);
        }

    }

    // Runs an action once, the next time Rhino is idle. The handler added to Idle removes itself first.
    internal static class WhenIdle
    {
        /// <summary>
        /// Removing the handler before calling the action makes it run only once, even if the
        /// action throws or brings on another idle event. Exceptions are swallowed.
        /// </summary>
        public static void Run(Action action)
        {
            EventHandler once = null;
            once = (sender, e) => { RhinoApp.Idle -= once; try { action(); } catch { } };
            RhinoApp.Idle += once;
        }
    }
}
