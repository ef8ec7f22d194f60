/*
 * Defines options pages for the C++ language service, and each page is bound by reflection to one
 * field of CppLanguageServiceSettings. A page supplies its category and title as constants, the
 * settings field through SettingsFieldInfo, and whether fields nested inside that setting are
 * shown too; the shared base class handles the rest. Three pages use the Advanced category and the
 * other ten use an empty one.
 */
using System.Runtime.InteropServices;
using CppLanguageService;
using System.Reflection;

namespace VisualGDB.VSPackage.OptionsPages.CppLanguageService
{
    /// <summary>
    /// ComVisible with an AutoDual class interface makes the page's public members reachable from
    /// COM clients.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.AutoDual)]
    public class BracketHighlightOptionsPage : CppLanguageServiceOptionsPageBase
	{
		public const string CategoryName = "Advanced";
		public const string PageName = "Bracket Highlighting";
        protected override bool ReflectNestedFields => false;
        /// <summary>
        /// Type.GetField finds only public fields and returns null when the name is absent, so the
        /// literal must match the field name exactly.
        /// </summary>
        protected override FieldInfo SettingsFieldInfo => typeof(CppLanguageServiceSettings).GetField("BracketHighlight");
    }

    [ComVisible(true), ClassInterface(ClassInterfaceType.AutoDual)]
	public class ArgumentHintOptionsPage : CppLanguageServiceOptionsPageBase
	{
		public const string CategoryName = "Advanced";
		public const string PageName = "Argument Hints";
        protected override bool ReflectNestedFields => false;
        /// <summary>
        /// The page title has a space, so the field name ArgumentHints is spelled out separately.
        /// </summary>
        protected override FieldInfo SettingsFieldInfo => typeof(CppLanguageServiceSettings).GetField("ArgumentHints");
    }

    [ComVisible(true), ClassInterface(ClassInterfaceType.AutoDual)]
	public class ErrorReportingOptionsPage : CppLanguageServiceOptionsPageBase
	{
		public const string CategoryName = "Advanced";
		public const string PageName = "Error Reporting";
        protected override bool ReflectNestedFields => false;
        protected override FieldInfo SettingsFieldInfo => typeof(CppLanguageServiceSettings).GetField("ErrorReporting");
    }

    [ComVisible(true), ClassInterface(ClassInterfaceType.AutoDual)]
	public class FormattingOptionsPage : CppLanguageServiceOptionsPageBase
	{
		public const string CategoryName = "";
		public const string PageName = "Formatting";
        /// <summary>
        /// Fields nested inside the Formatting setting are reflected as well, as on the Indexing
        /// and Code Map pages.
        /// </summary>
        protected override bool ReflectNestedFields => true;
        /// <summary>
        /// Reuses PageName as the field name, so changing the page title changes the field that is
        /// looked up; this works only while the title matches a field name, with no spaces.
        /// </summary>
        protected override FieldInfo SettingsFieldInfo => typeof(CppLanguageServiceSettings).GetField(PageName);
    }

    [ComVisible(true), ClassInterface(ClassInterfaceType.AutoDual)]
	public class AdaptiveReparseOptionsPage : CppLanguageServiceOptionsPageBase
	{
		public const string CategoryName = "";
		public const string PageName = "Adaptive Reparse";
        protected override bool ReflectNestedFields => false;
        protected override FieldInfo SettingsFieldInfo => typeof(CppLanguageServiceSettings).GetField("AdaptiveReparse");
    }

    [ComVisible(true), ClassInterface(ClassInterfaceType.AutoDual)]
	public class FormattingEngineOptionsPage : CppLanguageServiceOptionsPageBase
	{
		public const string CategoryName = "";
		public const string PageName = "Formatting Engine";
        protected override bool ReflectNestedFields => false;
        /// <summary>
        /// The title differs from the field name by a space, so the field is named separately.
        /// </summary>
        protected override FieldInfo SettingsFieldInfo => typeof(CppLanguageServiceSettings).GetField("FormattingEngine");
    }

