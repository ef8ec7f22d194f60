using System.Collections.Generic;

/// <summary>
/// An object whose properties are described by typed value definitions instead of by its CLR
/// properties, so the property grid shows those values.
/// </summary>
public interface ITypedValueByResource
{
	IEnumerable<TypedValues.ValueDefinition> GetValues();
}
