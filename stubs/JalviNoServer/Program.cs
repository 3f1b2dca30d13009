// Stand-in JalviNo server (see StandInServer): JalviNoServer <socket port> <log API port>
using System;

namespace JalviNoServer
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var server = new StandInServer(int.Parse(args[0]), int.Parse(args[1]));
            server.Start();
            Console.WriteLine("Socket on 127.0.0.1:" + args[0] + ", log API on http://127.0.0.1:" + args[1] + "/");
            Console.WriteLine("Commands: call <JSON array> | ban | drop");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.StartsWith("call "))
                {
                    Console.WriteLine("CallClient " + server.Call(line.Substring(5)));
                }
                else if (line == "ban")
                {
                    server.Ban();
                }
                else if (line == "drop")
                {
                    server.Drop();
                }
            }
            server.Stop();
        }
    }
}
