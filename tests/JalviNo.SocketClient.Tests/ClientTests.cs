using System;
using System.Net;
using Newtonsoft.Json;
using Xunit;

namespace JalviNo.SocketClient.Tests
{
    public class ClientTests
    {
        [Fact]
        public void ConnectSendsClientKey()
        {
            using (var peer = new Peer())
            {
                peer.Connect();
                Assert.Equal(1, peer.Count("CallServer SetClientKey [\"key-1\",\"TestProduct\",\"2.0\"]"));
                Assert.True(peer.Client.IsConnected());
            }
        }

        [Fact]
        public void ConnectRefusesPortOutsideRange()
        {
            var client = Peer.NewClient();
            Assert.Throws<Exception>(() => client.Connect(IPAddress.Loopback, 999));
            Assert.Throws<Exception>(() => client.Connect(IPAddress.Loopback, 60001));
        }

        [Fact]
        public void ServerCallGetsResultWithCallId()
        {
            using (var peer = new Peer())
            {
                peer.Connect();
                var callId = peer.Server.Call("[\"ITestService\",\"Add\",1,2]");
                Peer.WaitFor(() => peer.Count("ClientResult " + callId + " 3") == 1, 5);
            }
        }

        [Fact]
        public void CallServerWithGZipArrivesWhole()
        {
            using (var peer = new Peer())
            {
                peer.Connect();
                var text = "中文" + new string('x', 5000);
                peer.Client.CallServer("Echo", true, "a", text);
                Peer.WaitFor(() => peer.Count("CallServer Echo " + JsonConvert.SerializeObject(new[] { "a", text })) == 1, 5);
            }
        }

        [Fact]
        public void DropIsFollowedByReconnect()
        {
            using (var peer = new Peer())
            {
                peer.Connect();
                peer.Server.Drop();
                Peer.WaitFor(() => peer.Count("CallServer SetClientKey") == 2, 10);
            }
        }
    }
}
