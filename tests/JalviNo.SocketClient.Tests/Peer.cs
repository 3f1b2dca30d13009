using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using JalviNoServer;
using Xunit;

// 慢的测试分在不同的类里并行运行
[assembly: CollectionBehavior(MaxParallelThreads = -1)]

namespace JalviNo.SocketClient.Tests
{
    /// <summary>
    /// 一个 JalviNoClient 和作为对端的替身服务器，都在 127.0.0.1 的空闲端口上
    /// </summary>
    public sealed class Peer : IDisposable
    {
        public int Port { get; } = FreePort();

        public int HttpPort { get; } = FreePort();

        public StandInServer Server { get; }

        public JalviNoClient Client { get; } = NewClient();

        public Peer(bool startServer = true)
        {
            Server = new StandInServer(Port, HttpPort);
            if (startServer)
            {
                Server.Start();
            }
        }

        public static JalviNoClient NewClient()
        {
            return new JalviNoClient("key-1", "TestProduct", "2.0", typeof(Peer).Assembly, typeof(Peer).Assembly);
        }

        /// <summary>
        /// Connect 只接受 1000~60000 的端口
        /// </summary>
        public static int FreePort()
        {
            while (true)
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                if (port >= 1000 && port <= 60000)
                {
                    return port;
                }
            }
        }

        public static void WaitFor(Func<bool> condition, int seconds)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(50);
            }
        }

        public void Connect()
        {
            Assert.True(Client.Connect(IPAddress.Loopback, Port));
            WaitFor(() => Count("CallServer SetClientKey") == 1, 5);
        }

        public int Count(string linePrefix)
        {
            lock (Server.Lines)
            {
                return Server.Lines.Count(line => line.StartsWith(linePrefix));
            }
        }

        public void Dispose()
        {
            Client.CloseClient();
            Server.Stop();
        }
    }
}
