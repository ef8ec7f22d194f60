/*
 * Carries one line's index and the spans the parser built for it.
 */
using System;

public class DiagnosticEventArgs : EventArgs
{
  public int Line;
  public SourceSpan2[] Spans;
}
