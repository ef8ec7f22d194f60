using VisualGDB.Backend;

/// <summary>
/// The bundled list of well-known headers and the symbols each provides (KnownHeaders.xml),
/// used to suggest an #include for a symbol that is not declared.
/// </summary>
internal class KnownHeaderStore
{
	public static readonly KnownHeaderStore Instance = new KnownHeaderStore();

	/// <summary>The list, read from the file on first use; an empty list when the file is missing or unreadable.</summary>
	public KnownHeaderCollection Load()
	{
		return KnownFiles.KnownHeaders.Value ?? new KnownHeaderCollection { KnownHeaders = new KnownHeaderCollection.KnownHeader[0] };
	}
}
