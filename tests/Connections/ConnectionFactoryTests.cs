using System.Text;
using Xunit;

namespace Core.Tests.Connections
{
    public class ConnectionFactoryTests
    {
        // A connection without a host is this computer: the factory opens a local target, which
        // runs a command and passes back its output and exit code.
        [Fact]
        public void OpensALocalConnectionAndRunsACommand()
        {
            using (var factory = new ConnectionFactory(true, false, false))
            using (TargetController target = factory.OpenTarget(null))
            {
                Assert.True(target.IsLocal);
                var output = new StringBuilder();
                Assert.Equal(3, target.ExecuteWithOutput("/bin/sh", "-c \"echo hello; exit 3\"", output));
                Assert.Contains("hello", output.ToString());
                Assert.Equal("4", target.ExecuteFirstLine("expr", "2 + 2"));
            }
        }
    }
}
