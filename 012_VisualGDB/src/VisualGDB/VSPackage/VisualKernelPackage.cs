using System;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Runtime.InteropServices;
using EnvDTE;
using EnvDTE80;
using VisualGDB.Dialogs;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Process = System.Diagnostics.Process;
using Thread = System.Threading.Thread;
using VisualGDB.Editors;
using VisualGDB.ProjectSystem;

namespace VisualGDB.VSPackage
{
	/// <summary>
	/// This is the class that implements the package exposed by this assembly.
	/// </summary>
	// This attribute tells the PkgDef creation utility (CreatePkgDef.exe) that this
	// class is a package.
	[PackageRegistration(UseManagedResourcesOnly = true)]
	[ProvideMenuResource(1000, 1)]
	// This attribute is needed to let the shell know that this package exposes some menus.
	// This attribute is used to register the information needed to show the this package
	// in the Help/About dialog of Visual Studio.
	[InstalledProductRegistration(false, "#1110", "#1112", "4.1", IconResourceID = 1400, LanguageIndependentName = "VisualKernel")]
	[Guid("8A980BAD-F6F6-473E-A4C1-1F8A86FD0B97")]
	[ProvideProjectFactory(typeof(VisualKernelProjectFactory), "VisualKernel", null, null, null, @"WizardTemplates")]
	[ProvideObject(typeof(LinuxDriverProjectWizard))]
	[ProvideObject(typeof(CustomLinuxKernelWizard))]
	[ProvideOptionPage(typeof(OptionsPages.KernelOptionsPage), "VisualKernel", "Linux Kernel", 0, 0, true)]
	[ProvideOptionPage(typeof(OptionsPages.MainOptionsPage), "VisualKernel", "General", 0, 0, true)]
	[ProvideToolWindow(typeof(GDBSessionToolWindow), Style = Microsoft.VisualStudio.Shell.VsDockStyle.Tabbed, Orientation = ToolWindowOrientation.Left, Window = "{F2E84780-2AF1-11D1-A7FA-00A0C9110051}")]
	[ProvideToolWindow(typeof(ProgramConsoleToolWindow), Style = Microsoft.VisualStudio.Shell.VsDockStyle.Tabbed, Orientation = ToolWindowOrientation.Left, Window = "{34E76E81-EE4A-11D0-AE2E-00A0C90FFFC3}")]
	[ProvideToolWindow(typeof(VirtualGDBOutputToolWindow), Style =  Microsoft.VisualStudio.Shell.VsDockStyle.Tabbed, Orientation = ToolWindowOrientation.Left, Window = "{F2E84780-2AF1-11D1-A7FA-00A0C9110051}")]
	[ProvideToolWindow(typeof(DiagnosticsToolWindow), Style = Microsoft.VisualStudio.Shell.VsDockStyle.Tabbed, Orientation = ToolWindowOrientation.Left, Window = "{34E76E81-EE4A-11D0-AE2E-00A0C90FFFC3}")]
	[ProvideToolWindow(typeof(ProfilingReportsToolWindow), Style = Microsoft.VisualStudio.Shell.VsDockStyle.Tabbed, Orientation = ToolWindowOrientation.Right, Window = "{3AE79031-E1BC-11D0-8F78-00A0C9110057}")]
	[ProvideToolWindow(typeof(LiveWatchToolWindow), Style = Microsoft.VisualStudio.Shell.VsDockStyle.Tabbed, Orientation = ToolWindowOrientation.Right, Window = "{34E76E81-EE4A-11D0-AE2E-00A0C90FFFC3}")]
	[ProvideToolWindow(typeof(SSHChannelToolWindow), Style =  Microsoft.VisualStudio.Shell.VsDockStyle.Tabbed, Orientation = ToolWindowOrientation.Left, Window = "{34E76E81-EE4A-11D0-AE2E-00A0C90FFFC3}")]
	[ProvideToolWindow(typeof(GDBServerConsoleToolWindow), Style = Microsoft.VisualStudio.Shell.VsDockStyle.Tabbed, Orientation = ToolWindowOrientation.Left, Window = "{34E76E81-EE4A-11D0-AE2E-00A0C90FFFC3}")]
	[ProvideToolWindow(typeof(CombinedConsoleToolWindow), Style =  Microsoft.VisualStudio.Shell.VsDockStyle.Tabbed, Orientation = ToolWindowOrientation.Left, Window = "{34E76E81-EE4A-11D0-AE2E-00A0C90FFFC3}")]
	[ProvideToolWindow(typeof(AdvancedBuildLogToolWindow), Style = Microsoft.VisualStudio.Shell.VsDockStyle.Tabbed, Orientation = ToolWindowOrientation.Left, Window ="{34E76E81-EE4A-11D0-AE2E-00A0C90FFFC3}")]
	[ProvideOptionPage(typeof(OptionsPages.AdvancedBuildLogOptionsPage), "VisualKernel", "Advanced Build", 0, 0, true)]
	[ProvideToolWindow(typeof(CodeExplorerToolWindow), Style = Microsoft.VisualStudio.Shell.VsDockStyle.Tabbed, Orientation = ToolWindowOrientation.Left, Window ="{C9C0AE26-AA77-11D2-B3F0-0000F87570EE}")]
	[ProvideEditorExtension(typeof(global::SimpleWindowPaneFactory), ".vkrnlsettings", 100000, DefaultName = "VisualKernel Settings")]
	[ProvideEditorLogicalView(typeof(global::SimpleWindowPaneFactory), "{00000000-0000-0000-0000-000000000000}")]
	[ProvideEditorFactory(typeof(VisualGDB.Editors.RemoteSourceFileEditorFactory), 0)]
	[ProvideEditorLogicalView(typeof(RemoteSourceFileEditorFactory), "{00000000-0000-0000-0000-000000000000}")]
	[ProvideEditorLogicalView(typeof(RemoteSourceFileEditorFactory), "{7651A701-06E5-11D1-8EBD-00A0C90F26EA}")]
	[ProvideEditorExtension(typeof(global::ClangFormatEditorFactory), ".clang-format", 100000, DefaultName = "Clang-format file")]
	[ProvideEditorFactory(typeof(global::ClangFormatEditorFactory), 0)]
	[ProvideEditorLogicalView(typeof(global::ClangFormatEditorFactory), "{7651A701-06E5-11D1-8EBD-00A0C90F26EA}")]
	[ProvideEditorLogicalView(typeof(global::ClangFormatEditorFactory), "{7651A702-06E5-11D1-8EBD-00A0C90F26EA}")]
	[ProvideProjectFactory(typeof(global::ProjectFactory), "Advanced VisualKernel Projects", "Advanced VisualKernel Project Files (*.vkrnlproj);*.vkrnlproj;Kernel Release Files (*.vkrnlrelease);*.vkrnlrelease", "vkrnlproj", "vkrnlproj;vkrnlrelease", null)]
	[ProvideEditorExtension(typeof(global::LinuxKernelProjectDesignerFactory), ".vkrnlproj", 100000, DefaultName = "VisualKernel Settings")]
	[ProvideEditorLogicalView(typeof(global::LinuxKernelProjectDesignerFactory), "{7651a702-06e5-11d1-8ebd-00a0c90f26ea}")]
	[ProvideEditorExtension(typeof(global::KernelProjectDesignerFactory), ".vgdbproj", 100000, DefaultName = "VisualKernelAdvanced Project Settings")]
	[ProvideEditorLogicalView(typeof(global::KernelProjectDesignerFactory), "{7651a702-06e5-11d1-8ebd-00a0c90f26ea}")]
	[ProvideEditorExtension(typeof(global::TraceFileEditorFactory), ".vgdbtrace", 100000, DefaultName = "VisualKernel Trace File")]
	[ProvideEditorFactory(typeof(global::TraceFileEditorFactory), 0)]
	[ProvideEditorLogicalView(typeof(global::TraceFileEditorFactory), "{7651A701-06E5-11D1-8EBD-00A0C90F26EA}")]
	[ProvideEditorLogicalView(typeof(global::TraceFileEditorFactory), "{7651A702-06E5-11D1-8EBD-00A0C90F26EA}")]

