/*
 * Hosts one website in a WebView2 control inside a desktop window. The constructor restores the
 * saved window bounds and hooks Load and FormClosing. StartAsync then creates the browser
 * environment and sets up the navigation handlers. Those handlers keep pages on the site inside
 * the window and pass every other link to the system browser. Failed loads are replaced by an
 * inline offline page.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace StandFirm
{
    /// <summary>
    /// The whole app: a window holding a WebView2 (Microsoft Edge's renderer) pointed at the site.
    /// This shell adds window state, links in the real browser, and a friendly offline page.
    /// </summary>
    sealed class MainForm : Form
    {
        public const string WindowTitle = "Stand Firm";
        static readonly Uri Home = new Uri("https://app-site.example/");
        /// <summary>
        /// IsSite matches hosts against this value, so it has to agree with the host in Home.
        /// </summary>
        const string SiteHost = "app-site.example";
        static readonly Color Paper = Color.FromArgb(246, 241, 232);

        // The profile lives in the user's own folder, not next to the program.
        internal static readonly string DataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Stand Firm");

        static readonly string Version = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

        /// <summary>
        /// The background matches Paper, so the control looks the same as the form until the first
        /// page paints.
        /// </summary>
        readonly WebView2 web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Paper };

        public MainForm()
        {
            Text = WindowTitle;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            BackColor = Paper;
            MinimumSize = new Size(380, 520);
            // Manual placement stops WinForms from overriding the bounds that
            // WindowPlacement.Restore sets on the next line.
            StartPosition = FormStartPosition.Manual;

            WindowPlacement.Restore(this);
            Controls.Add(web);
            // StartAsync handles its own startup failures, so the async void lambda does not let
            // them escape into the message loop.
            Load += async (s, e) => await StartAsync();
            FormClosing += (s, e) => WindowPlacement.Save(this);
        }

        async Task StartAsync()
        {
            try
            {
                // A null browser folder selects the installed WebView2 runtime. Cookies and other
                // profile data go under DataDir\WebView2.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(DataDir, "WebView2"));
                await web.EnsureCoreWebView2Async(env);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                if (MessageBox.Show(this,
                        "Stand Firm needs the Microsoft Edge WebView2 Runtime, which isn't installed on this PC.\n\nOpen the Microsoft download page now?",
                        WindowTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    OpenInBrowser("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                // Returning after Close is required because CoreWebView2 is still null and the
                // setup below would fail.
                Close();
                return;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Stand Firm couldn't start:\n\n" + ex.Message, WindowTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }

            CoreWebView2 core = web.CoreWebView2;
            // Appends the shell version to the runtime's own user agent, for example "…
            // StandFirmDesktop/1.2.3".
            core.Settings.UserAgent = core.Settings.UserAgent + " StandFirmDesktop/" + Version;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = true;   // safe on a site we own
            core.Settings.AreDevToolsEnabled = false;

            // Everything that isn't the site goes to the user's real browser; the window stays put.
            core.NavigationStarting += (s, e) =>
            {
                // Site pages, data: URIs and about: URIs load in place. Any other URI is cancelled
                // here and handed to OpenInBrowser.
                if (IsInternal(e.Uri)) return;
                e.Cancel = true;
                OpenInBrowser(e.Uri);
            };
            core.NewWindowRequested += (s, e) =>
            {
                // Setting Handled prevents a separate popup window. Site targets reuse the main
                // window.
                e.Handled = true;
                if (IsSite(e.Uri)) core.Navigate(e.Uri);
                else OpenInBrowser(e.Uri);
            };

            // No network / site unreachable: show our own page, not Chrome's "This site can't be reached".
            core.NavigationCompleted += (s, e) =>
            {
                // Navigations cancelled by the NavigationStarting handler also report failure with
                // OperationCanceled. Without this check, clicking an external link would replace
                // the current page with the offline page.
                if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
                    core.NavigateToString(OfflinePage());
            };

            core.Navigate(Home.ToString());
        }

        static bool IsSite(string uri)
        {
            Uri u;
            return Uri.TryCreate(uri, UriKind.Absolute, out u)
                && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp)
                && (u.Host.Equals(SiteHost, StringComparison.OrdinalIgnoreCase)
                    || u.Host.EndsWith("." + SiteHost, StringComparison.OrdinalIgnoreCase));
        }

        static bool IsInternal(string uri)
        {
            return IsSite(uri)
                || uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
                || uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase);
        }

        static void OpenInBrowser(string uri)
        {
            Uri u;
            if (!Uri.TryCreate(uri, UriKind.Absolute, out u)) return;
            // Other schemes and URIs that are not absolute are dropped silently.
            if (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp
                && u.Scheme != Uri.UriSchemeMailto && u.Scheme != "tel") return;   // don't launch arbitrary schemes
            try { Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); }
            catch { /* no handler registered — nothing useful to do */ }
        }

        static string OfflinePage()
        {
            // The Try again link points to Home, which IsSite accepts, so it loads inside the
            // window. If it fails again, this page is shown again.
            return @"<!DOCTYPE html>
<html><head><meta charset='utf-8'><title>Stand Firm</title>
<style>
  html,body{margin:0;height:100%;background:#F6F1E8;color:#2A2522;font-family:Georgia,serif}
  .wrap{height:100%;display:flex;flex-direction:column;align-items:center;justify-content:center;gap:14px;padding:24px;text-align:center}
  h1{font-weight:400;font-size:36px;margin:0}
  p{font-family:'Segoe UI',sans-serif;font-size:15px;color:#5A514B;margin:0;max-width:360px;line-height:1.5}
  a{margin-top:8px;display:inline-block;padding:12px 24px;border-radius:22px;background:#2A2522;color:#F6F1E8;
    font-family:'Segoe UI',sans-serif;font-size:14px;font-weight:600;text-decoration:none}
</style></head>
<body><div class='wrap'>
  <h1>Can't reach Stand Firm</h1>
  <p>Check your internet connection, then try again.</p>
  <a href='" + Home + @"'>Try again</a>
</div></body></html>";
        }
    }
}
