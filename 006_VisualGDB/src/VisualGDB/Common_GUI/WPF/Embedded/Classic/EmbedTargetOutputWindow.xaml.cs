using System;
using System.Linq;
using VelmeNex.WPF.Basics;
using MeldeTia.Tools;
using VisualGDB.GUI.WPF;

namespace VisualGDB.Common_GUI.WPF.Embedded.Classic
{
	/// <summary>
	/// Asks which other target's output is embedded into a target (embed_target_output) and the
	/// section it goes to.
	/// </summary>
	partial class EmbedTargetOutputWindow
	{
		public ControllerImpl Controller { get; }

		public EmbedTargetOutputWindow(string[] targets, string embeddingTarget)
		{
			Controller = new ControllerImpl(targets, embeddingTarget);
			InitializeComponent();
			AdvancedMessageBox.FixWindowParent(this);
		}

		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			public ControllerImpl(string[] targets, string embeddingTarget)
			{
				Targets = targets ?? new string[0];
				Prompt = "Embed the output of another executable into " + embeddingTarget + ":";
				_SourceTarget = Targets.FirstOrDefault();
				_SectionName = MakeSectionName(_SourceTarget);
			}

			public string[] Targets { get; }
			public string Prompt { get; }

			string _SourceTarget, _SectionName;

			/// <summary>Choosing another target renames the section after it, unless the user named it otherwise.</summary>
			public string SourceTarget
			{
				get => _SourceTarget;
				set
				{
					if (_SectionName == MakeSectionName(_SourceTarget))
						SectionName = MakeSectionName(value);
					_SourceTarget = value;
					OnPropertyChanged(nameof(SourceTarget));
				}
			}

			public string SectionName
			{
				get => _SectionName;
				set { _SectionName = value; OnPropertyChanged(nameof(SectionName)); }
			}

			static string MakeSectionName(string target) => target == null ? null : "." + PathUtils.MakeValidName(target, PathUtils.NameKind.CMakeIdentifier).ToLowerInvariant() + "_image";
		}

		public struct Result
		{
			public string SourceTarget;
			public string SectionName;
		}

		private void OKCancelBar_OKClicked(object sender, OKCancelBar.CancellableEventArgs e)
		{
			if (string.IsNullOrEmpty(Controller.SourceTarget))
			{
				MessageDialogs.ShowError("Please select the target whose output is embedded.");
				e.Cancel = true;
			}
			else if (string.IsNullOrWhiteSpace(Controller.SectionName))
			{
				MessageDialogs.ShowError("Please specify the section name.");
				e.Cancel = true;
			}
		}

		/// <summary>
		/// Shows the window for the given candidate targets; throws OperationCanceledException when
		/// the user cancels.
		/// </summary>
		public static Result Run(string[] targets, string embeddingTarget)
		{
			var wnd = new EmbedTargetOutputWindow(targets, embeddingTarget);
			if (HostHelpers.ShowWindowDialog(wnd) != true)
				throw new OperationCanceledException();
			return new Result { SourceTarget = wnd.Controller.SourceTarget, SectionName = wnd.Controller.SectionName.Trim() };
		}
	}
}
