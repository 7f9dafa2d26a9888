using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.VisualBasic.FileIO;

namespace Tidr {
  /// <summary>Reads and clears the data of every Chrome profile on the machine.</summary>
  public static class Chrome {
    public static string DefaultUserData() {
      return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        @"Google\Chrome\User Data");
    }

    // Profiles are directories directly under User Data: "Default" plus "Profile 1..n". Local State's
    // info_cache also names profile folders; the pattern check is the backstop that stops the delete
    // button touching any other folder in User Data, because that one is destructive.
    private static readonly Regex ProfileDir = new Regex(@"^(Default|Profile \d+)$");

    // Fallback avatar colours, used when the profile has no colour of its own.
    private static readonly int[] Palette = {
      -1543926, -15043608, -15171528, -7129882, -3139452, -15555409, -765666, -11243910
    };

    // ---- Chrome must be closed -------------------------------------------------------------------
    // Deleting a file Chrome is writing corrupts that profile. Only Chrome's own processes in this
    // session belong to this.

    private static Process[] Mine() {
      // Only Chrome processes in this process's own session count, so another signed-in user's
      // Chrome is never seen or killed.
      int session = Process.GetCurrentProcess().SessionId;
      return Process.GetProcessesByName("chrome").Where(p => p.SessionId == session).ToArray();
    }

    public static bool IsRunning() { return Mine().Length > 0; }

    /// <summary>End every Chrome process in this session and wait for them to go, retrying until the
    /// timeout.</summary>
    public static bool Close(int timeoutMs) {
      Stopwatch sw = Stopwatch.StartNew();
      // The body runs at least once, even with a timeout of zero. Each pass kills whatever is
      // running again, because processes can still appear while the earlier ones are exiting.
      do {
        // Kill can throw when a process has already exited or cannot be ended; it is ignored and
        // the wait decides.
        foreach (Process p in Mine()) { try { p.Kill(); } catch {} }
        if (WaitGone(500)) return true;
      } while (sw.ElapsedMilliseconds < timeoutMs);
      // Reached once the timeout has passed. A final check still reports success if the last
      // processes went in the meantime.
      return !IsRunning();
    }

    private static bool WaitGone(int timeoutMs) {
      Stopwatch sw = Stopwatch.StartNew();
      while (IsRunning() && sw.ElapsedMilliseconds < timeoutMs) Thread.Sleep(250);
      return !IsRunning();
    }

    // ---- Profiles --------------------------------------------------------------------------------

