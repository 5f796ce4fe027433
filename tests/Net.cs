using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SharpProxyService.Tests
{
    // The client and the origin servers (HTTP, a raw tunnel end, FTP) that the tests play on 127.0.0.1
    static class Net
    {
        public static TcpListener Listen()
        {
            // Port 0 lets the OS pick a free port; PortOf reads it back.
            TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);
            Listener.Start();
            return Listener;
        }

        public static int PortOf(TcpListener Listener)
        {
            return ((IPEndPoint)Listener.LocalEndpoint).Port;
        }

        // Connects and sends the packets apart, 300 ms after one another
        public static Socket Send(int Port, params string[] Packets)
        {
            Socket S = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // The 10-second timeout makes a stalled read fail the test instead of hanging it.
            S.ReceiveTimeout = 10000;
            S.Connect(IPAddress.Loopback, Port);
            More(S, Packets);
            return S;
        }

        public static void More(Socket S, params string[] Packets)
        {
            for (int i = 0; i < Packets.Length; i++)
            {
                // The gap makes separate sends likely to reach the proxy as separate reads.
                if (i > 0) Thread.Sleep(300);
                S.Send(Encoding.ASCII.GetBytes(Packets[i]));
            }
        }

        // What comes until the peer closes, or until Whole says it is all there
        public static string Read(Socket S, Func<string, bool> Whole = null)
        {
            StringBuilder Got = new StringBuilder();
            byte[] Buffer = new byte[4096];
            int Count;
            // Whole is checked before each Receive, so reading stops without waiting for a close.
            // Receive returning 0 means the peer closed.
            while ((Whole == null || !Whole(Got.ToString())) && (Count = S.Receive(Buffer)) > 0)
                Got.Append(Encoding.ASCII.GetString(Buffer, 0, Count));
            return Got.ToString();
        }

        public static string Ask(int Port, params string[] Packets)
        {
            using (Socket S = Send(Port, Packets))
                return Read(S);
        }

        /// <summary>
        /// Holding references here keeps these sockets reachable, so they stay open.
        /// </summary>
        static readonly List<Socket> KeptOpen = new List<Socket>();

        // An HTTP origin: takes one connection, reads one request with its Content-Length body, answers, and closes unless KeepOpen
        public static Task<string> Origin(TcpListener Listener, string Answer, bool KeepOpen = false)
        {
            return Task.Run(() =>
            {
                Socket S = Listener.AcceptSocket();
                S.ReceiveTimeout = 10000;
                string Request = Read(S, Got =>
                {
                    int End = Got.IndexOf("\r\n\r\n");
                    Match Length = Regex.Match(Got, "content-length: *([0-9]+)", RegexOptions.IgnoreCase);
                    // The request is complete once the blank line and Content-Length body bytes
                    // have arrived. For example, a blank line at 40 with length 7 needs 51
                    // characters. With no length header the body counts as 0.
                    return End >= 0 && Got.Length >= End + 4 + (Length.Success ? int.Parse(Length.Groups[1].Value) : 0);
                });
                S.Send(Encoding.ASCII.GetBytes(Answer));
                if (!KeepOpen) S.Close();
                else lock (KeptOpen) KeptOpen.Add(S); // not closed by its finalizer
                return Request;
            });
        }

        // An FTP server: answers PASS with PassReply (closing after a 530) and sends File for RETR over the PASV connection; gives the last line read
        public static Task<string> Ftp(TcpListener Listener, string PassReply, string File)
        {
            return Task.Run(() =>
            {
                TcpListener Data = Listen();
                using (Socket S = Listener.AcceptSocket())
                using (StreamReader Lines = new StreamReader(new NetworkStream(S)))
                {
                    S.Send(Encoding.ASCII.GetBytes("220 Ready\r\n"));
                    string Line, Last = null;
                    while ((Line = Lines.ReadLine()) != null)
                    {
                        string Reply = "500 Unknown\r\n";
                        if (Line.StartsWith("USER anonymous")) Reply = "331 Password\r\n";
                        if (Line.StartsWith("PASS")) Reply = PassReply;
                        // The port is split into high and low bytes. For example, 50000 gives
                        // 195,80, since 195*256+80 = 50000.
                        if (Line.StartsWith("PASV")) Reply = "227 Entering Passive Mode (127,0,0,1," + PortOf(Data) / 256 + "," + PortOf(Data) % 256 + ")\r\n";
                        if (Line.StartsWith("RETR"))
                        {
                            using (Socket D = Data.AcceptSocket())
                                D.Send(Encoding.ASCII.GetBytes(File));
                            Reply = "226 Done\r\n";
                        }
                        S.Send(Encoding.ASCII.GetBytes(Reply));
                        Last = Line;
                        // After a 530 the server stops, so Last is the PASS line.
                        if (Reply.StartsWith("530")) break;
                    }
                    return Last;
                }
            });
        }
    }
}
