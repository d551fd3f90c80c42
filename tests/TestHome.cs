using System;
using System.IO;
using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// The plug-in keeps its files under the local application data folder: the tests point it at a
// temporary one, so the user's own progress is never read or written.
static class TestHome
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "lr9-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", Root);
    }
}

// The stand-in Rhino started once for the whole run, as its Main does: the plug-in is loaded, its
// panel registered and its commands in the registry.
static class TestRhino
{
    static bool _started;

    public static void Start()
    {
        if (_started) return;
        _started = true;
        Rhino.RhinoApp.InputReader = new StringReader("");
        Rhino.Host.Start(typeof(LearnRhino9.LearnRhino9PlugIn).Assembly);
    }

    // Runs command lines as the command line does and returns what they printed.
    public static string Run(params string[] lines)
    {
        Start();
        int from = Rhino.RhinoApp.CommandHistoryWindowText.Length;
        foreach (var line in lines) Rhino.Host.Run(line);
        return Rhino.RhinoApp.CommandHistoryWindowText.Substring(from);
    }
}
