/*
 * Binds options pages to settings objects. The two abstract bases choose the source: the general
 * settings from ServiceLocator, or the settings of the active C++ language service. The language
 * service is initialized first and must exist. Each concrete page gives a category, a page title,
 * whether nested fields are reflected, and, through reflection, the public field of the settings
 * type that it edits.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using GalleRio.Settings;

public abstract class SettingsOptionsPageBase : OptionsPage
{
	protected override IReflectableSettings ReflectableSettings
	{
		get
		{
			return ServiceLocator.Instance.GetSettings();
		}
	}
}

public abstract class CppLanguageServiceOptionsPageBase : OptionsPage
{
	protected override IReflectableSettings ReflectableSettings
	{
		get
		{
			// EnsureInitialized runs first so ActiveService can be set; if the package is absent
			// or no service becomes active, the getter throws.
			ServiceLocator.Instance.GetLanguageServicePackage()?.EnsureInitialized();
			if (CppLanguageService.CppLanguageServiceObject.ActiveService == null)
				throw new Exception("CppLanguageService not active");
			return CppLanguageService.CppLanguageServiceObject.ActiveService.Settings;
		}
	}
}

namespace VisualGDB.VSPackage.OptionsPages
{
	/// <summary>
	/// AutoDual with ComVisible exposes the page's members to COM automation.
	/// </summary>
	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)]
	public class AdvancedBuildLogOptionsPage : SettingsOptionsPageBase
	{
		public const string CategoryName = "VisualKernel";
		public const string PageName = "Advanced Build";

		protected override bool ReflectNestedFields
		{
			get { return false; }
		}

		protected override FieldInfo SettingsFieldInfo
		{
			// GetField returns null when there is no public field with exactly this name, so
			// renaming the settings field means changing this string too.
			get { return typeof(VisualGDBSettings).GetField("AdvancedBuild"); }
		}
	}

	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)]
	public class MainOptionsPage : SettingsOptionsPageBase
	{
		public const string CategoryName = "VisualKernel";
		public const string PageName = "General";

		protected override bool ReflectNestedFields
		{
			// Among these pages, only General reflects nested fields.
			get { return true; }
		}

		protected override FieldInfo SettingsFieldInfo
		{
			get { return typeof(VisualGDBSettings).GetField("Common"); }
		}
	}

	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)]
	public class KernelOptionsPage : SettingsOptionsPageBase
	{
		public const string CategoryName = "VisualKernel";
		public const string PageName = "Linux Kernel";

		protected override bool ReflectNestedFields
		{
			get { return false; }
		}

		protected override FieldInfo SettingsFieldInfo
		{
			get { return typeof(VisualGDBSettings).GetField("Kernel"); }
		}
	}
}

namespace VisualGDB.VSPackage.OptionsPages.CppLanguageService
{
	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)]
	public class CodeCompletionOptionsPage : CppLanguageServiceOptionsPageBase
	{
		/// <summary>
		/// These two pages sit under a different category from the three above.
		/// </summary>
		public const string CategoryName = "Advanced";
		public const string PageName = "Code Completion";

		protected override bool ReflectNestedFields
		{
			get { return false; }
		}

		protected override FieldInfo SettingsFieldInfo
		{
			// global:: is needed because this namespace ends in CppLanguageService, which would
			// otherwise hide the top-level namespace of the same name.
			get { return typeof(global::CppLanguageService.CppLanguageServiceSettings).GetField("CodeCompletion"); }
		}
	}

	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)]
	public class TypingAssistOptionsPage : CppLanguageServiceOptionsPageBase
	{
		public const string CategoryName = "Advanced";
		public const string PageName = "Typing Assist";

		protected override bool ReflectNestedFields
		{
			get { return false; }
		}

		protected override FieldInfo SettingsFieldInfo
		{
			get { return typeof(global::CppLanguageService.CppLanguageServiceSettings).GetField("TypingAssist"); }
		}
	}
}
