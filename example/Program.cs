using System;
using System.Linq;
using System.Net;
using System.Reflection;
using JalviNo.SocketClient;
using log4net;
using log4net.Config;

namespace JalviNo.Example
{
    /// <summary>
    /// JalviNo.Example &lt;server ip&gt; &lt;socket port&gt; &lt;log API root&gt;; each typed line "method arg..." is sent by CallServer
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            BasicConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()));

            LocalFileStatisticsMgr.ServerRoot = args[2];
            LocalFileStatisticsMgr.ClientID = "demo-client";
            LocalFileStatisticsMgr.ClientVersion = "1.0.0";
            LocalFileStatisticsMgr.UploadAll();

            var assembly = typeof(IDemoService).Assembly;
            var client = new JalviNoClient("demo-client", "JalviNo.Example", "1.0.0", assembly, assembly);
            client.Connect(IPAddress.Parse(args[0]), int.Parse(args[1]));

            string line;
            while (!string.IsNullOrEmpty(line = Console.ReadLine()))
            {
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                client.CallServer(parts[0], false, parts.Skip(1).ToArray());
            }

            client.CloseClient();
            // 心跳线程是前台线程，关闭后还要等它醒来，所以直接退出
            Environment.Exit(0);
        }
    }
}
