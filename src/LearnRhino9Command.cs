using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace LearnRhino9
{
    /// <summary>
    /// LearnRhino9 - opens the Learn Rhino 9 dockable lesson panel, where
    /// everything happens: lessons, checks, hints and the help.
    ///
    /// Run it if the panel was closed with its X and you want it back.
    /// Nothing here changes the model you're working in.
    /// </summary>
    public partial class LearnRhino9Command : Command
    {
        /// <summary>
        /// The static Instance is set only when the command object is constructed, so it stays null
        /// until then.
        /// </summary>
        public LearnRhino9Command() => Instance = this;

        public static LearnRhino9Command Instance { get; private set; }
    }
}
