using System.Collections.Generic;
using BSPEngine;
using ZalmeZa.Commands;

/// <summary>
/// Builds the command lines that a debug method's definition describes with $$variable$$
/// placeholders.
/// </summary>
internal static class CommandLineBuilder
{
    /// <summary>
    /// The command that starts the method's GDB stub: its program, arguments, working directory
    /// and environment with the variables expanded. When the method names a host prefix and the
    /// settings give a host name under it ("...HostName", with an optional "...UserName"), the
    /// stub runs on that host over SSH. Returns null when the method starts no stub.
    /// </summary>
    public static CommandLineAction FormatStubRunCommand(ConfiguredDebugMethod method, Dictionary<string, string> variables)
    {
        DebugMethod definition = method?.Method;
        if (definition == null || string.IsNullOrEmpty(definition.GDBServerApplication))
            return null;

        string environment = Expand(definition.GDBServerEnvironment, variables);
        var action = new CommandLineAction
        {
            Command = Expand(definition.GDBServerApplication, variables),
            Arguments = Expand(definition.GDBServerArguments?.Template, variables),
            WorkingDirectory = Expand(definition.GDBServerWorkingDir, variables),
            Environment = string.IsNullOrEmpty(environment) ? null : ModifiedEnvirionment.FromSingleString(environment),
        };

        if (!string.IsNullOrEmpty(definition.GDBServerHostPrefix) && variables != null &&
            variables.TryGetValue(definition.GDBServerHostPrefix + "HostName", out string hostName) &&
            !string.IsNullOrEmpty(hostName) && hostName != "localhost")
        {
            variables.TryGetValue(definition.GDBServerHostPrefix + "UserName", out string userName);
            action.RemoteHost = new RemoteHostSettings { HostName = hostName, UserName = string.IsNullOrEmpty(userName) ? null : userName, Transport = TransportType.SSH };
        }
        return action;
    }

    static string Expand(string text, Dictionary<string, string> variables)
    {
        if (string.IsNullOrEmpty(text) || variables == null)
            return text;
        return VariableHelper.ExpandVariables(text, variables);
    }
}
