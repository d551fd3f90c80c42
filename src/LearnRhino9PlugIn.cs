using System;
using System.Drawing;
using System.Reflection;
using System.Runtime.CompilerServices;
using Eto.Forms;
using Rhino.UI;

namespace LearnRhino9;

/// <summary>
/// The mini-tutorial plug-in: registers the lessons panel and opens it docked on the first run.
/// </summary>
public sealed class LearnRhino9PlugIn : Rhino.PlugIns.PlugIn
{
    public LearnRhino9PlugIn() { Instance = this; }
    public static LearnRhino9PlugIn Instance { get; private set; }

    public override Rhino.PlugIns.PlugInLoadTime LoadTime => Rhino.PlugIns.PlugInLoadTime.AtStartup;

    protected override Rhino.PlugIns.LoadReturnCode OnLoad(ref string errorMessage)
    {
        // A panel that fails to register fails the load with a dialog; a failure to start the
        // session only writes to the command line.
        try { RegisterPanel(); }
        catch (Exception ex) { errorMessage = "LEARN RHINO 9 could not register its panel: " + ex.Message; return Rhino.PlugIns.LoadReturnCode.ErrorShowDialog; }
        // Opens the panel docked if this is its first run.
        try { PanelPlacement.ShowDockedOnFirstRun(TutorSession.Start().Progress); }
        catch (Exception ex) { Rhino.RhinoApp.WriteLine("LEARN RHINO 9: lessons failed to load (" + ex.Message + ")."); }
        return Rhino.PlugIns.LoadReturnCode.Success;
    }

    // Kept out of OnLoad's frame, so a UI assembly that fails to load fails here and is caught there.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RegisterPanel() => Rhino.UI.Panels.RegisterPanel(this, typeof(LearnPanel), "LEARN RHINO 9", PanelIcon(), PanelType.System);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Icon PanelIcon()
    {
        try
        {
            // The resource name must match the assembly's default namespace plus the file name.
            using (var s = typeof(LearnRhino9PlugIn).Assembly.GetManifestResourceStream("LearnRhino9.panel.ico"))
                return s != null ? new Icon(s) : null;       // a missing resource means no icon
        }
        catch { return null; }                               // unreadable icon must never cost a panel
    }
}
