using System;
using ZalmeZa.Commands;

/// <summary>
/// The parts of the project context that a debug session uses: the consoles the session shows,
/// the source path mapping between this computer and the machines gdb sees, and the launch of the
/// debug tools.
/// </summary>
internal partial class ProjectContext4 : ProjectInfo2
{
    readonly ConsoleManager _Consoles = new ConsoleManager();

    /// <summary>
    /// The session controller of the debug session running for this context; null when none
    /// runs.
    /// </summary>
    public ISessionController DebugSubsystem { get; internal set; }
    SourcePathMapper _PathMapper;

    /// <summary>
    /// The consoles of the debug session run for this project (program output, gdb server...).
    /// </summary>
    public ConsoleManager Consoles => _Consoles;

    /// <summary>
    /// Maps source paths between this computer and the build and debug machines. The project's
    /// debug backend supplies it; without one, paths map through the project's directory mapping
    /// alone.
    /// </summary>
    public SourcePathMapper PathMapper
    {
        get
        {
            if (_PathMapper == null)
                _PathMapper = extras?.CreateSourceMapper(CommandTransformer) ?? new SourcePathMapper() { directoryMapping = DirectoryMapping };
            return _PathMapper;
        }
    }

    /// <summary>
    /// The debug session run for this context has ended: its session controller is let go (and
    /// disposed if the session did not do so) and, with releaseConsoles set, its consoles are
    /// forgotten so that the next session starts with none.
    /// </summary>
    public void EndSession(bool releaseConsoles)
    {
        var controller = DebugSubsystem;
        DebugSubsystem = null;
        controller?.Dispose();
        if (releaseConsoles)
            _Consoles.Clear();
    }

    /// <summary>
    /// The ways the project's backend offers to create a new configuration (Linux, Windows...),
    /// as the new-configuration dialog lists them; null when it offers none.
    /// </summary>
    public System.Collections.Generic.IEnumerable<ISettingsResolver> GetSettingsResolvers() => HostShortcuts?.GetFiles(this);

    /// <summary>
    /// Raised with the final command line of gdb or the gdb server just before it is launched.
    /// </summary>
    public event Action<DebugTool, CommandLineAction> DebugToolLaunching;

    /// <summary>
    /// Reports that a debug tool is about to be launched with the given, fully expanded command
    /// line.
    /// </summary>
    public void OnDebugToolLaunching(DebugTool tool, CommandLineAction command)
    {
        DebugToolLaunching?.Invoke(tool, command);
    }
}
