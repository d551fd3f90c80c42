// Stands in for Rhino's AI panel and its agent (an outside AI service): the agent's command, which takes a prompt.
using Rhino.Commands;
using Rhino.Input;

namespace Rhino.AI
{
  public sealed class ClaudeCommand : Command
  {
    public override string EnglishName => "Claude";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      string prompt = "";
      var got = RhinoGet.GetString("Prompt", false, ref prompt);
      if (got != Result.Success) return got;
      if (string.IsNullOrWhiteSpace(prompt)) return Result.Nothing;
      AgentHost.RunnerFor(doc, EnglishName).Ask(doc, prompt.Trim());
      RhinoApp.WriteLine(EnglishName + " is answering in the AI panel.");
      return Result.Success;
    }
  }
}
