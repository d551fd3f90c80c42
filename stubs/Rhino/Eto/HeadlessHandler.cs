// Stands in for Rhino: the handler behind every Eto widget on the headless platform. Rhino supplies
// the Eto platform in real life; here one DispatchProxy per widget keeps what is set on it, answers
// sensible defaults, and raises the events a real platform raises on a change.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Eto;
using Eto.Drawing;
using Eto.Forms;

namespace Rhino.UI
{
  internal class HeadlessHandler : DispatchProxy
  {
    // The clipboard's values are one store, whichever Clipboard object is asked.
    static readonly Dictionary<string, object> ClipboardValues = new Dictionary<string, object>();
    // Shared handlers (Pen, brushes) keep values per Eto object: SetThickness(pen, 2).
    static readonly ConditionalWeakTable<object, Dictionary<string, object>> PerObject = new ConditionalWeakTable<object, Dictionary<string, object>>();

    Type _iface;
    Dictionary<string, object> _values = new Dictionary<string, object>();

    internal static object Create(Type iface)
    {
      var h = (HeadlessHandler)DispatchProxy.Create(iface, typeof(HeadlessHandler));
      h._iface = iface;
      if (iface == typeof(Clipboard.IHandler)) h._values = ClipboardValues;
      return h;
    }

    Widget Widget => _values.TryGetValue("Widget", out var w) ? w as Widget : null;
    bool Is<T>() => typeof(T).IsAssignableFrom(_iface);

    protected override object Invoke(MethodInfo m, object[] a)
    {
      string n = m.Name;
      Type rt = m.ReturnType;
      var ps = m.GetParameters();
      if (n.StartsWith("set_") && a.Length == 1) { Set(n.Substring(4), a[0]); return null; }
      if (n.StartsWith("get_") && a.Length == 0) return Get(n.Substring(4), rt);
      switch (n)
      {
        case "Create": case "CreateControl": case "CreateFromImage": case "CreateFromFiles":
          // Keep the arguments by name (width, height, size, family...); shared handlers return
          // them as the Eto object's control object.
          var args = new Dictionary<string, object>();
          for (int i = 0; i < a.Length; i++)
            if (a[i] != null) args[Cap(ps[i].Name)] = a[i];
          if (a.Length > 0 && a[0] is SystemFont sf && sf == SystemFont.Bold) args["Style"] = FontStyle.Bold;
          foreach (var kv in args) _values[kv.Key] = kv.Value;
          return rt == typeof(void) ? null : args;
        case "MeasureString":
          return Measure(a.Length == 2 ? a[0] as Font : Widget as Font, a[a.Length - 1] as string);
        case "Measure":
          return Measure(Get("Font", typeof(Font)) as Font, Get("Text", typeof(string)) as string);
        case "Invalidate":
          if (Is<Drawable.IHandler>()) HeadlessEto.Invalidate(Widget as Drawable);
          return null;
        case "Start": case "Stop":
          if (Is<UITimer.IHandler>()) HeadlessEto.SetTimer(Widget as UITimer, n == "Start");
          return null;
        case "AsyncInvoke": HeadlessEto.Post((Action)a[0]); return null;
        case "Invoke": HeadlessEto.Invoke((Action)a[0]); return null;
        // Eto's Application.Open hands the file or URL to the system to open; here it is only
        // written to the console.
        case "Open": Console.WriteLine("Open: " + a[0]); return null;
        case "ShowDialog":
          if (Is<MessageBox.IHandler>())
            return HeadlessEto.Ask((string)Get("Text", typeof(string)), (string)Get("Caption", typeof(string)), (MessageBoxButtons)Get("Buttons", typeof(MessageBoxButtons)));
          break;
        case "Clear":
          if (Is<Clipboard.IHandler>()) { _values.Clear(); return null; }
          break;
        case "Clone":
          if (rt.IsInterface)
          {
            var c = (HeadlessHandler)Create(_iface);
            c._values = new Dictionary<string, object>(_values);
            return c;
          }
          break;
      }
      // Shared handlers: GetX(obj) / SetX(obj, value); indexed ones: GetColumnScale(1) / SetColumnScale(1, true).
      if (n.Length > 3 && (n.StartsWith("Get") && a.Length == 1 || n.StartsWith("Set") && a.Length == 2) && a[0] != null)
      {
        var store = a[0].GetType().IsValueType ? _values : PerObject.GetValue(a[0], _ => new Dictionary<string, object>());
        string key = a[0].GetType().IsValueType ? n.Substring(3) + ":" + a[0] : n.Substring(3);
        if (n[0] == 'S') { store[key] = a[1]; return null; }
        if (store.TryGetValue(key, out var v)) return v;
        var co = a[0].GetType().GetProperty("ControlObject")?.GetValue(a[0]) as Dictionary<string, object>;
        if (co != null && co.TryGetValue(key, out v)) return v;
      }
      return Default(n, rt);
    }

