/*
 * Provides an inline editor for a BSP MCU definition. A WPF control exposes MCU and BSPRoot
 * dependency properties and hands editing to a nested controller that holds each field as bindable
 * text. Loading an MCU copies its flags, paths, Keil settings and memory layout into the
 * controller, expanding $$SYS:BSP_ROOT$$ paths under the BSP root. Reading the controller's MCU
 * writes the edits back into that same MCU object, folding those paths back. Each edit raises
 * SettingsChanged, which the control uses to push the MCU into its property; two counters stop
 * loads from counting as edits and stop the property and the event from feeding each other.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using VelmeNex.WPF.Basics;
using ZalmeZa;
using VisualGDB.Backend;
using System.Runtime.CompilerServices;
using VisualGDB.Utils;
using SD = ZalmeZa;
using VisualGDB.WPF.Embedded;
using Microsoft.Win32;
using System.Xml.Schema;
using System.Xml.Serialization;
using ZalmeZa.Commands;
using MeldeTia.Tools;

namespace VisualGDB.WPF.Embedded
{
	public partial class InPlaceMCUEditor : UserControl
	{
		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			BSPEngine.MCU _MCU;
			string _BSPRoot;

			/// <summary>
			/// Nesting count of loads in progress. While it is above zero, setters still raise
			/// PropertyChanged but OnSettingsChanged stays silent. It is always decremented in
			/// finally, so an exception cannot leave it raised.
			/// </summary>
			int _SettingsLoadInProgress;
			public ControllerImpl()
			{
			}

			/// <summary>
			/// The root is stored with backslashes so it matches the Windows-form paths compared
			/// against it. The current MCU is then reloaded so that shown paths are expanded with
			/// the new root.
			/// </summary>
			public void SetBSPRoot(string value)
			{
				_BSPRoot = value?.Replace('/', '\\');
				try
				{
					_SettingsLoadInProgress++;
					ApplyMCU();
				}
				finally
				{
					_SettingsLoadInProgress--;
				}
			}

			/// <summary>
			/// Towards the editor (bspToWin32 true), slashes become backslashes and the macro is
			/// replaced by the root. Towards the MCU, a path starting with the root (compared
			/// case-insensitively) gets the macro as prefix, and backslashes become slashes. With
			/// root C:\BSP, "$$SYS:BSP_ROOT$$/inc" becomes "C:\BSP\inc" and back again. With no
			/// root, only the slashes change.
			/// </summary>
			string SubstituteBSPRootAndFixSlashes(string val, bool bspToWin32)
			{
				if (val == null)
					return null;

				if (bspToWin32)
					val = val.Replace('/', '\\');
				if (!string.IsNullOrEmpty(_BSPRoot))
				{
					if (bspToWin32)
						val = val.Replace("$$SYS:BSP_ROOT$$", _BSPRoot);
					else if (val.StartsWith(_BSPRoot, StringComparison.InvariantCultureIgnoreCase))
						val = "$$SYS:BSP_ROOT$$" + val.Substring(_BSPRoot.Length);
				}

				if (!bspToWin32)
					val = val.Replace('\\', '/');
				return val;
			}

			string[] SubstituteBSPRootAndFixSlashes(string[] val, bool bspToWin32)
			{
				if (val == null)
					return null;

				var result = new string[val.Length];
				for (int i = 0; i < val.Length; i++)
					result[i] = SubstituteBSPRootAndFixSlashes(val[i], bspToWin32);
				return result;
			}

			/// <summary>
			/// The getter creates the MCU and its flags if they are missing, then overwrites them
			/// from the editor fields. It returns the instance last assigned, so the caller's
			/// object is changed in place; one CFLAGS text serves both C and C++.
			/// </summary>
			public BSPEngine.MCU MCU
			{
				get
				{
					if (_MCU == null)
						_MCU = new BSPEngine.MCU();
					if (_MCU.CompilationFlags == null)
						_MCU.CompilationFlags = new BSPEngine.ToolFlags();
					_MCU.CompilationFlags.CFLAGS = _MCU.CompilationFlags.CXXFLAGS = CFLAGS;
					_MCU.CompilationFlags.LDFLAGS = LDFLAGS;
					_MCU.CompilationFlags.ASFLAGS = ASFLAGS;
					_MCU.CompilationFlags.IncludeDirectories = SubstituteBSPRootAndFixSlashes(Includes, false);
					_MCU.CompilationFlags.PreprocessorMacros = Defines;
					_MCU.AdditionalSourceFiles = SubstituteBSPRootAndFixSlashes(ExtraSources, false);
					_MCU.CompilationFlags.LinkerScript = SubstituteBSPRootAndFixSlashes(LinkerScript, false);
					_MCU.CompilationFlags.COMMONFLAGS = COMMONFLAGS;

					var keilExtension = new BSPEngine.KeilExtension()
					{
						CPUType = KeilCPUType?.ID,
						EntryPoint = this.EntryPoint,
						FirstSymbol = FirstSymbol
					};
					// The Keil extension is kept only when a CPU type, entry point or first symbol
					// is set. Choosing "(none)" and leaving both texts empty removes it.
					if (keilExtension.CPUType != null || !string.IsNullOrEmpty(keilExtension.EntryPoint) || !string.IsNullOrEmpty(keilExtension.FirstSymbol))
						_MCU.KeilExtension = keilExtension;
					else
						_MCU.KeilExtension = null;


					// Text that does not parse keeps the previous address or size. Base addresses
					// are cast to uint without range checks, so larger values are truncated; sizes
					// are kept whole.
					ulong tmp;
					if (SizeFormatter.TryParse(RAMBase, out tmp))
						_MCU.RAMBase = (uint)tmp;
					if (SizeFormatter.TryParse(ROMBase, out tmp))
						_MCU.FLASHBase = (uint)tmp;
					if (SizeFormatter.TryParse(RAMSize, out tmp))
						_MCU.RAMSize = tmp;
					if (SizeFormatter.TryParse(ROMSize, out tmp))
						_MCU.FLASHSize = tmp;
					// Empty text clears the file. A path starting with "$(", or any path when
					// there is no BSP root, is stored as typed. A relative path is placed under
					// the BSP root; a rooted path stays as it is.
					if (string.IsNullOrEmpty(this.MCUDefinitionFile))
						_MCU.MCUDefinitionFile = null;
					else
						if (string.IsNullOrEmpty(_BSPRoot) || this.MCUDefinitionFile.StartsWith("$("))
						_MCU.MCUDefinitionFile = this.MCUDefinitionFile;
					else
						_MCU.MCUDefinitionFile = System.IO.Path.IsPathRooted(this.MCUDefinitionFile) ? this.MCUDefinitionFile : System.IO.Path.Combine(_BSPRoot, this.MCUDefinitionFile);
					return _MCU;
				}

				set
				{
					try
					{
						_SettingsLoadInProgress++;
						_MCU = value;
						ApplyMCU();
					}
					finally
					{
						_SettingsLoadInProgress--;
					}
				}
			}

			/// <summary>
			/// Copies the MCU into the editor properties. It does nothing when there is no MCU or
			/// it has no compilation flags, so earlier values stay in place.
			/// </summary>
			private void ApplyMCU()
			{
				var mcu = _MCU;
				if (mcu?.CompilationFlags == null)
					return;
				CFLAGS = mcu.CompilationFlags.CFLAGS;
				var ldFlags = mcu.CompilationFlags.Merge(null);
				ldFlags.LinkerScript = null;
				var ldFlagsStr = ldFlags.LDFLAGS;
				// The "same as CFLAGS" flags are set before the flag text. Matching text only
				// ticks the box and also copies the matching text into LDFLAGS or ASFLAGS.
				if (ldFlagsStr == mcu.CompilationFlags.CFLAGS)
				{
					LDFLAGSSameAsCFLAGS = true;
					LDFLAGS = ldFlagsStr;
				}
				else
				{
					LDFLAGSSameAsCFLAGS = false;
					LDFLAGS = ldFlagsStr;
				}

				if (mcu.CompilationFlags.ASFLAGS == mcu.CompilationFlags.CFLAGS)
				{
					ASFLAGSSameAsCFLAGS = true;
					ASFLAGS = mcu.CompilationFlags.ASFLAGS;
				}
				else
				{
					ASFLAGSSameAsCFLAGS = false;
					ASFLAGS = mcu.CompilationFlags.ASFLAGS;
				}

				if (string.IsNullOrEmpty(mcu.MCUDefinitionFile))
					MCUDefinitionFile = "";
				else
				{
					if (string.IsNullOrEmpty(_BSPRoot) || mcu.MCUDefinitionFile.StartsWith("$("))
						MCUDefinitionFile = mcu.MCUDefinitionFile;
					else
						MCUDefinitionFile = System.IO.Path.Combine(_BSPRoot, mcu.MCUDefinitionFile);
				}
				Includes = SubstituteBSPRootAndFixSlashes(_MCU.CompilationFlags.IncludeDirectories, true);
				Defines = _MCU.CompilationFlags.PreprocessorMacros;
				ExtraSources = SubstituteBSPRootAndFixSlashes(_MCU.AdditionalSourceFiles, true);
				LinkerScript = SubstituteBSPRootAndFixSlashes(_MCU.CompilationFlags.LinkerScript, true);
				COMMONFLAGS = _MCU.CompilationFlags.COMMONFLAGS;
				// IDs are compared, so an MCU with no Keil extension or CPU type selects the
				// "(none)" entry, whose ID is null.
				KeilCPUType = KeilCPUTypes?.FirstOrDefault(c => c.ID == _MCU.KeilExtension?.CPUType);
				this.EntryPoint = _MCU.KeilExtension?.EntryPoint;
				this.FirstSymbol = _MCU.KeilExtension?.FirstSymbol;
				// Values are shown as hex padded to at least eight digits; a FLASHBase of
				// 134217728 shows as "0x08000000".
				ROMBase = string.Format("0x{0:x8}", _MCU.FLASHBase);
				RAMBase = string.Format("0x{0:x8}", _MCU.RAMBase);
				ROMSize = string.Format("0x{0:x8}", _MCU.FLASHSize);
				RAMSize = string.Format("0x{0:x8}", _MCU.RAMSize);
			}

			/// <summary>
			/// Every property change raises SettingsChanged through OnSettingsChanged, which checks
			/// the load counter. Changing CFLAGS then copies it into LDFLAGS and ASFLAGS while their "same
			/// as" boxes are ticked.
			/// </summary>
			protected override void OnPropertyChanged(string name)
			{
				base.OnPropertyChanged(name);
				OnSettingsChanged(this, EventArgs.Empty);

				// These copies run after SettingsChanged has been raised for CFLAGS, and each one
				// raises its own. A single CFLAGS edit can therefore notify up to three times.
				if (name == "CFLAGS")
				{
					if (LDFLAGSSameAsCFLAGS)
						LDFLAGS = CFLAGS;
					if (ASFLAGSSameAsCFLAGS)
						ASFLAGS = CFLAGS;
				}
			}

			/// <summary>
			/// CFLAGS is set first, so any copies made through ticked boxes are then overwritten by
			/// the parsed ASFLAGS and LDFLAGS. The boxes are ticked only where the texts are
			/// identical. No load counter is held here, so each assignment is reported, and
			/// cancelling the dialog changes nothing.
			/// </summary>
			public void DetectFlags()
			{
				var dialog = new OpenFileDialog { Title = "Open Makefile", Filter = "Makefile|Makefile|All files (*.*)|*.*" };
				if (dialog.ShowDialog() == true)
				{
					var parser = new Makefile(dialog.FileName, null);
					parser.GetCompilerFlags(out string CFLAGS, out string ASFLAGS, out string LDFLAGS);
					this.CFLAGS = CFLAGS;
					this.ASFLAGS = ASFLAGS;
					this.LDFLAGS = LDFLAGS;
					ASFLAGSSameAsCFLAGS = CFLAGS == ASFLAGS;
					LDFLAGSSameAsCFLAGS = CFLAGS == LDFLAGS;
				}
			}
			public event EventHandler SettingsChanged;

			private void OnSettingsChanged(object sender, EventArgs e)
			{
				if (SettingsChanged != null && _SettingsLoadInProgress == 0)
					SettingsChanged(sender, e);
			}
			string[] _Defines;
			public string[] Defines { set { _Defines = value; OnPropertyChanged("Defines"); } get { return _Defines; } }
			string[] _Includes;
			public string[] Includes { set { _Includes = value; OnPropertyChanged("Includes"); } get { return _Includes; } }
			string[] _ExtraSources;
			public string[] ExtraSources { set { _ExtraSources = value; OnPropertyChanged("ExtraSources"); } get { return _ExtraSources; } }
			string _CFLAGS;
			public string CFLAGS { set { _CFLAGS = value; OnPropertyChanged("CFLAGS"); } get { return _CFLAGS; } }
			public bool LDFLAGSEnabled => !LDFLAGSSameAsCFLAGS;
			string _LDFLAGS;
			public string LDFLAGS { set { _LDFLAGS = value; OnPropertyChanged("LDFLAGS"); } get { return _LDFLAGS; } }

			BSPEngine.KeilCPUType[] _KeilCPUTypes;
			/// <summary>
			/// Built once, on first use, from the known Keil CPU types (treated as empty when
			/// null). A "(none)" entry with a null ID is added so that a missing CPU type can be
			/// shown and selected.
			/// </summary>
			public BSPEngine.KeilCPUType[] KeilCPUTypes => _KeilCPUTypes ?? (_KeilCPUTypes = KnownFiles.KeilCpuTypes.Value.EnsureNotNull().PrependSlow(new BSPEngine.KeilCPUType() { ID = null, Name = "(none)" }).ToArray());

			BSPEngine.KeilCPUType _KeilCPUType;
			public BSPEngine.KeilCPUType KeilCPUType { set { _KeilCPUType = value; OnPropertyChanged("KeilCPUType"); } get { return _KeilCPUType; } }
			string _RAMBase;
			public string RAMBase { set { _RAMBase = value; OnPropertyChanged("RAMBase"); } get { return _RAMBase; } }
			string _ROMBase;
			public string ROMBase { set { _ROMBase = value; OnPropertyChanged("ROMBase"); } get { return _ROMBase; } }
			string _RAMSize;
			public string RAMSize { set { _RAMSize = value; OnPropertyChanged("RAMSize"); } get { return _RAMSize; } }
			string _ROMSize;
			public string ROMSize { set { _ROMSize = value; OnPropertyChanged("ROMSize"); } get { return _ROMSize; } }
			string _EntryPoint;
			public string EntryPoint { set { _EntryPoint = value; OnPropertyChanged("EntryPoint"); } get { return _EntryPoint; } }
			string _FirstSymbol;
			public string FirstSymbol { set { _FirstSymbol = value; OnPropertyChanged("FirstSymbol"); } get { return _FirstSymbol; } }

			bool _LDFLAGSSameAsCFLAGS = true;
			/// <summary>
			/// Also raises LDFLAGSEnabled, so controls bound to it follow the box;
			/// ASFLAGSSameAsCFLAGS does the same for ASFLAGSEnabled.
			/// </summary>
			public bool LDFLAGSSameAsCFLAGS { set { _LDFLAGSSameAsCFLAGS = value; OnPropertyChanged("LDFLAGSSameAsCFLAGS"); OnPropertyChanged("LDFLAGSEnabled"); } get { return _LDFLAGSSameAsCFLAGS; } }
			public bool ASFLAGSEnabled => !ASFLAGSSameAsCFLAGS;

			string _ASFLAGS;
			public string ASFLAGS { set { _ASFLAGS = value; OnPropertyChanged("ASFLAGS"); } get { return _ASFLAGS; } }

			bool _ASFLAGSSameAsCFLAGS = true;
			public bool ASFLAGSSameAsCFLAGS { set { _ASFLAGSSameAsCFLAGS = value; OnPropertyChanged("ASFLAGSSameAsCFLAGS"); OnPropertyChanged("ASFLAGSEnabled"); } get { return _ASFLAGSSameAsCFLAGS; } }

			string _COMMONFLAGS;
			public string COMMONFLAGS { set { _COMMONFLAGS = value; OnPropertyChanged("COMMONFLAGS"); } get { return _COMMONFLAGS; } }

			string _MCUDefinitionFile;
			public string MCUDefinitionFile { set { _MCUDefinitionFile = value; OnPropertyChanged("MCUDefinitionFile"); } get { return _MCUDefinitionFile; } }

			string _LinkerScript;
			public string LinkerScript { set { _LinkerScript = value; OnPropertyChanged("LinkerScript"); } get { return _LinkerScript; } }
		}

		public ControllerImpl Controller { get; }

		/// <summary>
		/// The controller is created and subscribed before InitializeComponent, so anything set up
		/// from the markup already finds it.
		/// </summary>
		public InPlaceMCUEditor()
		{
			Controller = new ControllerImpl();
			Controller.SettingsChanged += Controller_SettingsChanged;
			InitializeComponent();
		}

		public static readonly DependencyProperty BSPRootProperty = DependencyProperty.Register("BSPRoot",
			typeof(string), typeof(InPlaceMCUEditor), new PropertyMetadata(null));

		public string BSPRoot { set { SetValue(BSPRootProperty, value); } get { return (string)GetValue(BSPRootProperty); } }

		public static readonly DependencyProperty MCUProperty = DependencyProperty.Register("MCU",
			typeof(BSPEngine.MCU), typeof(InPlaceMCUEditor), new PropertyMetadata(null));

		public BSPEngine.MCU MCU { set { SetValue(MCUProperty, value); } get { return (BSPEngine.MCU)GetValue(MCUProperty); } }

		public static readonly DependencyProperty IsKeilToolchainProperty = DependencyProperty.Register("IsKeilToolchain",
			typeof(bool), typeof(InPlaceMCUEditor), new PropertyMetadata(false));

		public bool IsKeilToolchain { set { SetValue(IsKeilToolchainProperty, value); } get { return (bool)GetValue(IsKeilToolchainProperty); } }

		/// <summary>
		/// Guard between the MCU property and the controller; it is raised while either side is
		/// pushing a value into the other.
		/// </summary>
		int _UpdateInProgress = 0;

		protected override void OnPropertyChanged(System.Windows.DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);

			// A BSPRoot change always reaches the controller. An MCU change is ignored while this
			// control is writing the MCU property itself.
			if (e.Property == BSPRootProperty)
				Controller.SetBSPRoot(e.NewValue as string);
			else if (e.Property == MCUProperty)
			{
				if (_UpdateInProgress > 0)
					return;
				try
				{
					_UpdateInProgress++;
					Controller.MCU = e.NewValue as BSPEngine.MCU;
				}
				finally
				{
					_UpdateInProgress--;
				}
			}
		}

		/// <summary>
		/// Writes the edited MCU into the MCU property while _UpdateInProgress is raised. This
		/// stops the resulting property change from being loaded back into the controller and
		/// starting a loop.
		/// </summary>
		private void Controller_SettingsChanged(object sender, EventArgs e)
		{
			if (_UpdateInProgress > 0)
				return;

			try
			{
				_UpdateInProgress++;
				BindingTarget.SetValueOrBind(this, MCUProperty, Controller.MCU, SetValueOptions.Current);
			}
			finally
			{
				_UpdateInProgress--;
			}
		}

		private void DetectFlags_Click(object sender, RoutedEventArgs e)
		{
			Controller.DetectFlags();
		}
	}
}
