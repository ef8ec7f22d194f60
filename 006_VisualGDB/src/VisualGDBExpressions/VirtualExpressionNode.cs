/*
 * A fixed, read-only expression node whose name, value and optional children are given up front
 * rather than evaluated, which suits synthetic entries in an expression tree. It reports a scalar
 * data item of size 0 with no full name for the evaluator and refuses edits.
 */
using System;

namespace VisualGDBExpressions
{
    public class VirtualExpressionNode : IExpression
    {
        public string FixedName;
        public string Type { get; set; } = "";
        public ExpressionValue FixedValue;
        public IExpressionChildProvider FixedChildren;
        public string RawStringValue;
        public VirtualExpressionNode(string name, string value, IExpressionChildProvider children = null)
        {
            FixedName = name;
            // The text is wrapped in ExpressionValue.Custom, and the Value property returns this
            // object.
            FixedValue = new ExpressionValue.Custom(value);
            FixedChildren = children;
        }

        public string ShortName { get { return FixedName; } }
        public bool HasRawStringValue { get { return RawStringValue != null; } }
        /// <summary>
        /// Ignores cachedValue and returns RawStringValue, which stays null unless set, matching
        /// HasRawStringValue.
        /// </summary>
        public string GetRawStringValue(ExpressionValue cachedValue) { return RawStringValue; }
        public bool IsArray { get { return false; } }
        public bool IsPointer { get { return false; } }
        public bool IsCharacterArray { get { return false; } }
        public int Size { get { return 0; } }
        public ExpressionValue Value { get { return FixedValue; } }
        public AccessType AccessType { get { return AccessType.Unspecified; } }
        public DataOrCode DataOrCode { get { return DataOrCode.Data; } }
        public string FullNameForEvaluator { get { return null; } }
        public string TryGetFullName()
        {
            return null;
        }

        /// <summary>
        /// Always fails with "Not supported", because a fixed node has nothing to write the value
        /// to.
        /// </summary>
        public bool TrySetValue(string value, out string error)
        {
            error = "Not supported";
            return false;
        }

        public IExpressionChildProvider Children
        {
            get
            {
                return FixedChildren;
            }
        }
    }
}
