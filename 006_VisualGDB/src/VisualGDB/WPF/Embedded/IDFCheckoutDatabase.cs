/*
 * Holds a list of ESP SDK checkouts as public members that XML serialization can read and write;
 * DatabaseFileName gives the file name. Each checkout has a version, a subdirectory and an SDK
 * type. Lookups try an exact match first and then one that ignores the subdirectory. DetectSDKType
 * classifies a checkout folder by the files it contains.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Serialization;
using ZalmeZa.Commands;
using SD = ZalmeZa;
using System.Runtime.CompilerServices;
using ZalmeZa;
using System.Xml.Schema;
using VisualGDB.Backend;

namespace VisualGDB.WPF.Embedded
{
	public class IDFCheckoutDatabase
	{
		public List<IDFCheckout> Checkouts = new List<IDFCheckout>();

		public const string DatabaseFileName = "IDFCheckouts.xml";

		public enum SDKType
		{
			Any,
			ESPIDF,
			ESPADF,
			RTOS_SDK
		}

		public class IDFCheckout
		{
			public SDKType Type { get; set; } = SDKType.ESPIDF;

			public IDFCheckout() { }

			public IDFCheckout(IDFCheckout another)
			{
				Version = another.Version;
				Subdirectory = another.Subdirectory;
			}

			public override string ToString()
			{
				return Version + " in " + Subdirectory;
			}

			/// <summary>
			/// Left out of the XML, so a deserialized checkout has false here until it is set
			/// again.
			/// </summary>
			[XmlIgnore]
			public bool IsMissing { get; set; }

			public string Version { get; set; }

			public string Subdirectory { get; set; }

			public string UserFriendlyType { get { return FormatSDKType(Type); } }

			public override bool Equals(object obj)
			{
				var other = obj as IDFCheckout;
				return other != null && Version == other.Version && Subdirectory == other.Subdirectory;
			}

			public override int GetHashCode()
			{
				var hashCode = -105785817;
				hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Version);
				hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Subdirectory);
				hashCode = hashCode * -1521134295 + EqualityComparer<SDKType>.Default.GetHashCode(Type);
				return hashCode;
			}

			/// <summary>
			/// A strict match needs equal subdirectory, version and type. A relaxed match ignores
			/// the subdirectory, so "v4.4 in esp-idf" matches "v4.4 in idf2" of the same type. A
			/// null argument gives false.
			/// </summary>
			public bool MatchesCheckout(IDFCheckout anotherCheckout, bool relaxedMatch)
			{
				if (anotherCheckout == null)
					return false;
				if (relaxedMatch)
					return Version == anotherCheckout.Version && Type == anotherCheckout.Type;
				else
					return Subdirectory == anotherCheckout.Subdirectory && Version == anotherCheckout.Version && Type == anotherCheckout.Type;
			}

			/// <summary>
			/// True only when toolchainDir\Subdirectory\components\adf_utils\CMakeLists.txt exists.
			/// A null toolchain dir or subdirectory gives false.
			/// </summary>
			public bool IsCMakeCompatibleADF(string toolchainDir)
			{
				if (toolchainDir == null || Subdirectory == null)
					return false;
				string utilsDir = Path.Combine(toolchainDir, Subdirectory, "components\\adf_utils\\CMakeLists.txt");
				if (!File.Exists(utilsDir))
					return false;
				return true;
			}
		}

		/// <summary>
		/// Any, and any value not listed here, is shown as the generic "SDK".
		/// </summary>
		public static string FormatSDKType(SDKType type)
		{
			switch (type)
			{
				case SDKType.ESPADF:
					return "ESP-ADF";
				case SDKType.ESPIDF:
					return "ESP-IDF";
				case SDKType.RTOS_SDK:
					return "RTOS SDK";
				default:
					return "SDK";
			}
		}

		public IDFCheckout TryLocateBestMatch(IDFCheckout checkout)
		{
			return TryLocateBestMatch(Checkouts, checkout);
		}

		/// <summary>
		/// The whole list is searched for a strict match before any relaxed one, so an exact
		/// subdirectory wins over an earlier entry with only the same version and type. A null
		/// checkout or list gives null, unless returnFirstIfNoneFound picks the first entry; that
		/// is still null for an empty or null list.
		/// </summary>
		public static IDFCheckout TryLocateBestMatch(IEnumerable<IDFCheckout> Checkouts, IDFCheckout checkout,
			bool returnFirstIfNoneFound = false)
		{
			var result = checkout != null && Checkouts != null
							? (Checkouts.FirstOrDefault(c => c.MatchesCheckout(checkout, false)) ?? Checkouts.FirstOrDefault(c => c.MatchesCheckout(checkout, true)))
							: null;

			if (result == null && returnFirstIfNoneFound)
				result = Checkouts?.FirstOrDefault();

			return result;
		}

		/// <summary>
		/// Checks run in order: a components\esp8266 folder means RTOS SDK, then a project.mk
		/// containing ADF_PATH means ESP-ADF. Anything else, including a missing folder, counts as
		/// ESP-IDF.
		/// </summary>
		public static SDKType DetectSDKType(string dir)
		{
			if (Directory.Exists(Path.Combine(dir, "components\\esp8266")))
				return SDKType.RTOS_SDK;

			string projectMk = Path.Combine(dir, "project.mk");
			
			if (File.Exists(projectMk) && File.ReadAllText(projectMk).Contains("ADF_PATH"))
				return SDKType.ESPADF;
			return SDKType.ESPIDF;
		}
	}
}
