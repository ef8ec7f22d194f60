/// <summary>
/// The partition table of an ESP-IDF project as sdkconfig selects it: the CSV file, the flash
/// offset of the table and the layout kind. It is the tree item of the partition table node.
/// </summary>
internal class PartitionTableInfo : BuildRequest3
{
	/// <summary>Full path of the partition table CSV file.</summary>
	public string File;
	/// <summary>Flash offset of the table; null when sdkconfig does not set one.</summary>
	public int? Offset;
	public OtaMode Type;

	/// <summary>There is one partition table per project, so the node keeps its identity across reloads.</summary>
	public string UniqueID => "esp-idf://partitions";

	// Short names under which the partition table node reaches the fields above.
	public string a { get => File; set => File = value; }
	public int? b { get => Offset; set => Offset = value; }
	public OtaMode c { get => Type; set => Type = value; }

	public override string ToString() => File;
}
