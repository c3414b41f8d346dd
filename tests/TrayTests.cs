using System;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Systray;
using Xunit;

// The tests share one context: a second one would find the "Status" map and end the process. Each test runs
// in a scratch folder laid out like the real one (the render manager in the working directory, the
// main app in its parent), with copies of the host stand-in that stubs/build.sh put in the build folder.
public class TrayTests : IDisposable
{
    const string Manager = "Rendering Window Manager", Window = "Rendering Window", App = "Wallpaper Animator";
    static readonly string Build = AppDomain.CurrentDomain.BaseDirectory;
    static readonly MyCustomApplicationContext Context;
    readonly string app = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "app")).FullName;
    string Parent => Path.GetDirectoryName(app);

    static TrayTests()
    {
        Directory.SetCurrentDirectory(Build);
        Context = new MyCustomApplicationContext();
    }

    public TrayTests() => Directory.SetCurrentDirectory(app);

    public void Dispose()
    {
        foreach (var name in new[] { Manager, Window, App, "ffplay" })
            foreach (var process in Running(name))
                process.Kill();
        Directory.Delete(Parent, true);
    }

    static NotifyIcon Icon => (NotifyIcon)typeof(MyCustomApplicationContext)
        .GetField("trayIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Context);

    static void Click(int item) => Icon.ContextMenu.MenuItems[item].PerformClick();

    static void Raise(object target, string method) => target.GetType()
        .GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, new object[] { EventArgs.Empty });

    static Process[] Running(string name) => Process.GetProcessesByName(name);

    static void Wait(Func<bool> done)
    {
        for (int i = 0; i < 50 && !done(); i++)
            Thread.Sleep(100);
    }

    string Lay(string folder, string name)
    {
        string path = Path.Combine(folder, name + ".exe");
        File.Copy(Path.Combine(Build, Manager + ".exe"), path);
        return path;
    }

    Process Run(string name, string folder = null)
    {
        Process process = Process.Start(Lay(folder ?? app, name));
        Wait(() => Running(name).Length > 0);
        return process;
    }

    // With the executable missing, a click only shows a message; then it starts one copy, and a
    // second click while that copy runs starts none.
    void LaunchesOnce(Action click, string folder, string name)
    {
        click();
        Thread.Sleep(500);
        Assert.Empty(Running(name));
        Lay(folder, name);
        click();
        Wait(() => Running(name).Length > 0);
        click();
        Thread.Sleep(500);
        Assert.Single(Running(name));
    }

    [Fact]
    public void StartShowsIconWithMenu()
    {
        Assert.True(Icon.Visible);
        Assert.Equal(new[] { "Start", "Stop", "Open Wallpaper Animator", "Play / Pause", "Exit" },
            Icon.ContextMenu.MenuItems.Cast<MenuItem>().Select(item => item.Text));
    }

    [Fact]
    public void StartLaunchesManagerOnce() => LaunchesOnce(() => Click(0), app, Manager);

    [Fact]
    public void OpenLaunchesMainAppFromParentOnce() => LaunchesOnce(() => Click(2), Parent, App);

    [Fact]
    public void IconClickAfterMenuPopupLaunchesNothing()
    {
        Lay(Parent, App);
        Raise(Icon.ContextMenu, "OnPopup");
        Raise(Icon, "OnClick");
        Thread.Sleep(500);
        Assert.Empty(Running(App));
        Raise(Icon, "OnClick");
        Wait(() => Running(App).Length > 0);
        Assert.Single(Running(App));
    }

    [Fact]
    public void StopKillsRenderWindowsManagerAndFfplay()
    {
        string[] names = { Window, Manager, "ffplay" };
        foreach (var name in names)
            Run(name);
        Click(1);
        Wait(() => names.All(name => Running(name).Length == 0));
        Assert.All(names, name => Assert.Empty(Running(name)));
    }

    [Fact]
    public void PlayPauseFlipsSharedStatus()
    {
        using (var status = MemoryMappedFile.OpenExisting("Status"))
        using (var view = status.CreateViewAccessor())
        {
            Assert.True(view.ReadBoolean(0));
            Click(3);
            Assert.False(view.ReadBoolean(0));
            Click(3);
            Assert.True(view.ReadBoolean(0));
        }
    }

    [Fact]
    public void ExitHidesIconAndKillsManager()
    {
        Run(Manager);
        Click(4);
        Assert.False(Icon.Visible);
        Wait(() => Running(Manager).Length == 0);
        Assert.Empty(Running(Manager));
        Icon.Visible = true;
    }

    static void Resume() => typeof(MyCustomApplicationContext).GetMethod("OnPowerChange", BindingFlags.NonPublic | BindingFlags.Static)
        .Invoke(null, new object[] { null, new PowerModeChangedEventArgs(PowerModes.Resume) });

    // With its file missing from the working directory, resume kills a running manager and only
    // shows a message; a running one is replaced; after a Stop, it starts none.
    [Fact]
    public void ResumeReplacesRunningManagerAndKillsRenderWindows()
    {
        Run(Manager, Parent);
        Resume();
        Wait(() => Running(Manager).Length == 0);
        Assert.Empty(Running(Manager));
        int old = Run(Manager).Id;
        Run(Window);
        Resume();
        Wait(() => Running(Manager).Length > 0);
        Assert.NotEqual(old, Assert.Single(Running(Manager)).Id);
        Assert.Empty(Running(Window));
        Click(1);
        Wait(() => Running(Manager).Length == 0);
        Resume();
        Thread.Sleep(500);
        Assert.Empty(Running(Manager));
    }
}
