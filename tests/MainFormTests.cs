/*
 * Drives MainForm end to end against a local Python site, with the WebView2 stub standing in for
 * the browser. The static constructor sends app-site.example to that site and gives all runs a
 * fresh data folder. Each test gets its own instance, which starts the site before the test and
 * kills it afterwards. MainForm's async work finishes only while WaitFor pumps messages, and Page
 * reads what the stub drew inside the form's first control. Tests run one at a time because they
 * share environment variables, files on disk and the port.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StandFirm.Tests
{
    public sealed class MainFormTests : IDisposable
    {
        /// <summary>
        /// Used both in the MAP rule and as the port the server listens on, so the two always
        /// agree.
        /// </summary>
        const string Port = "48443";
        Process site;

        static MainFormTests()
        {
            // A new GUID folder per run keeps saved window placement and the browser profile apart
            // from the user's data and from earlier runs.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "standfirm-tests-" + Guid.NewGuid()));
            Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS",
                "--host-resolver-rules=\"MAP app-site.example 127.0.0.1:" + Port + "\" --ignore-certificate-errors");
        }

        public MainFormTests()
        {
            StartSite();
        }

        public void Dispose()
        {
            // This can run twice for one test: the offline test calls it directly, then restarts
            // the site, and xUnit calls it again at the end.
            site.Kill();
            site.WaitForExit();
        }

        // Read on use: Mono may run MainForm's static initializers early.
        static string WindowFile { get { return Path.Combine(MainForm.DataDir, "window.txt"); } }

        void StartSite()
        {
            // This climbs four folders from the test binaries' folder to reach the server script.
            string server = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/site/server.py");
            site = Process.Start(new ProcessStartInfo("python3", "\"" + server + "\" " + Port) { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the server writes its first line, so no page is requested before it
            // listens.
            site.StandardOutput.ReadLine();   // printed once it listens
        }

        static void WaitFor(Func<bool> done)
        {
            // Polls every 10 ms. DoEvents lets awaited continuations and button clicks run between
            // checks. The test fails after 30 seconds.
            DateTime until = DateTime.Now.AddSeconds(30);
            while (!done())
            {
                Assert.True(DateTime.Now < until, "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        static string Page(Form form)
        {
            // Controls[0] is the WebView2 that the stub fills with a label of page text and a
            // button per link, so this yields the page's visible text.
            return string.Join("\n", form.Controls[0].Controls.Cast<Control>().Select(c => c.Text));
        }

        static void Press(Form form, string link)
        {
            // Single throws unless exactly one button has this text.
            form.Controls[0].Controls.OfType<Button>().Single(b => b.Text == link).PerformClick();
        }

        static MainForm Open(string shows)
        {
            // MainForm's awaits come back through the message loop that WaitFor pumps.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var form = new MainForm();
            form.Show();
            // The target text is whatever proves the load finished, such as "Path: /", which the
            // site shows for its home page.
            WaitFor(() => Page(form).Contains(shows));
            return form;
        }

        static void AssertNoPopup()
        {
            // Only the main window may remain open: a link that opened the stub's fallback popup
            // form would leave a second one.
            Assert.Single(Application.OpenForms.Cast<Form>(), f => !f.IsDisposed);
        }

        // Answers the dialog of a failing start and returns its text.
        static string StartFailure()
        {
            // This is set before MainForm exists so that its awaits resume on the message loop.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var form = new MainForm();
            string message = null;
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                // Any other live form is taken to be the error dialog. The timer stops at the
                // first one so the dialog's text is read only once.
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form && !f.IsDisposed);
                if (dialog == null) return;
                timer.Stop();
                // Mono's message box draws its text itself and keeps it in this field.
                message = (string)dialog.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(dialog);
                dialog.Close();
            };
            timer.Start();
            // Mono's Show pumps messages, so the start may fail and close the window inside it.
            try { form.Show(); } catch (ObjectDisposedException) { }
            // The start failure is expected to close MainForm after the dialog is answered. The
            // message stays null if no dialog appeared before that.
            WaitFor(() => form.IsDisposed);
            timer.Dispose();
            return message;
        }

        [Fact]
        public void StartShowsTheHomePageWithTheDesktopAgent()
        {
            using (MainForm form = Open("Path: /"))
            {
                Assert.Equal("Stand Firm", form.Text);
                Assert.Contains(" StandFirmDesktop/" + typeof(MainForm).Assembly.GetName().Version.ToString(3), Page(form));
                var settings = ((WebView2)form.Controls[0]).CoreWebView2.Settings;
                Assert.False(settings.IsStatusBarEnabled);
                Assert.True(settings.IsPasswordAutosaveEnabled);
                Assert.False(settings.AreDevToolsEnabled);
                // The browser profile is expected under "Stand Firm/WebView2" in the redirected
                // data folder.
                Assert.True(Directory.Exists(Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME"), "Stand Firm", "WebView2")));
            }
        }

        [Fact]
        public void SiteLinksLoadInThisWindow()
        {
            using (MainForm form = Open("Path: /"))
            {
                Press(form, "Same site");
                WaitFor(() => Page(form).Contains("Path: /same"));
                Press(form, "Same site, new window");
                // A target=_blank link on the site must load in this window, with no new window.
                WaitFor(() => Page(form).Contains("Path: /blank"));
                AssertNoPopup();
            }
        }

        [Fact]
        public void OtherLinksLeaveTheWindowOnItsPage()
        {
            using (MainForm form = Open("Path: /"))
            {
                // notapp-site.example merely ends in the site's letters; ftp is dropped even on a site host.
                foreach (string link in new[] { "Outside", "Outside, new window", "Mail", "Other scheme" })
                {
                    Press(form, link);
                    // WaitFor is used with a clock condition so that messages keep being pumped
                    // for a full second. This gives a wrongly followed link time to load.
                    DateTime until = DateTime.Now.AddSeconds(1);
                    WaitFor(() => DateTime.Now > until);
                    Assert.Contains("Path: /", Page(form));
                    AssertNoPopup();
                }
            }
        }

        [Fact]
        public void OfflinePageShowsAndTryAgainLoadsTheHomePage()
        {
            // The site is taken down first so the first load fails and the offline page appears.
            // It is started again before "Try again" is pressed.
            Dispose();
            using (MainForm form = Open("Can't reach Stand Firm"))
            {
                StartSite();
                Press(form, "Try again");
                WaitFor(() => Page(form).Contains("Path: /"));
            }
        }

        [Fact]
        public void StartFailuresShowADialogAndCloseTheWindow()
        {
            // No folder exists at this path, so the stub's CreateAsync throws
            // WebView2RuntimeNotFoundException. The finally clears the variable so later tests
            // start normally.
            Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", "/no/such/runtime");
            try { Assert.Contains("needs the Microsoft Edge WebView2 Runtime", StartFailure()); }
            finally { Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", null); }

            string profile = Path.Combine(MainForm.DataDir, "WebView2");
            if (Directory.Exists(profile)) Directory.Delete(profile, true);
            Directory.CreateDirectory(MainForm.DataDir);
            // Directory.CreateDirectory throws IOException when a file holds the path, giving a
            // start failure other than a missing runtime.
            File.WriteAllText(profile, "");   // a file where the folder belongs
            try { Assert.StartsWith("Stand Firm couldn't start:", StartFailure()); }
            finally { File.Delete(profile); }
        }

        [Fact]
        public void PlacementSavedOnCloseComesBackOnTheNextStart()
        {
            var saved = new Rectangle(40, 50, 700, 600);
            using (MainForm form = Open("Path: /"))
            {
                form.Bounds = saved;
                // Closing the window is what saves the placement. The next MainForm reads it in
                // its constructor, before it is shown.
                form.Close();
            }
            using (var form = new MainForm())
            {
                Assert.Equal(saved, form.Bounds);
                Assert.Equal(FormWindowState.Normal, form.WindowState);
            }
            // Under Xvfb with no window manager Mono can't maximize a shown window, so the file says so.
            File.WriteAllText(WindowFile, "40,50,700,600,max");
            using (var form = new MainForm())
            {
                Assert.Equal(saved, form.Bounds);
                Assert.Equal(FormWindowState.Maximized, form.WindowState);
            }
        }

        [Fact]
        public void UnusablePlacementKeepsTheCentredDefault()
        {
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            // Each entry must be rejected: too few fields, a non-number width, width 379, height
            // 519, and a spot far off every screen.
            foreach (string text in new[] { "40,50,700", "40,50,wide,600", "40,50,379,600", "40,50,700,519", "-9000,-9000,700,600" })
            {
                File.WriteAllText(WindowFile, text);
                using (var form = new MainForm())
                {
                    Rectangle b = form.Bounds;
                    // The default size is 80 pixels under the working area, capped at 1280 by 860.
                    // For example, a 1920 by 1080 area gives 1280 by 860, and 1024 by 768 gives
                    // 944 by 688.
                    Assert.Equal(new Size(Math.Min(1280, area.Width - 80), Math.Min(860, area.Height - 80)), b.Size);
                    // The window is centred when its edge sums match the area's. For an area from
                    // 0 to 1920 and width 1280, left 320 plus right 1600 gives 1920. A difference
                    // of one is allowed for odd leftovers.
                    Assert.InRange(b.Left + b.Right - area.Left - area.Right, -1, 1);
                    Assert.InRange(b.Top + b.Bottom - area.Top - area.Bottom, -1, 1);
                }
            }
        }
    }
}
