using System;
using System.IO;
using Tidr;

// Backups go to Cleaner.BackupDir, one static that SelfTest.Run sets too: the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tidr.Tests {
  /// <summary>A throw-away folder holding a User Data folder with two profiles, laid out as Chrome does,
  /// and Tidr's backup folder.</summary>
  sealed class TempUserData : IDisposable {
    public const int MB = 1048576;
    public readonly string Root, Path;

    public TempUserData() {
      Root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tidr-test-" + Guid.NewGuid().ToString("N"));
      Path = System.IO.Path.Combine(Root, "User Data");
      // Each instance points the static backup folder into its own Root, so no test touches the
      // user's real backups.
      Cleaner.BackupDir = System.IO.Path.Combine(Root, "Backups");
      // Tests find the profiles by these names: Home for Default and Work for Profile 1.
      Write("Local State", "{\"profile\":{\"last_used\":\"Profile 1\",\"info_cache\":{" +
        "\"Default\":{\"name\":\"Home\",\"user_name\":\"me@example.com\"},\"Profile 1\":{\"name\":\"Work\"}}}}");
      foreach (var dir in new[] { "Default", "Profile 1" }) {
        Write(dir + "/Preferences", "{}");
        Write(dir + "/History", "history of " + dir);
      }
      // These are ASCII characters written as one byte each, so the sizes are exact: 3 MB cache
      // and 1 MB code. Together with the 2 MB of cookies they are the figures the report test
      // expects.
      Write("Default/Cache/Cache_Data/f_000001", new string('c', 3 * MB));
      Write("Profile 1/Code Cache/js/0123456789abcdef_0", new string('j', MB));
      Write("Profile 1/Network/Cookies", new string('k', 2 * MB));
    }

    public string Write(string rel, string text) {
      string file = System.IO.Path.Combine(Path, rel);
      Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
      File.WriteAllText(file, text);
      return file;
    }

    /// <summary>
    /// Cleanup errors are ignored so that a file left open does not fail a test that has already
    /// passed.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Root, true); } catch { } }
  }
}
