/*
 * Defines a service contract and implementation whose fixed results (a sum, a constant string, two
 * kinds of thrown exception and a null) give each case a known expected outcome.
 */
using System;
using JalviNo.SocketBase;

namespace JalviNo.SocketClient.Tests
{
    public interface ITestService : ISocketServiceBase
    {
        int Add(int a, int b);

        string Ping();

        string Fail(bool business);

        string Nothing();
    }

    public class TestService : ITestService
    {
        public int Add(int a, int b)
        {
            return a + b;
        }

        public string Ping()
        {
            return "pong";
        }

        public string Fail(bool business)
        {
            // True throws ClientBusinessException; false throws InvalidOperationException.
            if (business)
            {
                throw new ClientBusinessException("rule broken");
            }
            throw new InvalidOperationException("broken");
        }

        public string Nothing()
        {
            // Returns null rather than a string.
            return null;
        }
    }
}