    public static List<Profile> ReadProfiles(string userData) {
      var list = new List<Profile>();
      if (!Directory.Exists(userData)) return list;

      // Local State is the only record of a profile's name and avatar colour.
      var info = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
      // A missing or unreadable Local State leaves info empty, so profiles are found by folder
      // name alone.
      try {
        JavaScriptSerializer js = new JavaScriptSerializer();
        // The serializer's default length limit would throw on a large Local State.
        js.MaxJsonLength = int.MaxValue;
        var state = js.DeserializeObject(File.ReadAllText(Path.Combine(userData, "Local State")))
                    as Dictionary<string, object>;
        var cache = Get(Get(state, "profile"), "info_cache");
        if (cache != null)
          foreach (var kv in cache) {
            var rec = kv.Value as Dictionary<string, object>;
            if (rec != null) info[kv.Key] = rec;
          }
      } catch {}
      // A profile folder that is missing from info_cache is still listed, under its folder name.

      foreach (string full in Directory.GetDirectories(userData)) {
        string dir = Path.GetFileName(full);
        // Either the usual folder shape or Chrome's own record of which folders are profiles.
        if (!ProfileDir.IsMatch(dir) && !info.ContainsKey(dir)) continue;
        if (!File.Exists(Path.Combine(full, "Preferences"))) continue;  // never a profile

        Dictionary<string, object> rec;
        info.TryGetValue(dir, out rec);
        Profile p = new Profile();
        p.Dir = dir;
        p.FullPath = full;
        p.Name = Str(rec, "name") ?? Str(rec, "gaia_name") ?? dir;
        p.Email = Str(rec, "user_name");
        string pic = Path.Combine(full, "Google Profile Picture.png");
        p.Picture = File.Exists(pic) ? pic : null;
        p.Color = Int(rec, "default_avatar_fill_color")
               ?? Int(rec, "profile_highlight_color")
               ?? Palette[Math.Abs(dir.GetHashCode()) % Palette.Length];
        // A colour with a zero top byte is read as no alpha. 0x00336699 becomes 0xFF336699. The
        // palette values are negative, so they are already opaque.
        if ((p.Color & unchecked((int)0xFF000000)) == 0)
          p.Color |= unchecked((int)0xFF000000);  // opaque when Chrome stored it without alpha
        list.Add(p);
      }
      // Sorted by display name, ignoring case, in the current culture.
      return list.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    // ---- Size and safety -------------------------------------------------------------------------

    /// <summary>Per kind: what is held now, and for the caches what falls inside each range, taken from
    /// the cache files' own write times.</summary>
    public static void Measure(Profile p) {
      DateTime now = DateTime.UtcNow;
      foreach (Kind k in Kinds.All) {
        // One slot per entry in Ranges.Hours. Kinds that are not caches keep all zeros.
        long[] recent = new long[Ranges.Hours.Length];
        long total = 0;
        string[] paths = Kinds.Paths(k);

        if (Kinds.IsCache(k)) {
          // Every file counts toward the total; only files named like Chrome's cache entries count
          // toward the ranges.
          foreach (string rel in paths)
            Files.Walk(Path.Combine(p.FullPath, rel), f => {
              total += f.Length;
              if (!Files.IsCacheEntry(f.Name)) return;
              double age = (now - f.LastWriteTimeUtc).TotalHours;
              // Ranges are cumulative. A file written 5 hours ago counts toward 24, 168 and 672,
              // but not 1.
              for (int i = 0; i < recent.Length; i++) if (age <= Ranges.Hours[i]) recent[i] += f.Length;
            });
        } else if (k != Kind.Autofill) {
          // Whole files only; no per-range figures.
          foreach (string rel in paths) total += Files.Size(Path.Combine(p.FullPath, rel));
        }
        // Autofill is not measured.

        p.Sizes[k] = total;
        p.Recent[k] = recent;
      }
    }

    // ---- Removing a profile ----------------------------------------------------------------------

    /// <summary>Drop a profile and all of its data, and remove its entry from Local State. Returns the
    /// backup of Local State made first, or null when there was none.</summary>
    public static string DeleteProfile(string userData, Profile p, bool toRecycleBin) {
      // The trailing separator stops a sibling such as "User Data2" from passing the prefix test
      // below.
      string root = Path.GetFullPath(userData).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
      string dir  = Path.GetFullPath(p.FullPath);
      // All three checks must pass: the folder name pattern, a real path inside User Data after
      // resolving "..", and a folder that exists.
      if (!ProfileDir.IsMatch(p.Dir) || !dir.StartsWith(root, StringComparison.OrdinalIgnoreCase)
          || !Directory.Exists(dir))
        throw new InvalidOperationException("Not a Chrome profile folder: " + dir);

      // Local State is copied aside before it is changed.
      string localState = Path.Combine(userData, "Local State");
      string backup = null;
      if (File.Exists(localState)) {
        Directory.CreateDirectory(Cleaner.BackupDir);
        // Named to the second, so two deletions in the same second share one backup file, and the
        // later copy overwrites it.
        backup = Path.Combine(Cleaner.BackupDir,
          "Local State " + DateTime.Now.ToString("yyyy-MM-dd_HHmmss") + ".json");
        File.Copy(localState, backup, true);
      }

      if (toRecycleBin)
        FileSystem.DeleteDirectory(dir, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
      else
        Directory.Delete(dir, true);

      // Local State changes only after the folder is gone. If the delete throws, Local State stays
      // as it was, but the backup has already been taken.
      if (File.Exists(localState)) ForgetProfile(localState, p.Dir);
      return backup;
    }

    /// <summary>Remove one profile from Chrome's own profile index.</summary>
    private static void ForgetProfile(string localState, string dir) {
      JavaScriptSerializer js = new JavaScriptSerializer();
      js.MaxJsonLength = int.MaxValue;
      // Raised from the serializer's default, because Local State nests deeply.
      js.RecursionLimit = 1000;
      var d = js.DeserializeObject(File.ReadAllText(localState)) as Dictionary<string, object>;
      var profile = Get(d, "profile");
      if (profile == null) return;

      // info_cache is the index itself; the two order lists name the same folders.
      var cache = Get(profile, "info_cache");
      if (cache != null) cache.Remove(dir);
      foreach (string key in new[] { "profiles_order", "last_active_profiles" }) {
        object o;
        if (profile.TryGetValue(key, out o) && o is object[])
          profile[key] = ((object[])o).Where(x => !dir.Equals(x as string,
            StringComparison.OrdinalIgnoreCase)).ToArray();
      }
      object last;
      if (profile.TryGetValue("last_used", out last) && dir.Equals(last as string,
          StringComparison.OrdinalIgnoreCase)) {
        // The replacement is whichever info_cache key enumerates first. With no profiles left,
        // last_used is removed.
        string next = cache != null ? cache.Keys.FirstOrDefault() : null;
        if (next != null) profile["last_used"] = next; else profile.Remove("last_used");
      }

      // Writing a temporary file first means a failed serialize or write leaves Local State
      // untouched.
      string tmp = localState + ".tidr-tmp";
      // Written as UTF-8 without a byte order mark.
      File.WriteAllText(tmp, js.Serialize(d), new UTF8Encoding(false));
      File.Copy(tmp, localState, true);  // keeps the file's own attributes; a move would not
      File.Delete(tmp);
    }

    private static Dictionary<string, object> Get(Dictionary<string, object> d, string key) {
      object v;
      return d != null && d.TryGetValue(key, out v) ? v as Dictionary<string, object> : null;
    }
    private static string Str(Dictionary<string, object> d, string key) {
      object v; if (d == null || !d.TryGetValue(key, out v)) return null;
      string s = v as string; return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    }
    private static int? Int(Dictionary<string, object> d, string key) {
      object v; if (d == null || !d.TryGetValue(key, out v) || v == null) return null;
      // Large unsigned values wrap when cast. 4281558681 (0xFF336699) becomes -13408615. Values
      // that cannot be converted give null.
      try { return (int)Convert.ToInt64(v); } catch { return null; }
    }
  }
}
