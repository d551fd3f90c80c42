// Stands in for Rhino (RhinoCommon): the command registry, the command line (RunScript, prompts) and its history.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Rhino.Commands;

namespace Rhino.Commands
{
  public abstract partial class Command
  {
    static readonly List<Command> Registry = new List<Command>();
    static int _running;

    /// <summary>Registers the command, as Rhino does for every command class a plug-in brings.</summary>
    protected Command()
    {
      var type = GetType();
      Id = type.IsDefined(typeof(System.Runtime.InteropServices.GuidAttribute), false) ? type.GUID : Guid.NewGuid();
      Registry.RemoveAll(c => string.Equals(c.EnglishName, EnglishName, StringComparison.OrdinalIgnoreCase));
      Registry.Add(this);
    }

    internal Guid Id { get; }
    public abstract string EnglishName { get; }
    protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
    public static event EventHandler<CommandEventArgs> EndCommand;

    public static bool InCommand() => _running > 0;
    public static bool IsCommand(string name) => Find(name) != null;
    public static string[] GetCommandNames(bool english, bool loaded) => Registry.Select(c => c.EnglishName).ToArray();
    public static Guid LookupCommandId(string name, bool searchForEnglishName) => Find(name)?.Id ?? Guid.Empty;

    internal static Command Find(string name) =>
      Registry.FirstOrDefault(c => string.Equals(c.EnglishName, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Runs the command as the command line does: InCommand is true meanwhile, and EndCommand follows.</summary>
    internal Result Run(RhinoDoc doc, RunMode mode)
    {
      Result result;
      _running++;
      try { result = RunCommand(doc, mode); }
      catch (Exception ex) { RhinoApp.WriteLine("Command " + EnglishName + " failed: " + ex.Message); result = Result.Failure; }
      finally { _running--; }
      EndCommand?.Invoke(this, new CommandEventArgs { CommandEnglishName = EnglishName, CommandResult = result, DocumentRuntimeSerialNumber = doc?.RuntimeSerialNumber ?? 0 });
      return result;
    }
  }

  public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3, UnknownCommand = 4, CancelModelessDialog = 5 }

  public enum RunMode { Interactive = 0, Scripted = 1 }

  public enum Style { None = 0, Hidden = 1, ScriptRunner = 2, Transparent = 4, DoNotRepeat = 8, NotUndoable = 16 }

  public partial class CommandStyleAttribute : Attribute
  {
    public CommandStyleAttribute(Style styles) { }
  }

  public partial class CommandEventArgs : EventArgs
  {
    public string CommandEnglishName { get; internal set; }
    public Result CommandResult { get; internal set; }
    public uint DocumentRuntimeSerialNumber { get; internal set; }
  }
}

namespace Rhino
{
  public static partial class RhinoApp
  {
    static readonly StringBuilder History = new StringBuilder();
    static Queue<string> _tokens = new Queue<string>();

    public static Version Version { get; } = new Version(9, 0);
    public static string CommandHistoryWindowText => History.ToString();

    /// <summary>Where a prompt reads its answer when the script ran out of tokens (Main sets standard input).</summary>
    internal static System.IO.TextReader InputReader { get; set; }

    public static event EventHandler Idle;

    /// <summary>Fires Idle once, as Rhino does when it waits.</summary>
    internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);

    /// <summary>Prints to the console and the command history.</summary>
    public static void WriteLine(string message)
    {
      Console.WriteLine(message);
      History.Append(message).Append('\n');
    }

    /// <summary>
    /// Runs a script as Rhino's command line would: each command name (its _ - ' prefixes dropped) runs with the
    /// tokens after it answering its prompts; tokens it leaves are read as the next command.
    /// </summary>
    public static bool RunScript(string script, bool echo)
    {
      var outer = _tokens;
      _tokens = new Queue<string>(Tokens(script));
      try
      {
        while (_tokens.Count > 0)
        {
          string word = _tokens.Dequeue(), name = word.TrimStart('_', '-', '\'');
          if (name.Length == 0) continue;
          var cmd = Command.Find(name);
          if (cmd == null) { WriteLine("Unknown command: " + name); return false; }
          if (echo) History.Append("Command: ").Append(word).Append('\n');
          var mode = word.Substring(0, word.Length - name.Length).Contains('-') ? Commands.RunMode.Scripted : Commands.RunMode.Interactive;
          cmd.Run(RhinoDoc.ActiveDoc, mode);
        }
        return true;
      }
      finally { _tokens = outer; }
    }

    // Splits on white space; "two words" in double quotes stay one token (without the quotes).
    static List<string> Tokens(string script)
    {
      var list = new List<string>();
      var sb = new StringBuilder();
      bool quoted = false, any = false;
      foreach (char c in (script ?? "") + " ")
      {
        if (c == '"') { quoted = !quoted; any = true; }
        else if (!quoted && char.IsWhiteSpace(c)) { if (any) list.Add(sb.ToString()); sb.Clear(); any = false; }
        else { sb.Append(c); any = true; }
      }
      return list;
    }

    /// <summary>
    /// The answer to a prompt: the next token of the running script, else a line from InputReader (the whole
    /// line, trimmed, surrounding quotes dropped). False means cancel: no reader, or the input ended.
    /// </summary>
    internal static bool ReadAnswer(string prompt, out string answer)
    {
      answer = null;
      if (_tokens.Count > 0) { answer = _tokens.Dequeue(); return true; }
      if (InputReader == null) return false;
      Console.Write(prompt + ": ");
      string line = InputReader.ReadLine();
      if (line == null) return false;
      answer = line.Trim();
      if (answer.Length >= 2 && answer[0] == '"' && answer[answer.Length - 1] == '"') answer = answer.Substring(1, answer.Length - 2);
      return true;
    }
  }
}

namespace Rhino.Input
{
  public partial class RhinoGet
  {
    /// <summary>Asks for a string: Success with the answer, Nothing for an empty answer when allowed, Cancel when input ends.</summary>
    public static Result GetString(string prompt, bool acceptNothing, ref string outputString)
    {
      while (true)
      {
        if (!RhinoApp.ReadAnswer(prompt, out var answer)) return Result.Cancel;
        if (answer.Length == 0) { if (acceptNothing) return Result.Nothing; continue; }
        outputString = answer;
        return Result.Success;
      }
    }
  }

  public enum GetResult { NoResult = 0, Cancel = 1, Nothing = 2, Option = 3, Number = 4, Color = 5, Undo = 6, Miss = 7, Point = 8, Point2d = 9, Line2d = 10, Rectangle2d = 11, Object = 12, String = 13 }
}

namespace Rhino.Input.Custom
{
  public partial class GetString
  {
    string _prompt = "String", _result;

    public GetString() { }
    public void SetCommandPrompt(string prompt) { _prompt = prompt ?? ""; }

    /// <summary>Reads a whole answer, spaces and all.</summary>
    public Rhino.Input.GetResult GetLiteralString()
    {
      if (!RhinoApp.ReadAnswer(_prompt, out var answer)) return Rhino.Input.GetResult.Cancel;
      _result = answer;
      return answer.Length == 0 ? Rhino.Input.GetResult.Nothing : Rhino.Input.GetResult.String;
    }

    public string StringResult() => _result;
  }
}
