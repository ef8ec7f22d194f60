using BSPEngine;
using Microsoft.VisualStudio.Shell;
using ZalmeZa.Commands;
using System.Windows;
using System.Windows.Controls;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.LinuxKernel;
using VisualGDB.LinuxKernel.Core.GUI.WPF.LinuxKernel.Property_pages.Linux.Kernel;
using VisualGDB.LinuxKernel.Subsystems;
using VisualGDB.LinuxKernel.Utils;
using VisualGDBExtensibility;
using VisualGDBProjectHelpers;
using VisualGDB.Utils;
using VisualGDB.Utils.ActionsLog;

namespace BSPEngine
{
}
