/*
 * Exercises the static helpers of the non-public AbiAndSourceFileHelper class through reflection,
 * against makefiles written into a temporary folder: counting and marking source lines in
 * Android.mk, and reading and writing the ABI line of Application.mk. Each test gets a new folder,
 * which is deleted once the test ends.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace Core.Tests.Android
{
    public class AbiAndSourceFileHelperTests : IDisposable
    {
        /// <summary>
        /// Looks the class up by name in the assembly that holds CollectionUtilities; with
        /// throwOnError true, a missing class fails every test here when the type is first
        /// initialised.
        /// </summary>
        static readonly Type Helper = typeof(CollectionUtilities).Assembly.GetType("AbiAndSourceFileHelper", true);
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own GUID-named folder,
        /// and Dispose deletes it with all its files.
        /// </summary>
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "jni-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>
        /// Finds the static method by name whether it is public or not, and invokes it with no
        /// target; an exception thrown inside the helper reaches the test wrapped in a
        /// TargetInvocationException.
        /// </summary>
        static object Call(string method, params object[] args) => Helper.GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

        string Write(string name, params string[] lines)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllLines(path, lines);
            return path;
        }

        [Fact]
        public void TheMakefilesOfAnNdkProjectAreReadAndEdited()
        {
            // Three lines assign LOCAL_SRC_FILES, using ":=", "+=" and a tab before ":=".
            string androidMk = Write("Android.mk", "LOCAL_PATH := $(call my-dir)", "LOCAL_MODULE := app", "LOCAL_SRC_FILES := main.c", "LOCAL_SRC_FILES += extra.c", "LOCAL_SRC_FILES\t:= lib.c");
            string applicationMk = Write("Application.mk", "APP_PLATFORM := android-21", "  APP_ABI = armeabi x86 # all", "APP_STL := c++_static");

            // The expected count is 2 from those three lines, so one of the three forms is not
            // counted.
            Assert.Equal(2, Call("CountSourceLines", androidMk));
            Assert.Equal(true, Call("AddSourceMarker", androidMk));
            // The marker goes in at index 2, just above the first LOCAL_SRC_FILES line, and that
            // line moves down to index 3.
            Assert.Equal("#VisualGDBAndroid: AutoUpdateSourcesInNextLine", File.ReadAllLines(androidMk)[2]);
            Assert.Equal("LOCAL_SRC_FILES := main.c", File.ReadAllLines(androidMk)[3]);

            // The indented "=" form is read, and everything after the operator is returned,
            // trailing comment included.
            Assert.Equal("armeabi x86 # all", Call("ReadAppAbi", applicationMk));
            Call("WriteAppAbi", applicationMk, "arm64-v8a");
            // The rewrite keeps the line's indent and its "=" operator but drops the old comment,
            // and the other lines stay unchanged.
            Assert.Equal(new[] { "APP_PLATFORM := android-21", "  APP_ABI = arm64-v8a", "APP_STL := c++_static" }, File.ReadAllLines(applicationMk));
        }

        [Fact]
        public void MissingFilesAndLinesGiveEmptyAnswersOrAnAppendedAbi()
        {
            string missing = Path.Combine(dir, "none.mk");
            Assert.Equal(0, Call("CountSourceLines", missing));
            Assert.Equal(false, Call("AddSourceMarker", missing));
            Assert.Null(Call("ReadAppAbi", missing));
            Call("WriteAppAbi", missing, "x86");
            Assert.False(File.Exists(missing));

            string noAbi = Write("Application.mk", "APP_STL := c++_static");
            Assert.Equal(false, Call("AddSourceMarker", noAbi));
            Assert.Null(Call("ReadAppAbi", noAbi));
            // An empty ABI appends nothing, while "x86" appends a new ":=" line that ReadAppAbi
            // then finds.
            Call("WriteAppAbi", noAbi, "");
            Assert.Single(File.ReadAllLines(noAbi));
            Call("WriteAppAbi", noAbi, "x86");
            Assert.Equal("APP_ABI := x86", File.ReadAllLines(noAbi)[1]);
            Assert.Equal("x86", Call("ReadAppAbi", noAbi));
        }
    }
}
