using System;
using System.Collections.Generic;
using VisualGDB.Backend.Arduino;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;
using VisualGDBProjectHelpers;

class SourcesInfo : TargetGroup
{
    public readonly ArduinoCodeModel Model;
    public readonly Dictionary<string, string> BuildVariables;
    public BuildGraph.BuildNode MainNode;
    public Exception LoadException;
    public PackageIndex.OutdatedPackage[] OutdatedPackages;
    public bool IsModified;
    public string StatusText;
    public ArduinoDependencyCollection Dependencies;
    /// <summary>The linker script the sketch's link command names (-T); null when none.</summary>
    public string LinkerScript;
    /// <summary>The node of the Arduino core library; null when the model has no core.</summary>
    public BuildGraph.BuildNode CoreNode;
    /// <summary>Set when no compile command of the sketch asks for debug information (-g...).</summary>
    public bool NoDebugInfo;

    /// <summary>
    /// A null model still gets an empty BuildVariables dictionary, so lookups never hit a null
    /// dictionary.
    /// </summary>
    public SourcesInfo(ArduinoCodeModel model)
    {
        Model = model;
        if (model != null)
            BuildVariables = PropertyDictionary.ReadPropertyDictionary(new PropertyDictionary { Entries = model.BuildProperties });
        else
            BuildVariables = new Dictionary<string, string>();
    }
}
