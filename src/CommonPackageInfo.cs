/*
 * Client package type that passes both the outgoing form (call type, text, optional GZip) and the
 * stream-parsing form directly to BasePackageInfo.
 */
using System.IO;
using JalviNo.SocketBase;
using SuperSocket.ProtoBase;

namespace JalviNo.SocketClient
{
    public class CommonPackageInfo : BasePackageInfo, IPackageInfo
    {
        public CommonPackageInfo(CallMethod callType, string data, bool useGZip = false) : base(callType, data, useGZip)
        {

        }

        public CommonPackageInfo(Stream data) : base(data)
        {
        }
    }
}
