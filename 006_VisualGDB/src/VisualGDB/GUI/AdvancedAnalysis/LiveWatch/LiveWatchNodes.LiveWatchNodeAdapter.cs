using System.Collections.Generic;
using VisualGDBExtensibility.LiveWatch;

namespace VisualGDB.GUI.AdvancedAnalysis.LiveWatch
{
    internal static partial class LiveWatchNodes
    {
        public partial class LiveWatchNodeAdapter
        {
            /// <summary>
            /// Wraps a node of a Live Watch plugin. Top-level nodes (no parent) can be renamed to
            /// another expression; the saved preferences are applied right away.
            /// </summary>
            public LiveWatchNodeAdapter(LiveWatchNodeAdapter parent, ILiveWatchNode node, LiveWatchHost host, NodePreferences configuration, string preprocessedExpression)
                : base(host, node.Name, configuration)
            {
                ParentAdapter = parent;
                Node = node;
                _Capabilities = node.Capabilities;
                _PreprocessedExpression = preprocessedExpression;
                _RawType = node.RawType;
                IsNameEditable = parent == null;

                if (node is IScalarLiveWatchNode scalar)
                {
                    // The formatter the node starts with is the default; only another choice is saved.
                    _DefaultType = scalar.SelectedFormatter?.ID;
                    EnumValues = scalar.EnumValues;
                    if (EnumValues != null)
                    {
                        _EnumValueDict = new Dictionary<ulong, LiveWatchEnumValue>();
                        foreach (var v in EnumValues)
                            _EnumValueDict[v.Value.ToUlong()] = v;
                    }
                }

                if (node is DynamicChildGroup group)
                    group.ChildrenLoaded += Gn_ChildrenLoaded;

                ApplyImmediatePreferences();
            }
        }
    }
}
