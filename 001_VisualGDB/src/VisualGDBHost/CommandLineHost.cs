using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using VisualGDB.Backend.TeamSettings;

namespace VisualGDBHost
{
    /// <summary>
    /// The host of the command-line program: the session that the console host context
    /// (HostHelpers.HostContext) is given. It finds the project, build and debug subsystems of the
    /// core library, so that project settings files can be read and built without the IDE.
    /// What only the IDE can do (creating projects, importing, live debugging views) is refused.
    /// </summary>
    public class CommandLineHost : IDebugHost
    {
        private readonly object _Lock = new object();
        private IValueConverter2[] _Providers;
        private Type[] _SupportedTypes;
        private Type[] _ExcludedTypes;
        private VisualGDBExpressions.IVisualExpressionProvider[] _ExpressionProviders;
        private VisualGDB.Backend.IProjectReportLocator[] _ReportLocators;
        private TeamSettingsEngine _TeamSettingsEngine;

        /// <summary>
        /// The team settings that this host follows. A test host overrides it with an isolated
        /// engine.
        /// </summary>
        public virtual TeamSettingsEngine TeamSettingsEngine
        {
            get
            {
                lock (_Lock)
                {
                    if (_TeamSettingsEngine == null)
                        _TeamSettingsEngine = new TeamSettingsEngine(false);
                    return _TeamSettingsEngine;
                }
            }
        }

        /// <summary>
        /// The assemblies searched for subsystems and providers: the core library.
        /// </summary>
        protected virtual IEnumerable<Assembly> ProviderAssemblies
        {
            get { return new[] { typeof(IDebugHost).Assembly }; }
        }

        /// <summary>
        /// Every subsystem (a class implementing IValueConverter2 that can be made with no
        /// arguments), in the order of their full type names, so that each run sees the same order.
        /// </summary>
        public IValueConverter2[] GetProviders()
        {
            EnsureProviders();
            return _Providers;
        }

        public VisualGDBExpressions.IVisualExpressionProvider[] GetExpressionProviders()
        {
            lock (_Lock)
            {
                if (_ExpressionProviders == null)
                {
                    List<Type> failed = new List<Type>();
                    _ExpressionProviders = CreateInstances<VisualGDBExpressions.IVisualExpressionProvider>(failed);
                }
                return _ExpressionProviders;
            }
        }

        /// <summary>
        /// The settings types of all subsystems; they are the extra types for reading and writing
        /// settings XML.
        /// </summary>
        public Type[] SupportedTypes
        {
            get
            {
                EnsureProviders();
                return _SupportedTypes;
            }
        }

        /// <summary>
        /// Subsystem classes that could not be made in this process (no parameterless constructor,
        /// or the constructor failed), so their settings cannot be handled here.
        /// </summary>
        public Type[] ExcludedTypes
        {
            get
            {
                EnsureProviders();
                return _ExcludedTypes;
            }
        }

        public VisualGDB.Backend.IProjectReportLocator[] ReportLocators
        {
            get
            {
                lock (_Lock)
                {
                    if (_ReportLocators == null)
                    {
                        List<Type> failed = new List<Type>();
                        _ReportLocators = CreateInstances<VisualGDB.Backend.IProjectReportLocator>(failed);
                    }
                    return _ReportLocators;
                }
            }
        }

        /// <summary>
        /// The command-line host starts no debug sessions, so it adds no debug methods of its own:
        /// the methods that the BSP lists are kept as they are.
        /// </summary>
        public void LoadDebugMethods(BSPEngine.LoadedBSP.ConfiguredMCU mcu, ref IEnumerable<BSPEngine.LoadedBSP.LoadedDebugMethod> methods)
        {
            if (methods == null)
                methods = Enumerable.Empty<BSPEngine.LoadedBSP.LoadedDebugMethod>();
        }

        public GalleRio.IVCProject CreateProject(AnotherWizardRequestedException.WizardRequestKind kind, IProjectService service, string name, string directory)
        {
            throw new NotSupportedException("Projects are created by the IDE's wizards; the command-line program cannot create project " + name + ".");
        }

        public IImporterHost FindFile(string path)
        {
            throw new NotSupportedException("Importing " + path + " needs the IDE; the command-line program only builds existing projects.");
        }

