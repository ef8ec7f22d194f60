using System;
using System.Collections.Generic;
using GalleRio.IntelliSense;
using VelmeNex.WPF.Basics;
using VisualGDB;
using static MeldeTia.Tools.DataExtensions;

/// <summary>
/// This class allows unified filtering of tree view nodes based on their enumerated type. Each user interface needs its own instance, thus all members are non-static.
/// </summary>
class NodeTypeFilter<NodeType,NodeTypeEnum>
{
  private readonly Func<NodeType, NodeTypeEnum> myFunc;
  private readonly Func<NodeType, NodeTypeEnum[]> myArrayFunc;

	/// <summary>
	/// This version of the constructor is used when NodeTypeEnum is a C flags style enumeration with flags 0x1,0x2,0x4...
	/// </summary>
	public NodeTypeFilter(Func<NodeType, NodeTypeEnum> func) => myFunc = func;
	/// <summary>
	/// This version of the constructor is used when NodeTypeEnum needs to be shifted (1,2,3,4...) to fit 4-byte flags enumeration (0x1,0x2,0x4...)
	/// </summary>
	public NodeTypeFilter(Func<NodeType, NodeTypeEnum[]> func)
  {
    this.myArrayFunc = func;
  }

  /// <summary>
  /// True for the single-value constructor, where values are used as-is as bit masks; the array
  /// constructor turns each value into one bit.
  /// </summary>
  bool Shifting => myFunc != null;
  private uint Shift(NodeTypeEnum type)
	{
    // Values from the array constructor become 1<<value, for example 0 and 2 give 0x1 and 0x4, or
    // 0x5 together. C# uses only the low five bits of a uint shift count, so 33 lands on the same
    // bit as 1.
    var i=Convert.ToUInt32(type);
    if (!Shifting)
      i=1U<<(int)i;
    return i;
	}

  private uint DetermineType(NodeType node)
	{
    if (Shifting)
      return Shift(myFunc(node));
    uint res = 0;
    // A null array counts as a node with no types, so Passes rejects it once any types are known.
    foreach (var t in myArrayFunc(node).EnsureNotNull())
      res |= Shift(t);
    return res;
	}

  private void NotifyFilterChanged()
  {
    Changed?.Invoke(this, EventArgs.Empty);
  }

  private List<FilterItem> Filters = new List<FilterItem>();
	/// <summary>
	/// Creates a new filter object for simple filtering of one element
	/// </summary>
	public ISimpleTypeBasedFilter CreateFilter(NodeTypeEnum type)
  {
    var r = new FilterItem(this, Shift(type));
    Filters.Add(r);
    return r;
  }

	/// <summary>
	/// Creates a new filter object for filters with multiple types enabled in OR relation. Only available when NodeTypeEnum needs shifting.
	/// </summary>
	public ISimpleTypeBasedFilter CreateFilterFromTypes(params NodeTypeEnum[] types)
	{
		// Throws for the single-value constructor, so this is usable only with the array
		// constructor.
		if (Shifting)
			throw new Exception("This version of CreateFilter only works when NodeTypeEnum needs shifting");

		uint mask = 0;

		foreach (var t in types)
			mask |= Shift(t);

		var r = new FilterItem(this, mask);
		Filters.Add(r);
		return r;
	}

	public bool HasMatches => TotalTypes != 0;
	/// <summary>
	/// Filtered out only when some types are known and none of them is enabled.
	/// </summary>
	public bool IsFilteredOut => HasMatches && (TotalTypes & ActiveTypes) == 0;
	/// <summary>
	/// Enables all the available filter types.
	/// </summary>
	public void EnableAll() { foreach (var f in Filters) f.IsEnabled = true; NotifyFilterChanged(); }

  private const uint AllBits = 0xFFFFFFFFU;

  /// <summary>
  /// Switches the filter to a new key. The active type mask of the previous key is saved and the mask previously saved for the new key is restored. The set of known node types is reset.
  /// </summary>
  public void SetKey(object instance=null)
	{
    // Save before instanceRef is replaced, or the mask would be filed under the new key.
    if (instanceRef!=null)
      savedActiveTypeMasks[instanceRef] = ActiveTypes;
    instanceRef=instance;
    // On a miss TryGetValue writes 0 into ActiveTypes, so it must be reset to AllBits here; a null
    // key is never saved on the next switch.
    if (instance == null || !savedActiveTypeMasks.TryGetValue(instance, out ActiveTypes))
      ActiveTypes = AllBits;
    TotalTypes = 0;
    foreach (var f in Filters)
      f.RaisePropertyChanges();
  }

	/// <summary>
	/// Adds the types of a batch of nodes to the set of known node types and refreshes the filter objects.
	/// </summary>
  public void Evaluate(IEnumerable<NodeType> newNodes)
	{
    foreach (var n in newNodes)
      TotalTypes |= DetermineType(n);
    foreach (var f in Filters)
      f.RaisePropertyChanges();
  }

  private uint TotalTypes, ActiveTypes=AllBits;
  private object instanceRef;
  private Dictionary<object, uint> savedActiveTypeMasks = new Dictionary<object, uint>();

  /// <summary>
  /// Allows hooking the filtering changes to update the visual tree accordingly.
  /// </summary>
  public event EventHandler Changed;
	/// <summary>
	/// Determines if the specified node matches the enabled filters. A node passes if no node types are known or if any of its types is enabled.
	/// </summary>
	public bool Passes(NodeType node)
	{
    // Until Evaluate has seen a typed node, every node passes.
    if (TotalTypes == 0)
      return true;

    var t = DetermineType(node);
    return (t & ActiveTypes) != 0;
  }

  private class FilterItem : NotifyPropertyChangedImpl, ISimpleTypeBasedFilter
  {
    public readonly uint Mask;
    private bool prevIsVisible, prevIsEnabled;
    private NodeTypeFilter<NodeType,NodeTypeEnum> parent;
    private bool IsVisible_Impl => (parent.TotalTypes & Mask) != 0;
    private bool IsEnabled_Impl => ((parent.ActiveTypes & Mask) != 0);

	/// <summary>
	/// The getter records what was last reported, so RaisePropertyChanges raises an event only when
	/// the state differs from the last value read.
	/// </summary>
	public bool IsVisible => prevIsVisible=IsVisible_Impl;

    public FilterItem(NodeTypeFilter<NodeType, NodeTypeEnum> parent, uint mask)
    {
      this.parent = parent;
      Mask = mask;
    }

    public bool IsEnabled
    {
      get => prevIsEnabled=IsEnabled_Impl;
      set
      {
        if (value)
          parent.ActiveTypes |= Mask;
        else
          parent.ActiveTypes &= ~Mask;
        // The change event fires even if the mask is unchanged.
        OnPropertyChanged(nameof(IsEnabled));
        parent.NotifyFilterChanged();
      }
    }

    public void RaisePropertyChanges()
    {
      if (IsEnabled_Impl != prevIsEnabled) OnPropertyChanged(nameof(IsEnabled));
      if (IsVisible_Impl != prevIsVisible) OnPropertyChanged(nameof(IsVisible));
    }
  }
}