    static string Cap(string s) => char.ToUpperInvariant(s[0]) + s.Substring(1);

    bool HasSize => _iface.GetInterfaces().Concat(new[] { _iface }).Any(i => i.GetProperty("Size")?.PropertyType == typeof(Size));

    object Get(string name, Type rt)
    {
      if ((name == "Width" || name == "Height") && rt == typeof(int) && HasSize)
      {
        var s = (Size)Get("Size", typeof(Size));
        return name == "Width" ? s.Width : s.Height;
      }
      // A container's visual children are its controls (Eto loads them through this).
      if (name == "VisualControls" && Widget is Container k) return k.Controls;
      if (_values.TryGetValue(name, out var v) && (v == null || rt.IsInstanceOfType(v))) return v;
      if (name.StartsWith("Font") && _values.TryGetValue(name.Substring(4), out v) && rt.IsInstanceOfType(v)) return v;
      if (name == "Size" && rt == typeof(Size) && _values.TryGetValue("Width", out var w) && _values.TryGetValue("Height", out var h))
        return new Size((int)w, (int)h);
      // A real font handler reads these metrics from the typeface; here they are fixed fractions
      // of the size, which is 12 when none was set, so a 10-point font reports a line height of
      // 12, an ascent of 8 and a descent of 2.
      if (Is<Font.IHandler>() && rt == typeof(float))
      {
        float size = _values.TryGetValue("Size", out v) && v is float f ? f : 12f;
        switch (name)
        {
          case "Size": return size;
          case "LineHeight": return size * 1.2f;
          case "Ascent": case "Baseline": return size * 0.8f;
          case "Descent": case "Leading": return size * 0.2f;
          case "XHeight": return size * 0.5f;
        }
      }
      if ((name == "Name" || name == "LocalizedName") && _values.TryGetValue("FamilyName", out v)) return v;
      if (name == "FamilyName") return (Get("Family", typeof(FontFamily)) as FontFamily)?.Name ?? "Sans";
      // A real platform reads system colors from the desktop theme; here names containing Text are
      // black (LinkText too), HighlightText and SelectionText are white, Highlight and Selection
      // are royal blue, and every other color is white.
      if (Is<SystemColors.IHandler>() && rt == typeof(Color))
        return name.Contains("Text") && name != "HighlightText" && name != "SelectionText" ? Colors.Black
          : name == "Highlight" || name == "Selection" || name == "LinkText" ? Colors.RoyalBlue : Colors.White;
      return Default(name, rt);
    }

    void Set(string name, object value)
    {
      if ((name == "Width" || name == "Height") && value is int i && HasSize)
      {
        var s = (Size)Get("Size", typeof(Size));
        value = name == "Width" ? new Size(i, s.Height) : new Size(s.Width, i);
        name = "Size";
      }
      object old = _values.TryGetValue(name, out var o) ? o : value is ValueType || value is string ? Default(name, value.GetType()) : null;
      _values[name] = value;
      // A change raises the widget's own event, as a native control would: SelectedIndexChanged,
      // CheckedChanged, TextChanged, SizeChanged, EnabledChanged...
      if (!Equals(old, value) && name != "Widget" && Widget != null)
        HeadlessEto.Raise(Widget, "On" + name + "Changed", EventArgs.Empty);
    }

    static SizeF Measure(Font font, string text)
    {
      // Plain text measure: each character is 0.6 of the font size wide.
      float size = font?.Size ?? 12f;
      var lines = (text ?? "").Replace("\r", "").Split('\n');
      // A real platform measures with the font's glyphs; here "abc" in a 12-point font measures
      // 21.6 by 14.4, the longest line's characters across and 1.2 times the size per line down.
      return new SizeF(lines.Max(l => l.Length) * size * 0.6f, lines.Length * size * 1.2f);
    }

    static object Default(string name, Type t)
    {
      if (t == typeof(void)) return null;
      if (t == typeof(bool)) return name == "Visible" || name == "Enabled" || name == "RecurseToChildren" || name == "FontFamilyAvailable";
      if (t == typeof(int) && name == "SelectedIndex") return -1;
      if (t == typeof(string)) return name == "ID" ? null : "";
      if (t == typeof(Font)) return SystemFonts.Default();
      if (t == typeof(IMatrix)) return Create(typeof(Matrix.IHandler));
      if (t == typeof(IGraphicsPath)) return Create(typeof(GraphicsPath.IHandler));
      if (t.IsArray) return Array.CreateInstance(t.GetElementType(), 0);
      if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>))
        return Array.CreateInstance(t.GetGenericArguments()[0], 0);
      if (t == typeof(IEnumerable)) return new object[0];
      return t.IsValueType ? Activator.CreateInstance(t) : null;
    }
  }
}
