/*
 * Holds cached raw GCC specs for a toolchain along with its GCC and G++ paths. Each fetched pair,
 * keyed by C++ mode, arguments and toolchain override, is stored as an Entry in a flat array.
 */
using BSPEngine;
using System.Collections.Generic;
using System.Linq;

namespace VisualGDB.Backend.AdvancedProjectHelpers
{
	public class ImplicitFlagCache
	{
		public string GCC, GXX;
		public Entry[] CachedFlags;

		public struct GCCArgumentsKey
		{
			public bool IsCXX;
			public string Arguments;
			public string ToolchainOverride;
		}

		public struct Entry
		{
			public GCCArgumentsKey Key;
			public RawGCCSpecs Specs;
		}

		public ImplicitFlagCache()
		{
		}

		public ImplicitFlagCache(Wizard.Toolchains.ToolchainDefinition toolchain, IEnumerable<KeyValuePair<GCCArgumentsKey, RawGCCSpecs>> fetchedSpecDict)
		{
			// A null toolchain leaves both compiler fields null.
			GCC = toolchain?.GCC;
			GXX = toolchain?.GXX;
			CachedFlags = fetchedSpecDict.Select(kv => new Entry { Key = kv.Key, Specs = kv.Value }).ToArray();
		}
	}
}
