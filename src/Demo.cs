/*
 * Builds a fixed list of seven Profile objects from an inline table, working out each one's cache
 * sizes and recent sizes from a single megabyte figure, without reading anything from disk.
 */
using System.Collections.Generic;

namespace Tidr {
    // Stands in for a Chrome installation: seven made-up profiles with plausible
    // sizes, so no one's real browsing data shows up in a screenshot.
    public static class Demo {
        public static List<Profile> Profiles() {
            var made = new[] {
                new { Name = "Personal",      Email = "me@example.com",     Color = unchecked((int)0xFF1A73E8), Mb = 1240 },
                new { Name = "Work",          Email = "work@example.com",   Color = unchecked((int)0xFF188038), Mb = 865 },
                new { Name = "Online shop",   Email = "shop@example.com",   Color = unchecked((int)0xFFE8710A), Mb = 512 },
                new { Name = "School",        Email = "school@example.com", Color = unchecked((int)0xFF9334E6), Mb = 318 },
                new { Name = "Side project",  Email = "",                   Color = unchecked((int)0xFFD01884), Mb = 207 },
                new { Name = "Testing",       Email = "",                   Color = unchecked((int)0xFF12A4AF), Mb = 96 },
                new { Name = "Travel",        Email = "travel@example.com", Color = unchecked((int)0xFFF4511E), Mb = 41 },
            };
            var list = new List<Profile>();
            int n = 0;
            foreach (var m in made) {
                // Folder names follow position: Default, then Profile 1, Profile 2 and so on. An
                // empty email becomes null, which is how a profile with no account looks.
                var p = new Profile { Dir = n == 0 ? "Default" : "Profile " + n, FullPath = "", Name = m.Name, Email = m.Email == "" ? null : m.Email, Color = m.Color };
                // Multiplying by 1048576L first keeps the arithmetic in long. For Personal, 1240
                // MB gives a cache of 910163968 bytes (70%) and a code cache of 390070272 bytes,
                // the remainder.
                long cache = m.Mb * 1048576L * 7 / 10, code = m.Mb * 1048576L - cache;
                // Deep cache is half of the code figure and sits outside the megabyte total.
                p.Sizes[Kind.Cache] = cache; p.Sizes[Kind.CodeCache] = code; p.Sizes[Kind.DeepCache] = code / 2;
                foreach (var k in new[] { Kind.History, Kind.Cookies, Kind.Passwords, Kind.Autofill }) p.Sizes[k] = 0;
                foreach (var k in Kinds.All) {
                    long s = p.Sizes[k];
                    // Each kind gets four increasing fractions of its full size: a twentieth, a
                    // sixth, a half and four fifths.
                    p.Recent[k] = new[] { s / 20, s / 6, s / 2, s * 4 / 5 };
                }
                list.Add(p); n++;
            }
            return list;
        }
    }
}
