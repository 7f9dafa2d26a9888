/*
 * Drives the main window of a Chrome profile cleaner: it loads the window from an embedded XAML
 * resource, wires its controls, and keeps one list of profile rows as shared state. A scan runs on
 * a background task and posts its results back to the UI thread, and from then on every tick of a
 * checkbox, profile or range re-runs Recalc, which recomputes the big number, the Clean button and
 * the drive bar from that list. Cleaning, undo, backup restore and profile deletion each confirm
 * with a dialog first and then run through WithChromeClosed, so their work starts only once Chrome
 * is gone. A busy overlay covers long work and pauses the banner timer, and screenshot options
 * render one view to a PNG and end the app.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Tidr
{
    /// <summary>
    /// Not a Window subclass: it holds the loaded XAML window and looks up named elements in it
    /// through El.
    /// </summary>
    public class MainWindow
    {
        /// <summary>
        /// The window built from the embedded XAML; every named element used here is found in it by
        /// name.
        /// </summary>
        public readonly Window Window;
        readonly Options opts;
        readonly string userData;
        /// <summary>
        /// One row per scanned profile, bound to ProfileList; Scan replaces it, and Recalc, Clean
        /// and DeleteProfile read it.
        /// </summary>
        List<ProfileItem> items = new List<ProfileItem>();
        /// <summary>
        /// The most recent cleaning result, kept so Details and Undo can use it after the result
        /// view is shown.
        /// </summary>
        CleanResult last;
        /// <summary>
        /// The profile whose "..." menu was opened last; the menu's buttons act on it.
        /// </summary>
        ProfileItem menuFor;
        /// <summary>
        /// busy mirrors the overlay and stops the banner timer from redrawing; guard marks the
        /// programmatic untick in Risky.
        /// </summary>
        bool busy, guard;

        /// <summary>
        /// Names given to El must exist in the XAML and have the type asked for, or the lookups
        /// below return null and the handler wiring fails.
        /// </summary>
        public MainWindow(Options o)
        {
            opts = o;
            // With no data folder given, Chrome's default user data folder is used, and every
            // read, clean and restore works on that folder.
            userData = o.DataDir ?? Chrome.DefaultUserData();
            using (var stream = typeof(MainWindow).Assembly
                .GetManifestResourceStream("Tidr.MainWindow.xaml"))
                Window = (Window)XamlReader.Load(stream);

            // One shared "anything in the list ticked" handler per checkbox.
            foreach (var name in new[] { "ChkCache", "ChkCode", "ChkHistory", "ChkAutofill", "TglDeep" })
            {
                El<CheckBox>(name).Checked += (s, e) => Recalc();
                El<CheckBox>(name).Unchecked += (s, e) => Recalc();
            }
            // Deleting these things signs the user out or loses data, so ticking
            // won't do it without a nod. The toggle is unticked again after a No.
            Risky("ChkCookies", "This signs you out of websites",
                "Cookies keep you signed in. Cleaning them signs you out of every website in the selected profiles.");
            Risky("ChkPasswords", "This deletes saved passwords",
                "The passwords saved on this PC in the selected profiles are deleted.\n\n" +
                "If Chrome sync is on, Google may put them back from your account. If it is off, they are gone (unless \"Back up before cleaning\" stays on).");
            // The backup toggle only changes the "(backup first)" or "(no backup!)" note that
            // Recalc writes.
            El<CheckBox>("TglBackup").Checked += (s, e) => Recalc();
            El<CheckBox>("TglBackup").Unchecked += (s, e) => Recalc();

            // Clicking the box ticks or unticks every row; an indeterminate box counts as unticked
            // here.
            El<CheckBox>("SelectAll").Click += (s, e) => SelectAll(El<CheckBox>("SelectAll").IsChecked == true);
            El<Button>("CleanBtn").Click += (s, e) => Clean();
            // The no-op action means this button only closes Chrome, with the same question and
            // the same waiting as before a clean.
            El<Button>("CloseChromeBtn").Click += (s, e) => WithChromeClosed(() => { });
            // Returning from the result view rescans, so sizes shown after cleaning are read fresh
            // from disk.
            El<Button>("DoneBtn").Click += (s, e) => { Show("MainView"); Scan(); };
            El<Button>("DetailsBtn").Click += (s, e) => ShowDetails();
            El<Button>("UndoBtn").Click += (s, e) => Undo();
            El<Button>("BackupsBtn").Click += (s, e) => ShowBackups();
            El<Button>("BackupsBackBtn").Click += (s, e) => Show("MainView");
            El<Button>("OpenBackupsBtn").Click += (s, e) =>
            {
                // The folder is created first so that Explorer opens an existing folder even
                // before any backup has been made.
                Directory.CreateDirectory(Cleaner.BackupDir);
                // The path is quoted so that Explorer takes a folder name with spaces as a single
                // argument.
                Process.Start("explorer.exe", "\"" + Cleaner.BackupDir + "\"");
            };
            El<ComboBox>("RangeBox").SelectionChanged += (s, e) => Recalc();

            // MenuAction closes the popup and passes the remembered row, so the folder opened
            // belongs to the row whose menu was clicked.
            El<Button>("MenuOpenBtn").Click += (s, e) =>
                MenuAction(it => Process.Start("explorer.exe", "\"" + it.P.FullPath + "\""));
            El<Button>("MenuDeleteBtn").Click += (s, e) => MenuAction(DeleteProfile);

            // The "..." and "Restore" buttons live inside each row's template,
            // so they are found by clicking on the whole window and asking which
            // button, by Tag, the click actually started from.
            Window.AddHandler(ButtonBase.ClickEvent, (RoutedEventHandler)((s, e) =>
            {
                // Clicks that did not start on a Button, and buttons with any other Tag, fall
                // through with nothing done.
                var b = e.OriginalSource as Button;
                if (b == null) return;
                if ("more".Equals(b.Tag))
                    ShowProfileMenu(b, b.DataContext as ProfileItem);
                else if ("restore".Equals(b.Tag))
                    RestoreBackup(b.DataContext as BackupItem);
            }));

            // Keep the Chrome banner honest while the user watches it.
            var tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            // Each tick asks whether Chrome runs and recolours the pill; while busy the update is
            // skipped.
            tick.Tick += (s, e) => UpdateChromeState();
            tick.Start();

            // The first banner state and the first scan wait until the window has loaded, so the
            // named elements are ready.
            Window.Loaded += (s, e) => { UpdateChromeState(); Scan(); };
        }

        /// <summary>
        /// FindName searches the loaded window's name scope; a missing name or a wrong type gives
        /// null.
        /// </summary>
        T El<T>(string name) where T : class { return Window.FindName(name) as T; }

        /// <summary>
        /// Wraps a checkbox so that ticking it asks first; unless prompts are off, a Cancel sets it
        /// back to unticked before Recalc runs.
        /// </summary>
        void Risky(string name, string title, string question)
        {
            var box = El<CheckBox>(name);
            box.Checked += (s, e) =>
            {
                // While guard is set, or prompts are turned off, ticking is taken as is with no
                // question.
                if (!guard && !opts.NoPrompts &&
                    !Dialog.Ask(Window, DialogKind.Danger, title, question, "Tick it anyway", "Cancel"))
                {
                    // guard stays set only around the programmatic untick, so any Checked raised
                    // meanwhile skips the dialog.
                    guard = true;
                    box.IsChecked = false;
                    guard = false;
                }
                // Recalc runs on both paths, so the numbers match the box whether it stayed ticked
                // or was reset.
                Recalc();
            };
            box.Unchecked += (s, e) => Recalc();
        }

        /// <summary>What the checked tickboxes mean, as Chrome kinds.</summary>
        List<Kind> SelectedKinds()
        {
            // Kinds are added in a fixed order, so labels built from this list always come out in
            // the same order.
            var kinds = new List<Kind>();
            if (El<CheckBox>("ChkCache").IsChecked == true) kinds.Add(Kind.Cache);
            if (El<CheckBox>("ChkCode").IsChecked == true) kinds.Add(Kind.CodeCache);
            if (El<CheckBox>("TglDeep").IsChecked == true) kinds.Add(Kind.DeepCache);
            if (El<CheckBox>("ChkHistory").IsChecked == true) kinds.Add(Kind.History);
            if (El<CheckBox>("ChkCookies").IsChecked == true) kinds.Add(Kind.Cookies);
            if (El<CheckBox>("ChkPasswords").IsChecked == true) kinds.Add(Kind.Passwords);
            if (El<CheckBox>("ChkAutofill").IsChecked == true) kinds.Add(Kind.Autofill);
            return kinds;
        }

        /// <summary>Which combobox item is picked, as an index into Ranges.Hours, or -1 for "all time".</summary>
        int Range()
        {
            // An index past the end of Ranges.Hours, or no selection (-1), falls back to -1, which
            // means no time limit.
            int i = El<ComboBox>("RangeBox").SelectedIndex;
            return i >= 0 && i < Ranges.Hours.Length ? i : -1;
        }

        /// <summary>
        /// Turns the picked range into a UTC cut-off; for example, an entry of 24 hours gives the
        /// current UTC time minus one day, and "all time" gives null.
        /// </summary>
        DateTime? Since()
        {
            int i = Range();
            return i < 0 ? (DateTime?)null : DateTime.UtcNow.AddHours(-Ranges.Hours[i]);
        }

        /// <summary>
        /// Falls back to "all time" when nothing is selected; otherwise it is the item's text in
        /// lower case, for use inside sentences.
        /// </summary>
        string RangeText()
        {
            var cb = El<ComboBox>("RangeBox")
                .SelectedItem as ComboBoxItem;
            return cb == null ? "all time" : (cb.Content as string).ToLowerInvariant();
        }

        /// <summary>
        /// The drive is the root of userData's full path; any failure gives null, and callers then
        /// leave out the drive figures.
        /// </summary>
        DriveInfo Drive()
        {
            try { return new DriveInfo(System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(userData))); }
            catch { return null; }
        }

        // --- Scanning --------------------------------------------------------

        void Scan()
        {
            // The overlay goes up at once; the background task updates its text as each profile is
            // measured.
            SetBusy("Scanning Chrome profiles...");
            Task.Run(() =>
            {
                // In demo mode the built-in sample profiles are shown and nothing is read from
                // disk.
                if (opts.Demo) return Demo.Profiles();
                var ps = Chrome.ReadProfiles(userData);
                for (int i = 0; i < ps.Count; i++)
                {
                    // The loop variable is copied because the queued lambda runs later and would
                    // otherwise read a changed i.
                    int n = i + 1;
                    Window.Dispatcher.BeginInvoke((Action)(() =>
                        El<TextBlock>("BusyText").Text = string.Format("Scanning {0} of {1} profiles...", n, ps.Count)));
                    // Measure runs here, off the UI thread, because it walks each profile's
                    // folders.
                    Chrome.Measure(ps[i]);
                }
                return ps;
            })
            .ContinueWith(t =>
            {
                // If reading or measuring throws, the list becomes empty and the window shows "No
                // Chrome profiles found" instead of an error.
                items = (t.Exception == null ? t.Result : new List<Profile>())
                    .Select(p => new ProfileItem(p)).ToList();
                foreach (var i in items)
                {
                    // Every row calls Recalc when its tick changes; SelectAll depends on being
                    // able to detach and reattach this.
                    i.Changed = Recalc;
                    // The row's size text counts only the two cache kinds and ignores the time
                    // range, unlike the big number.
                    i.SizeText = Format.Size(i.P.SizeOf(new[] { Kind.Cache, Kind.CodeCache }));
                }
                El<ItemsControl>("ProfileList").ItemsSource = items;
                El<TextBlock>("ProfileCount").Text =
                    items.Count == 0 ? "No Chrome profiles found" : items.Count + (items.Count == 1 ? " profile" : " profiles");
                El<CheckBox>("SelectAll").IsChecked = false;

                // Demo mode ticks the first three rows, or fewer when the sample has fewer.
                if (opts.Demo)
                    foreach (var i in items.Take(3)) i.IsChecked = true;

                SetBusy(null);
                Recalc();
                // The screenshot waits for ApplicationIdle, so layout and binding of the new rows
                // are done before rendering.
                if (opts.Screenshot != null)
                    Window.Dispatcher.BeginInvoke((Action)TakeScreenshot, DispatcherPriority.ApplicationIdle);
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Ticks or unticks every row, then recomputes once at the end.
        /// </summary>
        void SelectAll(bool on)
        {
            // Quieting the ticking first keeps this one pass instead of N Recalc calls.
            foreach (var i in items) i.Changed = null;
            // Changed is null during this loop, so setting IsChecked triggers no Recalc per row.
            foreach (var i in items) i.IsChecked = on;
            foreach (var i in items) i.Changed = Recalc;
            Recalc();
        }

        // --- The big number --------------------------------------------------

        void Recalc()
        {
            // Called after any tick, range change or scan; it reads only the current controls and
            // items, so calling it again is harmless.
            var kinds = SelectedKinds();
            int range = Range();
            bool limited = range >= 0;

            // The note is visible only when a time range is set.
            El<TextBlock>("RangeNote").Visibility = limited ? Visibility.Visible : Visibility.Collapsed;

            // With a time range set, only the cache kinds are counted.
            var counted = limited ? kinds.Where(Kinds.IsCache).ToList() : kinds;
            // all sums every profile and fills the big number; chosen sums only ticked profiles
            // and fills the button and the "after" figure.
            long all = items.Sum(i => i.P.SizeOf(counted, range));
            long chosen = items.Where(i => i.IsChecked).Sum(i => i.P.SizeOf(counted, range));
            int ticked = items.Count(i => i.IsChecked);

            // Three-state result: every row ticked (and at least one row) gives true, none gives
            // false, and a mix gives null, the indeterminate look.
            El<CheckBox>("SelectAll").IsChecked =
                ticked == items.Count && items.Count > 0 ? true : ticked == 0 ? false : (bool?)null;

            El<TextBlock>("BigSize").Text = Format.Size(all);
            El<TextBlock>("BigLabel").Text = items.Count == 1
                ? "can be freed in your profile"
                : "can be freed in all " + items.Count + " profiles";

            var clean = El<Button>("CleanBtn");
            // With a range set, personal kinds are not counted, so ticked profiles with only
            // history chosen give chosen = 0 and the plain "Clean" label.
            clean.Content = ticked == 0 ? "Select profiles to clean"
                : chosen > 0 ? "Clean " + Format.Size(chosen) : "Clean";
            // Enabled only when at least one profile and at least one kind are ticked; Clean
            // checks both again.
            clean.IsEnabled = ticked > 0 && kinds.Count > 0;

            // Only personal kinds are listed here; the range text is added only when a limit is
            // set.
            var safe = kinds.Where(Kinds.IsPersonal).Select(Kinds.Label).ToList();
            El<TextBlock>("SafeLine").Text = safe.Count == 0
                ? "Passwords, logins and bookmarks stay safe"
                : "Also cleaning: " + string.Join(", ", safe).ToLowerInvariant()
                  + (limited ? " (" + RangeText() + ")" : "")
                  + (El<CheckBox>("TglBackup").IsChecked == true ? "  (backup first)" : "  (no backup!)");

            // Without a drive the drive panel keeps its last values and the method ends here.
            var drive = Drive();
            if (drive == null) return;

            El<TextBlock>("DriveTitle").Text = "Drive " + drive.Name.TrimEnd('\\');
            // extra is capped at the used space, so the three bar parts never add up to more than
            // the drive; with 500 GB total, 100 GB free and 30 GB chosen, extra is 30.
            long total = drive.TotalSize, free = drive.AvailableFreeSpace;
            // The part of the used space that cleaning would free.
            long extra = Math.Min(chosen, total - free);

            var cols = El<Grid>("DriveBar").ColumnDefinitions;
            // Star widths split the bar by ratio; in that example the columns get 370, 30 and 100,
            // and Max keeps the first from going below zero.
            cols[0].Width = new GridLength(Math.Max(0, total - free - extra), GridUnitType.Star);
            cols[1].Width = new GridLength(extra, GridUnitType.Star);
            cols[2].Width = new GridLength(free, GridUnitType.Star);

            El<TextBlock>("FreeNow").Text = "Free now: " + Format.Size(free);
            // The after figure simply adds chosen to free space now and is not capped at the drive
            // size.
            El<TextBlock>("AfterClean").Text = "After cleaning: " + Format.Size(free + chosen);
        }

        // --- Chrome ----------------------------------------------------------

        void UpdateChromeState()
        {
            // While the overlay is up the timer leaves the banner as it is.
            if (busy) return;
            bool open = Chrome.IsRunning();

            var pill = El<Border>("ChromePill");
            // Orange tones mean Chrome is open and green tones mean closed; the Close Chrome
            // button shows only when it is open.
            pill.Background = Brush(open ? "#FFEDD5" : "#DCFCE7");
            El<Ellipse>("ChromeDot").Fill = Brush(open ? "#EA580C" : "#16A34A");
            var text = El<TextBlock>("ChromeText");
            text.Text = open ? "Chrome is open" : "Chrome is closed";
            text.Foreground = Brush(open ? "#C2410C" : "#15803D");
            El<Button>("CloseChromeBtn").Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Asks once, then makes sure Chrome is really gone before running <paramref name="next"/>,
        /// because cleaning while Chrome is open would fight it.
        /// </summary>
        void WithChromeClosed(Action next)
        {
            // When Chrome is not running, next runs at once on the calling thread, with no dialog.
            if (!Chrome.IsRunning()) { next(); return; }

            if (!Dialog.Ask(Window, DialogKind.Warning, "Chrome is open",
                "Tidr cleans only while Chrome is closed, so nothing is in use." +
                "\n\nClose Chrome now? All its windows close at once. When you open Chrome again, it offers to restore your tabs.",
                "Close Chrome", "Not now"))
                return;

            SetBusy("Closing Chrome...");
            // Chrome.Close runs off the UI thread; its bool result decides whether next may run.
            Task.Run(() => Chrome.Close(8000))
                .ContinueWith(t =>
                {
                    // The continuation runs on the UI thread, so next and the dialogs here touch
                    // controls safely.
                    SetBusy(null);
                    UpdateChromeState();
                    // next runs only when Close finished without throwing and returned true; every
                    // other outcome shows the error dialog.
                    if (t.Exception == null && t.Result) next();
                    else Dialog.Tell(Window, DialogKind.Error, "Chrome could not be closed",
                        "Close it yourself and try again.");
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        // --- Cleaning --------------------------------------------------------

        void Clean()
        {
            // Does nothing when no kind or no profile is ticked, which matches the Clean button
            // being disabled.
            var kinds = SelectedKinds();
            var profiles = items.Where(i => i.IsChecked).Select(i => i.P).ToList();
            if (kinds.Count == 0 || profiles.Count == 0) return;

            bool backup = El<CheckBox>("TglBackup").IsChecked == true;
            // since is taken now, at click time, and passed along unchanged however long the
            // Chrome question takes.
            var since = Since();

            // Personal data always asks, whatever the range. The cache does not.
            var personal = kinds.Where(Kinds.IsPersonal).Select(Kinds.Label).ToList();
            if (personal.Count > 0)
            {
                string q = "You are about to delete: " + string.Join(", ", personal)
                    + (since != null ? " from the " + RangeText() : "")
                    + "\nin " + profiles.Count + (profiles.Count == 1 ? " profile." : " profiles.")
                    + (backup ? "\n\nA backup is saved first, so you can undo it."
                              : "\n\nBackup is OFF. This cannot be undone.");
                // With backup on, the question looks informational; with it off, it uses the
                // danger style, and Cancel ends the clean.
                if (!Dialog.Ask(Window, backup ? DialogKind.Info : DialogKind.Danger,
                    "Delete personal data?", q, "Clean now", "Cancel"))
                    return;
            }

            WithChromeClosed(() => CleanNow(profiles, kinds, backup, since));
        }

        /// <summary>
        /// Free space is read before the work starts so the result view can compare before and
        /// after; without a drive it is 0.
        /// </summary>
        void CleanNow(List<Profile> profiles, List<Kind> kinds, bool backup, DateTime? since)
        {
            var drive = Drive();
            long freeBefore = drive != null ? drive.AvailableFreeSpace : 0;

            SetBusy("Cleaning...");
            // Progress messages from Cleaner.Run come from the worker thread and are posted to the
            // UI thread before they reach BusyText.
            Task.Run(() => Cleaner.Run(userData, profiles, kinds, backup,
                    msg => Window.Dispatcher.BeginInvoke((Action)(() =>
                        El<TextBlock>("BusyText").Text = msg)), since))
                .ContinueWith(t =>
                {
                    SetBusy(null);
                    if (t.Exception != null)
                    {
                        // A faulted task wraps the thrown exception, so the inner exception's
                        // message is shown; a rescan then shows what is actually left.
                        Dialog.Tell(Window, DialogKind.Error, "Cleaning stopped", t.Exception.InnerException.Message);
                        Scan();
                        return;
                    }
                    var d = Drive();
                    // After a clean, free space is read again; without a drive it is estimated as
                    // before plus freed, and total becomes 0.
                    ShowResult(t.Result, freeBefore, d != null ? d.AvailableFreeSpace : freeBefore + t.Result.Freed,
                        d != null ? d.TotalSize : 0);
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Fills the result view from a result and drive figures, remembers the result for Details
        /// and Undo, and then switches to that view.
        /// </summary>
        void ShowResult(CleanResult r, long freeBefore, long freeAfter, long total)
        {
            last = r;
            // Any failed item changes the heading from "All clean!" to "Mostly clean".
            El<TextBlock>("ResTitle").Text = r.Failed > 0 ? "Mostly clean" : "All clean!";
            El<TextBlock>("ResFreed").Text = Format.Size(r.Freed) + " freed";

            var drive = Drive();
            El<TextBlock>("ResDrive").Text = drive != null ? "Drive " + drive.Name.TrimEnd('\\') : "Drive";
            El<TextBlock>("ResBefore").Text = "Before: " + Format.Size(freeBefore) + " free";
            El<TextBlock>("ResAfter").Text = "After: " + Format.Size(freeAfter) + " free";
            SetBar("BarBefore", freeBefore, total);
            SetBar("BarAfter", freeAfter, total);
            // The gain is clamped at zero, because free space can shrink meanwhile for reasons
            // outside this app.
            El<TextBlock>("ResPlus").Text = "+" + Format.Size(Math.Max(0, freeAfter - freeBefore));

            var rows = new List<SafetyRow>();
            // Each safety entry maps its state to a line: "safe" is green, "cleaned" is blue and
            // says a backup was saved when there is one, and any other value is orange.
            foreach (var kv in r.Safety)
            {
                if (kv.Value == "safe")
                    rows.Add(new SafetyRow { Text = kv.Key + " - safe", Color = Brush("#16A34A") });
                else if (kv.Value == "cleaned")
                    rows.Add(new SafetyRow { Text = kv.Key + " - cleaned" + (r.Backup != null ? " (backup saved)" : ""), Color = Brush("#2563EB") });
                else
                    rows.Add(new SafetyRow { Text = kv.Key + " - changed by Chrome or another app", Color = Brush("#EA580C") });
            }
            El<ItemsControl>("SafetyList").ItemsSource = rows;

            El<TextBlock>("ResSummary").Text = r.Profiles + (r.Profiles == 1 ? " profile" : " profiles")
                + " cleaned in " + Format.Duration(r.Took)
                + (r.Failed > 0 ? "  -  " + r.Failed + " locked items were skipped" : "");

            // The undo row shows only when this result has a backup path.
            El<StackPanel>("BackupRow").Visibility = r.Backup != null ? Visibility.Visible : Visibility.Collapsed;
            Show("ResultView");
        }

        // --- Views -----------------------------------------------------------

        void Show(string view)
        {
            // Exactly one of the three view grids is visible; a name not in this list hides all
            // three.
            foreach (var v in new[] { "MainView", "ResultView", "BackupsView" })
                El<Grid>(v).Visibility = v == view ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The first column is free space and the second is the rest of the drive; with free 100
        /// and total 500 the split is 100 to 400.
        /// </summary>
        void SetBar(string name, long free, long total)
        {
            var cols = El<Grid>(name).ColumnDefinitions;
            // Max(1, ...) keeps the free column from being zero; with total 0 the second column is
            // 0, so the bar shows as all free.
            cols[0].Width = new GridLength(Math.Max(1, free), GridUnitType.Star);
            cols[1].Width = new GridLength(Math.Max(0, total - free), GridUnitType.Star);
        }

        void ShowDetails()
        {
            if (last == null) return;
            // At most 40 lines are shown; with 55 details the text ends with "... and 15 more".
            string text = string.Join("\n", last.Details.Take(40));
            if (last.Details.Count > 40) text += "\n... and " + (last.Details.Count - 40) + " more";
            if (last.Backup != null) text += "\n\nBackup: " + last.Backup;
            Dialog.Tell(Window, DialogKind.Info, "Details", text);
        }

        void Undo()
        {
            // Undo is quietly ignored when there is no result, no backup, or the backup file no
            // longer exists.
            if (last == null || last.Backup == null || !File.Exists(last.Backup)) return;
            if (!Dialog.Ask(Window, DialogKind.Question, "Undo the cleaning?",
                "This puts back the history, cookies, passwords and autofill data from the backup." +
                "\n\nCache is not restored: Chrome rebuilds it by itself.", "Restore", "Cancel"))
                return;

            // The path is copied first so the restore uses this backup even if last changes before
            // Chrome has closed.
            var backup = last.Backup;
            WithChromeClosed(() =>
            {
                try
                {
                    // Restore runs on the UI thread inside the close callback; on success the undo
                    // row hides so it cannot be used twice.
                    int n = Cleaner.Restore(backup, userData);
                    El<StackPanel>("BackupRow").Visibility = Visibility.Collapsed;
                    Dialog.Tell(Window, DialogKind.Success, "Restored", "Restored " + n + " files. Everything is back as it was.");
                }
                catch (Exception ex)
                {
                    Dialog.Tell(Window, DialogKind.Error, "Could not restore", ex.Message + "\n\nThe backup is still here:\n" + backup);
                }
            });
        }

        // --- Profile row menu ------------------------------------------------

        void ShowProfileMenu(Button button, ProfileItem item)
        {
            // The row is remembered before the popup opens so the menu buttons know which profile
            // they act on.
            if (item == null) return;
            menuFor = item;
            var popup = El<Popup>("ProfileMenu");
            popup.PlacementTarget = button;
            popup.IsOpen = true;
        }

        void MenuAction(Action<ProfileItem> act)
        {
            // The popup closes first, and then the action runs on the remembered row if there is
            // one.
            El<Popup>("ProfileMenu").IsOpen = false;
            if (menuFor != null) act(menuFor);
        }

        void DeleteProfile(ProfileItem item)
        {
            var p = item.P;
            // With one profile or none listed, deletion is refused before any question is asked.
            if (items.Count <= 1)
            {
                Dialog.Tell(Window, DialogKind.Info, "This is your only profile",
                    "Tidr will not delete the only Chrome profile.");
                return;
            }
            // The email is added in brackets only when the profile has one.
            var who = p.Name + (string.IsNullOrEmpty(p.Email) ? "" : " (" + p.Email + ")");
            if (!Dialog.Ask(Window, DialogKind.Danger, "Delete \"" + p.Name + "\"?",
                who +
                "\n\nEverything in this profile goes from this PC: bookmarks, history, saved passwords, extensions and settings." +
                "\n\nThe folder is moved to the Recycle Bin, so you can still get it back from there until you empty it. " +
                "If Chrome sync was on, what is saved in your Google account stays there.",
                "Delete profile", "Cancel"))
                return;

            WithChromeClosed(() => DeleteProfileNow(p));
        }

        /// <summary>
        /// Removes the profile's folder, then reports the outcome and rescans in either case so the
        /// list matches the disk.
        /// </summary>
        void DeleteProfileNow(Profile p)
        {
            SetBusy("Deleting " + p.Name + "...");
            // A frame first, so the screen shows "Deleting" before the folder work.
            Window.Dispatcher.BeginInvoke((Action)(() =>
            {
                // The true argument is passed as is; any exception is caught, shown and followed
                // by a rescan.
                try { Chrome.DeleteProfile(userData, p, true); }
                catch (Exception ex)
                {
                    SetBusy(null);
                    Dialog.Tell(Window, DialogKind.Error, "Could not delete the profile", ex.Message);
                    Scan();
                    return;
                }
                SetBusy(null);
                Dialog.Tell(Window, DialogKind.Success, "Profile deleted",
                    "\"" + p.Name + "\" was deleted. Its folder is in the Recycle Bin; empty the Recycle Bin to free the space.");
                Scan();
            }), DispatcherPriority.Background);
        }

        // --- Backups ---------------------------------------------------------

        void ShowBackups()
        {
            // Each backup becomes a row titled with its day, full month name, year and 12-hour
            // time, with its items, profile count and size as the detail.
            var list = Cleaner.ListBackups().Select(b => new BackupItem
            {
                B = b,
                Title = b.When.ToString("d MMMM yyyy, h:mm tt"),
                Detail = (b.Items.Count > 0 ? string.Join(", ", b.Items) : "Personal data")
                       + "  ·  " + b.Profiles + (b.Profiles == 1 ? " profile" : " profiles")
                       + "  ·  " + Format.Size(b.Size)
            }).ToList();
            El<ItemsControl>("BackupList").ItemsSource = list;
            // The empty message shows only when no backup is listed.
            El<TextBlock>("NoBackups").Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            El<TextBlock>("BackupsInfo").Text =
                "Before Tidr cleans history, cookies, passwords or autofill, it saves a copy here, so a mistake can be undone. " +
                "The newest " + Cleaner.KeepBackups + " are kept and older ones are removed by themselves. " +
                "They stay on this PC only, and passwords and cookies stay in Chrome's own encrypted form." +
                "\nFolder: " + Cleaner.BackupDir;
            Show("BackupsView");
        }

        void RestoreBackup(BackupItem it)
        {
            // Does nothing for a missing row or when the backup file is gone.
            if (it == null || !File.Exists(it.B.Path)) return;
            // The question names the saved items, or "the saved files" when the backup lists none.
            string what = it.B.Items.Count > 0 ? string.Join(", ", it.B.Items).ToLowerInvariant() : "the saved files";
            if (!Dialog.Ask(Window, DialogKind.Question, "Restore this backup?",
                "From " + it.Title + ". This puts back: " + what + ".\n\n" +
                "Anything newer in those (for example history from after that time) is replaced.",
                "Restore", "Cancel"))
                return;

            WithChromeClosed(() =>
            {
                try
                {
                    // The restore replaces newer data in those files with the backup's copy, as
                    // the question warned.
                    int n = Cleaner.Restore(it.B.Path, userData);
                    Dialog.Tell(Window, DialogKind.Success, "Restored",
                        "Restored " + n + " files. They are back as they were on " + it.Title + ".");
                }
                catch (Exception ex)
                {
                    Dialog.Tell(Window, DialogKind.Error, "Could not restore", ex.Message + "\n\nThe backup is still here:\n" + it.B.Path);
                }
            });
        }

        // --- Busy overlay ----------------------------------------------------

        void SetBusy(string text)
        {
            // Any non-null text shows the overlay with that text and sets busy; null hides it and
            // clears busy.
            busy = text != null;
            El<Grid>("Busy").Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            if (busy) El<TextBlock>("BusyText").Text = text;
        }

        // --- Screenshots -----------------------------------------------------

        RenderTargetBitmap Canvas(double w, double h)
        {
            // The scale is at least 1, and the DPI grows with it, so each logical unit becomes s
            // pixels; w 400.3 at scale 2 gives 801 pixels at 192 DPI.
            int s = Math.Max(1, opts.Scale);
            return new RenderTargetBitmap((int)Math.Ceiling(w * s), (int)Math.Ceiling(h * s),
                96 * s, 96 * s, PixelFormats.Pbgra32);
        }

        void TakeScreenshot()
        {
            // The result screenshot fills the result view with fixed sample figures and marks
            // every safety item "safe".
            if (opts.ScreenshotResult)
            {
                var r = new CleanResult { Freed = 24051816857, Profiles = 36, Took = TimeSpan.FromSeconds(41), Backup = "sample.zip" };
                foreach (var s in Safety.Items) r.Safety.Add(new KeyValuePair<string, string>(s, "safe"));
                ShowResult(r, 129922760704, 153974577561, 322122547200);
            }
            // ShowBackups is called here only so the backups view is the one captured by the
            // full-window shot at the end.
            if (opts.ScreenshotBackups) ShowBackups();

            if (opts.ScreenshotDialog != null)
            {
                Window dlg;
                if (opts.ScreenshotDialog == "danger")
                    dlg = Dialog.Build(null, DialogKind.Danger, "Delete \"Work\"?",
                        "Work (work@example.com)\n\nEverything in this profile goes from this PC: bookmarks, history, saved passwords, extensions and settings." +
                        "\n\nThe folder is moved to the Recycle Bin, so you can still get it back from there until you empty it. " +
                        "If Chrome sync was on, what is saved in your Google account stays there.",
                        "Delete profile", "Cancel");
                else if (opts.ScreenshotDialog == "success")
                    dlg = Dialog.Build(null, DialogKind.Success, "Profile deleted",
                        "\"Work\" was deleted. Its folder is in the Recycle Bin; empty the Recycle Bin to free the space.", "OK", null);
                else
                    dlg = Dialog.Build(null, DialogKind.Warning, "Chrome is open",
                        "Tidr cleans only while Chrome is closed, so nothing is in use.\n\nClose Chrome now? Your tabs come back when you open it again.",
                        "Close Chrome", "Not now");

                dlg.WindowStartupLocation = WindowStartupLocation.Manual;
                // Placing the dialog far off screen lets it lay out and render for capture without
                // showing up in view.
                dlg.Left = -30000;
                dlg.Show();

                // The capture waits for ApplicationIdle, by which time the dialog's ActualWidth
                // and ActualHeight are set.
                Window.Dispatcher.BeginInvoke((Action)(() =>
                {
                    double w = dlg.ActualWidth, h = dlg.ActualHeight;
                    var shot = Canvas(w, h);
                    shot.Render(dlg);
                    // The dialog image is framed with a 10-unit margin on each side, drawn over
                    // the window's background.
                    double pad = w + 20, padH = h + 20;
                    var outer = Canvas(pad, padH);
                    var frame = new DrawingVisual();
                    using (var dc = frame.RenderOpen())
                    {
                        dc.DrawRectangle(Window.Background, null, new Rect(0, 0, pad, padH));
                        dc.DrawImage(shot, new Rect(10, 10, w, h));
                    }
                    outer.Render(frame);

                    var png = new PngBitmapEncoder();
                    png.Frames.Add(BitmapFrame.Create(outer));
                    using (var fs = File.Create(opts.Screenshot)) png.Save(fs);
                    dlg.Close();
                    // Writing the PNG ends the run: the app shuts down after each screenshot.
                    System.Windows.Application.Current.Shutdown();
                }), DispatcherPriority.ApplicationIdle);
                return;
            }

            // The menu shot needs at least one row, since the popup is opened for the first
            // profile.
            if (opts.ScreenshotMenu && items.Count > 0)
            {
                var menu = El<Popup>("ProfileMenu");
                menuFor = items[0];
                menu.PlacementTarget = El<ItemsControl>("ProfileList");
                // No animation, and the popup stays open, so the capture is not taken mid-fade or
                // after it closes.
                menu.PopupAnimation = PopupAnimation.None;
                menu.StaysOpen = true;
                menu.IsOpen = true;

                Window.Dispatcher.BeginInvoke((Action)(() =>
                {
                    // The popup is its own window, so render its root onto a plain background.
                    var root = (FrameworkElement)PresentationSource.FromVisual(menu.Child).RootVisual;
                    // A 20-unit margin on each side; this capture uses 96 DPI and ignores the
                    // scale option.
                    int pw = (int)root.ActualWidth + 40, ph = (int)root.ActualHeight + 40;

                    var outer = new RenderTargetBitmap(pw, ph, 96, 96, PixelFormats.Pbgra32);
                    var frame = new DrawingVisual();
                    using (var dc = frame.RenderOpen())
                        dc.DrawRectangle(Window.Background, null, new Rect(0, 0, pw, ph));
                    // The same bitmap is rendered into twice: the background first, then the menu
                    // image at a 20-unit offset.
                    outer.Render(frame);

                    var menuShot = new RenderTargetBitmap((int)root.ActualWidth, (int)root.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                    menuShot.Render(root);
                    var whole = new DrawingVisual();
                    using (var dc = whole.RenderOpen())
                        dc.DrawImage(menuShot, new Rect(20, 20, root.ActualWidth, root.ActualHeight));
                    outer.Render(whole);

                    var png = new PngBitmapEncoder();
                    png.Frames.Add(BitmapFrame.Create(outer));
                    using (var fs = File.Create(opts.Screenshot)) png.Save(fs);
                    System.Windows.Application.Current.Shutdown();
                }), DispatcherPriority.ApplicationIdle);
                return;
            }

            // A range from the options is applied before capture, so the range note and the
            // numbers appear in the shot.
            if (opts.Range >= 0) El<ComboBox>("RangeBox").SelectedIndex = opts.Range;

            Window.Dispatcher.BeginInvoke((Action)(() =>
            {
                var root = (FrameworkElement)Window.Content;
                var bmp = Canvas(root.ActualWidth, root.ActualHeight);
                var outer = new DrawingVisual();
                using (var dc = outer.RenderOpen())
                    dc.DrawRectangle(Window.Background, null, new Rect(0, 0, root.ActualWidth, root.ActualHeight));
                // The background is painted first so transparent parts of the content do not come
                // out see-through in the PNG.
                bmp.Render(outer);
                bmp.Render(root);
                var png = new PngBitmapEncoder();
                png.Frames.Add(BitmapFrame.Create(bmp));
                using (var fs = File.Create(opts.Screenshot)) png.Save(fs);
                System.Windows.Application.Current.Shutdown();
            }), DispatcherPriority.ApplicationIdle);
        }

        // --- Helpers ---------------------------------------------------------

        static SolidColorBrush Brush(string hex)
        {
            // Parses a "#RRGGBB" string through ColorConverter and returns a new brush on each
            // call.
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }
    }
}
