using System.Linq;
using Newtonsoft.Json;

namespace JalviNo.SocketBase
{
    /// <summary>
    /// 调用服务器的数据：JSON 数组 [method, args...]
    /// </summary>
    public class CallServerData
    {
        private string method;
        private string[] args;

        public CallServerData(string method, params string[] args)
        {
            this.method = method;
            this.args = args;
        }

        public string Encode()
        {
            return JsonConvert.SerializeObject(new[] { method }.Concat(args));
        }
    }
}
