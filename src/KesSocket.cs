/*
 * Shared base for both socket kinds: it owns the connected Socket, sends strings as
 * length-prefixed frames and reassembles incoming frames through a chain of asynchronous receives.
 * Each frame is a 4-byte int length in BitConverter's machine byte order followed by that many
 * Windows-1252 bytes. ReceiveCallback keeps one read pending, carrying a KesReceiveState from the
 * prefix phase into a growing payload buffer, and raises ReadEvent per complete frame and
 * CloseEvent when the link ends. Send counts outstanding writes so Close can wait for them.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Welnemex
{
    namespace KesSocket
    {
        public abstract class KesSocket
        {
            #region Properties
            protected Socket _socket;
            /// <summary>
            /// Number of BeginSend calls whose SendCallback has not yet run; changed only through
            /// Interlocked.
            /// </summary>
            private int _sending;
            #endregion Properties

            #region Constructor
            public KesSocket()
            {
            }

            public KesSocket(Socket socket)
            {
                _socket = socket;
            }
            #endregion

            #region Properties
            public string Name { get; set; }
            public string LocalIpAddress
            {
                get
                {
                    if (_socket == null)
                    {
                        return string.Empty;
                    }
                    return _socket.LocalEndPoint.ToString();
                }
            }
            
            public bool IsConnected
            {
                get
                {
                    return IsSocketConnected();
                }
            }
            #endregion Properties

            #region Events
            public delegate void ReadEventHandler(object sender, ReadEventArgs args);
            public event EventHandler CloseEvent;
            public event ReadEventHandler ReadEvent;
            #endregion Events   

            #region Public methods
            #region Instance routines

            /// <summary>
            /// Waits up to 5000 ms for pending sends to drain, then shuts down both directions and
            /// closes; Shutdown errors are ignored so the handle is still released, and nulling
            /// _socket makes later IsConnected calls return false.
            /// </summary>
            public void Close()
            {
                SpinWait.SpinUntil(() => _sending <= 0, 5000);
                try
                {
                    if (_socket != null)
                    {
                        _socket.Shutdown(SocketShutdown.Both);
                    }
                }
                catch(Exception)
                {
                }
                finally 
                {
                    _socket?.Close(5000);
                    _socket = null;
                }
            }
            /// <summary>
            /// Compiled in only for DEBUG builds; elsewhere the calls are removed, arguments
            /// included.
            /// </summary>
            [Conditional("DEBUG")]
            internal void TraceMessage(string format, params object[] args)
            {
                if (string.IsNullOrEmpty(format))
                {
                    return;
                }
                string dt = DateTime.Now.ToString("yyyyMMdd : HH:mm:ss");
                string message = String.Format(format, args);
                Trace.TraceInformation(dt + " : " + message);
            }
            #endregion
            #endregion Public methods

            #region Private routines
            /// <summary>
            /// Poll with a 5-microsecond timeout reports readable both when data is waiting and
            /// when the peer has closed; readable with nothing Available is taken as closed, every
            /// other case as connected.
            /// </summary>
            private bool IsSocketConnected()
            {
                if (_socket == null)
                {
                    return false;
                }
                return !(_socket.Poll(5, SelectMode.SelectRead) & _socket.Available == 0);
            }

            private void OnClose()
            {
                CloseEvent?.Invoke(this, EventArgs.Empty);
            }

            private void OnRead(string message)
            {
                ReadEvent?.Invoke(this, new ReadEventArgs(message));
            }

            /// <summary>
            /// Each invocation completes one receive and, unless the link ended or failed, starts
            /// exactly one more with the same or a fresh state. A socket already not Connected ends
            /// the chain silently, without CloseEvent.
            /// </summary>
            protected void ReceiveCallback(IAsyncResult ar)
            {
                KesReceiveState state = ar.AsyncState as KesReceiveState;
                Socket socket = state.socket;
                if (socket.Connected)
                {
                    try
                    {
                        int received = socket.EndReceive(ar);
                        if (received > 0)
                        {
                            int messageSize = KesSocketConstants.BUFFER_SIZE;
                            int remaining = -1;
                            // A readOffset of -1 marks the prefix phase; a short read of the
                            // 4-byte prefix re-arms a receive for just the missing bytes at
                            // sizeOffset.
                            if (state.readOffset == -1)
                            {
                                state.sizeOffset += received;
                                if (state.sizeOffset < state.sizeBuffer.Length)
                                {
                                    state.socket.BeginReceive(state.sizeBuffer, state.sizeOffset, state.sizeBuffer.Length - state.sizeOffset, 0, new AsyncCallback(ReceiveCallback), state);
                                    return;
                                }
                                messageSize = BitConverter.ToInt32(state.sizeBuffer, 0);
                                // A negative length cannot be a frame size, so the connection is
                                // closed and CloseEvent raised.
                                if (messageSize < 0)
                                {
                                    Close();
                                    OnClose();
                                    return;
                                }
                                // The payload buffer starts at no more than BUFFER_SIZE bytes and
                                // grows later, so a large declared length is not allocated up
                                // front.
                                state.readBuffer = new byte[Math.Min(messageSize, KesSocketConstants.BUFFER_SIZE)];
                                state.readOffset = 0;
                            }
                            else
                            {
                                messageSize = BitConverter.ToInt32(state.sizeBuffer, 0);
                                state.readOffset += received;
                                remaining = messageSize - state.readOffset;
                                // A complete frame is decoded and raised, then a fresh state with
                                // no readBuffer sends the next receive back to the prefix phase.
                                if(state.readOffset == messageSize)
                                {
                                    string message = Encoding.GetEncoding(1252).GetString(state.readBuffer, 0, messageSize);
                                    OnRead(message);
                                    state.Dispose();
                                    state = new KesReceiveState(socket);
                                }
                                else if (state.readOffset == state.readBuffer.Length)
                                {
                                    // A full but incomplete buffer doubles, capped at messageSize;
                                    // the long arithmetic keeps the doubling from overflowing int.
                                    // Example: messageSize 5000 gives buffers of 2048, then 4096,
                                    // then 5000.
                                    byte[] grown = new byte[(int)Math.Min((long)messageSize, 2L * state.readBuffer.Length)];
                                    Buffer.BlockCopy(state.readBuffer, 0, grown, 0, state.readOffset);
                                    state.readBuffer = grown;
                                }
                            }
                            if (state.readBuffer == null)
                            {
                                state.socket.BeginReceive(state.sizeBuffer, 0, state.sizeBuffer.Length, 0, new AsyncCallback(ReceiveCallback), state);
                            }
                            else
                            {
                                // Each payload read is capped by BUFFER_SIZE, the bytes still
                                // missing and the free space in readBuffer; for messageSize 5000,
                                // with each read filling its request, the reads ask for 2048, 2048
                                // and 904 bytes.
                                int readSize = (KesSocketConstants.BUFFER_SIZE > messageSize) ? messageSize : KesSocketConstants.BUFFER_SIZE;
                                readSize = (remaining > 0 && readSize > remaining) ? remaining : readSize;
                                readSize = Math.Min(readSize, state.readBuffer.Length - state.readOffset);
                                state.socket.BeginReceive(state.readBuffer, state.readOffset, readSize, 0, new AsyncCallback(ReceiveCallback), state);
                            }
                        }
                        else
                        {
                            // Connection closed by remote end.
                            Close();
                            OnClose();
                        }
                        return;
                    }
                    catch (ObjectDisposedException)
                    {
                        // Close disposed the socket while this receive was pending; the chain ends
                        // without CloseEvent.
                        return;
                    }
                    catch (SocketException ex)
                    {
                        // Interrupted ends the chain without CloseEvent; reset, aborted and any
                        // other socket error raise CloseEvent without calling Close.
                        if (ex.SocketErrorCode == SocketError.Interrupted)
                        {
                            // Receive interrupted by a local close.
                            return;
                        }
                        if (ex.SocketErrorCode == SocketError.ConnectionReset)
                        {
                            // Connection forcibly closed by remote end.
                            OnClose();
                            return;
                        }
                        if (ex.SocketErrorCode == SocketError.ConnectionAborted)
                        {
                            // Connection aborted by the local host.
                            OnClose();
                            return;
                        }
                        OnClose();
                    }
                }
            }

            /// <summary>
            /// Trims the text and appends MSG_DELIM_END if absent, so each message sent here ends
            /// with it; a null string makes Trim throw before anything is sent.
            /// </summary>
            public void SendData(string data)
            {
                data = data.Trim();
                if (!data.EndsWith(KesSocketConstants.MSG_DELIM_END.ToString()))
                {
                    data += KesSocketConstants.MSG_DELIM_END;
                }
                byte[] encBuffer = Encoding.GetEncoding(1252).GetBytes(data);
                Send(encBuffer);
            }

            private void Send(byte[] data)
            {
                try
                {
                    // One buffer holds the prefix and payload so both go out in a single
                    // BeginSend; the prefix counts payload bytes only, so 10 payload bytes make a
                    // 14-byte frame.
                    byte[] datalen = BitConverter.GetBytes(data.Length);
                    KesSendState state = new KesSendState()
                    {
                        socket = _socket,
                        data = new byte[datalen.Length + data.Length]
                    };
                    Buffer.BlockCopy(datalen, 0, state.data, 0, datalen.Length);
                    Buffer.BlockCopy(data, 0, state.data, datalen.Length, data.Length);
                    _socket.BeginSend(state.data, 0, state.data.Length, 0, new AsyncCallback(SendCallback), state);
                    // Failures while starting the send, such as a null _socket after Close, are
                    // discarded, and the counter is then not raised.
                    Interlocked.Increment(ref _sending);
                }
                catch (Exception)
                {
                }
            }

            private void SendCallback(IAsyncResult ar)
            {
                // Decremented first so a failing EndSend still releases the wait in Close.
                Interlocked.Decrement(ref _sending);
                try
                {
                    KesSendState state = ar.AsyncState as KesSendState;
                    state.socket.EndSend(ar);
                    state.Dispose();
                }
                catch (Exception)
                {
                }
            }
            #endregion Private routines
        }
    }
}
