/*
 * Checks the descriptions and icons of Android actions: a file transfer names its source and
 * destination along with the computer or device each is on, and picks its icon by direction; a
 * command-line action describes its command, arguments, directory and device.
 */
using VisualGDBProjectHelpers;
using Xunit;
using ZalmeZa.Commands;

namespace Core.Tests.Projects
{
    public class AndroidActionsTests
    {
        [Fact]
        public void TransfersDescribeTheirDirectionAndPickTheMatchingIcon()
        {
            // The expected text contains this machine's friendly name, so it is read here and not
            // fixed.
            string computer = RemoteHostSettings.GetUserFriendlyComputerName();
            var push = new AndroidFileTransferAction { LocalFilePath = "app.so", AndroidFilePath = "/data/app.so", AndroidDeviceName = "emulator-5554" };
            Assert.Equal("Copy file app.so on " + computer + " to /data/app.so on emulator-5554", push.ToString());
            // A push uses icon 2; the pull below uses icon 4.
            Assert.Equal(2, push.IconIndex);

            push.PushNotPull = false;
            Assert.Equal("Copy file /data/app.so on emulator-5554 to app.so on " + computer, push.ToString());
            Assert.Equal(4, push.IconIndex);

            // Without a command the description is this fixed text.
            Assert.Equal("Undefined command-line command", new AndroidCommandLineAction().ToString());
            Assert.Equal("Run \"ls -l\" in directory \"/sdcard\" on phone",
                new AndroidCommandLineAction { Command = "ls", Arguments = "-l", WorkingDirectory = "/sdcard", AndroidDeviceName = "phone" }.ToString());
        }
    }
}
