/*
 * Delegate type for a handler that receives an exception and can change the caller's handled flag
 * through its ref parameter.
 */
using System;

public delegate void ErrorHandler2(Exception exception, ref bool handled);
