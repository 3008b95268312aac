/*
 * Tracks which routes were installed from the shared catalog and the hash of each as written,
 * persisted in a small config file. The installer reads this to tell untouched installed routes,
 * which it may update or remove, from ones the user has since edited or that were never installed
 * from the catalog.
 */
using System;
using System.Collections.Generic;

namespace Glissade3D
{
    public sealed class SharedInstalledEntry
    {
        public string Id = "";
        public string Name = "";
        public string Hash = ""; // hash we wrote; reference edit detection
    }

    /// <summary>Non-secret local ownership sidecar in PluginData. It is not shared/source config.</summary>
    public sealed class SharedInstallState
    {
        public const int FormatVersion = 1;
        /// <summary>
        /// Keyed by route id with ordinal, case-sensitive comparison; empty ids are never stored,
        /// so lookups for null or empty ids always miss.
        /// </summary>
        private readonly Dictionary<string, SharedInstalledEntry> _entries = new Dictionary<string, SharedInstalledEntry>(StringComparer.Ordinal);
        /// <summary>
        /// Yields the stored entry objects themselves, so changing one updates the state, and
        /// adding or removing entries while enumerating this throws.
        /// </summary>
        public IEnumerable<SharedInstalledEntry> Entries { get { return _entries.Values; } }
        public int Count { get { return _entries.Count; } }

        public bool Contains(string id) { return !string.IsNullOrEmpty(id) && _entries.ContainsKey(id); }
        public bool TryGet(string id, out SharedInstalledEntry entry) { return _entries.TryGetValue(id ?? "", out entry); }
        public void Set(string id, string name, string hash)
        {
            if (string.IsNullOrEmpty(id)) return;
            // Replaces any existing entry for that id with a new object.
            _entries[id] = new SharedInstalledEntry { Id = id, Name = name ?? "", Hash = hash ?? "" };
        }
        public bool Remove(string id) { return !string.IsNullOrEmpty(id) && _entries.Remove(id); }

        /// <summary>
        /// Load never throws: a missing, unreadable or malformed file gives an empty state, and
        /// exceptions are logged as warnings.
        /// </summary>
        public static SharedInstallState Load(string path)
        {
            SharedInstallState state = new SharedInstallState();
            try
            {
                ConfigNode root = ConfigIo.Load(path);
                if (root == null) return state;
                // Same three accepted layouts as the manifest: a root named SharedInstalled, a
                // child of that name, or a root directly holding Entry nodes.
                ConfigNode block = root.name == "SharedInstalled" ? root : root.GetNode("SharedInstalled");
                if (block == null && root.GetNodes("Entry").Length > 0) block = root;
                if (block == null) return state;
                foreach (ConfigNode node in block.GetNodes("Entry"))
                {
                    SharedInstalledEntry entry = new SharedInstalledEntry
                    {
                        Id = (node.GetValue("id") ?? "").Trim(),
                        Name = (node.GetValue("name") ?? "").Trim(),
                        Hash = (node.GetValue("hash") ?? "").Trim()
                    };
                    // Entries without an id are skipped; a repeated id keeps the last one read.
                    if (entry.Id.Length > 0) state._entries[entry.Id] = entry;
                }
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[Glissade3D] shared state load failed: " + e.Message); }
            return state;
        }

        public bool Save(string path, out string error)
        {
            ConfigNode root = new ConfigNode("SharedInstalled");
            // The version is written, but Load does not check it.
            root.AddValue("version", FormatVersion.ToString());
            foreach (SharedInstalledEntry entry in _entries.Values)
            {
                ConfigNode node = new ConfigNode("Entry");
                node.AddValue("id", entry.Id);
                node.AddValue("name", entry.Name);
                node.AddValue("hash", entry.Hash);
                root.AddNode(node);
            }
            return ConfigIo.Save(root, path, true, out error);
        }
    }
}
