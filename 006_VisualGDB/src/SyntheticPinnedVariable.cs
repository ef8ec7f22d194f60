/*
 * Builds a standalone IPinnedVariable for a scalar at a fixed memory address, with no symbol
 * behind it. CreateScalar is the way in: it hands its optional arguments to the private
 * ScalarPinnedVariable. That class fixes the size, name and expression once in its constructor,
 * and its members afterwards only return those values or empty results.
 */
using System;
using VisualGDB.GUI.AdvancedAnalysis.GUI.LiveWatch;
using VisualGDBExtensibility.LiveWatch;
using VisualGDBExtensibility;

internal class SyntheticPinnedVariable {
  private class ScalarPinnedVariable : IPinnedVariable {
    private readonly ulong Address_;
    private readonly int Size_;
    private readonly string UserFriendlyName_;
    private readonly ScalarVariableType Subtype_;
    private readonly PinnedVariableExpression Expression_;
    private readonly FileAndLine SourceLocation_;
    public ScalarPinnedVariable(ulong address, ScalarVariableType type, string userFriendlyName, string expression, string comment) {
      Address_ = address;
      Subtype_ = type;
      // The size comes from the scalar type, not from the caller.
      Size_ = ScalarVariableTypeConverter.Instance.GetTypeSizeInBytes(type);
      // This relies on Address_ having been set above. With no name given, the address prints as
      // at least eight hex digits, so 0x1000 becomes 0x00001000.
      UserFriendlyName_ = userFriendlyName ?? string.Format("0x{0:x8}", Address);
      Expression_ = new PinnedVariableExpression(expression ?? string.Format("0x{0:x8}", Address), comment);
    }

    public ulong Address {
      get { return Address_; }
    }

    public int Size {
      get { return Size_; }
    }

    public PinnedVariableTypeName RawType { get { return default(PinnedVariableTypeName); } }

    public string UserFriendlyName {
      get { return UserFriendlyName_; }
    }

    public PinnedVariableType Type {
      get { return PinnedVariableType.Scalar; }
    }

    public ScalarVariableType Subtype {
      get { return Subtype_; }
    }

    public PinnedVariableExpression Expression {
      get { return Expression_; }
    }

    public FileAndLine SourceLocation {
      get { return SourceLocation_; }
    }

    public PinnedVariableTypeName TypeName { get { return default(PinnedVariableTypeName); } }

    /// <summary>
    /// Does nothing, since every value is fixed at construction.
    /// </summary>
    public void Refresh() { }
    public IPinnedVariable[] LookupChildren(ulong maxChildren) { return new IPinnedVariable[] { }; }
    /// <summary>
    /// Returns null for any name unless lookup_rvalue_references is true, which throws instead.
    /// </summary>
    public IPinnedVariable LookupSpecificChild(string name, ulong maxAddress = 0, bool lookup_rvalue_references = false) {
      if (lookup_rvalue_references)
        throw new Exception("Synthetic pinned variables do not support children");

      return null;
    }
  }

  public static IPinnedVariable CreateScalar(ulong address, ScalarVariableType type, string userFriendlyName = null, string expression = null, string comment = null) {
    return new ScalarPinnedVariable(address, type, userFriendlyName, expression, comment);
  }
}
