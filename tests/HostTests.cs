/*
 * Tests the browser-facing Host in two ways. One test starts the built program as a browser would,
 * with a chrome-extension origin argument, and talks to it through length-prefixed UTF-8 JSON
 * frames on stdin and stdout. The other tests call Host.Handle directly through App.Ask. Together
 * they cover lookup by URL, the same, update and new comparison, the choice made by auto, search
 * scope, saving a new login, and refusals when locked, disconnected or asked an unknown action.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using PrileNix;
using Xunit;

// the native messaging host, as a browser starts it and through its actions
[Collection("app")]
public class HostTests
{
    readonly App app;
    public HostTests(App app) { this.app = app; }

    /// <summary>
    /// Keeps the order of the items, so the equality checks also test ordering.
    /// </summary>
    static IEnumerable<string> Ids(Dictionary<string, object> r) { return ((IEnumerable)r["items"]).Cast<Dictionary<string, object>>().Select(x => (string)x["id"]); }

    [Fact]
    public void HostAnswersFramedRequestsAndStopsAtABrokenFrame()
    {
        app.Connect("host");
        var psi = new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" chrome-extension://" + Setup.ExtId + "/")
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        psi.EnvironmentVariables["XDG_DATA_HOME"] = App.Root; // the same Program.Dir as the tray's
        var p = Process.Start(psi);
        var inp = p.StandardInput.BaseStream; var outp = p.StandardOutput.BaseStream;
        Func<string> read = () =>
        {
            // A frame is a 4-byte length in BitConverter's byte order followed by that many bytes.
            // Both reads loop because Stream.Read may return fewer bytes than asked.
            var len = new byte[4]; for (int got = 0; got < 4;) got += outp.Read(len, got, 4 - got);
            var body = new byte[BitConverter.ToInt32(len, 0)]; for (int got = 0; got < body.Length;) got += outp.Read(body, got, body.Length - got);
            return Encoding.UTF8.GetString(body);
        };
        var msg = Encoding.UTF8.GetBytes("{\"action\":\"peek\",\"url\":\"https://example.com/login\"}");
        // The request is written as a length prefix, then the body, then a flush, so the host sees
        // one complete frame.
        inp.Write(BitConverter.GetBytes(msg.Length), 0, 4); inp.Write(msg, 0, msg.Length); inp.Flush();
        Assert.Contains("\"id\":\"i1\"", read());
        inp.Write(BitConverter.GetBytes(0), 0, 4); inp.Flush(); // zero length
        // An empty body is answered with the unknown-request error, and the host keeps reading
        // after it.
        Assert.Equal("{\"ok\":false,\"error\":\"모르는 요청\"}", read());
        // The prefix promises 100 bytes, but only 10 arrive before stdin closes.
        inp.Write(BitConverter.GetBytes(100), 0, 4); inp.Write(msg, 0, 10); inp.Close(); // truncated
        Assert.True(p.WaitForExit(30000));
        // The host must exit within 30 seconds without writing anything for the broken frame.
        Assert.Equal(-1, outp.ReadByte());
    }

    [Fact]
    public void HostActionsFindFillAndSaveLogins()
    {
        app.Connect("hostact", "맥비번1", App.Login("h1", "Site A", "alice", "pa", "https://site.example/login"), App.Login("h2", "Site B", "bob", "pb", "https://www.site.example"),
            App.Login("h3", "Other", "carol", "pc", "https://other.example", "v3"));
        Assert.Equal(new[] { "h1", "h2" }, Ids(App.Ask(new { action = "peek", url = "https://site.example/" })));
        // The state is same when the username and password match, update when the username matches
        // with a new password, and new for an unknown username.
        Assert.Equal("same", App.Ask(new { action = "check", host = "site.example", username = "alice", password = "pa" })["state"]);
        Assert.Equal("update", App.Ask(new { action = "check", host = "site.example", username = "alice", password = "new" })["state"]);
        Assert.Equal("new", App.Ask(new { action = "check", host = "site.example", username = "dave", password = "pd" })["state"]);

        // With two candidates and neither used yet, auto gives no item.
        Assert.Equal(false, App.Ask(new { action = "auto", url = "https://site.example/" })["ok"]); // two logins, none used yet
        // get returns the item with submit set to true and records h2 as the last-used login for
        // site.example.
        var got = (Dictionary<string, object>)App.Ask(new { action = "get", id = "h2", url = "https://site.example/" })["item"];
        Assert.Equal(true, got["submit"]);
        // Now that h2 is recorded, auto picks it, with submit false.
        var auto = (Dictionary<string, object>)App.Ask(new { action = "auto", url = "https://site.example/x" })["item"];
        Assert.Equal("h2", auto["id"]); Assert.Equal(false, auto["submit"]);
        Assert.Equal("h2", Store.LastUsed()["site.example"]);
        // Turning FillOnLoad off disables auto even though a last-used login exists. The setting
        // is put back for later tests.
        Cfg.FillOnLoad = false;
        Assert.Equal(false, App.Ask(new { action = "auto", url = "https://site.example/" })["ok"]);
        Cfg.FillOnLoad = true;

        Assert.Equal(new[] { "h1", "h2" }, Ids(App.Ask(new { action = "list", url = "https://site.example" })));
        // Search ignores case: "ALICE" finds alice's login.
        Assert.Equal(new[] { "h1" }, Ids(App.Ask(new { action = "search", q = "ALICE" })));
        // carol's login is in v3, named 민호, while the snapshot's me is 지수, so search leaves it
        // out.
        Assert.Empty(Ids(App.Ask(new { action = "search", q = "carol" }))); // another person's vault

        // save keeps the login as pending, with its site and title, and also sends it to the relay
        // inbox as a "logins" letter.
        Assert.Equal(true, App.Ask(new { action = "save", host = "shop.example", username = "eve", password = "pe", title = "Shop" })["ok"]);
        Assert.Contains(Store.Pending(), x => Store.S(x, "site") == "shop.example" && Store.S(x, "title") == "Shop");
        Assert.Contains(App.Inbox("hostact", "맥비번1"), l => l.Contains("\"logins\"") && l.Contains("shop.example"));
        Assert.Equal(true, App.Ask(new { action = "lock" })["ok"]);
    }

    [Fact]
    public void HostRefusesWhenLockedNotConnectedOrAskedSomethingUnknown()
    {
        app.Connect("hostno");
        Assert.Equal("모르는 요청", App.Ask(new { action = "fly" })["error"]);
        app.On(new { t = "lock" });
        // While locked, the host answers with locked set to true. After unlocking with the right
        // password, it answers ok again.
        Assert.Equal(true, App.Ask(new { action = "peek", url = "https://example.com" })["locked"]);
        app.On(new { t = "unlock", pw = "맥비번1" });
        Assert.Equal(true, App.Ask(new { action = "peek", url = "https://example.com" })["ok"]);
        app.On(new { t = "disconnect" });
        // After disconnect, every request gets the connect-first error.
        Assert.Equal("PRISAVIO Pass 를 먼저 연결해 주세요", App.Ask(new { action = "peek", url = "https://example.com" })["error"]);
    }
}
