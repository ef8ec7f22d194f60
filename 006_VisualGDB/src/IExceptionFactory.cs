/*
 * Builds and returns an exception object for a message.
 */
using System;

public interface IExceptionFactory {
    Exception CreateException(string message);
}
