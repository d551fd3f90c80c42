/*
 * Tests drive the tutor's AI help in two ways. Some go through the open panel's screen and read
 * back what it shows, what the clipboard holds and the prompt the active agent runner last
 * received. The others feed AiReplyWatch small hand-built runner objects and poll it without a
 * timer, checking each reply it reports. The panel tests wait for AiReplyWatch.Current to clear
 * before asserting, so a reply still in flight never bleeds into the next check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using LearnRhino9;
using Rhino;
using Rhino.AI;
using Rhino.Commands;
using Rhino.Input;
using Xunit;

public class AiTutorTests
{
  static TutorSession S => Ui.S;
  /// <summary>
  /// A new Clipboard is read on every use, so each assertion sees the text as it is at that moment.
  /// </summary>
  static string Clip => new Clipboard().Text;

  static void WaitForReply()
  {
    // Gives the reply time to start, then pumps in steps of 0.1 while a watch is current, for at
    // most 60 steps. The test fails if a watch is still running after that.
    Ui.Pump(0.3);
    for (int i = 0; i < 60 && AiReplyWatch.Current != null; i++) Ui.Pump(0.1);
    Assert.Null(AiReplyWatch.Current);
  }

  static string LastPrompt()
  {
    // Fails the test when the document has no active agent runner; the cast assumes the runner is
    // an AgentRunner.
    Assert.True(AgentHost.TryFindActive(Ui.Doc, out var runner));
    return ((AgentRunner)runner).Conversation.Turns.Last().Prompt;
  }

  [Fact]
  public void AskThroughThePanelShowsTheAgentsReply()
  {
    Ui.At("L1-01");
    Ui.Act("!type How do I make a box?", "!click Ask");
    Ui.Pump(0.3);
    // While a reply is pending, the Ask button shows as disabled and a status line starting
    // "Claude is " is shown.
    Assert.Contains("[Ask]  (disabled)", Ui.Show());
    Assert.Contains("Claude is ", Ui.Show());
    WaitForReply();
    var shown = Ui.Show();
    Assert.Contains("You: How do I make a box?", shown);
    // The expected reply repeats the question and reports the model's object count, here 0.
    Assert.Contains("You asked: \"How do I make a box?\" I looked at your model: 0 objects", shown);
    Assert.Contains("<Copy>", shown);
    Assert.StartsWith(AiReplyWatch.PromptTag, LastPrompt());
  }

  [Fact]
  public void StopEndsTheTurnAndSaysStopped()
  {
    Ui.At("L1-01");
    Ui.Act("!type Why?", "!click Ask");
    // Waits long enough for the turn to be under way before Stop is clicked.
    Ui.Pump(0.8);
    Ui.Act("!click Stop");
    WaitForReply();
    var shown = Ui.Show();
    Assert.Contains("Stopped.", shown);
    Assert.DoesNotContain("You asked", shown);
    Assert.Contains("[Ask]", shown);
    // After Stop, no answer text appears and Ask is enabled again.
    Assert.DoesNotContain("[Ask]  (disabled)", shown);
  }

  [Fact]
  public void WithoutAnAgentCommandAskPutsThePromptOnTheClipboard()
  {
    Ui.At("L1-01");
    Ui.Act("!pick AI agent: Codex");
    // Picking an agent is stored in the session's progress.
    Assert.Equal("Codex", S.Progress.Agent);
    Assert.Contains("Ask puts the question on the clipboard", Ui.Show());
    Ui.Act("!type Where is Box?", "!click Ask");
    Ui.Pump(0.3);
    Assert.Contains("The question is on your clipboard.", Ui.Show());
    Assert.StartsWith(AiReplyWatch.PromptTag, Clip);
    Assert.Contains("My question: Where is Box?", Clip);
    // No watch is started, because the question only goes to the clipboard.
    Assert.Null(AiReplyWatch.Current);
  }

  [Fact]
  public void CheckMyModelSendsAReviewAndCountsAsTheHint()
  {
    Ui.At("L1-03");
    Ui.Act("!click Check my model");
    WaitForReply();
    Assert.Contains("You: Check my model", Ui.Show());
    Assert.Contains("Review what I've done for this step", LastPrompt());
    Assert.Contains("Where I am: lesson L1-03", LastPrompt());
    // A model review counts as taking the hint for the current step.
    Assert.Contains(S.Step.Key, S.Progress.Hinted);
  }

  [Fact]
  public void CopyPromptPutsTheQuestionAndStepOnTheClipboard()
  {
    Ui.At("L1-03", 1);
    Ui.Act("!type What radius?", "!click Copy prompt");
    Assert.Contains("Prompt copied.", Ui.Show());
    Assert.Contains("My question: What radius?", Clip);
    // With step index 1, the copied prompt is expected to read "Step 2 of 2".
    Assert.Contains("Step 2 of 2", Clip);
  }

  // An agent whose command takes the prompt and says it can't answer, as Rhino's AI panel does.
  sealed class RefusingAgentCommand : Rhino.Commands.Command
  {
    public override string EnglishName => "RefusingAgent";
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      string prompt = "";
      // Takes the prompt it is given, then writes a refusal line to the command history.
      RhinoGet.GetString("Prompt", false, ref prompt);
      RhinoApp.WriteLine("No agent available for this prompt.");
      return Result.Success;
    }
  }

  [Fact]
  public void AskFallsBackToTheClipboardWhenTheHistoryShowsARefusal()
  {
    Ui.At("L1-01");
    // Creating the command is what makes it available under its English name, as the host's Load
    // does with each Command subclass.
    _ = new RefusingAgentCommand();
    S.SetAgent("RefusingAgent");
    bool? ok = null; string said = null, message;
    // Ask still returns true. The failure arrives later through the first callback, which receives
    // false and a message, once the refusal shows up in the history.
    Assert.True(AiTutor.Ask(S, "Help?", false, (o, m) => { ok = o; said = m; }, r => { }, out message));
    Ui.Pump(0.3);
    Assert.False(ok);
    Assert.Contains("No agent is set up yet", said);
    Assert.Contains("LEARN RHINO 9: The AI panel didn't take the question", RhinoApp.CommandHistoryWindowText);
    Assert.Contains("My question: Help?", Clip);
  }

  // A runner with the members the watch reads, as an agent's API has them.
  sealed class Ev { public object Kind { get; set; } public string Text { get; set; } public bool Done { get; set; } }
  /// <summary>
  /// A turn counts as this tutor's only when its prompt starts with the tag and it began at or
  /// after the send time, so these defaults make a fresh turn count.
  /// </summary>
  sealed class Turn { public string Prompt { get; set; } = AiReplyWatch.PromptTag + " q"; public DateTimeOffset StartedAt { get; set; } = DateTimeOffset.UtcNow; public List<Ev> Events { get; } = new List<Ev>(); public bool Completed { get; set; } }
  sealed class Note { public DateTimeOffset At { get; set; } = DateTimeOffset.UtcNow; public string Text { get; set; } }
  sealed class Conv { public List<Turn> Turns { get; } = new List<Turn>(); public List<Note> Lifecycle { get; } = new List<Note>(); }
  sealed class Runner { public string Name => "claude"; public Conv Conversation { get; } = new Conv(); public bool Cancelled; public void Cancel() => Cancelled = true; }

  static (AiReplyWatch Watch, List<AiReply> Seen) Watch(Runner r, DateTimeOffset? sent = null)
  {
    var seen = new List<AiReply>();
    // With timer false, nothing polls on its own; the test calls Poll. Begin reports once straight
    // away.
    return (AiReplyWatch.Begin(r, r.Conversation, sent ?? DateTimeOffset.UtcNow, seen.Add, timer: false), seen);
  }

  /// <summary>
  /// A finished block of assistant text.
  /// </summary>
  static Ev Text(string t) => new Ev { Kind = "AssistantText", Text = t, Done = true };

  [Fact]
  public void WatchPutsParagraphBreaksBackAroundToolCalls()
  {
    var r = new Runner();
    var turn = new Turn();
    r.Conversation.Turns.Add(turn);
    turn.Events.Add(new Ev { Kind = "ToolUse", Text = "rhino__get_context" });
    var (w, seen) = Watch(r);
    Assert.Equal("Claude is looking at your model...", seen.Last().Activity);
    w.Poll();
    // A Poll that finds nothing new adds no report.
    Assert.Single(seen);
    turn.Events[0].Done = true;
    turn.Events.AddRange(new[] { Text("You have **one** box."), Text(" It is 10 wide."), new Ev { Kind = "ToolUse", Text = "run_command", Done = true }, Text("Now move it.") });
    turn.Completed = true;
    w.Poll();
    Assert.True(seen.Last().Done);
    // Adjacent text events are joined, the ** marks are removed, and a tool call between texts
    // becomes a blank-line paragraph break.
    Assert.Equal("You have one box. It is 10 wide.\n\nNow move it.", seen.Last().Text);
    Assert.Equal("", seen.Last().Problem);
    Assert.True(w.Finished);
  }

  [Fact]
  public void WatchShowsAFailedTurnAsTheProblemNotTheAnswer()
  {
    var r = new Runner();
    var turn = new Turn { Completed = true };
    // A text of the form "<runner name> failed: ..." turns into the Problem and leaves Text empty;
    // the repeated second event does not appear again.
    turn.Events.AddRange(new[] { Text("claude failed: Internet Access is set to do not allow"), Text("Internet Access is set to do not allow") });
    r.Conversation.Turns.Add(turn);
    var reply = Watch(r).Seen.Single();
    Assert.Equal("", reply.Text);
    Assert.Equal("Claude couldn't answer: Internet Access is set to do not allow", reply.Problem);
  }

  [Fact]
  public void WatchAsksToSignInWhenTheAgentIsNotLoggedIn()
  {
    var r = new Runner();
    var turn = new Turn { Completed = true };
    // A Result event saying the agent is not logged in becomes advice to sign in through /login.
    turn.Events.Add(new Ev { Kind = "Result", Text = "claude failed: Not logged in. Please run /login" });
    r.Conversation.Turns.Add(turn);
    Assert.Equal("Claude isn't signed in yet. Open the AI panel, type /login and sign in, then ask again.", Watch(r).Seen.Single().Problem);
  }

  [Fact]
  public void WatchSkipsTurnsOfEarlierQuestionsAndOtherSenders()
  {
    var r = new Runner();
    var old = new Turn { StartedAt = DateTimeOffset.UtcNow.AddMinutes(-1), Completed = true };
    old.Events.Add(Text("old answer"));
    var other = new Turn { Prompt = "draw a box", Completed = true };
    other.Events.Add(Text("someone else's"));
    r.Conversation.Turns.AddRange(new[] { old, other });
    var (w, seen) = Watch(r);
    // The older turn and the untagged one are both skipped, so the watch still waits.
    Assert.False(seen.Last().Done);
    Assert.Equal("Claude is starting...", seen.Last().Activity);
    w.Dispose();
  }

  [Fact]
  public void WatchGivesUpWithANoteOrAfterTheTimeout()
  {
    var r = new Runner();
    // A lifecycle note dated before the send is ignored.
    r.Conversation.Lifecycle.Add(new Note { Text = "session started", At = DateTimeOffset.UtcNow.AddMinutes(-2) });
    // A send 61 seconds old with no turn has passed the timeout.
    var late = Watch(r, DateTimeOffset.UtcNow.AddSeconds(-61)).Seen.Single();
    Assert.True(late.Done);
    Assert.StartsWith("No reply has started.", late.Problem);
    r.Conversation.Lifecycle.Add(new Note { Text = "could not start an MCP server" });
    // A send only 4 seconds old is within time, but the note dated now, after the send, ends the
    // wait and becomes the Problem.
    var noted = Watch(r, DateTimeOffset.UtcNow.AddSeconds(-4)).Seen.Single();
    Assert.True(noted.Done);
    Assert.Equal("could not start an MCP server", noted.Problem);
  }
}
