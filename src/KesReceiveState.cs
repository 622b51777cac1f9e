/*
 * Holds the state of one socket's receive while a length-prefixed message is being read.
 * sizeBuffer collects the size prefix and sizeOffset counts how much of it has arrived; readBuffer
 * and readOffset do the same for the message body.
 */
using System;
using System.Net.Sockets;

namespace Welnemex
{
    namespace KesSocket
    {
        internal class KesReceiveState : IDisposable
        {
            public Socket socket;
            /// <summary>
            /// Sized to hold exactly one length prefix.
            /// </summary>
            public byte[] sizeBuffer = new byte[KesSocketConstants.DATA_SIZE_INFO_SIZE];
            public byte[] readBuffer;
            public int readOffset = -1;
            public int sizeOffset;

            public KesReceiveState(Socket socket)
            {
                this.socket = socket;
            }

            /// <summary>
            /// Only the buffers are dropped; the socket stays open and referenced.
            /// </summary>
            public void Dispose()
            {
                sizeBuffer = null;
                readBuffer = null;
            }
        }
    }
}
