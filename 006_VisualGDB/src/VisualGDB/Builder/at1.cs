/*
 * Converts parsed build-log messages into a flat struct and drives a project build through a build
 * context. SimpleBuildMessage copies body, file, line and column out of a ParsedBuildMessage and
 * sets Error or Warning only when the body is non-empty. BuildClientBase checks the settings and
 * then creates its ProjectBuildContext, either in the constructor or later through
 * InitializeContext. RunBuild then runs clean, preparation, change detection and build commands on
 * that context in an order set by the requested mode.
 */
using System;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDBExtensibility;
using VisualGDB.Builder;
using ZalmeZa.Commands;

// Simple wrapper around ParsedBuildMessage.

namespace VisualGDB.Builder
{
    public struct SimpleBuildMessage
    {
        public SimpleBuildMessageType Type;
        public string EffectiveMessage;
        //Raw line without parsing
        public string RawLine;
        public string File;
        public int Line, Column;

        /// <summary>
        /// Returns the line given to the constructor, not the parsed body, so displaying the
        /// message shows the unparsed text.
        /// </summary>
        public override string ToString() { return RawLine; }

        internal SimpleBuildMessage(string vsFriendlyLine, global::ParsedBuildMessage equivalentStructuredMessage)
        {
            this.RawLine = vsFriendlyLine;
            EffectiveMessage = equivalentStructuredMessage.Body;
            File = equivalentStructuredMessage.Location.File;
            Line = equivalentStructuredMessage.Location.Position.Line;
            // Line and column are copied from the location as stored; the column is the position's
            // character offset.
            Column = equivalentStructuredMessage.Location.Position.CharOffset;

            // Raw is the default: an empty or null body stays Raw even when the parsed type is
            // Error or Warning, and any other parsed type stays Raw too.
            Type = SimpleBuildMessageType.Raw;
            if (!string.IsNullOrEmpty(EffectiveMessage))
            {
                switch (equivalentStructuredMessage.MessageType)
                {
                    case VisualGDB.Backend.AdvancedBuildLogs.ParsedBuildMessageType.Error:
                        Type = SimpleBuildMessageType.Error;
                        break;
                    case VisualGDB.Backend.AdvancedBuildLogs.ParsedBuildMessageType.Warning:
                        Type = SimpleBuildMessageType.Warning;
                        break;
                }
            }
        }
    }
}

public static class BuildLogExtensions
{
    public static void Error(this IFormattedBuildLogLineSink sink, string text)
    {
        // The same text serves as both display line and message, with default(ParsedBuildMessage)
        // as the structured part.
        sink.OutputBuildMessage(text, text, default(ParsedBuildMessage));
    }
}

abstract class BuildClientBase : IDisposable
{
    public BuildClientBase(VisualGDBProjectSettings2 settings, IDELevelProjectInfoForBuilding projectInfo, IBuildOutputSink environment, bool deferInitialization = false)
    {
        this.environment = environment;
        // A null settings object, null Project or null CustomSourceDirectories all end in this one
        // exception, thrown before any context exists.
        if (settings?.Project?.CustomSourceDirectories == null)
        {
            throw new Exception("VisualKernel settings file is corrupt");
        }

        // With deferInitialization a derived class has to call InitializeContext itself before
        // RunBuild or Dispose, since both use Context.
        if (!deferInitialization)
            InitializeContext(settings, projectInfo);
    }

    protected void InitializeContext(VisualGDBProjectSettings2 settings, IDELevelProjectInfoForBuilding projectInfo)
    {
        // A second call only writes a trace line, so the settings from the first call stay in
        // effect.
        if (this.Context == null)
        {
            Context = new ProjectBuildContext(settings, HostHelpers.AppServices.HostConnectionFactory, projectInfo, environment);
        }
        else
        {
            Logger.Instance.Trace("Project context for build client is already initialized");
        }
    }

    private ProjectBuildContext context;
    protected readonly IBuildOutputSink environment;
    protected ProjectBuildContext Context
    {
        get { return context; }
        private set { context = value; }
    }

    public virtual void Dispose()
    {
        Context.Dispose();
    }

    public bool RunBuild(BuildMode buildMode)
    {
        if (buildMode == BuildMode.Clean)
        {
            // Clean returns the clean result at once and never prepares or runs build commands.
            return Context.Clean(null);
        }

        if (buildMode == BuildMode.Rebuild)
        {
            // Rebuild cleans first and ignores that result; the return value comes from the later
            // steps.
            Context.Clean(null);
        }

        // The hook is skipped when the context is already prepared, so a derived class can't rely
        // on it for every build.
        if ((buildMode == BuildMode.Build || buildMode == BuildMode.Rebuild) && !Context.IsPrepared)
        {
            OnBeforeBuild();
        }

        if (!Context.PrepareBuild(buildMode == BuildMode.Rebuild))
        {
            return false;
        }

        bool noRelevantChanges = false;
        if (buildMode == BuildMode.Build)
        {
            // Build and Rebuild differ only in the flag passed to the check; a failed check ends
            // the build with false.
            if (!Context.ChangeTracker.CheckProjectForModifiedFiles(false, out noRelevantChanges))
            {
                return false;
            }
        }
        else if (buildMode == BuildMode.Rebuild)
        {
            if (!Context.ChangeTracker.CheckProjectForModifiedFiles(true, out noRelevantChanges))
            {
                return false;
            }
        }

        // Only an incremental build is skipped; a rebuild runs its commands even when
        // noRelevantChanges comes back true.
        if (buildMode == BuildMode.Build && noRelevantChanges)
        {
            ((ProjectInfo2)Context).WriteLine(
                "No relevant source files have been changed. Skipping build commands to save time. You can disable this feature via VisualKernel Project Properties.",
                VisualGDB.Backend.OutputLineType.Info);
            return true;
        }

        if (buildMode == BuildMode.Build)
        {
            return Context.RunBuildCommands(false);
        }
        else if (buildMode == BuildMode.Rebuild)
        {
            return Context.RunBuildCommands(true);
        }

        // Any other mode gets here after PrepareBuild(false) and returns false without running
        // commands.
        return false;
    }

    protected virtual void OnBeforeBuild()
    {
    }
}
