// Stand-in for the BSP engine's CXSTM8 device importer, which reads the device definitions that
// the CXSTM8 compiler ships and writes a linker script and an interrupt vector file per device
// into the STM8 BSP. That importer (and the knowledge of the compiler's definition files) is not
// part of this tree, so the stand-in imports nothing: it says so, and the STM8 BSP check keeps
// asking for the import (its stamp is only written after every device was generated).
using System;
using System.Collections.Generic;

namespace BSPEngine
{
	/// <summary>A device described by the CXSTM8 compiler's definitions.</summary>
	public class CXSTM8MCU
	{
		public readonly string ID;

		internal CXSTM8MCU(string id)
		{
			ID = id;
		}

		/// <summary>Writes the device's linker script and interrupt vector file into the BSP's device folder.</summary>
		public void GenerateScriptsAndVectors(string devicesDirectory)
		{
			throw new NotSupportedException(CXSTM8DefinitionParser.MissingImporterMessage);
		}
	}

	public static class CXSTM8DefinitionParser
	{
		internal const string MissingImporterMessage = "Importing STM8 devices from the CXSTM8 compiler needs the BSP engine's CXSTM8 importer, which this build does not include.";

		/// <summary>The devices that the compiler in toolchainDirectory defines; log receives progress lines.</summary>
		public static IEnumerable<CXSTM8MCU> ParseMCUs(string toolchainDirectory, Action<string> log)
		{
			log?.Invoke(MissingImporterMessage);
			throw new NotSupportedException(MissingImporterMessage);
		}
	}
}
