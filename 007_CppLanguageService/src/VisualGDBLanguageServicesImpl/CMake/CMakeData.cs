/*
 * Holds CMake command names and built-in variable names as plain arrays of named entries.
 */
namespace VisualGDBLanguageServicesImpl.CMake
{
    public class CMakeData
    {
        public class Command
        {
            public string Name;
        }

        public class Variable
        {
            public string Name;
        }

        public Command[] Commands;
        public Variable[] BuiltInVariables;
    }
}
