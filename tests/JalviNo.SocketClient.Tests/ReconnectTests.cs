using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace JalviNo.SocketClient.Tests
{
    public class ReconnectTests
    {
        [Fact]
        public void ConnectRetriesUntilServerStarts()
        {
            using (var peer = new Peer(startServer: false))
            {
                var connecting = Task.Run(() => peer.Client.Connect(IPAddress.Loopback, peer.Port));
                Thread.Sleep(1000);
                Assert.False(connecting.IsCompleted);

                peer.Server.Start();
                Assert.True(connecting.Wait(10000) && connecting.Result);
                Peer.WaitFor(() => peer.Count("CallServer SetClientKey") == 1, 5);
            }
        }
    }
}
