using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Xunit;

namespace JalviNo.SocketClient.Tests
{
    public class StatisticsTests
    {
        [Fact]
        public void CallCountIsSavedForToday()
        {
            var file = Path.Combine(AppContext.BaseDirectory, "record", DateTime.Now.ToString("yyyy-MM-dd") + ".dat");
            int Saved()
            {
                try
                {
                    var record = JsonConvert.DeserializeObject<DayOperRecord>(File.ReadAllText(file));
                    return record.Records.TryGetValue("TestService_Ping", out var ping) ? ping.Count : 0;
                }
                catch (Exception)
                {
                    return -1;
                }
            }
            var before = Math.Max(Saved(), 0);

            using (var peer = new Peer())
            {
                peer.Connect();
                var callId = peer.Server.Call("[\"ITestService\",\"Ping\"]");
                Peer.WaitFor(() => peer.Count("ClientResult " + callId + " \"pong\"") == 1, 5);
            }
            Peer.WaitFor(() => Saved() == before + 1, 75);
        }

        [Fact]
        public void UploadAllPostsEarlierDayAndDeletesIt()
        {
            var file = Path.Combine(AppContext.BaseDirectory, "record", "2020-01-02.dat");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "{\"ClientID\":\"c1\",\"Date\":\"2020-01-02\",\"Records\":{}}");

            using (var peer = new Peer())
            {
                LocalFileStatisticsMgr.ServerRoot = "http://127.0.0.1:" + peer.HttpPort;
                LocalFileStatisticsMgr.UploadAll();
                Peer.WaitFor(() => !File.Exists(file), 10);
                Assert.Equal("c1", peer.Server.Records.Single().ClientID);
            }
        }
    }
}
