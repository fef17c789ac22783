/*
 * Runs the tray end to end against relay.js. The tests cover connecting to a published code,
 * errors that leave the current connection alone, sync with unchanged snapshots and changed
 * passwords, pruning pending logins, items and files made on Windows, move and trash ops, and the
 * update check. Publish, Inbox and Node play the Mac side. Synced sends a sync and waits for any
 * new post. Each test uses its own code, so their relay folders do not mix.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using PrileNix;
using Xunit;

// connect, sync, files, ops and updates against the relay stand-in
[Collection("app")]
public class RelayTests
{
    readonly App app;
    public RelayTests(App app) { this.app = app; }
    const string Pw = "맥비번1";

    [Fact]
    public void ConnectLoadsItemsAndKeepsTheKeys()
    {
        app.Connect("conn");
        Assert.Equal("conn", Cfg.Code);
        // Owner comes from the vault's name: i1 is in v1, which is named 지수.
        Assert.Contains(Store.Items, e => e.Id == "i1" && e.Owner == "지수");
        Assert.True(File.Exists(Path.Combine(Program.Dir, "keys.dat")));
        Assert.Equal("ok", app.Last("data")["state"]);
        // The items are serialized to check that the page itself received i1.
        Assert.Contains("\"id\":\"i1\"", Store.J.Serialize(app.Last("data")["items"])); // what the page shows
    }

    [Fact]
    public void ConnectErrorsKeepTheOldCode()
    {
        app.Connect("conn2");
        Synced(); // no timed sync for a minute
        // The etag recorded after a completed sync must survive all the failed attempts below.
        var etag = Cfg.Etag;
        Assert.Equal("비밀번호가 맞지 않아요", app.Setup("conn2", "틀린비번"));
        Assert.Equal("연결 코드가 맞지 않아요", app.Setup("nosuchcode", Pw));
        // An empty folder under codes gives a code that exists but has no snapshot, which has its
        // own error.
        Directory.CreateDirectory(Path.Combine(App.Relay, "codes", "empty"));
        Assert.Equal("맥에서 아직 보낸 게 없어요 (맥 앱 설정 › 윈도우)", app.Setup("empty", Pw));
        // conn3 is published with an empty items list.
        App.Publish("conn3", Pw);
        int n = app.Posted().Count;
        // The sync arrives about 300 ms into the conn3 attempt. It must still run against conn2,
        // and nothing it posts may name conn3.
        new Thread(() => { Thread.Sleep(300); app.On(new { t = "sync" }); }).Start(); // a sync while the new code is tried
        app.Setup("conn3", "틀린비번");
        // Waits for the password error among the new posts, then checks that none of them carries
        // conn3 as the code.
        App.Until(() => app.Posted().Skip(n).Any(m => Store.S(m, "error") == "비밀번호가 맞지 않아요"));
        Assert.DoesNotContain(app.Posted().Skip(n), m => Store.S(m, "code") == "conn3");
        Assert.Equal("conn2", Cfg.Code);
        Assert.Equal(etag, Cfg.Etag);
        Cfg.Load(); // as settings.dat holds them
        Assert.Equal("conn2", Cfg.Code);
    }

    int Synced()
    {
        // Returns the post count from before the sync, and waits for any new post, not necessarily
        // a data message.
        int n = app.Posted().Count;
        app.On(new { t = "sync" });
        App.Until(() => app.Posted().Count > n);
        return n;
    }

    [Fact]
    public void SyncTakesANewerSnapshotKeepsAnUnchangedOneAndAsksForAChangedPassword()
    {
        app.Connect("sync");
        // i1 is republished under a new title with the same password, so the next sync picks it
        // up.
        App.Publish("sync", Pw, App.Login("i1", "Renamed", "jisu", "pw1", "https://example.com"));
        Synced();
        App.Until(() => Store.Items.Any(e => e.Title == "Renamed"));
        var t = File.GetLastWriteTimeUtc(Store.SnapFile);
        Synced(); // 304: the local copy is not written again
        // The snapshot file keeps its write time, and no error is set.
        Assert.Equal(t, File.GetLastWriteTimeUtc(Store.SnapFile));
        Assert.Equal("", app.Tray.Error);
        // The snapshot is now sealed with 새비번, so the stored key no longer opens it and the tray
        // moves to needpw.
        App.Publish("sync", "새비번", App.Login("i1", "Renamed", "jisu", "pw1", "https://example.com"));
        Synced();
        App.Until(() => app.Tray.State == "needpw");
        Assert.Equal("needpw", app.Last("data")["state"]);
    }

    [Fact]
    public void SyncPrunesPendingLoginsTheSnapshotHolds()
    {
        app.Connect("prune");
        // Saving through the host leaves one pending login for new.example.
        Assert.Equal(true, App.Ask(new { action = "save", host = "new.example", username = "u", password = "p" })["ok"]);
        Assert.Single(Store.Pending());
        // The new snapshot holds m1 with the same site and username, so the sync drops the pending
        // entry.
        App.Publish("prune", Pw, App.Login("i1", "Example", "jisu", "pw1", "https://example.com"), App.Login("m1", "New", "u", "p", "https://new.example"));
        Synced();
        App.Until(() => Store.Pending().Count == 0);
    }

    [Fact]
    public void CreatedItemsWithAFileAreShownKeptAndSentOnce()
    {
        app.Connect("made");
        var fid = Guid.NewGuid().ToString().ToUpperInvariant();
        // The bytes 104 and 105 are "hi". An empty attach adds the file without linking it to an
        // existing item.
        app.On(new { t = "addfile", id = fid, name = "a.txt", b64 = Convert.ToBase64String(new byte[] { 104, 105 }), attach = "" });
        App.Until(() => app.Last("fileadded")?["id"] as string == fid);
        Process.Start("pkill", "-STOP -f \"" + App.Relay + "\"").WaitForExit(); // the relay answers late: the first send is still out when the second item is made
        // The new item lists file fid with size 2, and extra adds a PIN field.
        app.On(new { t = "create", item = new { title = "Made here", vault = "v1", kind = "login", username = "mu", password = "mp", urls = new[] { "https://made.example" },
            extra = new[] { new { name = "PIN", value = "9" } }, files = new[] { new { id = fid, name = "a.txt", size = 2 } } } });
        // The "made" post gives the id the tray assigned to the new item.
        var id = (string)app.Last("made")["id"];
        app.On(new { t = "create", item = new { title = "Made later", vault = "v1", kind = "login" } });
        var later = (string)app.Last("made")["id"];
        Thread.Sleep(1000);
        Process.Start("pkill", "-CONT -f \"" + App.Relay + "\"").WaitForExit();
        // The item already shows in Store.Items while the relay is paused.
        Assert.Contains(Store.Items, e => e.Id == id && e.Title == "Made here");
        // Once the relay resumes, both made entries end up with sent "1".
        App.Until(() => Store.Made().Count == 2 && Store.Made().All(x => Store.S(x, "sent") == "1"));
        Synced();
        var letters = App.Inbox("made", Pw).Where(l => l.Contains("\"items\"")).ToList();
        // Each made item appears in exactly one items letter, so neither was sent twice.
        Assert.Single(letters, l => l.Contains(id));
        Assert.Single(letters, l => l.Contains(later));
        // relay.js open-file returns the file's contents, the "hi" uploaded at the start.
        Assert.Equal("hi", App.Node("open-file", App.Relay, "made", Pw, fid));
    }

    [Fact]
    public void FilesAreAttachedSealedAndOpenedFromTheMac()
    {
        app.Connect("files");
        var fid = Guid.NewGuid().ToString().ToUpperInvariant();
        // attach "i1" links the file to the existing login i1.
        app.On(new { t = "addfile", id = fid, name = "note.txt", b64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("hello")), attach = "i1" });
        App.Until(() => app.Last("fileadded")?["id"] as string == fid);
        // A successful upload posts fileadded with an empty error.
        Assert.Equal("", app.Last("fileadded")["error"]);
        Assert.Equal("hello", App.Node("open-file", App.Relay, "files", Pw, fid));
        // The inbox holds an attach op that names both the file id and i1.
        Assert.Contains(App.Inbox("files", Pw), l => l.Contains("\"op\":\"attach\"") && l.Contains(fid) && l.Contains("\"id\":\"i1\""));

        var mac = Guid.NewGuid().ToString().ToUpperInvariant();
        File.WriteAllText(Path.Combine(App.Root, "mac.txt"), "from mac");
        // The Mac side seals a file under the id mac, and the tray then fetches it with open
        // false.
        App.Node("seal-file", App.Relay, "files", Pw, mac, Path.Combine(App.Root, "mac.txt"));
        app.On(new { t = "file", id = mac, name = "m.txt", open = false });
        App.Until(() => app.Last("file")?["id"] as string == mac);
        // The file is written to ui/files as its id plus the extension of m.txt, and is served
        // through the prilenix.local host mapping.
        Assert.Equal("https://prilenix.local/files/" + mac + ".txt", app.Last("file")["url"]);
        Assert.Equal("from mac", File.ReadAllText(Path.Combine(Program.Dir, "ui", "files", mac + ".txt")));

        var none = Guid.NewGuid().ToString().ToUpperInvariant();
        app.On(new { t = "file", id = none, name = "x.txt", open = false });
        App.Until(() => app.Last("file")?["id"] as string == none);
        // An id with nothing on the relay gets the not-uploaded-yet error in the file post.
        Assert.Equal("아직 안 올라왔어요 (아이폰 · 맥 앱을 한 번 열면 올라가요)", app.Last("file")["error"]);
    }

    [Fact]
    public void MoveTrashAndRestoreAreKeptAppliedAndSent()
    {
        app.Connect("ops", Pw, App.Login("o1", "One", "a", "1", "https://one.example"), App.Login("o2", "Two", "b", "2", "https://two.example"));
        app.On(new { t = "move", ids = new[] { "o1" }, vault = "v2" });
        app.On(new { t = "trash", ids = new[] { "o2" } });
        Assert.True(Store.Items.Single(e => e.Id == "o2").Trashed);
        app.On(new { t = "restore", ids = new[] { "o2" } });
        // Reloading on the UI thread replays the kept ops over the snapshot: o1 stays in v2, 공용,
        // and o2 stays restored.
        app.Ui(() => Store.Load()); // kept: applied again over the snapshot
        Assert.Equal("공용", Store.Items.Single(e => e.Id == "o1").Owner);
        Assert.False(Store.Items.Single(e => e.Id == "o2").Trashed);
        // The inbox must hold three letters. Each op name is read as the text between "op":" and
        // the next quote, and they must come in the order move, trash, restore.
        App.Until(() => App.Inbox("ops", Pw).Count == 3);
        Assert.Equal(new[] { "move", "trash", "restore" }, App.Inbox("ops", Pw).Select(l => l.Split(new[] { "\"op\":\"" }, StringSplitOptions.None)[1].Split('"')[0]));
    }

    [Fact]
    public void UpdateRunsANewerInstallerAndSaysWhenThereIsNone()
    {
        foreach (var v in new[] { "1.8", "1.7" })
        {
            File.WriteAllText(Path.Combine(App.Relay, "win.txt"), v);
            int n = app.Posted().Count;
            app.On(new { t = "update" });
            // For both versions the only new post is the up-to-date message, so neither counts as
            // newer.
            Assert.Equal("최신 버전이에요", app.Posted().Skip(n).Single()["text"]);
        }
        // the installer here is a small program that notes how it was started
        var ran = Path.Combine(App.Root, "ran.txt");
        // The compiled program, named PrileNix-Setup.exe, is placed in the relay folder and writes
        // its arguments to ran.txt.
        var r = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(App.Relay, "PrileNix-Setup.exe") },
            "class P { static void Main(string[] a) { System.IO.File.WriteAllText(@\"" + ran + "\", string.Join(\" \", a)); } }");
        Assert.False(r.Errors.HasErrors);
        File.WriteAllText(Path.Combine(App.Relay, "win.txt"), "9.9");
        app.On(new { t = "update" });
        App.Until(() => File.Exists(ran));
        // After win.txt says 9.9, the installer is run with the single argument /update.
        Assert.Equal("/update", File.ReadAllText(ran));
    }
}
