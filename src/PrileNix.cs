/*
 * Installs the program into a per-user folder, keeps one running instance per session and keeps a
 * local encrypted copy of a vault that it receives over HTTP from a relay chosen by a connection
 * code. Main either hands off to Host.Run for browser launches, or installs and relaunches, or
 * takes a named mutex and starts the tray. Settings, derived keys and the pending, made and ops
 * lists are stored as DPAPI-protected files for the current user. The vault copy itself is sealed
 * with AES-CBC and HMAC-SHA256 using keys that PBKDF2 derives from the password. Store.Load can
 * only open the copy once Crypt holds keys from LoadKeys or Unlock, and it then lays local edits
 * over what it read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PrileNix
{
    /// <summary>
    /// Holds the app constants and per-user paths, and the entry point that chooses between
    /// extension host, installer and tray modes.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Sent in the User-Agent of snapshot requests and written to the log at every start.
        /// </summary>
        public const string VERSION = "1.8";
        public const string APP     = "PrileNix";
        public const string NAME    = "PRISAVIO Pass";
        // 주소는 환경 변수로 바꿀 수 있어요 (PRILENIX_BASE, PRILENIX_DOWNLOADS)
        public static readonly string BASE = Environment.GetEnvironmentVariable("PRILENIX_BASE") ?? "https://pass-relay.example/pass/";
        public static readonly string DOWNLOADS = Environment.GetEnvironmentVariable("PRILENIX_DOWNLOADS") ?? "https://downloads.example/pass/";
        /// <summary>
        /// Every data file, including the log, settings, keys, snapshot and the local edit lists,
        /// lives under this per-user folder.
        /// </summary>
        public static string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrileNix");
        /// <summary>
        /// Start compares the running path with this one to decide whether it must install first.
        /// </summary>
        public static string Exe = Path.Combine(Dir, "PrileNix.exe");

        [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
        [DllImport("shcore.dll")] static extern int SetProcessDpiAwareness(int v);

        /// <summary>
        /// Any failure, including the folder not being creatable, is swallowed so that logging can
        /// never throw, even from inside the exception handlers.
        /// </summary>
        public static void Log(string s)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                File.AppendAllText(Path.Combine(Dir, "log.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + s + "\r\n", Encoding.UTF8);
            }
            catch { }
        }

        [STAThread]
        static void Main(string[] args)
        {
            // Set before any request, so every HttpWebRequest made later by Net uses TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            if (args.Any(a => a.StartsWith("chrome-extension://") || a.StartsWith("--parent-window")))
            {
                try { Host.Run(); }
                catch (Exception e) { Log("확장 오류: " + e); }
                return;
            }
            // These handlers only log; they are registered after the extension branch, so they
            // apply to tray mode alone.
            AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e) { Log("오류: " + e.ExceptionObject); };
            Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e) { Log("오류: " + e.Exception); };
            // CatchException sends UI-thread exceptions to ThreadException instead of ending the
            // process.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            try { Start(args); }
            catch (Exception e) { Log("오류: " + e); MessageBox.Show("PRISAVIO Pass 에 문제가 생겼어요.\n\n" + e.Message, NAME); }
        }

        static void Start(string[] args)
        {
            // Only the first argument counts, lowercased; with no arguments the mode is the empty
            // string.
            var arg = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            Log("시작 " + VERSION + " " + arg + " · " + Environment.OSVersion);
            // Requests per-monitor DPI awareness (value 2) first and falls back to the older
            // system-wide call when the shcore export cannot be called.
            try { SetProcessDpiAwareness(2); } catch { try { SetProcessDPIAware(); } catch { } }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Handled before the install check, so uninstall runs from wherever the executable
            // lives.
            if (arg == "/uninstall") { Setup.Uninstall(); return; }

            var cur = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
            // Full paths are compared case-insensitively, since Windows paths ignore case.
            if (!string.Equals(cur, Path.GetFullPath(Exe), StringComparison.OrdinalIgnoreCase))
            {
                try { Setup.Install(cur); }
                catch (Exception e) { Log("설치 실패: " + e); MessageBox.Show("설치하지 못했어요.\n\n" + e.Message, NAME); return; }
                // The installed copy is started with /updated when this run was /update and with
                // /first otherwise, and this process exits without taking the mutex.
                Process.Start(Exe, arg == "/update" ? "/updated" : "/first");
                return;
            }

            bool created;
            // A Local mutex allows one instance per logon session; created is false when another
            // process already owns the name.
            Mutex m = new Mutex(true, "Local\\PrileNix_one", out created);
            if (!created)
            {
                // A second launch signals the first instance's named event and exits; if that
                // event does not exist, the error is ignored.
                try { EventWaitHandle.OpenExisting("Local\\PrileNix_show").Set(); } catch { }
                return;
            }
            Setup.EnsureFiles(false);
            Setup.RegisterHosts();
            Run(arg);
            // Keeps the mutex referenced until the message loop ends, so it cannot be collected
            // and its handle closed while the tray is running.
            GC.KeepAlive(m);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Run(string arg) { Application.Run(new Tray(arg)); }
    }

    // ===== 설정 =====
    static class Cfg
    {
        /// <summary>
        /// Code goes into every relay URL, Etag caches the snapshot validator for conditional
        /// requests, and Me is the owner name used to filter items.
        /// </summary>
        public static string Code = "", Me = "", Etag = "", MainRect = "";
        public static bool FillOnLoad = true;
        public static bool ShowPw = false;
        private static string SettingsFile { get { return Path.Combine(Program.Dir, "settings.dat"); } }
        /// <summary>
        /// Read from the "lock" key and zero by default or when the stored value does not parse.
        /// </summary>
        public static int AutoLock = 0;
        public static string LockFile { get { return Path.Combine(Program.Dir, "locked"); } }

        /// <summary>
        /// Splits the DPAPI-decrypted text at the first '=' of each line and trims only the value,
        /// which removes a trailing \r. Unknown keys are ignored, and a missing or unreadable file
        /// leaves every default in place. For example, "fill=0" turns FillOnLoad off, while any
        /// other fill value turns it on; showpw is on only for "1".
        /// </summary>
        public static void Load()
        {
            try
            {
                var pairs = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(SettingsFile), null, DataProtectionScope.CurrentUser));
                foreach (var ln in pairs.Split('\n'))
                {
                    int i = ln.IndexOf('=');
                    if (i < 0) continue;
                    var k = ln.Substring(0, i); var v = ln.Substring(i + 1).Trim();
                    if (k == "code") Code = v;
                    else if (k == "me") Me = v;
                    else if (k == "etag") Etag = v;
                    else if (k == "main") MainRect = v;
                    else if (k == "fill") FillOnLoad = v != "0";
                    else if (k == "showpw") ShowPw = v == "1";
                    else if (k == "lock") int.TryParse(v, out AutoLock);
                }
            }
            catch { }
        }
        /// <summary>
        /// Rewrites all seven keys every time, so every field must already hold its current value
        /// before a call.
        /// </summary>
        public static void Save()
        {
            try
            {
                Directory.CreateDirectory(Program.Dir);
                var s = "code=" + Code + "\nme=" + Me + "\netag=" + Etag + "\nmain=" + MainRect + "\nfill=" + (FillOnLoad ? "1" : "0") + "\nshowpw=" + (ShowPw ? "1" : "0") + "\nlock=" + AutoLock + "\n";
                File.WriteAllBytes(SettingsFile, ProtectedData.Protect(Encoding.UTF8.GetBytes(s), null, DataProtectionScope.CurrentUser));
            }
            catch { }
        }
    }

    // ===== 암호 =====
    static class Crypt
    {
        //   MJDW1 · salt 16 · iv 16 · ct · mac 32, 키는 암호와 salt 로부터 PBKDF2 로 만들어요
        static readonly byte[] Magic = Encoding.ASCII.GetBytes("MJDW1");
        /// <summary>
        /// 16-byte salt, 32-byte AES key and 32-byte HMAC key; all are null until LoadKeys or
        /// Unlock succeeds, and while Enc is null Seal and Open return null.
        /// </summary>
        public static byte[] Salt, Enc, Mac;
        static string KeyFile { get { return Path.Combine(Program.Dir, "keys.dat"); } }

        // PC 에는 암호를 적어 두지 않아요 — 만든 키만 보관하고 여는 순간에만 써요
        public static bool LoadKeys()
        {
            try
            {
                var k = ProtectedData.Unprotect(File.ReadAllBytes(KeyFile), null, DataProtectionScope.CurrentUser);
                // The file holds exactly 16 + 32 + 32 = 80 bytes; any other length is rejected
                // without touching the fields.
                if (k.Length != 80) return false;
                Salt = k.Take(16).ToArray(); Enc = k.Skip(16).Take(32).ToArray(); Mac = k.Skip(48).Take(32).ToArray();
                return true;
            }
            catch { return false; }
        }
        public static void SaveKeys()
        {
            Directory.CreateDirectory(Program.Dir);
            // Written in the same salt, Enc, Mac order that LoadKeys slices.
            File.WriteAllBytes(KeyFile, ProtectedData.Protect(Salt.Concat(Enc).Concat(Mac).ToArray(), null, DataProtectionScope.CurrentUser));
        }
        public static void Forget() { Mac = Enc = Salt = null; try { File.Delete(KeyFile); } catch { } }
        // 만든 키로 사본을 풀 수 있는지 보기 — 이때만 맥의 암호가 필요해요
        // **파일의 salt 로 풀어 봐요** — 저장된 salt 로 찾으면, 바꾼 암호를 파일이 곧바로 따르지 못해요
        public static bool Unlock(string pw, byte[] blob)
        {
            // 69 bytes is the smallest possible blob: 5 magic + 16 salt + 16 IV + 32 tag, with no
            // ciphertext.
            if (blob == null || blob.Length < 69 || !blob.Take(5).SequenceEqual(Magic)) return false;
            var salt = blob.Skip(5).Take(16).ToArray();
            byte[] d;
            // PBKDF2-SHA256 with 600000 iterations yields 64 bytes: the first 32 become the AES
            // key and the last 32 the HMAC key.
            using (var k = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(pw), salt, 600000, HashAlgorithmName.SHA256)) d = k.GetBytes(64);
            var enc = d.Take(32).ToArray(); var mac = d.Skip(32).ToArray();
            if (Open(blob, enc, mac) == null) return false;
            // Keys are adopted and saved only after the blob both authenticates and decrypts.
            Salt = salt; Enc = enc; Mac = mac; SaveKeys();
            return true;
        }
        // 받아 둔 키가 아직 맞는지 보기 — 바뀌었으면 풀리지 않아요
        public static bool Check(string pw)
        {
            // Re-derives keys from the stored salt and compares only the encryption half; with no
            // keys loaded it returns false, and a null password counts as empty.
            if (Salt == null) return false;
            byte[] d;
            using (var k = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(pw ?? ""), Salt, 600000, HashAlgorithmName.SHA256)) d = k.GetBytes(64);
            return d.Take(32).SequenceEqual(Enc);
        }
        public static byte[] Open(byte[] blob) { return Enc == null ? null : Open(blob, Enc, Mac); }
        /// <summary>
        /// Layout is magic 0–4, salt 5–20, IV 21–36, ciphertext from 37 up to the final 32 bytes,
        /// which hold the tag. For a 117-byte blob, body is 85, the HMAC covers bytes 0–84 and the
        /// ciphertext is the 48 bytes 37–84.
        /// </summary>
        static byte[] Open(byte[] blob, byte[] enc, byte[] mac)
        {
            if (blob == null || blob.Length < 69 || !blob.Take(5).SequenceEqual(Magic)) return null;
            int body = blob.Length - 32;
            byte[] calc;
            using (var h = new HMACSHA256(mac)) calc = h.ComputeHash(blob, 0, body);
            // ORs the XOR of all 32 byte pairs, so the loop always runs its full length, wherever
            // a mismatch falls.
            int diff = 0; for (int i = 0; i < 32; i++) diff |= calc[i] ^ blob[body + i];
            // The tag is checked before any decryption, so a tampered or wrong-key blob gives null
            // rather than reaching AES.
            if (diff != 0) return null;
            using (var a = Aes.Create())
            {
                a.Mode = CipherMode.CBC; a.Padding = PaddingMode.PKCS7;
                a.Key = enc; a.IV = blob.Skip(21).Take(16).ToArray();
                using (var t = a.CreateDecryptor()) return t.TransformFinalBlock(blob, 37, body - 37);
            }
        }
        public static byte[] Seal(byte[] plain)
        {
            if (Enc == null) return null;
            // A fresh random IV for every seal, so sealing the same plaintext twice yields
            // different blobs.
            var iv = new byte[16]; using (var r = RandomNumberGenerator.Create()) r.GetBytes(iv);
            byte[] ct;
            using (var a = Aes.Create())
            {
                a.Mode = CipherMode.CBC; a.Padding = PaddingMode.PKCS7;
                a.Key = Enc; a.IV = iv;
                using (var t = a.CreateEncryptor()) ct = t.TransformFinalBlock(plain, 0, plain.Length);
            }
            // The current salt is written into the blob so that Unlock can later re-derive the
            // keys from the file itself. A 20-byte plaintext pads to 32 bytes of ciphertext, so
            // the blob is 5+16+16+32+32 = 101 bytes.
            var body = Magic.Concat(Salt).Concat(iv).Concat(ct).ToArray();
            byte[] tag; using (var h = new HMACSHA256(Mac)) tag = h.ComputeHash(body);
            return body.Concat(tag).ToArray();
        }
    }

    // ===== 금고 항목 =====
    class Entry
    {
        /// <summary>
        /// Owner is the vault name resolved through Store.VaultNames, and it is empty when the
        /// vault id is unknown.
        /// </summary>
        public string Id, Vault, Kind, Title, Username, Password, Totp, Notes, Owner;
        public List<string> Urls = new List<string>();
        public bool Fav, Archived, Trashed;
        /// <summary>
        /// Filled only by FromMade, from a record's "extra" value.
        /// </summary>
        public object Fields;
    }

    // ===== 읽은 사본 =====
    static class Store
    {
        /// <summary>
        /// Root of the decoded snapshot JSON; the code reads its "vaults", "items", "updated" and
        /// "me" keys.
        /// </summary>
        public static Dictionary<string, object> Snap;
        /// <summary>
        /// Items whose owner is this name count as shared and appear in Mine for everyone.
        /// </summary>
        public const string Common = "공용";
        /// <summary>
        /// The length limit is raised to 100 MiB so that large snapshots and lists still
        /// deserialize.
        /// </summary>
        public static JavaScriptSerializer J = new JavaScriptSerializer { MaxJsonLength = 100 * 1024 * 1024 };
        public static List<Entry> Items = new List<Entry>();
        public static Dictionary<string, string> VaultNames = new Dictionary<string, string>();
        public static string SnapFile { get { return Path.Combine(Program.Dir, "snap.bin"); } }
        static string PendingFile { get { return Path.Combine(Program.Dir, "pending.dat"); } }

        /// <summary>
        /// S gives "" for a null dictionary, a missing key or a null value; B is true only for a
        /// real boolean true, so the string "true" gives false.
        /// </summary>
        public static string S(IDictionary<string, object> d, string k) { object v; return d != null && d.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : ""; }
        public static bool B(IDictionary<string, object> d, string k) { object v; return d != null && d.TryGetValue(k, out v) && v is bool && (bool)v; }

        /// <summary>
        /// Opens the sealed copy, builds vault names and entries, then overlays pending logins,
        /// locally made entries and recent operations in that order. It returns false when the file
        /// is missing or will not open, and any exception, such as a missing "vaults" key, also
        /// gives false.
        /// </summary>
        public static bool Load()
        {
            try
            {
                if (!File.Exists(SnapFile)) return false;
                var plain = Crypt.Open(File.ReadAllBytes(SnapFile));
                if (plain == null) return false;
                Snap = J.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(plain));
                // Vault names are rebuilt before items because each entry's owner lookup depends
                // on them; when ids repeat, the last one wins.
                VaultNames.Clear();
                foreach (var vo in (Snap["vaults"] as IEnumerable) ?? new object[0])
                {
                    var v = vo as Dictionary<string, object>; if (v == null) continue;
                    VaultNames[S(v, "id")] = S(v, "name");
                }
                var list = new List<Entry>();
                foreach (var io in (Snap["items"] as IEnumerable) ?? new object[0])
                {
                    var d = io as Dictionary<string, object>; if (d == null) continue;
                    var e = new Entry {
                        Id = S(d, "id"), Vault = S(d, "vault"), Kind = S(d, "kind"), Title = S(d, "title"),
                        Username = S(d, "username"), Password = S(d, "password"), Totp = S(d, "totp"), Notes = S(d, "notes"),
                        Fav = B(d, "fav"), Archived = B(d, "archived"), Trashed = B(d, "trashed")
                    };
                    // A missing or non-list "urls" value leaves the entry with no URLs.
                    var urls = d.ContainsKey("urls") ? d["urls"] as IEnumerable : null;
                    if (urls == null) urls = new object[0];
                    foreach (var u in urls) e.Urls.Add(Convert.ToString(u));
                    string owner; e.Owner = VaultNames.TryGetValue(e.Vault, out owner) ? owner : "";
                    list.Add(e);
                }
                // 아직 맥으로 보내지 않은 것도 보여 줘요
                foreach (var p in Pending())
                {
                    var host = Host.HostOf(S(p, "site")); var user = S(p, "username");
                    var hit = list.FirstOrDefault(e => Host.Matches(e, host) && e.Username == user);
                    if (hit != null) { hit.Password = S(p, "password"); continue; }
                    list.Add(new Entry { Id = S(p, "id"), Kind = "login", Title = S(p, "title"), Username = user, Password = S(p, "password"), Urls = new List<string> { "https://" + host }, Owner = Me, Totp = "", Notes = "" });
                }
                // 이 PC 가 만든 항목 — 다음에 읽는 사본에 비칠 때까지 비워 두지 않아요
                {
                    // Made records whose id now appears in the list are dropped, and the file is
                    // rewritten only if something was removed. If made holds a and b and the copy
                    // contains a, only b is kept and appended.
                    var made = Made(); var have = new HashSet<string>(list.Select(x => x.Id)); var n = made.Count;
                    made.RemoveAll(x => have.Contains(S(x, "id"))); if (made.Count != n) SaveMade(made);
                    foreach (var x in made) list.Add(FromMade(x));
                }
                // 사본보다 나중에 한 손길만 겹쳐요 — 그리고 맥이 가져간 건 접어요
                double upd = 0; try { upd = Convert.ToDouble(Snap["updated"]); } catch { }
                var ops = Ops(); var n0 = ops.Count;
                // Operations older than the copy's timestamp minus 5 are treated as already
                // reflected in it; with updated=1000, ts 994 is dropped and ts 996 is kept and
                // applied.
                ops.RemoveAll(o => Convert.ToDouble(o["ts"]) < upd - 5);
                if (ops.Count != n0) SaveOps(ops);
                // Applied in stored order, so a later operation on the same id wins.
                foreach (var o in ops) Apply(list, o);

                // Items is replaced only at the end, so a failure part-way leaves the previous
                // list in place.
                Items = list;
                // The owner name is taken from the snapshot once, then kept in settings.
                if (Cfg.Me == "") { Cfg.Me = S(Snap, "me"); Cfg.Save(); }
                return true;
            }
            catch (Exception e) { Program.Log("사본 읽기 실패: " + e.Message); return false; }
        }

        static string OpsFile { get { return Path.Combine(Program.Dir, "ops.dat"); } }
        /// <summary>
        /// A missing or unreadable file yields an empty list, the same pattern Pending and Made
        /// use.
        /// </summary>
        public static List<Dictionary<string, object>> Ops()
        {
            try { return J.Deserialize<List<Dictionary<string, object>>>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(OpsFile), null, DataProtectionScope.CurrentUser))) ?? new List<Dictionary<string, object>>(); }
            catch { return new List<Dictionary<string, object>>(); }
        }
        public static void SaveOps(List<Dictionary<string, object>> l)
        {
            try { File.WriteAllBytes(OpsFile, ProtectedData.Protect(Encoding.UTF8.GetBytes(J.Serialize(l)), null, DataProtectionScope.CurrentUser)); } catch { }
        }
        /// <summary>
        /// An unknown id or op is ignored. Restore also clears Archived, and move also untrashes
        /// the entry and re-resolves its owner from the new vault.
        /// </summary>
        public static void Apply(List<Entry> list, Dictionary<string, object> o)
        {
            var e = list.FirstOrDefault(x => x.Id == S(o, "id")); if (e == null) return;
            switch (S(o, "op"))
            {
                case "trash":   e.Trashed = true; break;
                case "restore": e.Trashed = false; e.Archived = false; break;
                case "move":    e.Trashed = false; e.Vault = S(o, "vault"); string on; e.Owner = VaultNames.TryGetValue(e.Vault, out on) ? on : ""; break;
            }
        }
        /// <summary>
        /// The configured name is preferred; S returns "" when Snap has not been loaded yet.
        /// </summary>
        public static string Me { get { return Cfg.Me != "" ? Cfg.Me : S(Snap, "me"); } }
        // 공용 항목도 **기본에 보이게 둬요**
        public static IEnumerable<Entry> Mine { get { string me = Me; return Items.Where(e => !e.Archived && !e.Trashed && (e.Owner == me || e.Owner == Common || e.Owner == "")); } }

        // 아직 맥으로 보내지 않은 항목 — 같은 곳·같은 아이디의 로그인은 암호만 바꿔요
        public static List<Dictionary<string, object>> Pending()
        {
            try { return J.Deserialize<List<Dictionary<string, object>>>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(PendingFile), null, DataProtectionScope.CurrentUser))) ?? new List<Dictionary<string, object>>(); }
            catch { return new List<Dictionary<string, object>>(); }
        }
        // 이 PC 가 만든 항목 — 보낼 때 모양을 그대로 담아 둬야 그 뒤에도 잃지 않아요
        static string MadeFile { get { return Path.Combine(Program.Dir, "made.dat"); } }
        public static List<Dictionary<string, object>> Made()
        {
            try { return J.Deserialize<List<Dictionary<string, object>>>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(MadeFile), null, DataProtectionScope.CurrentUser))) ?? new List<Dictionary<string, object>>(); }
            catch { return new List<Dictionary<string, object>>(); }
        }
        public static void SaveMade(List<Dictionary<string, object>> list)
        {
            try { File.WriteAllBytes(MadeFile, ProtectedData.Protect(Encoding.UTF8.GetBytes(J.Serialize(list)), null, DataProtectionScope.CurrentUser)); } catch { }
        }
        /// <summary>
        /// Unlike the snapshot path, empty URLs are skipped here, and Fields falls back to an empty
        /// array when "extra" is absent; the flags stay false.
        /// </summary>
        public static Entry FromMade(Dictionary<string, object> x)
        {
            var e = new Entry { Id = S(x, "id"), Vault = S(x, "vault"), Kind = S(x, "kind"),
                Title = S(x, "title"), Username = S(x, "username"), Password = S(x, "password"), Totp = S(x, "totp"), Notes = S(x, "notes"),
                Fields = x.ContainsKey("extra") ? x["extra"] : new object[0] };
            var us = x.ContainsKey("urls") ? x["urls"] as IEnumerable : null;
            if (us == null) us = new object[0];
            foreach (var u in us) if (Convert.ToString(u) != "") e.Urls.Add(Convert.ToString(u));
            string owner; e.Owner = VaultNames.TryGetValue(e.Vault, out owner) ? owner : "";
            return e;
        }
        public static void SavePending(List<Dictionary<string, object>> list)
        {
            try { File.WriteAllBytes(PendingFile, ProtectedData.Protect(Encoding.UTF8.GetBytes(J.Serialize(list)), null, DataProtectionScope.CurrentUser)); } catch { }
        }

        // 이 PC 에서 마지막으로 쓴 항목 — 사이트별로 따로 기억해요.
        // (한 곳으로 공유하지 않아요. 다른 곳에서 채워도 여기서 쓴 아이디가 따라 바뀌지 않아요.)
        static string LastFile { get { return Path.Combine(Program.Dir, "lastused.json"); } }
        public static Dictionary<string, string> LastUsed()
        {
            // A missing or unparsable file yields an empty map; this file is plain JSON text
            // rather than DPAPI-protected.
            try { return J.Deserialize<Dictionary<string, string>>(File.ReadAllText(LastFile)) ?? new Dictionary<string, string>(); }
            catch { return new Dictionary<string, string>(); }
        }
        public static void SetLastUsed(string host, string id)
        {
            // Read-modify-write of the whole map, keeping one id per host, so a new id replaces
            // the previous one for that host.
            var d = LastUsed(); d[host] = id;
            try { File.WriteAllText(LastFile, J.Serialize(d)); } catch { }
        }
    }

    // ===== 연결 코드로 맥과 이어지는 통로 =====
    static class Net
    {
        /// <summary>
        /// Every relay endpoint is w.php with the escaped connection code and an f selector naming
        /// the resource.
        /// </summary>
        static string U(string f) { return Program.BASE + "w.php?c=" + Uri.EscapeDataString(Cfg.Code) + "&f=" + f; }
        // 사본을 받아요 — 바뀌지 않았으면 null
        public static byte[] FetchSnap(bool force)
        {
            var req = (HttpWebRequest)WebRequest.Create(U("snap"));
            req.Timeout = 30000; req.UserAgent = "PrileNix-Windows/" + Program.VERSION;
            // The request is conditional only when it is not forced, an ETag is known and the
            // snapshot file exists; without the file, a Not Modified reply would leave nothing to
            // open.
            if (!force && Cfg.Etag != "" && File.Exists(Store.SnapFile)) req.Headers["If-None-Match"] = Cfg.Etag;
            try
            {
                using (var res = (HttpWebResponse)req.GetResponse())
                using (var ms = new MemoryStream())
                {
                    res.GetResponseStream().CopyTo(ms);
                    // The new ETag, or "" when the reply has none, is saved before the body is
                    // returned.
                    Cfg.Etag = res.Headers["ETag"] ?? ""; Cfg.Save();
                    return ms.ToArray();
                }
            }
            catch (WebException e)
            {
                // Not Modified is reported as null. Forbidden and Not Found become readable
                // errors, and anything else is rethrown. The response is disposed either way, so
                // its connection goes back to the pool.
                using (var r = e.Response as HttpWebResponse)
                {
                    if (r != null && r.StatusCode == HttpStatusCode.NotModified) return null;
                    if (r != null && r.StatusCode == HttpStatusCode.Forbidden) throw new Exception("연결 코드가 맞지 않아요");
                    if (r != null && r.StatusCode == HttpStatusCode.NotFound) throw new Exception("맥에서 아직 보낸 게 없어요 (맥 앱 설정 › 윈도우)");
                    // Rethrows the original exception, covering timeouts, other statuses and
                    // failures with no response.
                    throw;
                }
            }
        }
        // 맥에 보낼 편지 — 맥 주소를 쓰지 않고 갈무리집을 거쳐요
        public static void PostInbox(byte[] blob)
        {
            // The blob is sent as given, so the caller must seal it first. The reply body is
            // ignored, and an error status surfaces as a WebException from GetResponse.
            var req = (HttpWebRequest)WebRequest.Create(U("inbox"));
            req.Method = "POST"; req.ContentType = "application/octet-stream"; req.Timeout = 20000;
            using (var s = req.GetRequestStream()) s.Write(blob, 0, blob.Length);
            using (var res = req.GetResponse()) { }
        }
        // 파일 항목 — 보낸 id 로 묶인 주소로 주고받아요.
        public static void PostFile(string id, byte[] blob)
        {
            var req = (HttpWebRequest)WebRequest.Create(U("file") + "&id=" + Uri.EscapeDataString(id));
            // 큰 파일은 시간이 걸려요 — 넉넉히 둬요
            req.Method = "POST"; req.ContentType = "application/octet-stream"; req.Timeout = 300000; req.ReadWriteTimeout = 300000;
            using (var s = req.GetRequestStream()) s.Write(blob, 0, blob.Length);
            using (var res = req.GetResponse()) { }
        }
        public static byte[] GetFile(string id)
        {
            // The same id-keyed address as PostFile; the whole reply is buffered in memory before
            // it is returned.
            var req = (HttpWebRequest)WebRequest.Create(U("file") + "&id=" + Uri.EscapeDataString(id));
            req.Timeout = 120000;
            using (var res = req.GetResponse()) using (var ms = new MemoryStream()) { res.GetResponseStream().CopyTo(ms); return ms.ToArray(); }
        }
        public static string Get(string url)
        {
            // Fetches any URL as text with a 15-second timeout, outside the relay's code-based
            // addressing.
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = 15000;
            using (var res = req.GetResponse()) using (var r = new StreamReader(res.GetResponseStream())) return r.ReadToEnd();
        }
    }

}
