/// <summary>
/// How ArgumentIndexResolver treats a closing angle bracket while it counts the arguments of a
/// call: by default '&gt;' is passed over (it may be a comparison or a shift), while in mode d the
/// text is taken to be a template argument list, so a '&gt;' that closes it ends the scan.
/// </summary>
public enum ScanMode2
{
	Default = 0,
	d = 1,
}
