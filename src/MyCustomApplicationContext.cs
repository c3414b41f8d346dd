/*
 * Puts a tray icon on screen whose menu starts and stops the "Rendering Window Manager" and
 * "Rendering Window" processes, launches "Wallpaper Animator.exe" from the parent of the working
 * directory, and toggles a play/pause flag. The flag lives in a one-byte named memory mapping made
 * in the constructor, which PlayPause reads and flips and which other processes can open by the
 * same name. A menu popup sets rightClicked so that the click that goes with it launches nothing.
 * When the machine resumes from sleep, a running manager is killed and started again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Point = System.Drawing.Point;
using System.Threading;
using System.Drawing;

namespace Systray
{
    public class MyCustomApplicationContext : ApplicationContext
    {
        private const bool Debug = false;

        /// <summary>
        /// Stays visible until Exit, or until the duplicate-instance path hides it.
        /// </summary>
        private NotifyIcon trayIcon;

        private MemoryMappedFile mmf;
        /// <summary>
        /// Views the single byte of mmf; PlayPause reads and writes offset 0 through it.
        /// </summary>
        private MemoryMappedViewAccessor accessor;


        /// <summary>
        /// Index that makes GetSystemMetrics return the number of display monitors.
        /// </summary>
        private const int SM_CMONITORS = 80;

        [DllImport("user32.dll")]
        public static extern int MessageBox(IntPtr hWnd, String lpText, String lpCaption, uint uType);

        [DllImport("user32.dll")]
        static extern int GetSystemMetrics(int nIndex);

        /// <summary>
        /// Set when the context menu pops up and cleared by the next OnClick.
        /// </summary>
        bool rightClicked = false;

        public MyCustomApplicationContext()
        {
            SystemEvents.PowerModeChanged += OnPowerChange;

            trayIcon = new NotifyIcon()
            {
                Icon = new Icon("icon.ico", 32, 32),
                ContextMenu = new ContextMenu(new MenuItem[] {      
                  new MenuItem("Start", Start),
                  new MenuItem("Stop", Stop),
                  new MenuItem("Open Wallpaper Animator", OnClick),
                  new MenuItem("Play / Pause", PlayPause),
                  new MenuItem("Exit", Exit),
                }),
                Visible = true
            };


            // Popup marks a right-click so that OnClick, which Click also calls, skips that one
            // click.
            trayIcon.ContextMenu.Popup += new EventHandler(RightClicked);
            trayIcon.Click += new EventHandler(OnClick);

            // One shared byte named "Status" holds the play/pause flag, and it starts as true.
            // CreateNew throws if a mapping with this name already exists, as when another copy of
            // the tray runs; this copy then hides its icon and exits.
            try
            {
                mmf = MemoryMappedFile.CreateNew("Status", 1);
            }
            catch (IOException)
            {
                trayIcon.Visible = false;
                Environment.Exit(0);
            }
            accessor = mmf.CreateViewAccessor();
            accessor.Write(0, true);

        }

        private void RightClicked(Object sender, EventArgs e) 
        {            
            rightClicked = true;
        }

        private void OnClick(object sender, EventArgs e)
        {
            // The flag is used once: the first click after a popup only resets it.
            if (rightClicked) 
            {
                rightClicked = false;
                return;
            }
            // Only one animator may run, so any process with that name stops the launch.
            if (Process.GetProcessesByName("Wallpaper Animator").Length != 0)
            {
                return;
            }

            string path = Directory.GetCurrentDirectory();
            // Keeps everything up to and including the last directory separator, which gives the
            // parent of the working directory. For example, "C:\A\Tray" becomes "C:\A\".
            path = path.Substring(0, path.Length - (path.Length - path.LastIndexOf(Path.DirectorySeparatorChar) - 1));

            if (!File.Exists(path + "\\Wallpaper Animator.exe"))
            {
                // 0x10 shows the error icon with a single OK button.
                MessageBox(IntPtr.Zero, "Wallpaper Animator.exe couldn't be found", "Error", 0x10);
                return;
            }

            Process p = new Process();
            p.StartInfo.FileName = path + "\\Wallpaper Animator.exe";
            // The animator runs in the parent folder rather than in the tray's own working
            // directory.
            p.StartInfo.WorkingDirectory = path;
            p.Start();
        }

        /// <summary>
        /// Static so the static OnPowerChange can call it. Unlike OnClick, it resolves the exe
        /// against the current working directory itself, not its parent.
        /// </summary>
        private static void Start(object sender, EventArgs e)
        {
            if (Process.GetProcessesByName("Rendering Window Manager").Length > 0)
            {
                return;
            }
            if (!File.Exists("Rendering Window Manager.exe"))
            {
                MessageBox(IntPtr.Zero, "Rendering Window Manager.exe missing", "Error", 0x10);
                return;
            }
            Process.Start("Rendering Window Manager.exe");
        }

        private void Stop(object sender, EventArgs e)
        {
            // Kills every process under both names, then force-closes ffplay.exe through taskkill
            // in a hidden console.
            foreach (Process proc in Process.GetProcessesByName("Rendering Window"))
            {
                proc.Kill();
            }

            foreach (Process proc in Process.GetProcessesByName("Rendering Window Manager"))
            {
                proc.Kill();
            }
            Process.Start(new ProcessStartInfo()
            {
                WindowStyle = ProcessWindowStyle.Hidden,
                FileName = "cmd.exe",
                Arguments = "/C taskkill /f /im ffplay.exe"
            });

        }

        /// <summary>
        /// Flips byte 0, so true becomes false and false becomes true; any process that opens
        /// "Status" sees the new value.
        /// </summary>
        private void PlayPause(object sender, EventArgs e)
        {
            if (!accessor.ReadBoolean(0))
            {
                accessor.Write(0, true);
            }
            else
            {
                accessor.Write(0, false);
            }
        }

        private void Exit(object sender, EventArgs e)
        {
            // The icon is hidden first so it does not stay in the tray after exit, and the
            // rendering processes are killed before the message loop ends.
            trayIcon.Visible = false;
            Stop(new object(), new EventArgs());
            Process.Start(new ProcessStartInfo() { WindowStyle = ProcessWindowStyle.Hidden, FileName = "cmd.exe", Arguments = "/C taskkill /f /im ffplay.exe" });
            Application.Exit();
        }

        /// <summary>
        /// Only Resume acts; Suspend falls through to break and does nothing.
        /// </summary>
        private static void OnPowerChange(object s, PowerModeChangedEventArgs e)
        {
            switch (e.Mode)
            {
                case PowerModes.Resume:
                    // Becomes true only when at least one manager process was found and killed.
                    bool running = false;
                    foreach (Process proc in Process.GetProcessesByName("Rendering Window Manager"))
                    {
                        proc.Kill();
                        running = true;
                    }
                    foreach (Process proc in Process.GetProcessesByName("Rendering Window"))
                    {
                        proc.Kill();
                    }
                    // Waits one second after the kills, then relaunches the manager through Start only if
                    // one was running, so a Stop before the sleep still holds.
                    Thread.Sleep(1000);
                    if (running)
                    {
                        Start(null, EventArgs.Empty);
                    }
                    break;
                case PowerModes.Suspend:

                    break;
            }
        }

        /// <summary>
        /// For i from 0 up to the monitor count, which is read again on each pass, opens the
        /// mapping "log screen " + i and starts the debugger with "-screen i". If no such mapping
        /// exists, OpenExisting throws FileNotFoundException and a message box names the screen;
        /// for example, two monitors with only "log screen 0" present start one debugger and show
        /// one box for screen 1.
        /// </summary>
        private void StartLogging(object sender, EventArgs e)
        {
            for (int i = 0; i < GetSystemMetrics(SM_CMONITORS); i++)
            {
                try
                {
                    MemoryMappedFile.OpenExisting("log screen " + i);
                    Process p = new Process();
                    p.StartInfo.FileName = @"C:\Users\DevUser\Documents\Wallpaper Animator\Debugger\bin\Debug\Debugger.exe";
                    p.StartInfo.Arguments = "-screen " + i;
                    p.Start();

                }
                catch (FileNotFoundException)
                {
                    MessageBox(IntPtr.Zero, "Not found\nlog screen " + i, "Debug", 0);
                }

            }
        }
    }
}
