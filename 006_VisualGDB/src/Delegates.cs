/*
 * Callback signatures for debugger stops, source-tagged error messages, two parameterless
 * notifications hidden from COM, and any three-argument handler.
 */
using System.Runtime.InteropServices;

public delegate void GdbStopHandler(GdbSession session, StopEvent stopEvent);

public delegate void ErrorLineCollection(string source, string message);

[ComVisible(false)]
public delegate void EnumDoneHandler();

[ComVisible(false)]
public delegate void SelectionChangedHandler();

public delegate void TripleHandler<T1, T2, T3>(T1 first, T2 second, T3 third);
