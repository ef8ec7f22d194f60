using System.Collections.Generic;

/// <summary>
/// The contents of the flasher_args.json file that an ESP-IDF build writes into its build directory:
/// the images to flash by address (relative to the build directory) and the extra write_flash arguments.
/// </summary>
public class ESPIDFFlasherArgs
{
	public Dictionary<string, string> flash_files;
	public string[] write_flash_args;
}
