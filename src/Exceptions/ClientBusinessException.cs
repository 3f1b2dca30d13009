/*
 * Thrown by service methods so the caller gets a "[MSG:]" reply.
 */
using System;

namespace JalviNo.SocketClient
{
    public class ClientBusinessException : Exception
    {
        public ClientBusinessException(string message) : base(message)
        {
        }
    }
}
