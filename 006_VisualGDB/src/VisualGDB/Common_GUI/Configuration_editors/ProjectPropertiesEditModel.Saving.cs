/*
 * Saves the edited project settings. The current page values are exported into the shared project
 * settings, and a ProjectContext3 is rebuilt whenever the project directory or build subsystem
 * changes. If the export asks for it, the toolchain is tested against the active page's build
 * context, and the pages are then rebuilt from the final context. A failed or canceled test either
 * stops the save by rethrowing or lets it go on if the user agrees.
 */
using System;
using VisualGDBExtensibility;
using System.Windows;
using Microsoft.Win32;
using VisualGDB.Connections;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Web;
using System.Windows.Controls.Primitives;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Windows.Interop;
using System.Windows.Threading;
namespace VisualGDB.Common_GUI.Configuration_editors
{
	partial class ProjectPropertiesEditModel : INotifyPropertyChanged, IDisposable
	{
		private SaveResult SaveSettings(ConfigExporter exporter, EditScope scope)
		{
			// ToolchainTested stays false unless the toolchain test below actually runs.
			SaveResult result = default(SaveResult);
			VisualGDBProjectSettings2 settings=editContext.projectSettings;
			string oldName=currentSettings.ProjectDirectory;
			ExportedConfig exported=exporter.Export(currentSettings, settings);
			ProjectContext3 context=new ProjectContext3(settings, currentSettings, CollectIDELevelInfo(), false, null, DeploymentStage.c, debuggerSetup);
			// Makefile path errors are swallowed, so saving continues with the context built from
			// the new directory. The context is rebuilt after the update so that later steps see
			// the moved makefile.
			if (context.ProjectDirectory != oldName && context.Subsystem != null) try
			{
				context.Subsystem.UpdateMakefilePath(currentSettings.ProjectDirectory, context.ProjectDirectory, settings.Build);
				context=new ProjectContext3(settings, context, CollectIDELevelInfo(), false, null, DeploymentStage.c, debuggerSetup);
			}
			catch { }
			if (exported != null && context != null)
			{
				if (exported.RequestedBuildSubsystem != null)
				{
					if (!supportsSubsystemChange) throw new Exception("This project type does not support changing build subsystem type");
					settings.Build = exported.RequestedBuildSubsystem.CreateSettings(context, project.Item, project?.Settings?.ConvertToMakefileConfiguration());
					// The context is rebuilt so that the toolchain test and BuildPages use the
					// newly created subsystem settings.
					context=new ProjectContext3(settings, context, CollectIDELevelInfo(), false, null, DeploymentStage.c, debuggerSetup);
				}
				if (exported.ToolchainTestRequired)
				{
					if (currentSettings.Subsystem?.HasToolchain == true)
					{
						result.ToolchainTested=true;
						List<string> testResults;
						try
						{
							context.ApplyBuildContext(activePageState.BuildContext, out testResults);
						}
						catch (Exception ex)
						{
							MessageDialogs.GetErrorMessage(ex);
							// On cancel, Ask prompts the user, IgnoreChanges rethrows and any
							// other value keeps saving. Any other failure always prompts.
							if (ex is OperationCanceledException) switch(HostHelpers.AppServices.AppSettings.Common.Other.ActionOnToolchainTestCancel)
							{
								case VisualGDBSettings.CommonSettings.ToolchainTestFailureAction.Ask:
									if (!MessageDialogs.AskWarning("Toolchain testing canceled.\nDo you want to save the settings anyway?", new object[0])) throw;
									break;
								case VisualGDBSettings.CommonSettings.ToolchainTestFailureAction.IgnoreChanges:
									throw;
								default:
									break;
							}
							else if (!MessageDialogs.AskWarning("Toolchain testing failed.\nDo you want to save the settings anyway?", new object[0])) throw;
						}
						activePageState.OnBuildContextChanged(null, ProjectOptionFlags.None);
					}
				}
			}
			// Runs even when nothing was exported.
			BuildPages(context, scope);
			return result;
		}
	}
}
