// The test assembly may use the internal classes of the library.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Core.Tests")]
