using System.Collections.Generic;
using System.IO;
using BSPEngine;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// The debug methods that can be chosen by hand, without a BSP that lists them (for kernel
	/// and other targets that have no BSP): every method of every installed debug package.
	/// </summary>
	public static class DebugMethodSource
	{
		public static IEnumerable<LoadedBSP.LoadedDebugMethod> GetAllManuallySelectableMethods()
		{
			var manager = HostHelpers.BspManager;
			if (manager == null)
				return null;
			var result = new List<LoadedBSP.LoadedDebugMethod>();
			foreach (var package in manager.EnumerateDebugPackages())
			{
				foreach (var method in package.Package?.SupportedDebugMethods ?? new DebugMethod[0])
				{
					var loaded = new LoadedBSP.LoadedDebugMethod { Directory = package.Directory, Method = method, Package = package.Package };
					loaded.LoadExtension();
					result.Add(loaded);
				}
			}
			return result;
		}
	}
}
