using JalviNo.SocketBase;
using Xunit;

namespace JalviNo.SocketClient.Tests
{
    public class ServiceContainerTests
    {
        [Fact]
        public void FaultyCallsGetErrorAnswers()
        {
            var assembly = typeof(ITestService).Assembly;
            var container = new ClientServiceContainer(assembly, assembly);
            string Answer(string call) => container.GetServiceResult(new CommonPackageInfo(CallMethod.CallClient, call));

            Assert.StartsWith("[ERR]", Answer("[\"ITestService\"]"));
            Assert.Contains("INoSuchService", Answer("[\"INoSuchService\",\"Add\"]"));
            Assert.Contains("NoSuchMethod", Answer("[\"ITestService\",\"NoSuchMethod\"]"));
            Assert.Equal("[ERR:]线上传递参数数量不够", Answer("[\"ITestService\",\"Add\",1]"));
            Assert.Equal("[MSG:]rule broken", Answer("[\"ITestService\",\"Fail\",true]"));
            Assert.Equal("[ERR:]broken", Answer("[\"ITestService\",\"Fail\",false]"));
            Assert.Equal("[CR_NULL]", Answer("[\"ITestService\",\"Nothing\"]"));
        }
    }
}
