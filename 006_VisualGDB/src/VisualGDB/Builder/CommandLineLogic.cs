/*
 * Declares an empty CommandLineLogic class that has only a parameterless constructor.
 */
using System.Windows;
using ZalmeZa.Commands;
using BSPEngine;
using System.Security.Policy;
using VisualGDB.ProjectEngine;
using Dravidor;
using System.IO.Ports;

namespace VisualGDB.Builder
{
	public class CommandLineLogic
	{
		public CommandLineLogic()
		{
		}
	}
}
