/*
 * Drives JavaDebugPortManager through reflection, using a shell script named java as the runtime
 * it launches. Resume builds the manager for process 1234, subscribes to ResumeCompleted, starts
 * it and blocks until the event reports success or an error message. The tests then check the port
 * and output it took from the script's lines.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Core.Tests.Android
{
    public class JavaDebugPortManagerTests : IDisposable
    {
        /// <summary>
        /// The type is looked up by name with throwOnError set, so a missing type fails at once
        /// instead of yielding null.
        /// </summary>
        static readonly Type ManagerType = typeof(CollectionUtilities).Assembly.GetType("JavaDebugPortManager", true);
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "javastub-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() => Directory.Delete(dir, true);

        // Runs a script in place of the java runtime; the script sees the same arguments as the stub
        // would ($7 is the process id) and prints what the stub prints.
        (bool success, string error, object manager) Resume(string script)
        {
            string java = Path.Combine(dir, "java");
            File.WriteAllText(java, "#!/bin/sh\n" + script + "\n");
            // The script must be executable before the manager launches it, so the test waits for
            // chmod to finish.
            Process.Start("chmod", "+x " + java).WaitForExit();

            object manager = Activator.CreateInstance(ManagerType, java, "tools.jar", new[] { "ddmlib.jar" }, "apptool.jar", "/sdk/platform-tools", "com.example.app", 1234);
            var done = new ManualResetEvent(false);
            bool success = false;
            string error = null;
            Action<bool, string> onCompleted = (ok, message) => { success = ok; error = message; done.Set(); };
            var evt = ManagerType.GetEvent("ResumeCompleted");
            // The lambda's target and method are rebound to the event's own delegate type, which
            // the test has no compile-time access to.
            evt.AddEventHandler(manager, Delegate.CreateDelegate(evt.EventHandlerType, onCompleted.Target, onCompleted.Method));
            ManagerType.GetMethod("Start").Invoke(manager, null);
            ManagerType.GetMethod("Start").Invoke(manager, null);
            // Allows up to 20 seconds for ResumeCompleted. Start has been called twice by now, and
            // the result must still arrive.
            Assert.True(done.WaitOne(20000));
            ((IDisposable)manager).Dispose();
            return (success, error, manager);
        }

        [Fact]
        public void TheStubsOutputGivesTheDebugPortOfTheMonitoredProcess()
        {
            // The first entry belongs to process 99, which is not monitored. Only the line for $7,
            // which expands to 1234, gives the port 8700.
            var result = Resume("echo \"AndroidAppEntry: 99 1111\"\necho \"AndroidAppEntry: $7 8700\"\necho '**** Attaching ****'\nsleep 0.3\nexit 0");

            Assert.True(result.success, result.error);
            Assert.Equal(8700, ManagerType.GetProperty("Port").GetValue(result.manager));
            Assert.Contains("AndroidAppEntry: 1234 8700", (string)ManagerType.GetProperty("Output").GetValue(result.manager));
        }

        [Theory]
        [InlineData("echo '**** Attaching ****'\nsleep 0.3\nexit 3", "error code 3")]
        [InlineData("echo 'AndroidAppEntry: 1234 8700'\nsleep 0.3\nexit 0", "timed out")]
        public void AFailedExitOrAMissingAttachMarkerIsReportedAsFailure(string script, string message)
        {
            var result = Resume(script);
            Assert.False(result.success);
            Assert.Contains(message, result.error);
        }
    }
}
