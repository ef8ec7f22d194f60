/*
 * Names a group of options; HasVisibleOption is true when at least one option reports IsVisible.
 */
using MeldeTia.Tools;
using Dravidor.PropertyEngine;
using System.Linq;

public struct OptionGroup
{
    public readonly string Name;
    public readonly Node2[] Options;
    public bool HasVisibleOption => Options.FirstOrDefault(p => p.IsVisible) != null;
    public OptionGroup(string name, Node2[] options)
    {
        Name = name; Options = options;
    }
}
