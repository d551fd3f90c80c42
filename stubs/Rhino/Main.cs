// Stands in for Rhino: Main, the short example that does Rhino's part. It sets the headless Eto
// platform, makes a document active, loads Rhino's own plug-ins and commands and then the plug-in
// named on the command line, and runs standard input as Rhino's command line, pumping Idle, UI
// timers and queued actions about ten times a second while it waits. A line starting with '!' is
// an action on the open panel's screen (see PanelScreen).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Rhino.Commands;
using Rhino.PlugIns;
using Rhino.UI;

namespace Rhino
{
  internal static class Host
  {
    static readonly BlockingCollection<string> Lines = new BlockingCollection<string>();

    internal static int Main(string[] args)
    {
      new Thread(() =>
      {
        string line;
        while ((line = Console.In.ReadLine()) != null) Lines.Add(line);
        Lines.CompleteAdding();
      }) { IsBackground = true }.Start();
      RhinoApp.InputReader = new LineReader();
      Start(args.Length > 0 ? Assembly.LoadFrom(Path.GetFullPath(args[0])) : null);
      string next;
      while ((next = NextLine()) != null && !IsExit(next)) Run(next);
      PumpFor(0.5);
      return 0;
    }

    // The headless platform and an Eto Application, an active document, then every plug-in and
    // command: Rhino's own (this assembly) first, then the given plug-in assembly's.
    internal static void Start(Assembly plugInAssembly)
    {
      HeadlessEto.Init();
      RhinoDoc.Create();
      Load(typeof(Host).Assembly);
      if (plugInAssembly != null && plugInAssembly != typeof(Host).Assembly) Load(plugInAssembly);
    }

    static void Load(Assembly assembly)
    {
      Type[] types;
      try { types = assembly.GetTypes(); }
      catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
      var plugIns = types.Where(t => t.IsSubclassOf(typeof(PlugIn))).Select(Create).OfType<PlugIn>().ToList();
      foreach (var t in types.Where(t => t.IsSubclassOf(typeof(Command)))) Create(t);
      foreach (var p in plugIns)
      {
        string error = "";
        try
        {
          if (p.CallOnLoad(ref error) != LoadReturnCode.Success)
            Console.WriteLine(error.Length > 0 ? error : p.GetType().Name + " did not load.");
        }
        catch (Exception ex) { Console.WriteLine(p.GetType().Name + " did not load: " + ex.Message); }
      }
    }

    static object Create(Type t)
    {
      if (t.IsAbstract || t.GetConstructor(Type.EmptyTypes) == null) return null;
      try { return Activator.CreateInstance(t); }
      catch (Exception ex) { Console.WriteLine(t.Name + " could not be created: " + (ex.InnerException ?? ex).Message); return null; }
    }

    // One line as Rhino's command line takes it; '!' lines act on the panel's screen.
    internal static void Run(string line)
    {
      try
      {
        if (line.TrimStart().StartsWith("!")) Console.Write(PanelScreen.Act(line));
        else if (line.Trim().Length > 0) RhinoApp.RunScript(line, true);
      }
      catch (Exception ex) { Console.WriteLine("Error: " + ex.Message); }
    }

    static bool IsExit(string line) => line.Trim().TrimStart('_', '-', '\'').Equals("Exit", StringComparison.OrdinalIgnoreCase);

    // The next input line, pumping the loop while none has come; null at the end of input.
    static string NextLine()
    {
      while (true)
      {
        HeadlessEto.Pump();
        if (Lines.TryTake(out var line, 100)) return line;
        if (Lines.IsCompleted) return null;
      }
    }

    internal static void PumpFor(double seconds)
    {
      var end = DateTime.Now.AddSeconds(seconds);
      do { HeadlessEto.Pump(); Thread.Sleep(20); } while (DateTime.Now < end);
    }

    // What a command's prompt reads when its line ran out: the next input line.
    sealed class LineReader : TextReader
    {
      public override string ReadLine() => NextLine();
    }
  }
}
