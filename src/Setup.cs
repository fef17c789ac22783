/*
 * Installs, registers and removes the program for the current user. Install asks a running copy to
 * exit through the named event, kills any other process with the same name, and copies the
 * executable. It then extracts the embedded resources with EnsureFiles and adds autorun, shortcuts
 * and an uninstall entry. RegisterHosts writes the native messaging manifest and points four
 * browsers' registry keys at it, and Uninstall undoes each of these steps.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PrileNix {
internal static class Setup {
    const string RUN="Software\\Microsoft\\Windows\\CurrentVersion\\Run";
    const string UNINST="Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\PrileNix";
    public const string HostName="com.bratavan.prilenix";
    public const string ExtId="pdpjdiniidnijgflcgkcoidngdhmpkhg";
    public static string ExtDir { get { return Path.Combine(Program.Dir,"chrome-extension"); } }

    static string Lnk(Environment.SpecialFolder f) { return Path.Combine(Environment.GetFolderPath(f),"PRISAVIO Pass.lnk"); }

    public static void Install(string src) {
        // Signals the exit event if a copy is running, then waits briefly so it can shut down
        // before any forced kill.
        try { System.Threading.EventWaitHandle.OpenExisting("Local\\PrileNix_exit").Set(); } catch {}
        System.Threading.Thread.Sleep(600);
        // 재설치해도 실행 파일이 잠겨 있으면 설치가 통째로 죽는다(IOException)
        int me=System.Diagnostics.Process.GetCurrentProcess().Id;
        foreach(var p in System.Diagnostics.Process.GetProcessesByName("PrileNix")) { try { if(p.Id!=me) { p.Kill(); p.WaitForExit(3000); } } catch {} }
        Directory.CreateDirectory(Program.Dir);
        // Retries the copy up to 40 times, 250 ms apart (about ten seconds in all), and rethrows
        // the IOException only on the last try.
        for(int i=0;i<40;i++) { try { File.Copy(src,Program.Exe,true); break; } catch(IOException) { if(i==39) throw; System.Threading.Thread.Sleep(250); } }
        EnsureFiles(true);
        SetAutoStart(true);
        Shortcut(Lnk(Environment.SpecialFolder.DesktopDirectory));
        Shortcut(Lnk(Environment.SpecialFolder.Programs));
        using(var k=Registry.CurrentUser.CreateSubKey(UNINST)) {
            k.SetValue("DisplayName","PRISAVIO Pass");
            k.SetValue("DisplayVersion",Program.VERSION);
            k.SetValue("Publisher","PRISAVIO");
            k.SetValue("DisplayIcon",Program.Exe);
            k.SetValue("InstallLocation",Program.Dir);
            // The uninstall command reruns this executable with /uninstall, quoted so paths with
            // spaces work.
            k.SetValue("UninstallString","\""+Program.Exe+"\" /uninstall");
            k.SetValue("NoModify",1,RegistryValueKind.DWord); k.SetValue("NoRepair",1,RegistryValueKind.DWord);
        }
    }

    public static void EnsureFiles(bool force=false) {
        // Only the loader matching the process bitness is extracted, and it is renamed to
        // WebView2Loader.dll.
        var loader=Environment.Is64BitProcess?"WebView2Loader.x64.dll":"WebView2Loader.x86.dll";
        var asm=System.Reflection.Assembly.GetExecutingAssembly();
        Directory.CreateDirectory(Path.Combine(Program.Dir,"ui"));
        Directory.CreateDirectory(ExtDir);
        foreach(var name in asm.GetManifestResourceNames()) {
            string dest;
            if(name=="Microsoft.Web.WebView2.Core.dll" || name=="Microsoft.Web.WebView2.WinForms.dll") dest=Path.Combine(Program.Dir,name);
            else if(name==loader) dest=Path.Combine(Program.Dir,"WebView2Loader.dll");
            else if(name=="app.html") { dest=Path.Combine(Program.Dir,"ui","index.html"); force=true; }
            else if(name.StartsWith("ext.")) { dest=Path.Combine(ExtDir,name.Substring(4)); force=true; }
            else continue;
            using(var s=asm.GetManifestResourceStream(name)) {
                if(s==null) continue;
                // Without force, a file already present with the same length is kept. Write
                // failures, such as a file in use, are skipped silently.
                if(!force && File.Exists(dest) && new FileInfo(dest).Length==s.Length) continue;
                try { using(var o=File.Create(dest)) s.CopyTo(o); } catch {}
            }
        }
    }

    public static void RegisterHosts() {
        try {
            var manifest=Path.Combine(Program.Dir,HostName+".json");
            // The manifest is built by string concatenation, so backslashes in the path are
            // doubled for JSON. It is written without a BOM, and only the extension's origin may
            // start the host.
            File.WriteAllText(manifest,"{\"name\":\""+HostName+"\",\"description\":\"PRISAVIO Pass\",\"path\":\""+Program.Exe.Replace("\\","\\\\")+"\",\"type\":\"stdio\",\"allowed_origins\":[\"chrome-extension://"+ExtId+"/\"]}",new UTF8Encoding(false));
            foreach(var b in new[]{"Software\\Google\\Chrome","Software\\Microsoft\\Edge","Software\\Naver\\Whale","Software\\BraveSoftware\\Brave-Browser"}) {
                // Each browser finds the manifest through the default value of its
                // NativeMessagingHosts key under the current user.
                using(var k=Registry.CurrentUser.CreateSubKey(b+"\\NativeMessagingHosts\\"+HostName)) k.SetValue(string.Empty,manifest);
            }
        } catch (Exception ex) { Program.Log("확장 등록 실패: "+ex.Message); }
    }

    public static bool AutoStart() { using(var k=Registry.CurrentUser.OpenSubKey(RUN)) return k!=null && k.GetValue("PrileNix")!=null; }
    public static void SetAutoStart(bool on) {
        using(var k=Registry.CurrentUser.CreateSubKey(RUN)) {
            // Autorun starts the executable with /tray; turning autorun off deletes the value only
            // if it is present.
            if(on) k.SetValue("PrileNix","\""+Program.Exe+"\" /tray");
            else if(k.GetValue("PrileNix")!=null) k.DeleteValue("PrileNix");
        }
    }

    static void Shortcut(string path) {
        try {
            // Creates the .lnk through the WScript.Shell COM object by late binding, and ignores
            // any failure.
            var shellType=Type.GetTypeFromProgID("WScript.Shell");
            var shell=Activator.CreateInstance(shellType);
            var lnk=shellType.InvokeMember("CreateShortcut",System.Reflection.BindingFlags.InvokeMethod,null,shell,new object[]{path});
            var lt=lnk.GetType();
            lt.InvokeMember("TargetPath",System.Reflection.BindingFlags.SetProperty,null,lnk,new object[]{Program.Exe});
            lt.InvokeMember("WorkingDirectory",System.Reflection.BindingFlags.SetProperty,null,lnk,new object[]{Program.Dir});
            lt.InvokeMember("IconLocation",System.Reflection.BindingFlags.SetProperty,null,lnk,new object[]{Program.Exe+",0"});
            lt.InvokeMember("Save",System.Reflection.BindingFlags.InvokeMethod,null,lnk,null);
        } catch {}
    }

    public static void Uninstall() {
        if(MessageBox.Show("PRISAVIO Pass 를 이 컴퓨터에서 지울까요?\n(비밀번호는 맥 · 아이폰 iCloud 에 그대로 있어요)","PRISAVIO Pass",MessageBoxButtons.YesNo)!=DialogResult.Yes) return;
        try { System.Threading.EventWaitHandle.OpenExisting("Local\\PrileNix_exit").Set(); } catch {}
        System.Threading.Thread.Sleep(1200);
        // Each removal is guarded separately so one failure does not stop the rest.
        try { SetAutoStart(false); } catch {}
        try { File.Delete(Lnk(Environment.SpecialFolder.DesktopDirectory)); } catch {}
        try { File.Delete(Lnk(Environment.SpecialFolder.Programs)); } catch {}
        foreach(var b in new[]{"Software\\Google\\Chrome","Software\\Microsoft\\Edge","Software\\Naver\\Whale","Software\\BraveSoftware\\Brave-Browser"}) {
            try { Registry.CurrentUser.DeleteSubKeyTree(b+"\\NativeMessagingHosts\\"+HostName,false); } catch {}
        }
        try { Registry.CurrentUser.DeleteSubKeyTree(UNINST,false); } catch {}
        // A hidden cmd waits three seconds before deleting the install directory, which gives this
        // process time to exit and release its executable.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe","/c timeout /t 3 /nobreak >nul & rmdir /s /q \""+Program.Dir+"\""){CreateNoWindow=true,WindowStyle=System.Diagnostics.ProcessWindowStyle.Hidden}); } catch {}
        MessageBox.Show("지웠어요.","PRISAVIO Pass");
    }
}
}
