/*
 * Pairs a socket with the bytes queued to go out on it.
 */
using System;
using System.Net.Sockets;

namespace Welnemex
{
    namespace KesSocket
    {
        internal class KesSendState : IDisposable
        {
            public Socket socket;
            public byte[] data;

            /// <summary>
            /// Releases only the data; the socket is left open.
            /// </summary>
            public void Dispose()
            {
                data = null;
            }
        }
    }
}