        /// <summary>
        /// Reads project settings from an XML element with the serializer that knows every
        /// subsystem's settings types.
        /// </summary>
        public VisualGDB.VisualGDBProjectSettings2 ParseSettings(XmlElement element)
        {
            if (element == null)
                throw new ArgumentNullException("element");

            XmlSerializer projectSerializer, preferencesSerializer;
            SettingsSerializers.GetSerializers(out projectSerializer, out preferencesSerializer);

            // The serializer instance is shared, so its use is serialized like the file loads.
            lock (projectSerializer)
            {
                using (XmlNodeReader reader = new XmlNodeReader(element))
                {
                    var settings = projectSerializer.Deserialize(reader) as VisualGDB.VisualGDBProjectSettings2;
                    if (settings == null)
                        throw new Exception("The XML element " + element.Name + " does not hold project settings");
                    return settings;
                }
            }
        }

        public ILiveWatchSession ConvertToEntry(SymbolCache2 cache)
        {
            throw new NotSupportedException("Live watch needs a debug session in the IDE.");
        }

        public EvaluationResult Evaluate(DebuggerSession session, BSPEngine.ILiveMemoryEvaluator evaluator, bool refresh)
        {
            throw new NotSupportedException("Live evaluation needs a debug session in the IDE.");
        }

        public ExpressionResult ReadMemory(BuildCache cache, ExpressionEvaluatorBase context)
        {
            throw new NotSupportedException("Reading target memory needs a debug session in the IDE.");
        }

        public ITracingSession StartTrace(object owner, ExpressionResult result, BSPEngine.Tracing.ILowLevelTraceTarget lowLevelTarget, TraceTarget target)
        {
            throw new NotSupportedException("Tracing needs a debug session in the IDE.");
        }

        private void EnsureProviders()
        {
            lock (_Lock)
            {
                if (_Providers != null)
                    return;

                List<Type> failed = new List<Type>();
                IValueConverter2[] providers = CreateInstances<IValueConverter2>(failed);

                List<Type> supported = new List<Type>();
                foreach (var provider in providers)
                {
                    Type[] types = provider.SupportedTypes;
                    if (types == null)
                        continue;
                    foreach (var t in types)
                        if (t != null && !supported.Contains(t))
                            supported.Add(t);
                }

                _SupportedTypes = supported.ToArray();
                _ExcludedTypes = failed.ToArray();
                _Providers = providers;
            }
        }

        /// <summary>
        /// Makes one instance of each concrete class in the provider assemblies that implements
        /// _Interface, through its parameterless constructor (public or not). Classes that have
        /// none, or whose constructor throws, are added to failed and logged.
        /// </summary>
        private _Interface[] CreateInstances<_Interface>(List<Type> failed) where _Interface : class
        {
            List<_Interface> result = new List<_Interface>();
            foreach (var type in FindImplementations(typeof(_Interface)))
            {
                ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (ctor == null)
                {
                    failed.Add(type);
                    continue;
                }

                try
                {
                    result.Add((_Interface)ctor.Invoke(null));
                }
                catch (Exception ex)
                {
                    failed.Add(type);
                    Logger.Default.ReportException(ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex, "Failed to create " + type.FullName);
                }
            }

            return result.ToArray();
        }

        private IEnumerable<Type> FindImplementations(Type interfaceType)
        {
            List<Type> types = new List<Type>();
            foreach (var assembly in ProviderAssemblies)
            {
                Type[] all;
                try
                {
                    all = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    // Types whose dependencies are missing come back as null; the rest are usable.
                    all = ex.Types.Where(t => t != null).ToArray();
                }

                foreach (var t in all)
                {
                    // A type whose fields need an assembly this runtime lacks (WPF under Mono)
                    // cannot be loaded; it provides nothing here, as GetTypes' nulls above.
                    try
                    {
                        if (t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters && interfaceType.IsAssignableFrom(t))
                            types.Add(t);
                    }
                    catch (TypeLoadException)
                    {
                    }
                }
            }

            return types.OrderBy(t => t.FullName, StringComparer.Ordinal);
        }
    }
}
