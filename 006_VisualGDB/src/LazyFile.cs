/*
 * Provides lazily loaded rule files and a central list of the rule files the program relies on.
 * LazyFile loads its object on the first read of Value and keeps it. KnownFiles declares each file
 * as a public static field. ValidateAll walks those fields by reflection, nested classes included,
 * and calls ValidateExists on each one. It throws at the first file that is missing or, for typed
 * files, fails to load.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BSPEngine;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;
using VisualGDB.Backend;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Backend.ClangFormat;
using static VisualGDB.Backend.UserProjectTemplate;
using VisualGDB.Wizard.Windows;
using VisualGDB;
using VisualGDB.TestEngine;

public class LazyFile<_Ty> : JsonOrXmlFile<_Ty>
{
    public LazyFile(params string[] parts) : base(parts) { }
    /// <summary>
    /// With validate set, the file is loaded at once and the result is passed to
    /// RegularExpressionCollection.ValidateObject.
    /// </summary>
    public LazyFile(string fileName, bool validate) : this(new []{fileName}) { if (validate) RegularExpressionCollection.ValidateObject(Value); }
    _Ty cachedValue;
    bool loaded;
    /// <summary>
    /// loaded is set before TryLoad, so a failed or missing load is cached as the default value and
    /// never retried.
    /// </summary>
    public _Ty Value { get { if (!loaded) { loaded = true; this.cachedValue = TryLoad(); } return this.cachedValue; } }
}
public static class KnownFiles
{
    public static void ValidateAll()
    {
        ValidateFields(typeof(KnownFiles));
    }

    /// <summary>
    /// Only public static fields whose value is a RelativeFile or a subclass are checked. LazyFile
    /// entries are validated through ValidateExists rather than Value, so validation loads a
    /// separate copy and leaves the cached one untouched.
    /// </summary>
    static void ValidateFields(Type type)
    {
        foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public))
        {
            RelativeFile file = field.GetValue(null) as RelativeFile;
            if (file != null)
                file.ValidateExists();
            // Recursion reaches nested classes such as AndroidResources, whose files sit in the
            // Android subfolder.
            foreach (Type nestedType in type.GetNestedTypes())
                ValidateFields(nestedType);
        }
    }

    public static class AndroidResources
    {
        /// <summary>
        /// The parts are joined with a backslash, giving Android\AndroidABIProperties.xml under the
        /// Rules folder.
        /// </summary>
        public static readonly RelativeFile AbiProperties = new RelativeFile("Android", "AndroidABIProperties.xml" );
        public static readonly JsonOrXmlFile<List<VisualGDB.Android.AndroidPlatformInfo>> Platforms = new JsonOrXmlFile<System.Collections.Generic.List<VisualGDB.Android.AndroidPlatformInfo>>("Android" , "AndroidPlatforms.xml" );
        public static readonly LazyFile<VisualGDB.Android.AndroidEABIInfo[]> Eabis = new LazyFile<VisualGDB.Android.AndroidEABIInfo[]>("Android","AndroidEABIs.xml");
        public static readonly RelativeFile SystemLibraries = new RelativeFile("Android" , "AndroidSystemLibraries.xml" );
    }

    public static readonly LazyFile<ArduinoDeviceIDRules> ArduinoDeviceIds = new LazyFile<ArduinoDeviceIDRules>("ArduinoDeviceIDRules.xml");
    public static readonly LazyFile<ArduinoPackageSources> ArduinoPackages = new LazyFile<ArduinoPackageSources>("ArduinoPackageSources.xml");
    /// <summary>
    /// Plain RelativeFile entries are only checked for existence during validation.
    /// </summary>
    public static readonly RelativeFile ArmccProfile = new RelativeFile("ARMCCProfile.txt");
    public static readonly RelativeFile Cxstm8Profile = new RelativeFile("CXSTM8Profile.txt");
    public static readonly JsonOrXmlFile<ClangFormatSchema> ClangFormat = new JsonOrXmlFile<ClangFormatSchema>("ClangFormatSchema.xml");
    public static readonly RelativeFile CMakeData = new RelativeFile("CMakeData.xml");
    public static readonly JsonOrXmlFile<ExportableMSBuildSettingCollection> MsBuildSettings = new JsonOrXmlFile<ExportableMSBuildSettingCollection>("ExportableMSBuildSettings.xml");
    public static readonly JsonOrXmlFile<PropertyList> GccFlags = new JsonOrXmlFile<PropertyList>("GCCFlags.xml");
    public static readonly JsonOrXmlFile<PropertyList> LdFlags = new JsonOrXmlFile<PropertyList>("LDFlags.xml");
    public static readonly JsonOrXmlFile<ToolchainLoader[]> KnownToolchains = new JsonOrXmlFile<ToolchainLoader[]>("KnownToolchains.xml");
    public static readonly JsonOrXmlFile<RegularExpressionCollection> RegexRules = new JsonOrXmlFile<RegularExpressionCollection>("RegularExpressions.xml");
    public static readonly JsonOrXmlFile<SourceFileCategories> SourceCategories = new JsonOrXmlFile<SourceFileCategories>("SourceFileCategories.xml");
    public static readonly JsonOrXmlFile<StepIntoSpecificRules> StepIntoRules = new JsonOrXmlFile<StepIntoSpecificRules>("StepIntoSpecific.xml");

    public static readonly LazyFile<KeilCPUType[]> KeilCpuTypes = new LazyFile<KeilCPUType[]>("KeilCPUTypes.xml");
    public static readonly LazyFile<ImplicitIncludeDirectoryCollection[]> IarIncludeDirectories = new LazyFile<ImplicitIncludeDirectoryCollection[]>("IARIncludeDirectories.xml");

    public static readonly LazyFile<TestFrameworkDefinition> MbedTestFramework = new LazyFile<TestFrameworkDefinition>("MbedTestFramework.xml");
    public static readonly LazyFile<TestFrameworkDefinition> EspIdfTestFramework = new LazyFile<TestFrameworkDefinition>("ESPIDFTestFramework.xml");

    public static readonly LazyFile<KnownHeaderCollection> KnownHeaders = new LazyFile<KnownHeaderCollection>("KnownHeaders.xml");

    public static readonly LazyFile<ProfilerConfiguration> ProfilerConfig = new LazyFile<ProfilerConfiguration>("ProfilerConfiguration.xml");
    public static readonly LazyFile<CLanguageStandard[]> LanguageStandards = new LazyFile<CLanguageStandard[]>("LanguageStandards.xml");
    public static readonly LazyFile<TraceablePlatform[]> TraceablePlatforms = new LazyFile<TraceablePlatform[]>("TraceablePlatforms.xml");
}
