using System;

/// <summary>
/// A marker the IntelliSense profile builder carries on the method that runs a design-time build
/// for it; it holds no data.
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
internal class cfAttribute : Attribute
{
}
