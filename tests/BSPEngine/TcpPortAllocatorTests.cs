/*
 * Checks that a port handed out by one TcpPortAllocator stays reserved for the other instances
 * until its owner is disposed, and that a non-null dictionary receives the chosen port under the
 * given key.
 */
using System.Collections.Generic;
using Xunit;

namespace Core.Tests.BSPEngine
{
    public class TcpPortAllocatorTests
    {
        [Fact]
        public void HandedOutPortsStayReservedUntilDisposeAndAreWrittenToTheOption()
        {
            int taken;
            using (var first = new TcpPortAllocator(null))
            {
                taken = first.AllocateUnusedTCPPort(null);

                var options = new Dictionary<string, string>();
                using (var second = new TcpPortAllocator(options))
                {
                    // While first still holds taken, passing it as the second argument yields a
                    // different port.
                    int port = second.AllocateUnusedTCPPort("com.example.gdb_port", taken);
                    Assert.NotEqual(taken, port);
                    Assert.Equal(port.ToString(), options["com.example.gdb_port"]);
                }
            }

            // Once first is disposed, the same port asked for again is handed back.
            using (var third = new TcpPortAllocator(null))
                Assert.Equal(taken, third.AllocateUnusedTCPPort(null, taken));
        }
    }
}
