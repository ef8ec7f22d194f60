/// <summary>
/// The fixed names the Arduino project reads its sketch files and board properties by.
/// </summary>
internal partial class ArduinoProject2
{
	/// <summary>The extension of sketch files.</summary>
	const string o = ".ino";

	/// <summary>The board property that holds the folder of the mkspiffs tool (esptool-based boards).</summary>
	const string m1 = "runtime.tools.mkspiffs.path";

	/// <summary>The macro of the generated prototypes header that the IntelliSense engine expands in sketches.</summary>
	const string z = "DRAVIDOR_ARDUINO_EXPAND_GENERATED_PROTOTYPES";

	/// <summary>The extension of the file beside the project that keeps its library dependencies (for source control).</summary>
	const string b = ".dependencies.xml";
}
