/*
 * Indexes installed Arduino platforms and tools by package key (packager, name, version) and maps
 * each key to its directory. It also holds platform and tool descriptions parsed from
 * package_index.json. RefreshInstalledPackages scans each download directory's
 * packages/<vendor>/{hardware,tools}/<name>/<version> tree, and each hardware directory's
 * <vendor>/<arch> folders that contain platform.txt. GetDependencyPaths uses that index to turn a
 * board ID into the directories of the tools its platform.txt refers to. Refreshes, lookups and
 * index loads take m_Lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using static VisualGDB.Backend.Arduino.ArduinoPackageTypes;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;
using VisualGDBProjectHelpers;

class ArduinoPackageManager
{
public IEnumerable<KeyValuePair<PackageKey, ArduinoPlatform>> Platforms => m_ResolvedPlatformLookup;
public IEnumerable<KeyValuePair<PackageKey, ArduinoTool>> Tools => m_ResolvedToolLookup;
/// <summary>
/// Installed directory per key; filled only by RefreshInstalledPackages, where entries from
/// hardware directories have a null version.
/// </summary>
private Dictionary<PackageKey, string> m_Lookup = new Dictionary<PackageKey, string>();
private Dictionary<PackageKey, ArduinoPlatform> m_ResolvedPlatformLookup = new Dictionary<PackageKey, ArduinoPlatform>();
private Dictionary<PackageKey, ArduinoTool> m_ResolvedToolLookup = new Dictionary<PackageKey, ArduinoTool>();
private object m_Lock = new object();
private readonly string[] m_DownloadDirectories, m_HardwareDirectories;
public readonly string PrimaryPackageDirectory;
/// <summary>
/// Parsed platform.txt tool names per platform directory, keyed case-insensitively;
/// RefreshInstalledPackages does not clear it.
/// </summary>
Dictionary<string, ToolReferenceReader> m_DependencyHelpers = new Dictionary<string, ToolReferenceReader>(StringComparer.InvariantCultureIgnoreCase);

public ArduinoPackageManager(ArduinoSettings arduinoSettings)
{
var resolver = new BuildVariableResolver();
m_DownloadDirectories = resolver.ExpandMacros(arduinoSettings.DownloadedPackageDirectories);
m_HardwareDirectories = resolver.ExpandMacros(arduinoSettings.HardwareDirectories);
// Null when no download directories are configured.
PrimaryPackageDirectory = m_DownloadDirectories.FirstOrDefault();
}

public string GetInstalledPath(PackageKey key)
{
lock(m_Lock)
return m_Lookup.GetOrDefault(key);
}

public IEnumerable<KeyValuePair<PackageKey, string>> InstalledPackagePaths => m_Lookup;

public void RefreshInstalledPackages(bool forceRefresh = false)
{
lock(m_Lock)
{
// An existing index is reused unless forced; a scan that found nothing is repeated on the next
// call.
if(!forceRefresh && m_Lookup.Count > 0)
return;
m_Lookup.Clear();

foreach(var dir in m_DownloadDirectories.EnsureNotNull())
{
try
{
string packages = Path.Combine(dir, "packages");
if(Directory.Exists(packages))
{
try
{
foreach(var vendorDir in Directory.GetDirectories(packages))
{
string vendor = Path.GetFileName(vendorDir);
foreach(var kind in new[] { "hardware", "tools" })
{
string vendorPlatformDir = Path.Combine(vendorDir, kind);
if(!Directory.Exists(vendorPlatformDir))
continue;
foreach(var arch in Directory.GetDirectories(vendorPlatformDir))
{
string architecture = Path.GetFileName(arch);
foreach(var ver in Directory.GetDirectories(arch))
{
// Empty version folders are skipped so they cannot win the version selection in
// GetInstalledPackagePath.
if(Directory.GetFiles(ver).Length == 0 && Directory.GetDirectories(ver).Length == 0)
continue;
string version = Path.GetFileName(ver);
var key = new PackageKey(vendor, architecture, version);
// The same key found in a later directory overwrites the earlier path.
m_Lookup[key] = ver;
}
}
}
}
}
catch(Exception ex)
{
Logger.ErrorLog.HandleException(ex, "failed to locate installed packages");
}

// Each download directory's index is merged into the same resolved lookups, so later files
// overwrite matching keys.
string packageIndex = Path.Combine(dir, "package_index.json");
if(File.Exists(packageIndex))
LoadPackageIndex(File.ReadAllText(packageIndex));
}
}
catch(Exception ex)
{
Logger.ErrorLog.HandleException(ex, "failed to enumerate Arduino packages");
}
}

foreach(var dir in m_HardwareDirectories.EnsureNotNull())
{
// A path still holding the unexpanded macro cannot be scanned and is skipped.
if(dir.Contains("$(ARDUINO_ROOT)"))
continue;
try
{
if(!Directory.Exists(dir))
continue;

foreach(var vendorDir in Directory.GetDirectories(dir))
{
string vendor = Path.GetFileName(vendorDir);
foreach(var archDir in Directory.GetDirectories(vendorDir))
{
string architecture = Path.GetFileName(archDir);
if(File.Exists(Path.Combine(archDir, "platform.txt")))
{
var key = new PackageKey(vendor, architecture, null);
m_Lookup[key] = archDir;
}
}
}
}
catch(Exception ex)
{
Logger.ErrorLog.HandleException(ex, "failed to locate installed hardware packages");
}
}
}
}

public void LoadPackageIndex(string jsonText)
{
try
{
lock(m_Lock)
{
// Entries are merged and never removed; if parsing fails partway, entries already added stay and
// the error is only logged.
var list = (ArduinoPackageList)JsonDeserializer.ReadValue(typeof(ArduinoPackageList), JsonParser.Parse(jsonText), false);
foreach(var pkg in list.packages.EnsureNotNull())
{
foreach(var p in pkg.platforms.EnsureNotNull())
m_ResolvedPlatformLookup[new PackageKey(pkg, p)] = p;
foreach(var t in pkg.tools.EnsureNotNull())
m_ResolvedToolLookup[new PackageKey(pkg, t)] = t;
}
}
}
catch(Exception ex)
{
Logger.ErrorLog.HandleException(ex, "failed to process the Arduino package list");
}
}

public IResolvedArduinoDependency FindDependency(PackageKey key)
{
lock(m_Lock)
if(m_ResolvedPlatformLookup.TryGetValue(key, out var p))
return p;
else if(m_ResolvedToolLookup.TryGetValue(key, out var t))
return t;
else
return null;
}

string GetInstalledPackagePath(PackageKey key, PackageKey.PartialMatchKind kind)
{
// Among keys that partially match, takes the path sorted last by VersionComparer; with no match,
// LastOrDefault yields a default pair, whose null Value signals "not installed". Callers are
// expected to hold m_Lock.
return m_Lookup.Where(x => x.Key.IsPartialMatch(key, kind)).OrderBy(x => x.Key.Version, new VersionComparer(false)).LastOrDefault().Value;
}

class ToolReferenceReader
{
public HashSet<string> ToolNames = new HashSet<string>();
public ToolReferenceReader(string platformDirectory)
{
// Captures the tool name from placeholders: "compiler.path={runtime.tools.avr-gcc.path}/bin/"
// gives "avr-gcc". Only the first match on each line is taken.
var depRegEx = new System.Text.RegularExpressions.Regex("\\{runtime.tools.([^.\\}]+).path\\}");
string platformFile = Path.Combine(platformDirectory, "platform.txt");
if(!File.Exists(platformFile))
throw new Exception(platformFile + " does not exist.");
foreach(var line in File.ReadAllLines(platformFile))
{
var match = depRegEx.Match(line);
if(match.Success)
ToolNames.Add(match.Groups[1].Value);
}
}
}

public PropertyDictionary.KeyValue[] GetDependencyPaths(string boardID)
{
lock(m_Lock)
{
// The refresh takes the same lock again, which works because C# locks are reentrant on one thread.
RefreshInstalledPackages(false);

using(Logger.ErrorLog.NeedNotVerboseActivity("Locating dependency paths for " + boardID, -1))
{
// Requires exactly three colon-separated parts, such as "arduino:avr:uno"; only the first two are
// used, as packager and architecture.
var boardTokens = (boardID ?? "").Split(':');
if(boardTokens.Length != 3)
throw new Exception("Invalid board ID: " + boardID);

var platformKey = new PackageKey(boardTokens[0], boardTokens[1], null);
string platformPath = GetInstalledPackagePath(platformKey, PackageKey.PartialMatchKind.PackagerAndName) ?? throw new Exception($"Platform '{platformKey}' is not installed.");
if(!m_DependencyHelpers.TryGetValue(platformPath, out var helper))
m_DependencyHelpers[platformPath] = helper = new ToolReferenceReader(platformPath);
List<PropertyDictionary.KeyValue> paths = new List<PropertyDictionary.KeyValue>();
foreach(var toolDependency in helper.ToolNames)
{
var key = new PackageKey(platformKey.Packager, toolDependency, null);
// A tool is sought first under the platform's packager, then under any packager with the same
// name; unresolved tools are left out of the result.
var location = GetInstalledPackagePath(key, PackageKey.PartialMatchKind.PackagerAndName) ?? GetInstalledPackagePath(key, PackageKey.PartialMatchKind.NameOnly);

if(location != null)
paths.Add(new PropertyDictionary.KeyValue { Key = toolDependency, Value = location.Replace('/', '\\') });
}

return paths.ToArray();
}
}
}
}
