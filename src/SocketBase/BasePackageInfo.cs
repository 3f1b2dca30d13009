using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace JalviNo.SocketBase
{
    /// <summary>
    /// 数据包：包头 6 字节（调用类型 1 字节，GZip 标记 1 字节，包体长度 4 字节小端），然后是包体（Data 的 UTF-8，可 GZip 压缩）
    /// </summary>
    public class BasePackageInfo
    {
        private const int HeaderLength = 6;

        private bool useGZip;

        public CallMethod CallType { get; set; }

        public string Data { get; set; }

        public BasePackageInfo(CallMethod callType, string data, bool useGZip = false)
        {
            CallType = callType;
            Data = data;
            this.useGZip = useGZip;
        }

        /// <summary>
        /// 读一个包；数据不全时也把 Position 放到包头声明的包尾（包头不全时放到包头之后），Data 为空
        /// </summary>
        public BasePackageInfo(Stream data)
        {
            var start = data.Position;
            var header = new byte[HeaderLength];
            if (data.ReadAtLeast(header, HeaderLength, false) < HeaderLength)
            {
                data.Position = start + HeaderLength;
                return;
            }

            CallType = (CallMethod)header[0];
            useGZip = header[1] == 1;
            var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(2))];
            var read = data.ReadAtLeast(body, body.Length, false);
            data.Position = start + HeaderLength + body.Length;
            if (read < body.Length)
            {
                return;
            }

            if (useGZip)
            {
                using (var gzip = new GZipStream(new MemoryStream(body), CompressionMode.Decompress))
                using (var output = new MemoryStream())
                {
                    gzip.CopyTo(output);
                    body = output.ToArray();
                }
            }
            Data = Encoding.UTF8.GetString(body);
        }

        public byte[] GetByteData()
        {
            var body = Encoding.UTF8.GetBytes(Data ?? "");
            if (useGZip)
            {
                using (var output = new MemoryStream())
                {
                    using (var gzip = new GZipStream(output, CompressionMode.Compress))
                    {
                        gzip.Write(body, 0, body.Length);
                    }
                    body = output.ToArray();
                }
            }

            var package = new byte[HeaderLength + body.Length];
            package[0] = (byte)CallType;
            package[1] = (byte)(useGZip ? 1 : 0);
            BinaryPrimitives.WriteInt32LittleEndian(package.AsSpan(2), body.Length);
            body.CopyTo(package, HeaderLength);
            return package;
        }
    }
}
