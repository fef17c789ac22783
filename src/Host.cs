/*
 * Serves a browser extension over native messaging. Run loads config, keys and the store, then
 * loops: it reads a length-prefixed UTF-8 JSON request from standard input, passes it to Handle
 * and writes the reply to standard output with the same framing. Handle dispatches on "action" and
 * matches entries to pages through HostOf, Matches and BaseDomain. The "get" action records the
 * last-used entry per host, which "auto" later prefers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PrileNix {

/// <summary>네이티브 메시지 (확장 프로그램). {4바이트 길이 + JSON} 프레이밍.</summary>
internal static class Host {
    static readonly Dictionary<string,object> Fail=new Dictionary<string,object>{{"ok",false}};

    public static string HostOf(string s) {
        if(string.IsNullOrEmpty(s)) return string.Empty;
        try { var h=new Uri(s.Contains("://")?s:"https://"+s).Host.ToLowerInvariant(); return h.StartsWith("www.")?h.Substring(4):h; }
        catch { return s.ToLowerInvariant(); }
    }

    /// <summary>
    /// Two hosts match when they are equal, when either is a subdomain of the other, or when they
    /// share a BaseDomain. An entry for "accounts.example.co.kr" matches "mail.example.co.kr"
    /// because both reduce to "example.co.kr". An empty page host never matches.
    /// </summary>
    public static bool Matches(Entry e,string domain) {
        var d=HostOf(domain);
        if(d==string.Empty) return false;
        var bd=BaseDomain(d);
        return e.Urls.Select(HostOf).Any(h=>h!=string.Empty && (h==d || d.EndsWith("."+h) || h.EndsWith("."+d) || BaseDomain(h)==bd));
    }

    /// <summary>
    /// Keeps the last two labels, or three when a two-letter top label follows a listed
    /// second-level label: "a.b.example.com" gives "example.com" and "a.example.co.kr" gives
    /// "example.co.kr". Hosts with two labels or fewer, hosts containing a colon and all-numeric
    /// addresses come back unchanged.
    /// </summary>
    public static string BaseDomain(string h) {
        var parts=h.Split('.');
        if(parts.Length<=2 || h.Contains(":") || parts.All(x=>x.Length>0 && x.All(char.IsDigit))) return h;
        var two=parts[parts.Length-1].Length==2 && new[]{"co","com","net","org","or","ac","go","ne","gov","edu","re","pe"}.Contains(parts[parts.Length-2]);
        return string.Join(".",parts,parts.Length-(two?3:2),two?3:2);
    }

    public static void Run() {
        Cfg.Load();
        Crypt.LoadKeys();
        Store.Load();
        var inp=Console.OpenStandardInput();
        var outp=Console.OpenStandardOutput();
        var len=new byte[4];
        while(true) {
            if(ReadAll(inp,len,4)<4) return;
            // The prefix is read in the machine's byte order via BitConverter, and the reply
            // prefix below is written the same way. A short read, a negative length or a truncated
            // body ends the loop, which is how the host exits.
            int n=BitConverter.ToInt32(len,0);
            if(n<0) return;
            var buf=ReadBody(inp,n);
            if(buf==null) return;
            Dictionary<string,object> msg;
            // Bad JSON becomes an empty request, and an exception in Handle becomes an ok=false
            // reply carrying its message, so one bad request does not end the session.
            try { msg=Store.J.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(buf)); }
            catch { msg=new Dictionary<string,object>(); }
            object res;
            try { res=Handle(msg); }
            catch (Exception ex) { res=new Dictionary<string,object>{{"ok",false},{"error",ex.Message}}; }
            var bytes=Encoding.UTF8.GetBytes(Store.J.Serialize(res));
            outp.Write(BitConverter.GetBytes(bytes.Length),0,4);
            outp.Write(bytes,0,bytes.Length);
            outp.Flush();
        }
    }

    static int ReadAll(Stream s,byte[] b,int n) { int got=0; while(got<n) { var r=s.Read(b,got,n-got); if(r<=0) break; got+=r; } return got; }

    /// <summary>
    /// Reads exactly n bytes in chunks of at most 81920. It returns null if the stream ends early
    /// and an empty array when n is zero.
    /// </summary>
    static byte[] ReadBody(Stream s,int n) {
        using(var ms=new MemoryStream()) {
            var chunk=new byte[Math.Min(n,81920)];
            while(ms.Length<n) {
                var r=s.Read(chunk,0,(int)Math.Min(chunk.Length,n-ms.Length));
                if(r<=0) return null;
                ms.Write(chunk,0,r);
            }
            return ms.ToArray();
        }
    }

    /// <summary>
    /// This is the shape the extension fills from: it carries the password and a TOTP code computed
    /// at call time. The host comes from the first URL only, and submit is false only for "auto".
    /// </summary>
    static Dictionary<string,object> Json(Entry e,bool submit) {
        return new Dictionary<string,object>{
            {"id",e.Id},{"title",e.Title},{"username",e.Username},
            {"password",e.Password},
            {"code",Totp.Code(e.Totp)},
            {"host",e.Urls.Count>0?HostOf(e.Urls[0]):string.Empty},
            {"owner",e.Owner},
            {"icon",string.Empty},
            {"submit",submit}
        };
    }

    /// <summary>
    /// Alternating keys and values follow ok=true, so Ok("state","same") gives
    /// {ok:true,state:"same"}; an unpaired trailing key is ignored.
    /// </summary>
    static Dictionary<string,object> Ok(params object[] kv) {
        var d=new Dictionary<string,object>{{"ok",true}};
        for(int i=0;i+1<kv.Length;i+=2) d[(string)kv[i]]=kv[i+1];
        return d;
    }

    public static object Handle(Dictionary<string,object> m) {
        var act=Store.S(m,"action");
        // While the lock file exists, only "lock" and "check" get through; after that, an empty
        // store rejects everything except "lock".
        if(File.Exists(Cfg.LockFile) && act!="lock" && act!="check")
            return new Dictionary<string,object>{{"ok",false},{"locked",true},{"error","PRISAVIO Pass 가 잠겨 있어요"}};
        if(Store.Items.Count==0 && act!="lock")
            return new Dictionary<string,object>{{"ok",false},{"error","PRISAVIO Pass 를 먼저 연결해 주세요"}};
        var items=Store.Mine.ToList();
        switch(act) {
        case "peek": {
            var host=HostOf(Store.S(m,"url"));
            // Returns at most six matches that have a password, with entries that have a username
            // first. The reply carries no password, only a flag for whether a TOTP secret exists.
            var hits=items.Where(e=>Host.Matches(e,host) && e.Password!=string.Empty).OrderBy(e=>e.Username==string.Empty?1:0).Take(6);
            return Ok("host",host,"items",hits.Select(e=>(object)new Dictionary<string,object>{{"id",e.Id},{"title",e.Title},{"username",e.Username},{"owner",e.Owner},{"otp",e.Totp!=string.Empty},{"icon",string.Empty}}).ToList());
        }
        case "check": {
            var host=HostOf(Store.S(m,"host")); var user=Store.S(m,"username"); var pw=Store.S(m,"password");
            var same=Store.Items.Where(e=>Host.Matches(e,host)).ToList();
            if(same.Any(e=>e.Username==user && e.Password==pw))
                return Ok("state","same");
            // && binds before ||, so the state is "update" when an entry for the host has this
            // username, or when the username is empty and exactly one entry matches. An empty
            // username with two matches gives "new".
            bool upd=same.Any(e=>e.Username==user) || user==string.Empty && same.Count()==1;
            return Ok("state",upd?"update":"new","icon",string.Empty);
        }
        case "save": {
            var host=HostOf(Store.S(m,"host")); var pw=Store.S(m,"password");
            if(host==string.Empty || pw==string.Empty) return Fail;
            var login=new Dictionary<string,object>{{"id",Guid.NewGuid().ToString().ToUpperInvariant()},{"site",host},{"title",Store.S(m,"title")!=string.Empty?Store.S(m,"title"):host},{"username",Store.S(m,"username")},{"password",pw}};
            var pending=Store.Pending();
            // Removing any pending login with the same site and username keeps one record per
            // pair. The list is persisted before the sealed upload, and if the upload fails it is
            // only logged while the reply stays ok.
            pending.RemoveAll(x=>Store.S(x,"site")==host && Store.S(x,"username")==Store.S(login,"username"));
            pending.Add(login);
            Store.SavePending(pending);
            try { Net.PostInbox(Crypt.Seal(Encoding.UTF8.GetBytes(Store.J.Serialize(new Dictionary<string,object>{{"logins",new[]{login}}})))); }
            catch (Exception ex) { Program.Log("새 로그인 올리기 실패 (다음에 다시): "+ex.Message); }
            return Ok();
        }
        case "auto": {
            if(!Cfg.FillOnLoad) return Fail;
            var host=HostOf(Store.S(m,"url"));
            var hits=items.Where(e=>Host.Matches(e,host) && e.Password!=string.Empty).ToList();
            string last; Store.LastUsed().TryGetValue(host,out last);
            var pick=hits.FirstOrDefault(e=>e.Id==last);
            // Falls back from the last-used entry to the only match with a username, then to the
            // only match at all. With two matches where only one has a username, that one is
            // picked.
            if(pick==null) { var users=hits.Where(e=>e.Username!=string.Empty).ToList(); pick=users.Count==1?users[0]:(hits.Count==1?hits[0]:null); }
            if(pick==null) return Fail;
            return Ok("item",Json(pick,false));
        }
        case "list": {
            var host=HostOf(Store.S(m,"url"));
            return Ok("host",host,"items",items.Where(e=>Host.Matches(e,host) && e.Password!=string.Empty).Select(e=>(object)Json(e,true)).ToList());
        }
        case "search": {
            var q=Store.S(m,"q").ToLowerInvariant();
            // An empty query matches every entry with a password. Otherwise it needs a
            // case-insensitive substring of the title, username or any URL, and results are capped
            // at 25.
            var hit=items.Where(e=>e.Password!=string.Empty && (q==string.Empty || e.Title.ToLowerInvariant().Contains(q) || e.Username.ToLowerInvariant().Contains(q) || e.Urls.Any(u=>u.ToLowerInvariant().Contains(q)))).Take(25);
            return Ok("items",hit.Select(e=>(object)Json(e,true)).ToList());
        }
        case "get": {
            var id=Store.S(m,"id");
            var e=Store.Items.FirstOrDefault(x=>x.Id==id);
            if(e==null) return new Dictionary<string,object>{{"ok",false},{"error","항목을 찾을 수 없어요"}};
            // Records this entry as last used for the page host, which "auto" prefers next time.
            var u=Store.S(m,"url"); if(u!=string.Empty) Store.SetLastUsed(HostOf(u),id);
            return Ok("item",Json(e,true));
        }
        case "lock":
            return Ok();
        default:
            return new Dictionary<string,object>{{"ok",false},{"error","모르는 요청"}};
        }
    }
}
}
