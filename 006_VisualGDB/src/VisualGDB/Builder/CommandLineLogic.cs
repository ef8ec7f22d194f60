using System.Windows;
using VisualGDB.Integration.VS10;
using VisualGDB.Integration;
using VisualGDB.Integration.VS11;
using VisualGDB.Integration.VS14;
using VisualGDB.Integration.Legacy;
using VisualGDB.Integration.VSProject;
using ZalmeZa.Commands;
using BSPEngine;
using VisualGDB.SolutionOps;
using System.Security.Policy;
using VisualGDB.ProjectEngine;
using VisualGDB.UtilitySite;
using VisualGDB.Integration.VS;
using Dravidor;
using System.IO.Ports;
using VisualGDB.Frameworks;
using BSPEngine.ELFTools;
using CppEngine.ReverseEngineering;
using BSPEngine.SDCC;
using VisualGDB.SerialPortsServices;

namespace VisualGDB.Builder
{
	/// <summary>
	/// Holds no state or logic; constructing it has no effect.
	/// </summary>
	public class CommandLineLogic
	{
		public CommandLineLogic()
		{
		}
	}
}
