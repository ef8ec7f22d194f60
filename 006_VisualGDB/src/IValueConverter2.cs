/*
 * A named converter from its supported types into one target type.
 */
using System;

public interface IValueConverter2
{
    string Name
    {
        get;
    }
    Type[] SupportedTypes
    {
        get;
    }
    Type TargetType
    {
        get;
    }
    object Convert(object value);
}
