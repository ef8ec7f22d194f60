using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;
using System.Xml;
using VisualGDBProjectHelpers;
using VisualGDB.Backend.Subsystems;
using System.Xml.XPath;
using VisualGDB.Backend.Subsystems.Settings;
using System.Text.RegularExpressions;

namespace VisualGDB
{
    /// <summary>
    /// A property sheet whose UserMacros values are read on load; Values is rebuilt each time and
    /// never written back.
    /// </summary>
    public class ImportedPropertySheet
    {
        /// <summary>Path to the property sheet, relative to the project file</summary>
        public string Path;
        /// <summary>Configuration matching condition, empty if the property sheet should be merged for all configurations. The matching will be done by an exact string match.</summary>
        public string MatchingCondition;
        /// <summary>Property values from the given sheet. Builder plugins are free to interpret them.</summary>
        [XmlIgnore] public Dictionary<string,string> Values;
    }

    public class DeviceTerminalSettingsEx : VisualTTY.DeviceTerminal.DeviceTerminalSettings
    {
        /// <summary>Whether the terminal should be kept open</summary>
        public bool KeepOpenAfterExit;

        /// <summary>Whether the terminal should be displayed after successful programming</summary>
        public bool ShowAfterProgramming;
    }


    /// <summary>Settings overriden for a particular combination of Configuration and Platform in VS</summary>
    /// <remarks>All settings no set (= null) fall back to the corresponding global setting from the active configuration.</remarks>
    public class VisualGDBConfiguration
    {
        /// <summary>VS Configuration name. Empty - match all</summary>
        public string Name;
        /// <summary>VS Platform name. Empty - match all</summary>
        public string PlatformName;

        /// <summary>Project settings override</summary>
        public ProjectSubsystemSettingsBase ProjectSettingsOverride;

        /// <summary>Build settings override</summary>
        public BuildSubsystemSettingsBase BuildSettingsOverride;

        /// <summary>Debug settings override</summary>
        public DebugSubsystemSettingsBase DebugSettingsOverride;

        /// <summary>Project settings override</summary>
        public ProjectSubsystemSettingsExtensionBase ProjectSettingsExtension;

        /// <summary>Build settings override</summary>
        public BuildSubsystemSettingsExtensionBase BuildSettingsExtension;

        /// <summary>Debug settings override</summary>
        public DebugSubsystemSettingsExtensionBase DebugSettingsExtension;

        /// <summary>Mergeable build settings override</summary>
        public MergeableBuildSubsystemSettingsExtensionBase MergeableBuildSettingsExtension;

        /// <summary>Is the configuration fully specialized?</summary>
        /// <remarks>Because of the remark above, even the fully specialized configurations can actually use some settings form the generic ones.</remarks>
        [XmlIgnore]
        public bool IsFullySpecialized { get { return this.Name != null && this.PlatformName != null; } }

        /// <summary>
        /// Bit set of the override and extension sections that are non-null, so an empty
        /// configuration yields ConfigurationComponents.None.
        /// </summary>
        [XmlIgnore]
        public ConfigurationComponents DefinedComponents
        {
            get
            {
                ConfigurationComponents s = ConfigurationComponents.None;
                if (this.ProjectSettingsOverride != null)
                    s |= ConfigurationComponents.ProjectSettings;
                if (this.BuildSettingsOverride != null)
                    s |= ConfigurationComponents.BuildSettings;
                if (this.DebugSettingsOverride != null)
                    s |= ConfigurationComponents.DebugSettings;
                if (this.ProjectSettingsExtension != null)
                    s |= ConfigurationComponents.ProjectExtension;
                if (this.MergeableBuildSettingsExtension != null)
                    s |= ConfigurationComponents.MergeableBuildExtension;
                if (this.DebugSettingsExtension != null)
                    s |= ConfigurationComponents.DebugExtension;
                if (this.BuildSettingsExtension != null)
                    s |= ConfigurationComponents.BuildExtension;
                return s;
            }
        }

