using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SharpProxyExample;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace SharpProxyService.Tests
{
    // The service as it starts itself, from a folder holding the example plugin and inner service, and a plugin file that is no assembly
    public class StartedService
    {
        public static readonly string CWD = Path.GetDirectoryName(typeof(SharpProxyService).Assembly.Location);
        internal readonly SharpProxyService Service = new SharpProxyService();
        public readonly int Port;

        public StartedService()
        {
            // The listener only finds a port no one holds. It is stopped again at once so the
            // service can bind that port from proxysettings.ini.
            TcpListener Free = Net.Listen();
            Port = Net.PortOf(Free);
            Free.Stop();
            // Logs from earlier runs are removed so that log checks only match this start, and the
            // inner service log reads exactly "Started\r\n".
            if (Directory.Exists(Path.Combine(CWD, "logs"))) Directory.Delete(Path.Combine(CWD, "logs"), true);
            File.Delete(Path.Combine(CWD, "ExampleInnerService.log.txt"));
            foreach (string Folder in new[] { "plugins", "InnerServices" })
            {
                Directory.CreateDirectory(Path.Combine(CWD, Folder));
                // The same assembly goes into both folders, so the plugin loader and the inner
                // service loader each find the example.
                File.Copy(Path.Combine(CWD, "ExamplePlugin.dll"), Path.Combine(CWD, Folder, "ExamplePlugin.dll"), true);
            }
            // This file makes the plugin loader log a load error, which
            // PluginFileThatIsNoAssemblyIsLogged checks.
            File.WriteAllText(Path.Combine(CWD, "plugins", "NotAnAssembly.dll"), "not an assembly");
            File.WriteAllText(Path.Combine(CWD, "blockedhosts.txt"), "localhost\r\n");
            File.WriteAllText(Path.Combine(CWD, "proxysettings.ini"), "IP=127.0.0.1\r\nPort=" + Port + "\r\n");
            Call("OnStart", new object[] { new string[0] });
            // Waits until the listener accepts connections, because tests may connect as soon as
            // the fixture is built.
            Soon(() => { try { using (Net.Send(Port)) return true; } catch (SocketException) { return false; } });
        }

        public void Call(string Name, params object[] Args)
        {
            // OnStart, OnPause, OnStop and ServerStart are non-public instance methods. An
            // exception they throw arrives wrapped in a TargetInvocationException.
            typeof(SharpProxyService).GetMethod(Name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Service, Args);
        }

        public static string Log()
        {
            // The month has no leading zero. A run that crosses into a new month reads a different
            // file.
            string Name = Path.Combine(CWD, "logs", DateTime.Now.Year + "_" + DateTime.Now.Month + "_plugins.log.txt");
            // FileShare.ReadWrite lets the test read while the service still holds the log open
            // for writing.
            using (FileStream Stream = new FileStream(Name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(Stream).ReadToEnd();
        }

        /// <summary>
        /// Tries up to 100 times, 100 ms apart, for about 10 s. Null or false means not found yet,
        /// and an IOException, such as a missing log, is retried. The last try's result or
        /// exception is passed on as is.
        /// </summary>
        public static T Soon<T>(Func<T> Found)
        {
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    T Value = Found();
                    if (Value != null && !Value.Equals(false)) return Value;
                }
                catch (IOException) { }
                Thread.Sleep(100);
            }
            return Found();
        }

        public static void LogHas(string Text)
        {
            // If the text never appears, Soon yields null. The assertion then still gets the
            // current log to show.
            Assert.Contains(Text, Soon(() => Log().Contains(Text) ? Log() : null) ?? Log());
        }
    }

    // Stop ends the shared service: it runs last
    public class StopLast : ITestCaseOrderer
    {
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> TestCases) where T : ITestCase
        {
            // OrderBy is stable and false sorts before true, so Stop runs last and the others keep
            // their order.
            return TestCases.OrderBy(Case => Case.TestMethod.Method.Name == "Stop");
        }
    }

    class UnplugRecorder : ExamplePlugin
    {
        public UnplugReason? Reason;
        public override void OnUnPlug(UnplugReason TheReason) { Reason = TheReason; }
    }

    class SpeedLimiter : ExamplePlugin
    {
        public override PluginVoidResult OnNewProxyRequestBuild(ProxyRequest CurrentProxyRequest)
        {
            CurrentProxyRequest.CurrentSpeedLimit = 4096;
            return new PluginVoidResult();
        }
    }

    /// <summary>
    /// The orderer is found by type and assembly name, so renaming either breaks the ordering.
    /// </summary>
    [TestCaseOrderer("SharpProxyService.Tests.StopLast", "SharpProxyService.Tests")]
    public class ServiceTests : IClassFixture<StartedService>
    {
        readonly StartedService Started;
        readonly int Port;

        public ServiceTests(StartedService _Started)
        {
            Started = _Started;
            Port = Started.Port;
        }

        static MainWindow Window()
        {
            // The service creates the window itself and may not have shown it yet.
            return StartedService.Soon(() => Application.OpenForms.OfType<MainWindow>().FirstOrDefault());
        }

        [Fact]
        public void Start()
        {
            foreach (string Folder in new[] { "plugins", "InnerServices", "logs" })
                Assert.True(Directory.Exists(Path.Combine(StartedService.CWD, Folder)));
            StartedService.LogHas("Loaded with index 0:\r\n");
            StartedService.LogHas("Loaded with index 6:\r\n");
            using (Socket Client = Net.Send(Port)) Assert.True(Client.Connected);
            Assert.True(Window().Visible);
        }

        [Fact]
        public void GetRelaysPathOnlyWithoutProxyHeaders()
        {
            TcpListener Origin = Net.Listen();
            Task<string> Got = Net.Origin(Origin, "HTTP/1.0 200 OK\r\nContent-Length: 5\r\n\r\nhello");
            // The absolute URI must reach the origin as a bare path, with every Proxy- header
            // removed.
            string Answer = Net.Ask(Port, "GET http://127.0.0.1:" + Net.PortOf(Origin) + "/dir/page?x=1 HTTP/1.0\r\nHost: 127.0.0.1\r\nProxy-Connection: keep-alive\r\nProxy-Authorization: Basic eDp5\r\n\r\n");
            Assert.Equal("HTTP/1.0 200 OK\r\nContent-Length: 5\r\n\r\nhello", Answer);
            Assert.StartsWith("GET /dir/page?x=1 HTTP/1.0\r\n", Got.Result);
            // Header names are expected upper-cased on the way out. That is why the next check
            // compares in upper case.
            Assert.Contains("HOST: 127.0.0.1\r\n", Got.Result);
            Assert.DoesNotContain("PROXY-", Got.Result.ToUpper());
        }

        [Fact]
        public void PostBodyInLaterPacketsReachesOrigin()
        {
            TcpListener Origin = Net.Listen();
            Task<string> Got = Net.Origin(Origin, "HTTP/1.0 201 Created\r\n\r\n");
            // Content-Length 11 is "hello " plus "world", sent in two packets after the headers.
            string Answer = Net.Ask(Port, "POST http://127.0.0.1:" + Net.PortOf(Origin) + "/form HTTP/1.0\r\nContent-Length: 11\r\n\r\n", "hello ", "world");
            Assert.Equal("HTTP/1.0 201 Created\r\n\r\n", Answer);
            Assert.EndsWith("\r\n\r\nhello world", Got.Result);
        }

        [Fact]
        public void NextRequestOnOneConnectionIsAnswered()
        {
            TcpListener Origin = Net.Listen();
            string Url = "http://127.0.0.1:" + Net.PortOf(Origin);
            Net.Origin(Origin, "HTTP/1.1 200 OK\r\nContent-Length: 1\r\n\r\na", true);
            using (Socket Client = Net.Send(Port, "GET " + Url + "/a HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n"))
            {
                Assert.EndsWith("\r\n\r\na", Net.Read(Client, Got => Got.EndsWith("\r\n\r\na")));
                // The origin is prepared for the second request before it is sent on the same
                // client connection.
                Net.Origin(Origin, "HTTP/1.1 200 OK\r\nContent-Length: 1\r\n\r\nb", true);
                Net.More(Client, "GET " + Url + "/b HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
                Assert.EndsWith("\r\n\r\nb", Net.Read(Client, Got => Got.EndsWith("\r\n\r\nb")));
            }
        }

        [Fact]
        public void ConnectTunnelsBothWays()
        {
            TcpListener Origin = Net.Listen();
            using (Socket Client = Net.Send(Port, "CONNECT 127.0.0.1:" + Net.PortOf(Origin) + " HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n"))
            using (Socket Server = Origin.AcceptSocket())
            {
                // After this reply, bytes pass through raw in both directions.
                Assert.Equal("HTTP/1.0 200 Connection established\r\n\r\n", Net.Read(Client, Got => Got.EndsWith("\r\n\r\n")));
                Net.More(Client, "ping");
                Assert.Equal("ping", Net.Read(Server, Got => Got.Length >= 4));
                Net.More(Server, "pong");
                Assert.Equal("pong", Net.Read(Client, Got => Got.Length >= 4));
            }
        }

        [Fact]
        public void FtpFileReachesClient()
        {
            TcpListener Server = Net.Listen();
            Task<string> Retr = Net.Ftp(Server, "230 Logged in\r\n", "file bytes");
            Assert.Equal("file bytes", Net.Ask(Port, "GET ftp://127.0.0.1:" + Net.PortOf(Server) + "/dir/file.txt HTTP/1.0\r\n\r\n"));
            Assert.Equal("RETR /dir/file.txt", Retr.Result);
        }

        [Fact]
        public void FtpLoginRefusedAnswers407()
        {
            TcpListener Server = Net.Listen();
            Task<string> Pass = Net.Ftp(Server, "530 Login incorrect\r\n", "");
            Assert.StartsWith("HTTP/1.0 407 Unauth\r\n", Net.Ask(Port, "GET ftp://127.0.0.1:" + Net.PortOf(Server) + "/file HTTP/1.0\r\n\r\n"));
            Assert.StartsWith("PASS", Pass.Result);
        }

        [Fact]
        public void SpeedLimitSetByPluginSlowsHttpAndFtp()
        {
            SpeedLimiter Limiter = new SpeedLimiter();
            // Plugins is a static list that the service's threads read, so it is changed only
            // under its lock. The finally block removes the limiter so other tests sharing the
            // service are not slowed.
            lock (SharpProxyService.Plugins) SharpProxyService.Plugins.Add(Limiter);
            try
            {
                string Body = new string('x', 8192);
                TcpListener Origin = Net.Listen();
                Net.Origin(Origin, "HTTP/1.0 200 OK\r\n\r\n" + Body);
                Stopwatch Clock = Stopwatch.StartNew();
                Assert.EndsWith(Body, Net.Ask(Port, "GET http://127.0.0.1:" + Net.PortOf(Origin) + "/big HTTP/1.0\r\n\r\n"));
                // 8192 bytes is twice the 4096 limit. The range allows slack on a loaded machine.
                Assert.InRange(Clock.ElapsedMilliseconds, 1000, 5000);
                TcpListener Server = Net.Listen();
                Net.Ftp(Server, "230 Logged in\r\n", Body);
                Clock.Restart();
                Assert.Equal(Body, Net.Ask(Port, "GET ftp://127.0.0.1:" + Net.PortOf(Server) + "/big HTTP/1.0\r\n\r\n"));
                Assert.InRange(Clock.ElapsedMilliseconds, 1000, 5000);
            }
            finally
            {
                lock (SharpProxyService.Plugins) SharpProxyService.Plugins.Remove(Limiter);
            }
        }

        [Fact]
        public void MainWindowMenusShowSettings()
        {
            MainWindow TheWindow = Window();
            List<string> Listed = new List<string>();
            // Menus and MdiChildren belong to the window's UI thread, so they are only touched
            // through Invoke.
            TheWindow.Invoke((MethodInvoker)delegate
            {
                foreach (ToolStripMenuItem Menu in TheWindow.MainMenuStrip.Items)
                {
                    Menu.ShowDropDown();
                    foreach (ToolStripItem Entry in Menu.DropDownItems) Listed.Add(Menu.Text + "/" + Entry.Text);
                    // Clicking the first entry opens its settings as an MDI child. The second
                    // assertion checks those titles.
                    Menu.DropDownItems[0].PerformClick();
                    Menu.HideDropDown();
                }
            });
            Assert.Equal(new[] { "Plugins/Example plugin", "Inner services/Example inner service" }, Listed);
            Assert.Equal(new[] { "Blocked hosts", "Example inner service" }, (string[])TheWindow.Invoke((Func<string[]>)(() => TheWindow.MdiChildren.Select(Child => Child.Text).ToArray())));
        }

        [Fact]
        public void PluginLoadedSeesAndRefusesRequests()
        {
            StartedService.LogHas("Found: Example plugin in ");
            StartedService.LogHas("Loaded with index 2:\r\nExample plugin\r\n");
            TcpListener Blocked = Net.Listen();
            string Refused = "GET http://localhost:" + Net.PortOf(Blocked) + "/secret HTTP/1.1\r\n\r\n";
            Assert.Equal("HTTP/1.0 403 Forbidden\r\n\r\n", Net.Ask(Port, Refused));
            StartedService.LogHas("Example plugin: GET http://localhost:");
            // and as the next request on one connection; the refused host is never connected to
            TcpListener Origin = Net.Listen();
            Net.Origin(Origin, "HTTP/1.1 200 OK\r\nContent-Length: 1\r\n\r\na", true);
            using (Socket Client = Net.Send(Port, "GET http://127.0.0.1:" + Net.PortOf(Origin) + "/a HTTP/1.1\r\n\r\n"))
            {
                Assert.EndsWith("\r\n\r\na", Net.Read(Client, Got => Got.EndsWith("\r\n\r\na")));
                Net.More(Client, Refused);
                Assert.EndsWith("HTTP/1.0 403 Forbidden\r\n\r\n", Net.Read(Client));
            }
            // This pause gives a late connection to the blocked listener time to show up before
            // Pending is checked.
            Thread.Sleep(300);
            Assert.False(Blocked.Pending());
        }

        [Fact]
        public void InnerServiceLoadedAndStarted()
        {
            StartedService.LogHas("Found service: Example inner service in ");
            Assert.Equal("Started\r\n", File.ReadAllText(Path.Combine(StartedService.CWD, "ExampleInnerService.log.txt")));
        }

        [Fact]
        public void PluginFileThatIsNoAssemblyIsLogged()
        {
            // The text matches the log's wording exactly, two spaces included.
            StartedService.LogHas("Error on loading  from file: ");
            StartedService.LogHas("NotAnAssembly.dll error message: ");
        }

        [Fact]
        public void PauseHoldsClientsUntilContinue()
        {
            TcpListener Origin = Net.Listen();
            string Request = "GET http://127.0.0.1:" + Net.PortOf(Origin) + "/ HTTP/1.0\r\n\r\n";
            Task<string> First = Net.Origin(Origin, "HTTP/1.0 200 OK\r\n\r\nfirst");
            Started.Call("OnPause");
            using (Socket Waiting = Net.Send(Port, Request))
            {
                // While paused, the origin gets nothing for a full second.
                Assert.False(First.Wait(1000));
                Started.Call("OnContinue");
                Assert.Equal("HTTP/1.0 200 OK\r\n\r\nfirst", Net.Read(Waiting));
            }
            Net.Origin(Origin, "HTTP/1.0 200 OK\r\n\r\nsecond");
            Assert.Equal("HTTP/1.0 200 OK\r\n\r\nsecond", Net.Ask(Port, Request));
        }

        [Fact]
        public void Stop()
        {
            UnplugRecorder Recorder = new UnplugRecorder();
            // The recorder shows which reason the service passes to OnUnPlug.
            lock (SharpProxyService.Plugins) SharpProxyService.Plugins.Add(Recorder);
            MainWindow TheWindow = Window();
            Started.Call("OnStop");
            Assert.Throws<SocketException>(() => Net.Send(Port));
            Assert.Equal(SharpProxyPlugin.UnplugReason.ProxyIsShuttingDown, Recorder.Reason);
            Assert.Equal("Started\r\nStopped\r\n", File.ReadAllText(Path.Combine(StartedService.CWD, "ExampleInnerService.log.txt")));
            Assert.True(StartedService.Soon(() => !TheWindow.Visible));

            // The listener's start on a port that is taken logs the error and stops the service
            TcpListener Taken = new TcpListener(IPAddress.Loopback, Port);
            Taken.Start();
            // Reason is cleared so the check below proves this failed start unplugged the plugins
            // again.
            Recorder.Reason = null;
            Started.Call("ServerStart");
            Taken.Stop();
            StartedService.LogHas("Error on start System.Net.Sockets.SocketException");
            Assert.Equal(SharpProxyPlugin.UnplugReason.ProxyIsShuttingDown, Recorder.Reason);
        }
    }
}
