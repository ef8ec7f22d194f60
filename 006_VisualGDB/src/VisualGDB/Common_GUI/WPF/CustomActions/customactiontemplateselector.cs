/*
 * Chooses the editor template for one entry of a custom action list. Each entry is an
 * ActionWrapper, and its inner Action's runtime type picks one of the template properties, which
 * are filled in from markup. The three kinds of set-variable action share one template.
 */
using System.Windows.Controls;
using System.Windows;
using static VisualGDB.Common_GUI.WPF.CustomActions.CustomActionListEditor.ControllerImpl;
using ZalmeZa.Commands;
using VisualGDBProjectHelpers;

namespace VisualGDB.Common_GUI.WPF.CustomActions
{
	public class CustomActionTemplateSelector : DataTemplateSelector
	{
		public DataTemplate CommandLine { get; set; }
		public DataTemplate ExternalActionList { get; set; }
		public DataTemplate TransferFile { get; set; }
		public DataTemplate TransferFolder { get; set; }
		public DataTemplate LegacyTransferFolder { get; set; }
		public DataTemplate SetVariable { get; set; }
		public DataTemplate Wait { get; set; }
		public DataTemplate RunScript { get; set; }
		public DataTemplate AndroidCommand { get; set; }
		public DataTemplate AndroidFile { get; set; }
		public DataTemplate AndroidDirUp { get; set; }
		public DataTemplate AndroidDirDown { get; set; }

		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			// A non-wrapper item yields a null action, so every check fails and the base selector
			// decides. The first matching check wins, so if one of these action types derives from
			// another, the base type must be tested after the derived one. A template property
			// left unset makes this return null.
			var action = (item as ActionWrapper)?.Action;

			if (action is SetVariableFromCommandAction || action is SetVariableFromFileAction || action is SetVariableFromExpression)
				return SetVariable;

			if (action is CommandLineAction)
				return CommandLine;

			if (action is ExternalActionListReference)
				return ExternalActionList;

			if (action is FileTransferAction)
				return TransferFile;

			if (action is SourceTransferAction)
				return TransferFolder;

			if (action is DirectoryTransferAction)
				return LegacyTransferFolder;

			if (action is DelayAction)
				return Wait;

			if (action is ScriptAction)
				return RunScript;
			
			if (action is AndroidCommandLineAction)
				return AndroidCommand;

			if (action is AndroidFileTransferAction)
				return AndroidFile;

			if (action is AndroidSourceTransferAction)
				return AndroidDirUp;

			if (action is AndroidDirectoryTransferAction)
				return AndroidDirDown;

			return base.SelectTemplate(item, container);
		}
	}
}
