// Stand-in for the JalviNo socket server and its log API (POST /api/ClientLog/SaveAPILog), which can't be had here.
// It binds to 127.0.0.1 only and reads packages with the library's own CommonPackageInfo and JalviNoReceiveFilter.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using JalviNo.SocketBase;
using JalviNo.SocketClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SuperSocket.ProtoBase;

namespace JalviNoServer
{
    public class StandInServer
    {
        private TcpListener listener;
        private HttpListener http = new HttpListener();
        private List<TcpClient> clients = new List<TcpClient>();

        /// <summary>
        /// 打印过的每一行
        /// </summary>
        public List<string> Lines { get; } = new List<string>();

        /// <summary>
        /// 日志 API 收到的记录
        /// </summary>
        public List<DayOperRecord> Records { get; } = new List<DayOperRecord>();

        public StandInServer(int socketPort, int httpPort)
        {
            listener = new TcpListener(IPAddress.Loopback, socketPort);
            http.Prefixes.Add("http://127.0.0.1:" + httpPort + "/");
        }

        public void Start()
        {
            listener.Start();
            http.Start();
            Task.Run(AcceptClients);
            Task.Run(ServeHttp);
        }

        public void Stop()
        {
            listener.Stop();
            http.Close();
            Drop();
        }

        /// <summary>
        /// 向已连接的客户端发送 CallClient：新的 36 位 GUID 在 JSON 数组前面
        /// </summary>
        public string Call(string jsonArray)
        {
            var callId = Guid.NewGuid().ToString();
            Send(clients, new CommonPackageInfo(CallMethod.CallClient, callId + jsonArray, true));
            return callId;
        }

        public void Ban()
        {
            Send(clients, new CommonPackageInfo(CallMethod.Ban, ""));
        }

        /// <summary>
        /// 从服务器端关闭所有连接
        /// </summary>
        public void Drop()
        {
            lock (clients)
            {
                clients.ForEach(client => client.Close());
                clients.Clear();
            }
        }

        private void Print(string line)
        {
            lock (Lines)
            {
                Lines.Add(line);
            }
            Console.WriteLine(line);
        }

        private void Send(IEnumerable<TcpClient> targets, CommonPackageInfo package)
        {
            lock (clients)
            {
                foreach (var client in targets)
                {
                    client.GetStream().Write(package.GetByteData());
                }
            }
        }

        private async Task AcceptClients()
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                lock (clients)
                {
                    clients.Add(client);
                }
                Print("Connected " + client.Client.RemoteEndPoint);
                _ = Task.Run(() => Receive(client));
            }
        }

        private async Task Receive(TcpClient client)
        {
            var bufferList = new BufferList();
            var filter = new JalviNoReceiveFilter();
            var data = new byte[4096];
            int read;
            try
            {
                while ((read = await client.GetStream().ReadAsync(data, 0, data.Length)) > 0)
                {
                    bufferList.Receive(new ArraySegment<byte>(data.AsSpan(0, read).ToArray()), filter, package => Handle(client, package));
                }
            }
            finally
            {
                lock (clients)
                {
                    clients.Remove(client);
                }
                Print("Closed");
            }
        }

        private void Handle(TcpClient client, CommonPackageInfo package)
        {
            switch (package.CallType)
            {
                case CallMethod.CallServer:
                    {
                        var call = JArray.Parse(package.Data);
                        Print("CallServer " + call[0] + " " + new JArray(call.Skip(1)).ToString(Formatting.None));
                    }
                    break;
                case CallMethod.HeartBeat:
                    {
                        Print("HeartBeat");
                        Send(new[] { client }, new CommonPackageInfo(CallMethod.HeartBeat, ""));
                    }
                    break;
                case CallMethod.ClientResult:
                    {
                        Print("ClientResult " + package.Data.Substring(0, 36) + " " + package.Data.Substring(36));
                    }
                    break;
                default:
                    break;
            }
        }

        private async Task ServeHttp()
        {
            while (true)
            {
                var context = await http.GetContextAsync();
                var request = context.Request;
                if (request.HttpMethod != "POST" || request.Url.AbsolutePath != "/api/ClientLog/SaveAPILog")
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    continue;
                }

                var body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                DayOperRecord record = null;
                try
                {
                    record = JsonConvert.DeserializeObject<DayOperRecord>(body);
                }
                catch (JsonException)
                {
                }

                var state = !string.IsNullOrEmpty(record?.Date);
                if (state)
                {
                    lock (Records)
                    {
                        Records.Add(record);
                    }
                }
                Print("SaveAPILog " + body);

                context.Response.ContentType = "application/json";
                context.Response.Close(Encoding.UTF8.GetBytes("{\"State\":" + (state ? "true" : "false") + "}"), false);
            }
        }
    }
}
