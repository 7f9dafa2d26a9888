using System;
using System.Collections.Generic;
using System.IO;

namespace Tidr {
  /// <summary>The personal items that are watched, and a snapshot of the files behind them.</summary>
  public static class Safety {
    /// <summary>The protected items, by the words Chrome uses for them on its own clear-data screen.</summary>
    public static readonly string[] Items = { "Saved passwords", "Logins and cookies", "Bookmarks", "History" };

    // The files that make up each protected item, relative to the profile folder.
    private static string[] FilesOf(string item) {
      switch (item) {
        // Only the main databases are snapshotted, not their journal files.
        case "Saved passwords":     return new[] { "Login Data", "Login Data For Account" };
        case "Logins and cookies":  return new[] { @"Network/Cookies" };
        case "Bookmarks":           return new[] { "Bookmarks" };
        case "History":             return new[] { "History" };
      }
      return new string[0];
    }

    public static Kind? KindOf(string item) {
      switch (item) {
        case "Saved passwords":    return Kind.Passwords;
        case "Logins and cookies": return Kind.Cookies;
        case "History":            return Kind.History;
      }
      // Bookmarks are watched but have no Kind, so they can never be cleared through one.
      return null;  // Bookmarks have no Kind
    }

    /// <summary>Size and modification time of every protected file, keyed by item, profile and file.</summary>
    public static Dictionary<string, string> Snapshot(IEnumerable<Profile> profiles) {
      var snap = new Dictionary<string, string>();
      foreach (Profile p in profiles)
        foreach (string item in Items)
          foreach (string rel in FilesOf(item)) {
            // FileInfo does not throw for a missing file; Exists is simply false.
            FileInfo fi = new FileInfo(Path.Combine(p.FullPath, rel));
            // Example: key "History|Default|History" maps to "length:ticks", or to "-" when the
            // file is missing. Any change to size or write time makes two snapshots differ.
            snap[item + "|" + p.Dir + "|" + rel] = fi.Exists
              ? fi.Length + ":" + fi.LastWriteTimeUtc.Ticks : "-";
          }
      return snap;
    }
  }

  public class CleanResult {
    public long Freed;
    public int Failed;
    public int Profiles;
    public TimeSpan Took;
    public string Backup;
    public readonly List<KeyValuePair<string, string>> Safety = new List<KeyValuePair<string, string>>();
    public readonly List<string> Details = new List<string>();
  }

  public class BackupInfo {
    public string Path;
    public DateTime When;
    public long Size;
    public int Profiles;
    public readonly List<string> Items = new List<string>();
  }
}
