/*
 * Runs the typed commands through Program.Main, the same entry point the program starts from, and
 * checks the text files they write. The TempUserData fixture supplies a User Data folder with two
 * profiles of known sizes, so each report line can be matched exactly.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Tidr.Tests {
  // The typed commands, started as the program starts them.
  public class JobTests {
    [Fact]
    public void ReportListsEveryProfileWithItsSizes() {
      using (var ud = new TempUserData()) {
        string report = Path.Combine(ud.Root, "report.txt");
        Assert.Equal(0, Program.Main(new[] { "--report", report, "--data-dir", ud.Path }));
        var lines = File.ReadAllLines(report);
        Assert.EndsWith("| profiles: 2", lines[0]);
        // Default reads "email yes" because its Local State entry has a user_name, and "cookies 0
        // MB" because only Profile 1 has a Network/Cookies file.
        Assert.Matches(@"^Default +\| Home +\| email yes \| picture no \| cache\+code +3 MB \|.*\| cookies 0 MB \|", lines[1]);
        Assert.Matches(@"^Profile 1 +\| Work +\| email no \| picture no \| cache\+code +1 MB \|.*\| cookies 2 MB \|", lines[2]);
        // The 4 MB is the 3 MB cache file in Default plus the 1 MB code cache file in Profile 1.
        Assert.Equal("Default clean (cache + code) would free: 4 MB", lines[3]);

        // A data folder that does not exist still returns 0 and reports zero profiles.
        Assert.Equal(0, Program.Main(new[] { "--report", report, "--data-dir", Path.Combine(ud.Root, "missing") }));
        Assert.EndsWith("| profiles: 0", File.ReadAllLines(report)[0]);
      }
    }

    [Fact]
    public void SelfTestPassesEveryCheck() {
      using (var ud = new TempUserData()) {
        string report = Path.Combine(ud.Root, "selftest.txt");
        // The exit code is not checked here; the result is judged only from the PASS, FAIL and
        // CRASH lines written to the report.
        Program.Main(new[] { "--selftest", report });
        var lines = File.ReadAllLines(report);
        Assert.DoesNotContain(lines, l => l.StartsWith("CRASH"));
        Assert.Contains(lines, l => l.StartsWith("PASS  delete: Default profile name still read"));
        // Off Windows a file that another holds open can still be deleted.
        var failed = lines.Where(l => l.StartsWith("FAIL"));
        if (Path.DirectorySeparatorChar == '/') failed = failed.Where(l => l != "FAIL  locked file counted as skipped");
        Assert.Empty(failed);
      }
    }
  }
}
