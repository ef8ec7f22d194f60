/*
 * Fetches one page of child variables for a debugger variable object through GDB's machine
 * interface and wraps each child as a VariableObject. It first tries a cached array-slice variable
 * built from the parent's path, then a ranged `-var-list-children`, then an unranged one. Falling
 * back to the unranged form sets `execState.IsLocked`, so later calls stop sending ranges.
 * Children of a map display hint arrive as key/value pairs and are merged into single entries.
 */
using System;
using System.Collections.Generic;
using MeldeTia.Tools;
using static MiResultParser;

public partial class DebuggerSession : GdbSessionBase
{
    public List<VariableObject> GetChildren(VariableObject var, ref int expressionPosition, int count, bool simpleValues = true, int childType = 0)
    {
        var flags = "";
        if (simpleValues && Settings.Features.SimpleValuesFlagSupported)
            flags = " --simple-values";
        // Position 10 and count 20 give " 10 30", the from/to bounds appended to the command.
        var printRange = string.Format(" {0} {1}", expressionPosition, expressionPosition + count);
        if (execState.IsLocked)
            printRange = "";
        if (count < 0)
            printRange = "";
        MiRecord results = null;

        bool removeDisplayHint = false;
        // The slice path needs a non-negative count and more children than `childType`.
        if (childType > 0 && var.Info.ChildInfo.ChildCount2 > childType && count >= 0)
        {
            var pathExpression = GetPathExpression(var);
            if (pathExpression != null)
            {
                // Position 10 and count 20 give `(*((path) + 10))@20`, a 20-element view starting
                // at index 10.
                var globalExpr = string.Format("(*(({0}) + {1}))@{2}", pathExpression, expressionPosition, count);
                if (var.Children == null)
                    var.Children = new Dictionary<int, VariableObject>();
                // Slices are cached by start position, so revisiting a page reuses its variable
                // object.
                var baseVar = var.Children.GetOrDefault(expressionPosition);
                if (baseVar == null)
                {
                    string failure;
                    var.Children[expressionPosition] = baseVar = CreateVariable(globalExpr, var.Frame, var.Index, out failure, null);
                }
                if (baseVar != null)
                {
                    results = ExecuteDoneCommand("-var-list-children{0} {1}", new object[] { flags, baseVar.DisplayName });
                    // Slice children are numbered from 0, which is why their expressions are
                    // shifted below.
                    removeDisplayHint = true;
                }
            }
        }
        if (results == null)
            results = ExecuteDoneCommand("-var-list-children{0} {1}{2}", new object[] { flags, var.DisplayName, printRange });
        if (results == null)
        {
            results = ExecuteDoneCommand("-var-list-children{0} {1}", new object[] { flags, var.DisplayName });
            if (results == null)
                return null;
            execState.IsLocked = true;
        }

        // An unranged list starts at child 0, so the caller's position is rewound to match.
        if (execState.IsLocked && !removeDisplayHint)
            expressionPosition = 0;
        var list = new List<VariableObject>();

        // A missing or zero count yields an empty list, while null signals a failed command or an
        // unexpected result shape.
        if (results.Results.GetIntOrDefault("numchild", -1) <= 0)
            return list;
        var children = results.GetResult("children");
        System.Collections.IEnumerable array;
        if (children is MiList arr)
            array = arr.Items;
        else if (children is MiTuple tuple)
            array = tuple.OrderedPairs;
        else
            return null;

        bool isMap = results.GetResult("displayhint")?.AsString() == "map";
        string pendingKey = null;
        foreach (object v in array)
        {
            var variable = ((MiNamedValue)v).Value as MiTuple;
            if (variable == null)
                continue;
            var name = variable.GetValueText("name");
            var exp = variable.GetValueText("exp");
            if (removeDisplayHint)
            {
                int val;
                if (Int32.TryParse(exp, out val))
                {
                    // With position 10, slice child "3" becomes "13".
                    int idx = expressionPosition + val;
                    exp = idx.ToString();
                }
            }

            if (name == null)
                continue;
            if (exp == null)
                exp = AnonymousStructLabel;

            // In a map, the first child of each pair becomes the label "[key]" for the next child,
            // the value.
            if (isMap && pendingKey == null)
            {
                pendingKey = "[" + variable.GetValueText("value") + "]";
                continue;
            }

            var debuggedVariable1 = new VariableObject(this, name, pendingKey ?? exp, false, var.Frame, var.Index, variable);
            pendingKey = null;
            debuggedVariable1.Info.DetailValue = variable.GetValueText("type");
            debuggedVariable1.Info.ChildInfo = new ChildCount(variable);
            debuggedVariable1.Info.Name = variable.GetValueText("value");

            list.Add(debuggedVariable1);
        }

        return list;
    }
}
