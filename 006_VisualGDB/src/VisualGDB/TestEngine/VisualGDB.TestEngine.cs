/*
 * Object model for a test framework description, read with XmlSerializer. It holds shared and
 * per-toolchain sections, plus the polymorphic test selection, report channel and hook types,
 * which are registered with XmlInclude so derived elements can be deserialized. The MergeWith
 * overloads layer one section onto another. List fields are combined through LoadedBSP.Combine,
 * single settings are replaced when the incoming section sets them, and each subclass calls its
 * base before handling its own fields. Because later merges override earlier ones, the order in
 * which sections are merged decides the result.
 */
using System;
using System.Xml.Serialization;
using BSPEngine;

namespace VisualGDB.TestEngine
{
	public class TestFrameworkDefinition
	{
		/// <summary>
		/// Name of the XML file this class is deserialized from.
		/// </summary>
		public const string FrameworkDefinitionFileName = "TestFramework.xml";
		public const string ProjectFolderName = "Test Framework";
		public const string DefaultTestFrameworkSubdirectory = "TestFramework";
		public const string TimeoutSettingName = "com.dravidor.testsettings.timeout";
		public string ID;
		public string Name;
		public string Version;

		public string MinimumEngineVersion;

		public TestPlatformBuild Common;
		public EmbeddedTestPlatform Embedded;
		public TestPlatform Linux;
		public TestPlatform Windows;
		public AndroidTestPlatform AndroidCommandLine;
		public AndroidTestPlatform AndroidApp;

		/// <summary>
		/// Starts as true, so a definition that omits this element stays C++-only.
		/// </summary>
		public bool CPPOnly = true;

		public BSPEngine.FileCondition[] FileConditions;

		public class TestPlatformBuild
		{
			public string[] AdditionalSourceFiles;
			public string[] AdditionalHeaderFiles;
			public string[] AdditionalIncludeDirs;
			public string[] AdditionalPreprocessorMacros;
			public string[] AdditionalLibraries;
			public PropertyList ConfigurableProperties;

			public TestFrameworkSample[] Samples;
			public string[] IncludeLines;
			public string[] InitializationLines;
			public string[] RequiredFunctions;
			public TestDiscoverer[] TestDiscoverers;
			public TestDiscoverer[] AdvancedTestDiscoverers;
			public TestAttributeDiscoverer[] AttributeDiscoverers;
			public TestHook[] TestHooks;

			public string ProjectSubdirectory;

			/// <summary>
			/// A null section leaves everything unchanged. Which overload runs depends on the
			/// argument's static type, so passing Common only merges these base fields.
			/// </summary>
			public void MergeWith(TestPlatformBuild other)
			{
				if (other == null)
					return;

				AdditionalSourceFiles = LoadedBSP.Combine(AdditionalSourceFiles, other.AdditionalSourceFiles);
				AdditionalHeaderFiles = LoadedBSP.Combine(AdditionalHeaderFiles, other.AdditionalHeaderFiles);
				AdditionalIncludeDirs = LoadedBSP.Combine(AdditionalIncludeDirs, other.AdditionalIncludeDirs);
				AdditionalPreprocessorMacros = LoadedBSP.Combine(AdditionalPreprocessorMacros, other.AdditionalPreprocessorMacros);
				AdditionalLibraries = LoadedBSP.Combine(AdditionalLibraries, other.AdditionalLibraries);
				Samples = LoadedBSP.Combine(Samples, other.Samples);
				IncludeLines = LoadedBSP.Combine(IncludeLines, other.IncludeLines);
				// Replaced wholesale instead of combined, and only by a non-empty array. An empty
				// or missing list keeps the earlier lines.
				if (other.InitializationLines != null && other.InitializationLines.Length > 0)
					InitializationLines = other.InitializationLines;
				RequiredFunctions = LoadedBSP.Combine(RequiredFunctions, other.RequiredFunctions);
				TestDiscoverers = LoadedBSP.Combine(TestDiscoverers, other.TestDiscoverers);
				TestHooks = LoadedBSP.Combine(TestHooks, other.TestHooks);

				// Later non-null value wins. A section without a subdirectory keeps the inherited
				// one.
				ProjectSubdirectory = other.ProjectSubdirectory ?? ProjectSubdirectory;

				AdvancedTestDiscoverers = LoadedBSP.Combine(AdvancedTestDiscoverers, other.AdvancedTestDiscoverers);
				AttributeDiscoverers = LoadedBSP.Combine(AttributeDiscoverers, other.AttributeDiscoverers);
				// The first non-null property list is adopted as-is, and later ones are imported
				// into it.
				if (other.ConfigurableProperties != null)
				{
					if (ConfigurableProperties == null)
						ConfigurableProperties = other.ConfigurableProperties;
					else
						ConfigurableProperties.Import(other.ConfigurableProperties);
				}
			}
		}

		public class TestPlatform : TestPlatformBuild
		{
			public TestSelectionModeBase TestSelection;
			public TestReportChannelBase TestReportChannel;

