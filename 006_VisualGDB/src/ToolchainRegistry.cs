/// <summary>
/// Indexes the toolchains of an Android NDK by reading their config.mk files once, in the
/// constructor, and then answers lookups from memory. Each folder under toolchains that has a
/// prebuilt subfolder is parsed for TOOLCHAIN_ABIS and TOOLCHAIN_ARCH lines, and its full path is
/// added to per-ABI and per-architecture lists in folder order. Failures are swallowed: a folder
/// that cannot be read is skipped, and a missing toolchains folder leaves the registry empty.
/// </summary>
internal class ToolchainRegistry {
    public System.Collections.Generic.IEnumerable<string> Abis {
        get {
            return this.abiToolchains.Keys;
        }
    }
    /// <summary>
    /// Captures everything after := and any blanks, e.g. "TOOLCHAIN_ABIS := armeabi armeabi-v7a"
    /// yields "armeabi armeabi-v7a"; the value must start with a non-blank character, so an empty
    /// assignment does not match.
    /// </summary>
    private System.Text.RegularExpressions.Regex abiRegex = new System.Text.RegularExpressions.Regex("^TOOLCHAIN_ABIS[ \t]*:=[ \t]*([^ \t].*)$");
    private System.Text.RegularExpressions.Regex archRegex = new System.Text.RegularExpressions.Regex("^TOOLCHAIN_ARCH[ \t]*:=[ \t]*([^ \t].*)$");
    private System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> abiToolchains = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>();
    private System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> archToolchains = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>();
    private System.Collections.Generic.List<string> toolchainDirectories = new System.Collections.Generic.List<string>();
    public ToolchainRegistry(string ndkPath) {
        try {
            string toolchainsDir = System.IO.Path.Combine(ndkPath, "toolchains");
            foreach (string dir in System.IO.Directory.GetDirectories(toolchainsDir)) {
                try {
                    if (!System.IO.Directory.Exists(dir + "\\prebuilt")) {
                        continue;
                    }
                    bool found = false;
                    string configFile = System.IO.Path.Combine(dir, "config.mk");
                    if (!System.IO.File.Exists(configFile)) {
                        // Falls back to the config.mk of the same toolchain name under
                        // build\core\toolchains when the toolchain folder has none.
                        configFile = ndkPath + "\\build\\core\\toolchains\\" + System.IO.Path.GetFileName(dir) + "\\config.mk";
                    }
                    foreach (string line in System.IO.File.ReadAllLines(configFile)) {
                        System.Text.RegularExpressions.Match match = this.abiRegex.Match(line);
                        if (match.Success) {
                            string abis = match.Groups[1].ToString();
                            // Only spaces separate ABIs here; the architecture value below is
                            // stored whole as a single key.
                            foreach (string abi in abis.Split(new char[]{' '}, System.StringSplitOptions.RemoveEmptyEntries)) {
                                AddToList(this.abiToolchains, abi, dir);
                                found = true;
                            }
                        } else if ((match = this.archRegex.Match(line)).Success) {
                            AddToList(this.archToolchains, match.Groups[1].ToString(), dir);
                            found = true;
                        }
                    }
                    // Only folders that yielded at least one ABI or architecture appear in
                    // ToolchainDirectories.
                    if (found) {
                        toolchainDirectories.Add(dir);
                    }
                } catch {
                }
            }
        } catch {
        }
    }
    /// <summary>
    /// Appends to the key's list, creating it on first use; duplicates are kept and order follows
    /// the order of calls.
    /// </summary>
    private static void AddToList(System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> dictionary, string key, string value) {
        System.Collections.Generic.List<string> list;
        if (dictionary.TryGetValue(key, out list)) {
            list.Add(value);
            return;
        }
        dictionary[key] = new System.Collections.Generic.List<string>(){value};
    }
    /// <summary>
    /// Picks one toolchain for an ABI in three steps: a folder name equal to toolchainName ignoring
    /// case, then a folder that gccPath starts with once its forward slashes become backslashes,
    /// then the last folder registered for the ABI. An unknown ABI gives null.
    /// </summary>
    public string FindToolchain(string abi, string toolchainName, string gccPath) {
        System.Collections.Generic.List<string> list;
        if (!this.abiToolchains.TryGetValue(abi, out list) || list.Count == 0) {
            return null;
        }
        if (!string.IsNullOrEmpty(toolchainName)) {
            foreach (string toolchain in list) {
                if (System.StringComparer.InvariantCultureIgnoreCase.Compare(System.IO.Path.GetFileName(toolchain), toolchainName) == 0) {
                    return toolchain;
                }
            }
        }
        if (gccPath != null) {
            gccPath = gccPath.Replace('/', '\\');
            foreach (string toolchain in list) {
                if (gccPath.StartsWith(toolchain, System.StringComparison.InvariantCultureIgnoreCase)) {
                    return toolchain;
                }
            }
        }
        return list[list.Count - 1];
    }
    public string FindArchToolchain(string arch) {
        System.Collections.Generic.List<string> list;
        if (!this.archToolchains.TryGetValue(arch, out list) || list.Count == 0) {
            return null;
        }
        return list[list.Count - 1];
    }
    /// <summary>
    /// Returns the stored list itself, or an empty array rather than null for an unknown ABI.
    /// </summary>
    public System.Collections.Generic.IEnumerable<string> GetAbiToolchains(string abi) {
        System.Collections.Generic.List<string> list;
        if (!this.abiToolchains.TryGetValue(abi, out list) || list.Count == 0) {
            return new string[0];
        }
        return list;
    }
    public System.Collections.Generic.IEnumerable<string> ToolchainDirectories {
        get {
            return toolchainDirectories;
        }
    }
}
