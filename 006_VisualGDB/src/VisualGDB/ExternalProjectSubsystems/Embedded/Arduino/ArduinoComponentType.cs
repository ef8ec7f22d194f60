/*
 * Flags that combine bitwise: Core | Libraries is 5, and None (0) means no component at all.
 */
using System;
using System.Xml.Serialization;
using ZalmeZa;
using VisualGDB.ExternalProjectSubsystems.Embedded;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Common_GUI.WPF;


namespace VisualGDB.ExternalProjectSubsystems.Embedded.Arduino
{
	[Flags]
	public enum ArduinoComponentType
	{
		None = 0,
		Core = 1,
		Sketch = 2,
		Libraries = 4,
	}
}
