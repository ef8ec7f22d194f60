/*
 * Declares a three-state mode; Enabled is value 0 and so the default.
 */
using System.ComponentModel.Design;
using System.Xml.Serialization;
using MeldeTia;

namespace BSPEngine
{
	public enum ProgramMode
	{
		Enabled, Disabled, Auto
	}
}
