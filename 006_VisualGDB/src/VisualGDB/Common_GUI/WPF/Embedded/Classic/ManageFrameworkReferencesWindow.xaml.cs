using System;
using System.Collections.Generic;
using System.Linq;
using BSPEngine;
using VelmeNex.WPF.Basics;
using VisualGDB.GUI.WPF;

namespace VisualGDB.Common_GUI.WPF.Embedded.Classic
{
	/// <summary>
	/// Lets the user choose which frameworks a BSP reference of an embedded CMake project pulls
	/// in: the frameworks of the BSP that fit its device and the shared ones for its toolchain,
	/// with the referenced ones checked.
	/// </summary>
	partial class ManageFrameworkReferencesWindow
	{
		public ControllerImpl Controller { get; }

		public ManageFrameworkReferencesWindow(IEnumerable<EmbeddedFramework> frameworks, IEnumerable<string> referencedIDs)
		{
			Controller = new ControllerImpl(frameworks, referencedIDs);
			InitializeComponent();
			AdvancedMessageBox.FixWindowParent(this);
		}

		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			public ControllerImpl(IEnumerable<EmbeddedFramework> frameworks, IEnumerable<string> referencedIDs)
			{
				// A reference may name a framework by its ID or by its class ID.
				var referenced = new HashSet<string>(referencedIDs ?? new string[0], StringComparer.InvariantCultureIgnoreCase);
				Frameworks = frameworks
					.Select(fw => new FrameworkEntry(fw) { IsReferenced = referenced.Contains(fw.ID ?? "") || (fw.ClassID != null && referenced.Contains(fw.ClassID)) })
					.OrderBy(e => e.Name, StringComparer.InvariantCultureIgnoreCase)
					.ToArray();
			}

			public FrameworkEntry[] Frameworks { get; }
		}

		public class FrameworkEntry : NotifyPropertyChangedImpl
		{
			public readonly EmbeddedFramework Framework;

			public FrameworkEntry(EmbeddedFramework framework) { Framework = framework; }

			public string Name => Framework.UserFriendlyName ?? Framework.ID;
			public string ID => Framework.ID;

			bool _IsReferenced;
			public bool IsReferenced
			{
				get => _IsReferenced;
				set { _IsReferenced = value; OnPropertyChanged(nameof(IsReferenced)); }
			}
		}

		/// <summary>
		/// The frameworks a device can reference: those of its BSP that fit the device, then the
		/// shared ones installed for the BSP's toolchain. One framework is listed once, by its
		/// reference ID (class ID, else ID); the BSP's own copy wins.
		/// </summary>
		public static List<EmbeddedFramework> CollectFrameworks(LoadedBSP.ConfiguredMCU mcu)
		{
			var result = new List<EmbeddedFramework>();
			var seen = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
			foreach (var fw in mcu?.BSP?.BSP?.Frameworks ?? new EmbeddedFramework[0])
				if (fw != null && fw.IsCompatibleWithMCU(mcu.ExpandedMCU?.ID) && seen.Add(fw.IDForReferenceList ?? ""))
					result.Add(fw);
			if (mcu?.BSP?.Toolchain != null)
				foreach (var fw in HostHelpers.BspManager.EnumerateFrameworks(mcu.BSP.Toolchain))
					if (fw != null && fw.IsCompatibleWithMCU(mcu.ExpandedMCU?.ID) && seen.Add(fw.IDForReferenceList ?? ""))
						result.Add(fw);
			return result;
		}

		/// <summary>
		/// The reference IDs of the chosen frameworks and, repeatedly, of the frameworks they
		/// require that are known here.
		/// </summary>
		public static string[] WithRequiredFrameworks(IEnumerable<EmbeddedFramework> chosen, IEnumerable<EmbeddedFramework> known)
		{
			var byID = new Dictionary<string, EmbeddedFramework>(StringComparer.InvariantCultureIgnoreCase);
			foreach (var fw in known)
			{
				if (fw.ID != null)
					byID[fw.ID] = fw;
				if (fw.ClassID != null)
					byID[fw.ClassID] = fw;
			}

			var result = new List<string>();
			var seen = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
			var pending = new Queue<EmbeddedFramework>(chosen);
			while (pending.Count > 0)
			{
				var fw = pending.Dequeue();
				if (!seen.Add(fw.IDForReferenceList ?? ""))
					continue;
				result.Add(fw.IDForReferenceList);
				foreach (var required in fw.RequiredFrameworks ?? new string[0])
					if (byID.TryGetValue(required, out var requiredFramework))
						pending.Enqueue(requiredFramework);
			}
			return result.ToArray();
		}

		/// <summary>
		/// Shows the frameworks the BSP reference of the target can use and writes the checked ones
		/// (with the frameworks they require) into the project's embedded profile. Nothing changes
		/// when the user cancels or leaves the list as it was.
		/// </summary>
		public static void Run(EmbeddedCMakeProject project, ProjectModel.BuildTarget target)
		{
			project.Model.UpdateEmbeddedProfile(target, (profile, mcu) =>
			{
				if (mcu == null)
					throw new Exception("Failed to load the device of " + target?.Info?.name);
				var frameworks = CollectFrameworks(mcu);
				var wnd = new ManageFrameworkReferencesWindow(frameworks, profile.ReferencedFrameworks);
				if (HostHelpers.ShowWindowDialog(wnd) != true)
					return false;

				var newReferences = WithRequiredFrameworks(wnd.Controller.Frameworks.Where(e => e.IsReferenced).Select(e => e.Framework), frameworks);
				var oldReferences = profile.ReferencedFrameworks ?? new string[0];
				// References of frameworks not listed here (not installed any more) are kept.
				var listed = new HashSet<string>(frameworks.SelectMany(fw => new[] { fw.ID, fw.ClassID }).Where(s => s != null), StringComparer.InvariantCultureIgnoreCase);
				var references = oldReferences.Where(r => !listed.Contains(r ?? "")).Concat(newReferences).ToArray();
				if (new HashSet<string>(references, StringComparer.InvariantCultureIgnoreCase).SetEquals(oldReferences))
					return false;

				profile.ReferencedFrameworks = references;
				return true;
			});
		}
	}
}
