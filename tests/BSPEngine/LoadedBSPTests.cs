/*
 * Loads a toolchain definition and a BSP written by hand into a temporary folder, and checks what
 * LoadedToolchain and LoadedBSP make of them. The constructor writes both XML files before each
 * test. Loading merges each MCU with its family, ConfiguredMCU expands $$SYS:...$$ placeholders
 * from a system dictionary, and flag conditions are evaluated against system values, configuration
 * values and referenced frameworks. Further tests cover linker-script detection in LDFLAGS and the
 * refusal of a BSP whose target the toolchain does not match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BSPEngine;
using Xunit;

namespace Core.Tests.BSPEngine
{
    public class LoadedBSPTests : IDisposable
    {
        readonly string _Dir = Path.Combine(Path.GetTempPath(), "bsptest-" + Guid.NewGuid().ToString("N"));

        public LoadedBSPTests()
        {
            Directory.CreateDirectory(Path.Combine(_Dir, "toolchain"));
            Directory.CreateDirectory(Path.Combine(_Dir, "bsp"));
            // The toolchain's own GNUTargetID differs from the BSP's. Only CompatibleTargetID
            // matches arm-none-eabi, and the BSP still loads with this toolchain.
            File.WriteAllText(Path.Combine(_Dir, "toolchain", "toolchain.xml"), @"<?xml version=""1.0""?>
<Toolchain xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
  <ToolchainID>com.example.arm</ToolchainID>
  <ToolchainName>ARM test toolchain</ToolchainName>
  <ToolchainType>Embedded</ToolchainType>
  <Subtype>GCC</Subtype>
  <GNUTargetID>arm-eabi</GNUTargetID>
  <CompatibleTargetID>arm-none-eabi</CompatibleTargetID>
  <GCCVersion>9.2.1</GCCVersion>
  <GDBVersion>8.3.0</GDBVersion>
  <Revision>2</Revision>
</Toolchain>");
            // EX1A belongs to family EX1, while EX2 names a family that is not defined. The
            // conditional flags need all three arguments of the And to hold.
            File.WriteAllText(Path.Combine(_Dir, "bsp", "BSP.xml"), @"<?xml version=""1.0""?>
<BoardSupportPackage xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
  <PackageID>com.example.bsp</PackageID>
  <PackageDescription>Example MCUs</PackageDescription>
  <PackageVersion>1.0</PackageVersion>
  <GNUTargetID>arm-none-eabi</GNUTargetID>
  <MCUFamilies>
    <MCUFamily>
      <ID>EX1</ID>
      <CompilationFlags>
        <IncludeDirectories><string>$$SYS:BSP_ROOT$$/include</string></IncludeDirectories>
        <COMMONFLAGS>-mcpu=cortex-m4</COMMONFLAGS>
      </CompilationFlags>
      <AdditionalSourceFiles><string>$$SYS:BSP_ROOT$$/startup.c</string></AdditionalSourceFiles>
    </MCUFamily>
  </MCUFamilies>
  <SupportedMCUs>
    <MCU>
      <ID>EX1A</ID>
      <FamilyID>EX1</FamilyID>
      <CompilationFlags>
        <PreprocessorMacros><string>EX1A</string></PreprocessorMacros>
        <COMMONFLAGS>-mthumb</COMMONFLAGS>
        <LinkerScript>$$SYS:BSP_ROOT$$/EX1A.lds</LinkerScript>
      </CompilationFlags>
      <ConfigurableProperties>
        <PropertyGroups>
          <PropertyGroup>
            <UniqueID>com.example.</UniqueID>
            <Properties>
              <PropertyEntry xsi:type=""Enumerated"">
                <UniqueID>clock</UniqueID>
                <SuggestionList><Suggestion><InternalValue>HSE</InternalValue></Suggestion><Suggestion><InternalValue>HSI</InternalValue></Suggestion></SuggestionList>
                <DefaultEntryIndex>1</DefaultEntryIndex>
              </PropertyEntry>
            </Properties>
          </PropertyGroup>
        </PropertyGroups>
      </ConfigurableProperties>
      <FLASHBase>134217728</FLASHBase>
      <FLASHSize>65536</FLASHSize>
    </MCU>
    <MCU>
      <ID>EX2</ID>
      <FamilyID>unknown</FamilyID>
    </MCU>
  </SupportedMCUs>
  <Frameworks>
    <EmbeddedFramework>
      <ID>com.example.fw</ID>
      <MCUFilterRegex>EX1.*</MCUFilterRegex>
    </EmbeddedFramework>
  </Frameworks>
  <ConditionalFlags>
    <ConditionalToolFlags>
      <FlagCondition xsi:type=""And"">
        <Arguments>
          <Condition xsi:type=""Equals""><Expression>$$com.example.clock$$</Expression><ExpectedValue>hse</ExpectedValue><IgnoreCase>true</IgnoreCase></Condition>
          <Condition xsi:type=""Not""><Argument xsi:type=""MatchesRegex""><Expression>$$SYS:MCU_ID$$</Expression><Regex>^EX2</Regex></Argument></Condition>
          <Condition xsi:type=""ReferencesFramework""><FrameworkID>com.example.fw</FrameworkID></Condition>
        </Arguments>
      </FlagCondition>
      <Flags><PreprocessorMacros><string>USE_HSE</string></PreprocessorMacros></Flags>
    </ConditionalToolFlags>
  </ConditionalFlags>
</BoardSupportPackage>");
        }

        public void Dispose()
        {
            Directory.Delete(_Dir, true);
        }

        [Fact]
        public void BspWrittenByHandLoadsWithItsMcusAndFamilyFlags()
        {
            // The folder has a toolchain.xml, so it loads even with a null second argument.
            var toolchain = LoadedToolchain.Load(new ToolchainSource.Other(Path.Combine(_Dir, "toolchain")), null);
            Assert.Equal("com.example.arm", toolchain.Toolchain.ToolchainID);
            Assert.Equal(ToolchainType.Embedded, toolchain.Toolchain.ToolchainType);
            // The version prints as the GCC version, the GDB version and "r" plus Revision, joined
            // by slashes.
            Assert.Equal("9.2.1/8.3.0/r2", toolchain.Toolchain.Version.ToString());

            var bspDir = Path.Combine(_Dir, "bsp");
            var bsp = LoadedBSP.Load(new BSPSummary(bspDir), toolchain, LoadedBSP.BSPSource.Package);

            Assert.Equal("com.example.bsp", bsp.BSP.PackageID);
            Assert.Same(toolchain, bsp.Toolchain);
            // EX2 is kept even though its family is unknown.
            Assert.Equal(2, bsp.MCUs.Length);

            var mcu = bsp.MCUs[0].ExpandedMCU;
            Assert.Equal("EX1A", mcu.ID);
            Assert.Equal(65536UL, mcu.FLASHSize);
            // The family's flags come first, then the MCU's, joined with a space. The family
            // defines no macros, so only EX1A remains.
            Assert.Equal("-mcpu=cortex-m4 -mthumb", mcu.CompilationFlags.COMMONFLAGS);
            Assert.Equal(new[] { "EX1A" }, mcu.CompilationFlags.PreprocessorMacros);
            // Family source files are carried over with their placeholders still unexpanded;
            // expansion is done through ConfiguredMCU.
            Assert.Equal(new[] { "$$SYS:BSP_ROOT$$/startup.c" }, mcu.AdditionalSourceFiles);
            // The MCU as BSP.xml states it keeps only its own flags.
            Assert.Equal("-mthumb", bsp.MCUs[0].MCU.CompilationFlags.COMMONFLAGS);
            // An MCU whose family is not listed keeps its own (empty) settings.
            Assert.Null(bsp.MCUs[1].Family);
            Assert.Null(bsp.MCUs[1].ExpandedMCU.CompilationFlags);

            var clock = (PropertyEntry.Enumerated)mcu.ConfigurableProperties.PropertyGroups[0].Properties[0];
            // DefaultEntryIndex is zero-based: 1 selects HSI, the second suggestion.
            Assert.Equal("HSI", clock.SuggestionList[clock.DefaultEntryIndex].InternalValue);
            // The framework's MCU filter is searched for in the MCU ID.
            Assert.True(bsp.BSP.Frameworks[0].IsCompatibleWithMCU("EX1A"));
            Assert.False(bsp.BSP.Frameworks[0].IsCompatibleWithMCU("EX2"));

            // Without a memory list the FLASH fields give the layout; RAM of size 0 is left out.
            var memories = mcu.GetEffectiveMemoryMap().Memories;
            Assert.Single(memories);
            // The single memory starts at FLASHBase.
            Assert.Equal(134217728UL, memories[0].Address);
            // EX2 has neither FLASH fields nor a memory list, so it has no layout.
            Assert.False(new LoadedBSP.ConfiguredMCU(bsp.MCUs[1], null).HasMemoryLayout);

            var configured = new LoadedBSP.ConfiguredMCU(bsp.MCUs[0], new Dictionary<string, string>());
            // The one-argument form replaces $$SYS:BSP_ROOT$$ with the folder the BSP was loaded
            // from, joined with "/".
            var flags = configured.ExpandToolFlags(mcu.CompilationFlags);
            Assert.Equal(new[] { bspDir + "/include" }, flags.IncludeDirectories);
            Assert.Equal(bspDir + "/EX1A.lds", flags.LinkerScript);
        }

        [Fact]
        public void ConditionalFlagsApplyOnlyWhenEveryPartHolds()
        {
            // A null toolchain is accepted here, since only the BSP content is under test.
            var bsp = LoadedBSP.Load(new BSPSummary(Path.Combine(_Dir, "bsp")), null, LoadedBSP.BSPSource.Package);
            var condition = bsp.BSP.ConditionalFlags[0].FlagCondition;
            var frameworks = new Dictionary<string, EmbeddedFramework> { { "com.example.fw", bsp.BSP.Frameworks[0] } };
            var hse = new Dictionary<string, string> { { "com.example.clock", "HSE" } };
            // Builds the system values, including the MCU ID, for MCU 0 (EX1A) or MCU 1 (EX2).
            Dictionary<string, string> Sys(int mcu) => new LoadedBSP.ConfiguredMCU(bsp.MCUs[mcu], null).BuildSystemDictionary(new SystemDirectories());

            Assert.Equal(new[] { "USE_HSE" }, bsp.BSP.ConditionalFlags[0].Flags.PreprocessorMacros);
            // HSE equals hse ignoring case, EX1A does not start with EX2, and the framework is
            // referenced, so all three arguments hold.
            Assert.True(condition.IsTrue(Sys(0), hse, frameworks));
            // Each following case breaks exactly one argument: HSI fails the Equals, EX2 fails the
            // Not, and a null framework map fails ReferencesFramework.
            Assert.False(condition.IsTrue(Sys(0), new Dictionary<string, string> { { "com.example.clock", "HSI" } }, frameworks));
            Assert.False(condition.IsTrue(Sys(1), hse, frameworks));
            Assert.False(condition.IsTrue(Sys(0), hse, null));
        }

        [Fact]
        public void MovedBspRootIsWhatTheMcuFlagsExpandTo()
        {
            var bsp = LoadedBSP.Load(new BSPSummary(Path.Combine(_Dir, "bsp")), null, LoadedBSP.BSPSource.Package);
            // Overriding the root after loading is enough, because BuildSystemDictionary picks up
            // the new value and ExpandToolFlags uses that dictionary instead of the load folder.
            bsp.SystemVariables["SYS:BSP_ROOT"] = "D:/moved";
            var configured = new LoadedBSP.ConfiguredMCU(bsp.MCUs[0], new Dictionary<string, string>());

            var flags = configured.ExpandToolFlags(configured.BuildSystemDictionary(new SystemDirectories()), null);
            Assert.Equal(new[] { "D:/moved/include" }, flags.IncludeDirectories);
            Assert.Equal("D:/moved/EX1A.lds", flags.LinkerScript);
        }

        [Fact]
        public void LinkerScriptGivenInLdflagsIsTheImplicitOne()
        {
            // -T may stand apart with a quoted path, whose quotes are removed while the inner
            // space is kept, or be joined to the path as in -Ty.ld. No -T, or no LDFLAGS at all,
            // gives null.
            Assert.Equal("C:/a b/x.ld", new ToolFlags { LDFLAGS = "-Wl,--gc-sections -T \"C:/a b/x.ld\" -lm" }.ImplicitLinkerScript);
            Assert.Equal("y.ld", new ToolFlags { LDFLAGS = "-Ty.ld" }.ImplicitLinkerScript);
            Assert.Null(new ToolFlags { LDFLAGS = "-lm" }.ImplicitLinkerScript);
            Assert.Null(new ToolFlags().ImplicitLinkerScript);
        }

        [Fact]
        public void BspForAnotherTargetIsRefusedAndFolderWithoutDefinitionGivesNoToolchain()
        {
            // The bsp folder has no toolchain.xml, so the given Toolchain is used as is.
            var other = LoadedToolchain.Load(new ToolchainSource.Other(Path.Combine(_Dir, "bsp")), new Toolchain { GNUTargetID = "mips-elf" });
            Assert.Equal("mips-elf", other.Toolchain.GNUTargetID);

            // A mips-elf toolchain matches neither target ID of the BSP, so loading fails.
            Assert.ThrowsAny<Exception>(() => LoadedBSP.Load(new BSPSummary(Path.Combine(_Dir, "bsp")), other, LoadedBSP.BSPSource.Package));
            // With no definition file and no fallback, the result is null.
            Assert.Null(LoadedToolchain.Load(new ToolchainSource.Other(Path.Combine(_Dir, "bsp")), null));
        }
    }
}
