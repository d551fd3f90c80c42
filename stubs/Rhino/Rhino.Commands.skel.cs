// Stands in for Rhino (RhinoCommon): compile skeleton.
using System;
using System.Collections.Generic;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Display;
using Rhino.Commands;
using Rhino.PlugIns;
using Rhino.UI;
using Rhino.Input;

namespace Rhino.Commands
{
  public abstract partial class Command 
  {
    public abstract string EnglishName { get; }
    protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
    public static event EventHandler<CommandEventArgs> EndCommand;
    public static bool InCommand() { return default; }
    public static bool IsCommand(string name) { return default; }
    public static string[] GetCommandNames(bool english, bool loaded) { return default; }
    public static Guid LookupCommandId(string name, bool searchForEnglishName) { return default; }
  }

  public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3, UnknownCommand = 4, CancelModelessDialog = 5 }

  public enum RunMode { Interactive = 0, Scripted = 1 }

  public enum Style { None = 0, Hidden = 1, ScriptRunner = 2, Transparent = 4, DoNotRepeat = 8, NotUndoable = 16 }

  public partial class CommandStyleAttribute : Attribute
  {
    public CommandStyleAttribute(Style styles) { }
  }

  public partial class CommandEventArgs : EventArgs
  {
    public string CommandEnglishName { get; set; }
    public Result CommandResult { get; set; }
    public uint DocumentRuntimeSerialNumber { get; set; }
  }
}
