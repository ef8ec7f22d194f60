/*
 * Holds a three-part version number, either given directly or parsed from dotted text, and derives
 * from it whether any part is set, how it prints and whether thread options apply. Parsing fills
 * at most three parts; missing or unparsable parts stay 0, so "7.x" gives 7.0.0.
 */
using System;


/// <summary>
/// Version number.
/// </summary>
public struct SemanticVersion
{
    public readonly int Major;
    public readonly int Minor;
    public readonly int Patch;
    public readonly bool IsTagged;
    /// <summary>
    /// False only when all three parts are 0, as after null or fully unparsable text.
    /// </summary>
    public bool HasVersion => this.Major != 0 || this.Minor != 0 || this.Patch != 0;

    /// <summary>
    /// Whether machine-interface commands take --thread: LLDB's interface does, GDB from 7.0 on.
    /// </summary>
    public bool SupportsThreadOption => this.IsTagged || this.Major >= 7;

    public SemanticVersion(int major, int minor, int patch, bool isTagged)
    {
        this.Major = major;
        this.Minor = minor;
        this.Patch = patch;
        this.IsTagged = isTagged;
    }

    public SemanticVersion(string value, bool isTagged)
    {
        this.IsTagged = isTagged;

        string[] v = value?.Split(new char[] { '.' });
        // Null text returns here with every part 0, so HasVersion is false.
        this.Major = this.Minor = this.Patch = 0;
        if (v == null)
            return;

        if (v.Length >= 1)
            int.TryParse(v[0], out this.Major);

        if (v.Length >= 2)
            int.TryParse(v[1], out this.Minor);

        if (v.Length >= 3)
            int.TryParse(v[2], out this.Patch);
    }

    public string VersionText
    {
        get
        {
            // A zero patch is dropped: 7.12.0 prints as "7.12", while 7.12.1 prints in full.
            if (this.Patch != 0)
                return string.Format("{0}.{1}.{2}", this.Major, this.Minor, this.Patch);
            return string.Format("{0}.{1}", this.Major, this.Minor);
        }
    }
}
