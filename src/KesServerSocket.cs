/*
 * Listens for TCP connections on one port and wraps each accepted connection in its own
 * KesServerSocket, which is handed to AcceptEvent subscribers. StartListening blocks its caller
 * and keeps one accept pending at a time by pairing BeginAccept with the sig event that
 * AcceptCallback sets. A subscriber that wants a connection's messages should attach ReadEvent and
 * CloseEvent on the delivered instance before calling its StartReceiving, which arms the inherited
 * length-prefixed read loop.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Welnemex
{
    namespace KesSocket
    {
        public class KesServerSocket : KesSocket
        {
            #region Properties
            private int _port;
            #endregion Properties

            #region Public routines

            public event AcceptEventHandler AcceptEvent;
            public delegate void AcceptEventHandler(object sender, AcceptEventArgs args);
            public ManualResetEvent sig = new ManualResetEvent(false);
            #endregion

            #region Constructor
            public KesServerSocket(int port)
            {

                // A non-positive port falls back to 5150, so port 0 never asks the system for an
                // ephemeral port.
                if (port <= 0)
                {
                    port = 5150;
                }
                _port = port;
            }

            /// <summary>
            /// Wraps a socket accepted by AcceptCallback; _port stays 0 here and is read only by
            /// StartListening.
            /// </summary>
            public KesServerSocket(Socket socket) : base(socket)
            {
                if (socket == null)
                {
                    throw new ArgumentException("The provided socket cannot be null.");
                }
            }
            #endregion

            #region Public routines
            public void StartListening()
            {
                IPAddress hostAddress = Dns.GetHostEntry(Dns.GetHostName()).AddressList[0];
                IPEndPoint localEP = new IPEndPoint(IPAddress.IPv6Any, _port);
                
                _socket = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp);
                _socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, false);
                _socket.NoDelay = true;
                _socket.Bind(localEP);
                // Binds all local addresses, IPv4 included through dual mode, with a backlog of
                // 100 pending connections.
                _socket.Listen(100);
                try
                {
                    // Ends only when BeginAccept throws, as after Close disposes and nulls
                    // _socket; the exception is discarded and the method returns.
                    while (true)
                    {
                        sig.Reset();
                        _socket.BeginAccept(new AsyncCallback(AcceptCallback), _socket);
                        sig.WaitOne();
                    }
                }
                catch (Exception)
                {
                }
            }
            public void StartReceiving()
            {
                KesReceiveState state = new KesReceiveState(_socket);
                _socket.BeginReceive(state.sizeBuffer, 0, state.sizeBuffer.Length, 0, new AsyncCallback(ReceiveCallback), state);
            }
            private void OnAccept(KesServerSocket socket)
            {
                AcceptEvent?.Invoke(this, new AcceptEventArgs(socket));
            }
            private void AcceptCallback(IAsyncResult ar)
            {
                // Set before EndAccept so the listening loop resumes even when this accept failed
                // or the listener was closed.
                sig.Set();
                Socket inSocket;
                try
                {
                    inSocket = (ar.AsyncState as Socket).EndAccept(ar);
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException)
                {
                    return;
                }
                KesServerSocket socket = new KesServerSocket(inSocket);
                OnAccept(socket);
            }
            #endregion Public routines
        }
    }
}
