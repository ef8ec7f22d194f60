/*
 * A named toolchain descriptor holding string properties, plus a holder that wraps one.
 */
using System.Collections.Generic;

public class ToolchainDescriptorHolder
{
    public ToolchainDescriptor Descriptor;
}

public class ToolchainDescriptor
{
    public string Name;
    public Dictionary<string, string> Properties;
}