	[ProvideEditorExtension(typeof(global::TraceToolWindowFactory), ".vgdbtrace", 1000, DefaultName = "VisualKernel Trace Data View")]
	[ProvideObject(typeof(GDBDebugEngine))]
	[ProvideObject(typeof(GDBPortPicker))]
	[ProvideDebugEngine(typeof(GDBDebugEngine), "2B4341E7-D561-4798-BC75-1F1FAF32F884", "2432CE01-DFD2-4064-830F-2C231EC9BC63", AutoSelectPriority = 4, AddressBP = 1, Attach = 1, CallstackBP = 1, DataBP = 1, Disassembly = 1, DumpWriting = 1, FunctionBP = 1, HitCountBP = 1, SetNextStatement = 1, Exceptions = 1)]
	[ProvidePortSupplier(typeof(GDBPortSupplier), typeof(GDBPortPicker), "2432CE01-DFD2-4064-830F-2C231EC9BC63")]
	[ProvideObject(typeof(GDBPortSupplier))]
	[ProvideService(typeof(Dravidor.LanguageServices.MakefileLanguageService))]
	[ProvideLanguageService(typeof(Dravidor.LanguageServices.MakefileLanguageService), "makefile", 0, CodeSense = true, ShowMatchingBrace = true, MatchBraces = true, CodeSenseDelay = 0, EnableCommenting = true, AutoOutlining = true, ShowCompletion = true, EnableAsyncCompletion = true)]
	[ProvideLanguageExtension(typeof(Dravidor.LanguageServices.MakefileLanguageService), ".mk")]
	[ProvideLanguageExtension(typeof(Dravidor.LanguageServices.MakefileLanguageService), ".mak")]
	[ProvideDebugExceptionList("2B4341E7-D561-4798-BC75-1F1FAF32F884", "GDB Signals", "SIGHUP,SIGQUIT,SIGILL,SIGABRT,SIGEMT,SIGFPE,SIGKILL,SIGBUS,SIGSEGV,SIGSYS,SIGPIPE,!SIGALRM,SIGTERM,!SIGURG,SIGSTOP,SIGTSTP,SIGCONT,!SIGCHLD,SIGTTIN,SIGTTOU,!SIGIO,SIGXCPU,SIGXFSZ,!SIGVTALRM,!SIGPROF,!SIGWINCH,SIGLOST,SIGUSR1,SIGUSR2,SIGPWR,!SIGPOLL,SIGWIND,SIGPHONE,!SIGWAITING,!SIGLWP,SIGDANGER,SIGGRANT,SIGRETRACT,SIGMSG,SIGSOUND,SIGSAK,!SIGPRIO,!SIGCANCEL,SIGINFO")]
	[ProvideServiceAttribute(typeof(CppLanguageService.CppLanguageServiceObject))]
	[ProvideLanguageExtensionAttribute(typeof(CppLanguageService.CppLanguageServiceObject), ".ino")]
	[ProvideLanguageService(typeof(CppLanguageService.CppLanguageServiceObject), "C/C++ (VisualKernel)", 0, CodeSense = true, EnableCommenting = true, ShowCompletion = true, EnableAsyncCompletion = true, CodeSenseDelay = 5000, MatchBraces = true, ShowMatchingBrace = true, AutoOutlining = true, ShowSmartIndent = true)]
	[ProvideDebugLanguages("C/C++ (VisualKernel)", "2B4341E7-D561-4798-BC75-1F1FAF32F884", "222B76B6-CF10-4EBC-ACBE-6391731C7BFE", "C/C++ (VisualKernel)")]
	[ProvideToolWindow(typeof(CppEngineStatusToolWindow), Style = VsDockStyle.Tabbed, Orientation = ToolWindowOrientation.Left, Window ="{68487888-204A-11D3-87EB-00C04F7971A5}")]
	[ProvideToolWindow(typeof(FindSymbolResultsToolWindow), Style = VsDockStyle.Tabbed, Orientation = ToolWindowOrientation.Left, Window ="{68487888-204A-11D3-87EB-00C04F7971A5}")]
	[ProvideToolWindow(typeof(PreprocessorLensToolWindow), Style = VsDockStyle.Tabbed, Orientation = ToolWindowOrientation.Left, Window ="{68487888-204A-11D3-87EB-00C04F7971A5}")]
	[ProvideToolWindow(typeof(TracepointListWindow), Style = VsDockStyle.Tabbed, Orientation = ToolWindowOrientation.Bottom, Window = "{34E76E81-EE4A-11D0-AE2E-00A0C90FFFC3}")]
	[ProvideToolWindow(typeof(VisualWatchToolWindow), Style = VsDockStyle.Tabbed, Orientation = ToolWindowOrientation.Right, Window = "{34E76E81-EE4A-11D0-AE2E-00A0C90FFFC3}")]
	[ProvideToolWindow(typeof(TraceDataWindow), Style = VsDockStyle.Tabbed, Orientation = ToolWindowOrientation.Bottom, Window = "{34E76E81-EE4A-11D0-AE2E-00A0C90FFFC3}")]
	[ProvideToolWindow(typeof(AdvancedMemoryToolWindow), Style = Microsoft.VisualStudio.Shell.VsDockStyle.Tabbed, Orientation = ToolWindowOrientation.Left, Window ="{0504FF91-9D61-11D0-A794-00A0C9110051}", MultiInstances = true)]
	[ProvideToolWindow(typeof(CodeExplorerDetailsToolWindow), Style = VsDockStyle.Tabbed, Orientation = ToolWindowOrientation.Bottom, Window ="{34E76E81-EE4A-11D0-AE2E-00A0C90FFFC3}")]
	[ProvideLanguageEditorOptionPage(typeof(OptionsPages.CppLanguageService.CodeCompletionOptionsPage), "C/C++ (VisualKernel)", "Advanced", "Code Completion", "")]
	[ProvideLanguageEditorOptionPage(typeof(OptionsPages.CppLanguageService.TypingAssistOptionsPage), "C/C++ (VisualKernel)", "Advanced", "Typing Assist", "")]
	[ProvideLanguageEditorOptionPage(typeof(OptionsPages.CppLanguageService.BracketHighlightOptionsPage), "C/C++ (VisualKernel)", "Advanced", "Bracket Highlighting", "")]
	[ProvideLanguageEditorOptionPage(typeof(OptionsPages.CppLanguageService.ArgumentHintOptionsPage), "C/C++ (VisualKernel)", "Advanced", "Argument Hints", "")]
	[ProvideLanguageEditorOptionPage(typeof(OptionsPages.CppLanguageService.ErrorReportingOptionsPage), "C/C++ (VisualKernel)", "Advanced", "Error Reporting", "")]
	[ProvideLanguageEditorOptionPage(typeof(OptionsPages.CppLanguageService.FormattingOptionsPage), "C/C++ (VisualKernel)", "", "Formatting", "")]
	[ProvideLanguageEditorOptionPage(typeof(OptionsPages.CppLanguageService.IndexingOptionsPage), "C/C++ (VisualKernel)", "", "Indexing", "")]
	[ProvideLanguageEditorOptionPage(typeof(OptionsPages.CppLanguageService.CodeMapOptionsPage), "C/C++ (VisualKernel)", "", "Code Map", "")]
	[ProvideLanguageEditorOptionPage(typeof(OptionsPages.CppLanguageService.CodeJumpsOptionsPage), "C/C++ (VisualKernel)", "", "CodeJumps", "")]
	[ProvideLanguageEditorOptionPage(typeof(OptionsPages.CppLanguageService.CodeExplorerOptionsPage), "C/C++ (VisualKernel)", "", "Code Explorer", "")]
	[ProvideLanguageEditorOptionPage(typeof(OptionsPages.CppLanguageService.AnnotationsOptionsPage), "C/C++ (VisualKernel)", "", "Annotations", "")]
	[ProvideLanguageEditorOptionPage(typeof(OptionsPages.CppLanguageService.NavigationBarOptionsPage), "C/C++ (VisualKernel)", "", "Navigation Bar", "")]
	[ProvideLanguageEditorOptionPage(typeof(OptionsPages.CppLanguageService.OtherOptionsPage), "C/C++ (VisualKernel)", "", "Other", "")]
	[ProvideLanguageEditorOptionPage(typeof(OptionsPages.CppLanguageService.AdaptiveReparseOptionsPage), "C/C++ (VisualKernel)", "", "Adaptive Reparse", "")]
	[ProvideLanguageEditorOptionPage(typeof(OptionsPages.CppLanguageService.FormattingEngineOptionsPage), "C/C++ (VisualKernel)", "", "Formatting Engine", "")]
	[ProvideLanguageEditorOptionPage(typeof(OptionsPages.CppLanguageService.CommentOptionsPage), "C/C++ (VisualKernel)", "", "Comments", "")]
	[ProvideAutoLoad("{ADFC4E64-0397-11D1-9F4E-00A0C911004F}")]
	[ProvideAutoLoad("{F1536EF8-92EC-443C-9ED7-FDADF150DA82}")]
	public sealed class VisualKernelPackage : VisualGDBPackageCommon
	{
		/// <summary>
		/// The shell creates the package by reflection from its registered GUID, so this public
		/// parameterless constructor must stay. Shell services are not yet reachable while the
		/// constructor runs, which is why setup work does not belong here. The body is empty, so
		/// all the package's behavior comes from the VisualGDBPackageCommon base class.
		/// </summary>
		public VisualKernelPackage()
		{
		}
	}
}
