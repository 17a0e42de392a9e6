// Stand-in for the WebView2 runtime (Microsoft Edge's renderer), which exists only on Windows:
// only the members Stand Firm calls. It fetches pages over HTTP(S), shows their text with a
// button for each link, and raises WebView2's events on the UI thread.
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception { }

    public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect, HostNameNotResolved, OperationCanceled }

    public class CoreWebView2Environment
    {
        // WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS
        internal string Arguments;

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            return Task.Run(() =>
            {
                // Without a folder, this stub always succeeds. The real CreateAsync throws
                // WebView2RuntimeNotFoundException when no installed runtime is found; here only a
                // named folder that doesn't exist throws.
                string folder = browserExecutableFolder ?? Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
                if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
                    throw new WebView2RuntimeNotFoundException();
                Directory.CreateDirectory(userDataFolder);
                return new CoreWebView2Environment { Arguments = Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS") ?? "" };
            });
        }
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// This is a fixed string here, whereas the real runtime reports its own browser's user
        /// agent.
        /// </summary>
        public string UserAgent { get; set; } = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) Chrome/131.0.0.0 Edg/131.0.0.0";
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2
    {
        internal Control View;
        internal CoreWebView2Environment Environment;
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        public async void Navigate(string uri)
        {
            if (!Starting(uri)) return;
            string html;
            try
            {
                html = await Task.Run(() => Fetch(new Uri(uri)));
            }
            catch (Exception ex)
            {
                WebExceptionStatus? status = (ex as WebException)?.Status;
                Completed(status == WebExceptionStatus.NameResolutionFailure ? CoreWebView2WebErrorStatus.HostNameNotResolved
                    : status == WebExceptionStatus.ConnectFailure ? CoreWebView2WebErrorStatus.CannotConnect : CoreWebView2WebErrorStatus.Unknown);
                return;
            }
            Show(uri, html);
        }

        public void NavigateToString(string html)
        {
            string uri = "data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(html));
            if (Starting(uri)) Show(uri, html);
        }

        bool Starting(string uri)
        {
            var e = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, e);
            if (e.Cancel) Completed(CoreWebView2WebErrorStatus.OperationCanceled);
            return !e.Cancel;
        }

        void Completed(CoreWebView2WebErrorStatus? error)
        {
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs
                { IsSuccess = error == null, WebErrorStatus = error ?? CoreWebView2WebErrorStatus.Unknown });
        }

        string Fetch(Uri uri)
        {
            // Connects to the mapped ip:port instead, with the Host header unchanged.
            var address = new UriBuilder(uri);
            // Of the browser arguments, only MAP host rules and --ignore-certificate-errors have
            // any effect here, whereas Edge honours the other switches too.
            Match map = Regex.Match(Environment.Arguments, @"MAP\s+" + Regex.Escape(uri.Host) + @"\s+([^\s,:""]+):?(\d*)", RegexOptions.IgnoreCase);
            if (map.Success)
            {
                address.Host = map.Groups[1].Value;
                if (map.Groups[2].Length > 0) address.Port = int.Parse(map.Groups[2].Value);
            }
            var request = (HttpWebRequest)WebRequest.Create(address.Uri);
            request.Host = uri.Authority;
            request.UserAgent = Settings.UserAgent;
            if (Environment.Arguments.Contains("--ignore-certificate-errors")) request.ServerCertificateValidationCallback = delegate { return true; };
            using (WebResponse response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }

        // Shows the page's text, then a button for each <a href>, resolved against the page's address.
        void Show(string uri, string html)
        {
            View.Controls.Clear();
            View.Controls.Add(new Label { Text = Text(Regex.Replace(html, @"<(style|title)[^>]*>.*?</\1>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline)), Dock = DockStyle.Top, AutoSize = true });
            foreach (Match a in Regex.Matches(html, @"<a\s([^>]*)>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                Match href = Regex.Match(a.Groups[1].Value, @"href\s*=\s*['""]([^'""]*)", RegexOptions.IgnoreCase);
                Uri target;
                if (!href.Success || !Uri.TryCreate(new Uri(uri), WebUtility.HtmlDecode(href.Groups[1].Value), out target)) continue;
                bool blank = Regex.IsMatch(a.Groups[1].Value, @"target\s*=\s*['""]?_blank", RegexOptions.IgnoreCase);
                var link = new Button { Text = Text(a.Groups[2].Value), Dock = DockStyle.Top, AutoSize = true };
                link.Click += (s, e) =>
                {
                    if (!blank) { Navigate(target.AbsoluteUri); return; }
                    var request = new CoreWebView2NewWindowRequestedEventArgs { Uri = target.AbsoluteUri };
                    NewWindowRequested?.Invoke(this, request);
                    if (!request.Handled) new Form { Text = target.AbsoluteUri }.Show();   // the runtime's own popup
                };
                View.Controls.Add(link);
                link.BringToFront();   // docks below the links before it
            }
            Completed(null);
        }

        static string Text(string html)
        {
            return WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html, "<[^>]*>", " "), @"[ \t]+", " ")).Trim();
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            // This completes at once and leaves a null environment as null. The real control
            // starts the browser asynchronously and builds a default environment when given null.
            CoreWebView2 = new CoreWebView2 { View = this, Environment = environment };
            return Task.CompletedTask;
        }
    }
}
