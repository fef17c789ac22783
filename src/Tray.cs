/*
 * Runs the program as a tray application context: it loads settings, keys and the stored snapshot,
 * builds the tray icon and menu, then creates the WebView2 environment and the main and quick
 * windows. A background loop fetches the encrypted snapshot about once a minute and reloads the
 * store when the snapshot opens with the current key. The same loop resends items made on this PC
 * that are not yet marked sent. Pages talk to it through OnPage, whose handlers change Cfg, Store
 * and State and then call Push, which sends the whole visible state to both windows. Work done on
 * other threads (network, files, connecting) posts its results back through Ui, so State, Error
 * and the menu are changed on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PrileNix
{
    internal class Tray : ApplicationContext
    {
        /// <summary>
        /// Files attached during this run to an existing item, keyed by item id; each list holds
        /// dictionaries with id, name and size. FilesOf merges these in so the page shows a new
        /// file before any snapshot lists it. Worker threads in AddFile write here, so every access
        /// takes lock(attached).
        /// </summary>
        static readonly Dictionary<string, List<object>> attached = new Dictionary<string, List<object>>();
        static readonly object madeFile = new object(); // made.dat is read, changed and written back under this

        /// <summary>
        /// Set once in the constructor; the single running instance.
        /// </summary>
        public static Tray I;
        public CoreWebView2Environment Env;
        public Icon AppIcon;

        NotifyIcon ni;
        Control ui;
        public WebForm Main, Quick;
        /// <summary>
        /// Read by the sync loop on its own thread; Quit clears it.
        /// </summary>
        volatile bool running = true;
        public bool Quitting;
        /// <summary>
        /// SyncSoon and Quit set this to cut short the 15-second wait at the end of each SyncLoop
        /// pass.
        /// </summary>
        readonly AutoResetEvent wake = new AutoResetEvent(false);
        readonly object connecting = new object(); // no sync runs while Connect tries a code

        /// <summary>
        /// Push reports "locked" instead of "ok" while Locked is set, so pages see four states.
        /// </summary>
        public string State = "setup";   // setup / needpw / ok
        public string Error = string.Empty;
        public bool Locked;
        /// <summary>
        /// Refreshed by every page message and by the auto-lock timer while Main has focus;
        /// auto-lock compares its age with Cfg.AutoLock minutes.
        /// </summary>
        DateTime lastActive = DateTime.Now;
        /// <summary>
        /// MinValue makes the first SyncLoop pass sync at once; SyncSoon(true) resets it to force a
        /// sync.
        /// </summary>
        DateTime lastSync = DateTime.MinValue;
        DateTime lastUpdateCheck = DateTime.MinValue;
        /// <summary>
        /// Non-empty once CheckUpdate has found a newer version; a balloon click then starts
        /// UpdateNow instead of showing the window.
        /// </summary>
        string newVer = string.Empty;
        /// <summary>
        /// The window that was in front before Quick opened; "fill" types into it.
        /// </summary>
        IntPtr prevWindow;
        /// <summary>
        /// The clipboard is cleared later only if it still holds this text.
        /// </summary>
        string lastCopy = string.Empty;

        public Tray(string arg)
        {
            I = this;
            // Settings are loaded before anything below reads Cfg.
            Cfg.Load();

            ui = new Control();
            _ = ui.Handle; // made now, so other threads can post to the UI thread (Ui)

            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico")) AppIcon = new Icon(s);

            ni = new NotifyIcon { Icon = AppIcon, Text = "PRISAVIO Pass", Visible = true };
            ni.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) ShowMain(); };
            ni.BalloonTipClicked += (s, e) => { if (newVer != string.Empty) UpdateNow(); else ShowMain(); };
            // State becomes "ok" only if the keys load, a code is set and the stored snapshot
            // loads; the && chain skips Store.Load when there are no keys or no code, and State
            // otherwise stays "setup".
            if (Crypt.LoadKeys() && Cfg.Code != string.Empty && Store.Load()) State = "ok";
            BuildMenu();

            // Start locked when auto-lock is on; never before the setup has finished.
            if (Cfg.AutoLock > 0 && State == "ok") Lock();
            else { try { File.Delete(Cfg.LockFile); } catch { } } // also clears a leftover 'locked' from a closed-without-lock

            // Ticks every 20 seconds on the UI thread, so a lock can come up to 20 seconds after
            // the limit. Example: AutoLock 5 with last activity at 10:00:00 locks on the first
            // tick at or after 10:05:00.
            var timer = new System.Windows.Forms.Timer { Interval = 20000 };
            timer.Tick += (s, e) =>
            {
                // AutoLock of 0 or less turns this off. Nothing happens while already locked or
                // before setup is done.
                if (Cfg.AutoLock <= 0 || Locked || State != "ok") return;
                // Only focus inside Main counts as activity here; focus in Quick does not.
                if (Main != null && Main.ContainsFocus) lastActive = DateTime.Now;
                else if ((DateTime.Now - lastActive).TotalMinutes >= Cfg.AutoLock) Lock();
            };
            timer.Start();

            // signals from other instances of the program
            var evShow = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\PrileNix_show");
            var evExit = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\PrileNix_exit");
            new Thread(() =>
            {
                WaitHandle[] hs = new WaitHandle[] { evShow, evExit };
                while (running)
                {
                    // WaitAny returns the index of the signaled handle: 0 shows the window, 1
                    // quits and ends this thread. The wait has no timeout, so running is only
                    // looked at after a signal.
                    int k = WaitHandle.WaitAny(hs);
                    if (k == 0) Ui(ShowMain);
                    else { Ui(() => Quit()); break; }
                }
            }) { IsBackground = true }.Start();

            if (arg == "/updated") ni.ShowBalloonTip(4000, "PRISAVIO Pass", "업데이트됐어요 (" + Program.VERSION + ")", ToolTipIcon.Info);

            // InitWeb is async void, so the constructor returns before the windows exist; Main and
            // Quick stay null until then, and ShowMain, ShowQuick and Push check for that.
            InitWeb(arg);
        }

        async void InitWeb(string arg)
        {
            try
            {
                // Throws when no WebView2 runtime is installed; that case offers the download page
                // and quits.
                CoreWebView2Environment.GetAvailableBrowserVersionString();
            }
            catch
            {
                if (MessageBox.Show("이 컴퓨터에 화면 부품(Microsoft Edge WebView2 런타임)이 없어요.\n받는 페이지를 열까요?", "PRISAVIO Pass",
                    MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    try { Process.Start("https://go.microsoft.com/fwlink/p/?LinkId=2124703"); } catch { }
                }
                Quit(); return;
            }
            try
            {
                // The browser profile lives in a "web" folder under Program.Dir.
                Env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.Dir, "web"));
            }
            catch (Exception ex)
            {
                MessageBox.Show("화면을 준비하지 못했어요.\n\n" + ex.Message, "PRISAVIO Pass");
                Quit(); return;
            }

            Main = new WebForm(false);
            Quick = new WebForm(true);
            // The hotkey is registered only once both windows exist.
            Hotkey.Register();

            // A "/tray" start stays hidden only when setup is complete; "setup" and "needpw"
            // always show the window.
            if (arg != "/tray" || State != "ok") ShowMain();

            // Started last, so the Ui posts from its first pass find both windows ready.
            new Thread(SyncLoop) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Sets the flag, writes the lock file and pushes, so pages drop their items (Push sends
        /// none while Locked). The menu is rebuilt so its lock entry turns into the unlock entry.
        /// </summary>
        public void Lock()
        {
            Locked = true;
            try { File.WriteAllText(Cfg.LockFile, "1"); } catch { }
            Push(); BuildMenuSafe();
        }

        /// <summary>
        /// Lock runs from the constructor, the timer and pages; a failure while rebuilding the menu
        /// is ignored there.
        /// </summary>
        void BuildMenuSafe() { try { if (ni != null) BuildMenu(); } catch { } }

        /// <summary>
        /// Builds a fresh menu on every call and replaces the old one, so the title, lock entry,
        /// vault list and autostart check always match the current state.
        /// </summary>
        void BuildMenu()
        {
            ContextMenuStrip m = new ContextMenuStrip();
            var head = new ToolStripMenuItem("🔑 PRISAVIO Pass" + (Store.Me != string.Empty ? " — " + Store.Me : string.Empty))
            { Enabled = false };
            m.Items.Add(head);
            m.Items.Add(new ToolStripSeparator());
            var quick = new ToolStripMenuItem("빠른 열기", null, delegate { ShowQuick(); }) { ShortcutKeyDisplayString = "Ctrl+Shift+Space" };
            m.Items.Add(quick);
            var open = new ToolStripMenuItem("창 열기", null, delegate { ShowMain(); }) { Font = new Font(new ToolStripMenuItem().Font, FontStyle.Bold) };
            m.Items.Add(open);
            m.Items.Add(new ToolStripMenuItem("지금 맞추기", null, delegate { SyncSoon(true); }));
            m.Items.Add(new ToolStripMenuItem(Locked ? "잠금 해제…" : "잠그기", null, delegate { if (Locked) ShowMain(); else Lock(); }));
            m.Items.Add(new ToolStripSeparator());
            // Vault names except Store.Common, with duplicates removed; the auto-fill submenu
            // appears only when at least one is left.
            List<string> names = Store.VaultNames.Values.Where(n => n != Store.Common).Distinct().ToList();
            if (names.Count > 0)
            {
                var sub = new ToolStripMenuItem("자동 채우기");
                // Each delegate captures its own loop variable, so a click passes that entry's
                // name to SetMe.
                foreach (string name in names)
                    sub.DropDownItems.Add(new ToolStripMenuItem(name, null, delegate { SetMe(name); }) { Checked = Store.Me == name });
                m.Items.Add(sub);
            }
            m.Items.Add(new ToolStripMenuItem("크롬 확장 설치…", null, delegate { ExtensionGuide(); }));
            var auto = new ToolStripMenuItem("컴퓨터 켜면 자동으로 실행") { Checked = Setup.AutoStart() };
            // The check mark flips first, then autostart is set to the new value.
            auto.Click += delegate
            {
                auto.Checked = !auto.Checked;
                try { Setup.SetAutoStart(auto.Checked); } catch { }
            };
            m.Items.Add(auto);
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(new ToolStripMenuItem("끝내기", null, delegate { Quit(); }));
            ni.ContextMenuStrip = m;
            ni.Text = "PRISAVIO Pass" + (Store.Me != string.Empty ? " — " + Store.Me : string.Empty);
        }

        /// <summary>
        /// BeginInvoke queues the action on the thread that created ui's handle and returns at
        /// once. Nothing runs if the handle is gone, and errors while posting are ignored.
        /// </summary>
        public void Ui(Action a)
        {
            try { if (ui.IsHandleCreated) ui.BeginInvoke(a); } catch { }
        }

        // ---- sync -------------------------------------------------------------

        // force: send this device's pending additions and sync again now
        public void SyncSoon(bool force)
        {
            // Resetting lastSync makes the 60-second test in SyncLoop pass. Without force, waking
            // only makes the loop recheck, so it syncs only if a minute has passed.
            if (force) lastSync = DateTime.MinValue;
            wake.Set();
        }

        /// <summary>
        /// Each pass syncs only when a code and an encryption key exist and at least 60 seconds
        /// have passed. Because it holds connecting while syncing, a running Connect makes it wait.
        /// Example: after a sync at 10:00:00, the passes at about :15, :30 and :45 skip, and the
        /// one near 10:01:00 syncs.
        /// </summary>
        void SyncLoop()
        {
            while (running)
            {
                if (Cfg.Code != string.Empty && Crypt.Enc != null)
                {
                    if ((DateTime.Now - lastSync).TotalSeconds >= 60) lock (connecting)
                    {
                        // Stamped before the network call, so a failed attempt also waits a full
                        // minute before the next one.
                        lastSync = DateTime.Now;
                        try
                        {
                            // A null result leaves the stored snapshot as it is; the code then
                            // only clears an earlier error when State is "ok".
                            byte[] snap = Net.FetchSnap(false);
                            if (snap != null)
                            {
                                // Open returns null when the current key cannot decrypt the
                                // snapshot, which moves State to "needpw" so the page asks for the
                                // new password.
                                if (Crypt.Open(snap) == null)
                                    // the snapshot is present, but it is encrypted with a different password
                                    Ui(() => { State = "needpw"; Error = "맥에서 윈도우 비밀번호를 바꿨어요. 새 비밀번호를 넣어 주세요."; Push(); });
                                else
                                {
                                    // Written to disk before Store.Load runs on the UI thread,
                                    // because Load reads this file.
                                    File.WriteAllBytes(Store.SnapFile, snap);
                                    // After reloading, pending entries already present in the new
                                    // snapshot are dropped, pages get the new data, and the menu
                                    // picks up any changed vault names.
                                    Ui(() => { Store.Load(); State = "ok"; Error = string.Empty; PrunePending(); Push(); BuildMenu(); });
                                }
                            }
                            else Ui(() => { if (State == "ok") { Error = string.Empty; Push(); } });

                            // Runs on every sync attempt, after the snapshot step, to resend
                            // anything not yet marked sent.
                            RetryPending();
                        }
                        catch (Exception ex)
                        {
                            // Any network or file error becomes the page's error text; the loop
                            // keeps running.
                            Ui(() => { Error = ex.Message; Push(); });
                        }
                    }
                }
                // Outside the code check, so update checks also run during setup; the first pass
                // checks at once because lastUpdateCheck starts at MinValue.
                if ((DateTime.Now - lastUpdateCheck).TotalHours >= 6) { lastUpdateCheck = DateTime.Now; CheckUpdate(); }
                // Waits 15 seconds, or less if wake is set.
                wake.WaitOne(15000);
            }
        }

        // Drop pending entries that the snapshot already contains.
        void PrunePending()
        {
            // Removes a pending entry when a snapshot item with a different id matches its site,
            // username and password, meaning the entry came back under the snapshot's own id. The
            // list is saved only if something was removed.
            var ps = Store.Pending();
            if (ps.Count == 0) return;
            int n = ps.Count;
            ps.RemoveAll(delegate (Dictionary<string, object> x)
                {
                    return Store.Items.Any(e => e.Id != Store.S(x, "id") && Host.Matches(e, Store.S(x, "site"))
                        && e.Username == Store.S(x, "username") && e.Password == Store.S(x, "password"));
                });
            if (ps.Count != n) Store.SavePending(ps);
        }

        /// <summary>
        /// Synchronized locks on this instance, so the sync thread and Create's thread never post
        /// at the same time; the second caller waits, rereads made.dat and finds the batch already
        /// marked sent.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)] // one at a time: nothing is sent twice
        void RetryPending()
        {
            var all = Store.Made();
            // Entries whose "sent" is anything but "1" are still to be sent.
            var pending = all.Where(x => Store.S(x, "sent") != "1").ToList();
            if (pending.Count == 0) return;
            try
            {
                // The bytes of each attached file are uploaded before the item. SendOutFile
                // deletes the local sealed copy after upload, so a retry skips files that are
                // already up.
                foreach (var m in pending) foreach (string fid in FileIds(m)) SendOutFile(fid);
                // The local "sent" flag is removed from each copy before sending.
                var entries = pending.Select(x => (object)x.Where(kv => kv.Key != "sent").ToDictionary(kv => kv.Key, kv => kv.Value)).ToList();
                // All pending items go in one sealed post. If anything throws, nothing is marked
                // and the whole batch is tried again on the next sync.
                Net.PostInbox(Crypt.Seal(System.Text.Encoding.UTF8.GetBytes(Store.J.Serialize(
                    new Dictionary<string, object> { { "items", entries } }))));
                lock (madeFile)
                {
                    all = Store.Made(); // read again: an item made meanwhile stays
                    // Only ids that were in this batch are marked; an item added by Create during
                    // the post stays unsent.
                    foreach (var m in all) if (pending.Any(x => Store.S(x, "id") == Store.S(m, "id"))) m["sent"] = "1";
                    Store.SaveMade(all);
                }
            }
            catch (Exception ex) { Program.Log("새 항목 보내기 실패 (다음에 다시): " + ex.Message); }
        }

        static string OutDir
        {
            // Creates the folder on every access, so callers can write into it directly.
            get { string d = Path.Combine(Program.Dir, "outfiles"); Directory.CreateDirectory(d); return d; }
        }
        static IEnumerable<string> FileIds(Dictionary<string, object> x)
        {
            // A missing or non-list "files" gives no ids; only dictionary entries with a non-empty
            // id are yielded.
            foreach (object f in (x.ContainsKey("files") ? x["files"] as System.Collections.IEnumerable : null) ?? new object[0])
                if (f is Dictionary<string, object> fm && Store.S(fm, "id") != string.Empty) yield return Store.S(fm, "id");
        }
        // Only request file names sent by our app.
        static bool IsId(string id) { return System.Text.RegularExpressions.Regex.IsMatch(id ?? string.Empty, "^[0-9A-F-]{36}$"); }
        static void SendOutFile(string id)
        {
            // Sealed copies wait here, named by file id, until they are uploaded.
            string p = Path.Combine(OutDir, id + ".bin");
            // Nothing to send if the file is already uploaded and deleted.
            if (!File.Exists(p)) return;
            Net.PostFile(id, File.ReadAllBytes(p));
            // Deleted only after PostFile returns; if it throws, the file stays for the next
            // RetryPending.
            File.Delete(p);
        }
        void AddFile(WebForm from, Dictionary<string, object> m)
        {
            // Upper-cased first because IsId accepts only upper-case hex digits and hyphens, 36
            // characters long.
            string id = Store.S(m, "id").ToUpperInvariant();
            string name = Store.S(m, "name");
            string item = Store.S(m, "attach");
            string b64 = Store.S(m, "b64");
            // Needs a valid id, a name and base64 content; otherwise the page gets no reply at
            // all.
            if (!IsId(id) || name == string.Empty || b64 == string.Empty) return;
            new Thread(() =>
            {
                string err = string.Empty;
                try
                {
                    byte[] data = Convert.FromBase64String(b64);
                    // The limit is checked on the decoded size: 25,000,000 bytes.
                    if (data.Length > 25000000) throw new Exception("25MB 보다 큰 파일은 안 돼요");
                    byte[] sealedData = Crypt.Seal(data);
                    // Seal gives null when there is no key, which the code reports as locked.
                    if (sealedData == null) throw new Exception("잠겨 있어요");
                    // The sealed copy waits in outfiles for upload. The plain copy below goes
                    // under ui/files so GetFile can serve it without a download.
                    File.WriteAllBytes(Path.Combine(OutDir, id + ".bin"), sealedData);
                    // Use the original name for the open button so the file extension is correct.
                    string ext = Path.GetExtension(name).ToLowerInvariant();
                    // Drops the extension if it is longer than 8 characters, dot included, or has
                    // characters not allowed in file names. Example: "Report.PDF" keeps ".pdf";
                    // "a.verylongext" gives ".verylongext", 12 characters, so none is kept.
                    if (ext.Length > 8 || ext.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) ext = string.Empty;
                    string dir = Path.Combine(Program.Dir, "ui", "files"); Directory.CreateDirectory(dir);
                    File.WriteAllBytes(Path.Combine(dir, id + ext), data);
                    // With a target item, the file is uploaded now and an attach op is posted.
                    // Without one, the file belongs to an item being created and RetryPending
                    // uploads it through FileIds.
                    if (item != string.Empty)
                    {
                        SendOutFile(id);
                        var op = new Dictionary<string, object> { { "op", "attach" }, { "id", item }, { "file", id }, { "name", name }, { "size", data.Length.ToString() } };
                        Net.PostInbox(Crypt.Seal(System.Text.Encoding.UTF8.GetBytes(Store.J.Serialize(
                            new Dictionary<string, object> { { "ops", new object[] { op } } }))));
                        lock (attached)
                        {
                            List<object> l;
                            // The list for an item is created on its first attachment.
                            if (!attached.TryGetValue(item, out l)) attached[item] = l = new List<object>();
                            l.Add(new Dictionary<string, object> { { "id", id }, { "name", name }, { "size", data.Length } });
                        }
                    }
                }
                catch (Exception ex) { err = ex.Message; Program.Log("파일 붙이기 실패: " + ex.Message); }
                // The page always gets a "fileadded" reply carrying the error text, empty on
                // success. It pushes only after a successful attach, so the item's file list shows
                // the new file.
                Ui(() =>
                {
                    from.Post(Store.J.Serialize(new Dictionary<string, object> { { "t", "fileadded" }, { "id", id }, { "error", err }, { "attach", item } }));
                    if (item != string.Empty && err == string.Empty) Push();
                });
            }) { IsBackground = true }.Start();
        }
        // Files attached to an item sent from Mac (local ones + anything already on the mac snapshot)
        static object FilesOf(string id)
        {
            // Starts from the snapshot's list for the item, then adds files from this PC's made
            // entries and from this run's attachments. The seen set keeps each file id once, with
            // the earlier source winning.
            var res = (FieldsOf(id, "files") as System.Collections.IEnumerable ?? new object[0]).Cast<object>().ToList();
            var seen = new HashSet<string>(res.Select(o => Store.S(o as Dictionary<string, object> ?? new Dictionary<string, object>(), "id")));
            var it = Store.Made().FirstOrDefault(x => Store.S(x, "id") == id);
            if (it != null && it.ContainsKey("files"))
                foreach (object f in (it["files"] as System.Collections.IEnumerable ?? new object[0]))
                    if (f is Dictionary<string, object> fm && seen.Add(Store.S(fm, "id"))) res.Add(fm);
            lock (attached)
            {
                List<object> l;
                if (attached.TryGetValue(id, out l))
                    foreach (object f in l)
                    {
                        var fm = (Dictionary<string, object>)f;
                        if (seen.Add(Store.S(fm, "id"))) res.Add(fm);
                    }
            }
            return res;
        }

        // add an item from this PC. It is uploaded first, then stored locally.
        void Create(WebForm from, Dictionary<string, object> m)
        {
            // Needs an item dictionary with a non-blank title; otherwise nothing is stored or
            // sent.
            var item = m.ContainsKey("item") ? m["item"] as Dictionary<string, object> : null;
            if (item == null || Store.S(item, "title").Trim() == string.Empty) return;
            // A new upper-case GUID replaces any id the page sent, so ids made here match the
            // pattern IsId and GetFile expect.
            string id = Guid.NewGuid().ToString().ToUpperInvariant();
            item["id"] = id;
            // The read-add-write is done under madeFile, so it cannot interleave with RetryPending
            // marking entries as sent.
            lock (madeFile)
            {
                var made = Store.Made();
                made.Add(item);
                Store.SaveMade(made);
            }
            Store.Load();              // reflect it right away
            Push();
            // Tells the page the id given to its new item.
            from.Post(Store.J.Serialize(new Dictionary<string, object> { { "t", "made" }, { "id", id } }));
            // try to send it right away (if this attempt is lost, it is retried on the next sync)
            new Thread(() => RetryPending()) { IsBackground = true }.Start();
        }

        // ---- talking to the screen --------------------------------------------

        public void Push()
        {
            // Settings and state always go out; item data is added below only when there is
            // something unlocked to show.
            var data = new Dictionary<string, object>
            {
                { "t", "data" },
                { "state", State == "ok" && Locked ? "locked" : State },
                { "error", Error },
                { "me", Store.Me },
                { "code", Cfg.Code },
                { "fill", Cfg.FillOnLoad },
                { "showpw", Cfg.ShowPw },
                { "autolock", Cfg.AutoLock },
                { "autostart", Setup.AutoStart() },
                { "version", Program.VERSION }
            };
            // Vaults and items are sent only while unlocked with State "ok" and a loaded snapshot,
            // so a locked page never receives passwords.
            if (Store.Snap != null && State == "ok" && !Locked)
            {
                data["vaults"] = Store.Snap["vaults"];
                // An entry without its own Fields takes them from the snapshot through FieldsOf;
                // files always come from FilesOf.
                data["items"] = Store.Items.Select(e => (object)new Dictionary<string, object>
                {
                    { "id", e.Id }, { "vault", e.Vault }, { "owner", e.Owner }, { "kind", e.Kind },
                    { "title", e.Title }, { "username", e.Username }, { "password", e.Password },
                    { "urls", e.Urls }, { "totp", e.Totp }, { "notes", e.Notes },
                    { "fav", e.Fav }, { "archived", e.Archived }, { "trashed", e.Trashed },
                    { "fields", e.Fields ?? FieldsOf(e.Id, "fields") },
                    { "files", FilesOf(e.Id) }
                }).ToList();
                // 0 when the snapshot has no "updated" key.
                data["updated"] = Store.Snap.ContainsKey("updated") ? Store.Snap["updated"] : 0;
                data["from"] = Store.S(Store.Snap, "from");
            }
            string json = Store.J.Serialize(data);
            // Both windows get the same message.
            if (Main != null) Main.Post(json);
            if (Quick != null) Quick.Post(json);
        }

        // extra fields of an item (first from Mac snapshot, then from items sent from Windows)
        static object FieldsOf(string id, string key)
        {
            // Expects Store.Snap to be non-null; it is only reached from Push's unlocked branch,
            // which checks that. Returns the value of the first matching item that has the key, or
            // an empty array.
            foreach (object o in Store.Snap["items"] as System.Collections.IEnumerable ?? new object[0])
            {
                Dictionary<string, object> m = o as Dictionary<string, object>;
                if (m != null && Store.S(m, "id") == id && m.ContainsKey(key)) return m[key];
            }
            return new object[0];
        }

        // messages from pages
        public void OnPage(WebForm from, string json)
        {
            Dictionary<string, object> m;
            // Messages that are not valid JSON are ignored.
            try { m = Store.J.Deserialize<Dictionary<string, object>>(json); }
            catch { return; }
            // Any page message counts as activity for auto-lock.
            lastActive = DateTime.Now;
            switch (Store.S(m, "t"))
            {
                case "ready": Push(); break;
                case "unlock":
                    // A correct password clears the lock and the lock file and rebuilds the menu;
                    // a wrong one sets the error text. Push runs either way so the page shows the
                    // result.
                    if (Crypt.Check(Store.S(m, "pw")))
                    {
                        Locked = false; Error = string.Empty;
                        try { File.Delete(Cfg.LockFile); } catch { }
                        BuildMenu();
                    }
                    else Error = "비밀번호가 맞지 않아요";
                    Push(); break;
                case "lock": Lock(); break;
                case "set":
                    string key = Store.S(m, "key");
                    if (key == "showpw") Cfg.ShowPw = Store.B(m, "on");
                    else if (key == "fill") Cfg.FillOnLoad = Store.B(m, "on");
                    else if (key == "autolock") { int v; int.TryParse(Store.S(m, "value"), out v); Cfg.AutoLock = v; }
                    else if (key == "autostart") { try { Setup.SetAutoStart(Store.B(m, "on")); } catch { } }
                    // Every "set" saves settings, even for an unknown key.
                    Cfg.Save();
                    Push(); break;
                case "disconnect":
                    // Forgets the key, the code and the etag, deletes the snapshot file and
                    // empties the store, returning to "setup"; the sync loop stops syncing because
                    // there is no code.
                    Crypt.Forget(); Cfg.Code = string.Empty; Cfg.Etag = string.Empty; Cfg.Save();
                    try { File.Delete(Store.SnapFile); } catch { }
                    Store.Items.Clear(); Store.Snap = null; State = "setup"; Error = string.Empty;
                    Push(); break;
                case "update":
                    // Runs on the UI thread and waits for the network. newVer may also come from
                    // an earlier check.
                    CheckUpdate();
                    if (newVer != string.Empty) UpdateNow();
                    else from.Post("{\"t\":\"toast\",\"text\":\"최신 버전이에요\"}");
                    break;
                case "copy":
                    Copy(Store.S(m, "text")); break;
                case "open":
                    // only web addresses: an item's URL comes from the synced vault and could name a program or a file
                    try { Uri u; if (Uri.TryCreate(Store.S(m, "url"), UriKind.Absolute, out u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps)) Process.Start(u.AbsoluteUri); } catch { }
                    break;
                case "me": SetMe(Store.S(m, "name")); break;
                case "fillOnLoad": Cfg.FillOnLoad = Store.B(m, "on"); Cfg.Save(); break;
                case "sync": SyncSoon(true); break;
                case "close": from.Hide(); break;
                case "ext": ExtensionGuide(); break;
                // All three become ops, with the message type used as the op name.
                case "move": case "trash": case "restore":
                    Ops(Store.S(m, "t"), m); break;
                case "create":
                    Create(from, m); break;
                case "addfile":
                    AddFile(from, m); break;
                case "file":
                    GetFile(from, Store.S(m, "id"), Store.S(m, "name"), Store.B(m, "open")); break;
                case "setup":
                    Connect(Store.S(m, "code").Trim(), Store.S(m, "pw")); break;
                case "fill":
                    // While locked, "fill" only hides Quick and shows Main so the user can unlock.
                    if (Locked) { Quick.Hide(); ShowMain(); break; }
                    Entry e = Store.Items.FirstOrDefault(x => x.Id == Store.S(m, "id"));
                    Quick.Hide();
                    // Types into the window that was in front before Quick opened; an unknown id
                    // just closes Quick.
                    if (e != null) Typer.Fill(prevWindow, e.Username, e.Password);
                    break;
            }
        }

        void Connect(string code, string pw)
        {
            // Shown at once, because the check runs on another thread and takes seconds.
            Error = "확인하는 중… (몇 초 걸려요)";
            Push();
            new Thread(() =>
            {
                // Use the requested code only if unlocking succeeds.
                string err = string.Empty;
                // Held until Exit, so SyncLoop waits and never syncs with a code that is not yet
                // confirmed.
                Monitor.Enter(connecting); // until Exit below, Cfg.Code may hold a code not verified yet
                string oldCode = Cfg.Code, oldEtag = Cfg.Etag; // put back if unlocking fails
                try
                {
                    // The new code goes into Cfg before FetchSnap(true), which uses it.
                    Cfg.Code = code; Cfg.Etag = string.Empty;
                    byte[] snap = Net.FetchSnap(true);
                    // A missing snapshot and a wrong password are both treated as failure, and the
                    // old code and etag are restored and saved.
                    if (snap == null || !Crypt.Unlock(pw, snap))
                    {
                        Cfg.Code = oldCode; Cfg.Etag = oldEtag; Cfg.Save(); err = "비밀번호가 맞지 않아요"; // FetchSnap had saved the new code
                    }
                    else { File.WriteAllBytes(Store.SnapFile, snap); Cfg.Save(); }
                }
                catch (Exception ex) { Cfg.Code = oldCode; Cfg.Etag = oldEtag; err = ex.Message; }
                // Released only after Cfg.Code holds either the confirmed code or the old one.
                Monitor.Exit(connecting);
                Ui(() =>
                {
                    // Success also needs Store.Load to read the snapshot just written; otherwise a
                    // general failure text is shown.
                    if (err == string.Empty && Store.Load())
                    {
                        State = "ok"; Error = string.Empty;
                        BuildMenu();
                        ni.ShowBalloonTip(3000, "PRISAVIO Pass", "연결됐어요 · " + Store.Items.Count + "개", ToolTipIcon.Info);
                    }
                    else Error = err == string.Empty ? "열지 못했어요" : err;
                    Push();
                });
            }) { IsBackground = true }.Start();
        }

        // move an item to another vault, move it to trash, or restore it
        void Ops(string op, Dictionary<string, object> m)
        {
            // Ids are read from any list the page sends and turned into strings; an empty or
            // missing list does nothing.
            var ids = ((m.ContainsKey("ids") ? m["ids"] as System.Collections.IEnumerable : null) ?? new object[0])
                .Cast<object>().Select(Convert.ToString).ToList();
            if (ids.Count == 0) return;
            // Seconds since 1970 in UTC, with a fraction. Example: one and a half seconds after
            // midnight, 1 Jan 1970 UTC, gives 1.5.
            double now = (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            var list = ids.Select(id => new Dictionary<string, object> {
                { "op", op }, { "id", id }, { "vault", Store.S(m, "vault") }, { "ts", now } }).ToList();

            var ops = Store.Ops();
            // Ops are saved and applied to the local items before sending, so the page changes at
            // once even if the send fails.
            ops.AddRange(list); Store.SaveOps(ops);
            foreach (var o in list) Store.Apply(Store.Items, o);
            Push();

            // The timestamp stays local; the sent ops carry only op, id and vault.
            var send = list.Select(o => (object)new Dictionary<string, object> { { "op", o["op"] }, { "id", o["id"] }, { "vault", o["vault"] } }).ToList();
            new Thread(delegate ()
            {
                try
                {
                    Net.PostInbox(Crypt.Seal(System.Text.Encoding.UTF8.GetBytes(Store.J.Serialize(
                        new Dictionary<string, object> { { "ops", send } }))));
                }
                catch (Exception ex) { Program.Log("옮기기 보내기 실패: " + ex.Message); Ui(() => { Error = "보내지 못했어요 — 인터넷 확인"; Push(); }); }
            }) { IsBackground = true }.Start();
        }

        void GetFile(WebForm from, string id, string name, bool open)
        {
            // Accepts 36 hex digits or hyphens in either case; the path below upper-cases the id
            // so it matches the name AddFile writes.
            if (!System.Text.RegularExpressions.Regex.IsMatch(id, "^[0-9A-Fa-f-]{36}$")) return;
            new Thread(delegate ()
            {
                // Keep the original extension so the opened file is recognized.
                string ext = Path.GetExtension(name ?? string.Empty).ToLowerInvariant();
                if (ext.Length > 8 || ext.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) ext = string.Empty;
                string dir = Path.Combine(Program.Dir, "ui", "files");
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, id.ToUpperInvariant() + ext);
                string err = string.Empty;
                try
                {
                    // A file already under ui/files, downloaded before or added on this PC, is
                    // reused without a download.
                    if (!File.Exists(path))
                    {
                        byte[] data = Crypt.Open(Net.GetFile(id));
                        if (data == null) throw new Exception("풀지 못했어요");
                        File.WriteAllBytes(path, data);
                    }
                }
                catch (System.Net.WebException fe)
                {
                    // A 404 gets its own message explaining that the file is not uploaded yet;
                    // other web errors keep their own text.
                    using (var r = fe.Response as System.Net.HttpWebResponse)
                    err = r != null && r.StatusCode == System.Net.HttpStatusCode.NotFound ? "아직 안 올라왔어요 (아이폰 · 맥 앱을 한 번 열면 올라가요)" : fe.Message;
                }
                catch (Exception ex) { err = ex.Message; }
                Ui(delegate ()
                {
                    // Opening uses the shell's default program for the extension. The page gets a
                    // URL ending in the file's name, or an empty URL with the error.
                    if (err == string.Empty && open) { try { Process.Start(path); } catch { } }
                    from.Post(Store.J.Serialize(new Dictionary<string, object> {
                { "t", "file" }, { "id", id }, { "url", err == string.Empty ? ("https://prilenix.local/files/" + Path.GetFileName(path)) : string.Empty }, { "error", err } }));
                });
            }) { IsBackground = true }.Start();
        }

        // ---- small things -------------------------------------------------------

        void SetMe(string name)
        {
            // An empty name is ignored.
            if (name == string.Empty) return;
            Cfg.Me = name; Cfg.Save();
            BuildMenu(); Push();
        }

        void Copy(string text)
        {
            // If the clipboard cannot be set, no clear timer is started.
            try { Clipboard.SetText(text); lastCopy = text; } catch { return; }
            // Each copy gets its own one-shot timer, which stops and disposes itself on its first
            // tick.
            var t = new System.Windows.Forms.Timer { Interval = 60000 };
            t.Tick += delegate
            {
                t.Stop(); t.Dispose();
                // Cleared only when the clipboard still holds the text last copied through Copy.
                try { if (Clipboard.ContainsText() && Clipboard.GetText() == lastCopy) Clipboard.Clear(); } catch { }
            };
            t.Start();
        }

        void ExtensionGuide()
        {
            // Setup.EnsureFiles and RegisterHosts run before the folder is shown, so the folder
            // exists when it opens.
            Setup.EnsureFiles(true); // If the extension is missing, put it back first.
            Setup.RegisterHosts();   // Connect even for a version installed before this.
            // The folder path is copied and opened in Explorer, then the steps are shown.
            try { Clipboard.SetText(Setup.ExtDir); } catch { }
            try { Process.Start("explorer.exe", "\"" + Setup.ExtDir + "\""); } catch { }
            MessageBox.Show(
                "크롬에서 한 번만 해 주세요:\n\n" +
                "1. 주소창에 chrome://extensions 입력\n" +
                "2. 오른쪽 위 '개발자 모드' 켜기\n" +
                "3. '압축해제된 확장 프로그램을 로드합니다' 누르기\n" +
                "4. 방금 열린 폴더를 고르기 (주소는 복사해 뒀어요 → Ctrl+V)\n\n" +
                "그다음부터 로그인 페이지를 열면 자동으로 채워져요.\n(엣지 · 웨일도 같은 방법)",
                "PRISAVIO Pass");
        }

        // ---- update -------------------------------------------------------------

        public void ShowMain() { if (Main != null) Main.ShowFront(); }

        /// <summary>
        /// Works as a toggle. A locked app opens Main instead, so the fill list is never shown
        /// while locked.
        /// </summary>
        public void ShowQuick()
        {
            if (Quick == null) return;
            if (Locked) { ShowMain(); return; } // Do not open the fill popup while locked.
            if (Quick.Visible) { Quick.Hide(); return; }
            // Recorded before Quick comes to the front, so it is the other program's window.
            prevWindow = Typer.GetForegroundWindow();
            Quick.ShowFront();
            // Tells the page that window's title and process name, both JSON-encoded.
            Quick.Post("{\"t\":\"quick\",\"app\":" + Store.J.Serialize(Typer.WindowTitle(prevWindow)) + ",\"proc\":" + Store.J.Serialize(Typer.ProcessName(prevWindow)) + "}");
        }

        void CheckUpdate()
        {
            try
            {
                // The tick count makes every request URL different. Errors are ignored, so a
                // failed check just waits for the next one.
                string v = Net.Get(Program.DOWNLOADS + "win.txt?t=" + DateTime.UtcNow.Ticks).Trim();
                if (v != string.Empty && v != Program.VERSION && IsNewer(v, Program.VERSION))
                {
                    newVer = v;
                    Ui(() => ni.ShowBalloonTip(8000, "PRISAVIO Pass", "새 버전 " + v + " 이 있어요. 눌러서 업데이트", ToolTipIcon.Info));
                }
            }
            catch { }
        }

        /// <summary>
        /// Compares as Version, so "1.10.0" is newer than "1.9.2" although a plain string
        /// comparison says otherwise. A string that does not parse gives false.
        /// </summary>
        static bool IsNewer(string a, string b)
        {
            Version x, y;
            return Version.TryParse(a, out x) && Version.TryParse(b, out y) && x > y;
        }

        /// <summary>
        /// Downloads the installer to the temp folder on a worker thread and starts it with
        /// "/update"; this process does not quit here.
        /// </summary>
        void UpdateNow()
        {
            new Thread(() =>
            {
                try
                {
                    string tmp = Path.Combine(Path.GetTempPath(), "PrileNix-Setup.exe");
                    using (var wc = new System.Net.WebClient())
                        wc.DownloadFile(Program.DOWNLOADS + "PrileNix-Setup.exe?v=" + newVer, tmp);
                    Process.Start(tmp, "/update");
                }
                catch (Exception ex)
                {
                    Ui(() => MessageBox.Show("업데이트를 받지 못했어요.\n" + ex.Message, "PRISAVIO Pass"));
                }
            }) { IsBackground = true }.Start();
        }

        public void Quit()
        {
            // Stops both loops and wakes the sync loop so it can end. The event-listener thread
            // stays blocked, but it is a background thread.
            Quitting = true; running = false; wake.Set();
            try { Hotkey.Unregister(); } catch { }
            try { ni.Visible = false; ni.Dispose(); } catch { }
            // Ends the message loop that runs this context.
            ExitThread();
        }
    }
}
