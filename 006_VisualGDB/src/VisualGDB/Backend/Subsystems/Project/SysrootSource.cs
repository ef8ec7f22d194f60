/*
 * A sysroot location: a remote host and a path on it.
 */
using ZalmeZa.Commands;

namespace VisualGDB.Backend.Subsystems.Project
{
    public class SysrootSource
    {
        public RemoteHostSettings Host;
        public string Path;
    }
}
