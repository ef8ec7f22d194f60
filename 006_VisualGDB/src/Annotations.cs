/*
 * Declares custom attribute classes that only carry metadata and hold no behaviour of their own.
 * Each AttributeUsage limits where its attribute may be applied. All but two are empty markers, so
 * any meaning they have comes from code that reflects on them. The two label attributes store one
 * string each and may be repeated on the same target.
 */
using System;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class ClassOrMethodMarkerAttribute : Attribute
{
}

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter)]
public sealed class PropertyOrParameterMarkerAttribute : Attribute
{
}

[AttributeUsage(AttributeTargets.Method)]
public sealed class MethodMarkerAttribute : Attribute
{
}

/// <summary>
/// Any use of this attribute raises a compiler warning that carries the message text; the class
/// itself is otherwise an empty method marker.
/// </summary>
[Obsolete("Use [ContractAnnotation('=> halt')] instead")]
[AttributeUsage(AttributeTargets.Method)]
public sealed class ObsoleteMethodMarkerAttribute : Attribute
{
}

[AttributeUsage(AttributeTargets.Parameter)]
public sealed class ParameterMarkerAttribute : Attribute
{
}

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface)]
public sealed class TypeMarkerAttribute : Attribute
{
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class ClassMarkerAttribute : Attribute
{
}

[AttributeUsage(AttributeTargets.Property)]
public sealed class PropertyMarkerAttribute : Attribute
{
}

[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
public sealed class MethodOrPropertyMarkerAttribute : Attribute
{
}

[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
public sealed class MethodOrPropertyFlagAttribute : Attribute
{
}

[AttributeUsage(AttributeTargets.Property)]
public sealed class PropertyFlagAttribute : Attribute
{
}

/// <summary>
/// AllowMultiple lets one class carry several labels, each a separate instance with its own string.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class ClassLabelAttribute : Attribute
{
    public ClassLabelAttribute(string label)
    {
        // The label is stored exactly as passed; a null argument is kept as null.
        Label = label;
    }

    /// <summary>
    /// The private setter fixes the label once the constructor has run.
    /// </summary>
    public string Label { get; private set; }
}

/// <summary>
/// Applied at assembly level, and repeatable, so an assembly can list several labels.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
public sealed class AssemblyLabelAttribute : Attribute
{
    public AssemblyLabelAttribute(string label)
    {
        Label = label;
    }

    public string Label { get; private set; }
}

[AttributeUsage(AttributeTargets.Method)]
public sealed class MethodTagAttribute : Attribute
{
}

[AttributeUsage(AttributeTargets.Property)]
public sealed class PropertyTagAttribute : Attribute
{
}

[AttributeUsage(AttributeTargets.Method)]
public sealed class MethodNoteAttribute : Attribute
{
}

[AttributeUsage(AttributeTargets.Method)]
public sealed class MethodHintAttribute : Attribute
{
}

[AttributeUsage(AttributeTargets.Parameter)]
public sealed class ParameterHintAttribute : Attribute
{
}
