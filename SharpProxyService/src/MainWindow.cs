using System;
using System.Windows.Forms;

namespace SharpProxyService
{
	// The MDI parent that plugins and inner services show their settings in
	class MainWindow : Form
	{
		public MainWindow()
		{
			Text = SharpProxyService.TheServiceName;
			IsMdiContainer = true;
			MainMenuStrip = new MenuStrip();
			MainMenuStrip.Items.Add(EntriesMenu("Plugins", delegate(ToolStripItemCollection Entries)
			{
				// The list is locked while it is enumerated, so it cannot change while the entries
				// are listed. Each entry's delegate captures its own loop variable, so it opens
				// the settings of that plugin.
				lock (SharpProxyService.Plugins)
					foreach (SharpProxyPlugin Plug in SharpProxyService.Plugins)
						Entries.Add(Plug.PluginName, null, delegate { Plug.Show_Setting_For_User_To_Edit(this); });
			}));
			MainMenuStrip.Items.Add(EntriesMenu("Inner services", delegate(ToolStripItemCollection Entries)
			{
				lock (SharpProxyService.InnerServices)
					foreach (SharpProxyInnerService InSerPlug in SharpProxyService.InnerServices)
						Entries.Add(InSerPlug.ServiceName, null, delegate { InSerPlug.Show_Setting_For_User_To_Edit(this); });
			}));
			// Adding the strip to Controls is what shows it. MainMenuStrip only marks which strip
			// is the main menu.
			Controls.Add(MainMenuStrip);
		}

		// The entries are listed anew each time the menu opens: inner services load after the window starts
		private ToolStripMenuItem EntriesMenu(string Title, Action<ToolStripItemCollection> FillEntries)
		{
			ToolStripMenuItem Menu = new ToolStripMenuItem(Title);
			Menu.DropDownOpening += delegate
			{
				Menu.DropDownItems.Clear();
				FillEntries(Menu.DropDownItems);
			};
			return Menu;
		}
	}
}