    [ComVisible(true), ClassInterface(ClassInterfaceType.AutoDual)]
	public class CommentOptionsPage : CppLanguageServiceOptionsPageBase
	{
		public const string CategoryName = "";
		public const string PageName = "Comments";
        protected override bool ReflectNestedFields => false;
        protected override FieldInfo SettingsFieldInfo => typeof(CppLanguageServiceSettings).GetField(PageName);
    }

    [ComVisible(true), ClassInterface(ClassInterfaceType.AutoDual)]
	public class IndexingOptionsPage : CppLanguageServiceOptionsPageBase
	{
		public const string CategoryName = "";
		public const string PageName = "Indexing";
        protected override bool ReflectNestedFields => true;
        protected override FieldInfo SettingsFieldInfo => typeof(CppLanguageServiceSettings).GetField(PageName);
    }

    [ComVisible(true), ClassInterface(ClassInterfaceType.AutoDual)]
    public class CodeMapOptionsPage : CppLanguageServiceOptionsPageBase
    {
        public const string CategoryName = "";
        public const string PageName = "Code Map";
        /// <summary>
        /// The Code Map setting's nested fields are shown too.
        /// </summary>
        protected override bool ReflectNestedFields => true;
        protected override FieldInfo SettingsFieldInfo => typeof(CppLanguageServiceSettings).GetField("CodeMap");
    }

    [ComVisible(true), ClassInterface(ClassInterfaceType.AutoDual)]
    public class CodeJumpsOptionsPage : CppLanguageServiceOptionsPageBase
    {
        public const string CategoryName = "";
        /// <summary>
        /// This title also serves as the field name, so it has to match the CodeJumps field
        /// exactly, spacing included.
        /// </summary>
        public const string PageName = "CodeJumps";
        protected override bool ReflectNestedFields => false;
        protected override FieldInfo SettingsFieldInfo => typeof(CppLanguageServiceSettings).GetField(PageName);
    }

    [ComVisible(true), ClassInterface(ClassInterfaceType.AutoDual)]
    public class CodeExplorerOptionsPage : CppLanguageServiceOptionsPageBase
    {
        public const string CategoryName = "";
        public const string PageName = "Code Explorer";
        protected override bool ReflectNestedFields => false;
        protected override FieldInfo SettingsFieldInfo => typeof(CppLanguageServiceSettings).GetField("CodeExplorer");
    }

    [ComVisible(true), ClassInterface(ClassInterfaceType.AutoDual)]
    public class OtherOptionsPage : CppLanguageServiceOptionsPageBase
    {
        public const string CategoryName = "";
        public const string PageName = "Other";
        protected override bool ReflectNestedFields => false;
        /// <summary>
        /// Looks up the field literally named Other.
        /// </summary>
        protected override FieldInfo SettingsFieldInfo => typeof(CppLanguageServiceSettings).GetField(PageName);
    }

    [ComVisible(true), ClassInterface(ClassInterfaceType.AutoDual)]
    public class NavigationBarOptionsPage : CppLanguageServiceOptionsPageBase
    {
        public const string CategoryName = "";
        public const string PageName = "Navigation Bar";
        protected override bool ReflectNestedFields => false;
        /// <summary>
        /// The space in the title means the field name NavigationBar must be given explicitly.
        /// </summary>
        protected override FieldInfo SettingsFieldInfo => typeof(CppLanguageServiceSettings).GetField("NavigationBar");
    }

    [ComVisible(true), ClassInterface(ClassInterfaceType.AutoDual)]
    public class AnnotationsOptionsPage : CppLanguageServiceOptionsPageBase
    {
        public const string CategoryName = "";
        public const string PageName = "Annotations";
        protected override bool ReflectNestedFields => false;
        protected override FieldInfo SettingsFieldInfo => typeof(CppLanguageServiceSettings).GetField(PageName);
    }
}
