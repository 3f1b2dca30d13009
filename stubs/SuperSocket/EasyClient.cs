// Stand-in for SuperSocket.ClientEngine's EasyClient, which NuGet does not serve: only the members that JalviNoClient calls.
// The TCP work is handed on to AsyncTcpSession from the served SuperSocket.ClientEngine.Core 0.9.0.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using SuperSocket.ProtoBase;

namespace SuperSocket.ClientEngine
{
    public class EasyClient
    {
        private AsyncTcpSession session;

        private Action<ArraySegment<byte>> receive;

        public event EventHandler Connected;

        public event EventHandler Closed;

        public event EventHandler<ErrorEventArgs> Error;

        public bool IsConnected
        {
            get { return session != null && session.IsConnected; }
        }

        public void Initialize<TPackageInfo>(IReceiveFilter<TPackageInfo> receiveFilter, Action<TPackageInfo> handler)
            where TPackageInfo : IPackageInfo
        {
            var bufferList = new BufferList();
            receive = segment => bufferList.Receive(segment, receiveFilter, handler);
        }

        /// <summary>
        /// 每次连接用一个新的会话；旧会话的 Closed 不再转发
        /// </summary>
        public Task<bool> ConnectAsync(EndPoint remoteEndPoint)
        {
            var result = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var current = new AsyncTcpSession { Proxy = new DirectConnector() };
            var currentReceive = receive;
            current.Connected += (sender, e) =>
            {
                Connected?.Invoke(this, e);
                result.TrySetResult(true);
            };
            current.Error += (sender, e) =>
            {
                Error?.Invoke(this, e);
                result.TrySetResult(false);
            };
            current.Closed += (sender, e) =>
            {
                if (!result.TrySetResult(false) && result.Task.Result && current == session)
                {
                    Closed?.Invoke(this, e);
                }
            };
            current.DataReceived += (sender, e) => currentReceive(new ArraySegment<byte>(e.Data.AsSpan(e.Offset, e.Length).ToArray()));
            session = current;
            current.Connect(remoteEndPoint);
            return result.Task;
        }

        public void Send(byte[] data)
        {
            session.Send(new ArraySegment<byte>(data));
        }

        public void Close()
        {
            session?.Close();
        }

        /// <summary>
        /// AsyncTcpSession 自己的连接在 .NET 10 上约百分之一不返回（Connected、Error 都不触发），所以由这里连好 Socket 再交给它
        /// </summary>
        private class DirectConnector : IProxyConnector
        {
            public event EventHandler<ProxyEventArgs> Completed;

            public async void Connect(EndPoint remoteEndPoint)
            {
                var socket = new Socket(remoteEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    await socket.ConnectAsync(remoteEndPoint);
                    Completed?.Invoke(this, new ProxyEventArgs(socket));
                }
                catch (SocketException ex)
                {
                    Completed?.Invoke(this, new ProxyEventArgs(ex));
                }
            }
        }
    }
}
