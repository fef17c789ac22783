// Stand-in for Microsoft.Web.WebView2.WinForms (the WebView2 control), for machines without the Edge WebView2 runtime.
// A plain control in place of the page: a read-only log of what the view resolves and receives, and one input line
// whose Enter raises WebMessageReceived with the typed text, as the page's postMessage would.
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        readonly ListBox log = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, HorizontalScrollbar = true };
        readonly TextBox input = new TextBox { Dock = DockStyle.Bottom };

        public WebView2()
        {
            input.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Enter || CoreWebView2 == null) return;
                e.SuppressKeyPress = true;
                var text = input.Text; input.Clear();
                CoreWebView2.Receive(text);
            };
            Controls.Add(log);
            Controls.Add(input);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(s => log.TopIndex = log.Items.Add(s));
            return Task.FromResult(0);
        }
    }
}
