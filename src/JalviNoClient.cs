/*
 * Runs a SuperSocket EasyClient that connects to a server, answers its calls with local services
 * and keeps the link alive. Connect installs the receive filter and a handler that dispatches each
 * package by call type. CallClient requests run through ClientServiceContainer and are answered
 * with a ClientResult package prefixed by the request's 36-character id. HeartBeat replies wake
 * the heartbeat thread, and Ban closes the client. Connect blocks, retrying with growing delays
 * until it succeeds, then starts a heartbeat thread if none is alive. The isClosed flag, set by
 * CloseClient and cleared by a successful Connect, stops both the Closed-event reconnect and the
 * heartbeat loop.
 */
using JalviNo.SocketBase;
using SuperSocket.ClientEngine;
using System;
using System.Net;
using System.Threading;

namespace JalviNo.SocketClient
{
    public class JalviNoClient
    {
        private EasyClient sissClient = null;

        /// <summary>
        /// Stored by Connect so the Closed handler and the heartbeat thread can reconnect to the
        /// same endpoint.
        /// </summary>
        private int port;
        private IPAddress ip;

        /// <summary>
        /// Sent to the server in a SetClientKey call after each connection.
        /// </summary>
        private string clientKey = "";
        private string product = "";
        private string clientVersion = "";
        /// <summary>
        /// Deadline of the current heartbeat, 20 seconds after heartbeatStart.
        /// </summary>
        private DateTime heartBeatEnd;

        private bool isClosed = false;

        private ClientServiceContainer serviceContainer = null;

        private Thread heartBeatThread = null;

        /// <summary>
        /// Signalled by the receive handler on a HeartBeat package; RollHeartBeat waits on it.
        /// </summary>
        private AutoResetEvent heartBeatResetEvent = new AutoResetEvent(false);

        private DateTime heartBeatStart;

        public JalviNoClient(string clientKey, string product, string clientVersion, System.Reflection.Assembly service, System.Reflection.Assembly iface)
        {
            SocketLogger.Info("客户端初始化");
            this.clientKey = clientKey;
            this.product = product;
            this.clientVersion = clientVersion;

            sissClient = new EasyClient();
            sissClient.Connected += sissClient_Connected;
            sissClient.Closed += sissClient_Closed;
            sissClient.Error += sissClient_Error;

            // The first assembly is scanned for implementations; the second is where interface
            // names from requests are looked up.
            serviceContainer = new ClientServiceContainer(service, iface);
        }

        public bool IsConnected()
        {
            return sissClient.IsConnected;
        }
        private void sissClient_Error(object sender, ErrorEventArgs e)
        {
            SocketLogger.Info("客户端异常：" + e.Exception.Message);
        }

        private void sissClient_Closed(object sender, EventArgs e)
        {
            // A Closed event caused by CloseClient finds isClosed set and does not reconnect;
            // otherwise Connect runs on the event's thread and blocks it until a connection
            // succeeds.
            if (!isClosed)
            {
                SocketLogger.Info("客户端掉线，尝试重连");
                Connect(ip, port);
            }
        }

        private void sissClient_Connected(object sender, EventArgs e)
        {
            // With an empty key the client connects without identifying itself.
            if (!string.IsNullOrEmpty(clientKey))
            {
                SocketLogger.Info("SetClientKey:" + clientKey + " " + product + " " + clientVersion);
                CallServer("SetClientKey", false, clientKey, product, clientVersion);
            }
        }

        /// <summary>
        /// Checks the connection and logs send errors instead of throwing; the heartbeat uses this
        /// overload.
        /// </summary>
        private void SendMessage(byte[] data)
        {
            if (sissClient.IsConnected)
            {
                try
                {
                    sissClient.Send(data);
                }
                catch (Exception ex)
                {
                    SocketLogger.Info("SendMessage Error:" + ex.Message);
                }
            }
            else
            {
                SocketLogger.Info("Socket 客户端已掉线，无法发送信息");
            }
        }
        /// <summary>
        /// Sends without a connection check or catch, so failures reach the caller; replies and
        /// CallServer use this overload.
        /// </summary>
        private void SendMessage(CommonPackageInfo msg)
        {
            sissClient.Send(msg.GetByteData());
        }

        public void CloseClient()
        {
            isClosed = true;
            sissClient.Close();
        }

        /// <summary>
        /// For data made of a 36-character id followed by ["IFoo","Bar"], returns the id and leaves
        /// only the JSON array in Data for GetServiceResult. Data of 36 characters or fewer is
        /// untouched, and the reply then carries no id.
        /// </summary>
        private string GetAndRemoveClientBackGuid(BasePackageInfo request)
        {
            if (request.Data.Length > 36)
            {
                var backguid = request.Data.Substring(0, 36);
                request.Data = request.Data.Substring(36, request.Data.Length - 36);
                return backguid;
            }
            return "";
        }

