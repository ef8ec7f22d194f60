using System;
using System.Collections.Generic;

namespace BSPEngine
{
	/// <summary>
	/// A loaded debug method together with the settings a project saved for it.
	/// </summary>
	public class ConfiguredDebugMethod : LoadedBSP.LoadedDebugMethod
	{
		public readonly DebugMethodReference Context;
		/// <summary>
		/// The method's $$NAME$$ values; filled by the controller from the saved configuration.
		/// </summary>
		public Dictionary<string, string> Parameters;

		/// <summary>
		/// A method without a controller of its own gets the one defaultController makes; it is
		/// called once Context is set, so it can read the saved configuration.
		/// </summary>
		public ConfiguredDebugMethod(LoadedBSP.LoadedDebugMethod method, DebugMethodReference context, Func<ConfiguredDebugMethod, IDebugMethodController> defaultController)
		{
			Directory = method.Directory;
			Method = method.Method;
			Extension = method.Extension;
			LiveMemoryEngine = method.LiveMemoryEngine;
			Context = context;
			Controller = method.Controller ?? defaultController?.Invoke(this);
		}
	}
}