			/// <summary>
			/// Selection mode and report channel are replaced only when the incoming section
			/// defines them. For example, Common plus Linux with no TestSelection keeps the one
			/// from Common.
			/// </summary>
			public void MergeWith(TestPlatform other)
			{
				if (other == null)
					return;
				base.MergeWith(other);
				TestSelection = other.TestSelection != null ? other.TestSelection : TestSelection;
				TestReportChannel = other.TestReportChannel != null ? other.TestReportChannel : TestReportChannel;
			}
		}

		public class EmbeddedTestPlatform : TestPlatform
		{
			public string[] RequiredFrameworks;

			/// <summary>
			/// Needs a non-null argument: the base call tolerates null, but the next line reads
			/// from other.
			/// </summary>
			public void MergeWith(EmbeddedTestPlatform other)
			{
				base.MergeWith(other);
				RequiredFrameworks = LoadedBSP.Combine(RequiredFrameworks, other.RequiredFrameworks);
			}
		}

		public class AndroidTestPlatform : TestPlatform
		{
			public bool InheritsFromLinux;
			public bool UsesSTL;
			public bool UsesExceptions;

			/// <summary>
			/// Needs a non-null argument. The three flags are copied unconditionally, so the last
			/// Android section merged decides them, even when its value is false.
			/// </summary>
			public void MergeWith(AndroidTestPlatform other)
			{
				base.MergeWith(other);
				InheritsFromLinux = other.InheritsFromLinux;
				UsesSTL = other.UsesSTL;
				UsesExceptions = other.UsesExceptions;
			}
		}

		public class TestFrameworkSample
		{
			public string UserFriendlyName;
			public string[] Files;
		}
	}

	/// <summary>
	/// Lists the derived selection modes so XmlSerializer can recognize them by element type.
	/// </summary>
	[XmlInclude(typeof(TestSelectionModeBase.HookBasedTestSelection)), XmlInclude(typeof(TestSelectionModeBase.ArgumentBasedTestSelection)), XmlInclude(typeof(TestSelectionModeBase.HookBasedTestSelectionViaNames)), XmlInclude(typeof(ESPIDFTestSelection))]
	public abstract class TestSelectionModeBase
	{
		public class HookBasedTestSelection : TestSelectionModeBase
		{
			public string HookedEntry;
			public string TestCountExpression;
			public string AddressOfTestArrayExpression;
		}

		public class HookBasedTestSelectionViaNames : HookBasedTestSelection
		{
			public string TestNameExpression;
		}

		public class ArgumentBasedTestSelection : TestSelectionModeBase
		{
			public string GlobalArgumentTemplate;
			public string PerTestArgumentTemplate;
			public string PerTestArgumentSeparator;
			public string ResponseFileFormat;
			/// <summary>
			/// Defaults to 131072 characters when the XML does not set a limit.
			/// </summary>
			public int CommandLineLengthLimit = 128 * 1024;
			public MeldeTia.SerializableRegex TestIDRegex;
			public TestIDType IDType;
		}

		public enum TestIDType
		{
			UniqueID,
			SecondaryID,
		}
	}

	/// <summary>
	/// Derived report channels registered for XML deserialization. The concrete type decides how
	/// results travel back from the target.
	/// </summary>
	[XmlInclude(typeof(TestReportChannelBase.SemihostingBasedTestChannel)), XmlInclude(typeof(TestReportChannelBase.PipeBasedTestChannelWithEnv)), XmlInclude(typeof(TestReportChannelBase.LocalSocketTestChannelWithHook)), XmlInclude(typeof(TestReportChannelBase.LocalSocketTestChannelWithEnv)), XmlInclude(typeof(ESPIDFTestReportingChannel))]
	public abstract class TestReportChannelBase
	{
		public class SemihostingBasedTestChannel : TestReportChannelBase
		{
			public int ChannelNumber;
		}

		public class PipeBasedTestChannelBase : TestReportChannelBase
		{
			public string PipeTimestampVariableName;
		}

		public class PipeBasedTestChannelWithEnv : PipeBasedTestChannelBase
		{
			public string EnvironmentVariableName;
		}

		public class LocalSocketTestChannelWithEnv : PipeBasedTestChannelWithEnv
		{
			public string SocketReadyHook;
		}

		public class LocalSocketTestChannelWithHook : PipeBasedTestChannelBase
		{
			public string ChannelSelectionHook;
			public string PipeNameAreaAddress;
			public string SocketReadyHook;
		}
	}

	/// <summary>
	/// Hooks are serialized polymorphically. Each one carries an expression, a Required flag and a
	/// count of skipped frames.
	/// </summary>
	[XmlInclude(typeof(GenericFailHook)), XmlInclude(typeof(TestsCompletedHook))]
	public abstract class TestHook
	{
		public string Expression;
		public bool Required;
		public int SkippedFrames;

		public class GenericFailHook : TestHook
		{
			public string FailMessage;
			public bool AbortFurtherTests;
		}

		public class TestsCompletedHook : TestHook
		{

		}
	}
}
