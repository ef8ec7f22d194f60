/*
 * Compiles a source file into a shared library with gcc or the project toolchain's compiler, and
 * returns the path where the library ends up. BuildSharedLibrary picks the compiler command and
 * the hosts, and reuses a library already present at the expected path. Otherwise it calls Build,
 * which uploads the source to a remote host when needed and runs the compiler there. With no valid
 * remote host the result is a .dll in the local temp folder. Otherwise it is a .so in the device's
 * temp directory, compiled either on the device or on the build host and then copied over.
 */
using System;
using VisualGDB.Backend;
using ZalmeZa.Commands;
using System.IO;
using VisualGDB.Wizard.Toolchains;
using BSPEngine;

internal class BuildHelper
{
    public static string BuildSharedLibrary(ProjectContext4 project, string libraryName, string sourceFile, string extraArgs)
    {
        // Plain gcc is the fallback; a toolchain that names its own GCC replaces it with a command
        // the toolchain builds.
        CommandLineAction command = new CommandLineAction() { Command = "gcc" };
        ToolchainDefinition toolchainDefinition = project.GetToolchainDefinition();
        if (!string.IsNullOrEmpty(toolchainDefinition?.GCC))
            command = toolchainDefinition.GenerateCustomBuildCommand(toolchainDefinition.GCC, null, true);

        // Falls back to the local machine when the project has no default host context.
        TargetController buildHost = project.DefaultHostContext ?? new TargetController(new LocalTarget());

        // The source is checked on the local file system, because Build uploads it from here to
        // any remote host.
        string sourcePath = HostHelpers.GetTargetToolPath(sourceFile);
        if (!File.Exists(sourcePath))
            throw new Exception(sourcePath + " not found!");

        if (!RemoteHostSettings.IsValid(project.DefaultRemoteHost) && !RemoteHostSettings.IsValid(project.AlternateRemoteHost))
        {
            // Only the file-name part of libraryName is used, so "sub/foo" becomes
            // "<temp>\foo.dll". An existing file is returned without rebuilding.
            string localLibrary = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetFileName(libraryName)) + ".dll";
            if (!buildHost.PathExists(localLibrary))
                Build(buildHost, sourcePath, localLibrary, extraArgs, command);
            return localLibrary;
        }
        // The library must end up on this host, and the alternate host context takes precedence
        // over the default one.
        TargetController deviceAPI = project.AlternateHostContext ?? project.DefaultHostContext;
        string remoteLibrary = deviceAPI.TempDirectory + "/" + libraryName + ".so";
        // An existing library is returned as is, so a changed source is not rebuilt while the old
        // .so remains.
        if (deviceAPI.PathExists(remoteLibrary))
            return remoteLibrary;
        // With a toolchain and a secondary host, the library is compiled on the build host and
        // transferred. Otherwise the last step compiles it directly on the device.
        if (toolchainDefinition != null && project.HasValidSecondaryHost)
        {
            // A remote build host gets a GUID-named output in its temp directory; a local one gets
            // a fresh local temp file.
            string builtLibrary = !buildHost.IsLocal ? buildHost.TempDirectory + "/" + Guid.NewGuid().ToString() + ".so" : HostHelpers.CreateTempFilePath();
            string uploadSource = builtLibrary;
            string result;
            try
            {
                Build(buildHost, sourcePath, builtLibrary, extraArgs, command);
                if (!buildHost.IsLocal)
                {
                    // A remote build's output is first pulled into a local temp file, since the
                    // upload to the device reads from a local path.
                    uploadSource = HostHelpers.CreateTempFilePath();
                    if (!buildHost.TryDownload(builtLibrary, uploadSource, out result, null))
                        throw new Exception("Failed to download " + uploadSource + " to " + builtLibrary);
                }
                if (!deviceAPI.UploadPair(remoteLibrary, uploadSource, null))
                    throw new Exception("Failed to upload " + uploadSource + " to " + remoteLibrary);
                result = remoteLibrary;
            }
            finally
            {
                buildHost.IsDirectory(builtLibrary);
                // Only a separate local intermediate copy is deleted. On a local build host
                // uploadSource is the build output itself, so this check skips it.
                if (uploadSource != builtLibrary && File.Exists(uploadSource))
                    File.Delete(uploadSource);
            }
            return result;
        }

        Build(deviceAPI, sourcePath, remoteLibrary, extraArgs, command);
        return remoteLibrary;
    }

    /// <summary>
    /// Runs the compiler on host; output must already be a path that is valid on that host.
    /// </summary>
    private static void Build(TargetController host, string source, string output, string extraArgs, CommandLineAction command)
    {
        string hostSource = source;
        if (!host.IsLocal)
        {
            // A remote host compiles a copy uploaded to its temp directory under the same file
            // name.
            hostSource = host.TempDirectory + "/" + Path.GetFileName(source);
            if (!host.UploadPair(hostSource, source, null))
                throw new Exception("Failed to upload " + source + " to " + hostSource);
        }
        try
        {
            // Appends to the passed command object, so that object is modified by every call. The
            // result looks like "src" -o "out" followed by extraArgs exactly as given, with only
            // the two paths quoted.
            command.AppendArguments(string.Format("\"{0}\" -o \"{1}\" {2}", hostSource, output, extraArgs));
            if (!host.Succeeds(command.Command, command.Arguments, command.WorkingDirectory, command.Environment, null, -1, VisualGDBExtensibility.CommandFlags.None))
                throw new Exception("Failed to build " + hostSource);
        }
        finally
        {
            if (!host.IsLocal)
                host.IsDirectory(hostSource);
        }
    }
}
