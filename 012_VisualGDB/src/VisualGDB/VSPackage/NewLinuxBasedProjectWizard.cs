/*
 * Creates projects and solutions through the Visual Studio automation object (DTE).
 * ProjectCreatorBase wraps the DTE operations used during generation: saving, adding
 * configurations and platforms, adding or creating projects, and clearing the shell's save-as
 * flag. SolutionWizard is the COM-visible IDTWizard entry point. It reads names and paths from
 * contextParams, closes the current solution when a new one is wanted, and runs the wrapped wizard
 * with itself as the project service. It then saves under the computed name, reattaches the
 * language service and filters platforms. The empty classes at the end each bind one wizard type
 * to a COM Guid.
 */
using System;
using System.Collections;
using System.Resources;
using System.Reflection;
using EnvDTE;
using GalleRio.GUI;
using System.Collections.Generic;
using Microsoft.VisualStudio.Shell.Interop;
using System.IO;
using VisualGDB.VSPackage;
using Microsoft.VisualStudio.Shell;
using System.Windows.Forms;
using GalleRio;
using CppLanguageService;

public partial class ProjectCreatorBase : IProjectService
{
	protected DTE dte; //need to keep it in a field, so that the COM object won't be garbage-collected
	internal AddInController addIn;
	/// <summary>
	/// Taken from contextParams[3] and passed to ConfigurationResolver when a project is created.
	/// </summary>
	protected string projectLocation;
	/// <summary>
	/// Taken from contextParams[4] or the constructor; it decides whether the old solution is
	/// closed, how SaveSolution names the file and whether platforms are filtered.
	/// </summary>
	protected bool createSolution;

	internal ProjectCreatorBase(AddInController addIn, bool createSolution)
	{
		dte = addIn.HostDte;
		this.addIn = addIn;
		this.createSolution = createSolution;
	}

	/// <summary>
	/// Used by SolutionWizard, whose dte and addIn are filled in later by Execute.
	/// </summary>
	protected ProjectCreatorBase()
	{
	}

	public virtual void SaveSolution(string newName = null)
	{
		dte.Solution.SaveAs(dte.Solution.FullName); //Forces the wizard to save the solution file
	}

	public void AddSolutionConfiguration(string configurationName, Dictionary<string, bool> buildFlags)
	{
		dte.Solution.SolutionBuild.SolutionConfigurations.Add(configurationName, null, false);
		if (buildFlags != null)
			SolutionConfigurationHelper.ApplyBuildFlags(dte.Solution, buildFlags, configurationName);
	}

	internal ProjectHandle AddProjectFromFile(string filePath)
	{
		DTE obj = dte ?? throw new Exception("Missing DTE object");
		Solution solution = obj.Solution ?? throw new Exception("Missing solution object");
		string fullName = solution.FullName;
		// A solution that already has a file is closed without saving and reopened before the
		// first add; an unsaved solution, whose FullName is empty, is not reopened.
		if (fullName != "" && !this._SolutionReopened)
		{
			solution.Close(false);
			solution.Open(fullName);
		}
		Project project = solution.AddFromFile(filePath, false);
		if (project == null)
		{
			// When the shell adds no project, null is returned instead of throwing, and the reopen
			// flag stays unset so the next call reopens again.
			return null;
		}
		this._SolutionReopened = true;
		AddInController controller = this.addIn ?? throw new Exception("Missing add-in object");
		return controller.WrapProject(project, true);
	}

	internal ProjectHandle CreateProject(string projectName, string projectPath, MSBuildSystemOptions options)
	{
		// Unlike AddProjectFromFile, a null project here throws.
		GalleRio.IVCProject iVCProject = new ConfigurationResolver().CreateProject(this.dte.Solution, projectName, projectPath, projectLocation, this.createSolution, options);
		if (iVCProject == null)
		{
			throw new Exception("Failed to create a project using VS interfaces");
		}
		return this.addIn.WrapProject((Project)iVCProject.Object, true);
	}

	public static int SupportedVersion
	{
		get
		{
			return SolutionConfigurationHelper.ReopenDepth;
		}
	}

	public bool CopyFilesToProject(string platformExeName, IEnumerable<string> platforms)
	{
		// The delegate routes saving through the overridable SaveSolution, so SolutionWizard's
		// naming rules apply.
		return SolutionConfigurationHelper.TryAddPlatform(this.dte, platformExeName, platforms, this.createSolution, delegate
		{
			this.SaveSolution(null);
		});
	}

	public void ClearSaveAsRequirement()
	{
		// The property id is the one the log lines name VSPROPID_IsSolutionSaveAsRequired, read
		// through the DTE's COM service provider.
		IVsSolution service = new Microsoft.VisualStudio.Shell.ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)this.dte).GetService(typeof(SVsSolution)) as IVsSolution;
		object obj;
		service.GetProperty(-8014, out obj);
		Diagnostics2.Log.LogLine("Created a new project. VSPROPID_IsSolutionSaveAsRequired = " + obj);
		// Only a boolean true is cleared; the returned HRESULT is logged but not checked.
		if (obj is bool && (bool)obj)
		{
			int result = service.SetProperty(-8014, false);
            Diagnostics2.Log.LogLine(string.Format("Set VSPROPID_IsSolutionSaveAsRequired = 0, result = 0x{0:x8}", result));
		}
	}

	/// <summary>
	/// Per instance, so each creator reopens the solution only until one add succeeds.
	/// </summary>
	bool _SolutionReopened;
}

[System.Runtime.InteropServices.ComVisible(true)]
public class SolutionWizard<_WizardClass> : ProjectCreatorBase, IDTWizard, IProjectService where _WizardClass : ProjectWizardBase, new()
{
	private string _ProjectPath;
	private string _FinalSolutionName;
	private string _ProjectName;
	/// <summary>
	/// Becomes true after the first save under a computed name, so later saves keep the existing
	/// file.
	/// </summary>
	private bool _WasSolutionNamedExplicitly;