        public override string ToString()
        {
            // Null name or platform prints as "*", e.g. "(Debug, *): Build".
            return "(" + (this.Name ?? "*") + ", " + (this.PlatformName ?? "*") + "): " + this.DefinedComponents.ToString();
        }
    }


    public class AlternateDebuggerSetup
    {
        /// <summary>User-friendly name of the command (might contain some prefix for grouping)</summary>
        public string CommandName;

        /// <summary>Description, also displayed in the UI</summary>
        public string Description;

        /// <summary>Custom debug settings (saved through serialization)</summary>
        public DebugSubsystemSettingsBase DebugSettings;

        /// <summary>Extra variables to add for this particular debugger setup (override any existing variables for this setup).</summary>
        public PropertyDictionary.KeyValue[] ExtraVariables;

        /// <summary>ID of targets this configuration applies to</summary>
        /// <remarks>If blank, the setup will be available for all targets.</remarks>
        public string[] SpecificTargets;

        /// <summary>Target name, applied last (overrides target name propagated from the main debugger settings)</summary>
        public string TargetOverride;

        /// <summary>Needs to attach to an embedded system</summary>
        public bool EmbeddedAttach;

        /// <summary>Compatibility layer that allows the debugger plugins to override target wizard settings on a per-command basis</summary>
        public DebugCustomizationSettings CustomDebug = new DebugCustomizationSettings();

        /// <summary>
        /// Copies the setup with its own DebugSettings instance, so editing the clone does not
        /// change the original; other reference fields stay shared through MemberwiseClone.
        /// </summary>
        public AlternateDebuggerSetup Clone(DebugSubsystemSettingsBase settingsTemplateIfNull = null)
        {
            // Shallow copy first; only DebugSettings is replaced below.
            var clone = (AlternateDebuggerSetup)MemberwiseClone();

            // The debug settings type is polymorphic, so a round trip through the project
            // serializer (which knows all derived types) is used as a deep copy.
            XmlSerializer ser, ser1; SettingsSerializers.GetSerializers(out ser, out ser1);
            using (var ms = new MemoryStream())
            {
                // When this setup has no settings, the template is copied instead, so the clone's
                // settings are never the template object itself.
                ser.Serialize(ms, new VisualGDBProjectSettings2()
                {
                    Debug = DebugSettings ?? settingsTemplateIfNull
                });
                // Rewind so deserialization reads what was just written.
                ms.Position = 0;

                clone.DebugSettings = ((VisualGDBProjectSettings2)ser.Deserialize(ms)).Debug;
            }

            return clone;
        }
    }


    /// <summary>VisualGDB project extension structure</summary>
    public class VisualGDBProjectSettings2
    {
        #region VS configurations

        /// <summary>Property sheets imported by the project</summary>
        public List<ImportedPropertySheet> ImportedPropertySheets;

        /// <summary>VS configuration name recorded by VS whenever the settings are written</summary>
        public string ConfigurationName;
        #endregion

        #region Project settings
        /// <summary>Project settings</summary>
        public ProjectSubsystemSettingsBase Project;

        /// <summary>Build settings</summary>
        public BuildSubsystemSettingsBase Build;

        /// <summary>Customization settings for current debugger</summary>
        public DebugSubsystemSettingsBase Debug { get; set; }

        /// <summary>Compatibility layer that allows the build plugins to override makefile generation and post-processing on a per-project basis</summary>
        public BuildCustomizationSettings CustomBuild = new BuildCustomizationSettings();

        /// <summary>Compatibility layer that allows the debugger plugins to override target wizard settings on a per-project basis</summary>
        public DebugCustomizationSettings CustomDebug = new DebugCustomizationSettings();

        /// <summary>Compatibility layer that allows the build plugins to add custom IDE macros from settings upgrade scripts</summary>
        public CustomShortcutSettings CustomShortcuts = new CustomShortcutSettings();

        /// <summary>Device Terminal settings</summary>
        public DeviceTerminalSettingsEx DeviceTerminalSettings;

        /// <summary>Directory for generating temporary build files (can be empty)</summary>
        public string BuildContextDirectory;

