/*
 * Drives Tray.OnPage with page messages, then checks the result in Tray state, the Cfg settings
 * file, files under Program.Dir, the clipboard and the last data message posted back. Tests that
 * need a connection first connect a code of their own. Settings changed for a test are put back at
 * its end, because the tray is shared.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using PrileNix;
using Xunit;

// what the page sends, through Tray.OnPage
[Collection("app")]
public class PageTests
{
    readonly App app;
    public PageTests(App app) { this.app = app; }

    [Fact]
    public void LockHidesTheItemsAndOnlyTheRightPasswordUnlocks()
    {
        app.Connect("lock");
        app.On(new { t = "lock" });
        // Locking writes Cfg.LockFile, and the posted data then carries the locked state and no
        // items.
        Assert.True(app.Tray.Locked && File.Exists(Cfg.LockFile));
        Assert.Equal("locked", app.Last("data")["state"]);
        Assert.False(app.Last("data").ContainsKey("items"));
        app.On(new { t = "unlock", pw = "틀린비번" });
        // A wrong password leaves the lock in place and reports the error in the next data
        // message.
        Assert.Equal("비밀번호가 맞지 않아요", app.Last("data")["error"]);
        Assert.True(app.Tray.Locked);
        app.On(new { t = "unlock", pw = "맥비번1" });
        Assert.False(app.Tray.Locked || File.Exists(Cfg.LockFile));
        Assert.Equal("ok", app.Last("data")["state"]);
    }

    [Fact]
    public void SettingsAndWhoseVaultFillsAreKept()
    {
        app.Connect("settings");
        app.On(new { t = "set", key = "showpw", on = true });
        app.On(new { t = "set", key = "fill", on = false });
        app.On(new { t = "set", key = "autolock", value = "15" });
        app.On(new { t = "set", key = "autostart", on = false });
        app.On(new { t = "me", name = "민호" });
        // The in-memory values are overwritten first, so the assertions after Load prove the
        // settings were written to disk.
        Cfg.ShowPw = Cfg.FillOnLoad = false; Cfg.AutoLock = 0; Cfg.Me = "";
        Cfg.Load(); // as settings.dat holds them
        Assert.True(Cfg.ShowPw); Assert.False(Cfg.FillOnLoad); Assert.Equal(15, Cfg.AutoLock); Assert.Equal("민호", Cfg.Me);
        // Turning autostart off is read back through Setup.AutoStart.
        Assert.False(Setup.AutoStart());
        // Puts auto-lock, fill-on-load and the owner name back for the tests that follow.
        app.On(new { t = "set", key = "autolock", value = "0" }); app.On(new { t = "set", key = "fill", on = true }); app.On(new { t = "me", name = "지수" });
    }

    [Fact]
    public void DisconnectForgetsKeysCodeAndSnapshot()
    {
        app.Connect("bye");
        app.On(new { t = "disconnect" });
        // Disconnect deletes keys.dat and the snapshot, clears the code and returns the page to
        // the setup state. Load confirms the empty code on disk too.
        Assert.False(File.Exists(Path.Combine(Program.Dir, "keys.dat")) || File.Exists(Store.SnapFile));
        Assert.Equal("", Cfg.Code);
        Assert.Equal("setup", app.Last("data")["state"]);
        Cfg.Load();
        Assert.Equal("", Cfg.Code);
    }

    [Fact]
    public void OpenStartsNoProgramNamedByAnItemUrl()
    {
        var ran = Path.Combine(App.Root, "opened.txt");
        var script = Path.Combine(App.Root, "open.sh");
        // The script would create opened.txt if it were run. It is made executable, then passed to
        // "open" as if it were an item URL.
        File.WriteAllText(script, "#!/bin/sh\necho ran > \"" + ran + "\"\n");
        Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();
        app.On(new { t = "open", url = script });
        Thread.Sleep(1000);
        // After waiting a second, no opened.txt exists, so "open" did not start the local program.
        Assert.False(File.Exists(ran));
    }

    [Fact]
    public void CopyPutsTheTextOnTheClipboard()
    {
        app.On(new { t = "copy", text = "복사할 비밀번호" });
        // The clipboard is read through Ui because it needs the tray's STA thread.
        Assert.Equal("복사할 비밀번호", app.Ui(() => Clipboard.GetText()));
    }
}
