/*
 * Turns nodes into 32-bit type masks and lets filter objects switch groups of bits on or off. In
 * global mode a node's type value is used directly as the mask; otherwise each of the node's types
 * becomes the bit 1 << value, and these bits are combined. ComputeMask gathers the bits present
 * among the nodes, NotCheckedFlags holds the enabled bits, and Matches passes a node when one of
 * its bits is enabled. SetCurrentKey swaps the enabled bits per context and clears the gathered
 * bits, so ComputeMask has to run again after it.
 */
using System;
using System.Collections.Generic;
using MeldeTia.Tools;
using GalleRio.IntelliSense;
using VisualGDB;

class TypeFilterSet<NodeType, NodeTypeEnum>
{
	readonly Func<NodeType, NodeTypeEnum> GlobalNodeTypeProvider;
	readonly Func<NodeType, NodeTypeEnum[]> InheritenceBasedNodeTypeProvider;

	class TypeFilter : VelmeNex.WPF.Basics.NotifyPropertyChangedImpl, ISimpleTypeBasedFilter
	{
		public readonly uint typeMask;
		bool _LastIsVisible;
		bool _LastIsEnabled;
		TypeFilterSet<NodeType, NodeTypeEnum> _TypeBasedFilter;

		/// <summary>
		/// Visible when any of this filter's bits occurs among the computed nodes; enabled when any
		/// of its bits is still enabled.
		/// </summary>
		bool ExecuteCheckIsVisible() => (_TypeBasedFilter.RawFlags & typeMask) != 0;
		bool ExecuteCheckIsEnabled() => (_TypeBasedFilter.NotCheckedFlags & typeMask) != 0;

		/// <summary>
		/// The getters cache their results so that RefreshState raises PropertyChanged only when a
		/// value has changed.
		/// </summary>
		public bool IsVisible => _LastIsVisible = ExecuteCheckIsVisible();
		public TypeFilter(TypeFilterSet<NodeType, NodeTypeEnum> filter, uint flags)
		{
			_TypeBasedFilter = filter;
			typeMask = flags;
		}

		public bool IsEnabled
		{
			get
			{
				return _LastIsEnabled = ExecuteCheckIsEnabled();
			}

			set
			{
				// Enabling sets all of this filter's bits, and disabling clears all of them,
				// including bits shared with another multi-filter.
				if (value)
					_TypeBasedFilter.NotCheckedFlags |= typeMask;
				else
					_TypeBasedFilter.NotCheckedFlags &= ~typeMask;
				OnPropertyChanged(nameof(IsEnabled));
				_TypeBasedFilter.NotifyVisibilityChanged();
			}
		}

		public void RefreshState()
		{
			if (ExecuteCheckIsEnabled() != _LastIsEnabled)
				OnPropertyChanged(nameof(IsEnabled));
			if (ExecuteCheckIsVisible() != _LastIsVisible)
				OnPropertyChanged(nameof(IsVisible));
		}
	}

	public event EventHandler FilterChanged;
	UInt32 RawFlags;

	public TypeFilterSet(Func<NodeType, NodeTypeEnum> globalNodeTypeProvider)
	{
		GlobalNodeTypeProvider = globalNodeTypeProvider;
	}

	public TypeFilterSet(Func<NodeType, NodeTypeEnum[]> inheritenceBasedNodeTypeProvider)
	{
		InheritenceBasedNodeTypeProvider = inheritenceBasedNodeTypeProvider;
	}

	List<TypeFilter> _Filters = new List<TypeFilter>();
	bool GlobalMode => GlobalNodeTypeProvider != null;

	uint ExecuteCalculateFlags(NodeTypeEnum type)
	{
		// A type value of 6 stays mask 6 in global mode, but becomes 1 << 6 = 64 otherwise.
		uint flags = Convert.ToUInt32(type);
		if (!GlobalMode)
			flags = 1U << (int)flags;
		return flags;
	}

	uint ExecuteCalculateFlags(NodeType n)
	{
		if (GlobalMode)
			return ExecuteCalculateFlags(GlobalNodeTypeProvider(n));
		else
		{
			uint newFlags = 0;

			foreach (var v in InheritenceBasedNodeTypeProvider(n).EnsureNotNull())
				newFlags |= ExecuteCalculateFlags(v);
			return newFlags;
		}
	}

	void NotifyVisibilityChanged()
	{
		FilterChanged?.Invoke(this, EventArgs.Empty);
	}

	public ISimpleTypeBasedFilter CreateFilter(NodeTypeEnum type)
	{
		var res = new TypeFilter(this, ExecuteCalculateFlags(type));
		_Filters.Add(res);
		return res;
	}

	public ISimpleTypeBasedFilter CreateMultiFilter(params NodeTypeEnum[] types)
	{
		if (GlobalMode)
			throw new Exception("This version of CreateFilter only works when NodeTypeEnum needs shifting");

		uint flags = 0;
		foreach (var type in types)
			flags |= ExecuteCalculateFlags(type);

		var res = new TypeFilter(this, flags);
		_Filters.Add(res);
		return res;
	}

	public bool IsFiltering => RawFlags != 0;

	/// <summary>
	/// For example, gathered bits 0b101 with enabled bits 0b010 means every present type is
	/// switched off.
	/// </summary>
	public bool IsFilteredOut => IsFiltering && (RawFlags & NotCheckedFlags) == 0;
	public void EnableAll()
	{
		foreach (var v in _Filters)
			v.IsEnabled = true;
		NotifyVisibilityChanged();
	}

	UInt32 NotCheckedFlags = 0xFFFFFFFF;
	object _CurrentContext;

	public void SetCurrentKey(object currentContext = null)
	{
		// Saves the outgoing context's enabled bits; a null or unseen context starts with every
		// bit enabled.
		if (_CurrentContext != null)
			_ContextSpecificNotCheckedFlags[_CurrentContext] = NotCheckedFlags;

		_CurrentContext = currentContext;
		
		if (currentContext == null || !_ContextSpecificNotCheckedFlags.TryGetValue(currentContext, out NotCheckedFlags))
			NotCheckedFlags = 0xFFFFFFFF;

		RawFlags = 0;

		foreach (var f in _Filters)
			f.RefreshState();
	}
	Dictionary<object, uint> _ContextSpecificNotCheckedFlags = new Dictionary<object, uint>();

	public void ComputeMask(IEnumerable<NodeType> nodes)
	{
		// Bits accumulate across calls until the next SetCurrentKey clears them.
		foreach (var n in nodes)
			RawFlags |= ExecuteCalculateFlags(n);

		foreach (var f in _Filters)
			f.RefreshState();
	}

	public bool Matches(NodeType n)
	{
		// With no gathered bits, because nothing has been computed yet or no node produced any,
		// every node matches.
		if (RawFlags == 0)
			return true;

		var newFlags = ExecuteCalculateFlags(n);

		return ((newFlags & NotCheckedFlags) != 0);
	}
}
