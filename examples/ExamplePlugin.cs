using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Windows.Forms;
using SharpProxyService;

namespace SharpProxyExample
{
    // Logs each new request and refuses the hosts named in blockedhosts.txt (one host a line) in the service's folder
    public class ExamplePlugin : SharpProxyPlugin
    {
        private List<string> BlockedHosts = new List<string>();

        public override PluginType TheType { get { return PluginType.ACL; } }
        public override string PluginName { get { return "Example plugin"; } }
        public override int PluginVersion { get { return 1; } }
        public override Hashtable PluginSettings { get { return null; } }

        public override void LoadPluginSettings(string CWD)
        {
            string FileName = Path.Combine(CWD, "blockedhosts.txt");
            if (File.Exists(FileName))
                foreach (string Line in File.ReadAllLines(FileName))
                    if (Line.Trim().Length > 0) BlockedHosts.Add(Line.Trim().ToLower());
        }

        public override PluginVoidResult OnNewProxyRequestBuild(ProxyRequest CurrentProxyRequest)
        {
            string Log = CurrentProxyRequest.Method + " " + CurrentProxyRequest.URL + "\r\n";
            if (BlockedHosts.Contains(CurrentProxyRequest.Host.ToLower()))
                return new PluginVoidResult(true, Log, "HTTP/1.0 403 Forbidden\r\n\r\n");
            return new PluginVoidResult(Log);
        }

        public override void Show_Setting_For_User_To_Edit(Form TheMDIParent_Form)
        {
            Form Settings = new Form();
            Settings.Text = "Blocked hosts";
            Settings.MdiParent = TheMDIParent_Form;
            Settings.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, Text = string.Join("\r\n", BlockedHosts) });
            Settings.Show();
        }

        public override PluginVoidResult OnClientConnected(Socket ClientSocket) { return new PluginVoidResult(); }
        public override void OnClientDisconnected(Socket ClientSocket) { }
        public override PluginVoidResult OnClientDataArrived(byte[] BYTES, int BytesCount, ProxyRequest CurrentProxyRequest) { return new PluginVoidResult(); }
        public override PluginVoidResult OnServerDataArrived(byte[] BYTES, int BytesCount, ProxyRequest CurrentProxyRequest) { return new PluginVoidResult(); }
        public override PluginVoidResult OnProxyRequestDisposing(ProxyRequest CurrentProxyRequest) { return new PluginVoidResult(); }
        public override PluginVoidResult BeforeSendDataToServer(byte[] BYTES, int BytesCount, ProxyRequest CurrentProxyRequest) { return new PluginVoidResult(); }
        public override PluginVoidResult BeforeSendDataToClient(byte[] BYTES, int BytesCount, ProxyRequest CurrentProxyRequest) { return new PluginVoidResult(); }
        public override void AfterProxyRequestDisposed(ProxyRequest DisposedRequest) { }
        public override void OnUnPlug(UnplugReason TheReason) { }
        public override void OnPlug(List<SharpProxyPlugin> TheAllLoadedPlugins) { }
        public override PluginVoidResult OnFtpDataArrived(byte[] BYTES, int BytesCount, ProxyRequest CurrentProxyRequest) { return new PluginVoidResult(); }
        public override void AfterServerDisconnected(ProxyRequest CurrentRequest) { }
    }

    // Notes each start and stop in ExampleInnerService.log.txt in the service's folder
    public class ExampleInnerService : SharpProxyInnerService
    {
        private string LogFile;

        public override string ServiceName { get { return "Example inner service"; } }
        public override int ServiceVersion { get { return 1; } }

        public override void OnStart(string CWD)
        {
            LogFile = Path.Combine(CWD, "ExampleInnerService.log.txt");
            File.AppendAllText(LogFile, "Started\r\n");
        }

        public override void OnStop()
        {
            File.AppendAllText(LogFile, "Stopped\r\n");
        }

        public override void Show_Setting_For_User_To_Edit(Form TheMDIParent_Form)
        {
            Form Settings = new Form();
            Settings.Text = ServiceName;
            Settings.MdiParent = TheMDIParent_Form;
            Settings.Show();
        }
    }
}
