// Stands in for Rhino: the headless Eto platform (Rhino supplies Eto's platform in real life) and the
// host loop's part of it: queued actions, UI timers, painting, loading a shown control, message boxes.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using Eto;
using Eto.Drawing;
using Eto.Forms;

namespace Rhino.UI
{
  // A handler for every Eto handler interface, each a HeadlessHandler proxy.
  internal sealed class HeadlessPlatform : Platform
  {
    public override string ID => "headless";
    public override bool IsDesktop => true;

    public HeadlessPlatform()
    {
      foreach (var t in typeof(Widget).Assembly.GetExportedTypes())
        if (t.IsInterface && t.IsNested && t.Name == "IHandler" && !t.ContainsGenericParameters)
          Add(t, (Func<object>)typeof(HeadlessPlatform).GetMethod(nameof(Make), BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(t).Invoke(null, null));
    }

    // A Func<T> per handler type: Eto casts some instantiators back to Func<T> (Platform.Find<T>).
    static Func<T> Make<T>() where T : class => () => (T)HeadlessHandler.Create(typeof(T));
  }

  internal static class HeadlessEto
  {
    static readonly ConcurrentQueue<Action> Queue = new ConcurrentQueue<Action>();
    static readonly Dictionary<UITimer, DateTime> Timers = new Dictionary<UITimer, DateTime>();
    static readonly HashSet<Drawable> Dirty = new HashSet<Drawable>();
    static readonly HashSet<Control> Loaded = new HashSet<Control>(), Attached = new HashSet<Control>();
    static int _loopThread = -1;

    // Sets the headless platform and an Eto Application (once); the calling thread is the host's loop.
    internal static void Init()
    {
      _loopThread = Environment.CurrentManagedThreadId;
      if (Application.Instance == null) new Application(new HeadlessPlatform());
    }

    // One turn of the host's loop: Idle, due UI timers, queued actions, then painting.
    internal static void Pump()
    {
      _loopThread = Environment.CurrentManagedThreadId;
      Safe(RhinoApp.RaiseIdle);
      var now = DateTime.Now;
      foreach (var t in Timers.Where(kv => kv.Value <= now).Select(kv => kv.Key).ToList())
      {
        if (!Timers.ContainsKey(t)) continue;       // stopped by an earlier timer
        Timers[t] = now.AddSeconds(Math.Max(0.001, t.Interval));
        Safe(() => Raise(t, "OnElapsed", EventArgs.Empty));
      }
      for (int n = Queue.Count; n > 0 && Queue.TryDequeue(out var a); n--) Safe(a);
      foreach (var d in Dirty.ToList())
      {
        Dirty.Remove(d);
        if (d.IsDisposed || !d.Loaded || !d.Visible || d.Width <= 0 || d.Height <= 0) continue;
        Safe(() =>
        {
          using (var bmp = new Bitmap(d.Width, d.Height, PixelFormat.Format32bppRgba))
          using (var g = new Graphics(bmp))
            Raise(d, "OnPaint", new PaintEventArgs(g, new RectangleF(0, 0, d.Width, d.Height)));
        });
      }
    }

    static void Safe(Action a)
    {
      try { a(); }
      catch (Exception ex) { Console.WriteLine("Error: " + ex); }
    }

    internal static void Post(Action a) { if (a != null) Queue.Enqueue(a); }

    // Runs at once on the loop's thread; from another thread it waits for the loop to run it.
    internal static void Invoke(Action a)
    {
      if (a == null) return;
      if (Environment.CurrentManagedThreadId == _loopThread) { a(); return; }
      using (var done = new ManualResetEventSlim())
      {
        Exception error = null;
        Post(() => { try { a(); } catch (Exception ex) { error = ex; } finally { done.Set(); } });
        done.Wait();
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
      }
    }

    internal static void SetTimer(UITimer t, bool start)
    {
      if (t == null) return;
      if (start) Timers[t] = DateTime.Now.AddSeconds(Math.Max(0.001, t.Interval));
      else Timers.Remove(t);
    }

    internal static void Invalidate(Drawable d) { if (d != null) Dirty.Add(d); }

    // Shows a control as a host window would: sizes it (its width passed down) and raises PreLoad,
    // Load and LoadComplete once (AttachNative, as a host of Eto controls does). Eto then loads any control added to it later.
    internal static void Load(Control c, int width = 320, int height = 800)
    {
      if (c == null || !Loaded.Add(c)) return;
      c.Size = new Size(width, height);
      foreach (var k in Tree(c).Skip(1)) if (k.Width != width) k.Width = width;
      // Eto attaches a control once; a panel shown again after it was closed is loaded again.
      if (!Attached.Add(c))
        foreach (var name in new[] { "TriggerPreLoad", "TriggerLoad", "TriggerLoadComplete" })
          typeof(Control).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)?.Invoke(c, new object[] { EventArgs.Empty });
      else c.AttachNative();
    }

    internal static void Unload(Control c)
    {
      if (c != null && Loaded.Remove(c))
        typeof(Control).GetMethod("TriggerUnLoad", BindingFlags.NonPublic | BindingFlags.Instance)?.Invoke(c, new object[] { EventArgs.Empty });
    }

    static IEnumerable<Control> Tree(Control c)
    {
      yield return c;
      if (c is Container k)
        foreach (var child in k.Controls)
          foreach (var x in Tree(child)) yield return x;
    }

    // Clicks a button or link as a user would.
    internal static void Click(Control c)
    {
      if (c is Button b) b.PerformClick();
      else Raise(c, "OnClick", EventArgs.Empty);
    }

    // Calls the widget's callback (what a native control calls): Raise(dropDown, "OnSelectedIndexChanged", e).
    internal static bool Raise(Widget w, string method, EventArgs e)
    {
      var cb = (w as ICallbackSource)?.Callback;
      if (cb == null) return false;
      foreach (var i in cb.GetType().GetInterfaces())
      {
        var m = i.GetMethod(method);
        if (m == null || m.GetParameters().Length != 2 || !m.GetParameters()[1].ParameterType.IsInstanceOfType(e)) continue;
        try { m.Invoke(cb, new object[] { w, e }); }
        catch (TargetInvocationException ex) { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); }
        return true;
      }
      return false;
    }

    // MessageBox.Show: prints the text and reads Yes or No (its first letter) from the host's input.
    internal static DialogResult Ask(string text, string caption, MessageBoxButtons buttons)
    {
      Console.WriteLine((string.IsNullOrEmpty(caption) ? "" : caption + ": ") + text);
      if (buttons == MessageBoxButtons.OK) return DialogResult.Ok;
      Console.WriteLine(buttons == MessageBoxButtons.YesNo ? "(Yes/No)" : buttons == MessageBoxButtons.YesNoCancel ? "(Yes/No/Cancel)" : "(OK/Cancel)");
      string line = RhinoApp.InputReader?.ReadLine();
      char c = char.ToLowerInvariant((line ?? "").Trim().FirstOrDefault());
      var r = buttons == MessageBoxButtons.OKCancel ? (c == 'o' || c == 'y' ? DialogResult.Ok : DialogResult.Cancel)
        : c == 'y' ? DialogResult.Yes
        : c == 'n' || buttons == MessageBoxButtons.YesNo ? DialogResult.No : DialogResult.Cancel;
      Console.WriteLine("-> " + r);
      return r;
    }
  }
}
