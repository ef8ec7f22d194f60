/*
 * Gives a file dialog filter and loads an import token from the chosen path.
 */
using System.Windows;

namespace VisualGDB.WPF.Wizards.Toolchains
{
	public interface IMultiStepToolchainImporter
	{
		string Filter { get; }
		IImportableToolchainToken Load(string pathFromFileSelector);
	}
}
