/*
 * Shared xUnit fixture: one Tray runs on its own STA thread over a temporary Program.Dir, and
 * stubs/relay.js serves a temporary folder on the port taken from Program.BASE. On sends page
 * messages on the tray's UI thread, Ask calls Host.Handle directly, and Posted reads what went to
 * a page from the ListBox the WebView2 library shows. Publish, Login and Inbox drive relay.js in
 * the role of the Mac, and Setup and Connect connect the tray to a published code. Parallel runs
 * are off because every test shares this one tray, relay and folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using PrileNix;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// One running tray for all tests, as the installed copy runs it, with the relay stand-in on 127.0.0.1.
public sealed class App : IDisposable
{
    /// <summary>
    /// The process id in the folder name keeps concurrent test runs from sharing files.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "prilenix-tests-" + Process.GetCurrentProcess().Id);
    public static readonly string Relay = Path.Combine(Root, "relay");
    /// <summary>
    /// Repo is taken to be four folders above the test binaries, and stubs/relay.js is found from
    /// there.
    /// </summary>
    public static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    internal Tray Tray;
    readonly Process relay;

    public App()
    {
        Program.Dir = Path.Combine(Root, "PrileNix"); Program.Exe = Path.Combine(Program.Dir, "PrileNix.exe");
        Directory.CreateDirectory(Relay);
        Environment.SetEnvironmentVariable("USER32_TYPED", Path.Combine(Root, "typed.txt"));
        int port = new Uri(Program.BASE).Port;
        relay = Process.Start(new ProcessStartInfo("node", $"\"{Path.Combine(Repo, "stubs/relay.js")}\" serve \"{Relay}\" {port}") { UseShellExecute = false, RedirectStandardOutput = true });
        // ReadLine blocks until the relay prints its first line.
        Assert.StartsWith("relay on", relay.StandardOutput.ReadLine()); // null when the port is taken
        Start();
        // FirstData holds the data message the tray posted in reply to the initial ready.
        FirstData = Last("data");
    }

    public Thread Loop;
    public Dictionary<string, object> FirstData;
    public void Start()
    {
        Tray = null;
        // Tray is set to null first so that Until waits for the new instance rather than an old
        // one. The loop thread is a background thread, so it cannot keep the test process alive.
        Loop = new Thread(() => { Tray = new Tray("/first"); Application.Run(Tray); }) { IsBackground = true };
        // WinForms and the clipboard need an STA thread, so the apartment is set before Start.
        Loop.SetApartmentState(ApartmentState.STA); Loop.Start();
        // The wait covers the main form's handle because Ui calls Invoke on it, and Invoke needs a
        // created handle.
        Until(() => Tray != null && Tray.Main != null && Tray.Main.IsHandleCreated);
        // The ready message is sent only once the handle exists, because On goes through Invoke.
        On("{\"t\":\"ready\"}"); // as the page does on load
    }

    public void Dispose()
    {
        // Each cleanup step has its own try, so a failure in one does not skip the others.
        try { Ui(() => Tray.Quit()); } catch { }
        try { relay.Kill(); } catch { }
        try { Directory.Delete(Root, true); } catch { }
    }

    public static void Until(Func<bool> ok, int seconds = 60)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        // Polls every 50 ms and throws TimeoutException once the deadline passes, which is 60
        // seconds by default.
        while (!ok()) { if (DateTime.Now > end) throw new TimeoutException(); Thread.Sleep(50); }
    }

    /// <summary>
    /// Invoke runs the delegate synchronously on the tray's thread and returns its result.
    /// </summary>
    public void Ui(Action a) { Tray.Main.Invoke(a); }
    public T Ui<T>(Func<T> f) { return (T)Tray.Main.Invoke(f); }
    // a page message: JSON text, or an object serialized as the page would send it
    internal void On(object msg, WebForm from = null) { Ui(() => Tray.OnPage(from ?? Tray.Main, msg as string ?? Store.J.Serialize(msg))); }
    /// <summary>
    /// The message goes through Store.J both ways, so Host.Handle gets the same dictionary shape it
    /// would build from a browser's JSON. For example, new { action = "peek" } arrives as a
    /// dictionary with the key "action".
    /// </summary>
    public static Dictionary<string, object> Ask(object msg) { return (Dictionary<string, object>)Host.Handle(Store.J.Deserialize<Dictionary<string, object>>(Store.J.Serialize(msg))); }

    // what the program posted to a page, as the WebView2 stand-in shows it
    internal List<Dictionary<string, object>> Posted(WebForm f = null)
    {
        // Controls[0] is the form's WebView2, and Single requires exactly one ListBox inside it.
        // Only lines starting with "<- " are posts to the page; the rest are dropped, and the
        // remaining text is parsed as JSON.
        return Ui(() => (f ?? Tray.Main).Controls[0].Controls.OfType<ListBox>().Single().Items.Cast<string>()
            .Where(s => s.StartsWith("<- ")).Select(s => Store.J.Deserialize<Dictionary<string, object>>(s.Substring(3))).ToList());
    }
    /// <summary>
    /// Returns null when no message of that type has been posted.
    /// </summary>
    internal Dictionary<string, object> Last(string t, WebForm f = null) { return Posted(f).LastOrDefault(m => Store.S(m, "t") == t); }

    public static string Node(params string[] args)
    {
        // Each argument is wrapped in quotes so paths with spaces survive. Quotes inside an
        // argument are not escaped.
        var p = Process.Start(new ProcessStartInfo("node", string.Join(" ", new[] { Path.Combine(Repo, "stubs/relay.js") }.Concat(args).Select(a => "\"" + a + "\"")))
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        var o = p.StandardOutput.ReadToEnd(); p.WaitForExit();
        // A non-zero exit fails the test, with the relay's stderr as the message.
        Assert.True(p.ExitCode == 0, p.StandardError.ReadToEnd());
        return o;
    }

    // the Mac publishes a snapshot; items are JSON objects
    public static void Publish(string code, string pw, params string[] items)
    {
        var f = Path.Combine(Root, code + ".json");
        // updated is in Unix seconds. The snapshot's me is 지수, and vaults v1 to v3 are named 지수,
        // 공용 and 민호.
        File.WriteAllText(f, "{\"me\":\"지수\",\"from\":\"MacBook\",\"updated\":" + (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds +
            ",\"vaults\":[{\"id\":\"v1\",\"name\":\"지수\"},{\"id\":\"v2\",\"name\":\"공용\"},{\"id\":\"v3\",\"name\":\"민호\"}],\"items\":[" + string.Join(",", items) + "]}");
        // relay.js seal stores the snapshot under the code, protected by pw. A later Setup with a
        // different password gets the wrong-password error.
        Node("seal", Relay, code, pw, f);
    }
    public static string Login(string id, string title, string user, string pw, string url, string vault = "v1")
    {
        // Values are pasted in without escaping, so they must not contain quotes or backslashes.
        // Every login gets the same TOTP secret and no fields or files.
        return "{\"id\":\"" + id + "\",\"vault\":\"" + vault + "\",\"kind\":\"login\",\"title\":\"" + title + "\",\"username\":\"" + user + "\",\"password\":\"" + pw +
            "\",\"totp\":\"JBSWY3DPEHPK3PXP\",\"notes\":\"\",\"urls\":[\"" + url + "\"],\"fav\":false,\"archived\":false,\"trashed\":false,\"fields\":[],\"files\":[]}";
    }
    public string Setup(string code, string pw)
    {
        On(new { t = "setup", code, pw });
        // Tray.Error starts with "확인하는 중" while the check runs. The text left afterwards is the
        // result, and an empty string means success, as Connect expects.
        Until(() => Ui(() => !Tray.Error.StartsWith("확인하는 중")));
        return Tray.Error;
    }
    /// <summary>
    /// Returns one entry per line of relay.js output, with empty lines dropped.
    /// </summary>
    public static List<string> Inbox(string code, string pw) { return Node("inbox", Relay, code, pw).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList(); }

    // a code with one login published, connected from the page
    public void Connect(string code, string pw = "맥비번1", params string[] items)
    {
        // With no items given, the code gets login i1 "Example" for example.com in v1.
        Publish(code, pw, items.Length > 0 ? items : new[] { Login("i1", "Example", "jisu", "pw1", "https://example.com/login") });
        Assert.Equal("", Setup(code, pw));
        Assert.Equal("ok", Tray.State);
    }
}

/// <summary>
/// Binds the App fixture to every [Collection("app")] class, so they share one instance that is
/// created once and disposed after the last test.
/// </summary>
[CollectionDefinition("app")] public class AppCollection : ICollectionFixture<App> { }
