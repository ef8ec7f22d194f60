/*
 * Generic base for project tree nodes bound to one backend item. Binding goes through
 * MatchesSource, which checks the item, takes UniqueID as the node's path, lets the subclass
 * react, and can rebuild child nodes from GetChildren. Validate builds a property-browse object
 * from the subclass's annotation and property bindings. A private command handler, stored in
 * Context, sends tag, state and set requests back to the node's virtual hooks.
 */
using System;
using System.Collections.Generic;
using MeldeTia.Tools;

abstract class ProjectItemNode3<_ProjectType, _IconIndexType, _TargetType, FactoryType, BackendItemType> : SourceNodeBase<_ProjectType, _IconIndexType, _TargetType>
	where _IconIndexType : struct
	where _TargetType : INamedResource
	where FactoryType : IProjectBuilder<_ProjectType>, new()
	where BackendItemType : class, BuildRequest3
{
	protected BackendItemType BackendItem;
	private bool createChildren;

	protected abstract BrowseAnnotation GetAnnotation();

	protected abstract IEnumerable<BuildRequest3> GetChildren(BackendItemType item);

	/// <summary>
	/// createChildren must be stored before MatchesSource runs, because MatchesSource reads it to
	/// decide whether to rebuild children. BackendItem is assigned first, so it holds the item even
	/// if IsItemValid rejects it.
	/// </summary>
	protected ProjectItemNode3(_ProjectType root, BackendItemType item, bool createChildren = true)
		: base(root, new FactoryType(), createChildren)
	{
		BackendItem = item;
		this.createChildren = createChildren;
		MatchesSource(item);
		Context = new BrowseObjectProvider(this);
	}

	/// <summary>
	/// Default null means the command state is left undetermined; subclasses return true or false
	/// for their own values.
	/// </summary>
	protected virtual bool? GetOptionalFlag(object value)
	{
		return null;
	}

	/// <summary>
	/// Setting a property through the browse object throws unless a subclass overrides this.
	/// </summary>
	protected virtual void SetItemProperty(CommandContext context, object value)
	{
		throw new NotSupportedException();
	}

	public virtual object Tag2
	{
		get
		{
			return null;
		}
	}

	/// <summary>
	/// Sealed so every rebind goes through the same steps: type check, IsItemValid, store, path
	/// update, hook, then optional child rebuild. The wrong type or an invalid item returns false
	/// and leaves the node as it was.
	/// </summary>
	public sealed override bool MatchesSource(object source)
	{
		BackendItemType item = source as BackendItemType;
		if (item == null || !IsItemValid(item))
			return false;

		BackendItem = item;
		ItemPath = new FilePath(item.UniqueID);
		OnItemAssigned(item);
		if (createChildren)
			UpdateChildren(DataExtensions.EnsureNotNull(GetChildren(BackendItem)));
		return true;
	}

	protected virtual bool IsItemValid(BackendItemType item)
	{
		return true;
	}

	protected virtual void OnItemAssigned(BackendItemType item)
	{
	}

	protected virtual void FillProperties(List<TypeBinding> bindings)
	{
	}

	/// <summary>
	/// Calls GetAnnotation and FillProperties each time, so the result reflects the current item.
	/// With no override, Entries is an empty array.
	/// </summary>
	public sealed override BrowseObjectBase Validate()
	{
		var annotation = GetAnnotation();
		ItemSet result = new ItemSet(annotation.Data, annotation.InstanceName, annotation.TypeName);
		List<TypeBinding> bindings = new List<TypeBinding>();
		FillProperties(bindings);
		result.Entries = bindings.ToArray();
		return result;
	}

	/// <summary>
	/// Stored in Context. Each member reads the owner's virtual members at call time, so overrides
	/// take effect without rebuilding the provider.
	/// </summary>
	private class BrowseObjectProvider : CommandHandlerBase
	{
		private ProjectItemNode3<_ProjectType, _IconIndexType, _TargetType, FactoryType, BackendItemType> owner;

		public BrowseObjectProvider(ProjectItemNode3<_ProjectType, _IconIndexType, _TargetType, FactoryType, BackendItemType> owner)
		{
			this.owner = owner;
		}

		public object Tag
		{
			get
			{
				return owner.Tag2;
			}
		}

		public void HandleCommand(CommandContext context, object value)
		{
			owner.SetItemProperty(context, value);
		}

		public bool? QueryCommandState(object value)
		{
			return owner.GetOptionalFlag(value);
		}
	}

	/// <summary>
	/// Base for per-node browse objects. Object returns null when there is no node, so derived
	/// property getters must handle a null item.
	/// </summary>
	public class BrowseObjectBase<FinalClass> where FinalClass : ProjectItemNode3<_ProjectType, _IconIndexType, _TargetType, FactoryType, BackendItemType>
	{
		protected readonly FinalClass _Item;

		protected BackendItemType Object
		{
			get
			{
				if (_Item == null)
					return default(BackendItemType);
				return _Item.BackendItem;
			}
		}

		protected BrowseObjectBase(FinalClass item)
		{
			_Item = item;
		}

		/// <summary>
		/// Passes this as Data, so ItemSet in Validate carries the browse object itself.
		/// </summary>
		public BrowseAnnotation Annotate(string instanceName, string typeName)
		{
			return new BrowseAnnotation(instanceName, typeName, this);
		}
	}

	public struct BrowseAnnotation
	{
		public string InstanceName;
		public string TypeName;
		public object Data;

		public BrowseAnnotation(string instanceName, string typeName, object data)
		{
			InstanceName = instanceName;
			TypeName = typeName;
			Data = data;
		}
	}
}
