// Stands in for Rhino's AI panel and its agent (an outside AI service): the panel's runner for each document and
// the conversation it keeps. The agent's plain stand-in answers from the prompt it was given, over a few polls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Rhino.DocObjects;

namespace Rhino.AI
{
  internal static class AgentHost
  {
    static readonly ConditionalWeakTable<RhinoDoc, AgentRunner> Runners = new ConditionalWeakTable<RhinoDoc, AgentRunner>();

    // The runner the AI panel has for this document, once an agent has been asked there.
    public static bool TryFindActive(RhinoDoc doc, out object runner)
    {
      runner = null;
      if (doc == null || !Runners.TryGetValue(doc, out var r)) return false;
      runner = r;
      return true;
    }

    internal static AgentRunner RunnerFor(RhinoDoc doc, string agent) => Runners.GetValue(doc, d => new AgentRunner(agent));
  }

  internal sealed class AgentRunner
  {
    internal AgentRunner(string name) { Name = name; Conversation.Log("session started"); }
    public string Name { get; }
    public AgentConversation Conversation { get; } = new AgentConversation();

    internal void Ask(RhinoDoc doc, string prompt) => Conversation.Add(new AgentTurn(prompt, AgentStandIn.Answer(doc, prompt)));

    public void Cancel()
    {
      var turn = Conversation.Turns.LastOrDefault();
      if (turn != null && !turn.Completed) { turn.Cancel(); Conversation.Log("turn cancelled"); }
    }
  }

  internal sealed class AgentConversation
  {
    readonly List<AgentTurn> _turns = new List<AgentTurn>();
    readonly List<LifecycleEntry> _lifecycle = new List<LifecycleEntry>();
    public IReadOnlyList<AgentTurn> Turns => _turns.ToArray();
    public IReadOnlyList<LifecycleEntry> Lifecycle => _lifecycle.ToArray();
    internal void Add(AgentTurn turn) => _turns.Add(turn);
    internal void Log(string text) => _lifecycle.Add(new LifecycleEntry(DateTimeOffset.UtcNow, text));

    // The plain agent never stops to ask the user anything.
    public bool TryGetPendingQuestions(out IReadOnlyList<string> questions) { questions = Array.Empty<string>(); return false; }
  }

  internal sealed class LifecycleEntry
  {
    internal LifecycleEntry(DateTimeOffset at, string text) { At = at; Text = text; }
    public DateTimeOffset At { get; }
    public string Text { get; }
  }

  internal enum AgentEventKind { ToolUse, AssistantText }

  internal sealed class AgentEvent
  {
    internal AgentEvent(AgentEventKind kind, string text, bool done) { Kind = kind; Text = text; Done = done; }
    public AgentEventKind Kind { get; }
    public string Text { get; }
    public bool Done { get; }
  }

  // One prompt and its answer, arriving as time passes: the tool call starts at 0.3 s and runs until 1.2 s (so a
  // watch polling twice a second sees it), then a text chunk every 0.3 s; complete 0.3 s after the last, or on Cancel.
  internal sealed class AgentTurn
  {
    readonly string _tool;
    readonly string[] _chunks;
    double _frozenAt = -1;

    internal AgentTurn(string prompt, (string Tool, string[] Chunks) answer)
    { Prompt = prompt; StartedAt = DateTimeOffset.UtcNow; _tool = answer.Tool; _chunks = answer.Chunks; }

    public string Prompt { get; }
    public DateTimeOffset StartedAt { get; }
    double Elapsed => _frozenAt >= 0 ? _frozenAt : (DateTimeOffset.UtcNow - StartedAt).TotalSeconds;
    double EndsAt => 1.5 + 0.3 * _chunks.Length;
    public bool Completed => _frozenAt >= 0 || Elapsed >= EndsAt;

    public IReadOnlyList<AgentEvent> Events
    {
      get
      {
        double t = Elapsed;
        var events = new List<AgentEvent>();
        if (t >= 0.3) events.Add(new AgentEvent(AgentEventKind.ToolUse, _tool, t >= 1.2));
        for (int i = 0; i < _chunks.Length && t >= 1.5 + 0.3 * i; i++) events.Add(new AgentEvent(AgentEventKind.AssistantText, _chunks[i], true));
        return events;
      }
    }

    internal void Cancel() => _frozenAt = Elapsed;
  }

  // The agent itself is an outside AI service; its plain stand-in looks at the model and answers from the prompt.
  internal static class AgentStandIn
  {
    const string QuestionMark = "My question: ";

    internal static (string Tool, string[] Chunks) Answer(RhinoDoc doc, string prompt)
    {
      string asked = prompt.StartsWith("[", StringComparison.Ordinal) && prompt.IndexOf(']') > 0 ? prompt.Substring(prompt.IndexOf(']') + 1).Trim() : prompt;
      int q = asked.IndexOf(QuestionMark, StringComparison.Ordinal);
      if (q >= 0)
      {
        asked = asked.Substring(q + QuestionMark.Length);
        foreach (var end in new[] { " Where I am:", " Look at my model" })
        { int e = asked.IndexOf(end, StringComparison.Ordinal); if (e >= 0) asked = asked.Substring(0, e); }
      }
      if (asked.Length > 200) asked = asked.Substring(0, 200).TrimEnd() + "...";
      return ("rhino__get_context", new[] { "You asked: \"" + asked.Trim() + "\" ", Looked(doc) });
    }

    static string Looked(RhinoDoc doc)
    {
      int count = 0, selected = 0; string layer = "";
      try
      {
        count = doc?.Objects?.GetObjectList(new ObjectEnumeratorSettings { NormalObjects = true, LockedObjects = true, HiddenObjects = true })?.Count() ?? 0;
        selected = doc?.Objects?.GetSelectedObjects(false, false)?.Count() ?? 0;
        int current = doc?.Layers?.CurrentLayerIndex ?? -1;
        if (current >= 0 && current < doc.Layers.Count) layer = doc.Layers[current]?.FullPath ?? "";
      }
      catch { }
      return "I looked at your model: " + count + (count == 1 ? " object" : " objects") + ", " + selected + " selected"
        + (layer.Length > 0 ? ", current layer " + layer : "") + ". This is the stand-in for the AI agent, so that is all it can tell you here.";
    }
  }
}
