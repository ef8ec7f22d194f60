/*
 * Builds completion suggestions from three sources: key/value variables inserted as $(name),
 * dictionary entries (also inserted as $(name), with shortened values) and remote directory
 * entries. SortOrder ranks the sources: entries 0, variables 1, dictionary entries 2.
 */
using System.Collections;
using System.Collections.Generic;
using VelmeNex.WPF.SmartTextEditors;

namespace VisualGDB.Backend
{
public class SettingTextSuggestion : BasicCompletionSuggestion
{
public SettingTextSuggestion(KeyValuePair<string,string> kv)
{
Icon = SettingTextSuggestionType.Variable;
SortOrder = 1;
DisplayText = kv.Key;
RawValue = "$(" + kv.Key + ")";
VariableValue = "= " + kv.Value;
}

public SettingTextSuggestion(DictionaryEntry kv)
{
Icon = SettingTextSuggestionType.EnvVariable;
SortOrder = 2;
DisplayText = kv.Key.ToString();
RawValue = string.Format("$({0})", kv.Key);
string v = kv.Value.ToString() ?? "";
// For example, a 50-character value shows its first 40 characters followed by "...".
if(v.Length > 40)
v = v.Substring(0, 40) + "...";
VariableValue = "= " + v;

}

public string VariableName => DisplayText;
public string VariableValue { get; set; }

public readonly int SortOrder;
/// <summary>
/// Directory-entry suggestions never set VariableValue, so they report false here.
/// </summary>
public bool IsVariable => VariableValue != null;

public SettingTextSuggestion(RemoteDirectoryReader.StatEntry info)
{
SortOrder = 0;
Icon = info.Kind == RemoteDirectoryReader.EntryKind.Directory ? SettingTextSuggestionType.Folder : SettingTextSuggestionType.File;
DisplayText = RawValue = info.Name;
}
}
}
