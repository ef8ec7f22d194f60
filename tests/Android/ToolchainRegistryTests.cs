/*
 * Checks how ToolchainRegistry, reached through reflection by type name, indexes an NDK folder
 * tree. Toolchain lays out one toolchains/<name> folder, with or without a prebuilt subfolder,
 * plus an optional config.mk either beside it or under build/core/toolchains. The registry is then
 * built from the NDK root and queried for ABIs, directories, and matches by ABI, name and
 * architecture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Core.Tests.Android
{
    public class ToolchainRegistryTests : IDisposable
    {
        static readonly Type RegistryType = typeof(CollectionUtilities).Assembly.GetType("ToolchainRegistry", true);
        /// <summary>
        /// This is only a path: nothing creates it until Toolchain runs, which is why Dispose
        /// checks that it exists.
        /// </summary>
        readonly string ndk = Path.Combine(Path.GetTempPath(), "ndk-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(ndk))
                Directory.Delete(ndk, true);
        }

        void Toolchain(string name, string config, bool prebuilt = true, bool inBuildCore = false)
        {
            string dir = Path.Combine(ndk, "toolchains", name);
            Directory.CreateDirectory(prebuilt ? Path.Combine(dir, "prebuilt") : dir);
            if (config == null)
                return;
            string configDir = inBuildCore ? Path.Combine(ndk, "build", "core", "toolchains", name) : dir;
            Directory.CreateDirectory(configDir);
            File.WriteAllText(Path.Combine(configDir, "config.mk"), config);
        }

        object Call(object registry, string method, params object[] args) => RegistryType.GetMethod(method).Invoke(registry, args);
        /// <summary>
        /// Reduces a returned toolchain path to its folder name, and passes null through for
        /// queries that find nothing.
        /// </summary>
        string Name(object path) => path == null ? null : Path.GetFileName((string)path);

        [Fact]
        public void ToolchainsOfAnNdkAreIndexedByAbiAndArchitecture()
        {
            Toolchain("arm-linux-androideabi-4.9", "TOOLCHAIN_NAME := arm\nTOOLCHAIN_ARCH := arm\nTOOLCHAIN_ABIS := armeabi armeabi-v7a\n");
            // Tabs around := are accepted, and a config.mk under build/core/toolchains counts as
            // well as one in the toolchain folder.
            Toolchain("arm-linux-androideabi-clang", "TOOLCHAIN_ABIS\t:=\tarmeabi-v7a\n", inBuildCore: true);
            // Without a prebuilt folder this toolchain is left out, so x86 appears in no index.
            Toolchain("x86-4.9", "TOOLCHAIN_ABIS := x86\n", prebuilt: false);
            // With no config.mk, mips-4.9 is not indexed, so no architecture lookup finds it.
            Toolchain("mips-4.9", null);
            // llvm declares no ABIs and is not listed among the toolchain directories.
            Toolchain("llvm", "LLVM_VERSION := 3.6\n");

            object registry = Activator.CreateInstance(RegistryType, ndk);

            Assert.Equal(new[] { "armeabi", "armeabi-v7a" }, ((IEnumerable<string>)RegistryType.GetProperty("Abis").GetValue(registry)).OrderBy(a => a));
            Assert.Equal(new[] { "arm-linux-androideabi-4.9", "arm-linux-androideabi-clang" }, ((IEnumerable<string>)RegistryType.GetProperty("ToolchainDirectories").GetValue(registry)).Select(Path.GetFileName).OrderBy(a => a));
            // The name comparison ignores case. An unknown name for armeabi falls back to the only
            // toolchain offering that ABI.
            Assert.Equal("arm-linux-androideabi-clang", Name(Call(registry, "FindToolchain", "armeabi-v7a", "ARM-LINUX-ANDROIDEABI-CLANG", null)));
            Assert.Equal("arm-linux-androideabi-4.9", Name(Call(registry, "FindToolchain", "armeabi", "unknown", null)));
            Assert.Null(Call(registry, "FindToolchain", "x86", null, null));
            Assert.Equal("arm-linux-androideabi-4.9", Name(Call(registry, "FindArchToolchain", "arm")));
            Assert.Null(Call(registry, "FindArchToolchain", "mips"));
            Assert.Equal(2, ((IEnumerable<string>)Call(registry, "GetAbiToolchains", "armeabi-v7a")).Count());
            // An ABI that no toolchain offers gives an empty sequence, not null.
            Assert.Empty((IEnumerable<string>)Call(registry, "GetAbiToolchains", "x86"));
        }

        [Fact]
        public void AMissingNdkGivesAnEmptyRegistry()
        {
            object registry = Activator.CreateInstance(RegistryType, ndk);
            Assert.Empty((IEnumerable<string>)RegistryType.GetProperty("Abis").GetValue(registry));
            Assert.Empty((IEnumerable<string>)RegistryType.GetProperty("ToolchainDirectories").GetValue(registry));
        }
    }
}
