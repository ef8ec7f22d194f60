/*
 * Looks up lists of coverage lines for a given file name.
 */
using System.Collections.Generic;
using VisualGDB.Backend.LinuxProfiler;

public interface ICoverageReader {
    List<CoverageReportReader.FileLineList> GetFunctionsInPotentiallyMatchingFiles(string fileName);
}
