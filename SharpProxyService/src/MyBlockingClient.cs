/*
 * Relays one accepted client connection to an upstream server, handling plain HTTP requests,
 * CONNECT tunnels and FTP URLs fetched through a passive-mode data connection. All work runs in
 * asynchronous socket callbacks. The constructor starts reading the client, and
 * ClientSocket_OnDataRead collects header text until a blank line and builds a ProxyRequest.
 * ServerSocket_Connected then sends the first bytes upstream, and ServerSocket_OnDataRead and
 * FTPSocket_OnDataRead relay replies back while re-arming their own reads. At every stage the
 * plugin list is walked under a lock, and each plugin result can close the connection at once,
 * mark it for closing after a client send completes, queue text for the client or add a line to
 * the shared plugins log. The callbacks share CurrentRequest, the three sockets, the receive
 * buffers and the counters, and Dispose tears all of it down once and clears those fields.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Threading;


namespace SharpProxyService
{
    class MyBlockingClient
    {

        /// <summary>
        /// Receive buffer for client bytes, 1024 long. ClientSocket_OnDataRead swaps in a fresh
        /// array after each read, so a pending send to the server that still refers to this array
        /// keeps its contents while the next receive fills a different one.
        /// </summary>
        public byte[] ClientData = new byte[1024];
        /// <summary>
        /// Receive buffer for the upstream connection, replaced with a new 1024-byte array before
        /// every re-armed read in ServerSocket_OnDataRead, for the same reason as ClientData.
        /// </summary>
        public byte[] ServerData = new byte[1024];
        /// <summary>
        /// Receive buffer for the passive FTP data connection, likewise replaced after each chunk
        /// read in FTPSocket_OnDataRead.
        /// </summary>
        public byte[] FtpData = new byte[1024];

        public class StateObject
        {
            public Socket workSocket = null;
            public const int BufferSize = 1024;
            public byte[] buffer = new byte[BufferSize];
        };

        /// <summary>
        /// Accepted connection from the proxy user; set once in the constructor and set to null by
        /// Dispose.
        /// </summary>
        public Socket ClientSocket;
        /// <summary>
        /// Passive-mode FTP data connection, created only when a 227 reply is parsed in
        /// ServerSocket_OnDataRead; it stays null otherwise, which Dispose checks before closing
        /// it.
        /// </summary>
        public Socket FtpSocket;       
        /// <summary>
        /// Upstream connection. A fresh socket replaces it when a new non-FTP request arrives on
        /// the same client connection, which is why every server read passes the socket it was
        /// started on as its state.
        /// </summary>
        public Socket ServerSocket;

        /// <summary>
        /// Copied from CurrentRequest.CurrentSpeedLimit on each relayed chunk. Only values above
        /// zero turn on throttling, so the initial -1 means no limit.
        /// </summary>
        public long BytesPerSecond = -1;

        /// <summary>
        /// Appends a CRLF-terminated line to the shared plugins log queue. Like every other enqueue
        /// in this class, it locks the queue object itself, so writers from all connections go one
        /// at a time.
        /// </summary>
        private void LOG(string L)
        {
            lock (SharpProxyService.PLUGINS_LOG)
                SharpProxyService.PLUGINS_LOG.Enqueue(L + "\r\n");
        }

        /// <summary>
        /// Every byte/string conversion here goes through ASCII. .NET's ASCIIEncoding turns bytes
        /// above 127 into '?' when decoding and unmappable characters into '?' when encoding, so
        /// header text and plugin messages are effectively 7-bit.
        /// </summary>
        private ASCIIEncoding Encode = new ASCIIEncoding();

        /// <summary>
        /// Raw client text collected until a header block ends with a blank line; it is then parsed
        /// into a ProxyRequest and replaced by an empty builder.
        /// </summary>
        private StringBuilder ClientSB = new StringBuilder();
        /// <summary>
        /// FTP control-channel replies accumulated across reads, so a reply code split over two
        /// chunks can still be found; it is trimmed past each matched code.
        /// </summary>
        private StringBuilder ServerSB = new StringBuilder();
        /// <summary>
        /// The request currently being served. It is null until the first complete header block,
        /// replaced for every later one and set to null by Dispose. Plugins receive it, null
        /// included, in each hook.
        /// </summary>
        public ProxyRequest CurrentRequest = null;

        /// <summary>
        /// Counts bytes of the current request sent upstream, used to tell whether client data
        /// still belongs to a POST body. It is reset to 0 with each new request and set to the
        /// header length in ServerSocket_Connected for methods other than GET and HEAD. Once it
        /// equals CurrentRequest.WholeLength, further client data is read as a new request.
        /// </summary>
        private long DataSentLengthInstant = 0;

        /// <summary>
        /// Time of the previous throttled chunk; the speed limiter measures its allowance from this
        /// instant. It is only updated while a limit is active.
        /// </summary>
        private DateTime LastDataRecieveTime = DateTime.Now;

        /// <summary>
        /// Starts handling an accepted client: prepares an unconnected IPv4 TCP socket for the
        /// upstream side and arms the first client read. Plugins is assigned before BeginReceive
        /// because the read callback locks and walks it, possibly on another thread before the
        /// constructor returns.
        /// </summary>
        public MyBlockingClient(Socket _ClientSocket, List<SharpProxyPlugin> _Plugins)
        {
            ClientSocket = _ClientSocket;
            Plugins = _Plugins;
            
            ServerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Keep-alive probes on the upstream socket let the system notice a dead server peer
            // during a long idle tunnel or download.
            ServerSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
          
            try
            {
                // The callback state is null here; every client read callback works on the
                // ClientData field directly, so the buffer passed must be that field.
                ClientSocket.BeginReceive(ClientData, 0, ClientData.Length, SocketFlags.None, new AsyncCallback(ClientSocket_OnDataRead), null);
            }
            catch
            {
                // If the first read cannot even be started, the connection is torn down right
                // away, because nothing else would ever call back into this object.
                Dispose("After client connected can't start BeginRead on client");
            }
        }

        /// <summary>
        /// Deferred close requested by a plugin's DropClient. It stops further client reads.
        /// ClientSocket_OnDataSent acts on it after a send to the client completes, or the code
        /// acts on it directly when a new request produced no text to send.
        /// </summary>
        private bool NeedToDispose = false;
        /// <summary>
        /// Set first thing in Dispose so teardown runs once; the wait loops that block for the
        /// server connection also poll it.
        /// </summary>
        public bool Disposed = false;


        private void WRITE(string FileName, byte[] Array, int Len)
        {
        }

        /// <summary>
        /// Callback for each client read. The chunk goes first to every plugin's
        /// OnClientDataArrived and is then routed by state. With no request yet it is header text;
        /// during a CONNECT tunnel it is relayed raw; during a POST body it is forwarded and
        /// counted. Otherwise it closes out the previous request and starts collecting the next
        /// header block. Unless a branch returns early, the read is re-armed at the end.
        /// </summary>
        private void ClientSocket_OnDataRead(IAsyncResult ar)
        {
            // Returning without calling EndReceive or re-arming means no more client data is
            // processed once a plugin has asked to drop the client.
            if (NeedToDispose)
                return;
            
            try
            {
                // Completes the read started by the constructor or by the re-arm at the end of
                // this method; an exception from a closed socket lands in the outer catch.
                var CLIENT_DATA_SIZE = ClientSocket.EndReceive(ar);
                // EndReceive returns 0 when the client has shut down its sending side; that case
                // goes to the disconnect branch below.
                if (CLIENT_DATA_SIZE > 0)
                {
                    // common plugin event
                    lock (Plugins)
                    {
                        // Text that plugins want sent to the client is gathered across all plugins
                        // and sent as one ASCII message, before the chunk itself is routed.
                        var Commons = new StringBuilder();
                        foreach (SharpProxyPlugin plugin in Plugins)
                        {
                            try
                            {
                                SharpProxyPlugin.PluginVoidResult result = plugin.OnClientDataArrived(ClientData, CLIENT_DATA_SIZE, CurrentRequest);
                                // DropImmediately tears everything down at once through Dispose,
                                // while DropClient only sets NeedToDispose so the close waits for
                                // a completed send to the client. The loop still goes on to the
                                // remaining plugins either way.
                                if (result.DropImmediately)
                                    Dispose("Immediately drop by plugin");
                                if (result.SendToClientSocket != null)
                                    Commons.Append(result.SendToClientSocket);
                                if (result.WriteToPluginsLog != null)
                                    lock (SharpProxyService.PLUGINS_LOG)
                                        SharpProxyService.PLUGINS_LOG.Enqueue(plugin.PluginName + ": " + result.WriteToPluginsLog);
                                if (result.DropClient)
                                    NeedToDispose = true;
                            }
                            catch (Exception e)
                            {
                                // A throwing plugin is logged with its name and the full exception
                                // text, and the loop carries on with the next plugin.
                                lock (SharpProxyService.PLUGINS_LOG)
                                    SharpProxyService.PLUGINS_LOG.Enqueue("Exception in plugin:" + plugin.PluginName + " message is:" + e.ToString() + "\r\n");
                            }
                        }
                        // The combined plugin text goes out before any routing below, so it
                        // reaches the client ahead of whatever this chunk produces.
                        if (Commons.ToString().Length > 0)
                        {
                            var EX = Encode.GetBytes(Commons.ToString());
                            ClientSocket.BeginSend(EX, 0, EX.Length, SocketFlags.None, new AsyncCallback(ClientSocket_OnDataSent), null);
                        }


                    }
                    // common plugin event



                    if (CurrentRequest == null)
                    {
                        // Header text can arrive in several reads, so chunks are appended until
                        // the blank line that ends the header block shows up.
                        ClientSB.Append(Encode.GetString(ClientData, 0, CLIENT_DATA_SIZE));
                        // The cap is 16 * 1024 = 16384 characters of header text without a
                        // terminating blank line; beyond it the connection is logged and closed.
                        if (ClientSB.Length > 16 * 1024)
                        {
                            lock (SharpProxyService.PLUGINS_LOG)
                                SharpProxyService.PLUGINS_LOG.Enqueue("WARNING! Too many data w/o rnrn from " + ClientSocket.RemoteEndPoint.ToString() + "\r\n");
                            Dispose("Hack?");
                        }

                        // IndexOf must be above 0, so a terminator at the very first position does
                        // not count as a header end. Text collected so far stays in ClientSB for
                        // the next read.
                        if (ClientSB.ToString().IndexOf("\r\n\r\n") > 0)
                        {
                            // The whole accumulated text is handed over for parsing, together with
                            // the client socket.
                            CurrentRequest = new ProxyRequest(ClientSB.ToString(), ClientSocket);
                            // A new request starts with nothing sent upstream;
                            // ServerSocket_Connected raises this to the header length for requests
                            // whose body it will forward.
                            DataSentLengthInstant = 0;

                            #region PLUGINS

                            // Plugin event
                            lock (Plugins)
                            {
                                var Sb = new StringBuilder();
                                foreach (SharpProxyPlugin plugin in Plugins)
                                {
                                    try
                                    {
                                        // OnNewProxyRequestBuild lets plugins inspect the parsed
                                        // request before any upstream connection is attempted. A
                                        // DropClient here means the server is never contacted.
                                        SharpProxyPlugin.PluginVoidResult result = plugin.OnNewProxyRequestBuild(CurrentRequest);
                                        if (result.DropImmediately)
                                            Dispose("Immediately drop by plugin");
                                        if (result.SendToClientSocket != null)
                                            Sb.Append(result.SendToClientSocket);
                                        if (result.WriteToPluginsLog != null)
                                            lock (SharpProxyService.PLUGINS_LOG)
                                                SharpProxyService.PLUGINS_LOG.Enqueue(plugin.PluginName + ": " + result.WriteToPluginsLog);
                                        if (result.DropClient)
                                            NeedToDispose = true;
                                    }
                                    catch (Exception e)
                                    {
                                        lock (SharpProxyService.PLUGINS_LOG)
                                            SharpProxyService.PLUGINS_LOG.Enqueue("Exception in plugin:" + plugin.PluginName + " message is:" + e.ToString() + "\r\n");
                                    }
                                }
                                if (Sb.ToString().Length > 0)
                                {
                                    var EX = Encode.GetBytes(Sb.ToString());
                                    ClientSocket.BeginSend(EX, 0, EX.Length, SocketFlags.None, new AsyncCallback(ClientSocket_OnDataSent), null);
                                    if (NeedToDispose)
                                        return; // refused: no connection to the server; ClientSocket_OnDataSent disposes once the text is sent
                                }
                                else if (NeedToDispose)
                                {
                                    // There is no text to wait for, so the connection closes right
                                    // away instead of through ClientSocket_OnDataSent.
                                    Dispose("");
                                    return;
                                }

                            }
                            // Plugin event
                            #endregion

                            if (CurrentRequest.Proto.Equals("ftp"))
                            {
                                // Clears stale control-channel text so reply-code matching starts
                                // fresh for this FTP request.
                                ServerSB = new StringBuilder();
                            }

                            // The connect is asynchronous, and ServerSocket_Connected sends the
                            // request or reply once it completes. Until then, later reads that
                            // route data to the server wait for it in the polling loops below.
                            ServerSocket.BeginConnect(CurrentRequest.Host, CurrentRequest.Port, new AsyncCallback(ServerSocket_Connected), null);


                            // The consumed header text is dropped, so a following read starts a
                            // fresh buffer.
                            ClientSB = new StringBuilder();
                        }
                    
                    }
                    else
                    {
                        // Once a CONNECT request exists, every later client chunk is tunnel data
                        // sent unchanged to the server and is never reparsed as headers.
                        if (CurrentRequest.Method.Equals("CONNECT"))
                        {
                            // The server connect started when the request was built may still be
                            // pending, so this callback thread polls every 100 ms. If the object
                            // is disposed while waiting, it returns without re-arming the client
                            // read.
                            while (!ServerSocket.Connected)
                            {
                                if (!Disposed)
                                    Thread.Sleep(100);
                                else
                                    return;
                            }
                            #region PLUGINS

                            // Plugin event
                            lock (Plugins)
                            {
                                var Sb = new StringBuilder();
                                foreach (SharpProxyPlugin plugin in Plugins)
                                {
                                    try
                                    {
                                        // BeforeSendDataToServer sees the exact buffer and byte
                                        // count about to be relayed. The send that follows passes
                                        // CLIENT_DATA_SIZE as state so ServerSocket_OnDataSent can
                                        // add it to BytesUploaded.
                                        SharpProxyPlugin.PluginVoidResult result = plugin.BeforeSendDataToServer(ClientData, CLIENT_DATA_SIZE, CurrentRequest);
                                        if (result.DropImmediately)
                                            Dispose("Immediately drop by plugin");
                                        if (result.SendToClientSocket != null)
                                            Sb.Append(result.SendToClientSocket);
                                        if (result.WriteToPluginsLog != null)
                                            lock (SharpProxyService.PLUGINS_LOG)
                                                SharpProxyService.PLUGINS_LOG.Enqueue(plugin.PluginName + ": " + result.WriteToPluginsLog);
                                        if (result.DropClient)
                                            NeedToDispose = true;
                                    }
                                    catch (Exception e)
                                    {
                                        lock (SharpProxyService.PLUGINS_LOG)
                                            SharpProxyService.PLUGINS_LOG.Enqueue("Exception in plugin:" + plugin.PluginName + " message is:" + e.ToString() + "\r\n");
                                    }
                                }
                                if (Sb.ToString().Length > 0)
                                {
                                    var EX = Encode.GetBytes(Sb.ToString());
                                    ClientSocket.BeginSend(EX, 0, EX.Length, SocketFlags.None, new AsyncCallback(ClientSocket_OnDataSent), null);
                                }
                            }
                            // Plugin event
                            #endregion

                                    
                            ServerSocket.BeginSend(ClientData, 0, CLIENT_DATA_SIZE, SocketFlags.None, new AsyncCallback(ServerSocket_OnDataSent), CLIENT_DATA_SIZE);

                        
                        }
                        else
                        {
                            // This is the same wait as for tunnels: the upstream connect for a
                            // non-CONNECT request must finish before body data can be forwarded.
                            while (!ServerSocket.Connected)
                            {
                                if (!Disposed)
                                    Thread.Sleep(100);
                                else
                                    return;
                            }

                            // A POST still owes body bytes while the counter differs from
                            // WholeLength. Example: with 276 header characters (the counter is set
                            // to 276 on connect) and WholeLength 1300, one 1024-byte chunk brings
                            // the counter to 1300, and the next chunk goes to the new-request
                            // branch. Other methods fall straight to that branch.
                            if (CurrentRequest.Method.ToUpper().Equals("POST") && CurrentRequest.WholeLength != DataSentLengthInstant)
                            {
                                #region PLUGINS

                                // Plugin event
                                lock (Plugins)
                                {
                                    var Sb = new StringBuilder();
                                    foreach (SharpProxyPlugin plugin in Plugins)
                                    {
                                        try
                                        {
                                            SharpProxyPlugin.PluginVoidResult result = plugin.BeforeSendDataToServer(ClientData, CLIENT_DATA_SIZE, CurrentRequest);
                                            if (result.DropImmediately)
                                                Dispose("Immediately drop by plugin");
                                            if (result.SendToClientSocket != null)
                                                Sb.Append(result.SendToClientSocket);
                                            if (result.WriteToPluginsLog != null)
                                                lock (SharpProxyService.PLUGINS_LOG)
                                                    SharpProxyService.PLUGINS_LOG.Enqueue(plugin.PluginName + ": " + result.WriteToPluginsLog);
                                            if (result.DropClient)
                                                NeedToDispose = true;
                                        }
                                        catch (Exception e)
                                        {
                                            lock (SharpProxyService.PLUGINS_LOG)
                                                SharpProxyService.PLUGINS_LOG.Enqueue("Exception in plugin:" + plugin.PluginName + " message is:" + e.ToString() + "\r\n");
                                        }
                                    }
                                    if (Sb.ToString().Length > 0)
                                    {
                                        var EX = Encode.GetBytes(Sb.ToString());
                                        ClientSocket.BeginSend(EX, 0, EX.Length, SocketFlags.None, new AsyncCallback(ClientSocket_OnDataSent), null);
                                    }
                                }
                                // Plugin event
                                #endregion
                                         
                                ServerSocket.BeginSend(ClientData, 0, CLIENT_DATA_SIZE, SocketFlags.None, new AsyncCallback(ServerSocket_OnDataSent), CLIENT_DATA_SIZE);

                                // The counter advances by the relayed chunk, so the check above
                                // can tell when the declared length has been reached.
                                DataSentLengthInstant += CLIENT_DATA_SIZE;

                                // A chunk that overshoots is logged and the counter is clamped to
                                // WholeLength, so the equality test sends the next chunk to the
                                // new-request branch. Example: counter 1200, WholeLength 1300 and
                                // a 300-byte chunk give 1500, which is logged and stored as 1300.
                                if (DataSentLengthInstant > CurrentRequest.WholeLength)
                                {
                                    LOG("Abnormal! DataSentLengthInstant > CurrentRequest.WholeLength :" + DataSentLengthInstant.ToString() + " > " + CurrentRequest.WholeLength.ToString());
                                    DataSentLengthInstant = CurrentRequest.WholeLength;
                                }
                            }
                            else
                            {
                                // This branch runs for every chunk of the next header block, so
                                // the IsDisposed check makes the disposing hooks and the request's
                                // Dispose run only once per request.
                                if (!CurrentRequest.IsDisposed)
                                {
                                    #region PLUGINS
                                    // Plugin event
                                    lock (Plugins)
                                    {
                                        var Sb = new StringBuilder();
                                        foreach (SharpProxyPlugin plugin in Plugins)
                                        {
                                            try
                                            {
                                                // OnProxyRequestDisposing runs before
                                                // CurrentRequest.Dispose, so plugins still see a
                                                // live request; AfterProxyRequestDisposed below gets
                                                // the same object after disposal.
                                                SharpProxyPlugin.PluginVoidResult result = plugin.OnProxyRequestDisposing(CurrentRequest);
                                                if (result.DropImmediately)
                                                    Dispose("Immediately drop by plugin");
                                                if (result.SendToClientSocket != null)
                                                    Sb.Append(result.SendToClientSocket);
                                                if (result.WriteToPluginsLog != null)
                                                    lock (SharpProxyService.PLUGINS_LOG)
                                                        SharpProxyService.PLUGINS_LOG.Enqueue(plugin.PluginName + ": " + result.WriteToPluginsLog);
                                                if (result.DropClient)
                                                    NeedToDispose = true;
                                            }
                                            catch (Exception e)
                                            {
                                                lock (SharpProxyService.PLUGINS_LOG)
                                                    SharpProxyService.PLUGINS_LOG.Enqueue("Exception in plugin:" + plugin.PluginName + " message is:" + e.ToString() + "\r\n");
                                            }
                                        }
                                        if (Sb.ToString().Length > 0)
                                        {
                                            var EX = Encode.GetBytes(Sb.ToString());
                                            ClientSocket.BeginSend(EX, 0, EX.Length, SocketFlags.None, new AsyncCallback(ClientSocket_OnDataSent), null);
                                        }
                                    }
                                    // Unset the current proxy request
                                    CurrentRequest.Dispose();
                                    // These hooks only observe; no result is read from them, so
                                    // they cannot drop the client or send text.
                                    lock (Plugins)
                                    {
                                        foreach (SharpProxyPlugin plugin in Plugins)
                                        {
                                            try
                                            {
                                                plugin.AfterProxyRequestDisposed(CurrentRequest);
                                            }
                                            catch (Exception e)
                                            {
                                                lock (SharpProxyService.PLUGINS_LOG)
                                                    SharpProxyService.PLUGINS_LOG.Enqueue("Exception in plugin:" + plugin.PluginName + " message is:" + e.ToString() + "\r\n");
                                            }
                                        }
                                    }


                                    // Plugin event
                                    #endregion

                                }
                                // From here on the chunk is treated as the start or continuation
                                // of the next request's header block, with the same
                                // 16384-character cap as the first request.
                                ClientSB.Append(Encode.GetString(ClientData, 0, CLIENT_DATA_SIZE));
                                if (ClientSB.Length > 16 * 1024)
                                {
                                    lock (SharpProxyService.PLUGINS_LOG)
                                        SharpProxyService.PLUGINS_LOG.Enqueue("WARNING! Too many data w/o rnrn from " + ClientSocket.RemoteEndPoint.ToString() + "\r\n");
                                    Dispose("Hack?");
                                }
                                // Only a completed header block replaces CurrentRequest. Until
                                // then the old, already disposed request stays in place and later
                                // chunks keep arriving in this branch.
                                if (ClientSB.ToString().IndexOf("\r\n\r\n") > 0)
                                {
                                    CurrentRequest = new ProxyRequest(ClientSB.ToString(), ClientSocket);

                                    // Reset for the new request; for a non-FTP request,
                                    // ServerSocket_Connected sets it again on the new connection
                                    // when a body is expected.
                                    DataSentLengthInstant = 0;

                                    #region PLUGINS

                                    // Plugin event
                                    lock (Plugins)
                                    {
                                        var Sb = new StringBuilder();
                                        foreach (SharpProxyPlugin plugin in Plugins)
                                        {
                                            try
                                            {
                                                SharpProxyPlugin.PluginVoidResult result = plugin.OnNewProxyRequestBuild(CurrentRequest);
                                                if (result.DropImmediately)
                                                    Dispose("Immediately drop by plugin");
                                                if (result.SendToClientSocket != null)
                                                    Sb.Append(result.SendToClientSocket);
                                                if (result.WriteToPluginsLog != null)
                                                    lock (SharpProxyService.PLUGINS_LOG)
                                                        SharpProxyService.PLUGINS_LOG.Enqueue(plugin.PluginName + ": " + result.WriteToPluginsLog);
                                                if (result.DropClient)
                                                    NeedToDispose = true;
                                            }
                                            catch (Exception e)
                                            {
                                                lock (SharpProxyService.PLUGINS_LOG)
                                                    SharpProxyService.PLUGINS_LOG.Enqueue("Exception in plugin:" + plugin.PluginName + " message is:" + e.ToString() + "\r\n");
                                            }
                                        }
                                        if (Sb.ToString().Length > 0)
                                        {
                                            var EX = Encode.GetBytes(Sb.ToString());
                                            ClientSocket.BeginSend(EX, 0, EX.Length, SocketFlags.None, new AsyncCallback(ClientSocket_OnDataSent), null);
                                            if (NeedToDispose)
                                                return; // refused: no connection to the server; ClientSocket_OnDataSent disposes once the text is sent
                                        }
                                        else if (NeedToDispose)
                                        {
                                            Dispose("");
                                            return;
                                        }
                                    }
                                    // Plugin event
                                    #endregion



                                    if (CurrentRequest.Proto.Equals("ftp"))
                                    {
                                        // An FTP request that follows another one reuses the open
                                        // control connection instead of reconnecting: stale reply
                                        // text is cleared and the first queued command is sent
                                        // directly. Queue.Dequeue throws on an empty queue, which
                                        // lands in the outer catch and closes the connection.
                                        ServerSB = new StringBuilder();
                                        byte[] BUF = Encode.GetBytes(CurrentRequest.CommandsNeedToSentToFTP.Dequeue());
                                        WRITE("to_server", BUF, BUF.Length);

                                        #region PLUGINS
                                        // Plugin event
                                        lock (Plugins)
                                        {
                                            var Sb = new StringBuilder();
                                            foreach (SharpProxyPlugin plugin in Plugins)
                                            {
                                                try
                                                {
                                                    // Plugins see each FTP command before it goes out on
                                                    // the control connection, through the same hook used
                                                    // for relayed client bytes.
                                                    SharpProxyPlugin.PluginVoidResult result = plugin.BeforeSendDataToServer(BUF, BUF.Length, CurrentRequest);
                                                    if (result.DropImmediately)
                                                        Dispose("Immediately drop by plugin");
                                                    if (result.SendToClientSocket != null)
                                                        Sb.Append(result.SendToClientSocket);
                                                    if (result.WriteToPluginsLog != null)
                                                        lock (SharpProxyService.PLUGINS_LOG)
                                                            SharpProxyService.PLUGINS_LOG.Enqueue(plugin.PluginName + ": " + result.WriteToPluginsLog);
                                                    if (result.DropClient)
                                                        NeedToDispose = true;
                                                }
                                                catch (Exception e)
                                                {
                                                    lock (SharpProxyService.PLUGINS_LOG)
                                                        SharpProxyService.PLUGINS_LOG.Enqueue("Exception in plugin:" + plugin.PluginName + " message is:" + e.ToString() + "\r\n");
                                                }
                                            }
                                            if (Sb.ToString().Length > 0)
                                            {
                                                var EX = Encode.GetBytes(Sb.ToString());
                                                ClientSocket.BeginSend(EX, 0, EX.Length, SocketFlags.None, new AsyncCallback(ClientSocket_OnDataSent), null);
                                            }
                                        }
                                        // Plugin event
                                        #endregion

                                        ServerSocket.BeginSend(BUF, 0, BUF.Length, SocketFlags.None, new AsyncCallback(ServerSocket_OnDataSent), BUF.Length);
                                    }
                                    else
                                    {
                                        // Every other request gets a fresh upstream socket. The
                                        // new one is created before the old one is closed, so
                                        // ServerSocket never refers to a closed socket. Closing
                                        // the old one ends its pending read, which
                                        // ServerSocket_OnDataRead ignores because that read's
                                        // state is no longer the current socket.
                                        Socket PreviousServerSocket = ServerSocket;
                                        ServerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                                        ServerSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                                        PreviousServerSocket.Close();
                                        ServerSocket.BeginConnect(CurrentRequest.Host, CurrentRequest.Port, new AsyncCallback(ServerSocket_Connected), null);
                                    }


                                // Cleared only inside the completed-header branch, so partial
                                // header text survives between reads.
                                ClientSB = new StringBuilder();

                                }
                            }
                        }
                    }
                    
                    // A new array before the next receive stops a still-pending BeginSend to the
                    // server, which reads from the old array, from having its bytes overwritten.
                    ClientData = new byte[1024];
                    ClientSocket.BeginReceive(ClientData, 0, ClientData.Length, SocketFlags.None, new AsyncCallback(ClientSocket_OnDataRead), null);
                }
                else
                {
                    //Client disconnected
                    #region PLUGINS
                    // Plugin event
                    lock (Plugins)
                    {
                        foreach (SharpProxyPlugin plugin in Plugins)
                        {
                            try
                            {
                                // OnClientDisconnected gets the socket itself, since the request
                                // may be null or already disposed at this point.
                                plugin.OnClientDisconnected(ClientSocket);
                            }
                            catch (Exception e)
                            {
                                lock (SharpProxyService.PLUGINS_LOG)
                                    SharpProxyService.PLUGINS_LOG.Enqueue("Exception in plugin:" + plugin.PluginName + " message is:" + e.ToString() + "\r\n");
                            }
                        }
                    }
                    // Plugin event
                    #endregion
                    Dispose("Null bytes from client");
                }
            }
            catch
            {
                // Any exception during routing ends here, including ones from sockets already
                // closed by Dispose; Dispose returns at once if teardown already ran.
                Dispose("Error in Client on data read");
            }
        }

        /// <summary>
        /// Completion callback of the zero-length client send that the server and FTP read
        /// callbacks issue at end of stream. It closes the whole connection unless Dispose already
        /// ran.
        /// </summary>
        private void ClientSocket_FileSend(IAsyncResult ar)
        {
            if (!Disposed)
                Dispose("cache file sended OK");
        }
        
        /// <summary>
        /// Continues after the upstream connect. For CONNECT it tells the client the tunnel is
        /// open; otherwise it sends the request headers (HTTP) or the first queued command (FTP).
        /// In both cases it then starts the server read loop, passing the socket as state so stale
        /// reads can be recognised.
        /// </summary>
        private void ServerSocket_Connected(IAsyncResult ar)
        {
            try
            {
                ServerSocket.EndConnect(ar);
            }
            catch
            {
                // A failed connect, such as an unresolvable host or a refused port, closes the
                // client too; nothing has been sent to it yet.
                Dispose("Error on server connection");
                return;
            }

            if (ServerSocket.Connected)
            {
                try
                {
                    if (CurrentRequest.Method.Equals("CONNECT"))
                    {
                        // A fixed HTTP/1.0 success line followed by the blank line that ends the
                        // reply headers; after it the client treats the connection as a raw
                        // tunnel.
                        byte[] CONNECT = Encode.GetBytes("HTTP/1.0 200 Connection established\r\n\r\n");

                        #region PLUGINS
                        // Plugin event
                        lock (Plugins)
                        {
                            var Sb = new StringBuilder();
                            foreach (SharpProxyPlugin plugin in Plugins)
                            {
                                try
                                {
                                    // Plugins are shown the reply through BeforeSendDataToClient
                                    // before it is sent.
                                    SharpProxyPlugin.PluginVoidResult result = plugin.BeforeSendDataToClient(CONNECT, CONNECT.Length, CurrentRequest);
                                    if (result.DropImmediately)
                                        Dispose("Immediately drop by plugin");
                                    if (result.SendToClientSocket != null)
                                        Sb.Append(result.SendToClientSocket);
                                    if (result.WriteToPluginsLog != null)
                                        lock (SharpProxyService.PLUGINS_LOG)
                                            SharpProxyService.PLUGINS_LOG.Enqueue(plugin.PluginName + ": " + result.WriteToPluginsLog);
                                    if (result.DropClient)
                                        NeedToDispose = true;
                                }
                                catch (Exception e)
                                {
                                    lock (SharpProxyService.PLUGINS_LOG)
                                        SharpProxyService.PLUGINS_LOG.Enqueue("Exception in plugin:" + plugin.PluginName + " message is:" + e.ToString() + "\r\n");
                                }
                            }
                            if (Sb.ToString().Length > 0)
                            {
                                var EX = Encode.GetBytes(Sb.ToString());
                                ClientSocket.BeginSend(EX, 0, EX.Length, SocketFlags.None, new AsyncCallback(ClientSocket_OnDataSent), null);
                            }
                        }
                        // Plugin event
                        #endregion

                        ClientSocket.BeginSend(CONNECT, 0, CONNECT.Length, SocketFlags.None, new AsyncCallback(ClientSocket_OnDataSent), CONNECT.Length.ToString());
                    }
                    else
                    {
                        byte[] BUF;
                        // Proto decides what first goes upstream: "http" sends the full header
                        // text, and anything else sends one FTP command.
                        if (CurrentRequest.Proto.Equals("http"))
                        {
                            // GET and HEAD carry no body, so the byte counter stays at the 0 set
                            // when the request was built.
                            if (CurrentRequest.Method.Equals("GET") || CurrentRequest.Method.Equals("HEAD"))
                            {
                                BUF = Encode.GetBytes(CurrentRequest.Headers);
                            }
                            else
                            {
                                BUF = Encode.GetBytes(CurrentRequest.Headers);
                                // For other methods the header text counts toward the request
                                // length, so the POST check in ClientSocket_OnDataRead compares
                                // header plus forwarded body bytes with WholeLength.
                                // Headers.Length is a character count, which equals the byte count
                                // under ASCII.
                                DataSentLengthInstant = CurrentRequest.Headers.Length;
                            }
                        }
                        else
                        {
                            // Non-HTTP requests start the FTP dialogue with the first queued
                            // command; the rest are sent one per server reply from
                            // ServerSocket_OnDataRead.
                            BUF = Encode.GetBytes(CurrentRequest.CommandsNeedToSentToFTP.Dequeue());
                        }

                        WRITE("to_server", BUF, BUF.Length);

                        #region PLUGINS

                        // Plugin event
                        lock (Plugins)
                        {
                            var Sb = new StringBuilder();
                            foreach (SharpProxyPlugin plugin in Plugins)
                            {
                                try
                                {
                                    SharpProxyPlugin.PluginVoidResult result = plugin.BeforeSendDataToServer(BUF, BUF.Length, CurrentRequest);
                                    if (result.DropImmediately)
                                        Dispose("Immediately drop by plugin");
                                    if (result.SendToClientSocket != null)
                                        Sb.Append(result.SendToClientSocket);
                                    if (result.WriteToPluginsLog != null)
                                        lock (SharpProxyService.PLUGINS_LOG)
                                            SharpProxyService.PLUGINS_LOG.Enqueue(plugin.PluginName + ": " + result.WriteToPluginsLog);
                                    if (result.DropClient)
                                        NeedToDispose = true;
                                }
                                catch (Exception e)
                                {
                                    lock (SharpProxyService.PLUGINS_LOG)
                                        SharpProxyService.PLUGINS_LOG.Enqueue("Exception in plugin:" + plugin.PluginName + " message is:" + e.ToString() + "\r\n");
                                }
                            }
                            if (Sb.ToString().Length > 0)
                            {
                                var EX = Encode.GetBytes(Sb.ToString());
                                ClientSocket.BeginSend(EX, 0, EX.Length, SocketFlags.None, new AsyncCallback(ClientSocket_OnDataSent), null);
                            }
                        }
                        // Plugin event
                        #endregion

                        ServerSocket.BeginSend(BUF, 0, BUF.Length, SocketFlags.None, new AsyncCallback(ServerSocket_OnDataSent), BUF.Length);
                    }
                    // The socket itself is passed as state. ServerSocket_OnDataRead compares it
                    // with the current ServerSocket to ignore reads that belong to a replaced
                    // connection.
                    ServerSocket.BeginReceive(ServerData, 0, ServerData.Length, SocketFlags.None, new AsyncCallback(ServerSocket_OnDataRead), ServerSocket);
                }
                catch
                {
                    Dispose("Troubles after server connected");
                }
            }
            else
            {
                // Reached when EndConnect returned without an exception yet the socket does not
                // report itself connected.
                Dispose("Can't connect to server");
            }

        }
        
        /// <summary>
        /// Completion of any upstream send. Every BeginSend on ServerSocket passes its byte count
        /// as an int state, which is added to the request's upload total here before EndSend.
        /// </summary>
        private void ServerSocket_OnDataSent(IAsyncResult ar)
        {
            try
            {
                CurrentRequest.BytesUploaded += (int)ar.AsyncState;
                ServerSocket.EndSend(ar);
            }
            catch
            {
                Dispose("Server EndRead failed");
            }
        }

        /// <summary>
        /// Completion of any client send. After ending the send, it checks for a close that a
        /// plugin requested through DropClient.
        /// </summary>
        private void ClientSocket_OnDataSent(IAsyncResult ar)
        {
            try
            {
                ClientSocket.EndSend(ar);
            }
            catch
            {
                Dispose("Client EndRead failed");
            }

            // This is where a deferred DropClient takes effect, so plugin text queued just before
            // reaches the send path before the sockets are closed.
            if (NeedToDispose)
                Dispose("Later dispose at plugin");
        }

        /// <summary>
        /// Callback for each upstream read. The data first goes through OnServerDataArrived. For
        /// requests whose Proto is "http" it is then relayed to the client; other requests treat it
        /// as FTP control replies that drive the dialogue. A speed limit may pause the thread
        /// before the read is re-armed, and zero bytes mean the server closed.
        /// </summary>
        private void ServerSocket_OnDataRead(IAsyncResult ar)
        {
            if (ar.AsyncState != ServerSocket)
                return; // a read on the server socket of a request before the current one
            try
            {
                var DATA_SEND_SIZE = ServerSocket.EndReceive(ar);
                if (DATA_SEND_SIZE > 0)
                {
                    // The downloaded total counts every byte from the server, FTP control replies
                    // included.
                    CurrentRequest.BytesDownloaded += DATA_SEND_SIZE;
                    #region PLUGINS
                    // Plugin event
                    lock (Plugins)
                    {
                        var Sb = new StringBuilder();
                        foreach (SharpProxyPlugin plugin in Plugins)
                        {
                            try
                            {
                                SharpProxyPlugin.PluginVoidResult result = plugin.OnServerDataArrived(ServerData, DATA_SEND_SIZE, CurrentRequest);
                                if (result.DropImmediately)
                                    Dispose("Immediately drop by plugin");
                                if (result.SendToClientSocket != null)
                                    Sb.Append(result.SendToClientSocket);
                                if (result.WriteToPluginsLog != null)
                                    lock (SharpProxyService.PLUGINS_LOG)
                                        SharpProxyService.PLUGINS_LOG.Enqueue(plugin.PluginName + ": " + result.WriteToPluginsLog);
                                if (result.DropClient)
                                    NeedToDispose = true;
                            }
                            catch (Exception e)
                            {
                                lock (SharpProxyService.PLUGINS_LOG)
                                    SharpProxyService.PLUGINS_LOG.Enqueue("Exception in plugin:" + plugin.PluginName + " message is:" + e.ToString() + "\r\n");
                            }
                        }
                        if (Sb.ToString().Length > 0)
                        {
                            var EX = Encode.GetBytes(Sb.ToString());
                            ClientSocket.BeginSend(EX, 0, EX.Length, SocketFlags.None, new AsyncCallback(ClientSocket_OnDataSent), null);
                        }

                    }
                    // Plugin event
                    #endregion

                    WRITE("from_server", ServerData, DATA_SEND_SIZE);

                    // Only "http" data is relayed to the client; anything else is handled as FTP
                    // control-channel text and is not forwarded as such.
                    if (CurrentRequest.Proto.Equals("http"))
                    {
                        #region PLUGINS

                        // Plugin event
                        lock (Plugins)
                        {
                            var Sb = new StringBuilder();
                            foreach (SharpProxyPlugin plugin in Plugins)
                            {
                                try
                                {
                                    SharpProxyPlugin.PluginVoidResult result = plugin.BeforeSendDataToClient(ServerData, DATA_SEND_SIZE, CurrentRequest);
                                    if (result.DropImmediately)
                                        Dispose("Immediately drop by plugin");
                                    if (result.SendToClientSocket != null)
                                        Sb.Append(result.SendToClientSocket);
                                    if (result.WriteToPluginsLog != null)
                                        lock (SharpProxyService.PLUGINS_LOG)
                                            SharpProxyService.PLUGINS_LOG.Enqueue(plugin.PluginName + ": " + result.WriteToPluginsLog);
                                    if (result.DropClient)
                                        NeedToDispose = true;
                                }
                                catch (Exception e)
                                {
                                    lock (SharpProxyService.PLUGINS_LOG)
                                        SharpProxyService.PLUGINS_LOG.Enqueue("Exception in plugin:" + plugin.PluginName + " message is:" + e.ToString() + "\r\n");
                                }
                            }
                            if (Sb.ToString().Length > 0)
                            {
                                var EX = Encode.GetBytes(Sb.ToString());
                                ClientSocket.BeginSend(EX, 0, EX.Length, SocketFlags.None, new AsyncCallback(ClientSocket_OnDataSent), null);
                            }
                        }
                        // Plugin event
                        #endregion

                        ClientSocket.BeginSend(ServerData, 0, DATA_SEND_SIZE, SocketFlags.None, new AsyncCallback(ClientSocket_OnDataSent), DATA_SEND_SIZE.ToString());
                    }
                    else
                    {
                        // Replies are appended because a reply code can straddle two reads.
                        ServerSB.Append(Encode.GetString(ServerData, 0, DATA_SEND_SIZE));
                        string PSB = ServerSB.ToString();
                        // FTP reply 530 means not logged in. Matching "\r\n530" finds only a reply
                        // that follows a line break, not one at the very start of the buffer.
                        int NOT_LOGGED_IN = PSB.IndexOf("\r\n530");
                        if (NOT_LOGGED_IN > 0)
                        {
                            
                            // An HTTP/1.0 407 reply with a Basic Proxy-Authenticate challenge asks
                            // the client to resend with credentials. Content-length 3 matches the
                            // three spaces of body after the blank line.
                            string S =
                        @"HTTP/1.0 407 Unauth" +
                        "\r\n" +
                     "Proxy-Authenticate: Basic realm=\"Sharp Proxy need auth to get this file\"" +

                        "\r\n" +
                        "Content-length: 3" +
                        "\r\n" +
                        "Proxy-Connection: Keep-Alive" +
                        "\r\n" +
                        "\r\n" +
                        "   ";
                            // Plugins see this generated reply as client-bound data, just as they
                            // see relayed server bytes.
                            byte[] B = Encode.GetBytes(S);

                            #region PLUGINS

                            // Plugin event
                            lock (Plugins)
                            {
                                var Sb = new StringBuilder();
                                foreach (SharpProxyPlugin plugin in Plugins)
                                {
                                    try
                                    {
                                        SharpProxyPlugin.PluginVoidResult result = plugin.BeforeSendDataToClient(B, B.Length, CurrentRequest);
                                        if (result.DropImmediately)
                                            Dispose("Immediately drop by plugin");
                                        if (result.SendToClientSocket != null)
                                            Sb.Append(result.SendToClientSocket);
                                        if (result.WriteToPluginsLog != null)
                                            lock (SharpProxyService.PLUGINS_LOG)
                                                SharpProxyService.PLUGINS_LOG.Enqueue(plugin.PluginName + ": " + result.WriteToPluginsLog);
                                        if (result.DropClient)
                                            NeedToDispose = true;
                                    }
                                    catch (Exception e)
                                    {
                                        lock (SharpProxyService.PLUGINS_LOG)
                                            SharpProxyService.PLUGINS_LOG.Enqueue("Exception in plugin:" + plugin.PluginName + " message is:" + e.ToString() + "\r\n");
                                    }
                                }
                                if (Sb.ToString().Length > 0)
                                {
                                    var EX = Encode.GetBytes(Sb.ToString());
                                    ClientSocket.BeginSend(EX, 0, EX.Length, SocketFlags.None, new AsyncCallback(ClientSocket_OnDataSent), null);
                                }
                            }
                            // Plugin event
                            #endregion

                            ClientSocket.BeginSend(B, 0, B.Length, SocketFlags.None, new AsyncCallback(ClientSocket_OnDataSent), null);
                                   
                            // Emptying the command queue stops further FTP commands for this
                            // request.
                            CurrentRequest.CommandsNeedToSentToFTP = new Queue<string>();
                            // "\r\n530" is 5 characters, so the kept text starts just after the
                            // code and the same reply is not matched again on the next read.
                            string FINAL = PSB.Substring(NOT_LOGGED_IN + 5);
                            ServerSB = new StringBuilder(FINAL);
                        }

                        // 227 is the FTP passive-mode reply; it carries the data endpoint as six
                        // comma-separated numbers in parentheses.
                        int PASV = PSB.IndexOf("\r\n227");
                        if (PASV > 0)
                        {
                            string FINAL = PSB.Substring(PASV + 5);
                            // Takes the text between the first "(" after the code and the next ")"
                            // and splits it on commas into the six fields.
                            string[] Pasv = FINAL.Split(Convert.ToChar("("))[1].Split(Convert.ToChar(")"))[0].Split(Convert.ToChar(","));
                            FtpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                            // The port is the fifth field times 256 plus the sixth. Example:
                            // fields 4 and 1 give 4 * 256 + 1 = 1025.
                            int Port = Convert.ToInt32(Pasv[4]);
                            Port = Port * 256 + Convert.ToInt32(Pasv[5]);
                            // The first four fields joined with dots form the IPv4 address parsed
                            // below.
                            string Addr = Pasv[0] + "." + Pasv[1] + "." + Pasv[2] + "." + Pasv[3];
                    
                            // Connects to the data endpoint; FTPSocket_OnConnected sends RETR and
                            // starts reading the file.
                            FtpSocket.BeginConnect(IPAddress.Parse(Addr), Port, new AsyncCallback(FTPSocket_OnConnected), null);
                            // Keeps only the text after "\r\n227", so the same passive reply is
                            // not parsed twice.
                            ServerSB = new StringBuilder(FINAL);
                        }
                        else
                        {
                            // Any other reply moves the dialogue on by one queued command, so
                            // commands go out one per server read that contains no 227.
                            if (CurrentRequest.CommandsNeedToSentToFTP.Count > 0)
                            {

                                byte[] BUF = Encode.GetBytes(CurrentRequest.CommandsNeedToSentToFTP.Dequeue());
                                WRITE("to_server", BUF, BUF.Length);
                                #region PLUGINS
                                // Plugin event
                                lock (Plugins)
                                {
                                    var Sb = new StringBuilder();
                                    foreach (SharpProxyPlugin plugin in Plugins)
                                    {
                                        try
                                        {
                                            SharpProxyPlugin.PluginVoidResult result = plugin.BeforeSendDataToServer(BUF, BUF.Length, CurrentRequest);
                                            if (result.DropImmediately)
                                                Dispose("Immediately drop by plugin");
                                            if (result.SendToClientSocket != null)
                                                Sb.Append(result.SendToClientSocket);
                                            if (result.WriteToPluginsLog != null)
                                                lock (SharpProxyService.PLUGINS_LOG)
                                                    SharpProxyService.PLUGINS_LOG.Enqueue(plugin.PluginName + ": " + result.WriteToPluginsLog);
                                            if (result.DropClient)
                                                NeedToDispose = true;
                                        }
                                        catch (Exception e)
                                        {
                                            lock (SharpProxyService.PLUGINS_LOG)
                                                SharpProxyService.PLUGINS_LOG.Enqueue("Exception in plugin:" + plugin.PluginName + " message is:" + e.ToString() + "\r\n");
                                        }
                                    }
                                    if (Sb.ToString().Length > 0)
                                    {
                                        var EX = Encode.GetBytes(Sb.ToString());
                                        ClientSocket.BeginSend(EX, 0, EX.Length, SocketFlags.None, new AsyncCallback(ClientSocket_OnDataSent), null);
                                    }
                                }
                                // Plugin event
                                #endregion

                                ServerSocket.BeginSend(BUF, 0, BUF.Length, SocketFlags.None, new AsyncCallback(ServerSocket_OnDataSent), BUF.Length);
                            }
                        }

                    }

                    // The limit is reread from the request on every chunk, so a change to
                    // CurrentSpeedLimit takes effect on the next read.
                    BytesPerSecond = CurrentRequest.CurrentSpeedLimit;
                    if (BytesPerSecond > 0)
                    {
                        var ELAPSED_TIME = DateTime.Now - LastDataRecieveTime;
                        // The bytes allowed since the previous chunk at the current rate,
                        // truncated to int.
                        int BYTES_ALLOWED = (int)(ELAPSED_TIME.TotalSeconds * BytesPerSecond);
                        if (DATA_SEND_SIZE > BYTES_ALLOWED)
                        {
                            // The excess over the allowance is turned into a sleep long enough to
                            // send it at the limit. Example: a 2048 B/s limit with 0.25 s since
                            // the last chunk allows 512 bytes, so a 1024-byte chunk sleeps (1024 -
                            // 512) * 1000 / 2048 = 250 ms.
                            int ms = Convert.ToInt32((DATA_SEND_SIZE - BYTES_ALLOWED) * 1000 / BytesPerSecond);
                            // Sleeping blocks this callback before the next BeginReceive, which is
                            // what slows the transfer; the chunk itself was already handed to the
                            // client.
                            Thread.Sleep(ms);
                        }
                        LastDataRecieveTime = DateTime.Now;
                    }

                    // A fresh buffer for the next read, because the client send just started may
                    // still be reading the old array.
                    ServerData = new byte[1024];
                     ServerSocket.BeginReceive(ServerData, 0, ServerData.Length, SocketFlags.None, new AsyncCallback(ServerSocket_OnDataRead), ServerSocket);
                }
                else
                {
                    //Null bytes from server – disconnect

                    #region PLUGINS
                    // Plugin event
                    lock (Plugins)
                    {

                        foreach (SharpProxyPlugin plugin in Plugins)
                        {
                            try
                            {
                                // AfterServerDisconnected hooks run while the request is still
                                // attached; teardown follows from the zero-length send below.
                                plugin.AfterServerDisconnected(CurrentRequest);
                            }
                            catch (Exception e)
                            {
                                lock (SharpProxyService.PLUGINS_LOG)
                                    SharpProxyService.PLUGINS_LOG.Enqueue("Exception in plugin:" + plugin.PluginName + " message is:" + e.ToString() + "\r\n");
                            }
                        }
                    }
                    // Plugin event
                    #endregion


                    ClientSocket.BeginSend(ServerData, 0, 0, SocketFlags.None, new AsyncCallback(ClientSocket_FileSend), null); // disposes after what is still being sent to the client
                }
            }
            catch
            {
                // Exceptions from parsing a malformed 227 reply or from closed sockets end here
                // and close the connection.
                Dispose("Trouble on Server Data Read");
            }

        }
        
        /// <summary>
        /// Runs once the FTP data connection is up: the file path from the request URL becomes a
        /// RETR command sent on the control connection, and reading from the data connection
        /// begins.
        /// </summary>
        private void FTPSocket_OnConnected(IAsyncResult ar)
        {
            try
            {
                FtpSocket.EndConnect(ar);
                string PATH = CurrentRequest.URL.Split("/".ToCharArray(), 4)[3];
                byte[] RETR = Encode.GetBytes("RETR /" + PATH + "\r\n");

                #region PLUGINS

                // Plugin event
                lock (Plugins)
                {
                    var Sb = new StringBuilder();
                    foreach (SharpProxyPlugin plugin in Plugins)
                    {
                        try
                        {
                            SharpProxyPlugin.PluginVoidResult result = plugin.BeforeSendDataToServer(RETR, RETR.Length, CurrentRequest);
                            if (result.DropImmediately)
                                Dispose("Immediately drop by plugin");
                            if (result.SendToClientSocket != null)
                                Sb.Append(result.SendToClientSocket);
                            if (result.WriteToPluginsLog != null)
                                lock (SharpProxyService.PLUGINS_LOG)
                                    SharpProxyService.PLUGINS_LOG.Enqueue(plugin.PluginName + ": " + result.WriteToPluginsLog);
                            if (result.DropClient)
                                NeedToDispose = true;
                        }
                        catch (Exception e)
                        {
                            lock (SharpProxyService.PLUGINS_LOG)
                                SharpProxyService.PLUGINS_LOG.Enqueue("Exception in plugin:" + plugin.PluginName + " message is:" + e.ToString() + "\r\n");
                        }
                    }
                    if (Sb.ToString().Length > 0)
                    {
                        var EX = Encode.GetBytes(Sb.ToString());
                        ClientSocket.BeginSend(EX, 0, EX.Length, SocketFlags.None, new AsyncCallback(ClientSocket_OnDataSent), null);
                    }
                }
                // Plugin event
                #endregion

                ServerSocket.BeginSend(RETR, 0, RETR.Length, SocketFlags.None, new AsyncCallback(ServerSocket_OnDataSent), RETR.Length);
                // The file arrives on FtpSocket while replies keep coming on ServerSocket; the two
                // read loops run independently of each other.
                FtpSocket.BeginReceive(FtpData, 0, FtpData.Length, SocketFlags.None, new AsyncCallback(FTPSocket_OnDataRead), null);
            }
            catch
            {
                Dispose("Error on ftp socket connect");
            }
        }
        
        /// <summary>
        /// Callback for each FTP data read. It counts the bytes, passes them to OnFtpDataArrived
        /// and relays them raw to the client, applies the same throttle as the server loop and
        /// re-arms. End of stream closes the client connection after pending sends.
        /// </summary>
        private void FTPSocket_OnDataRead(IAsyncResult ar)
        {

            try
            {
                // The result is 0 when the server closes the data connection, which is how the end
                // of the file is detected.
                int DATA_SEND_SIZE = FtpSocket.EndReceive(ar);
                if (DATA_SEND_SIZE > 0)
                {
                    WRITE("from_ftp_server", FtpData, DATA_SEND_SIZE);
                    CurrentRequest.BytesDownloaded += DATA_SEND_SIZE;

                    #region PLUGINS

                    // Plugin event
                    lock (Plugins)
                    {
                        var Sb = new StringBuilder();
                        foreach (SharpProxyPlugin plugin in Plugins)
                        {
                            try
                            {
                                // OnFtpDataArrived is the only hook called for file bytes; no
                                // BeforeSendDataToClient call is made on this path.
                                SharpProxyPlugin.PluginVoidResult result = plugin.OnFtpDataArrived(FtpData, DATA_SEND_SIZE, CurrentRequest);
                                if (result.DropImmediately)
                                    Dispose("Immediately drop by plugin");
                                if (result.SendToClientSocket != null)
                                    Sb.Append(result.SendToClientSocket);
                                if (result.WriteToPluginsLog != null)
                                    lock (SharpProxyService.PLUGINS_LOG)
                                        SharpProxyService.PLUGINS_LOG.Enqueue(plugin.PluginName + ": " + result.WriteToPluginsLog);
                                if (result.DropClient)
                                    NeedToDispose = true;
                            }
                            catch (Exception e)
                            {
                                lock (SharpProxyService.PLUGINS_LOG)
                                    SharpProxyService.PLUGINS_LOG.Enqueue("Exception in plugin:" + plugin.PluginName + " message is:" + e.ToString() + "\r\n");
                            }
                        }
                        if (Sb.ToString().Length > 0)
                        {
                            var EX = Encode.GetBytes(Sb.ToString());
                            ClientSocket.BeginSend(EX, 0, EX.Length, SocketFlags.None, new AsyncCallback(ClientSocket_OnDataSent), null);
                        }
                    }
                    // Plugin event
                    #endregion

                    ClientSocket.BeginSend(FtpData, 0, DATA_SEND_SIZE, SocketFlags.None, new AsyncCallback(ClientSocket_OnDataSent), null);
                    
                    // Same throttle arithmetic as in ServerSocket_OnDataRead, sharing
                    // LastDataRecieveTime, so both read loops draw on one allowance.
                    BytesPerSecond = CurrentRequest.CurrentSpeedLimit;
                    if (BytesPerSecond > 0)
                    {
                        var ELAPSED_TIME = DateTime.Now - LastDataRecieveTime;
                        int BYTES_ALLOWED = (int)(ELAPSED_TIME.TotalSeconds * BytesPerSecond);
                        if (DATA_SEND_SIZE > BYTES_ALLOWED)
                        {
                            int ms = Convert.ToInt32((DATA_SEND_SIZE - BYTES_ALLOWED) * 1000 / BytesPerSecond);
                            Thread.Sleep(ms);
                        }
                        LastDataRecieveTime = DateTime.Now;
                    }

                    // Fresh buffer so the client send just started keeps reading unchanged bytes
                    // from the previous array.
                    FtpData = new byte[1024];
                    FtpSocket.BeginReceive(FtpData, 0, FtpData.Length, SocketFlags.None, new AsyncCallback(FTPSocket_OnDataRead), null);
                }
                else
                {
                    //Null bytes from server – disconnect
                    ClientSocket.BeginSend(FtpData, 0, 0, SocketFlags.None, new AsyncCallback(ClientSocket_FileSend), null); // disposes after what is still being sent to the client
                }
            }
            catch
            {
                Dispose("Error on FTP data read");
            }
        }

        /// <summary>
        /// Tears down the connection once. It fires the request-disposing hooks if a live request
        /// remains, disposes the request, closes the server, client and FTP sockets and clears
        /// those fields.
        /// </summary>
        public void Dispose(string DisposeReason)
        {
            // Guard that makes repeat calls return at once, whether they come from failing
            // callbacks or from plugins below.
            if (Disposed)
                return;
            // Set before the plugin hooks run, so a DropImmediately returned below re-enters
            // Dispose and comes straight back.
            Disposed = true;
            

            if (CurrentRequest != null && !CurrentRequest.IsDisposed)
            {
                #region PLUGINS
                // Plugin Event
                lock (Plugins)
                {
                    var Sb = new StringBuilder();
                    foreach (SharpProxyPlugin plugin in Plugins)
                    {
                        // Same hook sequence as when a request ends normally in
                        // ClientSocket_OnDataRead: the disposing hook first, then the request's
                        // own Dispose, then the after-disposal hook.
                        SharpProxyPlugin.PluginVoidResult result = plugin.OnProxyRequestDisposing(CurrentRequest);
                        if (result.DropImmediately)
                            Dispose("Immediately drop by plugin");
                        if (result.SendToClientSocket != null)
                            Sb.Append(result.SendToClientSocket);
                        if (result.WriteToPluginsLog != null)
                            lock (SharpProxyService.PLUGINS_LOG)
                                SharpProxyService.PLUGINS_LOG.Enqueue(plugin.PluginName + ": " + result.WriteToPluginsLog);
                        if (result.DropClient)
                            NeedToDispose = true;
                    }
                    if (Sb.ToString().Length > 0)
                    {
                        var EX = Encode.GetBytes(Sb.ToString());
                        // Text from plugins is queued to the client before that socket is shut
                        // down and closed below.
                        ClientSocket.BeginSend(EX, 0, EX.Length, SocketFlags.None, new AsyncCallback(ClientSocket_OnDataSent), null);
                    }
                }
              
                CurrentRequest.Dispose();
                lock (Plugins)
                {
                    foreach (SharpProxyPlugin plugin in Plugins)
                    {
                        plugin.AfterProxyRequestDisposed(CurrentRequest);
                    }
                }

                // Plugin Event
                #endregion
            }
            
            try
            {
                // Close with a timeout waits up to 2 seconds for queued data to be sent before
                // releasing the socket. Each socket has its own try, so a failure on one still
                // lets the others close.
                ServerSocket.Shutdown(SocketShutdown.Both);
                ServerSocket.Close(2);
            }
            catch
            {
            }

            try
            {
                ClientSocket.Shutdown(SocketShutdown.Both);
                ClientSocket.Close(2);
            }
            catch
            {
            }

            try
            {
                // FtpSocket exists only after a passive reply has been parsed, hence the null
                // check.
                if (FtpSocket != null)
                {
                    FtpSocket.Shutdown(SocketShutdown.Both);
                    FtpSocket.Close(2);
                }
            }
            catch
            {
            }
            // References are cleared after closing. Callbacks still pending on these sockets end
            // in their catch blocks or, for server reads, at the state check, and any Dispose they
            // call returns immediately.
            ClientSocket = null;
            ServerSocket = null;
            FtpSocket = null;
            CurrentRequest = null;
        }

        /// <summary>
        /// Plugin list supplied by the creator. Every traversal here locks the list object, so
        /// other code that locks the same list cannot change it mid-loop.
        /// </summary>
        private List<SharpProxyPlugin> Plugins;
    }
}
