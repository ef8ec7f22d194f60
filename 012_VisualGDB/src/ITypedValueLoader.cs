/// <summary>An object shown in a property window that prepares its values before the window reads them.</summary>
public interface ITypedValueLoader
{
	void BeforeLoad();
}
