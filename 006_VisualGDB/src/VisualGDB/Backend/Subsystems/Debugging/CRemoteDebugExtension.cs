/*
 * Holds the XML-serializable settings for remote debugging: deployment path and mode, terminal and
 * X11 options, running GDB under sudo, library path, symbol handling, Valgrind-based dynamic
 * analysis and code coverage. The XmlType and XmlInclude attributes tie each class to an element
 * name, so the abstract analyzer settings read back as the right subclass. Clone methods make
 * shallow copies, except that CodeCoverageSettings also copies its directory list entry by entry.
 * SharedLibrarySymbolSettings decides which shared libraries get their symbols loaded.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using VisualGDBProjectHelpers;
using MeldeTia.Tools;

namespace VisualGDB.Backend.Subsystems.Debugging
{
	[XmlType("com.visualgdb.debug.remote")]
	public class RemoteDebugSubsystemSettings : LocalDebugSubsystemSettings
	{
		public string DeploymentTargetPath;
		public string CustomTerminalProgram;
		public X11Mode X11WindowMode;
		public bool KeepConsoleAfterExit;

		public bool RunGDBUnderSudo = false;

		/// <summary>
		/// Auto is the default; a legacy SkipDeployment element can switch it to Never through
		/// V42CompatibilityHelper.
		/// </summary>
		public DeploymentCondition DeploymentMode = DeploymentCondition.Auto;

		public string LdLibraryPath;
		public bool StripDebugSymbolsDuringDeployment = false;
		public bool SuppressTTYCreation = false;
		public ValgrindDynamicAnalysisSettings DynamicAnalysis;
		public CodeCoverageSettings CodeCoverage;

		public SharedLibrarySymbolSettings SharedLibrarySymbols;

		public bool IndexDebugSymbols = false;
		public string SymbolIndexDirectory;

		/// <summary>
		/// Left for compatibility with VisualGDB 4.x.
		/// </summary>
		[XmlAnyElement("SkipDeployment")]
		public XmlNode[] V42CompatibilityHelper
		{
			// Returns null so the legacy element is never written back; it exists only to read
			// older files.
			get { return null; }
			// A first node whose text is "true" in any letter case gives Never, any other text
			// gives Auto; an exception while reading that node is swallowed and DeploymentMode
			// keeps its previous value.
			set { if (value == null || value.Length < 0) return; try { if (StringComparer.InvariantCultureIgnoreCase.Compare(value[0].InnerText, "true") == 0) DeploymentMode = DeploymentCondition.Never; else DeploymentMode = DeploymentCondition.Auto; } catch { } }
		}

		public enum DeploymentCondition
		{
			Auto,
			Always,
			Never,
		};

		public bool DeployWhenLaunchedWithoutDebugging = true;

		public RemoteDebugSubsystemSettings()
		{

		}

		public enum AnalyzerToolType
		{
			Memcheck,
			Helgrind,
			DRD,
			Custom
		}

		/// <summary>
		/// Each XML type name identifies a concrete analyzer subclass; Type is excluded from XML
		/// because the element name already determines it.
		/// </summary>
		[XmlType("com.dravidor.analyzers.valgrind.rdr")]
		public class DRDSettings : ValgrindDynamicAnalysisSettings
		{
			[XmlIgnore]
			public override AnalyzerToolType Type => AnalyzerToolType.DRD;
		}

		[XmlType("com.dravidor.analyzers.valgrind.helgrind")]
		public class HelgrindSettings : ValgrindDynamicAnalysisSettings
		{
			[XmlIgnore]
			public override AnalyzerToolType Type => AnalyzerToolType.Helgrind;
		}

		[XmlType("com.dravidor.analyzers.valgrind.memcheck")]
		public class MemcheckSettings : ValgrindDynamicAnalysisSettings
		{
			[XmlIgnore]
			public override AnalyzerToolType Type => AnalyzerToolType.Memcheck;

			/// <summary>
			/// Only Memcheck has this option; it defaults to summary.
			/// </summary>
			public MemoryLeakCheckMode LeakCheckMode { get; set; } = MemoryLeakCheckMode.summary;
		}

		[XmlType("com.dravidor.analyzers.valgrind.custom")]
		public class CustomAnalyzerSettings : ValgrindDynamicAnalysisSettings
		{
			[XmlIgnore]
			public override AnalyzerToolType Type => AnalyzerToolType.Custom;
		}

		public class CoverageFileDirectorySet
		{
			public string BuildTimeDirectory { get; set; }
			public string RuntimeDirectory { get; set; }
			public string BaseDirectory { get; set; }

			public CoverageFileDirectorySet Clone()
			{
				// A shallow copy is a full copy here because every property is a string.
				return (CoverageFileDirectorySet)MemberwiseClone();
			}
		}

		public class CodeCoverageSettings
		{
			public const string DefaultCoverageReportDirectory = "$(ProjectDir)\\CoverageReports";
			public bool Enabled { get; set; }
			public string CoverageReportDirectory { get; set; } = DefaultCoverageReportDirectory;
			public string GCovExecutableOverride { get; set; }
			public ObservableCollection<CoverageFileDirectorySet> ExtraCoverageFileDirectories { get; set; } = new ObservableCollection<CoverageFileDirectorySet>();
			public string[] SystemDirectoryPrefixes { get; set; }

			public CodeCoverageSettings Clone()
			{
				// MemberwiseClone would share the collection, so it is replaced by a new one
				// holding cloned entries and edits to the copy's list leave the original alone;
				// the SystemDirectoryPrefixes array reference stays shared between both.
				var result = (CodeCoverageSettings)MemberwiseClone();
				result.ExtraCoverageFileDirectories = new ObservableCollection<CoverageFileDirectorySet>(ExtraCoverageFileDirectories.Select(d => d.Clone()));
				return result;
			}
		}

		[XmlInclude(typeof(CustomAnalyzerSettings))]
		[XmlInclude(typeof(MemcheckSettings))]
		[XmlInclude(typeof(HelgrindSettings))]
		[XmlInclude(typeof(DRDSettings))]
		public abstract class ValgrindDynamicAnalysisSettings
		{
			[XmlIgnore]
			public abstract AnalyzerToolType Type { get; }

			public string ExtraArguments { get; set; }
			public int GDBPort { get; set; } = 2000;
			/// <summary>
			/// Virtual so subclasses can deepen the copy; MemberwiseClone already copies value
			/// members such as LeakCheckMode.
			/// </summary>
			public virtual ValgrindDynamicAnalysisSettings Clone() => (ValgrindDynamicAnalysisSettings)MemberwiseClone();
		}
	}

	public class SharedLibrarySymbolSettings
	{
		public Entry[] KnownLibraries;
		public bool LoadSymbolsForUnknownLibraries = true;
		/// <summary>
		/// True only when unknown libraries get symbols and KnownLibraries is null or empty; a
		/// single entry, even one with LoadSymbols set, makes it false.
		/// </summary>
		public bool LoadAllSymbols => LoadSymbolsForUnknownLibraries && KnownLibraries.IsNullOrEmpty();

		public struct Entry
		{
			public string Name;
			public bool LoadSymbols;
		}
	}
}
