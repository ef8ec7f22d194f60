/*
 * Returns and resets a test report stream, raising status changes and integer progress.
 */
using System;

internal interface IProgressReporter {
    ITestReportStream GetResult();
    void Reset();
    event EventHandler<TestFailureEventArgs> StatusChanged;
    event Action<int> ProgressChanged;
}
