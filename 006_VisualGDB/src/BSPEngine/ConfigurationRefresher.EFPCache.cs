using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BSPEngine
{
	public partial class ConfigurationRefresher
	{
		/// <summary>
		/// The embedded frameworks a device can use: those of its own BSP first, then those of the
		/// framework packages installed for the BSP's toolchain, looked up by ID or class ID and
		/// kept once found.
		/// </summary>
		public class EFPCache
		{
			readonly LoadedBSP.ConfiguredMCU _MCU;
			readonly Dictionary<string, EmbeddedFramework> _Found = new Dictionary<string, EmbeddedFramework>();
			EmbeddedFramework[] _Installed;

			public EFPCache(LoadedBSP.ConfiguredMCU mcu)
			{
				_MCU = mcu;
			}

			/// <summary>
			/// Resolves framework references as projects keep them ("ID" or "ID@version"; the
			/// version is not used for the lookup). Throws when a reference matches no framework.
			/// </summary>
			public EmbeddedFramework[] ResolveFromStringRepresentation(IEnumerable<string> references)
			{
				var result = new List<EmbeddedFramework>();
				foreach (var reference in references ?? Enumerable.Empty<string>())
				{
					if (string.IsNullOrEmpty(reference))
						continue;
					int at = reference.IndexOf('@');
					string id = at < 0 ? reference : reference.Substring(0, at);
					var fw = Find(id) ?? throw new System.Exception("Unknown embedded framework: " + id);
					if (!result.Contains(fw))
						result.Add(fw);
				}
				return result.ToArray();
			}

			EmbeddedFramework Find(string id)
			{
				if (_Found.TryGetValue(id, out var fw))
					return fw;
				var bsp = _MCU?.MCU?.BSP;
				fw = bsp?.BSP?.Frameworks?.FirstOrDefault(f => f.ID == id || f.ClassID == id);
				if (fw == null)
				{
					if (_Installed == null)
						_Installed = HostHelpers.BspManager?.EnumerateFrameworks(bsp?.Toolchain)?.ToArray() ?? new EmbeddedFramework[0];
					fw = _Installed.FirstOrDefault(f => f.ID == id) ?? _Installed.FirstOrDefault(f => f.ClassID == id);
				}
				if (fw != null)
					_Found[id] = fw;
				return fw;
			}
		}
	}
}
