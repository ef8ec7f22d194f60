/*
 * A sketch-tab node records once, when built, whether its item is the main sketch file according
 * to workspace.d1, and gives it the main Arduino icon if so. Accepts repeats that check and
 * refuses values once the answer differs from the stored one. A nested command handler acts only
 * for nodes that are not the main sketch: for ProjectDisplayMode.k it calls h on the workspace and
 * vetoes that mode.
 */
using TextTable = System.Collections.Generic.List<System.Collections.Generic.List<object>>;
using System;
using System.ComponentModel.Design;
using System.Collections;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Windows.Forms.Integration;
using VisualGDBExtensibility;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Windows;
using System.Management;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Linq;

internal class MainSketchNode : SketchTabBase, ISketchTab
{
  private readonly SketchWorkspace workspace;
  private readonly bool isMainSketch;

  public MainSketchNode(SketchWorkspace workspace, SourceNodeBase<ProjectSettings, Images.ImageIndex, ProjectItem>.FileNode item, TabDescriptor descriptor) : base(workspace, item, descriptor)
  {
    this.workspace = workspace;
    // This check runs once; Accepts runs it again and compares the new answer with this stored
    // flag.
    this.isMainSketch = workspace.d1(workspace.c1.MainSketchFile, item.c);
    if (this.isMainSketch)
    {
      ((SourceNodeBase<ProjectSettings, Images.ImageIndex, ProjectItem>) this).l_2 = Images.ImageIndex.File_Arduino_Main;
    }
    this.eventHandler = (ICommandHandler) new MainSketchNode.SketchEventHandler(this);
  }

  public override bool Accepts(object value)
  {
    // A null workspace skips the check and leaves the decision to the base class; a changed answer
    // refuses the value without asking the base.
    if (this.workspace != null && this.workspace.d1(this.workspace.c1.MainSketchFile, ((SourceNodeBase<ProjectSettings, Images.ImageIndex, ProjectItem>) this).b.c) != this.isMainSketch)
      return false;
    return base.Accepts(value);
  }

  public ItemState ResolveDuplicateState(IEnumerable<ISketchTab> tabs)
  {
    // Counts tabs that are not a MainSketchNode; zero such tabs, including an empty set, gives
    // ItemState.Accepted, any other tab gives ItemState.Rejected.
    return tabs.Count<ISketchTab>(MainSketchNode.PredicateCache.predicate ?? (MainSketchNode.PredicateCache.predicate = new Func<ISketchTab, bool>(MainSketchNode.PredicateCache.instance.IsNotMainSketch))) == 0 ? ItemState.Accepted : ItemState.Rejected;
  }

  private class SketchEventHandler : ICommandHandler
  {
    private readonly MainSketchNode owner;

    public SketchEventHandler(MainSketchNode owner)
    {
      this.owner = owner;
    }

    /// <summary>
    /// Always null.
    /// </summary>
    public object CurrentValue => (object) null;

    public void HandleNotification(EventSender sender, object value)
    {
      switch (value)
      {
        // If u is not a SketchWorkspace, the null-conditional call does nothing.
        case ProjectDisplayMode mode when mode == ProjectDisplayMode.k && !this.owner.isMainSketch:
          ((object) this.owner.u as SketchWorkspace)?.h(this.owner.b.c);
          break;
      }
    }

    /// <summary>
    /// Matches the condition HandleNotification acts on; any other value gives null rather than
    /// false.
    /// </summary>
    public bool? ResolveVeto(object value) => value is ProjectDisplayMode && (ProjectDisplayMode) value == ProjectDisplayMode.k && !this.owner.isMainSketch ? new bool?(true) : new bool?();
  }

  [Serializable]
  private sealed class PredicateCache
  {
    public static readonly MainSketchNode.PredicateCache instance = new MainSketchNode.PredicateCache();
    /// <summary>
    /// Set on the first ResolveDuplicateState call and reused afterwards.
    /// </summary>
    public static Func<ISketchTab, bool> predicate;

    /// <summary>
    /// A null tab is not a MainSketchNode, so it yields true.
    /// </summary>
    internal bool IsNotMainSketch(ISketchTab tab) => !((object) tab is MainSketchNode);
  }
}
