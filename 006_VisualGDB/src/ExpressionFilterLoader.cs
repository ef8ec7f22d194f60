/*
 * Loads expression filters from extension DLLs in a TypeVisualizers folder beside the executable
 * and applies them, together with a static type resolver, to debugger expressions. The constructor
 * hooks assembly resolution only while it loads extensions, so extensions that reference
 * VisualGDBExpressions bind to the host's copy. ApplyExpressionFilters can first resolve typedefs
 * through a locked cache and wrap the expression with the resolved type. It then runs the
 * trigger-matched filters and the static resolver in an order set by a setting, returning the
 * first non-null result or the original expression.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using VisualGDBExpressions;
using System.Linq;
class ExpressionFilterLoader
{
    /// <summary>
    /// Replaced by ReloadStaticTypeResolver, which rebuilds it from the paths kept in
    /// m_ResultingPaths.
    /// </summary>
    StaticTypeResolver m_Processor;
    string[] m_ResultingPaths;
    /// <summary>
    /// Null when caching is disabled, which also turns off typedef resolution in
    /// ApplyExpressionFilters. Failed lookups are stored as null so they are not retried.
    /// </summary>
    Dictionary<string, string> m_TypeCache;
    /// <summary>
    /// Type names that skip typedef resolution; the match is exact, so a name such as "const int"
    /// is still resolved.
    /// </summary>
    Dictionary<string, bool> m_IgnoreTypes;

    /// <summary>
    /// Filters added here sit alongside those from extensions, and list order matters because equal
    /// probe priorities go to the earlier filter.
    /// </summary>
    public void RegisterFilter(IExpressionFilter filter, List<string> triggers)
    {
        filters.Add(new ExpressionFilterRecord() { Filter = filter, Triggers = triggers });
    }

    List<ExpressionFilterRecord> filters = new List<ExpressionFilterRecord>();

    public ExpressionFilterLoader(string[] paths, bool enableTypeCaching)
    {
        if (enableTypeCaching)
            m_TypeCache = new Dictionary<string, string>();
        m_IgnoreTypes = new Dictionary<string, bool>();
        foreach (string s in "char|short|int|long|unsigned|signed|unsigned char|unsigned short|unsigned int|unsigned long|long long|unsigned long long|float|double|long double".Split('|'))
            m_IgnoreTypes[s] = true;

        try
        {
            // Added before the resolver and extensions load and removed in the finally block, so
            // it is active only during construction.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveExpressionsAssembly;
            m_Processor = new StaticTypeResolver(paths);
            // Set only after the resolver is built; if that constructor throws, this stays null.
            m_ResultingPaths = paths;
            string folder = Path.GetDirectoryName(HostHelpers.ExecutablePath);
            string extensionsFolder = Path.Combine(folder, "TypeVisualizers");
            if (Directory.Exists(extensionsFolder))
            {
                foreach (string file in Directory.GetFiles(extensionsFolder, "*.dll"))
                {
                    // Each DLL has its own catch, so one bad file skips only the rest of that
                    // file; filters already added from it stay registered.
                    try
                    {
                        string actualFile = file;
                        bool isLinkOnly = false;
                        // Files under 4096 bytes are treated as links whose text names the real
                        // DLL inside the extensions folder, e.g. a small file containing
                        // "Real.dll" loads TypeVisualizers/Real.dll.
                        using (FileStream f = File.OpenRead(actualFile))
                            if (f.Length < 4096)
                                isLinkOnly = true;
                        if (isLinkOnly)
                            actualFile = Path.Combine(extensionsFolder, File.ReadAllText(actualFile));
                        Assembly extensionAssembly = Assembly.LoadFile(actualFile);
                        foreach (var type in extensionAssembly.GetExportedTypes()) 
                        {
                            bool hasFactoryInterface = false;
                            // GetInterfaces returns inherited interfaces too, so indirect
                            // implementers count.
                            foreach (var i in type.GetInterfaces())
                                if (i == typeof(IExpressionFilterFactory))
                                    hasFactoryInterface = true;
                            if (hasFactoryInterface)
                            {
                                // Needs a public parameterless constructor; without one
                                // GetConstructor returns null and the Invoke call throws, ending
                                // the scan of this DLL.
                                IExpressionFilterFactory factory = (IExpressionFilterFactory)type.GetConstructor(new Type[] { }).Invoke(new object[] { });
                                IEnumerable<ExpressionFilterRecord> created = factory.CreateExpressionFilters();
                                if (created != null)
                                    filters.AddRange(created);
                            }
                        }
                    }
                    catch {}
                }
            }
        }
        catch {}
        finally
        {
            AppDomain.CurrentDomain.AssemblyResolve -= ResolveExpressionsAssembly;
        }
    }

    static Assembly ResolveExpressionsAssembly(object sender, ResolveEventArgs args)
    {
        // Any requested name containing this text is answered with the host's loaded assembly.
        if (args.Name.Contains("VisualGDBExpressions"))
            return typeof(IExpressionFilterFactory).Assembly;
        return null;
    }

    /// <summary>
    /// The type argument is the pre-resolution type name when a typedef was resolved, otherwise
    /// null. A filter is relevant if any trigger is a substring of either name, and the break keeps
    /// a filter from being added twice. Exceptions yield null.
    /// </summary>
    IExpression ApplyMatchingFilters(IExpression baseExpression, IExpressionEvaluator expressionEvaluator, string type)
    {
        try
        {
            string baseType = baseExpression.Type;
            List<IExpressionFilter> relevantFilters = null;
            foreach (var f in filters)
                foreach (var t in f.Triggers)
                    if (baseType.Contains(t) || type?.Contains(t) == true)
                    {
                        if (relevantFilters == null)
                            relevantFilters = new List<IExpressionFilter>();
                        relevantFilters.Add(f.Filter);
                        break;
                    }
            if (relevantFilters != null)
            {
                // With one relevant filter the base expression comes back even when Attach returns
                // null, so ApplyExpressionFilters stops here instead of trying the next processor.
                if (relevantFilters.Count == 1)
                {
                    var res = relevantFilters[0].Attach(baseExpression, expressionEvaluator);
                    return res ?? baseExpression;
                }
                else
                {
                    // Only filters whose Probe returns true compete; the strict comparison means
                    // probes of 5 and 5 pick the first. If none probes true or Attach returns
                    // null, the method returns null.
                    int priority = int.MinValue;
                    IExpressionFilter best = null;
                    foreach (var f in relevantFilters)
                        if (f.Probe(baseExpression, expressionEvaluator, out int probe))
                            if (probe > priority)
                            {
                                priority = probe;
                                best = f;
                            }
                    if (best != null)
                    {
                        var res = best.Attach(baseExpression, expressionEvaluator);
                        if (res != null)
                            return res;
                    }
                }
            }
        }
        catch {}
        return null;
    }


    public IExpression ApplyExpressionFilters(IExpression expression, IExpressionEvaluator expressionEvaluator)
    {
        IExpression origExpression = expression;

        string newType = null;
        if (m_TypeCache != null)
        {
            // A null type is treated as an empty string.
            if (!m_IgnoreTypes.ContainsKey(expression.Type ?? ""))
            {
                try
                {
                    string expressionType = expression.Type ?? "";
                    string resolvedType;
                    bool found;
                    // Resolution runs outside the lock, so two threads may resolve the same type,
                    // and the last write is stored.
                    lock (m_TypeCache)
                        found = m_TypeCache.TryGetValue(expressionType, out resolvedType);
                    if (!found)
                    {
                        try
                        {
                            if (string.IsNullOrEmpty(expressionType) || expressionType.Trim() == "")
                                resolvedType = null;
                            else
                                resolvedType = ((expressionEvaluator as IExpressionEvaluator2)?.TryResolveTypedef(expressionType));

                            if (resolvedType != null)
                            {
                                // Cleanup example: "class Foo<int> : public Base {" loses the base
                                // list to give "class Foo<int>", then the keyword removal gives
                                // "Foo<int>". Replace removes "class " etc. anywhere, including
                                // inside template arguments.
                                int colonPos = resolvedType.IndexOf(" : ");
                                if (colonPos != -1)
                                {
                                    string afterColon = resolvedType.Substring(colonPos + 3);
                                    if (afterColon.StartsWith("public ") || afterColon.StartsWith("private ") || afterColon.StartsWith("protected "))
                                        resolvedType = resolvedType.Substring(0, colonPos);
                                }

                                resolvedType = resolvedType.Replace("class ", "");
                                resolvedType = resolvedType.Replace("struct ", "");
                                resolvedType = resolvedType.Replace("union ", "");
                                // Drops a trailing " [with T = ...]" template note.
                                int withIndex = resolvedType.IndexOf(" [with ");
                                if (withIndex != -1)
                                    resolvedType = resolvedType.Substring(0, withIndex);
                                resolvedType = resolvedType.Trim().TrimEnd('{', ' ', '\t');
                            }
                        } catch {}
                        lock (m_TypeCache)
                            m_TypeCache[expressionType] = resolvedType;
                    }
                    // newType carries the original name so filter triggers can match either the
                    // original or the resolved name.
                    if (resolvedType != null && resolvedType != expressionType)
                    {
                        expression = new TypeOverrideExpression(expression, resolvedType);
                        newType = expressionType;
                    }
                } catch {}
            }
        }

        Func<IExpression, IExpressionEvaluator, string, IExpression>[] processors;
        // The setting decides whether the static resolver or the trigger filters get the first
        // chance.
        if (HostHelpers.AppServices.AppSettings.Common.Debug.PreferNatvisOverManagedEvaluators)
            processors = new Func<IExpression, IExpressionEvaluator, string, IExpression>[] { ApplyStaticTypeResolver, ApplyMatchingFilters };
        else
            processors = new Func<IExpression, IExpressionEvaluator, string, IExpression>[] { ApplyMatchingFilters, ApplyStaticTypeResolver };

        foreach (var proc in processors)
        {
            var step = proc(expression, expressionEvaluator, newType);
            if (step != null)
                return step;
        }

        // Returns the unwrapped original, dropping any TypeOverrideExpression when no processor
        // produced a result.
        return origExpression;
    }

    /// <summary>
    /// Keeps the parent's type in OriginalType before TypeOverride replaces it.
    /// </summary>
    public class TypeOverrideExpression : StaticExpressionFilter
    {
        public string OriginalType
        {
            get { return originalType; }
            private set
            {
                originalType = value;
            }
        }
        string originalType;
        public TypeOverrideExpression(IExpression parent, string newType) : base(parent)
        {
            OriginalType = parent.Type;
            TypeOverride = newType;
        }
    }

    IExpression ApplyStaticTypeResolver(IExpression baseExpression, IExpressionEvaluator expressionEvaluator, string type)
    {
        try
        {
            string error = null;
            // Uses baseExpression.Type, which is the resolved name when the expression was
            // wrapped.
            IExpression result = m_Processor.TryVisualize(baseExpression.Type, baseExpression, expressionEvaluator, out error);
            if (result != null)
                return result;
            // When the resolver reports an error, the error text becomes the TypeOverride of a
            // wrapper, and trigger filters are then tried on that wrapper.
            if (error != null)
            {
                StaticExpressionFilter baseFilter = new StaticExpressionFilter(baseExpression)
                {
                    TypeOverride = error,
                };
                IExpression preprocessed = ApplyMatchingFilters(baseFilter, expressionEvaluator, type);
                if (preprocessed != null)
                    return preprocessed;
            }
        }
        catch { }
        return null;
    }

    public int ReloadStaticTypeResolver()
    {
        // Returns the number of stored paths, or 0 when none were kept.
        m_Processor = new StaticTypeResolver(m_ResultingPaths);
        return m_ResultingPaths?.Length ?? 0;
    }
}