        /// <summary>Override for the build template makefile (makefile.makefile by default)</summary>
        public string BuildMessageTemplateFile;

        /// <summary>User-defined build variables for this project</summary>
        public List<BuildVariable> UserDefinedVariables = new List<BuildVariable>();

        /// <summary>Overrides for VS configurations</summary>
        public List<VisualGDBConfiguration> Configurations;

        /// <summary>Various debugger setups in a VisualKernel project</summary>
        public AlternateDebuggerSetup[] DebuggerSetups;



        #endregion

        /// <summary>Settings specific to the current user (not saved with the project)</summary>
        [XmlIgnore]
        public UserPreferences Preferences;

        /// <summary>Extension to use for the Visual Studio project</summary>
        public string ProjectExtension;

        #region JalsaVio
        /// <summary>Per-project jalsavio settings</summary>
        public JalsaVioSettings JalsaVio = new JalsaVioSettings() { ExtraSettings = GalleRio.CppEngine.PerProjectJalsaVioSettings.Default };
        #endregion

        /// <summary>Path to the common settings file</summary>
        public string CommonSettingsFile;

        /// <summary>Common project settings used by all configurations</summary>
        public VisualGDBCommonSettings CommonSettings;

        /// <summary>User-provided suggestions for programm argument values</summary>
        public List<string> ProgramArgumentsSuggestions;

        /// <summary>
        /// Held in memory only; saved to and loaded from the per-user file.
        /// </summary>
        public struct UserPreferences
        {
            /// <summary>Debug preferences saved locally</summary>
            public VisualGDBUserPreferences.DebugPreferencesBase Debug;
        }

        #region XML
        /// <summary>Path of the file the settings were loaded from or saved to</summary>
        [XmlIgnore] protected string _SavedFileName;

        /// <summary>Serializers for saving/loading project settings</summary>
        [XmlIgnore]
        private XmlSerializer _Serializer, _PreferencesSerializer;

        /// <summary>
        /// Serializers come from the shared provider, so every instance uses the same pair.
        /// </summary>
        public VisualGDBProjectSettings2()
        {
            SettingsSerializers.GetSerializers(out _Serializer, out _PreferencesSerializer);
        }

        /// <summary>
        /// Lets a caller reuse serializers it already holds.
        /// </summary>
        internal VisualGDBProjectSettings2(XmlSerializer settingsSerializer, XmlSerializer preferencesSerializer)
        {
            _Serializer = settingsSerializer;
            _PreferencesSerializer = preferencesSerializer;
        }

        /// <summary>
        /// Records the file path without loading anything from it.
        /// </summary>
        internal VisualGDBProjectSettings2(string savedFileName)
        {
            _SavedFileName = savedFileName;
            SettingsSerializers.GetSerializers(out _Serializer, out _PreferencesSerializer);
        }

        /// <summary>Path to the XML file, which the settings were loaded from</summary>
        [XmlIgnore]
        public string SavedFileName => _SavedFileName;

        /// <summary>
        /// Conversion yields a fresh object; the path and serializers must be copied in, or a later
        /// save would have no target file.
        /// </summary>
        public static VisualGDBProjectSettings2 FromOldSettings(VisualGDBProjectSettings oldSettings)
        {
            var s = ProjectSettingsConverter.ConvertProjectSettings(oldSettings);
            s._SavedFileName = oldSettings.SavedFileName;
            SettingsSerializers.GetSerializers(out s._Serializer, out s._PreferencesSerializer);
            return s;
        }

