/*
 * Reads key=value settings files into ConfigEntry values and dictionaries, and relays package-list
 * actions. CommandImpl binds one package item and forwards a PackageCommand parameter to
 * OnCommandInvoked, which raises CommandInvoked; OnItemInvoked raises ItemInvoked.
 */
using GalleRio;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using static VisualGDB.Backend.Arduino.ArduinoPackageTypes;

class PackageListViewModel
{
protected readonly CommandServices Services;

public PackageListViewModel(CommandServices services)
{
Services = services;
}

public static ConfigEntry ParseEntry(string line)
{
var kv = SizeFormatter.SplitIntoKeyAndValue(line, '=', null, null);
// A split without a key or value, or a key containing '#', gives a default entry whose null key
// marks it invalid, so a line like "#name=x" is dropped.
if(kv.Key == null || kv.Key.Contains("#") || kv.Value == null)
return new ConfigEntry();
string key = kv.Key.Trim();
string value = kv.Value.Trim();
return new ConfigEntry(key, value);
}

public static IEnumerable<ConfigEntry> ReadEntries(string path)
{
foreach(var line in File.ReadAllLines(path))
{
var setting = ParseEntry(line);
if(setting.IsValid)
yield return setting;
}
}

/// <summary>
/// The settings of a key=value file (such as library.properties) by lowercased key; a key given
/// twice keeps its last value.
/// </summary>
public static Dictionary<string, string> ReadDictionary(string path)
{
var result = new Dictionary<string, string>();
foreach(var entry in ReadEntries(path))
result[entry.NormalizedKey] = entry.Value;
return result;
}

public struct ConfigEntry
{
public readonly string NormalizedKey;
public readonly string OriginalKey;
public readonly string Value;

public ConfigEntry(string key, string value)
{
// Lowercasing uses the current culture; OriginalKey keeps the casing for KeyParts.
NormalizedKey = key.ToLower();
OriginalKey = key;
Value = value;
}

/// <summary>
/// "build.mcu" gives ["build", "mcu"]; an invalid entry gives an empty array.
/// </summary>
public string[] KeyParts => OriginalKey?.Split('.') ?? new string[0];

public override string ToString()
{
return NormalizedKey + "=" + Value;
}

public bool IsValid => NormalizedKey != null;
}

protected class CommandImpl : System.Windows.Input.ICommand
{
private IPackageViewItem _PackageItem;
private PackageListViewModel _Manager;

public CommandImpl(PackageListViewModel mgr, IPackageViewItem packageItem)
{
_Manager = mgr;
_PackageItem = packageItem;
}

#region ICommand Members

public event EventHandler CanExecuteChanged;

public bool CanExecute(object parameter)
{
// Always executable; CanExecuteChanged is never raised here.
return true;
}

public void Execute(object parameter)
{
try
{
// Other parameter types are ignored; exceptions from subscribers are shown in a dialog rather than
// propagated.
if(parameter is PackageCommand)
{
var cmd = (PackageCommand)parameter;
_Manager.OnCommandInvoked(cmd, _PackageItem);
}
}
catch(Exception ex)
{
MessageDialogs.HandleException(ex);
}
}

#endregion ICommand Members
}

public event Action<PackageCommand, IPackageViewItem> CommandInvoked;
public event Action<IPackageViewItem> ItemInvoked;

public void OnCommandInvoked(PackageCommand command, IPackageViewItem packageItem)
{
CommandInvoked?.Invoke(command, packageItem);
}

public void OnItemInvoked(IPackageViewItem selectedItem)
{
ItemInvoked?.Invoke(selectedItem);
}

public interface IPackageViewItem : IPackageItem, IProviderCatalog
{
PackageKey Key { get; }
}
}
