using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace LearnRhino9;

/// <summary>
/// What has been ticked off, on this machine, in the progress file.
///
/// The file is rewritten as one thing or not at all (write to a sibling temp file, then <c>File.Move</c>
/// with overwrite). It holds lesson ids, the current step, settings, points, records, bonuses, badges and
/// day totals only.
/// </summary>
sealed class Progress
{
    /// <summary>
    /// Lenient reading: trailing commas and comments are tolerated, so a file edited by hand still loads.
    /// </summary>
    private static readonly JsonDocumentOptions Lenient = new()
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip,
    };
    public readonly HashSet<string> Done = new(StringComparer.OrdinalIgnoreCase);
    public readonly HashSet<string> Skipped = new(StringComparer.OrdinalIgnoreCase);
    public string LessonId = "";
    public int StepIndex;
    public bool AutoAdvance = true;
    public string Agent = "auto";
    public bool PanelPlaced;
    public string Field = "all";

    /// <summary>Points per day the student is aiming for.</summary>
    public int DailyGoal = Game.DefaultDailyGoal;

    /// <summary>On (default) — Ticks is a game; off — it is the plain checklist.</summary>
    public bool GameOn = true;

    /// <summary>The day-run length the person asked for, remembered across restarts.</summary>
    public int StreakTarget;

    /// <summary>Points earned per day, keyed by day. Only the latest 60 days are written.</summary>
    public readonly Dictionary<string, int> DayPoints = new(StringComparer.Ordinal);

    /// <summary>Badges already earned, by name; a merge keeps the earlier value.</summary>
    public readonly Dictionary<string, string> Badges = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Every bonus already paid, by key; a merge keeps the larger value.</summary>
    public readonly Dictionary<string, int> Bonus = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Held while the disk file is unread mid-session — a save then must not rebuild from empty.</summary>
    private bool _unread;

    /// <summary>Read the whole file, tolerating ~240 ms of another writer holding it (four retries).</summary>
    private static string ReadFileWithRetry()
    {
        // Five attempts in all: the first four IOExceptions sleep 60 ms each, the fifth is
        // rethrown to the caller.
        for (var attempt = 0; ; attempt++)
        {
            try { return File.ReadAllText(Paths.ProgressFile, Encoding.UTF8); }
            catch (IOException) when (attempt < 4) { System.Threading.Thread.Sleep(60); }
        }
    }
    public readonly Dictionary<string, int> Score = new(StringComparer.OrdinalIgnoreCase);
    public readonly HashSet<string> Hinted = new(StringComparer.OrdinalIgnoreCase);
    public readonly HashSet<string> Missed = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, int> Best = new(StringComparer.OrdinalIgnoreCase);  // per-lesson record, lowest kept
    public readonly SortedSet<string> Days = new(StringComparer.Ordinal);   // days on record
    public long ResetAt;       // when the file was last cleared — a newer one on disk clears this copy on merge

    /// <summary>
    /// Set when the file could not be parsed: the ticks start again from the empty set and a copy of the
    /// old file is kept, so a banner says so rather than leaving it mysterious.
    /// </summary>
    public string LoadProblem;

    public void ClearAll()
    {
        Done.Clear(); Skipped.Clear(); Score.Clear(); Hinted.Clear(); Missed.Clear();
        Best.Clear(); Days.Clear(); DayPoints.Clear(); Badges.Clear(); Bonus.Clear();
    }

    /// <summary>
    /// A missing file gives the defaults; a locked file gives defaults marked unread; a corrupt
    /// file gives defaults with LoadProblem set and a copy kept.
    /// </summary>
    public static Progress Load()
    {
        var p = new Progress();
        if (!File.Exists(Paths.ProgressFile)) return p;
        string text;
        try { text = ReadFileWithRetry(); }
        catch (Exception)
        {
            // Held by another writer too long: leave the disk alone until the next save can merge it.
            p._unread = true;
            return p;
        }
        try
        {
            using var doc = JsonDocument.Parse(text, Lenient);
            var root = doc.RootElement;

            // ResetAt is read first so a later merge can tell whether the disk was cleared after
            // this copy.
            p.ResetAt = J.Long(root, "resetAt", 0L);
            foreach (var id in J.StrList(root, "done")) p.Done.Add(id);
            foreach (var id in J.StrList(root, "skipped")) p.Skipped.Add(id);
            p.LessonId = J.Str(root, "lesson", "");
            // A negative step on disk is clamped to zero.
            p.StepIndex = Math.Max(0, J.Int(root, "step", 0));
            p.AutoAdvance = J.Bool(root, "autoAdvance", true);
            p.Agent = J.Str(root, "agent", "auto");
            p.PanelPlaced = J.Bool(root, "panelPlaced", false);
            p.Field = J.Str(root, "field", "all");
            // Goal and target pass through the Game checks on both read and write, so a
            // hand-edited value never survives out of range.
            p.DailyGoal = Game.ValidGoal(J.Int(root, "dailyGoal", Game.DefaultDailyGoal));
            p.GameOn = J.Bool(root, "game", true);
            p.StreakTarget = Game.ValidTarget(J.Int(root, "streakTarget", 0));

            // merge is false here because the sets start empty, so every value read is taken as
            // is.
            ReadGame(root, p, false);
        }
        catch (Exception ex)
        {
            // Keep the unreadable file beside the new one, so nothing is lost when the next save rewrites it.
            var copy = Path.Combine(Paths.Root, "progress-unreadable-"
                + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".json");
            try { File.Copy(Paths.ProgressFile, copy, true); }
            catch { copy = null; }
            // LoadProblem also stops merge-on-write in Save, so the unreadable file is overwritten
            // rather than merged.
            p.LoadProblem = "Your progress file couldn't be read (" + ex.Message + "), so the ticks start again."
                + (copy != null ? " The old file is kept as " + copy + "." : "");
        }
        return p;
    }

    public void Save(bool merge = true)
    {
        try
        {
            Directory.CreateDirectory(Paths.Root);
            // Never build a file from an unreadable state: that would write an empty set over what is on
            // disk. While the file stays unread the disk keeps its bytes.
            if (_unread)
            {
                // If the disk still cannot be read, nothing is written and _unread stays set for
                // the next save.
                if (!MergeFromDisk()) return;
                _unread = false;
            }
            // Merge-on-write: another Rhino's window may be ahead of this session's copy, and its ticks
            // must not be overwritten.
            else if (merge && LoadProblem == null) MergeFromDisk();
            using (var ms = new MemoryStream())
            {
                using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
                {
                    w.WriteStartObject();
                    w.WriteNumber("resetAt", ResetAt);
                    w.WriteString("lesson", LessonId ?? "");
                    w.WriteNumber("step", StepIndex);
                    w.WriteBoolean("autoAdvance", AutoAdvance);
                    w.WriteString("agent", Agent ?? "auto");
                    w.WriteBoolean("panelPlaced", PanelPlaced);
                    w.WriteString("field", string.IsNullOrEmpty(Field) ? "all" : Field);
                    w.WriteNumber("dailyGoal", Game.ValidGoal(DailyGoal));
                    w.WriteBoolean("game", GameOn);
                    w.WriteNumber("streakTarget", Game.ValidTarget(StreakTarget));
                    w.WriteStartArray("done");
                    // Sorted output keeps the file stable between saves, so unchanged progress
                    // writes identical bytes.
                    foreach (var id in Done.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)) w.WriteStringValue(id);
                    w.WriteEndArray();
                    w.WriteStartArray("skipped");
                    foreach (var id in Skipped.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)) w.WriteStringValue(id);
                    w.WriteEndArray();
                    WriteGame(w);
                    w.WriteEndObject();
                }
                // Atomic: build the whole file in memory, write a sibling temp, then move it onto the
                // real path, so an aborted write never leaves a half-written file.
                var tmp = Paths.ProgressFile + "." + Environment.ProcessId + ".tmp";
                File.WriteAllBytes(tmp, ms.ToArray());
                File.Move(tmp, Paths.ProgressFile, overwrite: true);
            }
        }
        catch { }
    }

    /// <summary>
    /// Reads the game part of a file into <paramref name="p"/>, keeping the better of what it holds and
    /// what is read: the higher score, day total and bonus, the lower positive best, the earlier badge value.
    /// </summary>
    private static void ReadGame(JsonElement root, Progress p, bool merge)
    {
        void ReadNumbers(string key, Action<string, int> take)
        {
            if (!J.TryProp(root, key, out var obj) || obj.ValueKind != JsonValueKind.Object) return;
            foreach (var prop in obj.EnumerateObject())
                if (prop.Value.ValueKind == JsonValueKind.Number && prop.Value.TryGetInt32(out var v))
                    take(prop.Name, v);
        }
        // Score, day totals and bonuses only grow, so taking the larger of two copies never loses
        // points.
        static void KeepMax(Dictionary<string, int> into, string key, int v) =>
            into[key] = into.TryGetValue(key, out var cur) ? Math.Max(cur, v) : v;

        ReadNumbers("score", (k, v) => KeepMax(p.Score, k, v));
        foreach (var id in J.StrList(root, "hinted")) p.Hinted.Add(id);
        foreach (var id in J.StrList(root, "missed")) p.Missed.Add(id);
        ReadNumbers("best", (k, v) =>
        {
            // Zero and negative records are dropped; a record of 0 would otherwise beat every real
            // one.
            if (v > 0) p.Best[k] = p.Best.TryGetValue(k, out var cur) ? Math.Min(cur, v) : v;
        });
        foreach (var day in J.StrList(root, "days")) p.Days.Add(day);
        ReadNumbers("dayPoints", (k, v) => KeepMax(p.DayPoints, k, v));
        ReadNumbers("bonus", (k, v) => KeepMax(p.Bonus, k, v));
        if (J.TryProp(root, "badges", out var badges) && badges.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in badges.EnumerateObject())
            {
                var value = prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString() : "";
                // A non-string badge value reads as the empty string, which sorts before every
                // other value and so wins a merge.
                if (!p.Badges.TryGetValue(prop.Name, out var cur) || string.CompareOrdinal(value, cur) < 0)
                    p.Badges[prop.Name] = value;
            }
        }
    }

    private void WriteGame(Utf8JsonWriter w)
    {
        w.WriteStartObject("score");
        foreach (var e in Score.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase)) w.WriteNumber(e.Key, e.Value);
        w.WriteEndObject();
        w.WriteStartArray("hinted");
        foreach (var id in Hinted.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)) w.WriteStringValue(id);
        w.WriteEndArray();
        w.WriteStartArray("missed");
        foreach (var id in Missed.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)) w.WriteStringValue(id);
        w.WriteEndArray();
        w.WriteStartObject("best");
        foreach (var e in Best.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase)) w.WriteNumber(e.Key, e.Value);
        w.WriteEndObject();
        // Only the latest 400 days and the latest 60 day totals are kept.
        w.WriteStartArray("days");
        // Days is sorted ordinally, so the last 400 are the latest ones only if the day keys sort
        // in date order.
        foreach (var day in Days.Reverse().Take(400).Reverse()) w.WriteStringValue(day);
        w.WriteEndArray();
        w.WriteStartObject("dayPoints");
        // Picks the 60 greatest keys, then writes them back in ascending order.
        var recent = DayPoints.OrderByDescending(x => x.Key, StringComparer.Ordinal).Take(60);
        foreach (var e in recent.OrderBy(x => x.Key, StringComparer.Ordinal)) w.WriteNumber(e.Key, e.Value);
        w.WriteEndObject();
        w.WriteStartObject("bonus");
        foreach (var e in Bonus.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase)) w.WriteNumber(e.Key, e.Value);
        w.WriteEndObject();
        w.WriteStartObject("badges");
        foreach (var e in Badges.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase)) w.WriteString(e.Key, e.Value ?? "");
        w.WriteEndObject();
    }

    /// <summary>
    /// Folds the file on disk into this copy. A newer reset on disk clears this copy first. Returns false
    /// only when the file could not be read; a file that is not valid JSON counts as merged.
    /// </summary>
    private bool MergeFromDisk()
    {
        try
        {
            if (!File.Exists(Paths.ProgressFile)) return true;
            using var doc = JsonDocument.Parse(ReadFileWithRetry(), Lenient);
            var root = doc.RootElement;
            var resetAt = J.Long(root, "resetAt", 0L);
            // Only a strictly newer reset clears this copy; an equal stamp merges as usual.
            if (resetAt > ResetAt)
            {
                ClearAll();
                ResetAt = resetAt;
            }
            foreach (var id in J.StrList(root, "done")) Done.Add(id);
            foreach (var id in J.StrList(root, "skipped"))
                if (!Done.Contains(id)) Skipped.Add(id);
            ReadGame(root, this, true);
            return true;
        }
        catch (JsonException) { return true; }
        catch { return false; }
    }
}
