/*
 * Turns route names into file-name stems. Slug lowercases the name, keeps letters, digits and
 * underscores, and collapses every other run of characters into one dash. It caps the stem at 64
 * characters, falls back to part of the id when nothing is left, and prefixes Windows device names
 * with an underscore. UniqueStem then adds a numeric suffix when the stem is already taken.
 */
using System;
using System.Collections.Generic;

namespace Glissade3D {
    // File names for user routes.
    public static class RouteNaming {
        public const int MaxStem = 64;

        // Device names that Windows reserves as file names.
        private static readonly HashSet<string> Reserved =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
                "con", "prn", "aux", "nul",
                "com1", "com2", "com3", "com4", "com5", "com6", "com7", "com8", "com9",
                "lpt1", "lpt2", "lpt3", "lpt4", "lpt5", "lpt6", "lpt7", "lpt8", "lpt9"
            };

        // "Long Final  Approach" -> "long-final-approach". The id names the stem
        // when nothing else is left.
        public static string Slug(string name, string id) {
            // lastDash collapses runs of separators into one dash. The sb.Length test drops
            // leading ones. Example: "--A/B" becomes "a-b".
            var sb = new System.Text.StringBuilder();
            bool lastDash = false;
            string trimmed = (name ?? "").Trim();
            for (int i = 0; i < trimmed.Length; i++) {
                char c = char.ToLowerInvariant(trimmed[i]);
                if (char.IsLetterOrDigit(c) || c == '_') {
                    sb.Append(c);
                    lastDash = false;
                } else if (c == '-' && sb.Length > 0 && !lastDash) {
                    sb.Append('-');
                    lastDash = true;
                } else if (sb.Length > 0 && !lastDash) {
                    sb.Append('-');
                    lastDash = true;
                }
            }
            string stem = sb.ToString().Trim('-');
            if (stem.Length > MaxStem) {
                // A cut can end on a dash, so the end is trimmed again.
                stem = stem.Substring(0, MaxStem).TrimEnd('-');
            }
            if (stem.Length == 0) {
                stem = "route-" + ShortId(id);
            }
            // This check runs after truncation and fallback, on the final stem. The set ignores
            // case.
            if (Reserved.Contains(stem)) {
                stem = "_" + stem;
            }
            return stem;
        }

        public static string UniqueStem(string slug, string id,
                                        IEnumerable<string> taken) {
            // Comparison ignores case, so an existing "Approach" blocks "approach". Null and empty
            // names are ignored.
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (taken != null) {
                foreach (string name in taken) {
                    if (!string.IsNullOrEmpty(name)) {
                        used.Add(name);
                    }
                }
            }
            if (!used.Contains(slug)) {
                return slug;
            }
            // Tries "slug-2" up to "slug-999". Only after all of those are taken does it append
            // the short id.
            for (int n = 2; n < 1000; n++) {
                string candidate = slug + "-" + n;
                if (!used.Contains(candidate)) {
                    return candidate;
                }
            }
            return slug + "-" + ShortId(id);
        }

        private static string ShortId(string id) {
            if (string.IsNullOrEmpty(id)) {
                return "new";
            }
            // Uses the last six characters of the id, or "new" when there is no id.
            return id.Length <= 6 ? id : id.Substring(id.Length - 6);
        }
    }
}
