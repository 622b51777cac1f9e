/*
 * A console demo of the Kes sockets: run as a server, it echoes every message back to whichever
 * client sent it; run as a client, it sends each line typed on standard input and prints whatever
 * comes back. Main picks the mode from the arguments and turns the outcome into the exit code. In
 * both modes the event handlers are attached before the socket starts connecting or receiving.
 */
using System;

namespace Welnemex
{
    namespace KesSocket
    {
        namespace Example
        {
            public static class Program
            {
                #region Main
                /// <summary>
                /// Exit codes: 0 when the server returns or the client connected, 1 when the client
                /// could not connect, 2 for bad arguments. A non-numeric PORT makes int.Parse throw
                /// instead of printing the usage line.
                /// </summary>
                public static int Main(string[] args)
                {
                    if (args.Length >= 1 && args.Length <= 2 && args[0] == "server")
                    {
                        // With no PORT argument, 0 is passed through as the port.
                        RunServer(args.Length == 2 ? int.Parse(args[1]) : 0);
                        return 0;
                    }
                    if (args.Length == 3 && args[0] == "client")
                    {
                        return RunClient(args[1], int.Parse(args[2])) ? 0 : 1;
                    }
                    Console.Error.WriteLine("usage: mono Example.exe server [PORT] | client HOST PORT");
                    return 2;
                }
                #endregion

                #region Modes
                private static void RunServer(int port)
                {
                    KesServerSocket server = new KesServerSocket(port);
                    server.AcceptEvent += (sender, args) =>
                    {
                        // Each accepted connection arrives as its own KesServerSocket, separate
                        // from the listening one.
                        KesServerSocket connection = args.KSocket;
                        Console.WriteLine("client connected on {0}", connection.LocalIpAddress);
                        connection.ReadEvent += (s, a) =>
                        {
                            Console.WriteLine("read: {0}", a.Message);
                            // Echo: the message goes back on the same connection it came in on.
                            connection.SendData(a.Message);
                        };
                        connection.CloseEvent += (s, a) => Console.WriteLine("connection closed");
                        connection.StartReceiving();
                    };
                    server.StartListening();
                }

                private static bool RunClient(string host, int port)
                {
                    KesClientSocket client = new KesClientSocket() { ServerIpAddress = host, ServerPort = port };
                    // Attached before Connect, so echoed replies are printed as soon as they
                    // arrive.
                    client.ReadEvent += (s, a) => Console.WriteLine("read: {0}", a.Message);
                    bool connected = client.Connect();
                    Console.WriteLine("connected: {0}, local address {1}", connected, client.LocalIpAddress);
                    if (!connected)
                    {
                        return false;
                    }
                    string line;
                    // ReadLine returns null at end of input, such as Ctrl+D or a closed pipe, and
                    // that ends the loop.
                    while ((line = Console.ReadLine()) != null)
                    {
                        client.SendData(line);
                    }
                    client.Close();
                    return true;
                }
                #endregion
            }
        }
    }
}
