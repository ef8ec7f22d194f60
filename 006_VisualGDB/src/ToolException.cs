/*
 * Plain exception type that carries only a message.
 */
using System;
using Exception = System.Exception;

public class ToolException : Exception {
    public ToolException(string s) : base(s) {
    }
}
