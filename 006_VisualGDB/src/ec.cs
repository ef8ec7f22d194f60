/// <summary>
/// One variable of a CMake cache: its name (b) and value (a).
/// </summary>
public class ec
{
	public string a;
	public string b;

	public override string ToString() => b + "=" + a;
}
