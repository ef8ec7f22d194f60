/*
 * Builds a standalone BSP folder from an existing package plus chosen frameworks and samples, then
 * packs and registers it. ExportBsp does all work inside one ExecuteSafe operation: it wipes the
 * target, copies the existing package, copies each framework with its paths rebased under
 * frameworks/<ShortName>, and writes each sample with its own sample.xml. It then saves a BSP.xml
 * declaring one MCU, archives the folder into BSP.vgdbxbsp, generates a CMake file, and loads and
 * registers the result with the BSP manager.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.IO;
using MeldeTia.Tools;
using BSPEngine;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.Common_GUI.WPF.Embedded.Classic;

internal class BspExporter
{

	/// <summary>
	/// Rebases a framework-relative path onto the exported BSP: "$$SYS:FRAMEWORK_ROOT$$/src/a.c"
	/// with ID "usb" becomes "$$SYS:BSP_ROOT$$/frameworks/usb/src/a.c"; null stays null.
	/// </summary>
	static string RecomposeProjectLocalPaths(string path, string frameworkID)
	{
		return path?.Replace("$$SYS:FRAMEWORK_ROOT$$", "$$SYS:BSP_ROOT$$/frameworks/" + frameworkID);
	}

	/// <summary>
	/// Replaces the array through ref, so the framework field itself ends up holding the rebased
	/// paths; a null array is left null.
	/// </summary>
	static void RemapPaths(ref string[] paths, string frameworkID)
	{
		paths = paths?.ArraySelect(str => RecomposeProjectLocalPaths(str, frameworkID));
	}

	public static void ExportBsp(EmbeddedProfile Profile, LoadedBSP.ConfiguredMCU mcu, string existingPath, BSPExportWindow.Parameters p)
	{
		HostHelpers.DefaultContext.ExecuteSafe<int>(new IOperationCallback<int>(progress =>
		{
			var dir = p.TargetDirectory;

			if (Directory.Exists(dir))
			{
				PackageDownloader.DeleteDirectory(dir);
				// Progress calls pair with the four task labels given to ExecuteSafe; when no
				// previous folder exists, the first task is skipped instead of completed.
				progress.ReportTaskCompletion(true);
			}
			else
				progress.SkipCurrentTask();

			Directory.CreateDirectory(dir);
			FileHelper.CopyDirectory(existingPath, dir, null);

			List<EmbeddedFramework> frameworks = new List<EmbeddedFramework>();
			List<FileCondition> conditions = new List<FileCondition>();

			foreach (var fw in p.Frameworks.EnsureNotNull())
			{
				var tfw = PathUtils.Combine(new[] { dir, "frameworks", fw.ShortName });
				Directory.CreateDirectory(tfw);
				// The filter rejects EFP.xml, framework.cmake and framework.cmake.ver by file
				// name, ignoring case; every other file is copied.
				FileHelper.CopyDirectory(fw.Directory, tfw, (str, sizeOnly) =>
					StringComparer.InvariantCultureIgnoreCase.Compare(Path.GetFileName(str), "EFP.xml") != 0 &&
					StringComparer.InvariantCultureIgnoreCase.Compare(Path.GetFileName(str), "framework.cmake") != 0 &&
					StringComparer.InvariantCultureIgnoreCase.Compare(Path.GetFileName(str), "framework.cmake.ver") != 0);
				var framework = fw.Framework;
				RemapPaths(ref framework.AdditionalSourceFiles, fw.ShortName);
				RemapPaths(ref framework.AdditionalHeaderFiles, fw.ShortName);
				RemapPaths(ref framework.AdditionalIncludeDirs, fw.ShortName);
				RemapPaths(ref framework.AdditionalForcedIncludes, fw.ShortName);
				framework.MCUFilterRegex = null;
				foreach (var c in fw.Package.FileConditions.EnsureNotNull())
				{

					// Condition paths are rewritten in place on the package's own FileCondition
					// objects before being collected.
					c.FilePath = RecomposeProjectLocalPaths(c.FilePath, fw.ShortName);
					conditions.Add(c);
				}

				frameworks.Add(fw.Framework);
			}

			List<string> samples = new List<string>();

			foreach (var s in p.Samples.EnsureNotNull())
			{
				var sampleDir = PathUtils.Combine(new[] { dir, "samples", s.ShortName });
				Directory.CreateDirectory(sampleDir);
				// Example entries are relative to the BSP root, e.g. "samples\blinky".
				samples.Add("samples\\" + s.ShortName);
				var sample = new EmbeddedProjectSample { Name = s.ShortName, RequiredFrameworks = s.Frameworks, DoNotUpgradeCToCpp = true };
				XmlTools.SaveObject(sample, Path.Combine(sampleDir, "sample.xml"));

				foreach (var f in s.AllFiles.EnsureNotNull())
				{
					var targetPath = Path.Combine(sampleDir, f.RelativePath);
					Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
					// A file already at the virtual path (e.g. copied with the existing package) is overwritten.
					File.Copy(f.FullPath, targetPath, true);
				}
			}


			var bsp = new BoardSupportPackage();
			bsp.PackageID = p.ID;
			bsp.PackageVersion = p.Version;
			bsp.PackageDescription = p.Name;
			bsp.GNUTargetID = mcu.BSP.Toolchain.Toolchain.GNUTargetID;
			bsp.MCUFamilies = new MCUFamily[0];
			bsp.SupportedMCUs = new[] { mcu.ExpandedMCU };
			bsp.Frameworks = frameworks.ToArray();
			bsp.FileConditions = conditions.ToArray();
			bsp.Examples = samples.ToArray();

			bsp.SupportedMCUs[0].UserFriendlyName = p.DeviceName;
			XmlTools.SaveObject(bsp, Path.Combine(dir, "BSP.xml"));
			progress.ReportTaskCompletion(true);
			progress.ReportTaskProgress(-1, -1, null);

			var archiver = new TarHeaderWriter(new string[0]);
			// The archive is written inside the folder it packs, so the filter skips every
			// .vgdbxbsp file, including the one being created.
			archiver.CreateArchive(dir, Path.Combine(dir, "BSP.vgdbxbsp"), file => !file.EndsWith(".vgdbxbsp", StringComparison.InvariantCultureIgnoreCase), null);
			progress.ReportTaskCompletion(true);
			progress.ReportTaskProgress(-1, -1, null);

			// The CMake file is generated after archiving, so it is not inside BSP.vgdbxbsp;
			// registration then loads the folder as a package BSP.
			BspCmakeWriter.GenerateBspFile(bsp, dir, true);
			HostHelpers.BspManager.RegisterBsp(LoadedBSP.Load(new BSPSummary(dir), mcu.BSP.Toolchain, LoadedBSP.BSPSource.Package), dir);
			HostHelpers.InitializeStatics();
			return 0;
		}), "Exporting BSP", 0, new[] { "Deleting previous version...", "Copying files...", "Building BSP archive...", "Reloading BSP list..." });
	}
}
