/*
 * Hosts one WebView2 page per window in one of two modes. The quick window is a top-most tool
 * window that hides when it loses focus. The main window restores its bounds from Cfg.MainRect and
 * saves them back. Both load index.html from the ui folder under Program.Dir through the
 * prilenix.local virtual host; the quick one adds "?quick". Every message from the page goes to
 * Tray.I.OnPage together with this form. Closing only hides the form unless Tray.I.Quitting is
 * set.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PrileNix
{
    // 창 하나 = 페이지 하나. 큰 창(main)과 빠른 창(quick)이 같은 페이지를 써요
    internal class WebForm : Form
    {
        readonly WebView2 view = new WebView2 { Dock = DockStyle.Fill };
        readonly bool quick;
        bool ready;

        public WebForm(bool quick)
        {
            this.quick = quick;
            Text = "PRISAVIO Pass";
            Icon = Tray.I.AppIcon;
            Controls.Add(view);
            if (quick)
            {
                // on top, without a taskbar button; it hides as soon as it loses focus
                FormBorderStyle = FormBorderStyle.FixedToolWindow; TopMost = true; ShowInTaskbar = false;
                StartPosition = FormStartPosition.CenterScreen; Size = new Size(520, 420);
                Deactivate += delegate { Hide(); };
            }
            else
            {
                // place and size as "x,y,w,h" in Cfg.MainRect
                var r = Cfg.MainRect.Split(',').Select(x => { int v; return int.TryParse(x, out v) ? v : -1; }).ToArray();
                if (r.Length == 4 && r[2] > 200 && r[3] > 200) { StartPosition = FormStartPosition.Manual; Bounds = new Rectangle(r[0], r[1], r[2], r[3]); }
                else { StartPosition = FormStartPosition.CenterScreen; Size = new Size(980, 680); }
                // ResizeEnd also fires when a move ends, so the position is saved as well as the
                // size.
                ResizeEnd += delegate { SaveRect(); };
            }
            FormClosing += (s, e) =>
            {
                if (Tray.I.Quitting) return;
                // Cancelling keeps the form and its WebView2 alive, so ShowFront can show it again
                // without loading the page again.
                e.Cancel = true; Hide();
            };
            Init();
        }

        async void Init()
        {
            try
            {
                // Tray.I.Env is handed to every WebForm, so the main and quick windows share one
                // environment.
                await view.EnsureCoreWebView2Async(Tray.I.Env);
                view.CoreWebView2.SetVirtualHostNameToFolderMapping("prilenix.local", Path.Combine(Program.Dir, "ui"), CoreWebView2HostResourceAccessKind.Allow);
                view.CoreWebView2.WebMessageReceived += (s, e) => Tray.I.OnPage(this, e.TryGetWebMessageAsString());
                // ready is set after the message handler is attached and before Navigate, so Post
                // already works for any message the loaded page can trigger.
                ready = true;
                view.CoreWebView2.Navigate("https://prilenix.local/index.html" + (quick ? "?quick" : ""));
            }
            catch (Exception ex) { Program.Log("화면 준비 실패: " + ex.Message); }
        }

        void SaveRect()
        {
            // Maximized or minimized bounds are not saved, so the next start uses the last normal
            // rectangle.
            if (WindowState != FormWindowState.Normal) return;
            Cfg.MainRect = Left + "," + Top + "," + Width + "," + Height; Cfg.Save();
        }

        // the page asks for its data with "ready", so nothing is kept before the view is there
        public void Post(string json)
        {
            if (ready) try { view.CoreWebView2.PostWebMessageAsJson(json); } catch (Exception ex) { Program.Log("화면 보내기 실패: " + ex.Message); }
        }

        public void ShowFront()
        {
            Show();
            // A minimized window is restored before Activate and BringToFront, because otherwise
            // it would stay on the taskbar.
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate(); BringToFront();
        }
    }
}
