/// <summary>
/// Exception with a fixed message saying the address info store is too big to load into RAM.
/// </summary>
public class AddressInfoStoreTooLargeException : System.Exception {
    public AddressInfoStoreTooLargeException() : base("The address info store is too big to be entirely loaded into RAM") {
    }
}
