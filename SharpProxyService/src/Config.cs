using System.IO;
using System.Net;

namespace SharpProxyService
{
	class Config
	{
		public IPAddress IP;
		public int Port;
		private string FileName;

		public Config(string _FileName)
		{
			FileName = _FileName;
		}

		// proxysettings.ini holds the lines IP=... and Port=...; a missing or unreadable value gets its default, written back for the user to edit
		public void LoadOrSetDefaults()
		{
			// Reset first, so values from an earlier call cannot survive when the file no longer
			// has the line.
			IP = null;
			Port = 0;
			try
			{
				// A missing or unreadable file is handled like an empty one.
				foreach (string Line in File.ReadAllLines(FileName))
				{
					string[] KeyValue = Line.Split("=".ToCharArray(), 2);
					IPAddress ParsedIP;
					int ParsedPort;
					if (KeyValue.Length < 2) continue;
					if (KeyValue[0].Trim().ToUpper().Equals("IP") && IPAddress.TryParse(KeyValue[1].Trim(), out ParsedIP)) IP = ParsedIP;
					if (KeyValue[0].Trim().ToUpper().Equals("PORT") && int.TryParse(KeyValue[1].Trim(), out ParsedPort) && ParsedPort > 0 && ParsedPort <= 65535) Port = ParsedPort;
				}
			}
			catch { }
			// The file is rewritten only when a default was needed, so a complete file keeps its
			// own layout.
			if (IP != null && Port != 0) return;
			if (IP == null) IP = IPAddress.Parse("127.0.0.1");
			if (Port == 0) Port = 8080;
			File.WriteAllText(FileName, "IP=" + IP.ToString() + "\r\nPort=" + Port.ToString() + "\r\n");
		}
	}
}
