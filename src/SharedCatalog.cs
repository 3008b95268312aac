/*
 * Reads the shared-route manifest into a list of entries, each naming a route id, display name,
 * relative file path and expected SHA-256. Parse is all-or-nothing: any malformed entry, unsafe
 * path, duplicate id, wrong version or empty entry list returns null with one error message
 * instead of a partial catalog.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Glissade3D
{
    public sealed class SharedEntry
    {
        public string Id = "";
        public string Name = "";
        public string File = "";
        public string Sha256 = "";
    }

    public sealed class SharedCatalog
    {
        public const int FormatVersion = 1;
        public readonly List<SharedEntry> Entries = new List<SharedEntry>();
        public int Version;

        public static SharedCatalog Parse(string text, out string error)
        {
            error = "";
            if (string.IsNullOrWhiteSpace(text)) { error = "empty manifest"; return null; }
            ConfigNode root;
            // A leading byte-order mark is stripped before parsing.
            try { root = ConfigNode.Parse(text.TrimStart('\uFEFF')); }
            catch (Exception e) { error = "manifest parse: " + e.Message; return null; }
            if (root == null) { error = "manifest parse failed"; return null; }

            // Three layouts are accepted: the root itself named SharedRoutes, a SharedRoutes
            // child, or a root that directly holds Entry nodes.
            ConfigNode block = root.name == "SharedRoutes" ? root : root.GetNode("SharedRoutes");
            if (block == null && root.GetNodes("Entry").Length > 0) block = root;
            if (block == null) { error = "manifest has no SharedRoutes node"; return null; }

            SharedCatalog catalog = new SharedCatalog();
            // A missing or non-integer version counts as 0 and so is rejected as unsupported.
            if (!int.TryParse(block.GetValue("version"), NumberStyles.Integer, CultureInfo.InvariantCulture, out catalog.Version))
                catalog.Version = 0;
            if (catalog.Version != FormatVersion)
            {
                error = string.Format("unsupported manifest version {0}", catalog.Version);
                return null;
            }

            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (ConfigNode node in block.GetNodes("Entry"))
            {
                // Values are trimmed, backslashes in the path become forward slashes and the hash
                // is lowercased, so uppercase hex or backslash separators in the manifest still
                // pass the checks below.
                SharedEntry entry = new SharedEntry
                {
                    Id = (node.GetValue("id") ?? "").Trim(),
                    Name = (node.GetValue("name") ?? "").Trim(),
                    File = (node.GetValue("file") ?? "").Trim().Replace('\\', '/'),
                    Sha256 = (node.GetValue("sha256") ?? "").Trim().ToLowerInvariant()
                };
                // A SHA-256 digest in hex is exactly 64 characters, so any other length fails
                // before the character check.
                if (entry.Id.Length == 0 || entry.Name.Length == 0 || entry.File.Length == 0 || entry.Sha256.Length != 64)
                { error = "manifest entry is incomplete"; return null; }
                if (!IsHex(entry.Sha256)) { error = "manifest entry has a bad hash"; return null; }
                if (!IsSafeRelative(entry.File)) { error = "unsafe manifest path: " + entry.File; return null; }
                // Ids are compared ordinally, so "A" and "a" are distinct entries.
                if (!ids.Add(entry.Id)) { error = "duplicate id in manifest: " + entry.Id; return null; }
                catalog.Entries.Add(entry);
            }
            if (catalog.Entries.Count == 0) { error = "manifest has no entries"; return null; }
            return catalog;
        }

        private static bool IsHex(string value)
        {
            foreach (char c in value)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            return true;
        }

        private static bool IsSafeRelative(string path)
        {
            // Rejects rooted paths and any colon, which covers drive letters and scheme prefixes;
            // the manifest's own name at top level is refused as well.
            if (path.Length == 0 || path.StartsWith("/", StringComparison.Ordinal) || path.Contains(":")) return false;
            if (!path.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase)) return false;
            if (string.Equals(path, "index.cfg", StringComparison.OrdinalIgnoreCase)) return false;
            // Splitting on '/' catches empty and dot segments: "../x.cfg" and "a//b.cfg" fail
            // while "eve/approach.cfg" passes.
            foreach (string part in path.Split('/'))
                if (part.Length == 0 || part == "." || part == "..") return false;
            return true;
        }
    }
}
