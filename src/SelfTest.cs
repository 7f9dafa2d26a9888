/*
 * Exercises profile reading, measuring, cleaning, backup, undo, date-range cleaning and profile
 * deletion against a User Data tree that Build fabricates in a fresh temporary folder. Run resets
 * the shared log and failure count and points Cleaner.BackupDir into the same folder. It then runs
 * the steps in a fixed order, where each step relies on the files earlier steps deleted or
 * restored. The helpers Write, P, Q, Rows and Db create files and query SQLite databases through
 * Sqlite. Every check appends a PASS or FAIL line. The report file gets the whole log, and the
 * exit code is 0 only if no check failed and nothing threw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Tidr {
    public static class SelfTest {
        /// <summary>
        /// Shared by Check and Run for the length of one run.
        /// </summary>
        static StringBuilder log;
        static int failures;

        public static int Run(string reportPath) {
            // Reset here, so a second call in the same process starts from an empty log and zero
            // failures.
            log = new StringBuilder(); failures = 0;
            // Eight hex characters of a new GUID give each run its own root folder.
            string root = Path.Combine(Path.GetTempPath(), "tidr-selftest-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            string ud = Path.Combine(root, "User Data");
            // Backups go under the temporary root, so ListBackups sees only this run's zip and the
            // finally block removes it as well.
            Cleaner.BackupDir = Path.Combine(root, "Backups");
            try {
                Build(ud);
                var profiles = Chrome.ReadProfiles(ud);
                // Four folders exist, but Guest Profile is not counted.
                Check("3 profiles found", profiles.Count == 3);
                Check("names from Local State, sorted", string.Join(",", profiles.Select(p => p.Name)) == "Alpha,Beta,Profile 7");
                Check("email read", profiles[0].Email == "alpha@example.com");
                Check("picture found", profiles[0].Picture != null && profiles[1].Picture == null);
                // The fill color -15043608 written in Local State is the signed 32-bit form of
                // 0xFF1A73E8.
                Check("avatar color from Local State", profiles[1].Color == unchecked((int)0xFF1A73E8));
                foreach (var p in profiles) Chrome.Measure(p);
                // Default's cache holds only the 1 MiB file f_000001 written by Build.
                Check("cache size measured", profiles[0].Sizes[Kind.Cache] == 1048576);
                Check("guest profile skipped", profiles.All(p => p.Dir != "Guest Profile"));

                // Default run: cache + code cache. Cache goes, everything else stays.
                var r = Cleaner.Run(ud, profiles, new[] { Kind.Cache, Kind.CodeCache }, true, m => { });
                Check("default: cache gone", profiles.All(p => !Directory.Exists(P(p, "Cache")) && !Directory.Exists(P(p, "Code Cache")) && !Directory.Exists(P(p, "GPUCache"))));
                // GPUCache counts with the cache: 3 profiles × (1048576 + 2048 + 1024) = 3154944
                // bytes.
                Check("default: freed bytes counted", r.Freed == 3 * (1048576 + 2048 + 1024));
                Check("default: personal files untouched", profiles.All(p => File.Exists(P(p, "History")) && File.Exists(P(p, @"Network\Cookies")) && File.Exists(P(p, "Login Data")) && File.Exists(P(p, "Bookmarks"))));
                Check("default: extensions untouched", profiles.All(p => Directory.Exists(P(p, @"Service Worker\CacheStorage")) && File.Exists(P(p, @"Local Extension Settings\ext\000003.log"))));
                Check("default: all four safe", r.Safety.All(s => s.Value == "safe"));
                Check("default: no backup for cache only", r.Backup == null);

                // Deep: worker caches are wiped; their databases and extension data stay.
                r = Cleaner.Run(ud, profiles, new[] { Kind.DeepCache }, true, m => { });
                Check("deep: worker caches gone", profiles.All(p => !Directory.Exists(P(p, @"Service Worker\CacheStorage")) && !Directory.Exists(P(p, @"Service Worker\ScriptCache"))));
                Check("deep: worker database and extension data stay", profiles.All(p => File.Exists(P(p, @"Service Worker\Database\keep")) && File.Exists(P(p, @"Local Extension Settings\ext\000003.log"))));

                // Personal: history, cookies, passwords, autofill.
                byte[] cookieBefore = File.ReadAllBytes(P(profiles[0], @"Network\Cookies"));
                r = Cleaner.Run(ud, profiles, new[] { Kind.History, Kind.Cookies, Kind.Passwords, Kind.Autofill }, true, m => { });
                Check("personal: files gone", profiles.All(p => !File.Exists(P(p, "History")) && !File.Exists(P(p, @"Network\Cookies")) && !File.Exists(P(p, "Login Data"))));
                Check("personal: bookmarks still safe", r.Safety.First(s => s.Key == "Bookmarks").Value == "safe");
                // Three items are marked cleaned, not four: Bookmarks stays safe, so autofill is
                // checked through row counts below.
                Check("personal: chosen items marked cleaned", r.Safety.Count(s => s.Value == "cleaned") == 3);
                // Autofill rows go, but the Web Data file itself stays, because its keywords table
                // is still read.
                Check("autofill rows deleted", Rows(profiles[0], "autofill") == "0");
                Check("autofill: search engines kept", Rows(profiles[0], "keywords") == "1");
                Check("backup zip made", r.Backup != null && File.Exists(r.Backup));
                // 13 = 3 profiles × History, Cookies, Login Data and Web Data, plus one marker
                // entry.
                using (var z = ZipFile.OpenRead(r.Backup)) Check("backup holds 3 profiles x 4 files + marker", z.Entries.Count == 13);
                var backups = Cleaner.ListBackups();
                Check("backups screen lists it", backups.Count == 1 && backups[0].Profiles == 3 && backups[0].Items.Count == 4);

                // Undo: put it back, and remove a stale journal left beside a restored file.
                Write(profiles[0].FullPath, "History-journal", 64);
                int restored = Cleaner.Restore(r.Backup, ud);
                // The count covers the 12 data files and leaves out the marker.
                Check("undo: 12 files restored", restored == 12);
                Check("undo: stale journal removed", !File.Exists(P(profiles[0], "History-journal")));
                Check("undo: cookies identical", File.ReadAllBytes(P(profiles[0], @"Network\Cookies")).SequenceEqual(cookieBefore));
                Check("undo: autofill rows back", Rows(profiles[0], "autofill") == "2");

                // A locked file fails that one item, the rest still go.
                Directory.CreateDirectory(P(profiles[0], @"Cache\Cache_Data"));
                File.WriteAllBytes(P(profiles[0], @"Cache\Cache_Data\locked"), new byte[10]);
                // FileShare.None keeps the file locked until the using block ends, so Cleaner
                // meets it while it is held.
                using (var hold = File.Open(P(profiles[0], @"Cache\Cache_Data\locked"), System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.None)) {
                    r = Cleaner.Run(ud, new List<Profile> { profiles[0] }, new[] { Kind.Cache }, false, m => { });
                }
                Check("locked file counted as skipped", r.Failed >= 1);

                // History, cookies and passwords carry their own timestamps;
                // a range is weighed against those.
                Profile withHistory = profiles[1];
                // History, cookies and logins take Chrome-format timestamps from ChromeTime. The
                // autofill table below takes UnixTime values.
                long longAgo = Sqlite.ChromeTime(DateTime.UtcNow.AddDays(-10));       // ten days ago
                long justNow  = Sqlite.ChromeTime(DateTime.UtcNow.AddMinutes(-10));   // ten minutes ago
                long longAgoU = Sqlite.UnixTime(DateTime.UtcNow.AddDays(-10));
                long justNowU  = Sqlite.UnixTime(DateTime.UtcNow.AddMinutes(-10));
                // Db replaces the restored History with a new schema and rows, so these checks
                // start from known dates.
                Db(P(withHistory, "History"), string.Format(
                    "CREATE TABLE urls(id INTEGER PRIMARY KEY, url TEXT, visit_count INTEGER, last_visit_time INTEGER);" +
                    "CREATE TABLE visits(id INTEGER PRIMARY KEY, url INTEGER, visit_time INTEGER);" +
                    // url 1 seen long ago and again just now  •  url 2 only visited just now  •  url 3 only long ago
                    "INSERT INTO urls VALUES(1,'both.com',2,{1}),(2,'new.com',1,{1}),(3,'old.com',1,{0});" +
                    "INSERT INTO visits VALUES(1,1,{0}),(2,1,{1}),(3,2,{1}),(4,3,{0});", longAgo, justNow));
                Db(P(withHistory, @"Network\Cookies"), string.Format(
                    "CREATE TABLE cookies(host_key TEXT, creation_utc INTEGER); INSERT INTO cookies VALUES('old',{0}),('new',{1});", longAgo, justNow));
                Db(P(withHistory, "Login Data"), string.Format(
                    "CREATE TABLE logins(id INTEGER PRIMARY KEY, origin_url TEXT, date_created INTEGER); INSERT INTO logins VALUES(1,'old',{0}),(2,'new',{1});", longAgo, justNow));
                Db(P(withHistory, "Web Data"), string.Format(
                    "CREATE TABLE autofill(name TEXT, value TEXT, date_created INTEGER, date_last_used INTEGER); INSERT INTO autofill VALUES('a','old',{0},{1}),('b','new',{1},{1});" +
                    "CREATE TABLE keywords(short_name TEXT); INSERT INTO keywords VALUES('Google');", longAgoU, justNowU));
                // The cutoff is one hour ago. Entries ten minutes old fall inside the range, and
                // entries ten days old fall outside it.
                r = Cleaner.Run(ud, new List<Profile> { withHistory }, new[] { Kind.History, Kind.Cookies, Kind.Passwords, Kind.Autofill }, true, m => { },
                    DateTime.UtcNow.AddHours(-1));
                // Visits 2 and 3 are from ten minutes ago. Visits 1 and 4 remain.
                Check("range: only the last hour's visits gone", Q(withHistory, "History", "SELECT count(*) FROM visits") == "2");
                // new.com had no visit before the cutoff, so its row goes. both.com and old.com
                // keep older visits.
                Check("range: page seen only now removed, older pages kept", Q(withHistory, "History", "SELECT group_concat(url) FROM (SELECT url FROM urls ORDER BY id)") == "both.com,old.com");
                // both.com drops from 2 visits to 1, and its last_visit_time falls back to the
                // remaining visit at longAgo.
                Check("range: page seen before rolled back to its older visit", Q(withHistory, "History", "SELECT visit_count || ':' || last_visit_time FROM urls WHERE id = 1") == "1:" + longAgo);
                Check("range: new cookie gone, old stays", Q(withHistory, @"Network\Cookies", "SELECT group_concat(host_key) FROM cookies") == "old");
                Check("range: new password gone, old stays", Q(withHistory, "Login Data", "SELECT group_concat(origin_url) FROM logins") == "old");
                // Row 'old' was created ten days ago but last used ten minutes ago. It is expected
                // to stay, so autofill is judged by date_created.
                Check("range: new autofill gone, old one used today stays", Q(withHistory, "Web Data", "SELECT group_concat(value) FROM autofill") == "old");
                Check("range: search engines kept", Q(withHistory, "Web Data", "SELECT count(*) FROM keywords") == "1");
                Check("range: backup made first", r.Backup != null && File.Exists(r.Backup));

                // Cache items dated by their file times.
                Profile p0 = profiles[0];
                var old = DateTime.UtcNow.AddDays(-10);
                // Each entry becomes a 1000-byte file whose last-write time is set afterwards.
                // That time is what gets compared with the range.
                foreach (var kv in new System.Collections.Generic.Dictionary<string, DateTime> {
                    { @"Cache\Cache_Data\f_00000a", DateTime.UtcNow.AddMinutes(-10) },     // new cache entry
                    { @"Cache\Cache_Data\f_00000b", old },                                 // old cache entry
                    { @"Cache\Cache_Data\index",    DateTime.UtcNow },                     // cache maintenance, ignore
                    { @"Cache\Cache_Data\data_1",   DateTime.UtcNow },                     // cache block file, ignore
                    { @"Code Cache\js\0123456789abcdef_0", DateTime.UtcNow.AddMinutes(-5) }, // new compiled script
                    { @"Code Cache\js\fedcba9876543210_0", old },                          // old compiled script
                }) { Write(p0.FullPath, kv.Key, 1000); File.SetLastWriteTimeUtc(P(p0, kv.Key), kv.Value); }

                Chrome.Measure(p0);
                // Range 0 covers the last hour: only f_00000a and the new script count, 2 × 1000.
                // index and data_1 are skipped despite their current times.
                Check("range size: last hour counts only new cached items", p0.SizeOf(new[] { Kind.Cache, Kind.CodeCache }, 0) == 2000);
                // Range 3 spans four weeks and also takes in the two ten-day-old files, for 4000
                // bytes.
                Check("range size: 4 weeks counts the old ones too", p0.SizeOf(new[] { Kind.Cache, Kind.CodeCache }, 3) == 4000);
                r = Cleaner.Run(ud, new List<Profile> { p0 }, new[] { Kind.Cache, Kind.CodeCache }, false, m => { },
                    DateTime.UtcNow.AddHours(-1));
                Check("range clean: new cached items gone",
                    !File.Exists(P(p0, @"Cache\Cache_Data\f_00000a")) &&
                    !File.Exists(P(p0, @"Code Cache\js\0123456789abcdef_0")));
                Check("range clean: old items, index and block files stay",
                    File.Exists(P(p0, @"Cache\Cache_Data\f_00000b")) &&
                    File.Exists(P(p0, @"Code Cache\js\fedcba9876543210_0")) &&
                    File.Exists(P(p0, @"Cache\Cache_Data\index")) &&
                    File.Exists(P(p0, @"Cache\Cache_Data\data_1")));
                // The two new 1000-byte items account for all 2000 freed bytes.
                Check("range clean: freed = the two new items", r.Freed == 2000);

                // Deletes Beta (folder Profile 3), which Local State had as last_used.
                Chrome.DeleteProfile(ud, profiles[1], false);
                var after = Chrome.ReadProfiles(ud);
                Check("delete: folder gone", !Directory.Exists(profiles[1].FullPath));
                Check("delete: other profiles stay", after.Count == 2 && after.All(p => p.Dir != "Profile 3"));
                var ls = File.ReadAllText(Path.Combine(ud, "Local State"));
                Check("delete: removed from Chrome's profile list", !ls.Contains("\"Profile 3\"") && ls.Contains("\"Default\""));
                // last_used had pointed at Profile 3. It is expected to move to Default, which
                // still exists.
                Check("delete: last used profile moved to one that exists", ls.Contains("\"last_used\":\"Default\""));
                // The os_crypt key written by Build has to survive the rewrite of Local State.
                Check("delete: encryption key kept", ls.Contains("\"encrypted_key\":\"RFBBUEkBAAAA\""));
                // Exactly one timestamped copy of Local State is expected in BackupDir.
                Check("delete: copy of Local State saved", Directory.GetFiles(Cleaner.BackupDir, "Local State *.json").Length == 1);
                Check("delete: Default profile name still read", after.Any(p => p.Name == "Alpha"));
            } catch (Exception ex) { failures++; log.AppendLine("CRASH: " + ex); }
            finally { try { Directory.Delete(root, true); } catch { } }
            log.AppendLine(failures == 0 ? "ALL PASSED" : failures + " FAILED");
            File.WriteAllText(reportPath, log.ToString());
            return failures == 0 ? 0 : 1;
        }

        /// <summary>
        /// info_cache names Default and Profile 3 only. Profile 7 has no entry, so its name falls
        /// back to the folder name, as the sorted-names check expects.
        /// </summary>
        static void Build(string ud) {
            Directory.CreateDirectory(ud);
            File.WriteAllText(Path.Combine(ud, "Local State"),
                "{\"os_crypt\":{\"encrypted_key\":\"RFBBUEkBAAAA\"},\"browser\":{\"zoom\":1.25}," +
                "\"profile\":{\"last_used\":\"Profile 3\",\"profiles_order\":[\"Default\",\"Profile 3\"]," +
                "\"info_cache\":{" +
                "\"Default\":{\"name\":\"Alpha\",\"user_name\":\"alpha@example.com\",\"default_avatar_fill_color\":-1}," +
                "\"Profile 3\":{\"name\":\"Beta\",\"user_name\":\"\",\"default_avatar_fill_color\":-15043608}}}}");
            // Each of the four folders gets the same set of files, so freed-byte and restore
            // counts scale by the number of profiles read.
            string[] dirs = { "Default", "Profile 3", "Profile 7", "Guest Profile" };
            foreach (var dir in dirs) {
                string d = Path.Combine(ud, dir);
                Write(d, "Preferences", 10);
                Write(d, "Bookmarks", 50);
                Write(d, "History", 300);
                Write(d, @"Network\Cookies", 200);
                Write(d, "Login Data", 100);
                // Exactly 1048576 bytes, the figure the cache-size check expects.
                Write(d, @"Cache\Cache_Data\f_000001", 1048576);
                Write(d, @"Code Cache\js\index", 2048);
                Write(d, @"GPUCache\data_0", 1024);
                Write(d, @"Service Worker\CacheStorage\abc\x", 500);
                Write(d, @"Service Worker\ScriptCache\def", 500);
                Write(d, @"Service Worker\Database\keep", 10);
                Write(d, @"Local Extension Settings\ext\000003.log", 10);
                // Web Data is a real SQLite database: two autofill rows and one keywords row,
                // which the restore and autofill checks count.
                var pDb = Sqlite.Open(Path.Combine(d, "Web Data"), true);
                Sqlite.Exec(pDb, "CREATE TABLE autofill(name TEXT, value TEXT); INSERT INTO autofill VALUES('email','a@b.c'),('city','Pune');" +
                    "CREATE TABLE keywords(short_name TEXT); INSERT INTO keywords VALUES('Google');");
                Sqlite.Close(pDb);
            }
            // Only Default gets a profile picture, which the picture check relies on.
            Write(Path.Combine(ud, "Default"), "Google Profile Picture.png", 10);
        }

        /// <summary>
        /// Creates any missing folders and writes random bytes. Seeding Random with the size makes
        /// files of equal size identical on every run.
        /// </summary>
        static void Write(string dir, string rel, int bytes) {
            // Relative paths are written with backslashes and converted to the platform separator
            // here.
            string path = Path.Combine(dir, rel.Replace('\\', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var b = new byte[bytes];
            new Random(bytes).NextBytes(b);
            File.WriteAllBytes(path, b);
        }

        static string P(Profile p, string rel) { return Path.Combine(p.FullPath, rel.Replace('\\', Path.DirectorySeparatorChar)); }

        static string Rows(Profile p, string table) {
            return Q(p, "Web Data", "SELECT count(*) FROM " + table);
        }

        /// <summary>
        /// The database is closed in finally even when the query throws.
        /// </summary>
        static string Q(Profile p, string file, string sql) {
            IntPtr db = Sqlite.Open(P(p, file), false);
            try { return Sqlite.Scalar(db, sql); } finally { Sqlite.Close(db); }
        }

        /// <summary>
        /// Deletes the file and any journal beside it first. Otherwise a leftover -journal could be
        /// taken by SQLite as a hot journal and applied to the new file.
        /// </summary>
        static void Db(string path, string sql) {
            foreach (string junk in new[] { path, path + "-journal" }) if (File.Exists(junk)) File.Delete(junk);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var db = Sqlite.Open(path, true);
            Sqlite.Exec(db, sql);
            Sqlite.Close(db);
        }

        /// <summary>
        /// Each failed check adds one failure but does not stop the run.
        /// </summary>
        static void Check(string name, bool ok) {
            if (!ok) failures++;
            log.AppendLine((ok ? "PASS  " : "FAIL  ") + name);
        }
    }
}
