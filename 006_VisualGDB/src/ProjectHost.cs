using System;
using System.Collections.Generic;
using System.Windows.Forms;
using VisualGDBExtensibility;
using CMakeClient = VisualGDB.CMakeClient;
using ExternalProjectSubsystems = VisualGDB.ExternalProjectSubsystems;

/// <summary>
/// Icon provider for the project tree. Each ImageIndex value is the position of one image in
/// IconList, so the enum and Initialize must change together.
/// </summary>
internal class ProjectHost : FileCategoryIcons
{
	public readonly ImageTypeSet Sources2;
	public readonly PropertyRuleSet Resolver;

	/// <summary>
	/// Every value equals the position of the matching IconList.Images.Add call in Initialize. A
	/// new member needs the next free number and a new Add appended at the end. Renumbering a
	/// member makes existing nodes show the wrong icon.
	/// </summary>
	public enum ImageIndex
	{
		CMake = 0,
		Progress = 1,
		Error = 2,
		CMakeError = 3,
		File_CPP = 4,
		File_CPP_With_Coverage = 5,
		File_CPP_Excluded_From_Build = 6,
		Folder_Filter_Closed = 7,
		Folder_Filter_Open = 8,
		Folder_Normal_Closed = 9,
		Folder_Normal_Open = 10,
		Folder_CMake_Closed = 11,
		Folder_CMake_Open = 12,
		Folder_Output_Closed = 13,
		Folder_Output_Open = 14,
		Folder_Gear_Closed = 15,
		Folder_Gear_Open = 16,
		File_Generic = 17,
		File_StaticLibrary = 18,
		File_Application = 19,
		File_SharedLibrary = 20,
		File_Header = 21,
		File_Gear = 22,
		File_GenericBuiltFile = 23,
		File_CMake = 24,
		Reference = 25,
		BrokenReference = 26,
		Android = 27,
		Espressif = 28,
		EspressifError = 29,
		Package = 30,
		Folder_Package_Closed = 31,
		Folder_Package_Open = 32,
		Folder_Resource_Closed = 33,
		Folder_Resource_Open = 34,
		DebugOnlyTarget = 35,
		File_UI = 36,
		UnitTest = 37,
		Nordic = 38,
		NordicError = 39,
		Chip = 40,
		Script = 41,
		Table = 42,
		Row = 43,
		STM32CubeMX = 44,
		RaspberryPi = 45,
		/// <summary>The ESP-IDF project's root while its code model is a quick (preliminary) one.</summary>
		EspressifActive = 46,
	}


	/// <summary>
	/// Set of image types passed in by the caller and kept in Sources2. This class only stores it
	/// and never reads it.
	/// </summary>
	public struct ImageTypeSet
	{
		public System.Type PrimaryImageType;
		public System.Type ProviderImageType;
		public System.Type BuildImageType;
		public System.Type DefaultImageType;
		public System.Type ExtraImageType;
		public Dictionary<string, System.Type> TypeByName;
	}

	/// <summary>The icons of the settings pages the properties window shows for CMake projects and targets.</summary>
	public readonly SettingsPageImages Images = new SettingsPageImages();

	/// <summary>
	/// One icon per settings page kind. No art for them is bundled, so each is a blank 16x16
	/// placeholder.
	/// </summary>
	public class SettingsPageImages
	{
		static System.Drawing.Image Blank() => new System.Drawing.Bitmap(16, 16);

		public readonly System.Drawing.Image SolutionExplorerSettings = Blank();
		public readonly System.Drawing.Image DeploymentSettings = Blank();
		public readonly System.Drawing.Image DebugSettings = Blank();
		public readonly System.Drawing.Image TargetHeaderSettings = Blank();
		public readonly System.Drawing.Image TargetDeploySettings = Blank();
		public readonly System.Drawing.Image TargetBasicSettings = Blank();
		public readonly System.Drawing.Image PreprocessorSettings = Blank();
		public readonly System.Drawing.Image AdvancedBuildSettings = Blank();
		public readonly System.Drawing.Image LinkerSettings = Blank();
		public readonly System.Drawing.Image PublicIncludeSettings = Blank();
		public readonly System.Drawing.Image InterfaceIncludeSettings = Blank();
		public readonly System.Drawing.Image AdvancedTargetSettings = Blank();
	}

	/// <summary>
	/// The enum type and the number 17 go to FileCategoryIcons unchanged. ImageIndex must stay in
	/// step with the Add calls below.
	/// </summary>
	public ProjectHost(ImageTypeSet imageDefinitions) : base(typeof(ImageIndex), 17)
	{
		Sources2 = imageDefinitions;
		Resolver = new PropertyRuleSet(PropertyRuleSet.CMakeRulesPath, null);
	}

