using System;
using System.IO;
using System.Reflection;
using MeldeTia;

namespace VisualGDB.Backend
{
	/// <summary>
	/// The patterns the add-in matches tool output with, loaded from RegularExpressions.xml
	/// (KnownFiles.RegexRules). Each group is an element of that file; its fields are the patterns.
	/// </summary>
	public class RegularExpressionCollection
	{
		static RegularExpressionCollection _Instance;

		/// <summary>
		/// Loaded on first use; a load error propagates and the next access tries again.
		/// </summary>
		public static RegularExpressionCollection Instance => _Instance ?? (_Instance = KnownFiles.RegexRules.LoadWithSettingsType());

		public BuildMessageRegexes BuildMessages;
		public GDBRegexes GDB;
		public LinuxRegexes Linux;
		public AndroidRegexes Android;
		public ESPIDFRegexes ESPIDF;
		public LinuxKernelRegexes LinuxKernel;
		public AuxiliaryToolRegexes AuxiliaryTools;
		public KnownErrorMessageRegexes KnownErrorMessages;
		public ToolchainTesterRegexes ToolchainTester;

		public struct BuildMessageRegexes
		{
			public GCCRegexes GCC;
			public LDRegexes LD;
			public IARRegexes IAR;
			public KeilRegexes Keil;
			public CXSTM8Regexes CXSTM8;
			public CMakeRegexes CMake;
			public LintRegexes Lint;
			public NinjaRegexes Ninja;
			public MessageRule CMakeMessage;
			public SerializableRegex RecursiveMakeMessage;

			/// <summary>
			/// Returns a copy of this set where every pattern that the overrides set gives replaces
			/// the built-in one; patterns the overrides leave out stay as they are.
			/// </summary>
			public BuildMessageRegexes OverrideWith(BuildMessageRegexes overrides)
			{
				return (BuildMessageRegexes)Merge(this, overrides);
			}
		}

		public struct GCCRegexes
		{
			public SerializableRegex DetailedMessage, InclusionMessage, DisambiguationMessage, RequiredFromMessage, PossibleCodeQuote, CodeQuoteUnderline;
		}

		public struct LDRegexes
		{
			public SerializableRegex Error, Warning, FallbackError, FallbackLocationRule, DisambiguationMessage, FirstDefinedHereMessage, LineWithLDPrefix, MessageWithLocation, MessageWithObjectFileLocation;
		}

		public struct IARRegexes
		{
			public SerializableRegex CompilerMessage, LinkerMessage, LinkerMessageContinuation, InstantiationStart, InstantiationMessage, SameFileInstantiationMessage;
			public SerializableCompiledRegexWithIndex IARToolProductVersion;
		}

		public struct KeilRegexes
		{
			public SerializableRegex CompilerMessage, CompilerMessageWithColumn, LinkerMessage, ARMClangProductVersion;
			public SerializableCompiledRegexWithIndex MDKARMProductVersion;
		}

		public struct CXSTM8Regexes
		{
			public SerializableRegex ToolMessage;
			public SerializableCompiledRegexWithIndex CosmicToolVersion;
		}

		public struct CMakeRegexes
		{
			public SerializableRegex Message, MessageLine, GenericMessage, CallStackStart, CallStackEntry, SeeAlso;
			public SerializableCompiledRegex BuildingSingleFile;
		}

		public struct LintRegexes
		{
			public SerializableRegex Message, Location, StartOfScope, EndOfScope;
		}

		public struct NinjaRegexes
		{
			public SerializableRegex ProgressMessage, FailedCommandLineMessage, NonVerboseScopeMessage, NonVerboseLinkScopeMessage;
		}

		public struct MessageRule
		{
			public SerializableRegex Regex;
		}

		public class GDBRegexes
		{
			public SerializableRegex SignalReceived, BreakpointSignal, ResumingCommand;
			public string[] NonCompletableCommands;
		}

		public class LinuxRegexes
		{
			public SerializableRegex MissingSharedLibrary, LSLOutputLine;
		}

		public class AndroidRegexes
		{
			public SerializableRegex LocalModuleDefinition, BuildExecutableInclusion, LogcatLine;
		}

