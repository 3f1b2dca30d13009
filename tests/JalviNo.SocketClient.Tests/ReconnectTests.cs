using System;
using System.Diagnostics;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace JalviNo.SocketClient.Tests
{
    public class ReconnectTests
    {
        [Fact]
        public async Task ConnectRetriesUntilServerStarts()
        {
            using (var peer = new Peer(startServer: false))
            {
                var watch = Stopwatch.StartNew();
                var connecting = Task.Run(() => peer.Client.Connect(IPAddress.Loopback, peer.Port));
                await Task.Delay(1000);
                Assert.False(connecting.IsCompleted);

                peer.Server.Start();
                Assert.True(await connecting.WaitAsync(TimeSpan.FromSeconds(10)));
                Assert.True(watch.Elapsed.TotalSeconds >= 5);
                Peer.WaitFor(() => peer.Count("CallServer SetClientKey") == 1, 5);
            }
        }
    }
}