	/// <summary>
	/// Icons are only ever appended, so an icon's index is its position in this list. Each trailing
	/// comment names the ImageIndex member that must hold that position.
	/// </summary>
	protected override void Initialize()
	{
		// WARNING: The order in which these lines appear determines icon indices.
		// If anything is inserted in the middle, associated icon user data has to be updated!
		IconList.ColorDepth = ColorDepth.Depth32Bit;
		IconList.Images.Add(CMakeClient.CMakeIcons.cmake16);						// CMake = 0
		IconList.Images.Add(CMakeClient.CMakeIcons.progress16);					// Progress = 1
		IconList.Images.Add(CMakeClient.CMakeIcons.err16);						// Error = 2
		IconList.Images.Add(CMakeClient.CMakeIcons.cmake_error);					// CMakeError = 3
		IconList.Images.Add(CMakeClient.CMakeIcons.file_cpp);						// File_CPP = 4
		IconList.Images.Add(CMakeClient.CMakeIcons.file_cpp_coverage);			// File_CPP_With_Coverage = 5
		IconList.Images.Add(CMakeClient.CMakeIcons.cpp_blocked);					// File_CPP_Excluded_From_Build = 6
		IconList.Images.Add(CMakeClient.CMakeIcons.folder_closed);				// Folder_Filter_Closed = 7
		IconList.Images.Add(CMakeClient.CMakeIcons.folder_open);					// Folder_Filter_Open = 8
		IconList.Images.Add(CMakeClient.CMakeIcons.folder_closed1);				// Folder_Normal_Closed = 9
		IconList.Images.Add(CMakeClient.CMakeIcons.folder_open1);					// Folder_Normal_Open = 10
		IconList.Images.Add(CMakeClient.CMakeIcons.cmake_folder_closed);			// Folder_CMake_Closed = 11
		IconList.Images.Add(CMakeClient.CMakeIcons.cmake_folder_open);			// Folder_CMake_Open = 12
		IconList.Images.Add(CMakeClient.CMakeIcons.output_folder_closed);			// Folder_Output_Closed = 13
		IconList.Images.Add(CMakeClient.CMakeIcons.output_folder_open);			// Folder_Output_Open = 14
		IconList.Images.Add(CMakeClient.CMakeIcons.dravidor_folder_closed);		// Folder_Gear_Closed = 15
		IconList.Images.Add(CMakeClient.CMakeIcons.dravidor_folder_open);			// Folder_Gear_Open = 16
		IconList.Images.Add(CMakeClient.CMakeIcons.file_generic);					// File_Generic = 17
		IconList.Images.Add(CMakeClient.CMakeIcons.ark);							// File_StaticLibrary = 18
		IconList.Images.Add(CMakeClient.CMakeIcons.console);						// File_Application = 19
		IconList.Images.Add(CMakeClient.CMakeIcons.shared);						// File_SharedLibrary = 20
		IconList.Images.Add(CMakeClient.CMakeIcons.hpp_file);						// File_Header = 21
		IconList.Images.Add(CMakeClient.CMakeIcons.gear);							// File_Gear = 22
		IconList.Images.Add(CMakeClient.CMakeIcons.BuildOutput);					// File_GenericBuiltFile = 23
		IconList.Images.Add(CMakeClient.CMakeIcons.cmake_file);					// File_CMake = 24
		IconList.Images.Add(CMakeClient.CMakeIcons.reference);					// Reference = 25
		IconList.Images.Add(CMakeClient.CMakeIcons.brokenref);					// BrokenReference = 26
		IconList.Images.Add(CMakeClient.CMakeIcons.android16);					// Android = 27
		// The Espressif pictures are not among the tree's resources: the chip and error pictures
		// stand in for them, so the indexes of the pictures after them stay right.
		IconList.Images.Add(CMakeClient.CMakeIcons.chip16);						// Espressif = 28
		IconList.Images.Add(CMakeClient.CMakeIcons.err16);							// EspressifError = 29
		IconList.Images.Add(ExternalProjectSubsystems.KernelProjectIcons.package);	// Package = 30
		IconList.Images.Add(ExternalProjectSubsystems.KernelProjectIcons.pkgfolder_closed);	// Folder_Package_Closed = 31
		IconList.Images.Add(ExternalProjectSubsystems.KernelProjectIcons.pkgfolder_open);	// Folder_Package_Open = 32
		IconList.Images.Add(CMakeClient.CMakeIcons.ResourceFolderClosed);			// Folder_Resource_Closed = 33
		IconList.Images.Add(CMakeClient.CMakeIcons.ResourceFolderOpen);			// Folder_Resource_Open = 34
		IconList.Images.Add(CMakeClient.CMakeIcons.debugterm16);				// DebugOnlyTarget = 35
		IconList.Images.Add(CMakeClient.CMakeIcons.qtfile16);				// File_UI = 36
		IconList.Images.Add(CMakeClient.CMakeIcons.test);					// UnitTest = 37
		IconList.Images.Add(CMakeClient.CMakeIcons.nordic16);				// Nordic = 38
		IconList.Images.Add(CMakeClient.CMakeIcons.nordic16error);			// NordicError = 39
		IconList.Images.Add(CMakeClient.CMakeIcons.chip16);					// Chip = 40
		IconList.Images.Add(CMakeClient.CMakeIcons.script16);				// Script = 41
		IconList.Images.Add(CMakeClient.CMakeIcons.Table_16x);				// Table = 42
		IconList.Images.Add(CMakeClient.CMakeIcons.row16);					// Row = 43
		IconList.Images.Add(CMakeClient.CMakeIcons.stm32cubemx16);			// STM32CubeMX = 44
		// New icons go after the last line, with the last enum value + 1 as the next one.
		IconList.Images.Add(CMakeClient.CMakeIcons.rpi16);					// RaspberryPi = 45
		// As for Espressif = 28, the chip picture stands in for the Espressif one.
		IconList.Images.Add(CMakeClient.CMakeIcons.chip16);					// EspressifActive = 46
	}
}
