/// <summary>
/// Edits a token's index, name, size and type and moves it before or after another token, after by
/// default; Layout gives the step kind.
/// </summary>
public interface IWatchEditor {
    void SetIndex(TokenTypes.Token token, int index);
    void SetName(TokenTypes.Token token, string name);
    void SetSize(TokenTypes.Token token, int size);
    void SetType(TokenTypes.Token token, string type);
    void MoveTo(TokenTypes.Token token, TokenTypes.Token target, bool after = true);
    StepKind3 Layout { get; }
}
