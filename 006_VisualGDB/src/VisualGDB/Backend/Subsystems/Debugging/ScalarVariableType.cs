using System;

namespace VisualGDBExtensibility.LiveWatch
{
    /// <summary>
    /// Invalid is first so a default value means unset.
    /// </summary>
    public enum ScalarVariableType
    {
        /// <summary>
        /// Default value, so an unset type is not mistaken for a real one.
        /// </summary>
        Invalid,
        UInt8,
        SInt8,
        HexInt8,
        UInt16,
        SInt16,
        HexInt16,
        UInt32,
        SInt32,
        HexInt32,
        UInt64,
        SInt64,
        HexInt64,
        Float32,
        Float64,
        /// <summary>
        /// A character array shown as text.
        /// </summary>
        String,
        /// <summary>
        /// No scalar view applies (e.g. an array of records); the same value as Invalid.
        /// </summary>
        None = Invalid
    }
}