        /// <summary>
        /// Reads either the legacy or the current settings format from settingsFilePath, then
        /// merges per-user data unless bypassed. Throws on empty path, XML errors or an empty
        /// result.
        /// </summary>
        public static VisualGDBProjectSettings2 Load(XmlSerializer serializer, string settingsFilePath, bool bypassPerUserSettings = false)
        {
            if (string.IsNullOrEmpty(settingsFilePath))
                throw new InvalidOperationException("Missing VisualGDB settings file path");

            VisualGDBProjectSettings2 retVal = null;

            try
            {
                // Reads directly from the file; the reader is positioned on the root element
                // before deserializing.
                using (XmlTextReader reader = new XmlTextReader(settingsFilePath)
                    )
                {
                    // External entities and DTDs are not resolved while reading the settings file.
                    reader.XmlResolver = null;

                    // Skip the XML declaration, comments and whitespace so reader.Name is the root
                    // element name.
                    while (reader.NodeType != XmlNodeType.Element)
                    {
                        reader.Read();
                    }

                    //VisualGDBProjectSettings (legacy) vs. VisualGDBProjectSettings2
                    if (reader.Name == "VisualGDBProjectSettings")
                    {
                        // The legacy serializer is a shared static instance, so use of it is
                        // serialized with a lock.
                        var oldSerializer = VisualGDBProjectSettings.Serializer;
                        lock (oldSerializer)
                        {
                            VisualGDBProjectSettings oldSettings = VisualGDBProjectSettings.Serializer.Deserialize(reader) as VisualGDBProjectSettings;
                            if (oldSettings != null)
                                retVal = ProjectSettingsConverter.ConvertProjectSettings(oldSettings);
                        }
                    }
                    else
                        retVal = serializer.Deserialize(reader) as VisualGDBProjectSettings2;
                }
            }
            catch (XmlException e)
            {
                // Rethrown with the file path so the message shows which file failed; the original
                // is kept as inner exception.
                throw new XmlException("Error parsing " + settingsFilePath + ": " + e.Message, e);
            }

            if (retVal == null)
                throw new Exception("Cannot load VisualKernel settings from " + settingsFilePath);

            // Stored as an absolute path because per-user and imported sheet paths are resolved
            // against it.
            if (Path.IsPathRooted(settingsFilePath))
                retVal._SavedFileName = settingsFilePath;
            else
                retVal._SavedFileName = Path.GetFullPath(settingsFilePath);

            // Later saves reuse the serializer that read the file.
            retVal._Serializer = serializer;
            // Per-user loading needs _SavedFileName, so it must come after the path is set.
            if (!bypassPerUserSettings)
                retVal.LoadPerUserSettings();

            // Without the admin feature the customization layers from the file are discarded and
            // defaults used, so a later save writes them back as defaults.
            if (!FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Admin, false))
            {
                retVal.CustomBuild = new BuildCustomizationSettings();
                retVal.CustomDebug = new DebugCustomizationSettings();
                retVal.CustomShortcuts = new CustomShortcutSettings();
            }

            // Device terminal settings are kept only for Arduino projects or when the admin
            // feature is on.
            if (!(retVal.Project is ExternalProjectSubsystems.Embedded.Arduino.ArduinoProjectSubsystemSettings))
            {
                if (!FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Admin, false))
                    retVal.DeviceTerminalSettings = null;
            }

