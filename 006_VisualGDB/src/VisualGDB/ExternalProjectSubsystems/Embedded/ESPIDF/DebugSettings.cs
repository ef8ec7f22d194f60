/*
 * Backs a "disable debug optimization" switch for one ESP-IDF component with that component's
 * makefile. The getter reads the makefile once and caches whether both CFLAGS and CXXFLAGS are
 * present. The setter only records the requested value. When the scope returned by
 * CreateCommitScope is disposed, EndCommit writes that value to both variables and updates the
 * cache.
 */
using BSPEngine;
using Dravidor;
using MeldeTia.Tools;
using MeldeTia.Tools.IncludeParser;
using ZalmeZa.Commands;
using System;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.Utils;
using static VisualGDB.WPF.Embedded.IDFCheckoutDatabase;
using VisualGDBExtensibility;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF
{
	partial class DebugSettings : ICommitScopeProvider
	{
		ComponentProjectItem _Item;
		/// <summary>
		/// Null means not yet read (_KnownValue) or not yet set (_RequestedValue).
		/// </summary>
		bool? _KnownValue, _RequestedValue;

		public DebugSettings(ComponentProjectItem componentProjectItem, EspIdfComponentManager editManager)
		{
			_Item = componentProjectItem;
			_EditMgr = editManager;
		}

		MakefileDocument ProvideEditableMakefile()
		{
			var origin = _EditMgr.GetComponentInfo(_Item.Component);
			// Both the getter and EndCommit go through here, so a component without a valid
			// location makes either of them throw.
			if (!origin.Location.IsValid)
				throw new Exception("Could not locate component path for " + _Item.Component.Title);
			return _EditMgr.GetMakefile(origin.Location);
		}

		[PropertyDisplay("Disable Optimization in Debug Build", "Disables all optimization in the debug build of the component. This is recommended for custom components, however may break ESP-IDF stability if set for built-in components.")]
		public bool DisableDebugOptimization
		{
			get
			{
				if (!_KnownValue.HasValue)
				{
					var mf = ProvideEditableMakefile();
					_KnownValue = mf.Get("CFLAGS") != null && mf.Get("CXXFLAGS") != null;
				}
				return _KnownValue.Value;
			}
			set
			{
				_RequestedValue = value;
			}
		}

		public IDisposable CreateCommitScope()
		{
			return new ActionDisposable(EndCommit);
		}

		void EndCommit()
		{
			if (_RequestedValue != null)
			{
				var mf = ProvideEditableMakefile();
				mf.Set("CFLAGS", _RequestedValue.Value);
				mf.Set("CXXFLAGS", _RequestedValue.Value);
				// Updating the cache keeps later reads consistent with the write without reparsing
				// the makefile.
				_KnownValue = _RequestedValue;
			}
		}
	}
}
