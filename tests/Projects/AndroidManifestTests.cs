/*
 * Tests the AndroidManifest reader and writer against small manifests written to a temporary file.
 * Each test builds a document from a fixed header, a body and a closing tag, then loads it and
 * checks the parsed values. Setting a property and calling Save changes the file, and a fresh load
 * reads the change back. Every Write call in one test uses the same path, so each call overwrites
 * the previous manifest, and Dispose deletes the file after the test.
 */
using System;
using System.IO;
using Xunit;

namespace Core.Tests.Projects
{
    public class AndroidManifestTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID per instance gives every test its own file, since xUnit creates one class
        /// instance per test.
        /// </summary>
        readonly string path = Path.Combine(Path.GetTempPath(), "am" + Guid.NewGuid().ToString("N") + ".xml");

        public void Dispose() => File.Delete(path);

        /// <summary>
        /// Header opens the manifest element with package com.example.demo and Write appends the
        /// closing tag, so a body must consist only of well-formed child elements.
        /// </summary>
        const string Header = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<manifest xmlns:android=\"http://schemas.android.com/apk/res/android\" package=\"com.example.demo\">\n";

        AndroidManifest Write(string body)
        {
            File.WriteAllText(path, Header + body + "</manifest>\n");
            return new AndroidManifest(path);
        }

        [Fact]
        public void TheDebuggableFlagIsSetAndSavedIntoTheManifestFile()
        {
            var manifest = Write("<uses-sdk android:minSdkVersion=\"21\" />\n<application android:label=\"Demo\">\n" +
                "<activity android:name=\".Settings\" />\n" +
                "<activity android:name=\".Main\"><intent-filter><action android:name=\"android.intent.action.MAIN\" /></intent-filter>" +
                "<intent-filter><category android:name=\"android.intent.category.LAUNCHER\" /></intent-filter></activity>\n</application>\n");
            Assert.False(manifest.IsDebuggable);
            manifest.IsDebuggable = true;
            // Save writes the flag back to path; without it the reloaded copy would still read
            // false.
            manifest.Save();

            Assert.Contains("android:debuggable=\"true\"", File.ReadAllText(path));
            var reloaded = new AndroidManifest(path);
            Assert.True(reloaded.IsDebuggable);
            Assert.Equal("com.example.demo", reloaded.PackageName);
            Assert.Equal(21, reloaded.MinSdkVersion);
            Assert.Equal(".Main", reloaded.LauncherActivity);
            // ActivityNames keeps document order, so .Settings comes before .Main.
            Assert.Equal(new[] { ".Settings", ".Main" }, reloaded.ActivityNames);
        }

        [Fact]
        public void TheLauncherIsTheFirstFullMatchElseTheLastMainElseTheFirstActivity()
        {
            string Activity(string name, string filter) => $"<activity android:name=\"{name}\"><intent-filter>{filter}</intent-filter></activity>";
            string main = "<action android:name=\"android.intent.action.MAIN\" />", launcher = "<category android:name=\"android.intent.category.LAUNCHER\" />";

            // Case one: .B and .C both have MAIN and LAUNCHER, and the first of them, .B, wins.
            // Case two: none has both, so .C, the last with MAIN, is chosen. Case three: neither
            // kind exists, so the first activity, .A, is taken.
            Assert.Equal(".B", Write("<application>" + Activity(".A", main) + Activity(".B", main + launcher) + Activity(".C", main + launcher) + "</application>").LauncherActivity);
            Assert.Equal(".C", Write("<application>" + Activity(".A", launcher) + Activity(".B", main) + Activity(".C", main) + "</application>").LauncherActivity);
            Assert.Equal(".A", Write("<application>" + Activity(".A", launcher) + Activity(".B", "") + "</application>").LauncherActivity);
        }

        [Fact]
        public void MissingOrUnreadableEntriesGiveDefaultsAndAMissingApplicationIsRefused()
        {
            // The minSdkVersion "L" is not a number and reads as 0. Debuggable "TRUE" still counts
            // as true, and the permission lookup ignores case as well.
            var manifest = Write("<uses-permission android:name=\"android.permission.INTERNET\" />\n<uses-sdk android:minSdkVersion=\"L\" />\n" +
                "<application android:debuggable=\"TRUE\" />\n");
            Assert.True(manifest.HasPermission("ANDROID.PERMISSION.INTERNET"));
            Assert.False(manifest.HasPermission("android.permission.CAMERA"));
            Assert.Equal(0, manifest.MinSdkVersion);
            Assert.True(manifest.IsDebuggable);
            Assert.Null(manifest.LauncherActivity);

            // This manifest has no application element: the one-argument constructor throws, while
            // passing true accepts it with no activities and refuses any write to IsDebuggable.
            File.WriteAllText(path, Header + "</manifest>");
            Assert.Throws<Exception>(() => new AndroidManifest(path));
            var noApp = new AndroidManifest(path, true);
            Assert.Empty(noApp.ActivityNames);
            Assert.False(noApp.IsDebuggable);
            Assert.Throws<Exception>(() => noApp.IsDebuggable = true);
        }
    }
}
