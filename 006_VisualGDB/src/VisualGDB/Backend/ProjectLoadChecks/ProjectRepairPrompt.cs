using System;
using ZalmeZa.Commands;

namespace VisualGDB.Backend.ProjectLoadChecks
{
	/// <summary>
	/// What the user is asked before a project repair runs: an icon and a message, and, depending
	/// on the kind, a choice between two buttons or a modal action whose result is handed to the
	/// repair.
	/// </summary>
	public abstract class ProjectRepairPrompt
	{
		public readonly ProjectRepairPromptIcon Icon;
		public readonly string Text;

		protected ProjectRepairPrompt(ProjectRepairPromptIcon icon, string text)
		{
			Icon = icon;
			Text = text;
		}

		/// <summary>
		/// A message with nothing to choose; the repair gets no answer.
		/// </summary>
		public class Simple : ProjectRepairPrompt
		{
			public Simple(ProjectRepairPromptIcon icon, string text) : base(icon, text)
			{
			}
		}

		/// <summary>
		/// A choice between the first button (chosen) and the second one (declined); the repair
		/// gets a PromptAnswer.
		/// </summary>
		public class Alternative : ProjectRepairPrompt
		{
			public readonly string ChosenText;
			public readonly string DeclinedText;

			public Alternative(ProjectRepairPromptIcon icon, string text, string chosenText, string declinedText) : base(icon, text)
			{
				ChosenText = chosenText;
				DeclinedText = declinedText;
			}
		}

		/// <summary>
		/// A button that runs a modal action; what the action returns is handed to the repair.
		/// </summary>
		public class ModalAction : ProjectRepairPrompt
		{
			public readonly Func<ModalActionContext, object> Action;
			public readonly string ButtonText;

			public ModalAction(ProjectRepairPromptIcon icon, string text, Func<ModalActionContext, object> action, string buttonText) : base(icon, text)
			{
				Action = action;
				ButtonText = buttonText;
			}
		}

		/// <summary>
		/// What a modal action runs against: the host chosen for the project, when the user chose
		/// one other than the stored settings name.
		/// </summary>
		public class ModalActionContext
		{
			readonly RemoteHostSettings _Host;

			public ModalActionContext(RemoteHostSettings host)
			{
				_Host = host;
			}

			public void SubstituteHost(ref RemoteHostSettings host)
			{
				if (_Host != null)
					host = _Host;
			}
		}
	}
}