            return retVal;
        }

        /// <summary>Save VisualGDB project settings for a given project and configuration</summary>
        /// <param name="projPath">Path to the directory containing settings file</param>
        /// <param name="projName">Project name</param>
        /// <param name="confName">Configuration name</param>
        public void SaveAsOrThrow(string projPath, string projName, string confName)
        {
            // Builds "<project>-<configuration>.vkrnlsettings" in projPath, e.g. "App.vcxproj" and
            // "Debug|Win32" give "App-Debug.vkrnlsettings".
            if (string.IsNullOrEmpty(projPath))
                throw new ArgumentException("Project path not specified");
            if (string.IsNullOrEmpty(projName))
                throw new ArgumentException("Project name not specified");
            if (string.IsNullOrEmpty(confName))
                throw new ArgumentException("Configuration name not specified");

            //Strip the platform part, e.g. "Debug|Win32" -> "Debug"
            int pos = confName.IndexOf('|');
            if (pos != -1)
                confName = confName.Substring(0, pos);


            string settingsFileName;

            // 7 and 8 are the lengths of ".vcproj" and ".vcxproj".
            if (projName.EndsWith(".vcproj", StringComparison.InvariantCultureIgnoreCase))
                settingsFileName = projName.Remove(projName.Length - 7);
            else if (projName.EndsWith(".vcxproj", StringComparison.InvariantCultureIgnoreCase))
                settingsFileName = projName.Remove(projName.Length - 8);
            else
                settingsFileName = projName;

            settingsFileName += "-" + confName + ".vkrnlsettings";
            string settingsFilePath = Path.Combine(projPath, settingsFileName);

            SaveAsOrThrow(settingsFilePath, true);
        }

        /// <summary>
        /// Writes the settings and the per-user file. With updateCurrentFileName false the object
        /// keeps pointing at its previous file afterwards.
        /// </summary>
        public void SaveAsOrThrow(string settingsFilePath, bool updateCurrentFileName = true)
        {
            if (string.IsNullOrEmpty(settingsFilePath))
                throw new ArgumentException("Settings file path not specified");

            // Saved so the finally block can restore the old path even if the write throws.
            string prevFilePath = null;
            if (!updateCurrentFileName)
                prevFilePath = _SavedFileName;

            HostHelpers.AppServices.ProjectRegistry?.MakeFileWritable(settingsFilePath);

            // Implicit source directory mappings are removed only for serialization and restored
            // in finally, so the in-memory list is unchanged after the call.
            List<SourceDirMappingEntry> oldDirs = null;

            try
            {
                if (this.Project?.CustomSourceDirectories != null)
                {
                    oldDirs = new List<SourceDirMappingEntry>(this.Project.CustomSourceDirectories.Directories);
                    this.Project.CustomSourceDirectories.DeleteImplicitMappings();
                }

                // Serialized to memory first so a serializer exception does not leave a truncated
                // settings file.
                using (MemoryStream ms = new MemoryStream())
                {
                    // The serializer may be shared between instances, hence the lock.
                    lock (_Serializer)
                        _Serializer.Serialize(ms, this);

                    using (FileStream fs = File.Create(settingsFilePath))
                        fs.Write(ms.GetBuffer(), 0, (int)ms.Length);
                }

                // Set before saving per-user data because that file name is derived from
                // _SavedFileName.
                _SavedFileName = settingsFilePath;
                SavePerUserSettings();
            }
            finally
            {
                if (oldDirs != null)
                    this.Project.CustomSourceDirectories.Directories = oldDirs;

                if (!updateCurrentFileName)
                    _SavedFileName = prevFilePath;
            }
        }
        #endregion

        #region Per-user settings
        /// <summary>
        /// "&lt;settings path&gt;.&lt;Windows user name&gt;.user"; null while the settings have no
        /// file path.
        /// </summary>
        private string PerUserSettingsFileName
        {
            get
            {
                if (string.IsNullOrEmpty(_SavedFileName))
                    return null;
                return string.Format("{0}.{1}.user", _SavedFileName, Environment.UserName);
            }
        }

        /// <summary>
        /// The debug preferences kept in the per-user file; with create set, empty ones are made
        /// when there are none yet (SavePerUserSettings writes them).
        /// </summary>
        public VisualGDBUserPreferences.DebugPreferencesBase GetDebugPreferences(bool create)
        {
            if (this.Preferences.Debug == null && create)
                this.Preferences.Debug = new VisualGDBUserPreferences.DebugPreferencesBase();
            return this.Preferences.Debug;
        }

        /// <summary>
        /// Writes the per-user file when any variable is redefined for the current user or debug
        /// preferences exist; otherwise removes an existing file.
        /// </summary>
        public void SavePerUserSettings()
        {
            bool needsSave = false;
            if (this.UserDefinedVariables != null)
                foreach (var v in this.UserDefinedVariables)
                    if (v.IsRedefinedForCurrentUser)
                        needsSave = true;

            string filename = this.PerUserSettingsFileName;
            if (filename == null)
                return;

            // With nothing to store, the file is deleted rather than left holding stale values.
            if (needsSave || this.Preferences.Debug != null)
            {
                VisualGDBUserPreferences prefs = new VisualGDBUserPreferences();
                prefs.UserDefinedVariableValues = new List<VisualGDBUserPreferences.VariableValue>();

                prefs.DebugPreferences = this.Preferences.Debug;

                if (this.UserDefinedVariables != null)
                    foreach (var v in this.UserDefinedVariables)
                    {
                        // Variables without a name cannot be matched back on load, so they are not
                        // written.
                        if (v.Name == null)
                            continue;
                        if (v.IsRedefinedForCurrentUser)
                            prefs.UserDefinedVariableValues.Add(new VisualGDBUserPreferences.VariableValue() { Name = v.Name, Value = v.PerUserValue });
                    }

                HostHelpers.AppServices.ProjectRegistry?.MakeFileWritable(filename);

                using (FileStream fs = File.Create(filename))
                    lock (_PreferencesSerializer)
                        _PreferencesSerializer.Serialize(fs, prefs);
            }
            else
            {
                if (File.Exists(filename)) //Do not create if not exists
                    File.Delete(filename);
            }
        }

        /// <summary>
        /// Fills imported property sheet values, then applies per-user overrides. All failures are
        /// swallowed or logged, so loading the project never fails here.
        /// </summary>
        private void LoadPerUserSettings()
        {
            string filename = this.PerUserSettingsFileName;
            if (filename == null)
                return;

            // Per-user variables are added to this list, so it must exist even when the file had
            // none.
            if (this.UserDefinedVariables == null)
                this.UserDefinedVariables = new List<BuildVariable>();

            if (this.ImportedPropertySheets != null)
                foreach(var s in this.ImportedPropertySheets)
                    try
                    {
                        // Sheet paths are relative to the settings file's directory.
                        string absoluteName = Path.Combine(Path.GetDirectoryName(this._SavedFileName), s.Path);
                        if (!File.Exists(absoluteName))
                            continue;

                        XmlDocument doc = new XmlDocument();
                        // Entity and DTD references in the sheet are not resolved.
                        doc.XmlResolver = null;
                        doc.Load(absoluteName);
                        s.Values = new Dictionary<string, string>();

                        XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
                        nsmgr.AddNamespace("prj", "http://schemas.microsoft.com/developer/msbuild/2003");

                        // Only properties in the MSBuild PropertyGroup labelled UserMacros are
                        // read; a property appearing again overwrites the earlier value.
                        foreach (XmlNode usermacros in doc.SelectNodes(@"prj:Project/prj:PropertyGroup[@Label=""UserMacros""]", nsmgr))
                        {
                            foreach (XmlNode prop in usermacros.ChildNodes)
                            {
                                if (prop is XmlElement)
                                {
                                    //Exact matched condition
                                    var cond = ((XmlElement)prop).GetAttribute("Condition");
                                    // A property with a Condition is taken only when it equals
                                    // MatchingCondition exactly, or when MatchingCondition is null.
                                    // GetAttribute returns empty, not null, when absent, and
                                    // unconditioned properties are always taken.
                                    if (string.IsNullOrEmpty(cond) || s.MatchingCondition == null || cond == s.MatchingCondition)
                                        s.Values[prop.Name] = prop.InnerText;
                                }
                            }
                        }
                    }
                    catch
                    {
                    }


            // Index by name so overrides update existing variables; later duplicates replace
            // earlier ones.
            if (File.Exists(filename))
            {
                //Records per build variable info. Map names to build variable descriptors
                Dictionary<string, BuildVariable> existingVars = new Dictionary<string, BuildVariable>();
                foreach (BuildVariable v in this.UserDefinedVariables)
                    if (v.Name != null)
                        existingVars[v.Name] = v;

                try
                {
                    using (var tr = new StreamReader(this.PerUserSettingsFileName))
                    {
                        //Old style (.user) settings (pure text, single line record) vs. new style settings (XML)
                        string firstLine = tr.ReadLine();
                        // The first line was read only to detect the format; rewind and drop
                        // buffered text so the chosen parser starts at the beginning.
                        tr.BaseStream.Position = 0;
                        tr.DiscardBufferedData();

                        // A file starting with an XML declaration is the XML format; anything
                        // else, including an empty file, goes to the text parser.
                        if (firstLine != null && firstLine.StartsWith("<?xml"))
                        {
                            VisualGDBUserPreferences prefs;
                            lock (_PreferencesSerializer)
                                prefs = _PreferencesSerializer.Deserialize(tr) as VisualGDBUserPreferences;

                            if (prefs != null)
                            {
                                this.Preferences.Debug = prefs.DebugPreferences;

                                if (prefs.UserDefinedVariableValues != null)
                                    foreach (var v in prefs.UserDefinedVariableValues)
                                    {
                                        BuildVariable var;
                                        // Known variables get only a per-user value; unknown names
                                        // are added as new variables with that value as their base
                                        // value.
                                        if (existingVars.TryGetValue(v.Name, out var))
                                            var.PerUserValue = v.Value;
                                        else
                                        {
                                            var = existingVars[v.Name] = new BuildVariable()
                                            {
                                                Name = v.Name,
                                                Value = v.Value
                                            };
                                            this.UserDefinedVariables.Add(var);
                                        }
                                    }
                            }
                        }
                        else
                            ParseTextStyleUserSettingsFile(existingVars, tr, this.UserDefinedVariables);
                    }
                }
                catch (Exception e)
                {
                    // A bad per-user file is logged and ignored, and the project settings still
                    // load.
                    Logger.BuildMessageLog.HandleException(e, "Failed to load per-user settings");
                }
            }
        }

        /// <summary>
        /// Text format: one "name := value" per line; lines starting with "#", empty lines, lines
        /// without ":=" and names containing a space are skipped.
        /// </summary>
        private static void ParseTextStyleUserSettingsFile(Dictionary<string, BuildVariable> existingVars, StreamReader sr, List<BuildVariable> allVariables)
        {
            while (true)
            {
                string s = sr.ReadLine();
                if (s == null)
                    break;

                if (s.StartsWith("#"))
                    continue;

                if (s.Length == 0)
                    continue;

                int pos = s.IndexOf(":=");
                if (pos != -1)
                {
                    string varName = s.Substring(0, pos).Trim();
                    if (varName.IndexOf(' ') != -1)
                        continue;

                    // The value is trimmed and C-style escapes are decoded, e.g. "a\tb" becomes a
                    // tab between a and b.
                    string value = Regex.Unescape(s.Substring(pos + 2).Trim());

                    BuildVariable v;

                    if (existingVars.TryGetValue(varName, out v))
                        v.PerUserValue = value;
                    else
                    {
                        v = existingVars[varName] = new BuildVariable()
                        {
                            Name = varName,
                            Value = value
                        };

                        allVariables.Add(v);
                    }
                }
            }
        }

        #endregion
        
        /// <summary>Save VisualGDB project settings (using the current file path and serializer)</summary>
        public void SaveOrThrow()
        {
            SaveAsOrThrow(_SavedFileName, true);
        }
        /// <summary>
        /// Returns false instead of throwing; the exception itself is discarded.
        /// </summary>
        public bool TrySave()
        {
            try
            {
                SaveOrThrow();
                return true;
            }
            catch
            {
                return false;
            }
        }
    }


    /// <summary>Common project settings that can be used by all configurations (e.g. for setting up tests)</summary>
    public class VisualGDBCommonSettings
    {
        /// <summary>Test framework ID</summary>
        public string TestFrameworkID;

        /// <summary>Subdirectory containing test framework</summary>
        public string TestFrameworkSubdirectory;

        /// <summary>Test framework settings</summary>
        public PropertyDictionary TestFrameworkSettings;

        /// <summary>
        /// Writes "&lt;project name&gt;.vkrnlsettings" in projectDir, replacing any extension of
        /// projectName.
        /// </summary>
        internal void Save(string projectDir, string projectName)
        {
            string absName = Path.Combine(projectDir, Path.ChangeExtension(projectName, ".vkrnlsettings"));
            BSPEngine.XmlTools.SaveObject(this, absName);
        }
    }
}
