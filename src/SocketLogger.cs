/*
 * Static wrapper writing info messages to the log4net logger named "Client_log".
 */
using log4net;

namespace JalviNo.SocketClient
{
    public class SocketLogger
    {
        private static ILog log = null;

        static SocketLogger()
        {
            log = LogManager.GetLogger("Client_log");
        }

        public static void Info(string msg)
        {
            log.Info(msg);
        }
    }
}
