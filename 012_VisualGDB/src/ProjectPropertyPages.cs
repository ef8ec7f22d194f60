/*
 * Declares the project property pages as COM-visible classes and registers them with the shell.
 * Each page class only passes a display name and a category, or null for a top-level page, to
 * NamedCategoryPageBase. PageTypesByName maps the same pages by path: 'Category\Name' when a
 * category is given, the bare name when it is null, so a path lookup yields the page's Type.
 * Adding a page takes a new class, a matching ProvideObject attribute and a matching dictionary
 * entry; nothing in the code ties the three together, so they are kept in step by hand.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;

// ProvideObject records each type in the package's registration so that the shell can create it
// through COM; each page class below has its own attribute here.
[ProvideObject(typeof(ProjectPropertyPages.LibrarianGeneralPage))]
[ProvideObject(typeof(ProjectPropertyPages.LibrarianCustomStepPage))]
[ProvideObject(typeof(ProjectPropertyPages.LibrarianCommandLinePage))]
[ProvideObject(typeof(ProjectPropertyPages.CppGeneralPage))]
[ProvideObject(typeof(ProjectPropertyPages.CppOptimizationPage))]
[ProvideObject(typeof(ProjectPropertyPages.CppPreprocessorPage))]
[ProvideObject(typeof(ProjectPropertyPages.CppPrecompiledHeadersPage))]
[ProvideObject(typeof(ProjectPropertyPages.CppKeilPage))]
[ProvideObject(typeof(ProjectPropertyPages.CppAdvancedPage))]
[ProvideObject(typeof(ProjectPropertyPages.CppWarningsDeclarationsPage))]
[ProvideObject(typeof(ProjectPropertyPages.CppWarningsBehaviorPage))]
[ProvideObject(typeof(ProjectPropertyPages.CppWarningsOtherPage))]
[ProvideObject(typeof(ProjectPropertyPages.CppInstrumentationPage))]
[ProvideObject(typeof(ProjectPropertyPages.CppCustomStepPage))]
[ProvideObject(typeof(ProjectPropertyPages.CppOutputPage))]
[ProvideObject(typeof(ProjectPropertyPages.CppCommandLinePage))]
[ProvideObject(typeof(ProjectPropertyPages.LinkerGeneralPage))]
[ProvideObject(typeof(ProjectPropertyPages.LinkerAdvancedPage))]
[ProvideObject(typeof(ProjectPropertyPages.LinkerScriptPage))]
[ProvideObject(typeof(ProjectPropertyPages.LinkerCustomStepPage))]
[ProvideObject(typeof(ProjectPropertyPages.LinkerCommandLinePage))]
[ProvideObject(typeof(ProjectPropertyPages.LinkerMemoryLayoutPage))]
[ProvideObject(typeof(ProjectPropertyPages.LinkerReportingPage))]
[ProvideObject(typeof(ProjectPropertyPages.LinkerOutputPage))]
[ProvideObject(typeof(ProjectPropertyPages.LinkerRuntimeLibraryPage))]
[ProvideObject(typeof(ProjectPropertyPages.CppArmPage))]
[ProvideObject(typeof(ProjectPropertyPages.CppStandardLibraryPage))]
[ProvideObject(typeof(ProjectPropertyPages.CppAssemblerPage))]
[ProvideObject(typeof(ProjectPropertyPages.ExportedSettingsPublicPage))]
[ProvideObject(typeof(ProjectPropertyPages.ExportedSettingsInterfacePage))]
[ProvideObject(typeof(ProjectPropertyPages.RootGeneralPage))]
[ProvideObject(typeof(ProjectPropertyPages.ExportedSettingsPage))]
[ProvideObject(typeof(ProjectPropertyPages.BspGeneralPage))]
[ProvideObject(typeof(ProjectPropertyPages.BspCompilerSettingsPage))]
[ProvideObject(typeof(ProjectPropertyPages.BspLanguageOptionsPage))]
[ProvideObject(typeof(ProjectPropertyPages.BspCodeCoveragePage))]
[ProvideObject(typeof(ProjectPropertyPages.BspStandalonePage))]
[ProvideObject(typeof(ProjectPropertyPages.EmbeddedProjectPage))]
[ProvideObject(typeof(ProjectPropertyPages.UnitTestsPage))]
[ProvideObject(typeof(ProjectPropertyPages.EmbeddedLibraryPage))]
[ProvideObject(typeof(ProjectPropertyPages.FrameworkGeneralPage))]
[ProvideObject(typeof(ProjectPropertyPages.EmbeddedResourcePage))]
[ProvideObject(typeof(ProjectPropertyPages.VitisAppCppPage))]
[ProvideObject(typeof(ProjectPropertyPages.VitisAppAssemblerPage))]
[ProvideObject(typeof(ProjectPropertyPages.VitisAppLinkerPage))]
[ProvideObject(typeof(ProjectPropertyPages.RootAdvancedPage))]
[ProvideObject(typeof(ProjectPropertyPages.CustomPage))]
[ProvideObject(typeof(ProjectPropertyPages.CppCustomPage))]
[ProvideObject(typeof(ProjectPropertyPages.LinkerCustomPage))]
public class ProjectPropertyPages
{
    // Lookup uses the default ordinal, case-sensitive string comparer with a single backslash as
    // separator: 'C/C++\General' matches, but 'c/c++\general' and 'C/C++/General' do not. The
    // slash inside 'C/C++' belongs to the name. The name part alone is not unique ('General'
    // appears six times), so callers must pass the full path.
    public static Dictionary<string, Type> PageTypesByName = new Dictionary<string, Type>
    {
        { "Librarian\\General", typeof(LibrarianGeneralPage) },
        { "Librarian\\Custom Step", typeof(LibrarianCustomStepPage) },
        { "Librarian\\Command Line", typeof(LibrarianCommandLinePage) },
        { "C/C++\\General", typeof(CppGeneralPage) },
        { "C/C++\\Optimization", typeof(CppOptimizationPage) },
        { "C/C++\\Preprocessor", typeof(CppPreprocessorPage) },
        { "C/C++\\Precompiled Headers", typeof(CppPrecompiledHeadersPage) },
        { "C/C++\\Keil", typeof(CppKeilPage) },
        { "C/C++\\Advanced", typeof(CppAdvancedPage) },
        { "C/C++\\Warnings (Declarations)", typeof(CppWarningsDeclarationsPage) },
        { "C/C++\\Warnings (Behavior)", typeof(CppWarningsBehaviorPage) },
        { "C/C++\\Warnings (Other)", typeof(CppWarningsOtherPage) },
        { "C/C++\\Instrumentation", typeof(CppInstrumentationPage) },
        { "C/C++\\Custom Step", typeof(CppCustomStepPage) },
        { "C/C++\\Output", typeof(CppOutputPage) },
        { "C/C++\\Command Line", typeof(CppCommandLinePage) },
        { "Linker\\General", typeof(LinkerGeneralPage) },
        { "Linker\\Advanced", typeof(LinkerAdvancedPage) },
        { "Linker\\Linker Script", typeof(LinkerScriptPage) },
        { "Linker\\Custom Step", typeof(LinkerCustomStepPage) },
        { "Linker\\Command Line", typeof(LinkerCommandLinePage) },
        { "Linker\\Memory Layout", typeof(LinkerMemoryLayoutPage) },
        { "Linker\\Reporting", typeof(LinkerReportingPage) },
        { "Linker\\Output", typeof(LinkerOutputPage) },
        { "Linker\\Runtime Library", typeof(LinkerRuntimeLibraryPage) },
        { "C/C++\\ARM", typeof(CppArmPage) },
        { "C/C++\\Standard Library", typeof(CppStandardLibraryPage) },
        { "C/C++\\Assembler", typeof(CppAssemblerPage) },
        { "Exported Settings\\Public", typeof(ExportedSettingsPublicPage) },
        { "Exported Settings\\Interface", typeof(ExportedSettingsInterfacePage) },
        { "General", typeof(RootGeneralPage) },
        { "Exported Settings", typeof(ExportedSettingsPage) },
        { "BSP\\General", typeof(BspGeneralPage) },
        { "BSP\\Compiler Settings", typeof(BspCompilerSettingsPage) },
        { "BSP\\Language Options", typeof(BspLanguageOptionsPage) },
        { "BSP\\Code Coverage", typeof(BspCodeCoveragePage) },
        { "BSP\\Stand-alone", typeof(BspStandalonePage) },
        { "Embedded Project", typeof(EmbeddedProjectPage) },
        { "Unit Tests", typeof(UnitTestsPage) },
        { "Embedded Library", typeof(EmbeddedLibraryPage) },
        { "Framework\\General", typeof(FrameworkGeneralPage) },
        { "Embedded Resource", typeof(EmbeddedResourcePage) },
        { "Vitis App\\C/C++", typeof(VitisAppCppPage) },
        { "Vitis App\\Assembler", typeof(VitisAppAssemblerPage) },
        { "Vitis App\\Linker", typeof(VitisAppLinkerPage) },
        { "Advanced", typeof(RootAdvancedPage) },
        { "Custom", typeof(CustomPage) },
        { "C/C++\\Custom", typeof(CppCustomPage) },
        { "Linker\\Custom", typeof(LinkerCustomPage) },
    };

    // ComVisible(true) makes the nested type visible to COM clients; each page class in this file
    // repeats it.
    [ComVisible(true)]
    public class LibrarianGeneralPage : NamedCategoryPageBase
    {
        /// <summary>
        /// Arguments are name first, category second, so this page is keyed 'Librarian\General'.
        /// </summary>
        public LibrarianGeneralPage() : base("General", "Librarian")
        {
        }
    }
    [ComVisible(true)]
    public class LibrarianCustomStepPage : NamedCategoryPageBase
    {
        /// <summary>
        /// 'Custom Step' also names a C/C++ page and a Linker page; only the 'Librarian' category
        /// tells this one apart.
        /// </summary>
        public LibrarianCustomStepPage() : base("Custom Step", "Librarian")
        {
        }
    }
    [ComVisible(true)]
    public class LibrarianCommandLinePage : NamedCategoryPageBase
    {
        /// <summary>
        /// The key 'Librarian\Command Line' keeps the space, and the dictionary entry has to match
        /// it character for character.
        /// </summary>
        public LibrarianCommandLinePage() : base("Command Line", "Librarian")
        {
        }
    }
    [ComVisible(true)]
    public class CppGeneralPage : NamedCategoryPageBase
    {
        /// <summary>
        /// Shares the name 'General' with five other pages; its key is 'C/C++\General'.
        /// </summary>
        public CppGeneralPage() : base("General", "C/C++")
        {
        }
    }
    [ComVisible(true)]
    public class CppOptimizationPage : NamedCategoryPageBase
    {
        /// <summary>
        /// The name is unique, but the page is still found only by its full key
        /// 'C/C++\Optimization', never by the name alone.
        /// </summary>
        public CppOptimizationPage() : base("Optimization", "C/C++")
        {
        }
    }
    [ComVisible(true)]
    public class CppPreprocessorPage : NamedCategoryPageBase
    {
        public CppPreprocessorPage() : base("Preprocessor", "C/C++")
        {
        }
    }
    [ComVisible(true)]
    public class CppPrecompiledHeadersPage : NamedCategoryPageBase
    {
        /// <summary>
        /// The name contains a space ('Precompiled Headers'), which the dictionary key keeps.
        /// </summary>
        public CppPrecompiledHeadersPage() : base("Precompiled Headers", "C/C++")
        {
        }
    }
    [ComVisible(true)]
    public class CppKeilPage : NamedCategoryPageBase
    {
        public CppKeilPage() : base("Keil", "C/C++")
        {
        }
    }
    [ComVisible(true)]
    public class CppAdvancedPage : NamedCategoryPageBase
    {
        /// <summary>
        /// 'Advanced' also names the Linker page and the category-less RootAdvancedPage, which is
        /// keyed just 'Advanced'.
        /// </summary>
        public CppAdvancedPage() : base("Advanced", "C/C++")
        {
        }
    }
    [ComVisible(true)]
    public class CppWarningsDeclarationsPage : NamedCategoryPageBase
    {
        /// <summary>
        /// Parentheses are part of the name; the three warnings pages differ only in the text
        /// inside them.
        /// </summary>
        public CppWarningsDeclarationsPage() : base("Warnings (Declarations)", "C/C++")
        {
        }
    }
    [ComVisible(true)]
    public class CppWarningsBehaviorPage : NamedCategoryPageBase
    {
        public CppWarningsBehaviorPage() : base("Warnings (Behavior)", "C/C++")
        {
        }
    }
    [ComVisible(true)]
    public class CppWarningsOtherPage : NamedCategoryPageBase
    {
        public CppWarningsOtherPage() : base("Warnings (Other)", "C/C++")
        {
        }
    }
    [ComVisible(true)]
    public class CppInstrumentationPage : NamedCategoryPageBase
    {
        public CppInstrumentationPage() : base("Instrumentation", "C/C++")
        {
        }
    }
    [ComVisible(true)]
    public class CppCustomStepPage : NamedCategoryPageBase
    {
        public CppCustomStepPage() : base("Custom Step", "C/C++")
        {
        }
    }
    [ComVisible(true)]
    public class CppOutputPage : NamedCategoryPageBase
    {
        /// <summary>
        /// Pairs with LinkerOutputPage; both are named 'Output' and are told apart only by
        /// category.
        /// </summary>
        public CppOutputPage() : base("Output", "C/C++")
        {
        }
    }
    [ComVisible(true)]
    public class CppCommandLinePage : NamedCategoryPageBase
    {
        public CppCommandLinePage() : base("Command Line", "C/C++")
        {
        }
    }
    [ComVisible(true)]
    public class LinkerGeneralPage : NamedCategoryPageBase
    {
        public LinkerGeneralPage() : base("General", "Linker")
        {
        }
    }
    [ComVisible(true)]
    public class LinkerAdvancedPage : NamedCategoryPageBase
    {
        public LinkerAdvancedPage() : base("Advanced", "Linker")
        {
        }
    }
    [ComVisible(true)]
    public class LinkerScriptPage : NamedCategoryPageBase
    {
        /// <summary>
        /// The name 'Linker Script' sits under the category 'Linker', so the key repeats the word:
        /// 'Linker\Linker Script'.
        /// </summary>
        public LinkerScriptPage() : base("Linker Script", "Linker")
        {
        }
    }
    [ComVisible(true)]
    public class LinkerCustomStepPage : NamedCategoryPageBase
    {
        public LinkerCustomStepPage() : base("Custom Step", "Linker")
        {
        }
    }
    [ComVisible(true)]
    public class LinkerCommandLinePage : NamedCategoryPageBase
    {
        public LinkerCommandLinePage() : base("Command Line", "Linker")
        {
        }
    }
    [ComVisible(true)]
    public class LinkerMemoryLayoutPage : NamedCategoryPageBase
    {
        public LinkerMemoryLayoutPage() : base("Memory Layout", "Linker")
        {
        }
    }
    [ComVisible(true)]
    public class LinkerReportingPage : NamedCategoryPageBase
    {
        public LinkerReportingPage() : base("Reporting", "Linker")
        {
        }
    }
    [ComVisible(true)]
    public class LinkerOutputPage : NamedCategoryPageBase
    {
        public LinkerOutputPage() : base("Output", "Linker")
        {
        }
    }
    [ComVisible(true)]
    public class LinkerRuntimeLibraryPage : NamedCategoryPageBase
    {
        public LinkerRuntimeLibraryPage() : base("Runtime Library", "Linker")
        {
        }
    }
    [ComVisible(true)]
    public class CppArmPage : NamedCategoryPageBase
    {
        /// <summary>
        /// Listed after the Linker pages but still in the C/C++ category; position in the
        /// dictionary has no effect on lookup.
        /// </summary>
        public CppArmPage() : base("ARM", "C/C++")
        {
        }
    }
    [ComVisible(true)]
    public class CppStandardLibraryPage : NamedCategoryPageBase
    {
        public CppStandardLibraryPage() : base("Standard Library", "C/C++")
        {
        }
    }
    [ComVisible(true)]
    public class CppAssemblerPage : NamedCategoryPageBase
    {
        /// <summary>
        /// 'Assembler' is also the name of VitisAppAssemblerPage, which sits under the category
        /// 'Vitis App'.
        /// </summary>
        public CppAssemblerPage() : base("Assembler", "C/C++")
        {
        }
    }
    [ComVisible(true)]
    public class ExportedSettingsPublicPage : NamedCategoryPageBase
    {
        /// <summary>
        /// The constructor spans two lines but keeps the name-then-category order, giving the key
        /// 'Exported Settings\Public'.
        /// </summary>
        public ExportedSettingsPublicPage()
            : base("Public", "Exported Settings")
        {
        }
    }
    [ComVisible(true)]
    public class ExportedSettingsInterfacePage : NamedCategoryPageBase
    {
        /// <summary>
        /// The second page under 'Exported Settings'; its key is 'Exported Settings\Interface'.
        /// </summary>
        public ExportedSettingsInterfacePage()
            : base("Interface", "Exported Settings")
        {
        }
    }
    [ComVisible(true)]
    public class RootGeneralPage : NamedCategoryPageBase
    {
        /// <summary>
        /// With a null category the key is the bare 'General', distinct from every 'X\General' key.
        /// </summary>
        public RootGeneralPage() : base("General", null)
        {
        }
    }
    [ComVisible(true)]
    public class ExportedSettingsPage : NamedCategoryPageBase
    {
        /// <summary>
        /// 'Exported Settings' is a top-level page here and also the category of the Public and
        /// Interface pages; the keys 'Exported Settings' and 'Exported Settings\Public' are
        /// separate entries.
        /// </summary>
        public ExportedSettingsPage() : base("Exported Settings", null)
        {
        }
    }
    [ComVisible(true)]
    public class BspGeneralPage : NamedCategoryPageBase
    {
        /// <summary>
        /// BSP pages use the category 'BSP' in capitals, and because lookup is case-sensitive,
        /// 'Bsp\General' would not match.
        /// </summary>
        public BspGeneralPage() : base("General", "BSP")
        {
        }
    }
    [ComVisible(true)]
    public class BspCompilerSettingsPage : NamedCategoryPageBase
    {
        public BspCompilerSettingsPage() : base("Compiler Settings", "BSP")
        {
        }
    }
    [ComVisible(true)]
    public class BspLanguageOptionsPage : NamedCategoryPageBase
    {
        public BspLanguageOptionsPage() : base("Language Options", "BSP")
        {
        }
    }
    [ComVisible(true)]
    public class BspCodeCoveragePage : NamedCategoryPageBase
    {
        public BspCodeCoveragePage() : base("Code Coverage", "BSP")
        {
        }
    }
    [ComVisible(true)]
    public class BspStandalonePage : NamedCategoryPageBase
    {
        /// <summary>
        /// The name 'Stand-alone' keeps its hyphen in the key 'BSP\Stand-alone'.
        /// </summary>
        public BspStandalonePage() : base("Stand-alone", "BSP")
        {
        }
    }
    [ComVisible(true)]
    public class EmbeddedProjectPage : NamedCategoryPageBase
    {
        /// <summary>
        /// A top-level page with a null category, keyed by name alone, as are Unit Tests, Embedded
        /// Library and Embedded Resource.
        /// </summary>
        public EmbeddedProjectPage() : base("Embedded Project", null)
        {
        }
    }
    [ComVisible(true)]
    public class UnitTestsPage : NamedCategoryPageBase
    {
        public UnitTestsPage() : base("Unit Tests", null)
        {
        }
    }
    [ComVisible(true)]
    public class EmbeddedLibraryPage : NamedCategoryPageBase
    {
        public EmbeddedLibraryPage() : base("Embedded Library", null)
        {
        }
    }
    [ComVisible(true)]
    public class FrameworkGeneralPage : NamedCategoryPageBase
    {
        /// <summary>
        /// The only page in the Framework category; its key is 'Framework\General'.
        /// </summary>
        public FrameworkGeneralPage() : base("General", "Framework")
        {
        }
    }
    [ComVisible(true)]
    public class EmbeddedResourcePage : NamedCategoryPageBase
    {
        public EmbeddedResourcePage() : base("Embedded Resource", null)
        {
        }
    }
    [ComVisible(true)]
    public class VitisAppCppPage : NamedCategoryPageBase
    {
        /// <summary>
        /// Here 'C/C++' is the name, not the category, so the key is 'Vitis App\C/C++', which is
        /// distinct from every 'C/C++\...' key.
        /// </summary>
        public VitisAppCppPage() : base("C/C++", "Vitis App")
        {
        }
    }
    [ComVisible(true)]
    public class VitisAppAssemblerPage : NamedCategoryPageBase
    {
        public VitisAppAssemblerPage() : base("Assembler", "Vitis App")
        {
        }
    }
    [ComVisible(true)]
    public class VitisAppLinkerPage : NamedCategoryPageBase
    {
        /// <summary>
        /// In the same way, 'Linker' is the page name under 'Vitis App' here, not the Linker
        /// category.
        /// </summary>
        public VitisAppLinkerPage() : base("Linker", "Vitis App")
        {
        }
    }
    [ComVisible(true)]
    public class RootAdvancedPage : NamedCategoryPageBase
    {
        /// <summary>
        /// Keyed by the bare 'Advanced', unlike 'C/C++\Advanced' and 'Linker\Advanced'.
        /// </summary>
        public RootAdvancedPage() : base("Advanced", null)
        {
        }
    }
    [ComVisible(true)]
    public class CustomPage : NamedCategoryPageBase
    {
        /// <summary>
        /// 'Custom' appears three times: bare here, and under C/C++ and Linker below.
        /// </summary>
        public CustomPage() : base("Custom", null)
        {
        }
    }
    [ComVisible(true)]
    public class CppCustomPage : NamedCategoryPageBase
    {
        public CppCustomPage() : base("Custom", "C/C++")
        {
        }
    }
    [ComVisible(true)]
    public class LinkerCustomPage : NamedCategoryPageBase
    {
        /// <summary>
        /// A page added after this one needs its own class of this form, a ProvideObject attribute
        /// and a PageTypesByName entry.
        /// </summary>
        public LinkerCustomPage() : base("Custom", "Linker")
        {
        }
    }
}
