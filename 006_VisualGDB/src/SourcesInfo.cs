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
