/*
 * Keeps over-line adornments in a WPF text view in step with annotation sources. It follows an
 * AnnotationCache from the ContextTracker and, in disassembly views, a region list from the C++
 * annotation manager; any change from either rebuilds every visible line, and layout changes
 * rebuild only the lines that changed. A rebuild clears the line's adornments on this layer and
 * re-adds what the sources and the tagger's tracked providers return. Each annotation may add an
 * overlay sized to the line's marker geometry and a control placed after the line's text. As a
 * space reservation agent, registered on first use, it moves those after-text controls right until
 * they clear reserved space.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Tagging;
using ZalmeZa;
using VisualGDB.Backend.Annotations.Public;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Utilities;

class OverLineAdornmentManager : ISpaceReservationAgent
{
	public const string LayerName="VisualKernelOverLineAdornments";
	readonly bool IsDisasemblyView;
	readonly IWpfTextView _View;
	readonly ISpaceReservationManager _Manager;
	readonly IAdornmentLayer _AdornmentLayer;
	readonly OverLineAdornmentTagger _Tagger;
	/// <summary>
	/// Guards AddAgent so the agent is registered at most once per manager.
	/// </summary>
	bool _Added;
	AnnotationCache _CodeView;
	IRegionListProvider _MethodBreakpointAnnotations;

	public event EventHandler LostFocus;
	public event EventHandler GotFocus;
	/// <summary>
	/// Only the after-text controls count here; overlays in _Elements are not checked.
	/// </summary>
	public bool IsMouseOver => FrameworkElements.FirstOrDefault(e => e.IsMouseOver) != null;
	public bool HasFocus => FrameworkElements.FirstOrDefault(e => e.IsFocused) != null;

	/// <summary>
	/// Overlay controls go here and after-text controls go in FrameworkElements; the removal
	/// callbacks take them out again, and the early return in the per-line rebuild relies on both
	/// being empty.
	/// </summary>
	readonly HashSet<UIElement> _Elements = new HashSet<UIElement>();
	readonly HashSet<FrameworkElement> FrameworkElements = new HashSet<FrameworkElement>();

	public OverLineAdornmentManager (IWpfTextView view, ISpaceReservationManager manager, IAdornmentLayer layer,ContextTracker tracker,bool IsDisasembly,OverLineAdornmentTagger tagger)
	{
		_View = view;
		_Manager = manager;
		_AdornmentLayer = layer;
		_Tagger = tagger;
		IsDisasemblyView = IsDisasembly;
		view.LayoutChanged += OnLayoutChanged;
		// A null tracker means no code-view cache is followed at all.
		tracker?.Subscribe<AnnotationCache>(OnCodeViewChanged,true);

		if (IsDisasemblyView)
		{
			// If the service chain yields nothing or another type, Current is passed as null
			// below, which clears the breakpoint source.
			AnnotationManager annotationManager = ServiceLocator.Instance.GetLanguageServiceProvider()?.GetCppLanguageService()?.CodeAnnotationManager as AnnotationManager;
			if (annotationManager != null)
				annotationManager.CurrentChanged += OnAnnotationSetChanged;
			// Called directly so the current region set is applied and the lines rebuilt at
			// construction.
			OnAnnotationSetChanged(annotationManager?.Current);
		}
	}

	void OnCodeViewChanged(AnnotationCache v)
	{
		// The old cache is unhooked before it is replaced, so only the current cache triggers
		// rebuilds.
		if(_CodeView!=null)
			_CodeView.Changed -= OnCodeViewUpdated;
		_CodeView = v;
		if(v!=null)
			v.Changed += OnCodeViewUpdated;
		OnCodeViewUpdated();
	}

	void OnAnnotationSetChanged(IRegionListProvider p)
	{
		if(_MethodBreakpointAnnotations!=null)
			_MethodBreakpointAnnotations.Changed -= OnCodeViewUpdated;
		_MethodBreakpointAnnotations=p;
		if(p!=null)
			p.Changed += OnCodeViewUpdated;
		OnCodeViewUpdated();
	}

	void OnCodeViewUpdated()
	{
		RebuildAdornments();
	}

	internal void RebuildAdornments()
	{
		// An exception on one line stops the loop for the remaining lines; it is logged, not
		// rethrown.
		using (Diagnostics2.Diagnostics2.BeginScope("Rebuild all adornments", 5))
			try
			{
				foreach (var line in _View.TextViewLines)
					RebuildAdornments(line);
			}
			catch (Exception ex)
			{
				Diagnostics2.Diagnostics2.LogException(ex, "failed to rebuild over-line adornments");
			}
	}

	private void RebuildAdornments(ITextViewLine line)
	{
		var codeView = _CodeView;
		var bAnn = _MethodBreakpointAnnotations;
		// True when none of the three sources can supply anything for any line.
		bool nothingToDisplay= ((codeView == null || !codeView.HasEditorEntries) && bAnn == null && !_Tagger.HasTrackedAnnotations);

		// Skips even the removal step when nothing was ever added, so layout passes cost little
		// with no annotations.
		if (nothingToDisplay && _Elements.Count == 0 && FrameworkElements.Count == 0)
			return;
		SnapshotSpan span = new SnapshotSpan(line.Start, line.End);

		// Clearing the line first makes a rebuild replace, not duplicate, its adornments.
		_AdornmentLayer.RemoveAdornmentsByVisualSpan(span);
		if (nothingToDisplay)
			return;

		SourceRange lineRange=OverLineAdornmentTagger.ToSourceRange(span);

		Geometry geometry = _View.TextViewLines.GetMarkerGeometry(span);
		List<OverLineAdornment> annotations=null;

		using (Diagnostics2.Diagnostics2.BeginScope("Lookup adornments for line starting at "+ line.Start.Position.ToString(), 5))
		{
			// The address is the token before the first space or tab of the trimmed line; a line
			// with no whitespace, or a token AddressParser rejects or throws on, leaves
			// ulong.MaxValue, which is still passed to GetRegions.
			if (bAnn!= null && IsDisasemblyView)
			{
				ulong addr =ulong.MaxValue;
				try
				{
					String lineText=span.Snapshot.GetText(span)?.Trim() ?? "";

					int pos=lineText.IndexOfAny(new char[]{' ','\t'});
					if (pos != -1)
					{
						var v=AddressParser.ParseAddress(lineText.Substring(0, pos));
						addr = v!=null ? (ulong)v : UInt64.MaxValue;
					}
				}
				catch
				{
				}
				annotations = bAnn.GetRegions(addr);
			}
			else
				annotations = codeView?.GetOverLineAdornments(lineRange);
		}

		if (annotations==null)
			annotations= new List<OverLineAdornment>();

		// Tracked providers add their adornments whichever source filled the list.
		AddElementsForOverlayingModes(lineRange,annotations);

		// Overlays need marker geometry; the agent is registered on the first annotation seen
		// here, even if its overlay is null.
		if (geometry != null)
			 foreach (OverLineAdornment annotation in annotations)
			{
				if (!_Added)
				{
					_Manager.AddAgent(this);
					_Added = true;
				}
				var elementObject = annotation.OverLineControl;
				if (elementObject != null)
				{
					Canvas.SetLeft(elementObject, geometry.Bounds.Left);
					Canvas.SetTop(elementObject, geometry.Bounds.Top);
					elementObject.Width = geometry.Bounds.Width;
					elementObject.Height = geometry.Bounds.Height;
					// The annotation is the tag so the removal callback can reach its
					// RemovedCallback.
					_AdornmentLayer.AddAdornment(AdornmentPositioningBehavior.OwnerControlled, span, annotation, elementObject, RemoveElementBinding);
					_Elements.Add(elementObject);
				}
			}

		foreach (OverLineAdornment annotation in annotations)
		{
			var elementObject = annotation.SourceLineControl;
			if (elementObject != null)
			{
				// Sits at the right edge of the text, one unit below its top, as tall as the text.
				Canvas.SetLeft(elementObject, line.TextRight);
				Canvas.SetTop(elementObject, line.TextTop + 1);
				elementObject.Height = line.TextHeight;
				_AdornmentLayer.AddAdornment(AdornmentPositioningBehavior.OwnerControlled, span, annotation, elementObject, RemoveFrameworkElementBinding);
				FrameworkElements.Add(elementObject);
				// These handlers are detached in RemoveFrameworkElementBinding when the editor
				// removes the control.
				elementObject.GotFocus+=OnConrolGotFocus;
				elementObject.LostFocus+=OnControlLostFocus;
			}
		}
	}

	private void AddElementsForOverlayingModes(SourceRange span, List<OverLineAdornment> annotations)
	{
		foreach(var managerItem in _Tagger.TrackedStates)
		{
			// Copies, so one tracker's adjustment does not change the range seen by the next
			// provider.
			var start=span.Start;
			var end=span.End;
			if(managerItem.RangeTracker!=null)
			{
				try
				{
					// The range tracker, fed buffer edits by the tagger, adjusts the line range;
					// if it throws, this provider is skipped for the line.
					managerItem.RangeTracker.AdvanceCoordinates(ref start,false,AnnotationRangeTracker.RangeBoundary.Start);	
					managerItem.RangeTracker.AdvanceCoordinates(ref end,false,AnnotationRangeTracker.RangeBoundary.End);	
				}
				catch
				{
					continue;
				}
			}
			var a =managerItem.Source.GetOverLineAdornmentForFirstMatchingLine(_Tagger.FilePath,start.Line,end.Line);
			if(a!=null)
				annotations.Add(a);
		}
	}

	private void OnControlLostFocus(object sender, RoutedEventArgs e)
	{
		GotFocus?.Invoke(this,e);
	}

	private void OnConrolGotFocus(object sender, RoutedEventArgs e)
	{
		LostFocus?.Invoke(this,e);
	}

	/// <summary>
	/// The provider's callback gets false for after-text controls and true for overlays.
	/// </summary>
	private void RemoveFrameworkElementBinding(object tag, UIElement element)
	{
		var annotation=tag as OverLineAdornment;
		annotation?.RemovedCallback?.Invoke(element,false);
		FrameworkElement frameworkElement=element as FrameworkElement;
		if (frameworkElement!=null)
		{
			FrameworkElements.Remove(frameworkElement);
			element.GotFocus-=OnConrolGotFocus;
			element.LostFocus-=OnControlLostFocus;
		}
	}

	private void RemoveElementBinding(object tag, UIElement element)
	{
		var annotation=tag as OverLineAdornment;
		annotation?.RemovedCallback?.Invoke(element,true);
		_Elements.Remove(element);
	}

	#region Implementation of ISpaceReservationAgent
	/// <summary>
	/// Each control's rectangle moves right one unit at a time until it overlaps neither the
	/// reserved space nor controls already placed, so a control overlapping 20 units of reserved
	/// space takes about 20 steps; the union of all final rectangles is returned as the space this
	/// agent uses.
	/// </summary>
	public Geometry PositionAndDisplay(Geometry reservedSpace)
	{
		using (Diagnostics2.Diagnostics2.BeginScope("OverLineAdornmentManager.PositionAndDisplay()", -1))
		{
			PathGeometry newGeometry = new PathGeometry();
			foreach (FrameworkElement element in FrameworkElements)
			{
				bool needReposition = false;
				RectangleGeometry rect = new RectangleGeometry(new Rect(Canvas.GetLeft(element), Canvas.GetTop(element), element.ActualWidth, element.ActualHeight));
				while (reservedSpace.FillContainsWithDetail(rect) != IntersectionDetail.Empty || newGeometry.FillContainsWithDetail(rect) != IntersectionDetail.Empty)
				{
					needReposition = true;
					rect = new RectangleGeometry(new Rect(rect.Rect.Left + 1, rect.Rect.Top, rect.Rect.Width, rect.Rect.Height));
				}
				if (needReposition)
					Canvas.SetLeft(element, rect.Rect.Left);
				newGeometry.AddGeometry(rect);
			}
			return newGeometry;
		}
	}

	/// <summary>
	/// Nothing is hidden; the controls stay on the adornment layer.
	/// </summary>
	public void Hide()
	{
	}
	#endregion

	/// <summary>
	/// Only new or reformatted lines are rebuilt; unchanged lines keep their adornments.
	/// </summary>
	private void OnLayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
	{
		foreach (ITextViewLine item in e.NewOrReformattedLines)
			RebuildAdornments(item);
	}
	
}
