/*
 * Registers a single statement option, arduino_cflags. When asked for a statement, it reads the
 * flags definition from its factory and wraps the definition's first entry, or null if there is
 * none, together with its flags.
 */
using System.Linq;

internal class ArduinoCFlagsSubsystem : StatementBuilder<ProjectFlagsEntry, ProjectFlagsEntry.Settings>
{
    public ArduinoCFlagsSubsystem() : base(null, null)
    {
        Add(new ArduinoCFlagsOption());
    }

    class ArduinoCFlagsOption : IStatementFactory<ProjectFlagsEntry, ProjectFlagsEntry.Settings>
    {
        public string Name => "arduino_cflags";

        public ArgumentModel.IEntrySet CreateStatement(StatementFactory<ProjectFlagsEntry, ProjectFlagsEntry.Settings> factory, IPackageResolver resolver, TokenizedValue value, BacktraceContext context, bool flag)
        {
            // The factory must be an ArduinoCFlagsStatementFactory; any other factory type makes
            // this cast throw.
            FlagsDefinition definition = (FlagsDefinition)((ArduinoCFlagsStatementFactory)factory).GetDefinition(null);
            return new FlagsEntrySet(definition.Entries.FirstOrDefault(), definition.Flags);
        }
    }
}
