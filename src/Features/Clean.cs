/*
 * Deletes chosen kinds of data from every given profile folder, can first zip the files of the
 * selected kinds that Kinds.IsPersonal accepts, then checks that data it was not asked to clean is
 * unchanged. Cleaned data is also recorded per profile. Backup, ListBackups and Restore share
 * BackupDir and the marker entry: the marker tells ListBackups which zips belong here, and Restore
 * skips it. Format turns byte counts and durations into short display text. Dialog builds a
 * borderless, styled WPF window entirely in code, and Ask and Tell show it modally. The remaining
 * classes are row objects for data binding.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Tidr {

public static class Cleaner {
  /// <summary>
  /// With since set, personal kinds go through Sqlite.ClearSince and other kinds only lose cache
  /// entries written in the window. Without it, Autofill is cleared inside the "Web Data" file
  /// rather than deleted, and every other kind's paths are deleted outright. Locked or failing
  /// items are counted through the ref counter. Deletion does not stop on them. progress is called
  /// synchronously on the calling thread.
  /// </summary>
  public static CleanResult Run(string userData, List<Profile> profiles, ICollection<Kind> kinds, bool backup,
      Action<string> progress, DateTime? since = null) {
    var result = new CleanResult();
    // The stopwatch spans backup, cleaning and verification, so Took includes all three.
    var sw = Stopwatch.StartNew();
    // This snapshot must come before the backup and any deletion, because the safety check
    // compares everything against it.
    var before = Safety.Snapshot(profiles);
    // Only these kinds are zipped; when none are selected no backup is written and result.Backup
    // stays at its default.
    var targeted = kinds.Where(Kinds.IsPersonal).ToList();

    if (backup && targeted.Count > 0) {
      progress("Saving a backup...");
      result.Backup = Backup(userData, profiles, targeted);
    }

    int n = 0;
    foreach (var p in profiles) {
      n++;
      // For the second of three profiles named Work this reads "Cleaning Work  (2 of 3)".
      progress("Cleaning " + p.Name + "  (" + n + " of " + profiles.Count + ")");
      long freed = 0;
      int fail = 0;
      foreach (var k in kinds) {
        // The since checks come first, so with a window set Autofill never reaches ClearAutofill.
        if (since.HasValue && Kinds.IsPersonal(k)) {
          freed += Sqlite.ClearSince(k, p.FullPath, since.Value, ref fail);
        } else if (since.HasValue) {
          // Recent activity: only cached files written in the chosen window.
          foreach (var rel in Kinds.Paths(k))
            freed += Files.DeleteCacheEntriesSince(Path.Combine(p.FullPath, rel), since.Value, ref fail);
        } else if (k == Kind.Autofill) freed += Sqlite.ClearAutofill(Path.Combine(p.FullPath, "Web Data"), ref fail);
        else foreach (var rel in Kinds.Paths(k)) freed += Files.Delete(Path.Combine(p.FullPath, rel), ref fail);
      }
      result.Freed += freed;
      result.Failed += fail;
      // For example "Work:  120 MB  (3 locked items skipped)"; the suffix appears only when fail
      // is above zero.
      result.Details.Add(p.Name + ":  " + Format.Size(freed) + (fail > 0 ? "  (" + fail + " locked items skipped)" : ""));
    }
    result.Profiles = profiles.Count;

    // Verify that protected data survived, file by file.
    var after = Safety.Snapshot(profiles);
    // A Safety item whose kind was selected is reported "cleaned" without comparison. Otherwise
    // every before-entry keyed item + "|" must still exist with the same value. An item with no
    // such entries counts as "safe", because All is true on an empty set. Entries that appear only
    // afterwards are not checked.
    foreach (var item in Safety.Items) {
      var kind = Safety.KindOf(item);
      if (kind.HasValue && kinds.Contains(kind.Value)) result.Safety.Add(new KeyValuePair<string, string>(item, "cleaned"));
      else {
        bool same = before.Where(e => e.Key.StartsWith(item + "|")).All(e => after.ContainsKey(e.Key) && after[e.Key] == e.Value);
        result.Safety.Add(new KeyValuePair<string, string>(item, same ? "safe" : "changed"));
      }
    }

    result.Took = sw.Elapsed;
    return result;
  }

  // ---- Backup ----

  public static string BackupDir = Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Tidr", "Backups");
  /// <summary>
  /// After each backup, zips beyond this many newest names are deleted.
  /// </summary>
  public const int KeepBackups = 5;
  const string Marker = "tidr-backup.txt";

  /// <summary>
  /// The stamp format sorts by name in time order, which the pruning below and ListBackups rely on.
  /// A second backup in the same second becomes stamp-2.zip, then stamp-3.zip.
  /// </summary>
  static string Backup(string userData, List<Profile> profiles, List<Kind> kinds) {
    Directory.CreateDirectory(BackupDir);
    string stamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
    string dest = Path.Combine(BackupDir, stamp + ".zip");
    int i = 2;
    while (File.Exists(dest)) dest = Path.Combine(BackupDir, stamp + "-" + (i++) + ".zip");

    // The finally block closes the archive even when adding a file throws. The exception then
    // propagates out of Run, and the partly written zip stays on disk.
    var zip = ZipFile.Open(dest, ZipArchiveMode.Create);
    try {
      // The marker entry holds the userData path on one line and is written first.
      using (var w = new StreamWriter(zip.CreateEntry(Marker).Open())) w.WriteLine(userData);
      foreach (var p in profiles)
        foreach (var k in kinds)
          foreach (var rel in Kinds.Paths(k)) {
            string file = Path.Combine(p.FullPath, rel);
            // Entry names are the profile's Dir, a slash, then the relative path with forward
            // slashes: Dir P1 and path Sub\File give "P1/Sub/File". Restore and ListBackups read
            // the first segment as the profile folder. Files that do not exist are skipped
            // silently.
            if (File.Exists(file)) zip.CreateEntryFromFile(file, p.Dir + "/" + rel.Replace('\\', '/'));
          }
    } finally { zip.Dispose(); }

    // Every .zip in the folder counts here, with or without the marker. Deletion failures are
    // ignored, so a locked zip just survives until a later run.
    foreach (var f in new DirectoryInfo(BackupDir).GetFiles("*.zip").OrderByDescending(f => f.Name).Skip(KeepBackups))
      try { f.Delete(); } catch {}
    return dest;
  }

  /// <summary>
  /// Returns archives newest first by name. Zips without the marker, or that cannot be opened or
  /// read, are left out. Profiles counts distinct first path segments. Items gets the label of each
  /// personal kind that has any path matching the end of an entry name, ignoring case.
  /// </summary>
  public static List<BackupInfo> ListBackups() {
    var list = new List<BackupInfo>();
    if (!Directory.Exists(BackupDir)) return list;
    foreach (var f in new DirectoryInfo(BackupDir).GetFiles("*.zip").OrderByDescending(f => f.Name)) {
      var info = new BackupInfo { Path = f.FullName, When = f.LastWriteTime, Size = f.Length };
      try {
        using (var zip = ZipFile.OpenRead(f.FullName)) {
          // continue here still disposes the archive through the using block and skips adding the
          // entry.
          if (zip.GetEntry(Marker) == null) continue; // not one of ours
          var names = zip.Entries.Where(e => e.FullName != Marker).Select(e => e.FullName).ToList();
          info.Profiles = names.Select(n => n.Split('/')[0]).Distinct().Count();
          foreach (var k in Kinds.All.Where(Kinds.IsPersonal)) {
            // The leading slash makes matches whole names, so a path "History" does not match an
            // entry "P1/XHistory".
            var rels = Kinds.Paths(k).Select(r => "/" + r.Replace('\\', '/'));
            if (names.Any(n => rels.Any(r => n.EndsWith(r, StringComparison.OrdinalIgnoreCase)))) info.Items.Add(Kinds.Label(k));
          }
        }
      } catch { continue; } // damaged, incomplete or in use: leave it out
      list.Add(info);
    }
    return list;
  }

  /// <summary>
  /// Returns how many files were extracted. An exception while extracting propagates, and files
  /// already written stay restored.
  /// </summary>
  public static int Restore(string zip, string userData) {
    int n = 0;
    // Exactly one trailing separator is forced so the prefix check below rejects siblings. With
    // "C:\U" the root becomes "C:\U\", and "C:\U2\x" fails StartsWith.
    string root = Path.GetFullPath(userData).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
    using (var arc = ZipFile.OpenRead(zip)) {
      // Case-insensitive set of entry names, used to tell whether the archive carries its own side
      // file for a restored file.
      var names = new HashSet<string>(arc.Entries.Select(e => e.FullName), StringComparer.OrdinalIgnoreCase);
      foreach (var e in arc.Entries) {
        if (e.FullName == Marker || e.FullName.EndsWith("/")) continue;
        // GetFullPath resolves ".." segments, so an entry like "../x" lands outside root and fails
        // the check below.
        string dest = Path.GetFullPath(Path.Combine(root, e.FullName.Replace('/', Path.DirectorySeparatorChar)));
        if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;           // path-traversal guard
        // The first segment must already be a folder under root; no new profile folders are
        // created.
        if (!Directory.Exists(root + e.FullName.Split('/')[0])) continue;                    // only restore around existing profiles
        // Existing SQLite journal, WAL and shared-memory files next to the target are removed
        // unless the archive has its own. This keeps a leftover log from being read alongside the
        // restored database.
        foreach (var sfx in new[] { "-journal", "-wal", "-shm" })
          if (!names.Contains(e.FullName + sfx) && File.Exists(dest + sfx)) File.Delete(dest + sfx);
        Directory.CreateDirectory(Path.GetDirectoryName(dest));
        // Overwrites any existing file at dest.
        e.ExtractToFile(dest, true);
        n++;
      }
    }
    return n;
  }
}

public static class Format {
  /// <summary>
  /// Uses 1024-based units. 12 GiB gives "12 GB" and 5 GiB gives "5.0 GB". About 1.8 MiB (1,887,437
  /// bytes) gives "2 MB". 500,000 bytes gives "&lt; 1 MB", and zero or negative gives "0 MB".
  /// </summary>
  public static string Size(long b) {
    double gb = b / (1024.0 * 1024 * 1024);
    if (gb >= 10) return gb.ToString("0") + " GB";
    if (gb >= 1) return gb.ToString("0.0") + " GB";
    double mb = b / (1024.0 * 1024);
    if (mb >= 1) return mb.ToString("0") + " MB";
    return b > 0 ? "< 1 MB" : "0 MB";
  }
  public static string Duration(TimeSpan t) {
    // 0.2 s shows "1 seconds" because of the floor of one. 59.6 s rounds to "60 seconds". 125.7 s
    // gives "2 min 5 s", because Seconds is only the seconds component.
    if (t.TotalSeconds < 60) return Math.Max(1, (int)Math.Round(t.TotalSeconds)) + " seconds";
    return (int)t.TotalMinutes + " min " + t.Seconds + " s";
  }
}

public static class Dialog {
  /// <summary>
  /// True only when the yes button set DialogResult; Esc on the cancel button gives false.
  /// </summary>
  public static bool Ask(Window owner, DialogKind kind, string title, string message, string yes, string no) {
    return Build(owner, kind, title, message, yes, no).ShowDialog() == true;
  }
  /// <summary>
  /// The single OK button is also the cancel button, so Esc closes it.
  /// </summary>
  public static void Tell(Window owner, DialogKind kind, string title, string message) {
    Build(owner, kind, title, message, "OK", null).ShowDialog();
  }

  /// <summary>
  /// Unlisted kinds keep the blue accent and "?" glyph. Warning looks like Danger, but only Danger
  /// turns the main button red and moves the default to the no button. The window is returned
  /// unshown.
  /// </summary>
  public static Window Build(Window owner, DialogKind kind, string title, string message, string yes, string no) {
    string accent = "#2563EB", tint = "#DBEAFE", icon = "?";
    switch (kind) {
      case DialogKind.Warning:
      case DialogKind.Danger: accent = "#DC2626"; tint = "#FEE2E2"; icon = "!"; break;
      case DialogKind.Error: accent = "#DC2626"; tint = "#FEE2E2"; icon = "×"; break;
      case DialogKind.Success: accent = "#16A34A"; tint = "#DCFCE7"; icon = "✓"; break;
      case DialogKind.Info: icon = "i"; break;
    }
    bool dangerous = kind == DialogKind.Danger;

    var w = new Window {
      WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = System.Windows.Media.Brushes.Transparent,
      ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, SizeToContent = SizeToContent.Height, Width = 520,
      Title = title, FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable Text, Segoe UI"),
      Foreground = Brush("#111827"), UseLayoutRounding = true,
    };
    // The dialog is tied to the owner only when the owner is visible. Otherwise it is centred on
    // the screen.
    if (owner != null && owner.IsVisible) { w.Owner = owner; w.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
    else w.WindowStartupLocation = WindowStartupLocation.CenterScreen;

    // The 18-unit margin leaves room inside the transparent window for the shadow layers' negative
    // margins. Children added later draw on top, so the card covers the shadows.
    var root = new System.Windows.Controls.Grid { Margin = new Thickness(18) };
    // Soft stacked shadows under the card, standing in for a drop shadow.
    root.Children.Add(new System.Windows.Controls.Border { CornerRadius = new CornerRadius(20),
      Background = Brush("#07000000"), Margin = new Thickness(-6, -2, -6, -12) });
    root.Children.Add(new System.Windows.Controls.Border { CornerRadius = new CornerRadius(18),
      Background = Brush("#09000000"), Margin = new Thickness(-3, -1, -3, -7) });
    root.Children.Add(new System.Windows.Controls.Border { CornerRadius = new CornerRadius(17),
      Background = Brush("#0D000000"), Margin = new Thickness(-1, 0, -1, -3) });
    var card = new System.Windows.Controls.Border { CornerRadius = new CornerRadius(16), Background = System.Windows.Media.Brushes.White,
      BorderBrush = Brush("#E5E7EB"), BorderThickness = new Thickness(1) };
    root.Children.Add(card);
    // DragMove lets the borderless window be moved; it throws when the left button is no longer
    // pressed, which is swallowed.
    card.MouseLeftButtonDown += (s, e) => { try { w.DragMove(); } catch {} };

    var dock = new System.Windows.Controls.DockPanel();
    card.Child = dock;

    // Radius 15 sits inside the card's 16 minus its 1-unit border.
    var bar = new System.Windows.Controls.Border { Height = 6, Background = Brush(accent),
      CornerRadius = new CornerRadius(15, 15, 0, 0) };
    System.Windows.Controls.DockPanel.SetDock(bar, System.Windows.Controls.Dock.Top);
    dock.Children.Add(bar);

    // Footer with the action buttons, docked at the bottom.
    var foot = new System.Windows.Controls.Border { Background = Brush("#F9FAFB"), CornerRadius = new CornerRadius(0, 0, 15, 15),
      BorderBrush = Brush("#F1F2F4"), BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(24, 14, 24, 14) };
    System.Windows.Controls.DockPanel.SetDock(foot, System.Windows.Controls.Dock.Bottom);
    // The footer must be added before body: DockPanel gives its last child the remaining space.
    dock.Children.Add(foot);
    var actions = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
    foot.Child = actions;

    var body = new System.Windows.Controls.Grid { Margin = new Thickness(28, 24, 28, 22) };
    body.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
    body.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
    dock.Children.Add(body);

    // Badge: a tinted circle with the glyph, sitting beside the title.
    var badge = new System.Windows.Controls.Grid { Width = 52, Height = 52, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 0, 20, 0) };
    badge.Children.Add(new System.Windows.Shapes.Ellipse { Fill = Brush(tint) });
    badge.Children.Add(new System.Windows.Controls.TextBlock { Text = icon, FontSize = 28, FontWeight = FontWeights.Bold,
      Foreground = Brush(accent), FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
      HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
      Margin = new Thickness(0, -3, 0, 0) });
    body.Children.Add(badge);

    var text = new System.Windows.Controls.StackPanel { VerticalAlignment = VerticalAlignment.Center };
    System.Windows.Controls.Grid.SetColumn(text, 1);
    body.Children.Add(text);
    text.Children.Add(new System.Windows.Controls.TextBlock { Text = title, FontSize = 21, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
      FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable Display, Segoe UI") });
    var msg = new System.Windows.Controls.TextBlock { Text = message, FontSize = 15.5, Foreground = Brush("#4B5563"),
      TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), LineHeight = 22 };
    // Messages taller than 360 units scroll instead of growing the window.
    text.Children.Add(new ScrollViewer { Content = msg, MaxHeight = 360, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

    System.Windows.Controls.Button noBtn = null;
    if (no != null) {
      noBtn = MakeButton(no, "#FFFFFF", "#D1D5DB", "#F3F4F6", "#374151");
      noBtn.IsCancel = true;
      noBtn.Click += (s, e) => { w.DialogResult = false; };
      actions.Children.Add(noBtn);
    }
    var yesBtn = dangerous ? MakeButton(yes, "#DC2626", "#DC2626", "#B91C1C", "#FFFFFF")
                           : MakeButton(yes, "#2563EB", "#2563EB", "#1D4ED8", "#FFFFFF");
    // The gap is added only when a no button sits to the left.
    yesBtn.Margin = new Thickness(no != null ? 12 : 0, 0, 0, 0);
    yesBtn.Click += (s, e) => { w.DialogResult = true; };
    if (noBtn == null) yesBtn.IsCancel = true;                     // info dialog: Esc closes
    actions.Children.Add(yesBtn);
    // Enter triggers the default button, so on Danger dialogs it picks the no button.
    var first = dangerous && noBtn != null ? noBtn : yesBtn;       // dangerous: default to the safe button
    first.IsDefault = true;
    // Focus is set on Loaded because elements cannot take focus before the window is loaded.
    w.Loaded += (s, e) => { first.Focus(); };

    w.Content = root;
    return w;
  }

  /// <summary>
  /// The placeholders are replaced in sequence across the whole string. They must not occur
  /// anywhere else in the markup or inside earlier substituted colours. The case-sensitive Replace
  /// leaves x:Name 'Bg' untouched.
  /// </summary>
  static System.Windows.Controls.Button MakeButton(string text, string bg, string border, string hover, string fg) {
    const string xaml = @"<Button xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
      Cursor='Hand' FontSize='16' FontWeight='SemiBold' MinWidth='130' Height='44' Padding='22,0' Foreground='FG'>
      <Button.FocusVisualStyle><x:Null/></Button.FocusVisualStyle>
      <Button.Template><ControlTemplate TargetType='Button'>
        <Border x:Name='Bg' CornerRadius='10' Background='BG' BorderBrush='BD' BorderThickness='1.5' Padding='{TemplateBinding Padding}'>
          <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border>
        <ControlTemplate.Triggers>
          <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Bg' Property='Background' Value='HOV'/></Trigger>
          <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='Bg' Property='BorderBrush' Value='#93C5FD'/></Trigger>
        </ControlTemplate.Triggers></ControlTemplate></Button.Template></Button>";
    var b = (System.Windows.Controls.Button)System.Windows.Markup.XamlReader.Parse(xaml.Replace("FG", fg).Replace("BG", bg).Replace("BD", border).Replace("HOV", hover));
    b.Content = text;
    return b;
  }

  /// <summary>
  /// Accepts #RRGGBB or #AARRGGBB. The eight-digit form is how the shadow layers get
  /// near-transparent black.
  /// </summary>
  static System.Windows.Media.SolidColorBrush Brush(string hex) {
    return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
  }
}

// One row per profile in the list.
public class ProfileItem : System.ComponentModel.INotifyPropertyChanged {
  public readonly Profile P;
  public Action Changed;

  /// <summary>
  /// OnLoad reads the whole image at EndInit so the file is not held open. Freeze makes the brush
  /// usable across threads. Any failure, such as a bad path or an unreadable image, falls back to
  /// the solid colour below.
  /// </summary>
  public ProfileItem(Profile p) {
    P = p;
    if (p.Picture != null) {
      try {
        var img = new System.Windows.Media.Imaging.BitmapImage();
        img.BeginInit(); img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        img.UriSource = new Uri(p.Picture); img.DecodePixelWidth = 96; img.EndInit(); img.Freeze();
        AvatarFill = new System.Windows.Media.ImageBrush(img) { Stretch = System.Windows.Media.Stretch.UniformToFill };
        LetterVisibility = System.Windows.Visibility.Collapsed;
      } catch { }
    }
    if (AvatarFill == null) {
      int c = p.Color;
      // The colour int is read as 0xRRGGBB, and the byte casts keep the low eight bits. 0x3366CC
      // gives red 0x33, green 0x66 and blue 0xCC, with alpha forced to 255.
      AvatarFill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, (byte)(c >> 16), (byte)(c >> 8), (byte)c));
      LetterVisibility = System.Windows.Visibility.Visible;
    }
  }

  bool isChecked;
  /// <summary>
  /// Setting the current value does nothing, with no event and no Changed call. On a real change,
  /// PropertyChanged fires before Changed.
  /// </summary>
  public bool IsChecked { get { return isChecked; } set { if (isChecked == value) return; isChecked = value; Raise("IsChecked"); if (Changed != null) Changed(); } }
  public string Name { get { return P.Name; } }
  public string Email { get { return P.Email ?? ""; } }
  public System.Windows.Visibility EmailVisibility { get { return string.IsNullOrEmpty(P.Email) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible; } }
  /// <summary>
  /// A null or empty name shows "?".
  /// </summary>
  public string Initial { get { return string.IsNullOrEmpty(P.Name) ? "?" : P.Name.Substring(0, 1).ToUpperInvariant(); } }
  public System.Windows.Media.Brush AvatarFill { get; private set; }
  public System.Windows.Visibility LetterVisibility { get; private set; }

  string sizeText = "";
  /// <summary>
  /// Raises the change on every set, even when the text is unchanged.
  /// </summary>
  public string SizeText { get { return sizeText; } set { sizeText = value; Raise("SizeText"); } }

  public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
  void Raise(string name) { if (PropertyChanged != null) PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(name)); }
}

// A data-safety check line, bound to its row.
public class SafetyRow {
  public string Text { get; set; }
  public System.Windows.Media.Brush Color { get; set; }
}

// A saved snapshot, bound to its row.
public class BackupItem {
  /// <summary>
  /// Keeps the BackupInfo the row was built from, so a selected row leads back to its archive Path.
  /// </summary>
  public BackupInfo B;
  public string Title { get; set; }
  public string Detail { get; set; }
}
}
