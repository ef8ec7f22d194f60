using VisualGDBExtensibility.LiveWatch;

/// <summary>
/// Facts about the scalar types a live variable can be shown as: how many bytes of target memory
/// each one reads.
/// </summary>
public class ScalarVariableTypeConverter
{
	public static readonly ScalarVariableTypeConverter Instance = new ScalarVariableTypeConverter();

	/// <summary>
	/// The size of one value of the type; 0 for types with no fixed size (Invalid/None, String).
	/// </summary>
	public int GetTypeSizeInBytes(ScalarVariableType type)
	{
		switch (type)
		{
			case ScalarVariableType.UInt8:
			case ScalarVariableType.SInt8:
			case ScalarVariableType.HexInt8:
				return 1;
			case ScalarVariableType.UInt16:
			case ScalarVariableType.SInt16:
			case ScalarVariableType.HexInt16:
				return 2;
			case ScalarVariableType.UInt32:
			case ScalarVariableType.SInt32:
			case ScalarVariableType.HexInt32:
			case ScalarVariableType.Float32:
				return 4;
			case ScalarVariableType.UInt64:
			case ScalarVariableType.SInt64:
			case ScalarVariableType.HexInt64:
			case ScalarVariableType.Float64:
				return 8;
			default:
				return 0;
		}
	}
}
