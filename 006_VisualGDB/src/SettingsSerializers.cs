/*
 * Lazily builds one shared pair of XmlSerializers, one for project settings and one for user
 * preferences, using extra types from the host's subsystem providers. It also maps each settings
 * type to the provider that handles it. Every static member goes through Instance, which needs the
 * host session on first use and throws without it. Loading holds both serializer locks.
 * GetSubsystem finds a provider by the exact runtime type of a settings object, and FindSubsystem
 * by the exact provider type.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using VisualGDB;

[Marker]
internal partial class SettingsSerializers
{
    private readonly XmlSerializer _ProjectSerializer;
    private readonly XmlSerializer _PreferencesSerializer;
    private readonly Type[] _KnownTypes;
    private static SettingsSerializers _Instance;
    private Dictionary<Type, IValueConverter2> _SubsystemsByType = new Dictionary<Type, IValueConverter2>();

    public SettingsSerializers(params IValueConverter2[] subsystems)
    {
        // License state is refreshed first. In a console process that is not the debugger stub and
        // has no license, the last license error is shown, but construction still goes on.
        LicenseManager2.Instance.Refresh();
        LicenseClient.Instance.InstallExternalCommandProvider(null);
        if (!LicenseClient.Instance.IsDebuggerStub && TrialClock.IsConsoleProcess && !LicenseManager2.Instance.IsLicensed)
        {
            string status = LicenseManager2.Instance.LastError;
            if (status != null)
                MessageDialogs.ShowError(status, new object[0]);
        }

        List<Type> knownTypes = new List<Type>();
        List<Type> preferenceTypes = new List<Type>();
        foreach (IValueConverter2 subsystem in subsystems)
        {
            foreach (Type type in subsystem.SupportedTypes)
            {
                // If two providers list the same type, the later one wins in the map, while
                // knownTypes keeps both entries.
                _SubsystemsByType[type] = subsystem;
                knownTypes.Add(type);
            }

            // Only non-null target types are added as extra types for the preferences serializer.
            Type targetType = subsystem.TargetType;
            if (targetType != null)
                preferenceTypes.Add(targetType);
        }

        _KnownTypes = knownTypes.ToArray();
        _ProjectSerializer = new XmlSerializer(typeof(VisualGDBProjectSettings2), knownTypes.ToArray());
        _PreferencesSerializer = new XmlSerializer(typeof(VisualGDBUserPreferences), preferenceTypes.ToArray());
    }

    public static Type[] KnownTypes
    {
        get
        {
            return Instance._KnownTypes;
        }
    }

    /// <summary>
    /// Double-checked locking on _Lock: the unlocked check skips locking once the instance exists,
    /// and the second check stops two threads from both building it.
    /// </summary>
    private static SettingsSerializers Instance
    {
        get
        {
            if (_Instance != null)
                return _Instance;

            lock (_Lock)
            {
                if (_Instance != null)
                    return _Instance;

                // A null anywhere in this chain ends in the exception below and leaves _Instance
                // null, so a later call tries again.
                IValueConverter2[] subsystems = HostHelpers.DefaultContext?.Session?.GetProviders();
                if (subsystems == null)
                    throw new Exception("VisualGDB Host is not initialized properly");

                _Instance = new SettingsSerializers(subsystems);
                return _Instance;
            }
        }
    }

    public static VisualGDBProjectSettings2 LoadProjectSettings(ProjectSettingsFileInfo fileInfo)
    {
        return LoadProjectSettingsInternal(fileInfo, false);
    }

    public static VisualGDBProjectSettings2 LoadProjectSettingsInternal(ProjectSettingsFileInfo fileInfo, bool loadFlag)
    {
        // The project lock is taken before the preferences lock; other code that takes both should
        // keep this order to avoid deadlock.
        lock (Instance._ProjectSerializer)
        {
            lock (Instance._PreferencesSerializer)
            {
                return VisualGDBProjectSettings2.Load(Instance._ProjectSerializer, fileInfo.SettingsFile, loadFlag);
            }
        }
    }

    public static int SubsystemCount
    {
        get
        {
            // Counts supported settings types, not providers, and counts a type listed by several
            // providers more than once.
            return Instance._KnownTypes.Length;
        }
    }

    public static TInterface GetSubsystem<TInterface>(object settingsObject, bool allowMissing = false) where TInterface : IValueConverter2
    {
        // With allowMissing, a null object or a provider that does not implement TInterface gives
        // default. An unregistered settings type throws either way.
        if (settingsObject == null)
        {
            if (allowMissing)
                return default(TInterface);
            throw new ArgumentException("Missing configuration object in VisualKernel Settings file");
        }

        IValueConverter2 subsystem;
        // The lookup uses the exact runtime type, so a subclass of a registered type is not found.
        if (!Instance._SubsystemsByType.TryGetValue(settingsObject.GetType(), out subsystem))
            throw new Exception("Cannot find a subsystem for configuration object " + settingsObject.GetType());

        if (subsystem is TInterface)
            return (TInterface)subsystem;

        if (allowMissing)
            return default(TInterface);

        throw new Exception("Wrong configuration object - cannot convert " + subsystem.GetType() + " to " + typeof(TInterface));
    }

    internal static VisualGDBProjectSettings2 CreateDefaultSettings()
    {
        // Uses the shared serializers, so the first call here also builds Instance.
        VisualGDBProjectSettings2 settings = new VisualGDBProjectSettings2(Instance._ProjectSerializer, Instance._PreferencesSerializer);
        settings.Project = new VisualGDB.Backend.Subsystems.Project.WindowsProjectSubsystemSettings();
        settings.Build = new VisualGDB.Backend.Subsystems.Build.BasicCustomBuildSubsystemSettings();
        settings.Debug = new VisualGDB.Backend.Subsystems.Debugging.LocalDebugSubsystemSettings();
        return settings;
    }

    internal static void GetSerializers(out XmlSerializer projectSerializer, out XmlSerializer preferencesSerializer)
    {
        projectSerializer = Instance._ProjectSerializer;
        preferencesSerializer = Instance._PreferencesSerializer;
    }

    public static TType FindSubsystem<TType>() where TType : class
    {
        // A provider registered for several types is seen once per type. Matching is by exact
        // type, so a derived provider class does not match.
        foreach (IValueConverter2 subsystem in Instance._SubsystemsByType.Values)
        {
            if (subsystem.GetType() == typeof(TType))
                return (TType)(object)subsystem;
        }

        throw new Exception("Cannot find a subsystem provider of type " + typeof(TType).Name);
    }

    /// <summary>
    /// The static initializer runs before the first access to _Lock, so Instance always has a lock
    /// object.
    /// </summary>
    private static object _Lock = new object();
}
