/*
 * String helpers that shorten hardware names and format byte counts in decimal units (1e9 = GB).
 * The WMI helpers return empty results instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Management;

namespace TaskManPerf {
    public static class Util {
        public static string Clean(string s) {
            if (string.IsNullOrEmpty(s)) return "";
            // Removes (R), [TM] and ( C ) style marks in any case, so "Intel(R) Core(TM) i7"
            // becomes "Intel Core i7".
            s = Regex.Replace(s, @"[\(\[]\s*(R|TM|C)\s*[\)\]]", "", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\s{2,}", " ").Trim();
            return s;
        }

        /// <summary>
        /// Truncates each newline-separated line on its own and trims every line.
        /// </summary>
        public static string Clip(string s, int max) {
            if (string.IsNullOrEmpty(s)) return "";
            var lines = s.Split('\n');
            for (int i = 0; i < lines.Length; i++) {
                var ln = lines[i].Trim();
                if (ln.Length > max) {
                    // Cuts at the last space before index max. If there is none, or it falls
                    // before max/2, it cuts hard at max-3, so max 10 turns "abcdefghijkl" into
                    // "abcdefg...".
                    int cut = ln.LastIndexOf(' ', max - 1);
                    if (cut < max / 2) cut = max - 3;
                    ln = ln.Substring(0, cut).TrimEnd(' ', '-', ',') + "...";
                }
                lines[i] = ln;
            }
            return string.Join("\n", lines);
        }

        public static string DiskSize(long b) {
            // Decimal units: 1.5e12 gives "1.5TB", 2.0004e12 gives "2TB", and 500107862016 gives
            // "500GB".
            if (b >= 1e12) return (b / 1e12).ToString("0.#", CultureInfo.InvariantCulture) + "TB";
            return Math.Round(b / 1e9).ToString("0", CultureInfo.InvariantCulture) + "GB";
        }

        public static string DiskBrand(string model) {
            if (string.IsNullOrEmpty(model)) return "";
            // Only the first token, split on spaces or underscores, is examined.
            string first = model.Trim().Split(new char[] { ' ', '_' })[0];
            string up = first.ToUpperInvariant();
            if (up.StartsWith("WD")) return "WD";
            if (up.StartsWith("SAMSUNG")) return "Samsung";
            if (up.StartsWith("INTEL")) return "Intel";
            if (up.StartsWith("CRUCIAL") || up.StartsWith("CT")) return "Crucial";
            if (up.StartsWith("KINGSTON")) return "Kingston";
            // A bare "ST" prefix counts only when a digit follows, as in "ST1000DM010".
            if (up.StartsWith("SEAGATE") || (up.StartsWith("ST") && up.Length >= 3 && char.IsDigit(up[2]))) return "Seagate";
            if (up.StartsWith("SK") || up.StartsWith("HYNIX")) return "SK hynix";
            if (up.StartsWith("MICRON") || up.StartsWith("MTFD")) return "Micron";
            if (up.StartsWith("SANDISK")) return "SanDisk";
            if (up.StartsWith("TOSHIBA")) return "Toshiba";
            if (up.StartsWith("KIOXIA")) return "Kioxia";
            if (up.StartsWith("ADATA")) return "ADATA";
            if (up.StartsWith("LITEON")) return "Lite-On";
            // If no prefix matches, a plain 2-12 character token that starts with a letter is
            // returned as typed; otherwise the result is empty.
            if (first.Length >= 2 && first.Length <= 12 && Regex.IsMatch(first, @"^[A-Za-z][A-Za-z0-9-]*$")) return first;
            return "";
        }

        public static string GB(double bytes) {
            // 8.5e9 gives "8.5 GB", 512e6 gives "512 MB", and anything below 1e6 is shown as whole
            // bytes.
            if (bytes >= 1e9) return (bytes / 1e9).ToString("0.0", CultureInfo.InvariantCulture) + " GB";
            if (bytes >= 1e6) return (bytes / 1e6).ToString("0", CultureInfo.InvariantCulture) + " MB";
            return ((int)bytes) + " B";
        }

        public static string GBc(double bytes) {
            // Compact form: from 10 GB up it is rounded to whole GB (12.4e9 gives "12GB"), below
            // that one optional decimal is used (8.5e9 gives "8.5GB"), and under 1e6 it shows KB.
            if (bytes >= 1e9) { double g = bytes / 1e9; return (g >= 10 ? Math.Round(g).ToString("0", CultureInfo.InvariantCulture) : g.ToString("0.#", CultureInfo.InvariantCulture)) + "GB"; }
            if (bytes >= 1e6) return Math.Round(bytes / 1e6).ToString("0", CultureInfo.InvariantCulture) + "MB";
            return Math.Round(bytes / 1e3).ToString("0", CultureInfo.InvariantCulture) + "KB";
        }

        public static string WmiScalar(string wql, string prop) {
            List<string> l = WmiList(wql, prop);
            // Returns null when the query yields no non-null value.
            return l.Count > 0 ? l[0] : null;
        }

        /// <summary>
        /// Null property values are skipped. If the query throws, the values gathered so far are
        /// returned, which may be none.
        /// </summary>
        public static List<string> WmiList(string wql, string prop) {
            var l = new List<string>();
            try {
                using (var s = new ManagementObjectSearcher(wql))
                    foreach (ManagementObject o in s.Get()) {
                        object v = o[prop];
                        if (v != null) l.Add(v.ToString());
                    }
            } catch { }
            return l;
        }
    }
}
