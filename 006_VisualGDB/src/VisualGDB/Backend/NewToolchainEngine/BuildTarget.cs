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

		/// <summary>
		/// A target for one GNU target triplet (e.g. "arm-none-eabi"): only toolchains built for
		/// it, or compatible with it, can be chosen. A custom toolchain counts when its target
		/// name matches.
		/// </summary>
		public BuildTarget(ToolchainType type, string gnuTarget, RemoteHostSettings host)
			: this(type, host)
		{
			GNUTarget = gnuTarget;
			if (!string.IsNullOrEmpty(gnuTarget))
				Filter = toolchain => MatchesGNUTarget(toolchain as ManagedToolchain, gnuTarget);
		}

		/// <summary>
		/// A target on this machine for the GNU target of a BSP toolchain: the toolchains built for
		/// it, or compatible with it, can be chosen (any toolchain when it is null).
		/// </summary>
		public BuildTarget(ToolchainType type, LoadedToolchain toolchain)
			: this(type, toolchain?.Toolchain?.GNUTargetID, null)
		{
		}

		/// <summary>The GNU target triplet the toolchains must build for; null for any.</summary>
		public readonly string GNUTarget;

		static bool MatchesGNUTarget(ManagedToolchain toolchain, string gnuTarget)
		{
			if (toolchain == null)
				return false;
			var definition = toolchain.BSPToolchain?.Toolchain;
			if (definition != null)
				return definition.GNUTargetID == gnuTarget || definition.CompatibleTargetID == gnuTarget;
			return toolchain.CustomToolchain?.Target == gnuTarget;
		}
	}
}
