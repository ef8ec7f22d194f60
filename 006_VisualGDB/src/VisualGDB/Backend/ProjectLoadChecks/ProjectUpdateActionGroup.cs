/*
 * Groups update actions that share one error code so a UI can show them as a single entry with a
 * title, a prompt and the affected project names. The constructor rejects a null or empty array,
 * so the members reading Actions[0] find an element while Actions is not replaced.
 * SelectedConfigurationChoice raises change notification for bindings.
 */
using MeldeTia.API.Errors;
using MeldeTia.Tools;
using System;
using System.Linq;
using VelmeNex.WPF.Basics;

namespace VisualGDB.Backend.ProjectLoadChecks
{
	public class ProjectUpdateActionGroup : NotifyPropertyChangedImpl
	{
		internal ErrorCode2 Order;
		internal ProjectUpdateManager.UpdateAction[] Actions;

		object _SelectedConfigurationChoice;

		public int ActionsExecuted;

		public string AffectedProjectsText { get; private set; }

		internal ProjectUpdateActionGroup(ErrorCode2 order, ProjectUpdateManager.UpdateAction[] actions, bool multipleProjectsHaveActions)
		{
			Order = order;
			Actions = actions;
			if (actions.IsNullOrEmpty())
				throw new Exception("Cannot create an empty project update action group");
			// Left null for a single project; names are deduplicated, so x/app.vcxproj,
			// y/app.vcxproj and lib.vcxproj give "app, lib".
			if (multipleProjectsHaveActions)
				AffectedProjectsText = string.Join(", ", actions.Select(action => PathHelper.GetFileNameWithoutExtension(action.ProjectPath)).Distinct().ToArray());
		}

		/// <summary>
		/// Only the first action's repairable decides visibility, title and prompt for the whole
		/// group.
		/// </summary>
		public bool ShowInGUI => Actions[0].Repairable.Prompt != null;

		public object SelectedConfigurationChoice
		{
			get => _SelectedConfigurationChoice;
			set
			{
				_SelectedConfigurationChoice = value;
				OnPropertyChanged(nameof(SelectedConfigurationChoice));
			}
		}

		public string Text => Actions[0].Repairable.Title;

		public ProjectRepairPrompt Prompt => Actions.FirstOrDefault().Repairable?.Prompt;
	}
}
