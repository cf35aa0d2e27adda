using System;
using System.Drawing;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Windows.Forms;

namespace VirtualV1
{
	/// <summary>
	/// The start of the display: the window, the tray icon, the sound device, the skins and the
	/// display loop.
	/// </summary>
	public partial class Display
	{
		private Log alertLog = null;

		public static Version Version
		{
			get { return Assembly.GetExecutingAssembly().GetName().Version; }
		}

		public Display()
		{
			InitializeComponent();

			FormBorderStyle = FormBorderStyle.None;
			StartPosition = FormStartPosition.Manual;
			ShowInTaskbar = false;
			TopMost = true;

			components = new System.ComponentModel.Container();
			notifyIcon = new NotifyIcon(components);
			notifyIcon.Icon = Icon;
			notifyIcon.ContextMenu = contextMenu;
			notifyIcon.MouseDown += new MouseEventHandler(this.notifyIcon_MouseDown);
			notifyIcon.MouseUp += new MouseEventHandler(this.notifyIcon_MouseUp);
			notifyIcon.Visible = true;
			disabledIcon = (Icon)new ResourceManager(typeof(Display)).GetObject("disabledIcon");

			// Options.Load sets the theme, whose sounds are made on the device.
			InitializeSound();

			DefaultSkinDirectory = Application.StartupPath + "/skins/";
			foreach (String skinName in getDirectoryNames("skins"))
				skinMenuItem.MenuItems.Add(skinName, new EventHandler(LoadSkinItemSelected));

			LoadSkin(DefaultSkinDirectory, Options.Instance.Skin, SkinXMLName);

			this.Load += new EventHandler(this.Display_Load);
		}

		private void Display_Load(object sender, EventArgs e)
		{
			displayRunning = true;
			new Thread(OnDisplay).Start();
		}

		/// <summary>
		/// Writes a status word to the alert log while AlertLogEnabled is set. The log is opened
		/// again when AlertLog names another file: AlertLogSize 1 makes it anew, 0 appends without
		/// a limit, and any other size appends and trims the file to about that many bytes.
		/// </summary>
		private void WriteAlertLog(uint block, bool filtered)
		{
			Options options = Options.Instance;
			if (!options.AlertLogEnabled)
				return;

			if (alertLog == null || alertLog.FileName != options.AlertLog)
			{
				if (alertLog != null)
					alertLog.Close();
				alertLog = new Log(options.AlertLog, options.AlertLogSize != 1);
				alertLog.MaxSize = (options.AlertLogSize == 0) ? long.MaxValue : options.AlertLogSize;
			}

			alertLog.WriteLine((filtered ? "filtered " : "") + bitStringFromInt(block));
		}

		/// <summary>
		/// Each press raises the mute count by one and passes it to the device; Display_MouseUp
		/// lowers it again.
		/// </summary>
		private void Display_MouseDown(object sender, MouseEventArgs e)
		{
			mouseDownPos = new Point(e.X, e.Y);
			++muted;
			MuteV1(muted);
		}
	}
}
