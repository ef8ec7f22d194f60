/*
 * Supplies the option name and hint text shown for programming FLASH with esptool.py through a COM
 * port.
 */
using BSPEngine;

public class EspToolDebugContext : IExternallyProgrammableProjectDebugContext, IAdvancedProjectDebugContext
{
	public string ExternalProgrammingOptionName => "esptool.py (via a COM port)";

	public string ExternalProgrammingOptionHint => "Use the ESP-IDF Settings page to specify the COM port for FLASH programming.";
}
