/*
 * Provides a checked cast that throws with the actual and expected type names instead of returning
 * null, a set of integer constants, and a base class for path mapping page providers whose default
 * Accepts returns true for any provider.
 */
using System;

internal class TypedCast
{
    public const int ProjectFlagA = 1048576;
    public const int ProjectFlagB = 2097152;
    public const int ProjectFlagC = 3145728;
    public const int ProjectFlagD = 16777216;
    public const int ProjectFlagE = 33554432;
    public const int ProjectFlagF = 4194304;
    public const int ProjectFlagG = 16777216;
    public const int ProjectFlagH = 16781312;
    public const int ProjectFlagI = 16785408;
    public const int ProjectFlagJ = 5242880;
    public const int ProjectFlagK = 33554432;

    public static TType Cast<TType>(object obj) where TType : class
    {
        if (obj == null)
            throw new Exception("Unexpected null. Expected " + typeof(TType) + ".");
        // The is test is also false for null, so the null check above is what gives null its own
        // message, e.g. "Unexpected null. Expected X.".
        if (!(obj is TType))
            throw new Exception("Unexpected " + obj.GetType() + ". Expected " + typeof(TType) + ".");
        return (TType)obj;
    }

    public class PathMappingValidatorBase
    {
        public virtual bool Accepts(IPropertyPageProvider2 provider)
        {
            return true;
        }
    }
}
