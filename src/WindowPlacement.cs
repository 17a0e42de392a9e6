using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace StandFirm
{
    /// <summary>
    /// Remembers where (and how big) the window was, per machine.
    /// </summary>
    static class WindowPlacement
    {
        static readonly string FilePath = Path.Combine(MainForm.DataDir, "window.txt");

        public static void Restore(Form form)
        {
            Rectangle screen = Screen.PrimaryScreen.WorkingArea;
            Rectangle def = new Rectangle(0, 0, Math.Min(1280, screen.Width - 80), Math.Min(860, screen.Height - 80));
            // Centres the default on the primary work area. For example, on a 1920 by 1040 area
            // the size is 1280 by 860 and the offset is 320, 90.
            def.Offset(screen.Left + (screen.Width - def.Width) / 2, screen.Top + (screen.Height - def.Height) / 2);
            form.Bounds = def;
            try
            {
                // Fewer than four fields or a value that won't parse throws, and the catch below
                // keeps the default.
                string[] parts = File.ReadAllText(FilePath).Split(',');
                Rectangle want = new Rectangle(
                    int.Parse(parts[0], CultureInfo.InvariantCulture), int.Parse(parts[1], CultureInfo.InvariantCulture),
                    int.Parse(parts[2], CultureInfo.InvariantCulture), int.Parse(parts[3], CultureInfo.InvariantCulture));

                foreach (Screen s in Screen.AllScreens)
                    if (s.WorkingArea.IntersectsWith(want) && want.Width >= 380 && want.Height >= 520)
                    {
                        // The same 380 by 520 floor as MinimumSize is applied, so a saved size
                        // smaller than the form allows is ignored.
                        form.Bounds = want;   // only if it's still somewhere real (the monitor may have moved)
                        break;
                    }
                // Maximized is applied after the bounds are set, so un-maximizing goes back to the
                // saved normal size.
                if (parts.Length > 4 && parts[4] == "max") form.WindowState = FormWindowState.Maximized;
            }
            catch { /* first run, or a corrupt file — the default size is fine */ }
        }

        public static void Save(Form form)
        {
            try
            {
                // When the window is maximized or minimized, RestoreBounds holds the normal-size
                // rectangle, so a minimized window at exit is not saved as an off-screen position.
                Rectangle b = form.WindowState == FormWindowState.Normal ? form.Bounds : form.RestoreBounds;
                Directory.CreateDirectory(MainForm.DataDir);
                File.WriteAllText(FilePath, string.Join(",",
                    b.X, b.Y, b.Width, b.Height, form.WindowState == FormWindowState.Maximized ? "max" : "normal"));
            }
            catch { /* losing the window position is not worth a dialog */ }
        }
    }
}
