/// <summary>
/// Checks a string value and gives a message for it.
/// </summary>
public interface IValueValidator {
    string GetMessage(string value);
    bool IsValid(string value);
}
