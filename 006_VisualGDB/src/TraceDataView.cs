/*
 * Keeps a trace view's data-view state and saves it, with the session filters, to an XML
 * preferences file and loads it back.
 */
using System;
using System.IO;
using BSPEngine;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles;

public class TraceDataView : TraceViewBase
{
	private TraceDataViewState dataViewState;

	public TraceDataView()
	{
	}

	public TraceDataViewState DataViewState
	{
		get
		{
			return dataViewState;
		}
		set
		{
			dataViewState = value;
			// Only this setter raises the change notification; LoadPreferences writes the field
			// directly, so loading does not fire it.
			OnDataViewStateChanged();
		}
	}

	internal void LoadPreferences(string fileName)
	{
		TracingPreferences loadedPreferences = XmlTools.LoadObject<TracingPreferences>(fileName, new Type[0]);
		dataViewState = loadedPreferences.DataViewState;
		ImportSessionFiltersSilently(loadedPreferences);
	}

	internal void SavePreferences(string fileName)
	{
		// When filters can't be saved, nothing is written, not even the directory.
		if (base.CanSaveSessionFilters)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(fileName));
			TracingPreferences preferences = new TracingPreferences { DataViewState = dataViewState };
			ExportSessionFilters(preferences);
			XmlTools.SaveObject(preferences, fileName, new Type[0]);
		}
	}
}
