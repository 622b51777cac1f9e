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
            private readonly int _port = Interlocked.Increment(ref _nextPort);
            private readonly BlockingCollection<KesServerSocket> _accepted = new BlockingCollection<KesServerSocket>();
            private readonly BlockingCollection<string> _serverReads = new BlockingCollection<string>();
            private readonly BlockingCollection<object> _serverCloses = new BlockingCollection<object>();

            public KesSocketTests()
            {
                // A listener is never stopped, so each test listens on a port of its own.
                KesServerSocket server = new KesServerSocket(_port);
                server.AcceptEvent += (sender, args) =>
                {
                    args.KSocket.ReadEvent += (s, a) => _serverReads.Add(a.Message);
                    args.KSocket.CloseEvent += (s, a) => _serverCloses.Add(s);
                    args.KSocket.StartReceiving();
                    _accepted.Add(args.KSocket);
                };
                new Thread(server.StartListening) { IsBackground = true }.Start();
            }

            private static T Take<T>(BlockingCollection<T> items)
            {
                T item;
                Assert.True(items.TryTake(out item, 5000), "nothing came within 5 s");
                return item;
            }

            private static T WhenListening<T>(Func<T> connect)
            {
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
                    client.SendData("m" + i + new string('x', i % 3 * KesSocketConstants.BUFFER_SIZE));
                }
                for (int i = 0; i < 200; i++)
                {
                    Assert.Equal("m" + i + new string('x', i % 3 * KesSocketConstants.BUFFER_SIZE) + "»", Take(_serverReads));
                }
            }

            #region Closing
            [Fact]
            public void CloseWithAReceivePendingLeavesTheProcessRunning()
            {
                // The test host forgives an exception that escapes a thread-pool callback; a process of its own,
                // running Main below, ends on it.
                string path = new Uri(typeof(KesSocketTests).Assembly.CodeBase).LocalPath;
                Process closing = Process.Start(new ProcessStartInfo("mono", "\"" + path + "\"") { UseShellExecute = false });
                Assert.True(closing.WaitForExit(60000));
                Assert.Equal(0, closing.ExitCode);
            }

            public static void Main()
            {
                _nextPort += 1000;  // clear of the ports that the test host listens on
                KesSocketTests test = new KesSocketTests();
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
                Thread.Sleep(500);
            }

            [Fact]
            public void PeerDroppingTheConnectionRaisesCloseEvent()
            {
                Socket raw = ConnectRaw();
                KesServerSocket accepted = Take(_accepted);
                raw.LingerState = new LingerOption(true, 0);
                raw.Close();
                Assert.Same(accepted, Take(_serverCloses));
            }

            [Fact]
            public void NegativeLengthRaisesCloseEvent()
            {
                Socket raw = ConnectRaw();
                KesServerSocket accepted = Take(_accepted);
                raw.Send(BitConverter.GetBytes(-1));
                Assert.Same(accepted, Take(_serverCloses));
            }
            #endregion
        }
    }
}
