/*
 * Checks how the API service reports failures: a request to a loopback port with no listener
 * yields status 0 without marking the credentials invalid, and a request with an already cancelled
 * token yields status -1.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Fusillade;
using ManagerAPP.Model.ObvivoDTO.Sites;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ManagerAPP.Tests
{
    public class ApiServiceTests
    {
        static string ClosedPort()
        {
            // Port 0 lets the system pick a free port; stopping the listener leaves nothing
            // listening on it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return $"http://127.0.0.1:{port}/";
        }

        [Fact]
        public async Task UnreachableServerGivesStatusZeroAndCancelledRequestMinusOne()
        {
            Environment.SetEnvironmentVariable("MANAGERAPP_SERVER", ClosedPort());
            var api = new ApiService(true);
            api.SetCredentials("anna", "anna");

            var unreachable = await api.SendRequestAsync<StoresDTO>("sites", null, Priority.Background);
            Assert.Equal(0, unreachable.status);
            Assert.False(api.InvalidCredentials);
            Assert.False(await api.IsRemoteReachable());

            // A token built with true is cancelled before the call starts.
            var cancelled = await api.SendRequestAsync<StoresDTO>("sites", null, Priority.UserInitiated, new CancellationToken(true), true);
            Assert.Equal(-1, cancelled.status);
        }
    }
}
