// Stands in for Rhino: its screen, in text, for the open plug-in panel. Main hands it the lines that
// start with '!': print the panel's visible controls, click a button or link, pick a drop-down item,
// tick a check box, type into a text box.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Eto.Forms;
using Rhino.UI;

namespace Rhino
{
  internal static class PanelScreen
  {
    internal const string Usage =
      "Screen actions on the open panel:\n" +
      "  !  or  !show          print its visible controls: labels, [button], <link>, [x] check box, {text box},\n" +
      "                        drop-down N with its items (* = selected), (drawing)\n" +
      "  !click <text>         click the first enabled button or link with that text (exact, else starting so)\n" +
      "  !pick <N> <item>      pick an item of drop-down N (as numbered by !show): its text (exact, starting so,\n" +
      "                        or containing it), else its number\n" +
      "  !pick <item>          pick the first item with that text in any drop-down\n" +
      "  !tick <text>          tick or untick the check box with that text\n" +
      "  !type [N] <text>      type into text box N as numbered by !show (its whole text); the first without N\n" +
      "  !help                 this list\n";

    // Carries out one '!' line on the open panel (or the given one) and returns what it prints.
    internal static string Act(string line) => Act(line, Panels.OpenPluginPanel() as Control);

    internal static string Act(string line, Control panel)
    {
      line = line.Trim().Substring(1).Trim();
      int sp = line.IndexOf(' ');
      string verb = (sp < 0 ? line : line.Substring(0, sp)).ToLowerInvariant();
      string arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();
      if (verb == "help") return Usage;
      if (panel == null) return "No panel is open.\n";
      HeadlessEto.Load(panel);
      var shown = Walk(panel, 0).ToList();
      switch (verb)
      {
        case "": case "show": return Show(shown);
        case "click":
          var target = Find(shown.Select(s => s.Control).Where(c => (c is Button || c is LinkButton) && c.Enabled), c => ((TextControl)c).Text, arg);
          if (target == null) return "No enabled button or link \"" + arg + "\" is showing.\n";
          HeadlessEto.Click(target);
          return "";
        case "tick":
          var box = (CheckBox)Find(shown.Select(s => s.Control).Where(c => c is CheckBox && c.Enabled), c => ((CheckBox)c).Text, arg);
          if (box == null) return "No check box \"" + arg + "\" is showing.\n";
          box.Checked = box.Checked != true;
          return "";
        case "type":
          var boxes = shown.Select(s => s.Control).OfType<TextBox>().ToList();
          int at = arg.IndexOf(' ');
          if (at > 0 && int.TryParse(arg.Substring(0, at), out int n) && n >= 1 && n <= boxes.Count) { boxes = boxes.Skip(n - 1).ToList(); arg = arg.Substring(at + 1).Trim(); }
          var text = boxes.FirstOrDefault(t => t.Enabled && !t.ReadOnly);
          if (text == null) return "No text box is showing.\n";
          text.Text = arg;
          return "";
        case "pick": return Pick(shown.Select(s => s.Control).OfType<DropDown>().ToList(), arg);
      }
      return Usage;
    }

    // The visible controls in order, each with its depth: a container of two or more visible
    // controls puts them one level deeper.
    static IEnumerable<(Control Control, int Depth)> Walk(Control c, int depth)
    {
      if (c == null || !c.Visible) yield break;
      yield return (c, depth);
      if (!(c is Container k)) yield break;
      var kids = (c is Expander ex && !ex.Expanded ? new[] { ex.Header } : k.Controls).Where(x => x != null && x.Visible).ToList();
      foreach (var kid in kids)
        foreach (var x in Walk(kid, kids.Count > 1 ? depth + 1 : depth)) yield return x;
    }

    static string Show(List<(Control Control, int Depth)> shown)
    {
      var sb = new StringBuilder();
      int drops = 0, boxes = 0, top = shown.Where(s => !(s.Control is Container) || s.Control is Drawable).Select(s => s.Depth).DefaultIfEmpty().Min();
      foreach (var (c, depth) in shown)
      {
        string pad = new string(' ', Math.Max(0, depth - top) * 2);
        string line = null;
        switch (c)
        {
          case Label l: line = l.Text; break;
          case Button b: line = "[" + b.Text + "]"; break;
          case LinkButton l: line = "<" + l.Text + ">"; break;
          case CheckBox x: line = (x.Checked == true ? "[x] " : "[ ] ") + x.Text; break;
          case TextBox t: line = "text box " + (++boxes) + ": {" + t.Text + "}" + (t.Text.Length == 0 && t.PlaceholderText.Length > 0 ? "  " + t.PlaceholderText : ""); break;
          case TextArea t: line = "{" + t.Text + "}"; break;
          case ImageView _: line = "(picture)"; break;
          case DropDown d:
            var items = Items(d);
            line = "drop-down " + (++drops) + ": " + (d.SelectedIndex >= 0 && d.SelectedIndex < items.Count ? items[d.SelectedIndex] : "(none)");
            for (int i = 0; i < items.Count; i++)
              line += "\n  " + (i == d.SelectedIndex ? "* " : "- ") + items[i];
            break;
          case Drawable d:
            // A drawing that keeps text (a public Text property) shows it.
            line = "(drawing)" + (d.GetType().GetProperty("Text")?.GetValue(d) is string s && s.Length > 0 ? " " + s : "");
            break;
        }
        if (string.IsNullOrEmpty(line)) continue;
        if (!c.Enabled) line += "  (disabled)";
        sb.Append(pad).Append(line.Replace("\r", "").Replace("\n", "\n" + pad + "  ")).Append('\n');
      }
      return sb.ToString();
    }

    static List<string> Items(DropDown d) =>
      (d.DataStore ?? Enumerable.Empty<object>()).Select(o => d.ItemTextBinding?.GetValue(o) ?? o?.ToString() ?? "").ToList();

    // The first control whose text is the given one (any case), else the first starting with it.
    static Control Find(IEnumerable<Control> controls, Func<Control, string> text, string want)
    {
      var list = controls.ToList();
      return list.FirstOrDefault(c => string.Equals(text(c), want, StringComparison.OrdinalIgnoreCase))
          ?? (want.Length > 0 ? list.FirstOrDefault(c => (text(c) ?? "").StartsWith(want, StringComparison.OrdinalIgnoreCase)) : null);
    }

    static string Pick(List<DropDown> drops, string arg)
    {
      int sp = arg.IndexOf(' ');
      var search = drops;
      string want = arg;
      if (sp > 0 && int.TryParse(arg.Substring(0, sp), out int n) && n >= 1 && n <= drops.Count)
      {
        search = new List<DropDown> { drops[n - 1] };
        want = arg.Substring(sp + 1).Trim();
      }
      if (want.Length == 0) return Usage;
      // Exact text first, then text starting with it, then text containing it; a number last.
      var tests = new Func<string, bool>[]
      {
        s => s.Equals(want, StringComparison.OrdinalIgnoreCase),
        s => s.StartsWith(want, StringComparison.OrdinalIgnoreCase),
        s => s.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0,
      };
      foreach (var test in tests)
        foreach (var d in search)
        {
          int i = Items(d).FindIndex(s => test(s));
          if (i >= 0) { d.SelectedIndex = i; return ""; }
        }
      if (search.Count == 1 && int.TryParse(want, out int k) && k >= 1 && k <= Items(search[0]).Count)
      {
        search[0].SelectedIndex = k - 1;
        return "";
      }
      return "No drop-down item \"" + want + "\" is showing.\n";
    }
  }
}
