/*
 * Runs as a Windows service that loads plugin and inner-service DLLs from folders beside the
 * executable and accepts TCP clients on the configured address and port. OnStart reads the
 * settings file, creates the plugins, InnerServices and logs folders, loads the DLLs, and then
 * starts background threads for log writing, client pruning and accepting connections. Every part
 * shares the static PLUGINS_LOG queue: producers lock it and enqueue lines, and LogWriter drains
 * them to a monthly file. Each accepted socket is first offered to every plugin, and the sockets
 * that are kept are wrapped in MyBlockingClient and stay in Clients until DropDisposed removes
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.ServiceProcess;
using System.Threading;
using System.Reflection;
using System.IO;
using System.Windows.Forms;
namespace SharpProxyService
{
	class SharpProxyService:ServiceBase
	{
		/// <summary>
		/// Every writer locks the queue itself before enqueueing. Entries are written raw, so each
		/// should carry its own "\r\n".
		/// </summary>
		public static Queue<string> PLUGINS_LOG = new Queue<string>();
		/// <summary>
		/// Holds the plugins ordered by TheType in LoadPlugins. ServerStart and OnStop lock this
		/// list.
		/// </summary>
		public static List<SharpProxyPlugin> Plugins = new List<SharpProxyPlugin>();
		public  static List<SharpProxyInnerService> InnerServices = new List<SharpProxyInnerService>();
		/// <summary>
		/// Set in OnStart. Every folder and file path is built by appending to it, so it must be
		/// set before LoadPlugins and the threads run.
		/// </summary>
		public static string CWD = "";
		public const string TheServiceName = "Sybeza's Sharp Proxy Server";



		public SharpProxyService()
		{
			ServiceName = TheServiceName;
			EventLog.Log = "Application";
			CanHandlePowerEvent=true;
			CanHandleSessionChangeEvent=true;
			CanPauseAndContinue=true;
			CanShutdown=true;
		 	CanStop=true;
		 
		}

		static void Main()
		{
            ServiceBase.Run(new SharpProxyService());
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
		}

		/// <summary>
		/// Order matters here: CWD and MyConfig must exist before LoadPlugins and ServerStart use
		/// them. LoadPlugins runs before the log thread starts, so its messages wait in the queue
		/// and are written on the first pass.
		/// </summary>
		protected override void OnStart(string[] args)
		{
			base.OnStart(args);
			CWD = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

			MyConfig = new Config(CWD + @"\proxysettings.ini");
			MyConfig.LoadOrSetDefaults();
			if(!Directory.Exists(CWD + @"\InnerServices")) Directory.CreateDirectory(CWD + @"\InnerServices");
			if(!Directory.Exists(CWD + @"\plugins")) Directory.CreateDirectory(CWD + @"\plugins");
			if (!Directory.Exists(CWD + @"\logs")) Directory.CreateDirectory(CWD + @"\logs");
			LoadPlugins();
			LogWriterThread = new Thread(this.LogWriter) { IsBackground = true };
			LogWriterThread.Start();
			DropDisposedThread = new Thread(this.DropDisposed) { IsBackground = true };
			DropDisposedThread.Start();
			ServerStartThread = new Thread(this.ServerStart) { IsBackground = true };
			ServerStartThread.Start();
			DropDisposedThread = new Thread(this.DropDisposed) { IsBackground = true };
			DropDisposedThread.Start();
			
			
		}
		

	

		/// <summary>
		/// Instantiates every type whose direct base type is SharpProxyPlugin, matched by full type
		/// name. A failing assembly or type is logged and skipped.
		/// </summary>
		private void LoadPlugins()
		{
			List<SharpProxyPlugin> FoundPlugins = new List<SharpProxyPlugin>();
			foreach (string file in Directory.GetFiles(CWD + @"\plugins", "*.dll"))
			{
				try
				{
					Assembly asm = Assembly.LoadFile(file);
					foreach (Type ExportedType in asm.GetTypes())
					{
						if (ExportedType.BaseType.ToString().Equals("SharpProxyService.SharpProxyPlugin"))
						{
							try
							{
								SharpProxyPlugin FoundPlugin = (SharpProxyPlugin)asm.CreateInstance(ExportedType.ToString());
								FoundPlugins.Add(FoundPlugin);
								lock (PLUGINS_LOG)
									PLUGINS_LOG.Enqueue("Found: " + FoundPlugin.PluginName + " in " + file + "\r\n");
							}
							catch (Exception plugexc)
							{
								lock (PLUGINS_LOG)
									PLUGINS_LOG.Enqueue("Error on loading plugin: " + ExportedType.ToString() + " from file: " + file + " error message: " + plugexc.ToString() + "\r\n");
							}
						}
					}
				}
				catch (Exception exc)
				{
					lock (PLUGINS_LOG)
						PLUGINS_LOG.Enqueue("Error on loading  from file: " + file + " error message: " + exc.ToString() + "\r\n");
				}
			}

			try
			{
			string LoadedList = "";
			// Only TheType values 0 to 6 are kept, in ascending order. A plugin with any other
			// value is logged as found but never added. For example, found types 3, 0, 3 are added
			// as 0, 3, 3, and the two 3s keep their discovery order.
			for (int i = 0; i < 7; i++)
			{
				LoadedList += "Loaded with index " + i.ToString() + ":\r\n";
				foreach (SharpProxyPlugin Plug in FoundPlugins)
				{
					if ((int)Plug.TheType == i)
					{
						Plugins.Add(Plug);
						LoadedList += Plug.PluginName + "\r\n";
					}
				}
			}
			lock (PLUGINS_LOG)
				PLUGINS_LOG.Enqueue(LoadedList + "\r\n");

			// Every plugin loads its settings before any OnPlug call, so in OnPlug each one sees
			// the whole list already configured.
			foreach (SharpProxyPlugin Plug in Plugins)
				Plug.LoadPluginSettings(CWD);
			foreach (SharpProxyPlugin Plug in Plugins)
				Plug.OnPlug(Plugins);
			// The window thread starts inside the try, so an exception from any plugin's settings
			// or OnPlug skips the window.
			MainWindowThread = new Thread(this.MainWindowShow) { IsBackground = true };
			MainWindowThread.Start(); 

			}
			catch (Exception exc)
			{
				lock (PLUGINS_LOG)
					PLUGINS_LOG.Enqueue("Error on start " + exc.ToString() + "\r\n");
			}



			// Inner services use the same scan, matched on direct base SharpProxyInnerService.
			// Each one is then started with CWD while the InnerServices lock is held.
			foreach (string file in Directory.GetFiles(CWD + @"\InnerServices", "*.dll"))
			{
				try
				{
					Assembly asm = Assembly.LoadFile(file);
					foreach (Type ExportedType in asm.GetTypes())
					{
						if (ExportedType.BaseType.ToString().Equals("SharpProxyService.SharpProxyInnerService"))
						{
							try
							{
								SharpProxyInnerService FoundService = (SharpProxyInnerService)asm.CreateInstance(ExportedType.ToString());
								lock (InnerServices) InnerServices.Add(FoundService);
								lock (PLUGINS_LOG)
									PLUGINS_LOG.Enqueue("Found service: " + FoundService.ServiceName + " in " + file + "\r\n");
							}
							catch (Exception plugexc)
							{
								lock (PLUGINS_LOG)
									PLUGINS_LOG.Enqueue("Error on loading service: " + ExportedType.ToString() + " from file: " + file + " error message: " + plugexc.ToString() + "\r\n");
							}
						}
					}
				}
				catch (Exception exc)
				{

					lock (PLUGINS_LOG)
						PLUGINS_LOG.Enqueue("Error on loading service from file: " + file + " error message: " + exc.ToString() + "\r\n");

				}
			}
			lock (InnerServices)
				foreach (SharpProxyInnerService InSerPlug in InnerServices)
					InSerPlug.OnStart(CWD);
		}
		private  MainWindow TheMainWindow;
		/// <summary>
		/// Disposes any earlier window and then shows a new one modally, so this thread blocks
		/// until the window closes.
		/// </summary>
		private void MainWindowShow()
		{
			if (TheMainWindow != null)
			{
				try { TheMainWindow.Dispose(); }
				catch { }
			}
			try
			{
				TheMainWindow = new MainWindow();
				TheMainWindow.ShowDialog();
			}
			catch(Exception exc)
			{
				MessageBox.Show("Error on main window " + exc.ToString());
			}
			
		}
		
		 
		 

		/// <summary>
		/// Stops and clears the inner services, then closes the listener, waits briefly for the
		/// threads, unplugs the plugins and finally asks the window to close on its own thread.
		/// Each step swallows its exceptions, so one failure does not block the rest.
		/// </summary>
		protected override void OnStop()
		{
			lock (InnerServices)
			{
				foreach (SharpProxyInnerService plug in InnerServices)
				{
					try { plug.OnStop(); }
					catch { }
				}
				InnerServices.Clear();
			}

			// Closing the socket ends a blocking Accept in ServerStart with an exception.
			try { Proxy.Close(); }
			catch { }
			try { ServerStartThread.Join(100); }
			catch { }
			try { DropDisposedThread.Join(1000); }
			catch { }
			try { MainWindowThread.Join(100); }
			catch { }
			lock (Plugins)
			{
				foreach (SharpProxyPlugin plug in Plugins)
				{
					try { plug.OnUnPlug(SharpProxyPlugin.UnplugReason.ProxyIsShuttingDown); }
					catch { }
				}
			}
			try { LogWriterThread.Join(100); }
			catch { }
			try { TheMainWindow.Invoke(new MethodInvoker(TheMainWindow.Close)); }
			catch { }
			
			base.OnStop();
			GC.Collect();
		}

		/// <summary>
		/// Suspends the accept, pruning and log threads. OnContinue resumes the same three, and the
		/// window thread is left alone.
		/// </summary>
		protected override void OnPause()
		{
			base.OnPause();
			ServerStartThread.Suspend();
			DropDisposedThread.Suspend();
			LogWriterThread.Suspend();
		}

		protected override void OnContinue()
		{
			base.OnContinue();
			ServerStartThread.Resume();
			DropDisposedThread.Resume();
			LogWriterThread.Resume();
		}

		/// <summary>
		/// Repeats OnStop's socket, thread and plugin steps, but leaves the inner services and the
		/// window untouched.
		/// </summary>
		protected override void OnShutdown()
		{
			base.OnShutdown();
			try { Proxy.Close(); }
			catch { }
			try { ServerStartThread.Join(100); }
			catch { }
			try { DropDisposedThread.Join(1000); }
			catch { }
			 
			lock (Plugins)
			{
				foreach (SharpProxyPlugin plug in Plugins)
				{
					try { plug.OnUnPlug(SharpProxyPlugin.UnplugReason.ProxyIsShuttingDown); }
					catch { }
				}
			}
			try { LogWriterThread.Join(100); }
			catch { }
			GC.Collect();
		}

		protected override void OnCustomCommand(int command)
		{
			base.OnCustomCommand(command);
		}

		protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
		{
			return base.OnPowerEvent(powerStatus);
		}

		/// <summary>
		/// Waits up to 200 ms for the current window thread and then starts a new one either way.
		/// MainWindowShow disposes the earlier window first.
		/// </summary>
		protected override void OnSessionChange(SessionChangeDescription changeDescription)
		{
			base.OnSessionChange(changeDescription);
			try { MainWindowThread.Join(200); }
			catch { }
			try
			{
				MainWindowThread = new Thread(this.MainWindowShow) { IsBackground = true };
				MainWindowThread.Start();
			}
			catch { }
		}
		public static Config MyConfig;
		
		Thread ServerStartThread;
		Thread DropDisposedThread;
		Thread LogWriterThread;
		Thread MainWindowThread;
		Socket Proxy;
		/// <summary>
		/// Replaced by a new list at the start of ServerStart. All access locks the list itself.
		/// </summary>
		public static List<MyBlockingClient> Clients = new  List<MyBlockingClient>(); 

		private
			ASCIIEncoding Encode = new ASCIIEncoding();
		#region LogWriter
		/// <summary>
		/// Polls PLUGINS_LOG every 100 ms and appends the waiting entries as ASCII to
		/// logs\{year}_{month}_plugins.log.txt. The month has no leading zero, so month 3 gives
		/// Y_3_plugins.log.txt.
		/// </summary>
		private void LogWriter()
		{
			if (!Directory.Exists(SharpProxyService.CWD + @"\logs")) Directory.CreateDirectory(SharpProxyService.CWD + @"\logs");
			FileStream PluginsLogFile = null;
			int LoggingYear = DateTime.Now.Year;
			int LoggingMonth = DateTime.Now.Month;
			try
			{
				PluginsLogFile = System.IO.File.Open(CWD + @"\logs\" + LoggingYear.ToString() + "_" + LoggingMonth.ToString() + "_plugins.log.txt", FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.Read);
			}
			catch (Exception e)
			{	EventLog.WriteEntry(e.ToString());	}

			while (true)
			{
				System.Threading.Thread.Sleep(100);
				// When the month changes, the old file is closed and the new month's file is
				// opened for append.
				if (LoggingYear != DateTime.Now.Year || LoggingMonth != DateTime.Now.Month)
				{
					LoggingYear = DateTime.Now.Year;
					LoggingMonth = DateTime.Now.Month;
					try
					{
						PluginsLogFile.Close();
					}
					catch { }

					try
					{
						PluginsLogFile = System.IO.File.Open(CWD + @"\logs\" + LoggingYear.ToString() + "_" + LoggingMonth.ToString() + "_plugins.log.txt", FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.Read);
					}
					catch (Exception e) { EventLog.WriteEntry(e.ToString()); }
				}
				// Any exception here, such as from a file that failed to open, leads to reopening
				// the same month's file. The retry has no pause and repeats until the file opens.
				try
				{
					lock (PLUGINS_LOG)
						if (PLUGINS_LOG.Count > 0)
						{
							byte[] tmp;
							// Drains the whole queue while holding its lock, so producers wait
							// during the writes. The file is flushed once per batch.
							while (PLUGINS_LOG.Count != 0)
							{
								tmp = Encode.GetBytes(PLUGINS_LOG.Dequeue());
								PluginsLogFile.Write(tmp, 0, tmp.Length);
							}
							PluginsLogFile.Flush();

						}
				}
				catch (Exception)
				{
					bool flag = false;
					while (!flag)
					{
						try
						{
							PluginsLogFile.Close();
						}
						catch { }
						try
						{
							PluginsLogFile = System.IO.File.Open(CWD + @"\logs\" + LoggingYear.ToString() + "_" + LoggingMonth.ToString() + "_plugins.log.txt", FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.Read);
							flag = true;
						}
						catch (Exception)
						{  }
					}

				}
			}
		} 
		#endregion


		/// <summary>
		/// Each second, gathers the clients whose Disposed flag is set and removes them from
		/// Clients. Gathering and removing happen under two separate locks, and TmpQueue ends each
		/// pass empty.
		/// </summary>
		private void DropDisposed()
		{
			Queue<MyBlockingClient> TmpQueue = new Queue<MyBlockingClient>();
		  
			while (true)
			{
				lock (Clients)
				{
					foreach (MyBlockingClient cl in Clients)
						if (cl.Disposed) TmpQueue.Enqueue(cl);
				}
				if (TmpQueue.Count > 0) 
					lock (Clients)
					{
						 while (TmpQueue.Count!=0)
							Clients.Remove(TmpQueue.Dequeue());
					}
					Thread.Sleep(1000);
			}
		}

		/// <summary>
		/// Binds an IPv4 TCP listener to MyConfig.IP and MyConfig.Port with a backlog of 10. If
		/// bind or listen fails, it logs the error and stops the whole service.
		/// </summary>
		private void ServerStart()
		{
			Clients = new List<MyBlockingClient>(); 
			if (Proxy != null)
				try { Proxy.Close(); }
				catch { }
			Proxy = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			try
			{
				Proxy.Bind(new IPEndPoint(MyConfig.IP, MyConfig.Port));
				Proxy.Listen(10);
			}
			catch (Exception exc)
			{
				lock (PLUGINS_LOG)
					PLUGINS_LOG.Enqueue("Error on start " + exc.ToString() + "\r\n");
				Stop();
				return;
			}
			while (true)
			{
				try
				{
					// Waits 100 ms before each Accept, so it takes at most one client per pass.
					Thread.Sleep(100);
					Socket tmpsock = Proxy.Accept();
					bool DropClient = false;
					lock (Plugins)
					{
						// Merges the results of all plugins. Texts are joined in plugin order and
						// sent once as ASCII, and log text is queued. If any plugin sets
						// DropClient, the client is dropped. A plugin that throws is logged and
						// the rest still run. For example, if A returns "Hi\r\n" with DropClient
						// and B returns "Bye\r\n", the client gets "Hi\r\nBye\r\n" and is then
						// closed.
						StringBuilder SendToClient = new StringBuilder();
						foreach (SharpProxyPlugin Plug in Plugins)
						{
							try
							{
								SharpProxyPlugin.PluginVoidResult result = Plug.OnClientConnected(tmpsock);
								if (result.SendToClientSocket != null) SendToClient.Append(result.SendToClientSocket);
								if (result.WriteToPluginsLog != null) lock (PLUGINS_LOG) PLUGINS_LOG.Enqueue(result.WriteToPluginsLog);
								if (result.DropClient) DropClient = true;

							}
							catch (Exception e)
							{
								lock (PLUGINS_LOG)
									PLUGINS_LOG.Enqueue("Exception in plugin:" + Plug.PluginName + " message is:" + e.ToString() + "\r\n");
							}

						}
						if (SendToClient.ToString().Length > 0)
						{
							byte[] tmpstr = Encode.GetBytes(SendToClient.ToString());
							tmpsock.Send(tmpstr);
						}
					}
					// A kept socket is wrapped with the Plugins list while Clients and then
					// Plugins are locked. Any exception in the pass, including from Accept or
					// Send, is swallowed and the loop goes on.
					if (DropClient) tmpsock.Close();
					else
					 
						lock (Clients)
							lock (Plugins)
								Clients.Add(new MyBlockingClient(tmpsock, Plugins));
				}
				catch
				{ }
			}
		}
	}
}
