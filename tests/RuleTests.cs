/*
 * Checks the rules behind backup pruning and listing, restore, profile removal, locked databases
 * and size formatting against a fresh TempUserData folder. Each test builds its input on disk and
 * then checks files, return values and listings. Backup zips are built by hand, so their names and
 * entries are known exactly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace Tidr.Tests {
  // The rules that cleaning, backups, restore and profile removal rest on, beyond what the selftest checks.
  public class RuleTests {
    /// <summary>
    /// Creates the parent folder first, so that ZipFile.Open can create the archive. Each entry
    /// holds "saved " plus its own name, so a restored file shows which entry it came from.
    /// </summary>
    static void Zip(string path, params string[] entries) {
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        foreach (var name in entries)
          using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write("saved " + name);
    }

    [Fact]
    public void OnlyTheNewestFiveBackupsAreKeptAndForeignZipsAreNotListed() {
      using (var ud = new TempUserData()) {
        // Five marked backups dated the first to the fifth. The tidr-backup.txt entry is what
        // marks a zip as a backup that Tidr lists.
        for (int day = 1; day <= 5; day++)
          Zip(Path.Combine(Cleaner.BackupDir, "2020-01-0" + day + "_120000.zip"), "tidr-backup.txt", "Default/History");
        Zip(Path.Combine(Cleaner.BackupDir, "2020-01-06_120000.zip"), "Default/History");  // no marker: not Tidr's

        var profiles = Chrome.ReadProfiles(ud.Path);
        // Passing true makes this run write one more backup, so the folder holds seven zips before
        // pruning.
        var r = Cleaner.Run(ud.Path, profiles, new[] { Kind.History }, true, m => { });

        // Seven zips become five when sorted by name: the new one, then the sixth, fifth, fourth
        // and third. The zip without the marker still counts toward the five, and the first and
        // second are removed. The new backup's name sorts after every 2020 name.
        var kept = Directory.GetFiles(Cleaner.BackupDir, "*.zip").Select(Path.GetFileName).OrderBy(n => n).ToList();
        Assert.Equal(new[] { "2020-01-03_120000.zip", "2020-01-04_120000.zip", "2020-01-05_120000.zip",
          "2020-01-06_120000.zip", Path.GetFileName(r.Backup) }, kept);
        var listed = Cleaner.ListBackups();
        // The listing runs newest first and leaves out the unmarked zip, so it holds four backups.
        Assert.Equal(new[] { r.Backup, Path.Combine(Cleaner.BackupDir, "2020-01-05_120000.zip"),
          Path.Combine(Cleaner.BackupDir, "2020-01-04_120000.zip"), Path.Combine(Cleaner.BackupDir, "2020-01-03_120000.zip") },
          listed.Select(b => b.Path));
        // The new backup covers both profiles, and Kind.History is shown as "Browsing history".
        Assert.Equal(2, listed[0].Profiles);
        Assert.Equal(new[] { "Browsing history" }, listed[0].Items);
      }
    }

    [Fact]
    public void RestorePutsBackOnlyFilesInsideExistingProfiles() {
      using (var ud = new TempUserData()) {
        string zip = Path.Combine(Cleaner.BackupDir, "restore.zip");
        // "../outside" would land outside User Data, and "Profile 9" is not an existing profile,
        // so only Default/History may be restored.
        Zip(zip, "tidr-backup.txt", "Default/History", "../outside", "Profile 9/History");
        // The file is deleted first, so finding it afterwards proves that restore wrote it back.
        File.Delete(Path.Combine(ud.Path, "Default", "History"));

        Assert.Equal(1, Cleaner.Restore(zip, ud.Path));
        Assert.Equal("saved Default/History", File.ReadAllText(Path.Combine(ud.Path, "Default", "History")));
        Assert.False(File.Exists(Path.Combine(ud.Root, "outside")));
        Assert.False(Directory.Exists(Path.Combine(ud.Path, "Profile 9")));
      }
    }

    [Fact]
    public void DeleteProfileRefusesOtherFoldersAndSendsAProfileToTheRecycleBin() {
      // Guest Profile has a folder and Preferences but no entry in Local State's info_cache, and
      // it is refused.
      using (var ud = new TempUserData()) {
        ud.Write("Guest Profile/Preferences", "{}");
        var notProfile = new Profile { Dir = "Guest Profile", FullPath = Path.Combine(ud.Path, "Guest Profile") };
        Assert.Throws<InvalidOperationException>(() => Chrome.DeleteProfile(ud.Path, notProfile, false));
        // This one has a valid profile name, but its FullPath lies outside User Data, so it is
        // refused too.
        var outside = new Profile { Dir = "Default", FullPath = Path.Combine(ud.Root, "Default") };
        Directory.CreateDirectory(outside.FullPath);
        Assert.Throws<InvalidOperationException>(() => Chrome.DeleteProfile(ud.Path, outside, false));
        Assert.True(Directory.Exists(notProfile.FullPath) && Directory.Exists(outside.FullPath));

        // Off Windows the Recycle Bin is the trash under the user's data folder.
        string home = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // Points the user's data folder into the temp root, so the removed profile lands in a
        // trash under Root and is deleted along with it. The finally block puts the old value
        // back.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(ud.Root, "share"));
        try {
          var work = Chrome.ReadProfiles(ud.Path).Single(p => p.Name == "Work");
          // The returned path is a file that still mentions Profile 1, while the rewritten Local
          // State no longer does.
          string backup = Chrome.DeleteProfile(ud.Path, work, true);
          Assert.False(Directory.Exists(work.FullPath));
          Assert.Equal(new[] { "Home" }, Chrome.ReadProfiles(ud.Path).Select(p => p.Name));
          string state = File.ReadAllText(Path.Combine(ud.Path, "Local State"));
          Assert.DoesNotContain("Profile 1", state);
          Assert.Contains("Profile 1", File.ReadAllText(backup));
        } finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", home); }
      }
    }

    [Fact]
    public void ADatabaseThatChromeHoldsLockedIsCountedAsSkipped() {
      using (var ud = new TempUserData()) {
        string webData = Path.Combine(ud.Path, "Default", "Web Data");
        IntPtr db = Sqlite.Open(webData, true), chrome = IntPtr.Zero;
        try {
          Sqlite.Exec(db, "CREATE TABLE autofill(name TEXT, value TEXT, date_created INTEGER); INSERT INTO autofill VALUES('city','Pune',0)");
          chrome = Sqlite.Open(webData, false);
          // An exclusive transaction on a second connection stands in for Chrome holding Web Data
          // locked.
          Assert.True(Sqlite.Exec(chrome, "BEGIN EXCLUSIVE"));
          var home = Chrome.ReadProfiles(ud.Path).Where(p => p.Name == "Home").ToList();
          Assert.Equal(1, Cleaner.Run(ud.Path, home, new[] { Kind.Autofill }, false, m => { }).Failed);
          // The locked table is counted as skipped both with and without a start time for the
          // range.
          Assert.Equal(1, Cleaner.Run(ud.Path, home, new[] { Kind.Autofill }, false, m => { }, DateTime.UtcNow.AddHours(-1)).Failed);
          Sqlite.Exec(chrome, "ROLLBACK");
          // After the rollback the row is still there, which shows that the skipped clean removed
          // nothing.
          Assert.Equal("Pune", Sqlite.Scalar(db, "SELECT value FROM autofill"));
          // Once free, the tables this schema lacks are not counted as skipped.
          Assert.Equal(0, Cleaner.Run(ud.Path, home, new[] { Kind.Autofill }, false, m => { }).Failed);
        } finally { Sqlite.Close(chrome); Sqlite.Close(db); }
      }
    }

    [Theory]
    [InlineData(0L, "0 MB")]
    [InlineData(1L, "< 1 MB")]
    [InlineData(1048576L, "1 MB")]
    [InlineData(1073741824L, "1.0 GB")]
    [InlineData(10737418240L, "10 GB")]
    public void SizesAreShownInTheirUnit(long bytes, string shown) {
      // Under 1 MB but not zero shows "< 1 MB". Gigabytes get one decimal below 10 and none from
      // 10 up.
      Assert.Equal(shown, Format.Size(bytes));
    }
  }
}
