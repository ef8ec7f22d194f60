/*
 * Carries shared state for editing a toolchain setup: two package controllers, a variable manager,
 * the managed toolchain, tool flags, the project name and path, testable Linux packages and an
 * optional flags resolver. Most members are fixed at construction, while ManagedToolchain, Cache
 * and IsDirty stay writable.
 */
using System.Collections.Generic;
using VisualGDB.Linux_Packages;

internal class ToolchainContext
{
    public readonly TargetController LeftPackages;
    public readonly TargetController RightPackages;
    public readonly VariableManager Location;
    public VisualGDB.Backend.NewToolchainEngine.ManagedToolchain ManagedToolchain;
    public readonly BSPEngine.ToolFlags ToolFlags;
    public readonly string ProjectName;
    public readonly string ProjectPath;
    public readonly IEnumerable<TestableLinuxPackage> TestablePackages;
    public readonly IToolFlagsResolver Options;
    public readonly bool IsReadOnly;
    public UpdateChannel Cache;
    public bool IsDirty;

    /// <summary>
    /// resolver and readOnly default to null and false; Cache and IsDirty are not set here, so they
    /// start as null and false.
    /// </summary>
    public ToolchainContext(TargetController primaryController, TargetController secondaryController, VariableManager variables, VisualGDB.Backend.NewToolchainEngine.ManagedToolchain toolchain, BSPEngine.ToolFlags flags, string projectName, string projectPath, IEnumerable<TestableLinuxPackage> packages, IToolFlagsResolver resolver = null, bool readOnly = false)
    {
        LeftPackages = primaryController;
        RightPackages = secondaryController;
        Location = variables;
        ManagedToolchain = toolchain;
        ToolFlags = flags;
        ProjectName = projectName;
        ProjectPath = projectPath;
        TestablePackages = packages;
        IsReadOnly = readOnly;
        Options = resolver;
    }
}
