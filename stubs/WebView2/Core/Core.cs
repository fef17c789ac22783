// Stand-in for Microsoft.Web.WebView2.Core (the WebView2 renderer), for machines without the Edge WebView2 runtime.
// Same assembly name, version and public signatures as the package for the members PrileNix calls; no page is
// rendered: the control shows which file the virtual host mapping and Navigate resolve to, and the messages posted.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public class CoreWebView2EnvironmentOptions { }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// Returns a fixed string, whereas the real method reports the version of the installed
        /// WebView2 runtime.
        /// </summary>
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null, CoreWebView2EnvironmentOptions environmentOptions = null) { return "stand-in"; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        readonly string message;
        internal CoreWebView2WebMessageReceivedEventArgs(string message) { this.message = message; }
        public string TryGetWebMessageAsString() { return message; }
    }

    public class CoreWebView2
    {
        readonly Dictionary<string, string> hosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly Action<string> show;
        internal CoreWebView2(Action<string> show) { this.show = show; }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        /// <summary>
        /// The access kind is ignored and nothing is served; the mapping is only recorded so
        /// Navigate can show which file a URI resolves to.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) { hosts[hostName] = folderPath; }

        public void Navigate(string uri)
        {
            var u = new Uri(uri);
            string folder;
            if (!hosts.TryGetValue(u.Host, out folder)) { show("page: " + uri + " (no folder mapped to " + u.Host + ")"); return; }
            var file = Path.Combine(folder, Uri.UnescapeDataString(u.AbsolutePath.TrimStart('/')));
            show("page: " + uri + " -> " + file + (File.Exists(file) ? " (found)" : " (missing)"));
        }

        /// <summary>
        /// Only shows the text, whereas the real method sends the message to the loaded page.
        /// </summary>
        public void PostWebMessageAsJson(string webMessageAsJson) { show("<- " + webMessageAsJson); }

        internal void Receive(string text)
        {
            show("-> " + text);
            var h = WebMessageReceived;
            if (h != null) h(this, new CoreWebView2WebMessageReceivedEventArgs(text));
        }
    }
}
