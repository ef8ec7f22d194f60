/*
 * A holder for one serializable regex, stored as NetworkInterfaceName.
 */
using MeldeTia;

namespace VirtualMachineController.Engines.VirtualBox
{
	public struct VirtualBoxRegexes
	{
		public SerializableRegex NetworkInterfaceName;
	}
}
