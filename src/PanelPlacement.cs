using System;
using System.Linq;
using Rhino;
using Rhino.UI;

namespace LearnRhino9
{
    /// <summary>
    /// Where the lesson panel sits.
    /// 
    /// When everything opens properly, use the dock that Rhino's own panels use:
    ///  right beside Layers, its nearest neighbour, or the first of its usual
    ///    neighbours that is open.
    /// Failing that, open as its own free window.
    /// </summary>
    internal static class PanelPlacement
    {
        /// <summary>
        /// The order of this list matters: the first visible entry is the panel we dock beside, so
        /// Layers wins whenever it is open.
        /// </summary>
        private static readonly Guid[] Neighbours =
        {
            PanelIds.Layers,           // the existing panel we sit beside
            PanelIds.ObjectProperties, // its usual neighbours if Layers is closed
            PanelIds.Display,
            PanelIds.ContextHelp,
            PanelIds.Rendering,
            PanelIds.Materials,
            PanelIds.Libraries,
        };

        /// <summary>
        ///  the panel in its default position
        /// right beside Layers in Rhino's panel dock if possible, bringing the lesson
        /// panel to the front.
        /// </summary>
        public static void ShowDocked()
        {
            Guid panel = LearnPanel.PanelId;
            // Guid.Empty here means none of Rhino's listed panels is visible, and the panel falls
            // through to opening floating.
            Guid neighbour = Neighbours.FirstOrDefault(n => n != Guid.Empty && Visible(n));

            if (Visible(panel))
            {
                // InOtherDock is false when either dock is unknown, so an unknown dock counts as
                // already in place and is not moved.
                if (neighbour == Guid.Empty || !InOtherDock(panel, neighbour))
                {
                    // Already where it belongs - just bring it forward.
                    Panels.OpenPanel(panel, true);
                    return;
                }

                // It's in a different dock from Rhino's panels: hide it and put it
                // back beside Layers.
                Panels.ClosePanel(panel);
            }

            if (neighbour != Guid.Empty)
            {
                Guid dock = DockOf(neighbour);
                if (dock != Guid.Empty)
                {
                    // Opening into the neighbour's dock can still leave the panel elsewhere, so
                    // visibility and the dock are checked again before returning.
                    Panels.OpenPanel(dock, panel, true);

                    if (Visible(panel) && !InOtherDock(panel, neighbour))
                    {
                        return;
                    }
                }

                // This is the fallback when the dock id is unknown or the dock open did not land
                // beside the neighbour.
                if (Panels.OpenPanelAsSibling(panel, neighbour, true) && Visible(panel))
                {
                    return;
                }
                // Otherwise: couldn't get it beside Layers, so open it as a free panel
                // below, rather than leave it tucked away somewhere unexplained.
            }

            // Skipped when an earlier attempt left the panel visible somewhere, so it is never
            // opened twice.
            if (!Visible(panel))
            {
                // A panel with no saved position opens floating.
                Panels.OpenPanel(panel, true);
            }
        }

        /// <summary>
        /// Waits until
        /// (1) a document is open, and
        /// (2) Rhino's panels are actually up (or five tries have passed),
        /// then places the panel once.
        /// </summary>
        public static void ShowDockedOnFirstRun(Progress progress)
        {
            // A null progress or a panel already placed means there is nothing to wait for, and no
            // idle handler is attached.
            if (progress == null || progress.PanelPlaced)
            {
                return;
            }

            int attempts = 0;
            int lastTry = 0;

            // The handler is declared first so the lambda can unsubscribe itself by name.
            EventHandler idle = null;
            idle = (sender, e) =>
            {
                int now = Environment.TickCount;
                // Tries are throttled to one per 2000 ms after the first; the subtraction keeps
                // working when TickCount wraps past int.MaxValue.
                if (RhinoDoc.ActiveDoc == null || (attempts > 0 && now - lastTry < 2000))
                {
                    return;
                }
                lastTry = now;
                attempts++;

                try
                {
                    // Requires at least one panel to show before settling.
                    if (attempts < 5 && !RhinoPanelsOpen())
                    {
                        return;
                    }

                    ShowDocked();
                    if (Visible(LearnPanel.PanelId))
                    {
                        RhinoApp.Idle -= idle;
                        // The placement is recorded only after the panel is confirmed visible, so
                        // a failed try is retried on the next run.
                        progress.PanelPlaced = true;
                        progress.Save(true);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("LEARN RHINO 9: couldn't open the panel (" + ex.Message +
                        "). Run LearnRhino9 to open it.");
                }

                // After five tries the handler removes itself whatever the outcome, so idle time
                // is never spent on this indefinitely.
                if (attempts >= 5)
                {
                    RhinoApp.Idle -= idle;
                }
            };

            RhinoApp.Idle += idle;
        }

        private static bool RhinoPanelsOpen()
        {
            return Neighbours.Any(n => n != Guid.Empty && Visible(n));
        }

        public static string Describe()
        {
            Guid panel = LearnPanel.PanelId;
            Guid neighbour = Neighbours.FirstOrDefault(n => n != Guid.Empty && Visible(n));
            return "panel open: " + Visible(panel) +
                   ", in front: " + Front(panel) +
                   ", dock: " + DockOf(panel) +
                   ", Rhino's panels dock: " + (neighbour == Guid.Empty ? "none open" : DockOf(neighbour).ToString());
        }

        /// <summary>
        /// Only two known and different docks count as different; Guid.Empty from either side
        /// counts as "not different".
        /// </summary>
        private static bool InOtherDock(Guid a, Guid b)
        {
            Guid docA = DockOf(a), docB = DockOf(b);
            return docA != Guid.Empty && docB != Guid.Empty && docA != docB;
        }

        /// <summary>
        /// Any exception from Rhino maps to Guid.Empty, which callers treat as an unknown dock.
        /// </summary>
        private static Guid DockOf(Guid panelId)
        {
            try
            {
                return Panels.PanelDockBar(panelId);
            }
            catch
            {
                return Guid.Empty;
            }
        }

        private static bool Visible(Guid panelId)
        {
            try
            {
                return Panels.IsPanelVisible(panelId);
            }
            catch
            {
                return false;
            }
        }

        private static bool Front(Guid panelId)
        {
            try
            {
                return Panels.IsPanelVisible(panelId, true);
            }
            catch
            {
                return false;
            }
        }
    }
}
