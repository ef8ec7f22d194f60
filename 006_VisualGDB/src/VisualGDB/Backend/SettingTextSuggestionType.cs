/*
 * Names the kind of text suggestion for a setting: variable, environment variable, file or folder.
 */
namespace VisualGDB.Backend
{
	public enum SettingTextSuggestionType
	{
		Variable,
		EnvVariable,
		File,
		Folder,
	}
}
