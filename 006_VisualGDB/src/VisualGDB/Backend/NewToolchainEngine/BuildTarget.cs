using System;
using BSPEngine;
using ZalmeZa.Commands;

namespace VisualGDB.Backend.NewToolchainEngine
{
	/// <summary>
	/// The kind of toolchain a project builds with and the host it builds on (null for this
	/// machine). Toolchain selection lists the toolchains discovered for them that pass Filter.
	/// </summary>
	public class BuildTarget
	{
		public readonly ToolchainType Type;
		public readonly RemoteHostSettings Host;

		/// <summary>
		/// Narrows the discovered toolchains; with none set, every discovered toolchain can be
		/// chosen.
		/// </summary>
		public Func<ISelectableToolchain, bool> Filter { get; set; } = toolchain => true;

		public BuildTarget(ToolchainType type, RemoteHostSettings host)
		{
			Type = type;
			Host = host;
		}
	}
}
