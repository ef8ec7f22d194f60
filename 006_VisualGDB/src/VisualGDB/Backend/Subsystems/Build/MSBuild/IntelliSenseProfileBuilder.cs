/*
 * Builds an IntelliSense profile from a design-time MSBuild run, and describes compiler switches
 * and MSBuild build settings. CreateJalsaVioProfile sorts the target's items into C and C++ sets.
 * Each set's most frequent command line becomes its default flags, and every file that differs
 * gets its own override. One IncludeFlagConverter then rewrites all of these chunks, turning "-I"
 * paths into "-isystem" pairs when the header cache resolves them. Its cache is shared between the
 * per-file and default passes. MSBuildSwitchList fills MCU value lists from toolchain directories
 * and writes switches as MSBuild property XML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MeldeTia.Tools;
using MeldeTia;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDB.Backend.Subsystems.Build.MSBuild;

class IntelliSenseProfileBuilder
{
	const string IntelliSenseTargetName = "GetDravidorIntelliSenseConfiguration";
	[cf]
	public static GalleRio.CppEngine.JalsaVioProfile CreateJalsaVioProfile(IProjectConfigurationView configuration, ProjectContext3 context,
															GalleRio.CppEngine.ICppLanguageService languageService)
	{
		GalleRio.IMSBuildTargetOutput output;
		try
		{
			// Any failure of the design-time build is logged and turns into a null profile instead
			// of an exception.
			output = configuration.Settings.BuildDesignTimeTargets(new[] { IntelliSenseTargetName }).GetTargetOutput(IntelliSenseTargetName);
		}
		catch (Exception ex)
		{
			languageService.ReportLogLine(true, "Failed to do a design-time build on target 'GetDravidorIntelliSenseConfiguration': " + ex.Message);
			return null;
		}
		var cFiles = new FlagCollector();
		var cxxFiles = new FlagCollector();
		foreach (GalleRio.IMSBuildTargetItem item in output.Items)
		{
			var commandLine = item.GetMetadata("ExpandedCommandLine");
			var relativePath = item.RelativePath;
			// Only a ".c" extension, in any letter case, counts as C. Every other item, headers
			// included, goes to the C++ collector.
			if (relativePath.EndsWith(".c", StringComparison.InvariantCultureIgnoreCase))
			{
				cFiles.AddFile(relativePath, commandLine);
			}
			else
			{
				cxxFiles.AddFile(relativePath, commandLine);
			}
		}
		BuildHelpers.CacheEntry cacheEntry = BuildHelpers.Open(context.DefaultRemoteHost, true);

		// The cast throws unless the context is really a ProjectInfo2.
		VisualGDBProjectSettings2 projectSettings = ((ProjectInfo2)context).ProjectSettings2;
		GalleRio.CppEngine.JalsaVioProfile profile = new GalleRio.CppEngine.JalsaVioProfile()
		{
			ProjectPath = configuration.Item.FullPath,
			ConfigurationAndPlatform = configuration.Project.NameIncludingPlatform,
			Timestamp = DateTime.Now,
			AttachToMSBuildProperties = true,
			ExternalSourceSetFiles = projectSettings.JalsaVio.ExternalSourceFileList == null ? null : new[] { projectSettings.JalsaVio.ExternalSourceFileList },
			ProviderSpecificTag = projectSettings.SavedFileName
		};

		List<GalleRio.CppEngine.JalsaVioProfile.PerFileConfiguration> perFileConfigurations =
			new List<GalleRio.CppEngine.JalsaVioProfile.PerFileConfiguration>();
		// A single converter serves both per-file overrides and defaults, so a chunk that appears
		// in both places is converted only once.
		var converter = new IncludeFlagConverter();
		// Each collector appends overrides to the shared list, C files first and then C++ files.
		cFiles.BuildDefaultFlags(out profile.DefaultCFLAGS, perFileConfigurations);
		cxxFiles.BuildDefaultFlags(out profile.DefaultCXXFLAGS, perFileConfigurations);
		profile.PerFileConfigurations = perFileConfigurations.ToArray();
		foreach (var fileConfiguration in profile.PerFileConfigurations)
		{
			fileConfiguration.CompilerArgumentsOverride = converter.ConvertFlags(fileConfiguration.CompilerArgumentsOverride, context, cacheEntry);
		}
		// A path to the saved settings file is added only when the profile already has a
		// dependency array, because a null array is left null.
		if (profile.DependenciesRelativeToProject != null)
		{
			Array.Resize(ref profile.DependenciesRelativeToProject, profile.DependenciesRelativeToProject.Length + 1);
			profile.DependenciesRelativeToProject[profile.DependenciesRelativeToProject.Length - 1] =
				PathUtils.GetRelativePath(Path.GetDirectoryName(configuration.Item.FullPath), projectSettings.SavedFileName, false);
		}
		// When one language has no default flags, it borrows the other's. This happens before
		// conversion, so both fields may then point to the same chunk.
		if (profile.DefaultCFLAGS?.IsEmpty ?? true)
		{
			profile.DefaultCFLAGS = profile.DefaultCXXFLAGS;
		}
		else if (profile.DefaultCXXFLAGS?.IsEmpty ?? true)
		{
			profile.DefaultCXXFLAGS = profile.DefaultCFLAGS;
		}
		profile.DefaultCFLAGS = converter.ConvertChunk(profile.DefaultCFLAGS, context, cacheEntry);
		profile.DefaultCXXFLAGS = converter.ConvertChunk(profile.DefaultCXXFLAGS, context, cacheEntry);
		return profile;
	}
	class FlagCollector
	{
		/// <summary>
		/// The key is the raw ';'-separated command line, and the value is how many files use it.
		/// </summary>
		Dictionary<string, int> flags = new Dictionary<string, int>();
		Dictionary<string, string> filesToFlags = new Dictionary<string, string>();
		public void AddFile(string path, string commandLine)
		{
			// A repeated path overwrites its command line but increases the count again, so it is
			// counted twice.
			filesToFlags[path] = commandLine;
			flags.TryGetValue(commandLine, out int count);
			flags[commandLine] = count + 1;
		}

		/// <summary>
		/// The length check needs more than two characters, so a bare pair of quotes is kept as it
		/// is.
		/// </summary>
		private static string Unquote(string argument)
		{
			return argument.Length > 2 && argument[0] == '"' && argument[argument.Length - 1] == '"' ? argument.Substring(1, argument.Length - 2) : argument;
		}

		public void BuildDefaultFlags(out GalleRio.CppEngine.CompilerFlagChunkForJalsaVio flags,
			List<GalleRio.CppEngine.JalsaVioProfile.PerFileConfiguration> files)
		{
			// The default pair has a count of zero, so any counted entry replaces it. With no
			// files, Key stays null and the default chunk is empty.
			KeyValuePair<string, int> mostCommon = new KeyValuePair<string, int>();
			foreach (KeyValuePair<string, int> entry in this.flags)
			{
				// The comparison is strictly greater, so a tie keeps whichever entry came first in
				// enumeration. For example, with two files on "a;b" and one on "a;c", the default
				// becomes a, b and only the third file gets an override.
				if (entry.Value > mostCommon.Value)
				{
					mostCommon = entry;
				}
			}
			// Empty pieces left by doubled or trailing ';' are dropped before the surrounding
			// quotes are removed.
			flags = new GalleRio.CppEngine.CompilerFlagChunkForJalsaVio((mostCommon.Key ?? "").Split(new[] { ';' }).Where(f => !string.IsNullOrEmpty(f)).Select(Unquote));
			foreach (var entry in filesToFlags)
			{
				// Files that share the default command line get no per-file entry.
				if (entry.Value != mostCommon.Key)
				{
					files.Add(new GalleRio.CppEngine.JalsaVioProfile.PerFileConfiguration()
					{
						FilePathRelativeToProject = entry.Key,
						CompilerArgumentsOverride = new GalleRio.CppEngine.CompilerFlagChunkForJalsaVio(entry.Value?.Split(new[] { ';' }).Select(Unquote)).ToFlagCollection()
					});
				}
			}
		}
	}
	class IncludeFlagConverter
	{
		/// <summary>
		/// The cache maps each chunk it has seen to its result, and unchanged chunks map to
		/// themselves.
		/// </summary>
		Dictionary<GalleRio.CppEngine.CompilerFlagChunkForJalsaVio,
			GalleRio.CppEngine.CompilerFlagChunkForJalsaVio> cache =
			new Dictionary<GalleRio.CppEngine.CompilerFlagChunkForJalsaVio, GalleRio.CppEngine.CompilerFlagChunkForJalsaVio>();

		public GalleRio.CppEngine.CompilerFlagChunkForJalsaVio ConvertChunk(
			GalleRio.CppEngine.CompilerFlagChunkForJalsaVio chunk, ProjectContext3 context, BuildHelpers.CacheEntry cacheEntry)
		{
			if (chunk == null)
			{
				return null;
			}
			// A cached result is reused even when a different context or cacheEntry is passed.
			if (this.cache.TryGetValue(chunk, out var cached))
			{
				return cached;
			}
			var result = new List<string>();
			var changed = false;
			foreach (string flag in chunk.Flags.EnsureNotNull())
			{
				// A flag "-Ifoo" naming a directory of the remote header cache (a copy of the build
				// machine's system headers) becomes the two entries "-isystem" and "foo"; the path
				// keeps no quotes or spacing changes.
				if (flag.StartsWith("-I") && cacheEntry?.ResolvePath(flag.Substring(2)) != null)
				{
					result.Add("-isystem");
					result.Add(flag.Substring(2));
					changed = true;
				}
				else
				{
					result.Add(flag);
				}
			}
			// A new chunk is built only when at least one flag was rewritten. Otherwise the input
			// itself is cached and returned, which ConvertFlags relies on to detect that nothing
			// changed.
			if (changed)
			{
				var converted = new GalleRio.CppEngine.CompilerFlagChunkForJalsaVio(result);
				this.cache[chunk] = converted;
				return converted;
			}
			this.cache[chunk] = chunk;
			return chunk;
		}

		public GalleRio.CppEngine.CompilerFlagsForJalsaVio ConvertFlags(
			GalleRio.CppEngine.CompilerFlagsForJalsaVio flags, ProjectContext3 context, BuildHelpers.CacheEntry cacheEntry)
		{
			if (flags == null)
			{
				return null;
			}
			// Each set is converted at the same index, so the order of the sets is kept.
			var sets = new GalleRio.CppEngine.CompilerFlagChunkForJalsaVio[flags.Sets.Length];
			var changed = false;
			for (var i = 0; i < flags.Sets.Length; i++)
			{
				var converted = ConvertChunk(flags.Sets[i], context, cacheEntry);
				if (converted != flags.Sets[i])
				{
					changed = true;
				}
				sets[i] = converted;
			}
			// When every set came back as the same chunk, the original flags object is returned
			// instead of a copy.
			if (changed)
			{
				return new GalleRio.CppEngine.CompilerFlagsForJalsaVio(sets);
			}
			return flags;
		}
	}
}

namespace VisualGDB.Backend.Subsystems.Build.MSBuild
{
	public class MSBuildSwitchList
	{
		public string Name;
		public string Description;
		public SerializableRegex TargetRegex;
		public SwitchGroup[] Groups;

		/// <summary>
		/// For each enum switch with a dynamic source, a ';'-separated list of "name|switch"
		/// entries is built from the toolchain under directory.
		/// </summary>
		public void FillDynamicFields(string directory)
		{
			foreach (SwitchGroup group in Groups)
			{
				foreach (Switch.EnumSwitch enumSwitch in group.Switches.OfType<Switch.EnumSwitch>())
				{
					if (enumSwitch.DynamicValueList == DynamicValueListSource.MSP430MCU)
					{
						var files = new string[0];

						try
						{
							// A missing directory is ignored, and the list then stays empty.
							files = System.IO.Directory.GetFiles(Path.Combine(directory, "include"), "*.h");
						}
						catch
						{ /*ignored*/ }

						// Fewer than 200 headers, including none, triggers a second lookup. If
						// that lookup fails, the first result is kept.
						if (files.Length < 200)
						{
							try
							{
								files = System.IO.Directory.GetFiles(Path.Combine(directory, @"msp430\include"), "*.h");
							}
							catch
							{ /*ignored*/ }
						}
						// Only headers whose lower-cased names start with one of the three MCU
						// prefixes are kept. Each name doubles as its own -mmcu value.
						enumSwitch.CompactValueList = string.Join(";", files.Select(f => Path.GetFileNameWithoutExtension(f).ToLower())
							.Where(d => d.StartsWith("msp430") || d.StartsWith("cc430") || d.StartsWith("rf430")).Select(d => d + "|mmcu=" + d).ToArray());
					}
					else if (enumSwitch.DynamicValueList == DynamicValueListSource.AVRMCU)
					{
						var files = new string[0];
						try
						{
							var avrDir = Path.Combine(directory, @"lib\gcc\avr");
							// Version directories are tried in turn until one has more than 100
							// spec files. If none does, the last directory's list is used.
							foreach (var versionDir in Directory.GetDirectories(avrDir))
							{
								files = System.IO.Directory.GetFiles(Path.Combine(versionDir, "device-specs"), "specs-*");
								if (files.Length > 100)
									break;
							}
						}
						catch { }
						// Substring(6) removes the six-character "specs-" prefix. For example,
						// "specs-atmega328p" becomes "atmega328p|mmcu=atmega328p".
						enumSwitch.CompactValueList =
							string.Join(";", files.Select(f =>
								Path.GetFileNameWithoutExtension(f)
									.ToLower()
									.Substring(6)).Select(d => d + "|mmcu=" + d).ToArray());

					}
					else if (enumSwitch.DynamicValueList == DynamicValueListSource.PIC32MCU)
					{
						try
						{
							// If the device directory cannot be read, CompactValueList keeps its
							// earlier value.
							var files = System.IO.Directory.GetFiles(Path.Combine(directory, @"bin\device_files"), "*.info");
							// Upper-cased names starting with "32" get a "PIC" prefix, so "32ABC"
							// becomes "PIC32ABC|mprocessor=PIC32ABC".
							enumSwitch.CompactValueList = string.Join(";", files.Select(f => Path.GetFileNameWithoutExtension(f).ToUpper())
								.Where(f => f.StartsWith("32"))
								.Select(d => "PIC" + d + "|mprocessor=PIC" + d).ToArray());
						}
						catch
						{ /*ignored*/ }
					}
				}
			}
		}

		/// <summary>
		/// These attributes let XML serialization read and write Switch arrays that hold either
		/// concrete type.
		/// </summary>
		[System.Xml.Serialization.XmlInclude(typeof(Switch.EnumSwitch))]
		[System.Xml.Serialization.XmlInclude(typeof(Switch.BooleanSwitch))]
		public abstract class Switch
		{
			public string InternalName;
			public string DisplayName;
			public string Description;
			public bool AffectsIntelliSense;
			public DynamicValueListSource? DynamicValueList;

			public class EnumSwitch : Switch
			{
				public string CompactValueList;
				public string IntelliSenseValueList;

				/// <summary>
				/// Writes an EnumProperty element with one EnumValue per list entry, and the group
				/// name is used as the category.
				/// </summary>
				public override void Output(TextWriter sw, string prefix, SwitchGroup group)
				{
					sw.WriteLine(prefix + "<EnumProperty Name=\"" + InternalName + "\" DisplayName=\"" + (DisplayName ?? InternalName) + "\" Description=\"" + Description + "\" Category=\"" + group.InternalName + "\">");
					foreach (var value in CompactValueList.Split(new[] { ';' }))
					{
						var parts = value.Split(new[] { '|' });
						// Entries take the form "name|switch", optionally followed by "|display".
						// Entries with fewer than two parts, such as an empty one after a trailing
						// ';', produce no EnumValue.
						if (parts.Length >= 2)
						{
							var displayName = parts.Length >= 3 ? parts[2] : parts[0];
							sw.WriteLine(prefix + "\t<EnumValue Name=\"" + parts[0] + "\" Switch=\"" + parts[1] + "\" DisplayName=\"" + displayName + "\"/>");
						}
					}

					sw.WriteLine(prefix + "</EnumProperty>");
				}
			}

			public abstract void Output(TextWriter sw, string prefix, SwitchGroup group);

			public class BooleanSwitch : Switch
			{
				public string ValueForTrue;
				public string ValueForFalse;

				public override void Output(TextWriter sw, string prefix, SwitchGroup group)
				{
					var builder = new StringBuilder();
					builder.Append(prefix + "<BoolProperty Name=\"" + InternalName + "\" DisplayName=\"" + (DisplayName ?? InternalName) + "\" Description=\"" + Description + "\" Category=\"" + group.InternalName + "\"");
					// A null value leaves its attribute out entirely.
					if (ValueForTrue != null)
					{
						builder.Append(" Switch=\"" + ValueForTrue + "\"");
					}
					if (ValueForFalse != null)
					{
						builder.Append(" ReverseSwitch=\"" + ValueForFalse + "\"");
					}
					builder.Append("/>");
					sw.WriteLine(builder.ToString());
				}
			}
		}

		public class SwitchGroup
		{
			public string InternalName;
			public string DisplayName;
			public string Description;
			public Switch[] Switches;
		}

		public enum DynamicValueListSource
		{
			None = 0, MSP430MCU = 1, AVRMCU = 2, PIC32MCU = 3
		}
	}
}

namespace VisualGDB.Backend.Subsystems.Build.MSBuild
{
	/// <summary>
	/// The XML type name is the same string as MSBuildSubsystem2.MSBuildSettingsTypeName.
	/// </summary>
	[System.Xml.Serialization.XmlType("com.visualgdb.build.msbuild")]
	public class MSBuildSubsystemSettings : BuildSubsystemSettingsWithToolchain
	{
		public string ProjectFile;
		public ZalmeZa.Commands.ModifiedEnvirionment RemoteBuildEnvironment;
		public int ParallelJobCount;
		public string PlatformName;
		public string MakeCommand;
		public Boolean BuildAsRoot;
		/// <summary>
		/// Unlike the other fields, this one defaults to true.
		/// </summary>
		public Boolean SuppressDirectoryChangeMessages = true;
	}
}
