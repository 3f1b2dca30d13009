namespace JalviNo.SocketBase
{
    /// <summary>
    /// 客户端服务接口的基接口：继承它的接口由 ClientServiceContainer 注册
    /// </summary>
    public interface ISocketServiceBase
    {
    }
}