	public bool IsCreatingSolution
	{
		get
		{
			return createSolution;
		}
	}

	public override void SaveSolution(string newName = null)
	{
		Solution solution = dte.Solution;
		// Example: project path C:\src\Foo, project name Foo and no final name give
		// C:\src\Foo\Foo.sln; a final name of Bar gives C:\src\Bar.sln in the parent folder. A
		// non-null newName replaces the project path in both cases.
		if (this.createSolution && !this._WasSolutionNamedExplicitly)
		{
			string text;
			if (string.IsNullOrEmpty(this._FinalSolutionName))
			{
				text = System.IO.Path.Combine(newName ?? this._ProjectPath, this._ProjectName + ".sln");
			}
			else
			{
				text = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(newName ?? this._ProjectPath), this._FinalSolutionName + ".sln");
			}
			// The target folder may not exist yet, and SaveAs needs it.
			Directory.CreateDirectory(Path.GetDirectoryName(text));
			solution.SaveAs(text);
			this._WasSolutionNamedExplicitly = true;
			return;
		}
		solution.SaveAs(solution.FullName);
	}

	public void Execute(object Application, int hwndOwner, ref object[] contextParams, ref object[] customParams, ref wizardResult retval)
	{
		// The IDTWizard entry point converts the window handle and forwards to the IntPtr
		// overload.
		this.Execute(Application, (IntPtr)hwndOwner, ref contextParams, ref customParams, ref retval);
	}

	public void Execute(object Application, IntPtr hwndOwner, ref object[] contextParams, ref object[] customParams, ref wizardResult retval)
	{
		try
		{
			this.dte = (DTE)Application;
			this.addIn = VisualGDBPackageCommon.ProvideActiveInstance(false, this.dte).EnsureAddInIsInitialized(true);
			// contextParams[1] to [5] are read as name, project path, location, create-solution
			// flag and final solution name; a wrong type throws and is reported as failure.
			this._ProjectName = (string)contextParams[1];
			this._ProjectPath = (string)contextParams[2];
			this.projectLocation = (string)contextParams[3];
			this.createSolution = (bool)contextParams[4];
			this._FinalSolutionName = (string)contextParams[5];
			// Declining the warning backs out before anything is closed or created.
			if (this._ProjectPath.Contains(" "))
			{
				if (!ErrorReporter2.Confirm("The project path contains spaces.\nGDB does not support paths with spaces correctly. Some of your breakpoints will not work.\nDo you want to proceed with the current path nonetheless?.", new object[] { "VisualKernel", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation }))
				{
					retval = wizardResult.wizardResultBackOut;
					return;
				}
			}
			Solution solution = this.dte.Solution;
			if (this.createSolution)
			{
				// Close(true) saves the open solution before closing it.
				solution.Close(true);
			}
			// The wrapped wizard gets this object as its project service; a null result skips
			// saving and reattachment, but the steps after it still run.
			GalleRio.IVCProject iVCProject = this._TheRealWizard.DoRunWizardOrThrowException(this, this._ProjectPath, this._ProjectName);
			if (iVCProject != null)
			{
				this.SaveSolution(null);
				if (iVCProject != null)
				{
					var languageService = addIn.Package.GetCppLanguageServiceInstance();	//May be null before the language service is initialized
					if (languageService != null)
						languageService.ReattachToProject(iVCProject.FullPath);
				}
			}
			if (this.createSolution)
			{
				SolutionWizard<_WizardClass>.FixDefaultPlatformSettings(Application as DTE);
			}
			this.addIn.SaveSolutions();
			ClearSaveAsRequirement();
			if (ServiceLocator.Instance.ShouldCheckEula())
			{
				ErrorReporter2.CheckEulaInteractive();
			}
			retval = wizardResult.wizardResultSuccess;
		}
		catch (Exception ex)
		{
			// Cancellation backs out silently; any other exception is shown to the user and
			// reported as failure.
			if (ex is OperationCanceledException)
			{
				retval = wizardResult.wizardResultBackOut;
			}
			else
			{
				retval = wizardResult.wizardResultFailure;
				ErrorReporter2.ShowMessage(ex, true);
			}
		}
	}

	private static void FixDefaultPlatformSettings(DTE dte)
	{
		// The predicate is true for every platform name except Win32 and x86, compared
		// case-insensitively through ToLower.
		SolutionConfigurationHelper.RemovePlatformsFromSolutionFile(dte, (string a) => a.ToLower() != "win32" && a.ToLower() != "x86");
	}

	/// <summary>
	/// Created along with each SolutionWizard, which is equivalent to new _WizardClass().
	/// </summary>
	private _WizardClass _TheRealWizard = Activator.CreateInstance<_WizardClass>();
}

namespace VisualGDB.VSPackage
{
	/// <summary>
	/// Each subclass only binds a wizard type to a COM-visible Guid.
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(true)]
	[System.Runtime.InteropServices.Guid("197A6A0A-F713-44E8-85C3-026069FE37D4")]
	public class AndroidProjectWizard : SolutionWizard<AndroidProjectTemplate>
	{
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	[System.Runtime.InteropServices.Guid("16A4A958-7CCE-4FE6-9719-A9E534CC7716")]
	public class CustomLinuxKernelWizard : SolutionWizard<LinuxKernelProjectWizard>
	{
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	[System.Runtime.InteropServices.Guid("484043B7-A76E-43B4-AC2F-861FAA10AC3D")]
	public class LinuxDriverProjectWizard : SolutionWizard<KernelModuleWizard>
	{
	}
}
