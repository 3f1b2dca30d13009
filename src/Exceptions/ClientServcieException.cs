/*
 * Raised by the container's GetService when an interface cannot be found or resolved.
 */
using System;

namespace JalviNo.SocketClient
{
    public class ClientServcieException : Exception
    {
        public ClientServcieException(string message): base(message)
        {
        }

    }
}
