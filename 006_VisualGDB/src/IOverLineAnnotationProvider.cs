/*
 * Gives a file's display mode and the adornment of the first matching line in a range, raising an
 * event when annotations change.
 */
using System;

public interface IOverLineAnnotationProvider : IAnnotationChangeNotifier {
    DisplayMode GetMode(string filePath);
    OverLineAdornment GetOverLineAdornmentForFirstMatchingLine(string filePath, int firstLine, int lastLine);
    event Action OverLineAnnotationsChanged;
}
