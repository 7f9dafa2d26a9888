using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.VisualBasic.FileIO;

namespace Tidr {
  public static class Files {
    // Names Chrome gives its cache entries: f_ files, and 16 hex digits followed by _0, _1 or _s.
    private static readonly Regex CacheEntry = new Regex(@"^(f_[0-9a-f]+|[0-9a-f]{16}_[01s])$");

    public static bool IsCacheEntry(string name) { return CacheEntry.IsMatch(name); }

    /// <summary>Visit every file under a path. A directory that vanishes, loses permission or is a
    /// reparse point is skipped rather than aborting the measure.</summary>
    public static void Walk(string path, Action<FileInfo> visit) {
      try {
        // The path may name a single file instead of a folder.
        if (File.Exists(path)) { visit(new FileInfo(path)); return; }
        if (!Directory.Exists(path)) return;
        var d = new DirectoryInfo(path);
        // An error in one visit skips only that file.
        foreach (FileInfo f in d.EnumerateFiles()) { try { visit(f); } catch {} }
        foreach (DirectoryInfo sub in d.EnumerateDirectories())
          if ((sub.Attributes & FileAttributes.ReparsePoint) == 0) Walk(sub.FullName, visit);
      } catch {}
    }

    /// <summary>Delete the cache entries written on or after a point, and nothing else. Confined to names
    /// Chrome uses for its own entries: anything else in the tree is never touched, however new it is.</summary>
    public static long DeleteCacheEntriesSince(string path, DateTime sinceUtc, ref int failed) {
      // Candidates are collected first, so nothing is deleted while the tree is still being
      // enumerated.
      var doomed = new List<FileInfo>();
      // The bound is inclusive: a file written exactly at sinceUtc is deleted.
      Walk(path, f => { if (IsCacheEntry(f.Name) && f.LastWriteTimeUtc >= sinceUtc) doomed.Add(f); });
      long freed = 0;
      foreach (FileInfo f in doomed) freed += Delete(f.FullName, ref failed);
      return freed;
    }

    // ---- Size ---------------------------------------------------------------------------------

    public static long Size(string path) {
      try {
        if (File.Exists(path)) return new FileInfo(path).Length;
        if (!Directory.Exists(path)) return 0;
        long total = 0;
        var d = new DirectoryInfo(path);
        foreach (FileInfo f in d.EnumerateFiles())
          try { total += f.Length; } catch {}
        foreach (DirectoryInfo sub in d.EnumerateDirectories())
          if ((sub.Attributes & FileAttributes.ReparsePoint) == 0) total += Size(sub.FullName);
        return total;
      } catch { return 0; }
    }

    // ---- Delete -------------------------------------------------------------------------------

    /// <summary>Remove a file or a folder and its contents, returning the bytes removed. Reparse points
    /// (junctions/symlinks) are dropped without descending, so nothing outside the profile is ever reached.
    /// Anything locked or protected is counted in <paramref name="failed"/> and left in place rather than
    /// aborting the clean.</summary>
    public static long Delete(string path, ref int failed) {
      if (File.Exists(path)) {
        try {
          long n = new FileInfo(path).Length;
          // Clearing read-only first lets the delete succeed on such files.
          File.SetAttributes(path, FileAttributes.Normal);
          File.Delete(path);
          return n;
        } catch { failed++; return 0; }
      }
      // A path that does not exist frees 0 bytes and is not counted as a failure.
      if (!Directory.Exists(path)) return 0;

      var d = new DirectoryInfo(path);
      if ((d.Attributes & FileAttributes.ReparsePoint) != 0) {
        // A link, not a folder — remove the link, never its target.
        try { d.Delete(false); } catch { failed++; }
        return 0;
      }

      long total = 0;
      try {
        foreach (FileInfo f in d.EnumerateFiles()) total += Delete(f.FullName, ref failed);
        foreach (DirectoryInfo sub in d.EnumerateDirectories()) total += Delete(sub.FullName, ref failed);
        // This throws if any child survived. That adds one more failure for the folder, while the
        // bytes already freed are still returned.
        d.Delete(false);
      } catch { failed++; }
      return total;
    }
  }
}
