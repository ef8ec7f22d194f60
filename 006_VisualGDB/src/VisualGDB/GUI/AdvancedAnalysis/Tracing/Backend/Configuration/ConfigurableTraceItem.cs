using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Configuration
{
	/// <summary>
	/// A node of the trace configuration tree for one traceable data item (a variable, a field,
	/// an array element...). It keeps how deep the item is traced (None, Shallow: the item with
	/// the children chosen one by one, Deep: the item with everything below it) and which view of
	/// the item is recorded; its children are made from the item's children when first needed.
	/// </summary>
	public class ConfigurableTraceItem : ConfigurableTraceItemBase
	{
		readonly ITraceItemConfigurator _Configurator;
		readonly ConfigurableTraceItem _Parent;
		VariableTraceMode _Mode;
		bool _IsFavorite;

		/// <summary>The traced data item.</summary>
		public readonly ITraceableDataItem Item;

		/// <summary>
		/// The position of the item among its traced siblings while a trace schema is being built.
		/// </summary>
		public int TempIndex;

		/// <summary>
		/// Set while a trace schema is built when another traced item reads its count (or another
		/// parameter) from this one.
		/// </summary>
		public bool IsReferenced { get; private set; }

		public ConfigurableTraceItem(ITraceItemConfigurator configurator, ITraceableDataItem item, ConfigurableTraceItem parent)
			: base(configurator, item.Name, item.UniqueID ?? item.Name, parent)
		{
			_Configurator = configurator;
			_Parent = parent;
			Item = item;
			Tag = item;
			// Whether the item has children is only known once they are asked for.
			ChildProvider = LoadChildren;
		}

		void LoadChildren(GridNode node)
		{
			ITraceableDataItem[] children;
			try
			{
				children = Item.LoadChildren();
			}
			catch
			{
				// An item whose children cannot be read is shown without them.
				children = null;
			}
			foreach (var child in children.EnsureNotNull())
			{
				if (child == null)
					continue;
				var childNode = new ConfigurableTraceItem(_Configurator, child, this);
				if (_Mode == VariableTraceMode.Deep)
					childNode._Mode = VariableTraceMode.Deep;
				Nodes.Add(childNode);
			}
		}

		/// <summary>The item, under the name the views use for it.</summary>
		public ITraceableDataItem Symbol => Item;

		/// <summary>The item's view settings: the views it offers, the selected one and its schema.</summary>
		public ITraceableDataItem ViewSettings => Item;

		/// <summary>The children made so far, loading them first if they are not there yet.</summary>
		public IEnumerable<ConfigurableTraceItem> Children => MaterializeChildren().OfType<ConfigurableTraceItem>();

		public VariableTraceMode Mode => _Mode;

		/// <summary>
		/// Traced (true), not traced (false), or, for an item traced shallowly, null while some of
		/// its children are not traced. An item below a deeply traced one is always traced.
		/// Setting true traces the item deeply, false not at all, and null shallowly.
		/// </summary>
		public override bool? ShouldTrace
		{
			get
			{
				if (_Parent != null && _Parent.IsTracedDeeply)
					return true;
				switch (_Mode)
				{
					case VariableTraceMode.Deep:
						return true;
					case VariableTraceMode.None:
						return false;
					default:
						// Only children that were made can have been chosen; an item whose
						// children were never listed counts as fully traced.
						if (ChildProvider != null)
							return true;
						var children = Nodes.OfType<ConfigurableTraceItem>().ToArray();
						if (children.Length == 0 || children.All(c => c.ShouldTrace == true))
							return true;
						return null;
				}
			}
			set
			{
				SetTraceMode(value == true ? VariableTraceMode.Deep : value == false ? VariableTraceMode.None : VariableTraceMode.Shallow);
			}
		}

		bool IsTracedDeeply => _Mode == VariableTraceMode.Deep || (_Parent != null && _Parent.IsTracedDeeply);

		/// <summary>
		/// Sets how deep the item is traced. Deep and None apply to the children made so far as
		/// well; Shallow leaves the children as they are.
		/// </summary>
		public void SetTraceMode(VariableTraceMode mode)
		{
			if (_Mode == mode)
				return;
			_Mode = mode;
			if (mode != VariableTraceMode.Shallow && ChildProvider == null)
			{
				foreach (var child in Nodes.OfType<ConfigurableTraceItem>())
					child.SetTraceModeFromParent(mode);
			}
			OnTraceStateChanged();
			(_Configurator as TraceItemConfigurator)?.NotifyChanged(TraceItemConfigurator.NotifyMode.Immediate);
		}

		void SetTraceModeFromParent(VariableTraceMode mode)
		{
			if (_Mode == mode)
				return;
			_Mode = mode;
			if (ChildProvider == null)
				foreach (var child in Nodes.OfType<ConfigurableTraceItem>())
					child.SetTraceModeFromParent(mode);
			OnTraceStateChanged();
		}

		void OnTraceStateChanged()
		{
			OnPropertyChanged(nameof(ShouldTrace));
			OnPropertyChanged(nameof(Mode));
			// A parent traced shallowly shows whether all of its children are now traced.
			for (var p = _Parent; p != null; p = p._Parent)
				p.OnPropertyChanged(nameof(ShouldTrace));
		}

		/// <summary>
		/// Another item reads a parameter (such as an element count) from this one, so it must be
		/// recorded: an untraced item is traced shallowly, and the change is reported as one the
		/// user did not make directly.
		/// </summary>
		public void MarkAsReferenced()
		{
			IsReferenced = true;
			if (ShouldTrace == false)
			{
				_Mode = VariableTraceMode.Shallow;
				OnTraceStateChanged();
				(_Configurator as TraceItemConfigurator)?.NotifyChanged(TraceItemConfigurator.NotifyMode.Deferred);
			}
		}

		/// <summary>
		/// The saved form of the item's configuration (for a top-level item): its ID, trace mode,
		/// selected view and that view's references. Setting it restores them; a view ID the item
		/// does not offer leaves the selected view unchanged.
		/// </summary>
		public TraceSettings Settings
		{
			get
			{
				if (Item.UniqueID == null)
					return null;
				return new TraceSettings
				{
					ID = Item.UniqueID,
					Mode = _Mode,
					ViewID = SelectedView?.ID,
					References = (SelectedView as ITraceableDataItemViewWithReferences)?.References,
				};
			}
			set
			{
				if (value == null)
					return;
				SetTraceMode(value.Mode);
				var view = value.ViewID == null ? null : Views?.FirstOrDefault(v => v.ID == value.ViewID);
				if (view != null)
				{
					SelectedView = view;
					if (view is ITraceableDataItemViewWithReferences withReferences && value.References != null)
						withReferences.References = value.References;
				}
			}
		}

		public override bool CanEditReferences => SelectedView is ITraceableDataItemViewWithReferences;

		public override string SizeText => Item.Size.Value > 0 ? FormatSize(Item.Size.Value) : "";

		public override string ReasonIfUntraceable => Item.ReasonIfUntraceable;

		public override string TypeName => Item.TypeName;

		/// <summary>An item that cannot be traced has no check box of its own.</summary>
		public override bool CanCheckDirectly => string.IsNullOrEmpty(Item.ReasonIfUntraceable);

		public override bool IsFavorite
		{
			get => _IsFavorite;
			set
			{
				if (_IsFavorite == value)
					return;
				_IsFavorite = value;
				OnPropertyChanged(nameof(IsFavorite));
				(_Configurator as TraceItemConfigurator)?.NotifyChanged(TraceItemConfigurator.NotifyMode.Silent);
			}
		}

		/// <summary>
		/// Filters may expand the item to search its children only when they are cheap to list:
		/// items whose children are already made, or that are small.
		/// </summary>
		public override bool CanAutoExpand => ChildProvider == null || (Item.Size.Value > 0 && Item.Size.Value <= 4096);

		public override ITraceableDataItemView[] Views => Item.Views;

		public override ITraceableDataItemView SelectedView
		{
			get => Item.SelectedView;
			set
			{
				if (ReferenceEquals(Item.SelectedView, value))
					return;
				Item.SelectedView = value;
				OnPropertyChanged(nameof(SelectedView));
				OnPropertyChanged(nameof(CanEditReferences));
				(_Configurator as TraceItemConfigurator)?.NotifyChanged(TraceItemConfigurator.NotifyMode.Immediate);
			}
		}

		public override void OnDataReferencesUpdated()
		{
			OnPropertyChanged(nameof(SelectedView));
			(_Configurator as TraceItemConfigurator)?.NotifyChanged(TraceItemConfigurator.NotifyMode.Immediate);
		}
	}
}
