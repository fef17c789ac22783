/*
 * Drives the tray app through a shared App fixture: the setup data posted at start, a self-install
 * run as a separate mono process, quick fill typing into the front window, and quitting from the
 * tray menu. The fixture and its tray are shared across tests, so the quit test starts a new tray
 * before it ends.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using PrileNix;
using Xunit;

[Collection("app")]
public class TrayTests
{
    readonly App app;
    public TrayTests(App app) { this.app = app; }
    /// <summary>
    /// Reads Tray's private field "ni" by reflection on each call, so it follows app.Tray even
    /// after app.Start replaces it.
    /// </summary>
    NotifyIcon TrayIcon { get { return (NotifyIcon)typeof(Tray).GetField("ni", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app.Tray); } }

    [Fact]
    public void TrayStartsAndPostsSetupData()
    {
        Assert.Equal("setup", app.FirstData["state"]);
        Assert.True(app.Ui(() => app.Tray.Main.Visible));
    }

    [Fact]
    public void InstallFromAnotherFolderPutsFilesInPlaceAndStartsTheInstalledCopy()
    {
        // run as a user runs it: the exe from the build folder installs itself and starts the installed copy
        var home = Path.Combine(App.Root, "install");
        var psi = new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\"") { UseShellExecute = false };
        // Pointing XDG_DATA_HOME at the test root is why the install is expected under
        // home/PrileNix.
        psi.EnvironmentVariables["XDG_DATA_HOME"] = home;
        var p = Process.Start(psi);
        // Waits up to 60 seconds for the installing process only; the installed copy it starts
        // keeps running until pkill.
        Assert.True(p.WaitForExit(60000));
        var dir = Path.Combine(home, "PrileNix");
        try
        {
            foreach (var f in new[] { "PrileNix.exe", "ui/index.html", "chrome-extension/manifest.json", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll" })
                Assert.True(File.Exists(Path.Combine(dir, f)), f);
            // The log gaining "/first" shows the installed copy started and posted its first data.
            App.Until(() => File.Exists(Path.Combine(dir, "log.txt")) && File.ReadAllText(Path.Combine(dir, "log.txt")).Contains("/first"));
            Assert.True(Setup.AutoStart());
        }
        finally { Process.Start("pkill", "-f \"" + dir + "\"").WaitForExit(); }
    }

    [Fact]
    public void QuickFillTypesIntoTheWindowInFront()
    {
        app.Connect("quick");
        var typed = System.Environment.GetEnvironmentVariable("USER32_TYPED");
        // Deleting first means the later check sees only text typed by this fill.
        File.Delete(typed);
        app.Ui(() => app.Tray.ShowQuick());
        Assert.True(app.Ui(() => app.Tray.Quick.Visible));
        Assert.Equal("user32 stand-in window", app.Last("quick", app.Tray.Quick)["app"]);
        app.On("{\"t\":\"fill\",\"id\":\"i1\"}", app.Tray.Quick);
        // Until polls until the typed file holds the expected tab-joined text.
        App.Until(() => File.Exists(typed) && File.ReadAllText(typed) == "jisu\tpw1");
        Assert.False(app.Ui(() => app.Tray.Quick.Visible));
    }

    [Fact]
    public void QuitFromTheTrayMenuEndsTheTrayAndAConnectedStartShowsTheFillSubmenu()
    {
        app.Connect("menu");
        app.Ui(() => TrayIcon.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "끝내기").PerformClick());
        // Join returns true only if the UI loop thread ends within 10 seconds after the quit
        // click.
        Assert.True(app.Loop.Join(10000));
        Store.VaultNames.Clear(); // as a new process starts
        app.Start(); // connected, as the installed copy starts again; a fresh tray for the other tests
        // Keeps the submenu order and marks checked items, so the comparison checks both order and
        // which one is checked.
        var names = app.Ui(() => TrayIcon.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "자동 채우기")
            .DropDownItems.Cast<ToolStripMenuItem>().Select(i => i.Text + (i.Checked ? " ✓" : "")).ToList());
        Assert.Equal(new[] { "지수 ✓", "민호" }, names);
    }
}
