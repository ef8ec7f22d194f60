/*
 * Checks OperationStatusReporter. Each BeginTrackingProgress returns a handle whose Dispose ends
 * that operation. Status shows the highest-priority running operation as Progress, or else an
 * Error left by a failed one. CancelOperationsOrDismissErrors flags running operations to abort,
 * or clears errors when nothing is running.
 */
using System;
using MeldeTia;
using Xunit;

namespace Core.Tests.Utilities
{
    public class OperationStatusReporterTests
    {
        [Fact]
        public void AFailedOperationLeavesItsErrorUntilDismissed()
        {
            var reporter = new OperationStatusReporter();
            var op = reporter.BeginTrackingProgress("Loading symbols");
            Assert.Equal("Loading symbols", ((OperationStatusReporter.StatusBase.Progress)reporter.Status).Message);

            // The exception is attached before Dispose, so ending the operation turns the status
            // into an Error instead of clearing it.
            op.AttachException(new Exception("no ELF file"));
            op.Dispose();
            Assert.Equal("no ELF file", ((OperationStatusReporter.StatusBase.Error)reporter.Status).Exception.Message);

            // Nothing is running, so this call dismisses the error.
            reporter.CancelOperationsOrDismissErrors();
            Assert.Null(reporter.Status);
        }

        [Fact]
        public void HigherPriorityWinsAndCancelReachesOnlyRunningOperations()
        {
            var reporter = new OperationStatusReporter();
            // Priority 1 outranks the default, even though the other operation began later.
            var important = reporter.BeginTrackingProgress("Programming FLASH", priority: 1);
            var newer = reporter.BeginTrackingProgress("Refreshing view");
            Assert.Equal("Programming FLASH", ((OperationStatusReporter.StatusBase.Progress)reporter.Status).Message);

            reporter.CancelOperationsOrDismissErrors();
            Assert.True(important.AbortRequested);
            Assert.True(newer.AbortRequested);
            // Cancelling flags only operations that were already running, so one begun afterwards
            // starts without the abort flag.
            var later = reporter.BeginTrackingProgress("Later");
            Assert.False(later.AbortRequested);
            later.Dispose();
            important.Dispose();
            newer.Dispose();

            // A new operation under the same key clears the error an earlier one left.
            var failing = reporter.BeginTrackingProgress("Build", "build");
            failing.AttachException(new Exception("failed"));
            failing.Dispose();
            Assert.IsType<OperationStatusReporter.StatusBase.Error>(reporter.Status);
            reporter.BeginTrackingProgress(null, "build").Dispose();
            Assert.Null(reporter.Status);
        }
    }
}
