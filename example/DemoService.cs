using JalviNo.SocketBase;
using JalviNo.SocketClient;

namespace JalviNo.Example
{
    /// <summary>
    /// 服务器可调用的服务接口：命名空间与程序集同名，服务器可用短名 IDemoService 调用
    /// </summary>
    public interface IDemoService : ISocketServiceBase
    {
        int Add(int a, int b);

        string Greet(string name);
    }

    public class DemoService : IDemoService
    {
        public int Add(int a, int b)
        {
            return a + b;
        }

        public string Greet(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ClientBusinessException("name is empty");
            }
            return "Hello, " + name;
        }
    }
}
