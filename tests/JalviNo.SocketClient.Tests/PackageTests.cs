using System;
using System.Collections.Generic;
using System.Linq;
using JalviNo.SocketBase;
using SuperSocket.ProtoBase;
using Xunit;

namespace JalviNo.SocketClient.Tests
{
    public class PackageTests
    {
        private static CommonPackageInfo Filter(BufferList data, out int rest)
        {
            return new JalviNoReceiveFilter().Filter(data, out rest);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PackageRoundTrips(bool useGZip)
        {
            var text = "结果" + new string('a', 2000);
            var bytes = new CommonPackageInfo(CallMethod.ClientResult, text, useGZip).GetByteData();
            Assert.Equal(useGZip, bytes.Length < 2000);

            var package = Filter(new BufferList { new ArraySegment<byte>(bytes) }, out int rest);
            Assert.Equal(CallMethod.ClientResult, package.CallType);
            Assert.Equal(text, package.Data);
            Assert.Equal(0, rest);
        }

        [Fact]
        public void PartOfPackageIsNullUntilWhole()
        {
            var bytes = new CommonPackageInfo(CallMethod.CallServer, "[\"Echo\",\"a\"]").GetByteData();
            foreach (var cut in new[] { 3, bytes.Length - 1 })
            {
                var data = new BufferList { new ArraySegment<byte>(bytes, 0, cut) };
                Assert.Null(Filter(data, out _));

                data.Add(new ArraySegment<byte>(bytes, cut, bytes.Length - cut));
                Assert.Equal("[\"Echo\",\"a\"]", Filter(data, out int rest).Data);
                Assert.Equal(0, rest);
            }
        }

        [Fact]
        public void TwoPackagesInOneReadBothArrive()
        {
            var second = new CommonPackageInfo(CallMethod.Ban, "two").GetByteData();
            var bytes = new CommonPackageInfo(CallMethod.HeartBeat, "one", true).GetByteData().Concat(second).ToArray();
            Assert.Equal("one", Filter(new BufferList { new ArraySegment<byte>(bytes) }, out int rest).Data);
            Assert.Equal(second.Length, rest);

            var received = new List<CommonPackageInfo>();
            new BufferList().Receive(new ArraySegment<byte>(bytes), new JalviNoReceiveFilter(), received.Add);
            Assert.Equal(new[] { CallMethod.HeartBeat, CallMethod.Ban }, received.Select(package => package.CallType));
            Assert.Equal("two", received[1].Data);
        }
    }
}
