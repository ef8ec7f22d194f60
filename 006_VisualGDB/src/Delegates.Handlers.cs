/*
 * Declares delegate types for confirmation, session state changes, lazy value creation and
 * transfer progress reporting.
 */
using System.Runtime.InteropServices;

[ComVisible(false)]
public delegate bool ConfirmHandler();

public delegate void StateChangeHandler(GdbSession session);

public delegate _ReturnTy ValueFactory<_ReturnTy>();

public delegate void TransferProgressHandler(int current, int total, long bytesDone, long bytesTotal);
