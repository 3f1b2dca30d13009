/*
 * Frames received bytes into CommonPackageInfo packages for EasyClient by letting the package
 * constructor read from a stream over the buffered data; Reset clears the next filter and state.
 */
using SuperSocket.ProtoBase;

namespace JalviNo.SocketClient
{
    public class JalviNoReceiveFilter : IReceiveFilter<CommonPackageInfo>
    {
        public CommonPackageInfo Filter(BufferList data, out int rest)
        {
            rest = 0;
            var stream = new BufferStream();
            stream.Initialize(data);

            var total = data.Total;
            var package = new CommonPackageInfo(stream);
            // The stream position after parsing is the package length: 100 buffered bytes and a
            // 60-byte package give rest 40.
            var len = (int)stream.Position;
           
            if (total >= len)
            {
                rest = total - len;
                return package;
            }

            return null;
        }

        public IReceiveFilter<CommonPackageInfo> NextReceiveFilter { get; protected set; }

        public FilterState State { get; protected set; }

        public void Reset()
        {
            NextReceiveFilter = null;
            State = FilterState.Normal;
        }

    }

}
