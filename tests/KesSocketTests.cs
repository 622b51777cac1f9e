/*
 * xUnit tests that run a real Kes server against Kes clients and raw TCP sockets on the loopback
 * address. Each test instance starts its own server on a port of its own, listening on a
 * background thread. The accept handler pushes every accepted connection, message and close into
 * blocking collections, and the test thread waits on those with a timeout. Main is a separate
 * entry point that the closing test starts as its own process.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Welnemex
{
    namespace KesSocket
    {
        public class KesSocketTests
        {
            #region Helpers
            private static int _nextPort = 47150;
            /// <summary>
            /// xUnit creates a new instance for each test, so every test gets the next port: 47151,
            /// 47152 and so on.
            /// </summary>
            private readonly int _port = Interlocked.Increment(ref _nextPort);
            /// <summary>
            /// These are filled from socket callback threads and drained on the test thread, which
            /// is why they are thread-safe collections.
            /// </summary>
            private readonly BlockingCollection<KesServerSocket> _accepted = new BlockingCollection<KesServerSocket>();
            private readonly BlockingCollection<string> _serverReads = new BlockingCollection<string>();
            private readonly BlockingCollection<object> _serverCloses = new BlockingCollection<object>();
            private readonly KesServerSocket _server;
            private readonly Thread _listener;

            public KesSocketTests()
            {
                // Each test listens on a port of its own.
                _server = new KesServerSocket(_port);
                _server.AcceptEvent += (sender, args) =>
                {
                    args.KSocket.ReadEvent += (s, a) => _serverReads.Add(a.Message);
                    // The sender is stored so that tests can check, with Assert.Same, which
                    // connection was closed.
                    args.KSocket.CloseEvent += (s, a) => _serverCloses.Add(s);
                    args.KSocket.StartReceiving();
                    _accepted.Add(args.KSocket);
                };
                // A background thread does not keep the process alive, so a listener that is still
                // blocked never stops the process from exiting.
                _listener = new Thread(_server.StartListening) { IsBackground = true };
                _listener.Start();
            }

            private static T Take<T>(BlockingCollection<T> items)
            {
                T item;
                // The wait is capped at 5000 ms, so a lost message fails the test instead of
                // hanging it.
                Assert.True(items.TryTake(out item, 5000), "nothing came within 5 s");
                return item;
            }

            private static T WhenListening<T>(Func<T> connect)
            {
                // The filter catches SocketException on attempts 1 to 49, with 100 ms between
                // them. The exception from attempt 50 propagates, which gives the listener thread
                // about 4.9 s to come up.
                for (int attempt = 1; ; attempt++)
                {
                    try
                    {
                        return connect();
                    }
                    catch (SocketException) when (attempt < 50)
                    {
                        Thread.Sleep(100);
                    }
                }
            }

            private KesClientSocket Connect()
            {
                return WhenListening(() =>
                {
                    KesClientSocket client = new KesClientSocket() { ServerIpAddress = "127.0.0.1", ServerPort = _port };
                    Assert.True(client.Connect());
                    return client;
                });
            }

            private Socket ConnectRaw()
            {
                return WhenListening(() =>
                {
                    Socket raw = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    raw.Connect(IPAddress.Loopback, _port);
                    return raw;
                });
            }
            #endregion

            [Fact]
            public void TextTravelsEachWayTrimmedAndEnded()
            {
                BlockingCollection<string> clientReads = new BlockingCollection<string>();
                KesClientSocket client = Connect();
                client.ReadEvent += (s, a) => clientReads.Add(a.Message);

                // The server is expected to strip the leading spaces and the trailing " \r\n",
                // keep the non-ASCII characters and append "»".
                client.SendData("  café § 1 \r\n");
                Assert.Equal("café § 1»", Take(_serverReads));

                Take(_accepted).SendData("\tà bientôt ¦ °  ");
                Assert.Equal("à bientôt ¦ °»", Take(clientReads));
            }

            [Fact]
            public void MessagesSentInALoopArriveWholeAndInOrder()
            {
                KesClientSocket client = Connect();
                for (int i = 0; i < 200; i++)
                {
                    // i % 3 cycles the padding through 0, 1 and 2 buffer lengths; for example, i =
                    // 5 gives "m5" followed by 2 * BUFFER_SIZE x's. Messages therefore cross
                    // buffer boundaries.
                    client.SendData("m" + i + new string('x', i % 3 * KesSocketConstants.BUFFER_SIZE));
                }
                for (int i = 0; i < 200; i++)
                {
                    Assert.Equal("m" + i + new string('x', i % 3 * KesSocketConstants.BUFFER_SIZE) + "»", Take(_serverReads));
                }
            }

            [Fact]
            public void LengthSplitAcrossReadsStillFramesTheMessage()
            {
                Socket raw = ConnectRaw();
                Take(_accepted);
                // Sends just the first byte of the four-byte length 3. The sleep helps it arrive
                // as a separate read.
                raw.Send(BitConverter.GetBytes(3), 0, 1, SocketFlags.None);
                Thread.Sleep(200);
                // The remaining three length bytes and the three payload bytes, which together
                // make up the 3 bytes that the prefix announced.
                raw.Send(new byte[] { 0, 0, 0, (byte)'a', (byte)'b', 0xBB });
                Assert.Equal("ab»", Take(_serverReads));
            }

            [Fact]
            public void MessageSentRightBeforeCloseArrives()
            {
                KesClientSocket client = Connect();
                client.SendData("last");
                // The close follows the send at once; the message must still be delivered.
                client.Close();
                Assert.Equal("last»", Take(_serverReads));
            }

            [Fact]
            public void ListeningOnAPortInUseThrows()
            {
                // Connecting first proves this test's listener is bound, so a second server on the
                // same port must fail.
                Connect();
                Assert.Throws<SocketException>(() => new KesServerSocket(_port).StartListening());
            }

            #region Closing
            [Fact]
            public void CloseWithAReceiveOrAcceptPendingLeavesTheProcessRunning()
            {
                // The test host forgives an exception that escapes a thread-pool callback; a process of its own,
                // running Main below, ends on it.
                string path = new Uri(typeof(KesSocketTests).Assembly.CodeBase).LocalPath;
                // Runs the test assembly itself under mono, which enters Main below. Exit code 0
                // means no callback exception ended the process.
                Process closing = Process.Start(new ProcessStartInfo("mono", "\"" + path + "\"") { UseShellExecute = false });
                Assert.True(closing.WaitForExit(60000));
                Assert.Equal(0, closing.ExitCode);
            }

            public static void Main()
            {
                _nextPort += 1000;  // clear of the ports that the test host listens on
                KesSocketTests test = new KesSocketTests();
                // Each round closes a client while the server is receiving from it, then closes an
                // accepted connection while the client side is still connected.
                for (int i = 0; i < 100; i++)
                {
                    KesClientSocket client = test.Connect();
                    Take(test._accepted);
                    client.Close();
                    Assert.False(client.IsConnected);

                    test.Connect();
                    KesServerSocket accepted = Take(test._accepted);
                    accepted.Close();
                    Assert.False(accepted.IsConnected);
                }
                // Closing the listening server must let StartListening return, which the Join
                // confirms within 5 s.
                test._server.Close();
                Assert.True(test._listener.Join(5000));
                // Leaves time for any late callback to throw before the process ends.
                Thread.Sleep(500);
            }

            [Theory]
            [InlineData(true)]
            [InlineData(false)]
            public void PeerDroppingTheConnectionRaisesCloseEvent(bool reset)
            {
                Socket raw = ConnectRaw();
                KesServerSocket accepted = Take(_accepted);
                // LingerOption(true, 0) makes Close reset the connection; false closes it
                // normally. Both must raise CloseEvent on the server side.
                raw.LingerState = new LingerOption(reset, 0);
                raw.Close();
                Assert.Same(accepted, Take(_serverCloses));
            }

            [Fact]
            public void NegativeLengthRaisesCloseEvent()
            {
                Socket raw = ConnectRaw();
                KesServerSocket accepted = Take(_accepted);
                // The server is expected to treat a negative length prefix by closing the
                // connection.
                raw.Send(BitConverter.GetBytes(-1));
                Assert.Same(accepted, Take(_serverCloses));
            }
            #endregion
        }
    }
}
