/*
 * ClearAutofill and ClearSince both turn a browser profile file into bytes freed. ClearSince turns
 * one cutoff into two timestamps, picks the files and statement lists for a Kind, and passes each
 * file to Delete. Delete and ClearAutofill open the file, run their statements, run VACUUM and
 * measure how much smaller the file got. Every open or VACUUM failure adds one to the caller's
 * failed counter, which all calls share. Open, Exec, Scalar and Close are public, so callers can
 * also run their own SQL.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Tidr
{
    // Clears browser profile databases by plain SQLite file access.
    // Uses winsqlite3, the SQLite library that ships with Windows, for bare
    // SQL execution. DELETE followed by VACUUM rewrites the file.
    // A DELETE on a table this Chrome version lacks fails alone; a failed
    // VACUUM means the file is locked or read-only, and counts as failed.

    public static class Sqlite
    {
        /// <summary>
        /// These open flags are ORed in Open, and without OpenCreate a missing file fails to open.
        /// </summary>
        const int OpenReadWrite = 0x02;
        const int OpenCreate = 0x04;

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int sqlite3_open_v2(byte[] filename, out IntPtr db, int flags, IntPtr vfs);

        /// <summary>
        /// Native code calls this once per result row, and Scalar holds its instance alive through
        /// the call.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int RowCallback(IntPtr arg, int columns, IntPtr values, IntPtr names);

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int sqlite3_exec(IntPtr db, byte[] sql, RowCallback callback, IntPtr arg, out IntPtr error);

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int sqlite3_close(IntPtr db);

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.StdCall)]
        static extern void sqlite3_free(IntPtr p);

        /// <summary>
        /// ClearAutofill empties each of these tables completely, with no time filter.
        /// </summary>
        static readonly string[] AutofillTables = { "autofill", "local_addresses", "local_addresses_type_tokens", "contact_info",
                                         "contact_info_type_tokens", "addresses", "address_type_tokens" };

        /// <summary>
        /// Returns the bytes freed. A missing file returns 0 and is not counted as failed. A failed
        /// open or a failed VACUUM each add one to failed.
        /// </summary>
        public static long ClearAutofill(string path, ref int failed)
        {
            if (!File.Exists(path)) return 0;
            long before = new FileInfo(path).Length;
            IntPtr db = Open(path, false);
            if (db == IntPtr.Zero) { failed++; return 0; }
            try
            {
                // Each DELETE result is ignored, so one missing table does not stop the rest.
                foreach (string table in AutofillTables) Exec(db, "DELETE FROM " + table);
                if (!Exec(db, "VACUUM")) failed++;
            }
            finally { sqlite3_close(db); }
            // Math.Max turns growth into 0; for example, 5000 bytes before and 4096 after returns
            // 904.
            return Math.Max(0, before - new FileInfo(path).Length);
        }

        // Chrome/Edge store visit_time as microseconds since 1601-01-01 UTC;
        // cookies use the same epoch. Autofill tables use Unix time.
        public static long ChromeTime(DateTime utc)
        {
            // Ticks are 100-nanosecond units, so dividing by 10 gives microseconds; one second
            // after the epoch gives 10,000,000 ticks, which is 1,000,000.
            return (utc - new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks / 10;
        }
        public static long UnixTime(DateTime utc)
        {
            // The cast drops fractions, so 1970-01-01 00:01:30.5 UTC gives 90.
            return (long)(utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        // Remove every trace of *recent* navigation - everything else untouched.
        static readonly string[] HistorySince = {
            "DELETE FROM visits WHERE visit_time >= {0}",
            "DELETE FROM visit_source WHERE id NOT IN (SELECT id FROM visits)",
            "DELETE FROM content_annotations WHERE visit_id NOT IN (SELECT id FROM visits)",
            "DELETE FROM context_annotations WHERE visit_id NOT IN (SELECT id FROM visits)",
            "DELETE FROM urls WHERE last_visit_time >= {0} AND id NOT IN (SELECT url FROM visits)",
            "UPDATE urls SET visit_count = (SELECT count(*) FROM visits WHERE url = urls.id), last_visit_time =" +
                " (SELECT max(visit_time) FROM visits WHERE url = urls.id) WHERE last_visit_time >= {0}",
            "DELETE FROM keyword_search_terms WHERE url_id NOT IN (SELECT id FROM urls)",
            "DELETE FROM segment_usage WHERE time_slot >= {0}",
            "DELETE FROM downloads WHERE start_time >= {0}",
            "DELETE FROM downloads_url_chains WHERE id NOT IN (SELECT id FROM downloads)",
            "DELETE FROM downloads_slices WHERE download_id NOT IN (SELECT id FROM downloads)",
        };

        /// <summary>
        /// Delete fills {0} with the Chrome-epoch microseconds.
        /// </summary>
        static readonly string[] ShortcutsSince = {
            "DELETE FROM omni_box_shortcuts WHERE last_access_time >= {0}",
        };

        static readonly string[] CookiesSince = {
            "DELETE FROM cookies WHERE creation_utc >= {0}",
        };

        static readonly string[] PasswordsSince = {
            "DELETE FROM logins WHERE date_created >= {0}",
            "DELETE FROM insecure_credentials WHERE parent_id NOT IN (SELECT id FROM logins)",
            "DELETE FROM password_notes WHERE parent_id NOT IN (SELECT id FROM logins)",
        };

        /// <summary>
        /// These statements use {1}, which Delete fills with Unix seconds instead of the Chrome
        /// value.
        /// </summary>
        static readonly string[] AutofillSince = {
            "DELETE FROM autofill WHERE date_created >= {1}",
            "DELETE FROM local_addresses WHERE date_modified >= {1}",
            "DELETE FROM local_addresses_type_tokens WHERE guid NOT IN (SELECT guid FROM local_addresses)",
            "DELETE FROM contact_info WHERE date_modified >= {1}",
            "DELETE FROM contact_info_type_tokens WHERE guid NOT IN (SELECT guid FROM contact_info)",
            "DELETE FROM addresses WHERE date_modified >= {1}",
            "DELETE FROM address_type_tokens WHERE guid NOT IN (SELECT guid FROM addresses)",
        };

        /// <summary>
        /// Both timestamps are computed once and passed to every Delete, and each statement picks
        /// the one it needs by its placeholder index. Any Kind not matched here frees nothing and
        /// returns 0.
        /// </summary>
        public static long ClearSince(Kind k, string profileDir, DateTime sinceUtc, ref int failed)
        {
            long c = ChromeTime(sinceUtc), u = UnixTime(sinceUtc);
            long freed = 0;
            switch (k)
            {
                case Kind.History:
                    freed += Delete(Path.Combine(profileDir, "History"), HistorySince, c, u, ref failed);
                    freed += Delete(Path.Combine(profileDir, "Shortcuts"), ShortcutsSince, c, u, ref failed);
                    // Files.Delete shares the same failed counter, and what it returns is added to
                    // freed.
                    foreach (string f in new[] { "Visited Links", "Top Sites", "Top Sites-journal" })
                        freed += Files.Delete(Path.Combine(profileDir, f), ref failed);
                    break;
                case Kind.Cookies:
                    freed += Delete(Path.Combine(profileDir, "Network/Cookies"), CookiesSince, c, u, ref failed);
                    break;
                case Kind.Passwords:
                    freed += Delete(Path.Combine(profileDir, "Login Data"), PasswordsSince, c, u, ref failed);
                    // The same password statements run against both login databases, and their
                    // freed bytes add up.
                    freed += Delete(Path.Combine(profileDir, "Login Data For Account"), PasswordsSince, c, u, ref failed);
                    break;
                case Kind.Autofill:
                    freed += Delete(Path.Combine(profileDir, "Web Data"), AutofillSince, c, u, ref failed);
                    break;
            }
            return freed;
        }

        /// <summary>
        /// Works like ClearAutofill, but runs time-filtered statements.
        /// </summary>
        static long Delete(string path, string[] statements, long chromeTime, long unixTime, ref int failed)
        {
            if (!File.Exists(path)) return 0;
            long before = new FileInfo(path).Length;
            IntPtr db = Open(path, false);
            if (db == IntPtr.Zero) { failed++; return 0; }
            try
            {
                foreach (string sql in statements)
                    Exec(db, string.Format(sql, chromeTime, unixTime));
                if (!Exec(db, "VACUUM")) failed++;
            }
            finally { sqlite3_close(db); }
            return Math.Max(0, before - new FileInfo(path).Length);
        }

        public static IntPtr Open(string path, bool create)
        {
            IntPtr db;
            // The path goes in as null-terminated UTF-8, and a zero vfs selects the default one.
            int rc = sqlite3_open_v2(Utf8(path), out db, OpenReadWrite | (create ? OpenCreate : 0), IntPtr.Zero);
            // SQLite can hand back a handle even when opening fails, so it is closed here and
            // callers only ever see zero on failure.
            if (rc != 0) { if (db != IntPtr.Zero) sqlite3_close(db); return IntPtr.Zero; }
            return db;
        }

        /// <summary>
        /// Passing zero is accepted and does nothing, so callers can close the result of a failed
        /// Open.
        /// </summary>
        public static void Close(IntPtr db)
        {
            if (db != IntPtr.Zero) sqlite3_close(db);
        }

        public static bool Exec(IntPtr db, string sql)
        {
            IntPtr error;
            // A null callback throws away any rows, so only the return code matters. The error
            // message SQLite allocated is freed either way.
            int rc = sqlite3_exec(db, Utf8(sql), null, IntPtr.Zero, out error);
            if (error != IntPtr.Zero) sqlite3_free(error);
            return rc == 0;
        }

        // Read a single TEXT cell.
        public static string Scalar(IntPtr db, string sql)
        {
            string result = null;
            // Only the first column of the first row is stored, because once result is set it
            // stays. A NULL cell becomes an empty string, which also stops later rows from
            // overwriting it. Returning 0 lets SQLite finish the statement.
            RowCallback cb = delegate (IntPtr arg, int columns, IntPtr values, IntPtr names) {
                if (result == null && columns > 0)
                {
                    IntPtr p = Marshal.ReadIntPtr(values, 0);
                    result = (p == IntPtr.Zero) ? "" : FromUtf8(p);
                }
                return 0;
            };
            IntPtr error;
            // The return code is ignored, so both an error and an empty result give null.
            sqlite3_exec(db, Utf8(sql), cb, IntPtr.Zero, out error);
            if (error != IntPtr.Zero) sqlite3_free(error);
            // This keeps the delegate from being collected while native code can still call it.
            GC.KeepAlive(cb);
            return result;
        }

        static byte[] Utf8(string s)
        {
            // Native SQLite reads C strings, so a zero terminator is added before encoding.
            return Encoding.UTF8.GetBytes(s + "\0");
        }

        static string FromUtf8(IntPtr p)
        {
            // Counts bytes up to the terminator, so the copy leaves it out.
            int n = 0;
            while (Marshal.ReadByte(p, n) != 0) n++;
            byte[] b = new byte[n];
            Marshal.Copy(p, b, 0, n);
            return Encoding.UTF8.GetString(b);
        }
    }
}
