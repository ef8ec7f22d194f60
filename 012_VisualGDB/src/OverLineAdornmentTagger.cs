/*
 * Tags the buffer with inter-line adornments built from the AnnotationRow items of the shared
 * AnnotationCache, and creates the OverLineAdornmentManager that draws over-line controls for the
 * same view. It also exports, through MEF, the space reservation manager and adornment layer
 * definitions under the manager's layer name. Over-line providers are registered through
 * SetOverLineTracking; for providers in Default mode, each buffer edit is passed to a range
 * tracker as line and column coordinates, which the manager later uses to adjust line ranges.
 * Cache rebuilds are posted to the synchronization context captured in the constructor and raise
 * TagsChanged for the whole snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Text.Editor;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Concurrent;
using System.Threading;
using ZalmeZa;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Utilities;
using MeldeTia.Tools;

class OverLineAdornmentTagger : ITagger<InterLineAdornmentTag>
{
	public const string DisassemblyContentType="Disassembly";
	Microsoft.VisualStudio.Text.ITextBuffer _Buffer;
	ITextView _View;
	ContextTracker _ViewService;
	AnnotationCache _CodeView;
	SynchronizationContext Sync;
	/// <summary>
	/// These fields only carry export attributes; the name must equal the LayerName the manager is
	/// fetched with, and the order puts the layer after selection and before text.
	/// </summary>
	[Export(typeof(SpaceReservationManagerDefinition))]
	[Name(OverLineAdornmentManager.LayerName)]
	[Order(Before="Text",After="Selection")]
	SpaceReservationManagerDefinition _SpaceReservationManagerDefinition;
	
	[Export(typeof(AdornmentLayerDefinition))]
	[Name(OverLineAdornmentManager.LayerName)]
	AdornmentLayerDefinition _OverLineAdornmentLayerDefinition;
	readonly OverLineAdornmentManager _ElementManager;
	public string FilePath;

	/// <summary>
	/// Tries IVsTextLines first, then IPersistFileFormat; returns null otherwise, and a null
	/// FilePath makes SetOverLineTracking do nothing.
	/// </summary>
	public String  GetFilePath()
	{
		IVsTextBuffer buffer = null;
		_Buffer.Properties.TryGetProperty<IVsTextBuffer>(typeof(IVsTextBuffer), out buffer);
		IVsTextLines textLines = buffer as IVsTextLines;
		if(textLines!=null)
			return DravidorLanguageService.GetDocumentPath(textLines);
		IPersistFileFormat format=buffer as IPersistFileFormat;
		if(format!=null)
		{
			string fileName;
			uint n;
			format.GetCurFile(out fileName,out n);
			return fileName;
		}

		return null;
	}

	/// <summary>
	/// One state per provider; registering the same provider again replaces its state.
	/// </summary>
	Dictionary<IOverLineProvider,OverLineState> _SupportedModes=new Dictionary<IOverLineProvider, OverLineState>();

	public OverLineAdornmentTagger (ITextView textView, Microsoft.VisualStudio.Text.ITextBuffer buffer)
	{
		_View = textView;
		_Buffer = buffer;
		textView.Closed += OnViewClosed;
		buffer.Changed +=OnBufferChanged;

		FilePath=GetFilePath();

		// Creating a WinForms control installs a WinForms synchronization context on the current
		// thread if it has none, so Sync belongs to the thread that constructs the tagger.
		using(var ctl=new System.Windows.Forms.Control())
		{
			ctl.CreateControl();
			Sync=SynchronizationContext.Current;
		}

		if (Sync == null)
			throw new Exception ("Cannot get synchronization context of the GUI thread");

		// A disassembly buffer makes the manager look up regions by the address at the start of
		// each line.
		bool isDisassemblyView =(buffer.ContentType?.TypeName==DisassemblyContentType);

		_ViewService = ContextTracker.FromTextBuffer(textView, buffer);
		_ViewService?.Subscribe<AnnotationCache>(OnSharedViewChanged, true);

		if (textView is IWpfTextView wpfView)
		{
			ISpaceReservationManager manager = wpfView.GetSpaceReservationManager(OverLineAdornmentManager.LayerName);
			IAdornmentLayer layer = wpfView.GetAdornmentLayer(OverLineAdornmentManager.LayerName);
			// The manager exists only for WPF views where both the reservation manager and the
			// layer are found.
			if (manager != null && layer != null)
				_ElementManager = new OverLineAdornmentManager(wpfView, manager, layer, _ViewService, isDisassemblyView, this);
		}
	}

	private void OnSharedViewChanged(AnnotationCache v)
	{
		if (_CodeView!=null)
			_CodeView.Rebuilt -= OnSourceAnalysisCompleted;
		_CodeView = v;
		if (v != null)
			v.Rebuilt += OnSourceAnalysisCompleted;
		OnSourceAnalysisCompleted();
	}

	public event EventHandler<SnapshotSpanEventArgs> TagsChanged;


	public IEnumerable<ITagSpan<InterLineAdornmentTag>> GetTags(NormalizedSnapshotSpanCollection spans)
	{
		if (spans.Count == 0)
			return Enumerable.Empty<ITagSpan<InterLineAdornmentTag>>();

		var intervals=spans.Select(s=>ToSourceRange(s)).ToArray();

		ITextSnapshot currentSnapshot = _View.TextSnapshot;
		var tags = new List<ITagSpan<InterLineAdornmentTag>>();
		foreach (var item in (_CodeView?.CollectAnnotations(intervals)).EnsureNotNull().OfType<AnnotationRow>())
			try
			{
				var c = item.Location2;
				if (c.Line < currentSnapshot.LineCount)
				{
					int lineOffset =(int) currentSnapshot.GetLineFromLineNumber(c.Line).Start + c.CharOffset;
					tags.Add(new InterLineAdornmentTagSpan(new SnapshotSpan(currentSnapshot, lineOffset, 0), item));
				}
			}
			catch (Exception ex)
			{
				Diagnostics2.Diagnostics2.LogException(ex, "Failed to apply adornment list");
			}
		return tags;
	}

	public static SourceRange ToSourceRange(SnapshotSpan span)
	{
		return new SourceRange(ToSourceCoordinates(span.Start), ToSourceCoordinates(span.End));
	}

	/// <summary>
	/// The column is the offset from the line start: position 124 on a line starting at 120 gives
	/// column 4.
	/// </summary>
	public static SourceCoordinates ToSourceCoordinates(SnapshotPoint point)
	{
		return new SourceCoordinates(point.GetContainingLine().LineNumber, point.Position - point.GetContainingLine().Start.Position);
	}

	/// <summary>
	/// Returns false with default coordinates when no line is found for the position.
	/// </summary>
	private static bool GetCoordinates(ITextSnapshot snapshot, int position, out SourceCoordinates coords)
	{
		ITextSnapshotLine line = snapshot.GetLineFromPosition(position);
		if (line == null)
		{
			coords = new SourceCoordinates();
			return false;
		}
		coords = new SourceCoordinates(line.LineNumber,position - line.Start);

		return true;
	}

	/// <summary>
	/// Coordinates are converted once per change and shared by all trackers; old start and end come
	/// from the snapshot before the edit, new end from the one after. If a conversion fails, the
	/// providers left for that change are skipped.
	/// </summary>
	private void OnBufferChanged(object sender, TextContentChangedEventArgs e)
	{
		if (_SupportedModes.Count == 0)
			return;
		foreach (var change in e.Changes)
		{
			SourceCoordinates oldStart,oldEnd,newEnd;

			oldStart=new SourceCoordinates();
			oldEnd=new SourceCoordinates();
			newEnd=new SourceCoordinates();

			bool convertedIndices=false;
			foreach (var mode in _SupportedModes.Values)
			{
				if (mode.RangeTracker != null)
				{
					if (!convertedIndices)
					{
						if (!GetCoordinates(e.Before, change.OldPosition, out oldStart))
							break;
						if (!GetCoordinates(e.Before, change.OldEnd, out oldEnd))
							break;
						if (!GetCoordinates(e.After, change.NewEnd, out newEnd))
							break;
						convertedIndices = true;
					}
					mode.RangeTracker.OnLinesReplaced(oldStart,oldEnd,newEnd);
				}
			}
		}
	}

	private void OnViewClosed(object sender, EventArgs e)
	{
		_SupportedModes.Clear();
	}

	/// <summary>
	/// Supressed providers are never registered; either way, all lines are rebuilt afterwards.
	/// </summary>
	public void SetOverLineTracking(IOverLineProvider manager, bool add)
	{
		if (manager == null || FilePath == null)
			return;

		if (add)
		{
			var mode = manager.GetMode(FilePath);
			if (mode == AnnotationMode.Supressed)
				return;

			var descriptor = new OverLineState(manager, mode);
			_SupportedModes[manager] = descriptor;
			manager.OverLineAnnotationsChanged += OnModeChanged;
		}
		else
		{
			manager.OverLineAnnotationsChanged -= OnModeChanged;
			_SupportedModes.Remove(manager);
		}
		_ElementManager.RebuildAdornments();
	}

	/// <summary>
	/// Keys are copied because SetOverLineTracking removes entries during the loop.
	/// </summary>
	internal void UntrackAll()
	{
		foreach (var mode in _SupportedModes.Keys.ToArray())
			SetOverLineTracking(mode, false);
	}

	void OnModeChanged()
	{
		_ElementManager.RebuildAdornments();
	}

	/// <summary>
	/// Posted to the captured context; the whole snapshot is reported because any line's tags may
	/// have changed.
	/// </summary>
	private void OnSourceAnalysisCompleted()
	{

		Sync.Post(delegate {
			try
			{
				ITextSnapshot snapshot = _View.TextSnapshot;
				TagsChanged?.Invoke(this,new SnapshotSpanEventArgs(new SnapshotSpan(snapshot,0,snapshot.Length)));
			}
			catch (Exception ex)
			{
				Diagnostics2.Diagnostics2.LogException(ex, "Failed to report changed adornment tags");
			}
		},null);
	}

	public bool HasTrackedAnnotations => _SupportedModes.Count > 0;

	internal IEnumerable<OverLineState> TrackedStates => _SupportedModes.Values;

	/// <summary>
	/// A range tracker exists only in Default mode; in other modes RangeTracker is null and the
	/// manager uses line ranges unadjusted.
	/// </summary>
	internal class OverLineState
	{
		public readonly IOverLineProvider Source;
		public readonly AnnotationRangeTracker RangeTracker;

		public OverLineState(IOverLineProvider manager, AnnotationMode mode)
		{
			this.Source = manager;
			if (mode==AnnotationMode.Default)
				this.RangeTracker=new AnnotationRangeTracker();
		}
	}
}
