/*
 * Delegate that reports an error as a message together with its exception.
 */
using System;

namespace VisualGDB.Backend
{
public delegate void ErrorHandler(string message, Exception exception);
}
