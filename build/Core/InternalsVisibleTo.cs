// Lets the xunit project reach the library's internal classes.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Core.Tests")]
