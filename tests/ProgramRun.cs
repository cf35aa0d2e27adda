using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VirtualV1.Tests
{
    /// <summary>
    /// Runs the program as a person starts it (mono VirtualV1.exe on the tests' X display) in a folder of its own,
    /// with the options saved before it starts, status words appended to its feed file, and the mouse on its popup.
    /// </summary>
    sealed class ProgramRun : IDisposable
    {
        public const string KaWord = "10011110000001111001011100000000";    // Ka, front arrow, strength 3, "3"
        public const string XWord = "10001100000111110000000011100001";     // X, side arrows, strength 5, "1"
        public const string QuietWord = "10000000000000000000000000000000"; // connected, no alert

        // Menu rows below the point that the menu opens at, and the Skin submenu's rows.
        public const int Show = 12, Skin = 31, Options = 50, PlaybackLog = 75, Restart = 100, Exit = 120;
        public const int ReloadSkin = 10, SkinViewMode = 29, FirstSkin = 67;

        public static readonly string ExeFolder = AppDomain.CurrentDomain.BaseDirectory;
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "VirtualV1-" + Guid.NewGuid().ToString("N"));
        public readonly Process Process;
        public readonly Rectangle Popup;
        readonly StringBuilder output = new StringBuilder();

        public ProgramRun(params string[] options)
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Feed, "");
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\VirtualV1\VirtualV1", false);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\VirtualV1\VirtualV1"))
            {
                key.SetValue("AlertLogEnabled", "False");
                for (int i = 0; i < options.Length; i += 2)
                    key.SetValue(options[i], options[i + 1]);
            }

            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(ExeFolder, "VirtualV1.exe") + "\"");
            start.WorkingDirectory = Folder;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.EnvironmentVariables["VIRTUALV1_FEED"] = Feed;
            Process = Process.Start(start);
            Process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            Process.BeginOutputReadLine();

            Rectangle screen = Screen.PrimaryScreen.WorkingArea;
            Popup = new Rectangle(screen.Right - 250, screen.Bottom - 150, 250, 150);
            Assert.True(WaitFor(Shown), "the popup did not show at the start");
        }

        public string Feed { get { return Path.Combine(Folder, "feed.txt"); } }

        public string Output { get { lock (output) return output.ToString(); } }

        public string ErrorLog { get { return Read("errors.txt"); } }

        public string Read(string name)
        {
            string path = Path.Combine(Folder, name);
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        public void Send(string word)
        {
            File.AppendAllText(Feed, word + "\n");
        }

        public static bool WaitFor(Func<bool> condition, int milliseconds = 8000)
        {
            for (DateTime end = DateTime.Now.AddMilliseconds(milliseconds); DateTime.Now < end; Thread.Sleep(100))
                if (condition())
                    return true;
            return condition();
        }

        /// <summary>
        /// The colour of the screen at a point of the popup's place, from a screenshot.
        /// </summary>
        public Color Pixel(int x, int y)
        {
            string shot = Path.Combine(Folder, "shot.png");
            Tool("import", "-window root " + shot);
            using (Bitmap bitmap = new Bitmap(shot))
                return bitmap.GetPixel(Popup.X + x, Popup.Y + y);
        }

        /// <summary>
        /// True while the popup stands in its place: its top border is there.
        /// </summary>
        public bool Shown()
        {
            return Pixel(125, 1).ToArgb() == Color.FromArgb(128, 128, 128).ToArgb();
        }

        /// <summary>
        /// True once the popup has slid out: nothing of it is left at the bottom of its place.
        /// </summary>
        public bool Hidden()
        {
            return Pixel(125, 148).ToArgb() == Color.Black.ToArgb();
        }

        public static bool Lit(Color colour)
        {
            return colour.R > 200 || colour.G > 200;
        }

        /// <summary>
        /// Opens the menu with a double-click on the popup and clicks the item that many pixels below.
        /// Submenus open over the menu, a row of the submenu level with its item; a third level opens
        /// that many pixels to the right.
        /// </summary>
        public void Choose(int item, int subItem = -1, int right = 0)
        {
            int x = Popup.X + 100, y = Popup.Y + 6;
            Tool("xdotool", "mousemove " + (x - 40) + " " + y + " click --repeat 2 --delay 80 1");
            Thread.Sleep(700);
            Tool("xdotool", "mousemove " + x + " " + (y + item));
            if (subItem >= 0)
            {
                Thread.Sleep(700);
                y += item - 10 + subItem;
                Tool("xdotool", "mousemove " + x + " " + y);
            }
            if (right > 0)
            {
                Thread.Sleep(700);
                Tool("xdotool", "mousemove " + (x + right) + " " + y);
            }
            Thread.Sleep(300);
            Tool("xdotool", "click 1");
            Thread.Sleep(300);
        }

        public void Mouse(string action)
        {
            Tool("xdotool", "mousemove " + (Popup.X + 60) + " " + (Popup.Y + 75) + " " + action + " 1");
        }

        public static void Tool(string name, string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo(name, arguments);
            start.UseShellExecute = false;
            using (Process tool = Process.Start(start))
                tool.WaitForExit();
        }

        public void Dispose()
        {
            if (!Process.HasExited)
                Process.Kill();
            // A restarted program holds the output pipe open, which WaitForExit waits for.
            Tool("pkill", "-f " + Path.Combine(ExeFolder, "VirtualV1.exe"));
            Process.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }
}
