/*
 * Picks one of three modes from the parsed options: the self-test, a text report, or the WPF
 * window. The self-test takes precedence over the report. Either of these returns its exit code
 * straight away, without creating an Application.
 */
using System;
using System.IO;
using System.Windows;

namespace Tidr {
    public static class Program {
        [STAThread]
        public static int Main(string[] args) {
            var o = Options.Parse(args);
            if (o.SelfTest != null) return SelfTest.Run(o.SelfTest);
            if (o.Report != null) return Report(o);
            return Run(o);
        }
        // The window. Kept out of Main, so the typed commands start where there is no WPF.
        static int Run(Options o) {
            var app = new Application();
            // Closing the main window ends app.Run, which then returns the application's exit
            // code.
            app.ShutdownMode = ShutdownMode.OnMainWindowClose;
            var w = new MainWindow(o);
            // Screenshots are taken of an off-screen window.
            if (o.Screenshot != null) {
                w.Window.ShowInTaskbar = false;
                w.Window.WindowStartupLocation = WindowStartupLocation.Manual;
                // A left edge of -30000 places the window far outside any usual monitor layout
                // while it is still created and shown.
                w.Window.Left = -30000; w.Window.Top = 0;
            }
            return app.Run(w.Window);
        }
        // Deletes nothing on disk: writes a readable summary of the profiles we found.
        static int Report(Options o) {
            // --data-dir overrides the detected User Data folder.
            string ud = o.DataDir ?? Chrome.DefaultUserData();
            var sb = new System.Text.StringBuilder();
            var profiles = Chrome.ReadProfiles(ud);
            sb.AppendLine("User Data: " + ud + " | Chrome running: " + Chrome.IsRunning() + " | profiles: " + profiles.Count);
            long cacheAll = 0;
            foreach (var p in profiles) {
                // Measure fills p.Sizes, and the lookups below read what it stored.
                Chrome.Measure(p);
                long cc = p.SizeOf(new[] { Kind.Cache, Kind.CodeCache });
                cacheAll += cc;
                // Dir and name are padded left-aligned to 12 and 28 characters, and the two cache
                // columns right-aligned to 8, so rows line up in a fixed-width view.
                sb.AppendLine(string.Format("{0,-12} | {1,-28} | email {2} | picture {3} | cache+code {4,8} | deep {5,8} | history {6} | cookies {7} | passwords {8}",
                    p.Dir, p.Name, p.Email != null ? "yes" : "no", p.Picture != null ? "yes" : "no",
                    Format.Size(cc), Format.Size(p.Sizes[Kind.DeepCache]), Format.Size(p.Sizes[Kind.History]),
                    Format.Size(p.Sizes[Kind.Cookies]), Format.Size(p.Sizes[Kind.Passwords])));
            }
            sb.AppendLine("Default clean (cache + code) would free: " + Format.Size(cacheAll));
            // Overwrites any existing file at the report path.
            System.IO.File.WriteAllText(o.Report, sb.ToString());
            return 0;
        }
    }
}
