using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using LearnRhino9;

// The plug-in keeps static state (caches, the session instance), so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Points the plug-in's data folder at a fresh folder before anything reads it,
/// so no test touches the real user profile, and builds sessions from small course packs.</summary>
static class TestHome
{
    static string _dir;

    [ModuleInitializer]
    internal static void Init()
    {
        // Under the test output folder, cleared at each start, so a run never leaves folders behind.
        _dir = Path.Combine(AppContext.BaseDirectory, "test-home");
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        Directory.CreateDirectory(_dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dir);
        if (!Paths.Root.StartsWith(_dir, StringComparison.Ordinal))
            throw new InvalidOperationException("The data folder is not the test folder: " + Paths.Root);
    }

    /// <summary>Empties the data folder, then writes each pack (JSON with ' for ") as Courses/name.</summary>
    public static void Fresh(params (string Name, string Json)[] packs)
    {
        if (Directory.Exists(Paths.Root)) Directory.Delete(Paths.Root, true);
        Directory.CreateDirectory(Paths.CoursesFolder);
        foreach (var (name, json) in packs) File.WriteAllText(Path.Combine(Paths.CoursesFolder, name), Q(json));
    }

    /// <summary>A session (no document, no panel) over the given packs, with progress from an empty folder.</summary>
    public static TutorSession Session(params (string, string)[] packs)
    {
        Fresh(packs);
        var s = (TutorSession)Activator.CreateInstance(typeof(TutorSession), nonPublic: true);
        s.Reload();
        NoPacks();
        return s;
    }

    /// <summary>Takes the packs away again, so the shared session of the job tests never loads them.</summary>
    public static void NoPacks() => Directory.Delete(Paths.CoursesFolder, true);

    public static string Q(string json) => json.Replace('\'', '"');

    public static JsonElement Json(string json) => JsonDocument.Parse(Q(json)).RootElement.Clone();

    public static DateTime Today => DateTime.Now.Date;

    public static string DaysAgo(int n) => Game.Day(Today.AddDays(-n));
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
