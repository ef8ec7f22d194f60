using System.Collections.Generic;
using BSPEngine;

/// <summary>
/// The sample a new embedded project starts from, with the values chosen for its parameters and
/// its frameworks.
/// </summary>
public class ConfiguredSample
{
	/// <summary>
	/// A sample as found on disk: its definition and the directory its files are copied from.
	/// </summary>
	public class LoadedSample
	{
		public EmbeddedProjectSample Sample;
		public string Directory;
		/// <summary>
		/// The files are copied without expanding variables in them.
		/// </summary>
		public bool AllFilesCopiedAsIs;
		/// <summary>
		/// Only the files named by the project are copied, not the whole directory.
		/// </summary>
		public bool NoImplicitCopy;
		/// <summary>
		/// The test framework sample that goes with this one, if any.
		/// </summary>
		public object RelatedTestSample;
	}

	public LoadedSample Sample;
	/// <summary>
	/// Values of the sample's own parameters, substituted into its files.
	/// </summary>
	public Dictionary<string, string> Parameters;
	public EmbeddedFramework[] Frameworks;
	/// <summary>
	/// Values chosen for the configurable properties of the frameworks.
	/// </summary>
	public Dictionary<string, string> FrameworkParameters;
}
