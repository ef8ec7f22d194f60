using System.ComponentModel.Design;
using System.Xml.Serialization;
using MeldeTia;
using Dravidor;
using MeldeTia.EventAnalysis;
using BSPEngine.ComponentDescriptors;
using MeldeTia.Tasks;
using BSPEngine.Properties;
using BSPEngine.Tracing;
using Dravidor.Logging;

namespace BSPEngine
{
	public enum ToolchainType
	{
		Unknown,
		Embedded,
		Windows,
		Linux,
		AndroidApp,
		AndroidTool
	}

	public enum ToolchainSubtype
	{
		GCC,
		ARMCC,
		ARMClang,
		IAR,
		CXSTM8,
	}
}
