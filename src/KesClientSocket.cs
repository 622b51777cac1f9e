/*
 * Client side of the framed protocol: Connect opens a dual-stack TCP connection to ServerIpAddress
 * and ServerPort and starts the inherited receive loop, which reports messages through ReadEvent
 * and CloseEvent.
 */
using System.Net;
using System.Net.Sockets;
using System.IO;
using System;

namespace Welnemex
{
    namespace KesSocket
    {
        public class KesClientSocket : KesSocket
        {
            #region Properties
            public string ServerIpAddress { get; set; }
            public int ServerPort { get; set; }
            #endregion Properties

            #region Public routines

            public bool Connect()
            {
                if (!IsConnected)
                {
                    // The endpoint starts on IPv6Any only to carry the port; the parsed server
                    // address replaces it, and a malformed string makes IPAddress.Parse throw.
                    IPEndPoint remoteEP = new IPEndPoint(IPAddress.IPv6Any, ServerPort);
                    remoteEP.Address = IPAddress.Parse(ServerIpAddress);
                    Close();
                    _socket = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp);
                    _socket.NoDelay = true;
                    // Dual-mode socket, so an IPv4 server address can also be reached through this
                    // IPv6 socket.
                    _socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, false);
                    _socket.Connect(remoteEP);
                    KesReceiveState state = new KesReceiveState(_socket);
                    _socket.BeginReceive(state.sizeBuffer, 0, state.sizeBuffer.Length, 0, new AsyncCallback(ReceiveCallback), state);
                }
                return IsConnected;
            }
            #endregion
        }
    }
}
