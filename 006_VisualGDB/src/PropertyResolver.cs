/*
 * Turns a group of property definitions into editor bindings. Each option group that has a name, a
 * visible option and a registered editor type yields one binding, whose converter loads that
 * group's parameters on demand. Subclasses supply the definitions and the configuration reader.
 * Resolve starts a session that keeps one reader and replaces it whenever that reader is no longer
 * up to date. Parse errors in the definitions are shown in a window before the bindings are built.
 * A helper caches a parsed definition file until that file reports it is no longer satisfied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using MeldeTia.Tools;

/// <summary>
/// Resolves property definitions into editor type bindings.
/// </summary>
internal abstract class PropertyResolver<_TargetType, _LocationInfoType>
{
	/// <summary>
	/// Maps option group names to the editor types bound to them. Groups with no entry get no
	/// editor.
	/// </summary>
	readonly Dictionary<string, Type> _EditorTypes;
	ConditionalPropertyGroup _CachedGroup;

	protected abstract ConditionalPropertyGroup LoadEntries(ITargetHolder<_TargetType> target, ChildItemNode node, out _LocationInfoType locationInfo);

	protected abstract ConfigReader CreateScope(ITargetHolder<_TargetType> target, ChildItemNode node);

	protected PropertyResolver(Dictionary<string, Type> editorTypes)
	{
		_EditorTypes = editorTypes;
	}

	/// <summary>
	/// Shows a window listing the errors found while parsing property definitions.
	/// </summary>
	/// <param name="errors">The list of parse errors.</param>
	public static void ReportParseErrors(IEnumerable<ProcessingError> errors)
	{
		// Returns early when errors is null, is empty, or starts with a null element.
		if (errors?.FirstOrDefault() == null)
			return;

		var errorArray = errors.ToArray();

		if (errorArray.Length > 0)
		{
			var log = new VisualGDB.Common_GUI.WPF.FastColorizedLog();
			log.AppendLine("Found errors while parsing property definitions:");
			foreach (var error in errorArray)
			{
				log.AppendLine(error.Message, Colors.Red);
			}

			VisualGDB.Add_In.Tool_Windows.WPF.SimpleErrorDetailWindow.Run(log);
		}
	}

	public TypeBinding[] Resolve(ITargetHolder<_TargetType> target, ChildItemNode node, out _LocationInfoType locationInfo)
	{
		return new ResolutionSession(this, target, node).BuildEntries(out locationInfo);
	}

	protected ConditionalPropertyGroup GetOrCreateResult<TargetType, LocationInfoType>(ITargetHolder<TargetType> target, ChildItemNode node, string[] definedSymbols, string definitionFile, out LocationInfoType locationInfo)
	{
		locationInfo = default(LocationInfoType);
		// This cached path serves only the root: any node yields null, and locationInfo stays at
		// its default.
		if (node != null)
			return null;

		// The cached group is reused while it reports IsSatisfied. Otherwise the definition file,
		// resolved relative to the assembly, is parsed again using the defined symbols as a set.
		if (_CachedGroup?.IsSatisfied != true)
			_CachedGroup = new PropertySchemaReader(DataExtensions.ToHashSet<string>(definedSymbols, null), new BuildVariableResolver(), false).LoadPropertyGroups(HostHelpers.GetAssemblyRelativePath(definitionFile));

		return _CachedGroup;
	}

	class ResolutionSession
	{
		readonly PropertyResolver<_TargetType, _LocationInfoType> _Resolver;
		readonly ITargetHolder<_TargetType> _Target;
		readonly ChildItemNode _Node;
		ConfigReader _Reader;

		public ResolutionSession(PropertyResolver<_TargetType, _LocationInfoType> resolver, ITargetHolder<_TargetType> target, ChildItemNode node)
		{
			_Resolver = resolver;
			_Target = target;
			_Node = node;
		}

		void UnloadTemporaryResources()
		{
			_Reader?.UnloadTemporaryResources();
		}

		public IDisposable OpenCommitScope()
		{
			return _Reader?.CreateCommitScope();
		}

		ArgumentModel.ParameterSlot[] GetParameters(OptionGroup group)
		{
			return GetReader()?.FindGroup(group.Name)?.Parameters;
		}

		ConfigReader GetReader()
		{
			// A reader is created lazily and recreated whenever the current one reports it is out
			// of date, so each lookup works on a current reader.
			if (_Reader?.IsUpToDate() != true)
				_Reader = _Resolver.CreateScope(_Target, _Node);
			return _Reader;
		}

		public TypeBinding[] BuildEntries(out _LocationInfoType locationInfo)
		{
			var group = _Resolver.LoadEntries(_Target, _Node, out locationInfo);
			if (group == null)
				return new TypeBinding[0];

			// Errors are reported even when no bindings result from the group.
			ReportParseErrors(group.Errors);

			var result = new List<TypeBinding>();
			foreach (var optionGroup in group.Descriptors)
			{
				Type editorType;
				if (optionGroup.Name != null && optionGroup.HasVisibleOption && _Resolver._EditorTypes.TryGetValue(optionGroup.Name, out editorType))
					result.Add(new TypeBinding { TargetType = editorType, Converter = new ValueSource(this, optionGroup) });
			}

			return result.ToArray();
		}

		/// <summary>
		/// Provides the parameters of a single option group, loading them on demand.
		/// </summary>
		class ValueSource : ISymbolSource, IBeforeLoadHook, ICommitScopeProvider
		{
			readonly ResolutionSession _Session;
			readonly OptionGroup _Group;

			public ValueSource(ResolutionSession session, OptionGroup group)
			{
				_Session = session;
				_Group = group;
			}

			public ArgumentModel.ParameterSlot[] Categories { get; private set; }

			public void BeforeLoad()
			{
				// Parameters are read just before the editor loads, and the reader's temporary
				// resources are released right after.
				Categories = _Session.GetParameters(_Group);
				_Session.UnloadTemporaryResources();
			}

			public IDisposable CreateCommitScope()
			{
				// Yields null until the session has created a reader.
				return _Session?.OpenCommitScope();
			}
		}
	}
}
