using System.Collections.Generic;

namespace Tidr {
  /// <summary>One thing a profile holds that we can measure or remove.</summary>
  public enum Kind {
    // Rebuildable caches.
    Cache, CodeCache, DeepCache,
    // Personal — only ever removed deliberately.
    History, Cookies, Passwords, Autofill
  }

  public static class Kinds {
    /// <summary>
    /// Measure walks the kinds in this order.
    /// </summary>
    public static readonly Kind[] All =
      { Kind.Cache, Kind.CodeCache, Kind.DeepCache, Kind.History, Kind.Cookies, Kind.Passwords, Kind.Autofill };

    // Paths are relative to the profile folder.
    public static string[] Paths(Kind k) {
      switch (k) {
        case Kind.Cache:     return new[] { @"Cache" };
        case Kind.CodeCache: return new[] { @"Code Cache", @"GPUCache", @"DawnGraphiteCache", @"DawnWebGPUCache" };
        // Forward slashes are accepted by Path.Combine and file APIs on Windows.
        case Kind.DeepCache: return new[] { @"Service Worker/CacheStorage", @"Service Worker/ScriptCache" };
        case Kind.History:   return new[] { "History", "History-journal", "Visited Links",
                                            "Top Sites", "Top Sites-journal", "Shortcuts", "Shortcuts-journal" };
        case Kind.Cookies:   return new[] { @"Network/Cookies", @"Network/Cookies-journal" };
        case Kind.Passwords: return new[] { "Login Data", "Login Data-journal",
                                            "Login Data For Account", "Login Data For Account-journal" };
        case Kind.Autofill:  return new[] { "Web Data" };  // autofill entries + addresses + payment methods
      }
      // An unlisted kind has no paths, so it measures as 0.
      return new string[0];
    }

    /// <summary>The block cache, the code/GPU caches and the deep cache are all rebuildable.</summary>
    public static bool IsCache(Kind k) {
      return k == Kind.Cache || k == Kind.CodeCache || k == Kind.DeepCache;
    }

    public static bool IsPersonal(Kind k) {
      return k == Kind.History || k == Kind.Cookies || k == Kind.Passwords || k == Kind.Autofill;
    }

    public static string Label(Kind k) {
      switch (k) {
        case Kind.Cache:     return "Cached images and files";
        case Kind.CodeCache: return "Code and GPU cache";
        case Kind.DeepCache: return "Deep clean";
        case Kind.History:   return "Browsing history";
        case Kind.Cookies:   return "Cookies";
        case Kind.Passwords: return "Saved passwords";
        case Kind.Autofill:  return "Autofill form data";
      }
      return k.ToString();
    }
  }

  public static class Ranges {
    // Upper bounds in hours; "All time" is a negative range index and is not in this list.
    public static readonly int[] Hours = { 1, 24, 168, 672 };
  }

  /// <summary>A Chrome profile as the browser defines it: a folder under User Data\ named Default or
  /// "Profile N", recorded in Local State.</summary>
  public class Profile {
    public string Dir;        // "Default", "Profile 3"
    public string FullPath;
    public string Name;       // display name, or the folder name when there is none
    public string Email;      // signed-in account, if any
    public string Picture;    // Google Profile Picture.png, if there is one
    public int Color;         // the avatar colour
    // What clearing a span of time would actually remove. Keyed by Kind.
    public readonly Dictionary<Kind, long> Sizes = new Dictionary<Kind, long>();
    public readonly Dictionary<Kind, long[]> Recent = new Dictionary<Kind, long[]>();
    public long SizeOf(IEnumerable<Kind> kinds) {
      long s = 0; long v;
      // Kinds that were never measured add 0.
      foreach (Kind k in kinds) if (Sizes.TryGetValue(k, out v)) s += v;
      return s;
    }
    public long SizeOf(IEnumerable<Kind> kinds, int range) {
      // A negative range means all time, which uses the full totals.
      if (range < 0) return SizeOf(kinds);
      long s = 0; long[] r;
      // Range figures come only from cache-entry files, so personal kinds add 0 here.
      foreach (Kind k in kinds) if (Recent.TryGetValue(k, out r)) s += r[range];
      return s;
    }
  }
}
