/*
 * Maps a string key to a list of LiveWatchNodeAdapter objects, so one key can group several nodes.
 */
using System.Collections.Generic;
using static VisualGDB.GUI.AdvancedAnalysis.LiveWatch.LiveWatchNodes;
using VisualGDB.GUI.AdvancedAnalysis.GUI.LiveWatch;

internal class LiveWatchNodeLookup : Dictionary<string, List<LiveWatchNodeAdapter>> { }