		public class ESPIDFRegexes
		{
			public SerializableRegex APPMainFunction, SPIFFSBuildTarget, SPIFFSProgramTarget, IDFMajorVersion, IDFMinorVersion;
			public SerializableCompiledRegexWithIndex UnityIOFunction;
			/// <summary>
			/// Lists are separated by ';'; PythonEnvSubdirFormat holds the {idf} and {python} placeholders.
			/// </summary>
			public string UnityIOFile, SettingsRequiredForTests, PythonEnvSubdirFormat, DeviceSpecificDirectories, IDFVersionFile;
		}

		public class LinuxKernelRegexes
		{
			public SerializableRegex QemuSnapshotList, QemuSnapshotLine;

			/// <summary>
			/// The reader of a VMware machine's GDB stub reports. The report line is VMware's own,
			/// not a rule of the rules file, so its pattern is fixed here: group 1 is the port.
			/// </summary>
			public VisualGDB.VM.VMWareHelpers MakeVMWareHelpers()
			{
				return new VisualGDB.VM.VMWareHelpers(new SerializableRegex(@"[Dd]ebug ?[Ss]tub.*[Ll]istening.*?(?:port |:)([0-9]+)"));
			}
		}

		public class AuxiliaryToolRegexes
		{
			public SerializableRegex GitProgress;
		}

		public class KnownErrorMessageRegexes
		{
			public SerializableRegex UndefinedReference;
		}

		public class ToolchainTesterRegexes
		{
			public SerializableRegex GCCTarget, GCCVersion, GDBTarget, GDBVersion, GNUMakeVersion;
		}

		/// <summary>
		/// The patterns a debugger session reads the debugger's console and CLI output with. Console
		/// lines come quoted as the machine interface sends them (~"..."), CLI output lines without.
		/// </summary>
		public static MiPatterns BuildGDBSessionProfile()
		{
			return new MiPatterns
			{
				a = new SerializableRegex(@"^[^`\s]*`(.+?):?\s*$"),
				b = new SerializableRegex(@"^(=>)?\s*(0x[0-9a-fA-F]+)\s*(<[^>]*>)?:\s*(.*)$"),
				c = new SerializableRegex(@"^~?""?(GNU gdb|gdb) +([0-9]+(?:\.[0-9]+)*)"),
				d = new SerializableRegex(@"^~""\[(New|Switching to) ([Tt]hread [^\]]*)\]"),
				e = new SerializableRegex(@"^~?""?GNU gdb (\([^)]*\) )?([0-9]+(?:\.[0-9]+)*)"),
				f = new SerializableRegex(@"^(->)?\s*(\S+)\s*<\+([0-9]+)>:\s*(.*)$"),
				g = new SerializableRegex(@"lldb(?:-mi)? version ([0-9]+)\.([0-9]+)\.([0-9]+)"),
			};
		}

		static object Merge(object builtIn, object overrides)
		{
			foreach (var field in builtIn.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
			{
				object value = field.GetValue(overrides);
				if (field.FieldType.IsValueType && !field.FieldType.IsPrimitive)
					value = Merge(field.GetValue(builtIn), value);
				else if (value == null)
					continue;
				field.SetValue(builtIn, value);
			}
			return builtIn;
		}

		/// <summary>
		/// Checks a loaded rule file: the object and every pattern in it, down through its groups,
		/// must be there. Throws naming the first pattern that is missing.
		/// </summary>
		public static void ValidateObject(object obj)
		{
			if (obj == null)
				throw new InvalidDataException("The rule file is empty or could not be loaded");
			ValidateObject(obj, obj.GetType().Name);
		}

		static void ValidateObject(object obj, string path)
		{
			foreach (var field in obj.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
			{
				object value = field.GetValue(obj);
				string fieldPath = path + "." + field.Name;
				if (typeof(SerializableRegex).IsAssignableFrom(field.FieldType))
				{
					if (value == null)
						throw new InvalidDataException("Missing regular expression: " + fieldPath);
				}
				else if (value != null && field.FieldType.DeclaringType == typeof(RegularExpressionCollection))
					ValidateObject(value, fieldPath);
			}
		}
	}
}
