/*
 * Implements a COM property page that embeds the host's own property grid and shows the selected
 * objects through PropertyDescriptorProvider wrappers. The host calls SetPageSite and SetObjects,
 * which takes the service provider and this page's objects from IPropertyPagesProvider and wraps
 * each one. Activate then creates the grid lazily, places it in the host window and pushes the
 * wrappers as the grid's selection. Grid edits go to wrapper descriptors; with delayed commits
 * they are cached and mark the page dirty, and Apply opens commit scopes and flushes them.
 * PropertyDescriptorProvider exposes either resource-defined typed values, through
 * PropertyEditorFactory editors, or the object's reflected properties.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Designer.Interfaces;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Reflection;
using MeldeTia.Tools;

#pragma warning disable 108
[ComVisible(true)]
public class NamedCategoryPageBase : Microsoft.VisualStudio.OLE.Interop.IPropertyPage, IVsPropertyPage
{
	IPropertyPageSite _Site;
	private readonly string _Title;
	public readonly string PageCategory;

	Microsoft.VisualStudio.OLE.Interop.IServiceProvider _OleServiceProvider;
	
	IVSMDPropertyGrid _Grid;
	System.Windows.Forms.Control _GridControl;

	PropertyDescriptorProvider[] _ManagedObjects;
	bool _IsDirty;
	/// <summary>
	/// The setter reports only real transitions to the site, so repeated edits do not raise
	/// repeated status changes.
	/// </summary>
	bool IsDirty
	{
		get
		{
			return _IsDirty;
		}
		set
		{
			if (_IsDirty == value)
				return;
			_IsDirty = value;
			_Site?.OnStatusChange(_IsDirty ? (uint)PropPageStatus.Dirty : 0u);
		}
	}

	/// <summary>
	/// These message ranges bound what TranslateAccelerator forwards: keyboard messages, and mouse
	/// messages up to the wheel message.
	/// </summary>
	private const int WM_KEYFIRST = 0x100;
	private const int WM_KEYLAST = 0x108;
	private const int WM_MOUSEFIRST = 0x200;
	private const int WM_MOUSEWHEEL = 0x20A;

	public NamedCategoryPageBase(string title, string category = null)
	{
		_Title = title;
		PageCategory = category;
	}

	public void SetPageSite(IPropertyPageSite pSite)
	{
		_Site = pSite;
	}

	/// <summary>
	/// Does nothing until SetObjects has supplied a service provider. The grid is created once and
	/// reused on later activations until Deactivate disposes it.
	/// </summary>
	public void Activate(IntPtr parent, RECT[] pRect, int bModal)
	{
		if (_OleServiceProvider == null)
			return;
		RECT r = pRect[0];
		if (_Grid == null)
		{
			var browser = new Microsoft.VisualStudio.Shell.ServiceProvider(_OleServiceProvider).GetService(typeof(IVSMDPropertyBrowser)) as IVSMDPropertyBrowser;
			_Grid = browser.CreatePropertyGrid();
			_GridControl = System.Windows.Forms.Control.FromHandle(_Grid.Handle);
			if (_GridControl == null)
				throw new Exception("Failed to get a WinFOrms control from a control handle returned by IVSMDPropertyBrowser");
		}
		_GridControl.Parent = System.Windows.Forms.Control.FromHandle(parent);
		_GridControl.Size = new Size(r.right - r.left, r.bottom - r.top);
		_GridControl.Location = new Point(r.left, r.top);
		_GridControl.Visible = true;
		_Grid.SetOption(_PROPERTYGRIDOPTION.PGOPT_TOOLBAR, false);
		_Grid.GridSort = _PROPERTYGRIDSORT.PGSORT_ALPHABETICAL | _PROPERTYGRIDSORT.PGSORT_CATEGORIZED;
		SetParent(_Grid.Handle, parent);
		RefreshGrid();
	}

	protected void RefreshGrid()
	{
		if (_ManagedObjects == null)
			return;
		if (_Grid == null)
			return;
		// Each GetIUnknownForObject adds a COM reference, and the finally block releases these
		// after the grid has been given the selection.
		var objects = _ManagedObjects.Select(m => Marshal.GetIUnknownForObject(m)).ToArray();

		var byteBuffer = Marshal.AllocCoTaskMem((Marshal.SizeOf(typeof(IntPtr)) * objects.Length));
		try
		{
			// The BeforeLoad hook runs on every refresh, before the grid reads any values.
			foreach (var obj in _ManagedObjects)
				obj.NotifyBeforeLoad();

			Marshal.Copy(objects, 0, byteBuffer, objects.Length);
			_Grid.SetSelectedObjects(objects.Length, objects);
			_Grid.Refresh();
		}
		finally
		{
			if (byteBuffer != IntPtr.Zero)
				Marshal.FreeCoTaskMem(byteBuffer);
			foreach (var o in objects)
				Marshal.Release(o);
		}
	}
	/// <summary>
	/// Clearing both references makes the next Activate build a fresh grid.
	/// </summary>
	public void Deactivate()
	{
		if (_Grid != null)
		{
			_Grid.Dispose();
			_Grid = null;
			_GridControl = null;
		}
	}

	public void GetPageInfo(PROPPAGEINFO[] pPageInfo)
	{
		pPageInfo[0] = new PROPPAGEINFO()
		{
			pszTitle = _Title,
			SIZE = new SIZE() { cx = 550, cy = 300 },
		};
	}

	public void SetObjects(uint objects, object[] ppunk)
	{
		// The first IPropertyPagesProvider supplies the service provider. A non-null array without
		// one throws, while a null array is allowed and clears the selection.
		_OleServiceProvider = ppunk?.OfType<IPropertyPagesProvider>().FirstOrDefault()?.ServiceProvider;
		if(_OleServiceProvider == null)
		{
			if (ppunk != null)
				throw new Exception("Object editable with ManagedPropertyPage should implement IManagedBrowseObjectHost");
		}


		if (ppunk == null)
			_ManagedObjects = null;
		else
		{
			var t = this.GetType();
			// Passing the page's runtime type lets each derived page class fetch its own object
			// from each provider. Providers that return null are skipped.
			_ManagedObjects = ppunk.OfType<IPropertyPagesProvider>().Select(o => o.GetPageByType(t)).Where(m => m != null).Select(CreateDescriptorProvider).ToArray();
		}
		// New wrappers hold no pending edits, so the page starts clean.
		IsDirty = false;
		RefreshGrid();
	}

	private PropertyDescriptorProvider CreateDescriptorProvider(object o)
	{
		// Delayed commit is on, so grid edits stay cached in the descriptors until Apply.
		return new PropertyDescriptorProvider(new ObjectMetadata {ObjectType = o}, true, OnPropertyValueChanged);
	}

	void OnPropertyValueChanged(object sender, PropertyDescriptorProvider.ChangeEventArgs ea)
	{
		IsDirty = true;
	}

	public void Show(uint CMDSHOW)
	{
		// This relies on Activate having already created the control.
		_GridControl.Visible = true;
	}

	public void Move(RECT[] prect)
	{
		RECT r = prect[0];
		if (_GridControl != null)
		{
			_GridControl.Size = new Size(r.right - r.left, r.bottom - r.top);
			_GridControl.Location = new Point(r.left, r.top);
		}
	}

	public int IsPageDirty()
	{
		if (IsDirty)
			return VSConstants.S_OK;
		return VSConstants.S_FALSE;
	}

	public int Apply()
	{
		if (_ManagedObjects != null)
		{
			// Commit scopes from all wrappers are opened before any value is flushed and are
			// disposed together after the last one.
			using (new CompoundDisposableObject(_ManagedObjects.Select(o => o.BeginCommit())))
			{
				foreach (var o in _ManagedObjects)
					o.CommitPending();
			}
		}
		IsDirty = false;
		return VSConstants.S_OK;
	}

	public void Help(string pszHelpDir)
	{
	}

	public int TranslateAccelerator(MSG[] pMsg)
	{
		if (pMsg == null)
		{
			throw new ArgumentNullException("arrMsg");
		}
		MSG msg = pMsg[0];
		// Messages outside the keyboard and mouse ranges return S_FALSE so the host handles them.
		// The rest go to IsDialogMessage for dialog-style navigation in the grid.
		if (((msg.message < WM_KEYFIRST) || (msg.message > WM_KEYLAST)) && ((msg.message < WM_MOUSEFIRST) || (msg.message > WM_MOUSEWHEEL)))
		{
			return VSConstants.S_FALSE;
		}
		return IsDialogMessageA(_GridControl.Handle, ref msg) ? VSConstants.S_OK : VSConstants.S_FALSE;
	}

	public int CategoryTitle(uint cat, out string catName)
	{
		// Only category 0 has a name. Any other index, or a null PageCategory, returns S_FALSE.
		if (cat == 0)
			catName = PageCategory;
		else
			catName = null;
		return catName != null ? VSConstants.S_OK : VSConstants.S_FALSE;
	}

	[DllImport("user32.dll", EntryPoint = "SetParent", ExactSpelling = true, CharSet = CharSet.Auto)]
	public static extern IntPtr SetParent(IntPtr hWnd, IntPtr hWndParent);

	[DllImport("User32", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
	public static extern bool IsDialogMessageA(IntPtr hWndDlg, ref MSG lpMsg);
}


public partial class PropertyDescriptorProvider : ICustomTypeDescriptor
{
	/// <summary>
	/// A fresh instance made from the parameterless constructor of the original object's type, or
	/// null if there is none. It is passed to each PropertyEntry together with the original.
	/// </summary>
	object _MutableObject;
	readonly object _OriginalObject;

	protected readonly ObjectMetadata descriptor;
	private WrappedPropertyDescriptor[] _ManagedProperties;
	
	bool _DelayedPropertyCommits;
	public event EventHandler<ChangeEventArgs> ValueChanged;

	public PropertyDescriptorProvider(ObjectMetadata meta)
	{
		descriptor = meta;
		_OriginalObject = meta.ObjectType;
		_MutableObject = _OriginalObject.GetType().GetConstructor(new Type[0])?.Invoke(new object[0]);
	}

	public PropertyDescriptorProvider(ObjectMetadata meta, bool delayedPropertyCommit, EventHandler<ChangeEventArgs> handler) :
		this(meta)
	{
		_DelayedPropertyCommits = delayedPropertyCommit;
		if (handler != null)
			ValueChanged += handler;
	}

	public void NotifyBeforeLoad()
	{
		(_OriginalObject as IBeforeLoadHook)?.BeforeLoad();
	}

	public class ChangeEventArgs : EventArgs
	{
	}

	void OnPropertyChanged(WrappedPropertyDescriptor owner, object arg2, object newValue)
	{
		// Raised on every SetValue, whether the value was written or only cached, which is how the
		// page learns it is dirty.
		ValueChanged?.Invoke(this, new ChangeEventArgs());
	}

	#region ICustomTypeDescriptor members

	private AttributeCollection EmptyAttributeCollection = AttributeCollection.Empty;

	public AttributeCollection GetAttributes()
	{
		return EmptyAttributeCollection;
	}
	public string GetClassName()
	{
		return descriptor.ClassName;
	}
	public string GetComponentName()
	{
		return descriptor.ComponentName;
	}
	public TypeConverter GetConverter()
	{
		return null;
	}
	public EventDescriptor GetDefaultEvent()
	{
		return null;
	}
	public PropertyDescriptor GetDefaultProperty()
	{
		return null;
	}
	public object GetEditor(Type editorBaseType)
	{
		return null;
	}
	public EventDescriptorCollection GetEvents()
	{
		return EventDescriptorCollection.Empty;
	}
	public EventDescriptorCollection GetEvents(Attribute[] attributes)
	{
		return EventDescriptorCollection.Empty;
	}
	/// <summary>
	/// Descriptors are built once and cached, and this matters because they hold pending values
	/// until CommitPending. An ITypedValueByResource object yields its typed values. Any other
	/// object yields every public property of its type, and null entries are dropped in both cases.
	/// </summary>
	public PropertyDescriptorCollection GetProperties()
	{
		if (_ManagedProperties == null)
		{
			if (_OriginalObject is ITypedValueByResource r)
			{
				_ManagedProperties = r.GetValues().EnsureNotNull().Select(p => ObjectPropertyDescriptor.CreateDescriptor(this, p, r)).WhereNotNullArray();
			}
			else
			{
				_ManagedProperties =
					(from meta in _OriginalObject.GetType().GetProperties() select MakeProperty(meta)).WhereNotNullArray
						();
			}
		}

		return new PropertyDescriptorCollection(_ManagedProperties);
	}
	public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
	{
		return GetProperties();
	}

	public object GetPropertyOwner(PropertyDescriptor pd)
	{
		// The wrapper itself is the component the grid passes to the descriptors.
		return this;
	}

	public IDisposable BeginCommit()
	{
		return (_OriginalObject as ICommitScopeProvider)?.CreateCommitScope();
	}

	public void CommitPending()
	{
		// If the grid never asked for properties, there is nothing pending.
		if (_ManagedProperties == null)
			return;

		foreach (var p in _ManagedProperties)
			p.FlushPending();
	}

	private WrappedPropertyDescriptor MakeProperty(PropertyInfo prop)
	{
		return PropertyEntry.CreatePropertyEntry(this, prop, _OriginalObject, _MutableObject);
	}

	#endregion

	/// <summary>
	/// Adapts a ValueProperty to the grid's TypeConverter drop-down. Each GetStandardValues call
	/// rebuilds the lookup, keyed by ToString, so FindItem can map chosen text such as
	/// "&lt;Edit...&gt;" back to its SuggestedValue. The lookup stays null until that first call,
	/// or when no entry is a SuggestedValue.
	/// </summary>
	private class ValueListConverter : TypeConverter
	{
		private ValueProperty _Manager;
		private Dictionary<string, SuggestedValue> _SuggestionsLookup;


		public ValueListConverter(ValueProperty mgr)
		{
			_Manager = mgr;
		}

		public override object CreateInstance(ITypeDescriptorContext context, IDictionary propertyValues)
		{
			return base.CreateInstance(context, propertyValues);
		}


		public SuggestedValue FindItem(string key)
		{
			return _SuggestionsLookup?.GetOrDefault(key);
		}

		public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
		{
			if (_Manager.SuggestedValues == null)
				return base.GetStandardValues(context);

			_SuggestionsLookup = null;

			var suggestions = _Manager.SuggestedValues;
			foreach (SuggestedValue item in suggestions.OfType<SuggestedValue>())
			{
				if (_SuggestionsLookup == null)
					_SuggestionsLookup = new Dictionary<string, SuggestedValue>();

				_SuggestionsLookup[item.ToString()] = item;
			}

			return new StandardValuesCollection(suggestions);
		}

		public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
		{
			// The list is exclusive only when the editor disallows custom values.
			return !_Manager.SupportsCustomValues;
		}

		public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
		{
			return _Manager.SuggestedValues != null;
		}

		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			if (sourceType == typeof(string))
				return true;
			return base.CanConvertFrom(context, sourceType);
		}

		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
		{
			return base.CanConvertTo(context, destinationType);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			// Incoming values pass through unchanged, and the ValueProperty interprets them.
			return value;
		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			if (destinationType == typeof(string))
				return value?.ToString() ?? "";
			return base.ConvertTo(context, culture, value, destinationType);
		}

		public override bool IsValid(ITypeDescriptorContext context, object value)
		{
			return base.IsValid(context, value);
		}
	}
	
	/// <summary>
	/// Wraps a property so that edits can be held back. While an edit is pending, GetValue returns
	/// the cached value so the grid shows the unapplied edit.
	/// </summary>
	private abstract class WrappedPropertyDescriptor : PropertyDescriptor
	{
		protected readonly PropertyDescriptorProvider owner;
		protected readonly object source;
		private object _CachedValue;
		private bool _Dirty;


		protected abstract object GetRawValue();
		protected abstract void SetRawValue(object value);

		public abstract override bool IsReadOnly { get; }
		public abstract override Type PropertyType { get; }
		protected abstract bool IsEmptyValue(object newValue);

		protected WrappedPropertyDescriptor(PropertyDescriptorProvider owner, object source, string name, Attribute[] attributes)
			: base(name, attributes)
		{
			this.owner = owner;
			this.source = source;
		}

		/// <summary>
		/// Resetting is not offered, and ResetValue below does nothing.
		/// </summary>
		public override bool CanResetValue(object component)
		{
			return false;
		}

		public override Type ComponentType => source.GetType();


		public override object GetValue(object component)
		{
			try
			{
				if (_Dirty)
					return _CachedValue;
				return GetRawValue();
			}
			catch (Exception ex)
			{
				// A failing getter is logged and shown as an empty value instead of breaking the
				// grid.
				Diagnostics2.DebugLog.Log(ex, "failed to query value for the '" + this.Name + "' property");
				return null;
			}
		}

		protected virtual bool IsForcedImmediate => false;

		public override void SetValue(object component, object value)
		{
			// A subclass that overrides IsForcedImmediate to true bypasses the delay and writes at
			// once.
			if (owner._DelayedPropertyCommits && !IsForcedImmediate)
			{
				_Dirty = true;
				_CachedValue = value;
			}
			else
				SetRawValue(value);
			owner.OnPropertyChanged(this, component, value);
		}

		public void FlushPending()
		{
			if (_Dirty)
			{
				// If SetRawValue throws, _Dirty stays true and the value remains pending.
				SetRawValue(_CachedValue);
				_Dirty = false;
			}
		}

		public override void ResetValue(object component)
		{
		}
		/// <summary>
		/// Any value that is not empty counts as set, which the grid treats as modified from the
		/// default.
		/// </summary>
		public override bool ShouldSerializeValue(object component)
		{
			var currentValue = GetValue(component);
			return !IsEmptyValue(currentValue);
		}
	}

	private abstract class ObjectPropertyDescriptor : WrappedPropertyDescriptor
	{
		private readonly TypedValues.IValueSource _ValueSource;

		public ObjectPropertyDescriptor(PropertyDescriptorProvider owner, object source, string name, Attribute[] attributes, TypedValues.IValueSource valueSource)
			: base(owner, source, name, attributes)
		{
			_ValueSource = valueSource;
		}

		public override bool IsReadOnly => false;

		public override Type PropertyType => typeof(string);

		/// <summary>
		/// Builds a string descriptor for one typed value. A missing name falls back to "Unknown
		/// Property". A zero separator is replaced with ';' on the definition itself before the
		/// editor is chosen. A failure to create the editor is logged, and null is returned, which
		/// GetProperties drops.
		/// </summary>
		internal static WrappedPropertyDescriptor CreateDescriptor(PropertyDescriptorProvider owner, TypedValues.ValueDefinition mdef, ITypedValueByResource host)
		{
			var name = mdef.FriendlyName ?? "Unknown Property";
			List<Attribute> attrs = new List<Attribute> { new DisplayNameAttribute(name),
				new DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Visible),
			};
			if (mdef.Description != null)
				attrs.Add(new DescriptionAttribute(mdef.Description));

			var keyName = StringEscaping.DecodeEscapeSequences(name, StringEscaping.EscapingMode.All);
			if (mdef.FlagsSeparator == 0)
				mdef.FlagsSeparator = ';';
			try
			{
				var editor = PropertyEditorFactory.CreateEditor(mdef);
				if (editor != null)
					return new ExpandablePropertyEntry(owner, editor, host, keyName, attrs.ToArray());
			}
			catch (Exception ex)
			{
				Diagnostics2.DebugLog.Log(ex, "failed to instantiate the '" + name + "' property");
			}
			return null;
		}
	}
}
