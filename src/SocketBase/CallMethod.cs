namespace JalviNo.SocketBase
{
    public enum CallMethod
    {
        CallServer,
        CallClient,
        ClientResult,
        HeartBeat,
        Ban
    }
}
