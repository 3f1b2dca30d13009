using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace JalviNo.SocketClient.Tests
{
    public class HeartbeatTests
    {
        [Fact]
        public void AnsweredHeartbeatKeepsConnection()
        {
            using (var peer = new Peer())
            {
                peer.Connect();
                Thread.Sleep(16000);
                Assert.Equal(1, peer.Count("HeartBeat"));

                // 过了 20 秒的等待：没有回应的心跳此时已引起重连
                Thread.Sleep(21000);
                Assert.Equal(1, peer.Count("Connected"));
                Assert.True(peer.Client.IsConnected());
            }
        }
    }

    public class BanTests
    {
        [Fact]
        public void BanClosesForGoodUntilConnectedAgain()
        {
            using (var peer = new Peer())
            {
                peer.Connect();
                peer.Server.Ban();
                Peer.WaitFor(() => !peer.Client.IsConnected(), 5);

                // 过了下一次心跳和它 20 秒的等待
                Thread.Sleep(37000);
                Assert.Equal(1, peer.Count("Connected"));

                // 再次连接后心跳照常
                Assert.True(peer.Client.Connect(IPAddress.Loopback, peer.Port));
                Peer.WaitFor(() => peer.Count("HeartBeat") == 1, 17);
            }
        }
    }

    public class SilentPeerTests
    {
        [Fact]
        public void UnansweredHeartbeatReconnects()
        {
            var port = Peer.FreePort();
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            var accepted = new ConcurrentBag<TcpClient>();
            Task.Run(async () =>
            {
                while (true)
                {
                    accepted.Add(await listener.AcceptTcpClientAsync());
                }
            });

            var client = Peer.NewClient();
            var watch = Stopwatch.StartNew();
            Assert.True(client.Connect(IPAddress.Loopback, port));
            Peer.WaitFor(() => accepted.Count == 2, 45);
            Assert.True(watch.Elapsed.TotalSeconds > 30);

            client.CloseClient();
            listener.Stop();
        }
    }
}
