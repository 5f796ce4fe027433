/*
 * Parses the raw text of a client request into a ProxyRequest, and declares the abstract contracts
 * that proxy plugins and inner services implement. The ProxyRequest constructor splits the text
 * into a request line, a table of uppercased header keys and the body after the blank line. From
 * these it derives the scheme, file path, host, port and lengths. Many plugin callbacks receive
 * that same request object and can change its public fields and header table. The Headers property
 * then rebuilds the text to forward from the current values. Plugin callbacks report back through
 * PluginVoidResult objects, which carry a drop flag, log text and text for the client socket.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Text;
using System.Collections.Generic;

namespace SharpProxyService
{
    #region "ProxyRequest"
    /// <summary>
    /// Parsing happens once, in the constructor; afterwards the object is a mutable set of fields
    /// shared with plugins, and only HeadersLength and WholeLength are recomputed, each time
    /// Headers is read.
    /// </summary>
    public class ProxyRequest
    {
        /// <summary>
        /// One set of credentials; each constructor fills more fields than the last, and any field
        /// not passed stays null.
        /// </summary>
        public class Authorization {
            public string UserName;
            public string Domain;
            public string Proto;
            public string Password;
            public Authorization(string _Proto, string _UserName) {
                UserName = _UserName;
                Proto = _Proto;

            }
            public Authorization(string _Proto, string _UserName, string _Domain) {
                UserName = _UserName;
                Proto = _Proto;
                Domain = _Domain;
            }
            public Authorization(string _Proto, string _UserName, string _Domain, string _Password) {
                UserName = _UserName;
                Proto = _Proto;
                Domain = _Domain;
                Password = _Password;
            }
        }
        #region Public

        /// <summary>
        /// Starts empty; nothing in this class adds to it.
        /// </summary>
        public List<Authorization> AUTHORIZATION = new List<Authorization>();

        /// <summary>
        /// Reads and writes SpeedLimit directly with no range check, so any long value can be
        /// stored.
        /// </summary>
        public long CurrentSpeedLimit
        {
            get { return SpeedLimit; }
            set { SpeedLimit = value; }
        }

        /// <summary>
        /// Starts empty and is never read here; its keys and values are whatever callers put in it.
        /// </summary>
        public Hashtable PluginData = new Hashtable();

        public string Host
        {
            get
            {
                return _Host;
            }
            set
            {
                _Host = value;
            }
        }
        public int Port
        {
            get
            {
                return _Port;
            }
            set
            {
                _Port = value;
            }
        }
        public string Method
        {
            get
            {
                return _Method;
            }
            set
            {
                _Method = value;
            }
        }
        public string Protocol
        {
            get
            {
                return _Protocol;
            }
            set
            {
                _Protocol = value;
            }
        }
        /// <summary>
        /// Read-only to callers: the header text length plus a valid Content-Length, set by the
        /// constructor and again by each read of Headers.
        /// </summary>
        public long WholeLength
        {
            get
            {
                return _WholeLength;
            }
        }

        public string URL
        {
            get
            {
                return _URL;
            }
            set
            {
                _URL = value;
            }
        }

        public string FileName
        {
            get
            {
                return _FileName;
            }
            set
            {
                _FileName = value;
            }
        }

        public string Proto
        {
            get
            {
                return _Proto;
            }
            set
            {
                _Proto = value;
            }
        }

        /// <summary>
        /// Keys are uppercased and keep their trailing colon, for example "HOST:", and values hold
        /// the text after the first space.
        /// </summary>
        public Hashtable HeadersFields = new Hashtable();

        public long BytesUploaded = 0;
        public long BytesDownloaded = 0;
        public bool IsDisposed = false;

        public IPAddress ClientIP;
        public Socket ClientSocket;

        /// <summary>
        /// Set by the constructor without the closing blank line, and by Headers with it, so a read
        /// of Headers makes it 2 larger for the same fields.
        /// </summary>
        public int HeadersLength = 0;

        /// <summary>
        /// Stays null unless Proto is exactly "ftp".
        /// </summary>
        public Queue<string> CommandsNeedToSentToFTP;

        public Hashtable ExtraLogData = new Hashtable();
        #endregion
        #region Private
        private int _Port;
        private long _WholeLength;
        private long SpeedLimit = -1;//-1 No Speed Limit (By Default)
        /// <summary>
        /// The body text after the blank line, appended unchanged by Headers.
        /// </summary>
        private string TheDataAfterHeaders = "";
        private string _Host = "";
        private string _Method = "";
        private string _Protocol = "";
        private string _URL = "";
        private string _FileName = "";
        private string _Proto = "";
        #endregion

        /// <summary>
        /// ClientSocket.RemoteEndPoint must be an IPEndPoint, or the cast throws before any parsing
        /// happens.
        /// </summary>
        public ProxyRequest(string AllHeaders, Socket _ClientSocket)
        {
            ClientSocket = _ClientSocket;
            ClientIP = ((IPEndPoint)(ClientSocket.RemoteEndPoint)).Address;

            string TheHeaders;
            // Turning CRLF into a lone CR lets one split on CR separate every line.
            TheHeaders = AllHeaders.Replace("\r\n", "\r");



            string[] Lines;
            string[] FirstLine;
            int i;

            

            Lines = TheHeaders.Split(Convert.ToChar("\r"));
            // Split() with no arguments splits on whitespace; missing tokens leave Method, URL or
            // Protocol as "".
            FirstLine = Lines[0].Split();//Get Method;URL and Protocol

            Method = FirstLine.Length > 0 ? FirstLine[0] : "";
            URL = FirstLine.Length > 1 ? FirstLine[1] : "";
            Protocol = FirstLine.Length > 2 ? FirstLine[2] : "";

            char[] Separator = new char[1];
            // CONNECT is matched case-insensitively and forces Proto to "http"; otherwise Proto is
            // the text before the first colon, and a URL without a colon, such as "/path", becomes
            // Proto in full.
            if (Method.ToUpper().Equals("CONNECT"))
            {
                Proto = "http";
               
            }
            else
            {
                Separator[0] = Convert.ToChar(":");
                Proto = URL.Split(Separator, 2)[0];
            }
          
            Separator[0] = Convert.ToChar(" ");
       for (i = 1; i < Lines.GetUpperBound(0) + 1; i++)
            {
                // Stops at the blank line that ends the headers, leaving i on its index; with no
                // blank line, i ends at Lines.Length.
                if (Lines[i].Length == 0)
                {
                    break;
                }
                string[] Headers;
                
                
                // Splits only at the first space, so "Host: example.com:8080" gives key "HOST:"
                // and value "example.com:8080".
                Headers = Lines[i].Split(Separator, 2);
                string HeaderKey = Headers[0].ToUpper();
                string HeaderValue = Headers.Length > 1 ? Headers[1] : "";
                // A repeated header is merged into one entry, its values joined with ", ".
                if (HeadersFields.ContainsKey(HeaderKey))
                {
                    HeadersFields[HeaderKey] = ((string)(HeadersFields[HeaderKey])) + ", " + HeaderValue;
                }
                else
                {
                    HeadersFields.Add(HeaderKey, HeaderValue);
                }
               

            }
            Separator[0] = Convert.ToChar("/");
            string[] URLParts = URL.Split(Separator, 4);
            if (URLParts.GetUpperBound(0) > 2)
            {
                FileName = "/" + URLParts[3];
            }

            StringBuilder TheString = new StringBuilder(Method + " " + FileName + " " + Protocol + "\r\n");

            foreach (string Key in HeadersFields.Keys)
            {
                // The proxy-only headers are left out of the text sent on; Headers applies the
                // same filter.
                if (!Key.Equals("PROXY-CONNECTION:") && !Key.Equals("PROXY-AUTHORIZATION:"))
                {
                    TheString.Append(Key + " " + ((string)(HeadersFields[Key])) + "\r\n");

                }
              
            }
            HeadersLength = TheString.ToString().Length;
            _WholeLength = HeadersLength;
            if (HeadersFields.ContainsKey("CONTENT-LENGTH:"))
            {
                long ContentLength;
                // A Content-Length that is not a number or is negative is ignored, so WholeLength
                // stays at the header length.
                if (long.TryParse((string)(HeadersFields["CONTENT-LENGTH:"]), out ContentLength) && ContentLength >= 0)
                {
                    _WholeLength += ContentLength;
                }
            }

            StringBuilder TheStringAfterHeaders = new StringBuilder();
            // Rebuilds the body starting at the blank line: every line but the last gets CRLF
            // back, and the last line gets none, so "\r\n\r\nbody" yields "\r\nbody".
            for (; i < Lines.GetUpperBound(0); i++)
            {
               
                TheString.Append(Lines[i] + "\r\n");
                TheStringAfterHeaders.Append(Lines[i] + "\r\n");
            }
              
            if (i <= Lines.GetUpperBound(0))
            {
                TheString.Append(Lines[i]);

                TheStringAfterHeaders.Append(Lines[i]);
            }


            string AfterHeaders = TheStringAfterHeaders.ToString();
            // Drops the CRLF contributed by the blank line, so "\r\nbody" becomes "body"; an empty
            // body ("\r\n") or no blank line at all leaves "".
            TheDataAfterHeaders = AfterHeaders.Length > 2 ? AfterHeaders.Substring(2) : "";

            string URLCopy;
            int SchemeEnd;

            char[] TheQuest = new char[1];
            TheQuest[0] = Convert.ToChar("?");
            // The query string is dropped before the host and port are found.
            URLCopy = URL.Split(TheQuest)[0];

            SchemeEnd = URLCopy.IndexOf("://");

            // Only a "://" after at least one character counts as a scheme; CONNECT targets such
            // as "example.com:443" take the else branch.
            if (SchemeEnd > 0)
            {
                //This is a normal request with ://
                URLCopy = URLCopy.Substring(SchemeEnd + 3);
                if (URLCopy.IndexOf(":") > 0)
                {
                    Host = URLCopy.Split(Convert.ToChar(":"))[0];
                    // For "example.com:8080/x" after the scheme, Host is "example.com", and
                    // removing "example.com:" then cutting at '/' leaves "8080".
                    Port = ParsePort(URLCopy.Replace(Host + ":", "").Split(Convert.ToChar("/"))[0]);
                }
                else
                {
                    // With no explicit port, the default is 443 for CONNECT (matched
                    // case-sensitively here), 21 for ftp, and 80 for anything else.
                    Host = URLCopy.Split("/"[0])[0];
                    if (Method.Equals("CONNECT"))
                    {
                        Port = 443;
                    }

                    if (Proto.Equals("ftp"))
                    {
                        Port = 21;
                    }


                    if ((!Method.Equals("CONNECT")) && (!Proto.Equals("ftp")))
                    {
                        Port = 80;
                    }
                }
            }
            else
            {
                // For "example.com:443", Host becomes "example.com" and the second part is parsed
                // as the port; any later colon-separated parts are ignored.
                if (URLCopy.IndexOf(":") > 0)
                {
                    string[] TheParts = URLCopy.Split(Convert.ToChar(":"));
                    Host = TheParts[0];
                    Port = ParsePort(TheParts[1]);
                }
                else
                {
                    Host = URLCopy;
                    if (Method.Equals("CONNECT"))
                    {
                        Port = 443;
                    }

                    if (Proto.Equals("ftp"))
                    {
                        Port = 21;
                    }


                    if ((!Method.Equals("CONNECT")) && (!Proto.Equals("ftp")))
                    {
                        Port = 80;
                    }
                }
            }

            //FTP
            if (Proto.Equals("ftp"))
            {
                // Queues an anonymous login followed by PASV, each already ending in CRLF.
                CommandsNeedToSentToFTP = new Queue<string>();
                CommandsNeedToSentToFTP.Enqueue("USER anonymous" + "\r\n");
                CommandsNeedToSentToFTP.Enqueue("PASS anonymous@ftpclient.example" + "\r\n");
                CommandsNeedToSentToFTP.Enqueue("PASV" + "\r\n");
            }
        }
        /// <summary>
        /// Rebuilds the request from the current Method, FileName, Protocol and HeadersFields, so
        /// plugin changes to them appear in the output; header order follows Hashtable enumeration,
        /// not arrival order.
        /// </summary>
        public string Headers
        {
            get
            {
                // Any exception while building makes the getter return null instead of throwing.
                try
                {
                    StringBuilder LocalString = new StringBuilder(_Method + " " + _FileName + " " + _Protocol + "\r\n");

                    foreach (string Key in HeadersFields.Keys)
                    {
                        if (!Key.Equals("PROXY-CONNECTION:") && !Key.Equals("PROXY-AUTHORIZATION:"))
                        {
                            LocalString.Append(Key + " " + ((string)(HeadersFields[Key])) + "\r\n");
                           
                        }
                    }

                    LocalString.Append("\r\n");

                    // Reading this property also overwrites HeadersLength and WholeLength, this
                    // time counting the closing CRLF.
                    HeadersLength = LocalString.ToString().Length;
                    _WholeLength = HeadersLength;
                    if (HeadersFields.ContainsKey("CONTENT-LENGTH:"))
                    {
                        long ContentLength;
                        if (long.TryParse((string)(HeadersFields["CONTENT-LENGTH:"]), out ContentLength) && ContentLength >= 0)
                        {
                            _WholeLength += ContentLength;
                        }
                    }


                    LocalString.Append(TheDataAfterHeaders);


                    return LocalString.ToString();
                }
                catch
                {
                    return null;
                }
            }
        }
        /// <summary>
        /// Accepts only 1 to 65535; otherwise it falls back to the same defaults as a URL with no
        /// port, so "abc" on a GET gives 80 and "0" on CONNECT gives 443.
        /// </summary>
        private int ParsePort(string PortText)
        {
            int ParsedPort;
            if (int.TryParse(PortText, out ParsedPort) && ParsedPort > 0 && ParsedPort <= 65535)
            {
                return ParsedPort;
            }
            if (Method.Equals("CONNECT"))
            {
                return 443;
            }
            if (Proto.Equals("ftp"))
            {
                return 21;
            }
            return 80;
        }
        #region Dispose
        /// <summary>
        /// Only sets IsDisposed; once it is true, further calls change nothing.
        /// </summary>
        public void Dispose() {
            if (!IsDisposed) {
                IsDisposed = true;
            }
        }
        #endregion


    }
    #endregion
    /// <summary>
    /// Base type for loadable plugins: a derived class gives its type, name, version and settings
    /// table, and handles the callbacks below.
    /// </summary>
    public abstract class SharpProxyPlugin
    {
       
        #region "Public Methods/Varaibles"
        #region "Public Constants"
        public enum PluginType { SYSTEM_PLUGIN = 0, AUTHORIZATOR = 1, ACL = 2, TRAFIC_CACHER = 3, TRAFIC_SHAPER = 4, EXTRA_FUNCTIONS = 5, DATA_MINER = 6 }
        public enum UnplugReason {ProxyIsShuttingDown=0,ExceptionHappens=1,UserAction=2} // The Plugin Can know how it was unplugged , By UI , By Service error , Or By Plugins manual delete 
        #endregion
        public abstract PluginType TheType
        {
            get;
        }
        public abstract string PluginName
        {
            get;
        }
        public abstract int PluginVersion
        {
            get;
        }
        public abstract Hashtable PluginSettings
        {
            get;
        }



        #endregion

        #region "Public Classes"
        /// <summary>
        /// No constructor sets DropImmediately, so it starts false unless assigned later.
        /// </summary>
        public class PluginVoidResult {
            public bool DropClient; // You can block the client , Notice!!!! Authorizator Plugins are called before ACL Plugins , So if a plugin of type Authorizator returned DropClient<=true , Then You have dropped the current client and the ACL Plugins are not even called And Access whould not be Granted , So please handel This situation In your Plugins
            public string WriteToPluginsLog;//When assigned , It whould be added to the proxy event viewer
            public string SendToClientSocket;//You can Send Client Anything in his underlying Socket
            public bool DropImmediately;//When set true in Authorizator plugin , You can drop the client immediately after he connected , The next pluins to be called are not called , This saving your time

            public PluginVoidResult(bool Drop, string WriteToLog, string SendToClient) {
                DropClient = Drop;
                WriteToPluginsLog = WriteToLog;
                SendToClientSocket = SendToClient;
            }
            public PluginVoidResult(string WriteToLog, string SendToClient) {
                WriteToPluginsLog = WriteToLog;
                SendToClientSocket = SendToClient;
                DropClient = false;
            }
            /// <summary>
            /// SendToClientSocket is left null here, as both fields are in the parameterless form.
            /// </summary>
            public PluginVoidResult(string WriteToLog) {
                WriteToPluginsLog = WriteToLog;
                DropClient = false;
            }
            public PluginVoidResult() {
                DropClient = false;
            }
        }
        #endregion

        #region "Plugin Events"
        //Events That The Plugin Can Handle
        public abstract PluginVoidResult OnClientConnected(Socket ClientSocket);
        public abstract void OnClientDisconnected(Socket ClientSocket);
        /// <summary>
        /// Callbacks that take a ProxyRequest get the shared object itself, so changes a plugin
        /// makes to it are seen by anything reading that request later.
        /// </summary>
        public abstract PluginVoidResult OnClientDataArrived(byte[] BYTES, int BytesCount, ProxyRequest CurrentProxyRequest);
        public abstract PluginVoidResult OnServerDataArrived(byte[] BYTES, int BytesCount, ProxyRequest CurrentProxyRequest);
        public abstract PluginVoidResult OnNewProxyRequestBuild(ProxyRequest CurrentProxyRequest);
        public abstract PluginVoidResult OnProxyRequestDisposing(ProxyRequest CurrentProxyRequest);
        public abstract PluginVoidResult BeforeSendDataToServer(byte[] BYTES, int BytesCount, ProxyRequest CurrentProxyRequest);
        public abstract PluginVoidResult BeforeSendDataToClient(byte[] BYTES, int BytesCount, ProxyRequest CurrentProxyRequest);
        public abstract void AfterProxyRequestDisposed(ProxyRequest DisposedRequest);
        public abstract void OnUnPlug(UnplugReason TheReason);
        public abstract void OnPlug(List<SharpProxyPlugin> TheAllLoadedPlugins);//Retern a list for the current loaded plugins
        public abstract PluginVoidResult OnFtpDataArrived(byte[] BYTES, int BytesCount, ProxyRequest CurrentProxyRequest);
        public abstract void AfterServerDisconnected(ProxyRequest CurrentRequest);
        public abstract void LoadPluginSettings(string CWD);
        /// <summary>
        /// Receives a Windows Forms form to use as the parent of any settings UI.
        /// </summary>
        public abstract void Show_Setting_For_User_To_Edit(System.Windows.Forms.Form TheMDIParent_Form);


        #endregion

    }
    /// <summary>
    /// Base type for services run alongside the proxy, exposing a name and version, start and stop
    /// hooks, and a settings UI.
    /// </summary>
    public abstract class SharpProxyInnerService {
        public abstract string ServiceName
        {
            get;

        }
        public abstract int ServiceVersion
        {
            get;
        }
        /// <summary>
        /// Receives a directory path string as CWD; OnStop is its counterpart.
        /// </summary>
        public abstract void OnStart(string CWD);
        public abstract void OnStop();
        public abstract void Show_Setting_For_User_To_Edit(System.Windows.Forms.Form TheMDIParent_Form);
    }
}
