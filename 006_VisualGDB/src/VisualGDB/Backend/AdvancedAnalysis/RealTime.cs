/*
 * Defines the realtime watch model: requests, time ranges, watch items that wrap a data provider,
 * and saved presets with their preferences. RealTimeWatchItem ties a request to its
 * IRealtimeDataProvider and keeps the provider's paused flag in step with the request. It also
 * passes on changes of the selected data source as TimedDataSourceChanged.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Serialization;
using VelmeNex.WPF.Basics;
using VisualGDB.Backend.AdvancedAnalysis;
using VisualGDB.Utils;
using VisualGDB.Interfaces;

namespace VisualGDB.Backend.AdvancedAnalysis
{
	public class AdvancedWatchRequest
	{
		public virtual string Text { get;}
		
		public AdvancedWatchRequest(string text=null)
		{ Text = text; }

		public override string ToString() => Text;
	}

	public class RealtimeDataSourceType
	{
		public string Name { get; set; }
	}

	
	public struct TimeBounds
	{
		public readonly ulong Minimum, Maximum;
		
		public static readonly TimeBounds MaxRange=new TimeBounds(0, ulong.MaxValue);

		/// <summary>
		/// Valid only when Maximum is strictly greater than Minimum, so (0,0) and (5,5) are
		/// invalid.
		/// </summary>
		public bool IsValid => Maximum > Minimum;

		public ulong Length => Maximum - Minimum;

		public TimeBounds(ulong minimum, ulong maximum)
		{
			Minimum = minimum;
			Maximum = maximum;
		}

		/// <summary>
		/// Invalid ranges are skipped: (0,0) with (10,20) gives (10,20). Two valid ranges give
		/// their hull, so (10,20) with (30,40) gives (10,40), gap included. If both are invalid,
		/// the argument is returned.
		/// </summary>
		public TimeBounds Union(TimeBounds bounds)
		{
			if(!IsValid)
				return bounds;
			else if(!bounds.IsValid)
				return this;
			else return new TimeBounds(Math.Min(Minimum, bounds.Minimum), Math.Max(Maximum, bounds.Maximum));
		}

		public override string ToString() => $"{Minimum} .. {Maximum}";
	}

	
	public class RealTimeWatchItem :  NotifyPropertyChangedImpl, IAdvancedWatchItem, IDisposable, IAdvancedWatchItemWithTimedData
	{
		public DynamicRealTimeWatchPreset RelatedDynamicPreset=null;

		static NameDemangler Demangler = NameDemangler.Create();

		/// <summary>
		/// Text starting with _Z is demangled for display; a null result or any exception falls
		/// back to the raw text.
		/// </summary>
		public string AlternateLabelText {
			get {
				string text = Text;

				try {
					if (text?.StartsWith("_Z") == true) {
						var demangled = Demangler?.Demangle(text);

						if (demangled != null)
							return demangled;
					}
				}
				catch {
				}

				return text;
			}
		}

		public string Text => OriginalRequest.Text;
		private double _RowHeight=20;

		public double RowHeight
		{
			get => _RowHeight;
			set
			{
				_RowHeight = value;
				OnPropertyChanged(nameof(RowHeight));
			}
		}

		public readonly RealtimeWatchRequest OriginalRequest;
		
		public RealTimeWatchItem(AdvancedWatchRequest request, IRealtimeDataProvider data)
		{
			// A request of any other type is turned into a by-name request with its text. The
			// provider's paused state is set from the request before the change handler is
			// attached.
			var req = request as RealtimeWatchRequest ?? new RealtimeWatchRequest.ByName { Name = request.Text };

			OriginalRequest = req;
			Data = data;
			Data.Paused = OriginalRequest.IsPaused;
			Data.PropertyChanged += Data_PropertyChanged;
		}

        private void Data_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
			// Only SelectedDataSource changes are forwarded, since TimedDataSource reads that
			// property.
			if(e.PropertyName == nameof(IRealtimeDataProvider.SelectedDataSource))
				TimedDataSourceChanged?.Invoke(this, e);
        }

        public IRealtimeDataProvider Data { get; }

		/// <summary>
		/// Setting Paused updates both the request and the provider, so a re-created item starts
		/// with the same state.
		/// </summary>
		public bool Paused
		{
			get => OriginalRequest.IsPaused;
			set
			{
				OriginalRequest.IsPaused = value;
				Data.Paused = value;
				OnPropertyChanged(nameof(Paused));
			}
		}

		AdvancedWatchRequest IAdvancedWatchItem.Request => OriginalRequest;

		public event EventHandler TimedDataSourceChanged;
		public ITimedDataSource TimedDataSource => Data.SelectedDataSource;

		/// <summary>
		/// Items belonging to a dynamic preset cannot be edited.
		/// </summary>
		public bool IsEditable => RelatedDynamicPreset == null;

		public void Dispose()
		{
			Data?.Dispose();
		}
	}

	public class RealTimeWatchPreferences
	{
		public RealTimeWatchPreset[] Presets;
		public RealTimeWatchPreset ImplicitPreset;
		public string[] ActiveDynamicPresets;
		public bool StopOnOverflow = false;
	}

	public class RealTimeWatchPreset
	{
		public string Name { get; set; }

		/// <summary>
		/// XmlIgnore keeps these flags out of saved XML, so they are false after loading.
		/// </summary>
		[XmlIgnore]
		public bool IsUnsaved = false;
		[XmlIgnore]
		public bool IsTemporary = false;
		virtual public SavedRealTimeWatch[] Watches { get; set; }

		public override string ToString() => Name;

	}

	public class DynamicRealTimeWatchPreset : RealTimeWatchPreset, INotifyPropertyChanged
	{
		public string UniqueID;

		private bool _IsActive;
		public bool IsActive
		{
			get => _IsActive;
			set
			{
				_IsActive = value;
				OnPropertyChanged(nameof(IsActive));
			}
		}
		/// <summary>
		/// Overridden only to raise PropertyChanged when the array is replaced; changing elements
		/// inside the array raises nothing.
		/// </summary>
		public override SavedRealTimeWatch[] Watches
		{
			get { return base.Watches; }
			set { base.Watches = value; OnPropertyChanged(nameof(Watches)); }
		}

		public event PropertyChangedEventHandler PropertyChanged;
		protected virtual void OnPropertyChanged(string name)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}
	}
}
