/*
 * Pinned variable group in the LiveWatch namespace with child variables and a settable, untyped
 * value.
 */
namespace VisualGDBExtensibility.LiveWatch {

public interface IPinnedVariableGroup : IPinnedVariable {
    IPinnedVariable[] GetChildren();
    object Value { get; set; }
}
}
