/*
 * Checks that TestConnection succeeds for a host list in which an empty entry and an unresolvable
 * name come before a listening loopback address, and fails with a message once the listener stops.
 */
using System.Net;
using System.Net.Sockets;
using Cyleno.AC.VacConnectionChecker;
using Xunit;

namespace Tests
{
    public class CheckerTests
    {
        [Fact]
        public void TestConnectionTriesEachHostUntilOneAnswers()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            string errorMessage;

            Assert.True(new Checker().TestConnection(";host.invalid;127.0.0.1", port, out errorMessage));

            listener.Stop();

            Assert.False(new Checker().TestConnection(";host.invalid;127.0.0.1", port, out errorMessage));
            Assert.NotEmpty(errorMessage);
        }
    }
}
