// Lets the xunit project (tests/) reach the library's internal classes.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Core.Tests")]