        public bool Connect(IPAddress ip, int port, int waitsecond = 0)
        {
        // Each pass sleeps the current delay, stores the endpoint and rechecks the port before
        // trying again.
        retry:
            if (waitsecond > 0)
            {
                Thread.Sleep(waitsecond * 1000);
            }

            SocketLogger.Info("开始连接服务器");
            this.port = port;
            this.ip = ip;

            if (port < 1000 || port > 60000)
            {
                // An out-of-range port throws from Connect, which also ends the retry loop.
                throw new Exception("有效端口范围在1000~60000之间");
            }

            if (sissClient.IsConnected)
            {
                // CloseClient sets isClosed, so the Closed event from this close does not start a
                // nested reconnect.
                CloseClient();
            }

            // Runs on every attempt, reinstalling the filter and package handler.
            sissClient.Initialize<CommonPackageInfo>(new JalviNoReceiveFilter(), info =>
            {
                switch (info.CallType)
                {
                    case CallMethod.CallClient:
                        {
                            var backguid = GetAndRemoveClientBackGuid(info);

                            var result = serviceContainer.GetServiceResult(info);
                            // The id and result are joined without a separator and
                            // GZip-compressed.
                            var newMsg = new CommonPackageInfo(CallMethod.ClientResult, backguid + result, true);
                            SendMessage(newMsg);
                        }
                        break;
                    case CallMethod.HeartBeat:
                        {
                            heartBeatResetEvent.Set();
                        }
                        break;
                    case CallMethod.Ban:
                        {
                            SocketLogger.Info("收到服务器端下线通知（Ban）");
                            CloseClient();
                        }
                        break;
                    default:
                        break;
                }
            });

            var sIP = new IPEndPoint(ip, port);

            bool result = false;

            try
            {
                // Blocks on the async connect; an exception leaves result false and falls through
                // to the retry delay.
                result = sissClient.ConnectAsync(sIP).Result;
            }
            catch (Exception ex)
            {
                SocketLogger.Info("Socket客户端连接失败:" + ex.Message);
            }

            if (result)
            {
                isClosed = false;
                // When the heartbeat thread itself reconnects it is still alive, so no second
                // heartbeat thread is started.
                if (heartBeatThread == null || !heartBeatThread.IsAlive)
                {
                    heartBeatThread = new Thread(RollHeartBeat);
                    heartBeatThread.Start();
                }

                return result;
            }
            else
            {
                //使用一个延时策略，防止并发量过大
                if(waitsecond == 0)
                {
                    waitsecond = 5;//5秒后重试
                }
                else if (waitsecond == 5)
                {
                    waitsecond = 15;//15秒后重试
                }
                else if (waitsecond == 15)
                {
                    waitsecond = 30;//30秒后重试
                }
                else if (waitsecond == 30)
                {
                    waitsecond = 60;//1分钟后重试
                }

                // Delays step 0, 5, 15, 30 and then 60 seconds, staying at 60 since no branch
                // changes it; Connect never returns false.
                SocketLogger.Info("Socket客户端" + waitsecond.ToString() + "秒后执行连接重试 ");
                
                goto retry;
            }


        }

        /// <summary>
        /// Every cycle waits 15 seconds, sends a heartbeat and waits up to 20 seconds for a reply.
        /// A reply 3 seconds after sending at time t comes back before the deadline t+20, so the
        /// loop continues. With no reply, WaitOne returns at about t+20, the deadline has passed,
        /// and the client reconnects.
        /// </summary>
        private void RollHeartBeat()
        {
            while (!isClosed)
            {
                //发送心跳包
                Thread.Sleep(15000);
                try
                {
                    heartBeatStart = DateTime.Now;
                    System.Diagnostics.Debug.WriteLine(ip?.ToString() + "_start:" + heartBeatStart.ToString());
                    heartBeatEnd = heartBeatStart.AddSeconds(20);
                    System.Diagnostics.Debug.WriteLine(ip?.ToString() + "_end:" + heartBeatEnd.ToString());
                    var hbdata = new CommonPackageInfo(CallMethod.HeartBeat, "");
                    SendMessage(hbdata.GetByteData());
                    heartBeatResetEvent.WaitOne(20000);
                    var backtime = DateTime.Now;
                    System.Diagnostics.Debug.WriteLine(ip?.ToString() + "_back:" + backtime.ToString());
                    // A close during the wait also continues, and the loop then exits at its
                    // condition.
                    if (heartBeatEnd > backtime || isClosed)
                    {
                        continue;
                    }

                    SocketLogger.Info(ip?.ToString() + "心跳超时:s_" + heartBeatStart.ToString() + "e_" + heartBeatEnd.ToString() + "n_" + backtime.ToString());
                    // Blocks this thread until a connection succeeds.
                    Connect(ip, port, 0);
                    //避免重连过后依然超时，导致一直重连，抛错
                    Thread.Sleep(20000);
                }
                catch (Exception)
                {
                    // Any failure in a cycle is swallowed so the heartbeat keeps running.
                    continue;
                }
            }
        }

        public void CallServer(string Method, bool needGzip, params string[] args)
        {
            // Method name and arguments are packed by CallServerData and sent as a CallServer
            // package through the unguarded overload.
            var serverData = new CallServerData(Method, args);
            var package = new CommonPackageInfo(CallMethod.CallServer, serverData.Encode(), needGzip);
            SendMessage(package);
        }
    }
}
