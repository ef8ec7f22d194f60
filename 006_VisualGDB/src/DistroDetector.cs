using System;
using System.Collections.Generic;
using VisualGDB.LinuxKernel;
using VisualGDB.LinuxKernel.GUI.KernelReleaseWizard;

/// <summary>
/// Finds out which Linux distribution a machine runs (from /etc/os-release, or
/// /etc/redhat-release on older systems) and which kernel it boots (uname), and returns the
/// kernel source that can fetch and build that distribution's kernel: the CentOS/RHEL family
/// or Fedora. Other distributions are reported as unsupported.
/// </summary>
internal static class DistroDetector
{
    public static IKernelReleaseSource Detect(IBuildSettingsAccess machine)
    {
        var fields = ParseOsRelease(TryRead(machine, "/etc/os-release"));
        string id = Get(fields, "ID")?.ToLowerInvariant() ?? "";
        string idLike = Get(fields, "ID_LIKE")?.ToLowerInvariant() ?? "";
        var info = new LinuxDistributionInfo(Get(fields, "NAME"), Get(fields, "VERSION") ?? Get(fields, "VERSION_ID"));

        if (fields.Count == 0)
        {
            // Releases older than os-release (e.g. CentOS 6) only have the release banner, such as
            // "CentOS release 6.10 (Final)".
            string banner = TryRead(machine, "/etc/redhat-release")?.Trim();
            if (string.IsNullOrEmpty(banner))
                throw new Exception("Cannot detect the Linux distribution: /etc/os-release is missing");
            int pos = banner.IndexOf(" release ", StringComparison.Ordinal);
            info = pos < 0 ? new LinuxDistributionInfo(banner, null) : new LinuxDistributionInfo(banner.Substring(0, pos), banner.Substring(pos + 9));
            id = banner.StartsWith("Fedora", StringComparison.OrdinalIgnoreCase) ? "fedora" : "centos";
        }

        var kernel = new KernelVersion
        {
            Release = RunAndRead(machine, "uname", "-r"),
            Version = RunAndRead(machine, "uname", "-v"),
        };

        if (id == "fedora")
            return new FedoraKernelBuildEnvironment(kernel, info);
        if (id == "centos" || id == "rhel" || idLike.Contains("rhel") || idLike.Contains("centos"))
            return new CentOSKernelBuildEnvironment(kernel, info);

        throw new Exception($"Building the kernel from its distribution sources is not supported on {info}");
    }

    static string TryRead(IBuildSettingsAccess machine, string path)
    {
        try
        {
            return machine.ReadSetting(path);
        }
        catch
        {
            return null;
        }
    }

    static string RunAndRead(IBuildSettingsAccess machine, string command, string arguments)
    {
        var result = machine.CreateTask(command, arguments);
        if (!result.Success)
            throw new Exception($"'{command} {arguments}' failed with {result}");
        return result.OutputText?.Trim();
    }

    static string Get(Dictionary<string, string> fields, string key) => fields.TryGetValue(key, out var value) && value != "" ? value : null;

    /// <summary>The KEY=value lines of an os-release file, with the quotes around values removed.</summary>
    static Dictionary<string, string> ParseOsRelease(string text)
    {
        var result = new Dictionary<string, string>();
        if (text == null)
            return result;
        foreach (var rawLine in text.Split('\n'))
        {
            string line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith("#"))
                continue;
            int eq = line.IndexOf('=');
            if (eq <= 0)
                continue;
            string value = line.Substring(eq + 1).Trim();
            if (value.Length >= 2 && (value[0] == '"' || value[0] == '\'') && value[value.Length - 1] == value[0])
                value = value.Substring(1, value.Length - 2);
            result[line.Substring(0, eq).Trim()] = value;
        }
        return result;
    }
}
