/*
 * Attribute carrying a source and a target type, fixed at construction and read through two
 * readonly fields.
 */
using System;
using System.Windows;

internal class TypeMapAttribute : System.Attribute
{
	public readonly System.Type FromType;

	public readonly System.Type ToType;

	public TypeMapAttribute(System.Type fromType, System.Type toType)
	{
		this.FromType = fromType;
		this.ToType = toType;
	}
}
