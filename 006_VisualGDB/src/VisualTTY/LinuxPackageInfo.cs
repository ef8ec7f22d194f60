using VelmeNex.WPF.Basics;

namespace VisualTTY
{
	/// <summary>
	/// A package of a Linux package manager as listed for a machine: its name, version and
	/// install state, and whether the user checked it. Checking an uninstalled package asks for it
	/// to be installed; unchecking an installed one asks for its removal.
	/// </summary>
	public class LinuxPackageInfo : NotifyPropertyChangedImpl
	{
		public enum PackageState
		{
			Available,
			Installed,
			/// <summary>Installed, with a newer version available.</summary>
			Upgradeable,
			/// <summary>Marked for installation by the package manager itself.</summary>
			ToBeInstalled,
		}

		public enum PackageAction
		{
			None,
			Install,
			Remove,
		}

		/// <summary>The name the package manager installs it by (may include the architecture).</summary>
		public string ID;
		public string Name { get; set; }
		public string Version;
		public string Description;
		public PackageState State;

		/// <summary>
		/// The package manager's own state words for the package, comma-separated as apt lists them
		/// ("installed", "automatic", "upgradable"); null when the manager reports none.
		/// </summary>
		public string RawState;

		bool? _IsChecked;

		/// <summary>Whether the package should be on the machine; null leaves it as it is.</summary>
		public bool? IsChecked
		{
			get => _IsChecked;
			set
			{
				if (_IsChecked == value)
					return;
				_IsChecked = value;
				OnPropertyChanged(nameof(IsChecked));
				OnPropertyChanged(nameof(Action));
			}
		}

		bool IsPresent => State == PackageState.Installed || State == PackageState.Upgradeable;

		/// <summary>What applying the selection does to this package.</summary>
		public PackageAction Action
		{
			get
			{
				if (_IsChecked == true && !IsPresent)
					return PackageAction.Install;
				if (_IsChecked == false && IsPresent)
					return PackageAction.Remove;
				return PackageAction.None;
			}
		}

		/// <summary>Checks an unchecked (or undecided) package and unchecks a checked one.</summary>
		public void ToggleSelection()
		{
			IsChecked = IsChecked != true;
		}

		public override string ToString() => string.IsNullOrEmpty(Version) ? Name : Name + " " + Version;
	}
}
