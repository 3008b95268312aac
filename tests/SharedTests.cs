/*
 * Covers the shared-routes flow. SharedCatalog.Parse validates a manifest of id, name, file and
 * sha256 entries. SharedInstaller.Install writes downloaded route files through RouteStorage into
 * the in-memory list and records their hashes in SharedInstallState, and Uninstall removes what
 * that state lists. Helpers build catalogs whose hashes match the bytes handed to Install;
 * changing the bytes afterwards is how a mismatch is made.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Glissade3D;
using Xunit;

namespace Glissade3D.Tests
{
    public class SharedTests
    {
        /// <summary>
        /// A well-formed sha256: 64 lowercase hex digits.
        /// </summary>
        private static readonly string Hash = new string('a', 64);

        private static string Entry(string id, string file, string hash)
        {
            // One tab-indented Entry node whose name is set equal to its id.
            return "\tEntry\n\t{\n\t\tid = " + id + "\n\t\tname = " + id + "\n\t\tfile = " + file + "\n\t\tsha256 = " + hash + "\n\t}\n";
        }

        private static string Manifest(params string[] entries)
        {
            // Version 1 is the only version Parse accepts.
            return "SharedRoutes\n{\n\tversion = 1\n" + string.Concat(entries) + "}\n";
        }

        private static SharedCatalog Catalog(Dictionary<string, byte[]> files)
        {
            string error;
            // Ids are the file names without .cfg, and hashes are computed from the given bytes,
            // so Install sees matching hashes unless the bytes change later.
            SharedCatalog catalog = SharedCatalog.Parse(Manifest(files.Select(f =>
                Entry(f.Key.Replace(".cfg", ""), f.Key, SharedHash.Bytes(f.Value))).ToArray()), out error);
            Assert.Equal("", error);
            return catalog;
        }

        private static byte[] File(string id, double heading)
        {
            // Only the id and heading vary; tests change the heading to make a different file for
            // the same id.
            return Encoding.UTF8.GetBytes(Game.RouteFile(id, "Route " + id, 0, 0, 70, heading));
        }

        [Fact]
        public void ParseRejectsEveryBadManifest()
        {
            // A missing version counts as 0. A 3-character or empty field is incomplete, while 64
            // non-hex characters make a bad hash. Paths fail when they climb out, are rooted,
            // carry a drive letter, have an empty segment after backslashes become slashes, are
            // not .cfg or are named index.cfg.
            foreach (var (text, expected) in new[]
            {
                ("  ", "empty manifest"),
                ("Other\n{\n}\n", "manifest has no SharedRoutes node"),
                (Manifest(Entry("a", "a.cfg", Hash)).Replace("version = 1", "version = 2"), "unsupported manifest version 2"),
                (Manifest(Entry("a", "a.cfg", Hash)).Replace("\tversion = 1\n", ""), "unsupported manifest version 0"),
                (Manifest(Entry("a", "", Hash)), "manifest entry is incomplete"),
                (Manifest(Entry("a", "a.cfg", "abc")), "manifest entry is incomplete"),
                (Manifest(Entry("a", "a.cfg", new string('g', 64))), "manifest entry has a bad hash"),
                (Manifest(Entry("a", "../a.cfg", Hash)), "unsafe manifest path: ../a.cfg"),
                (Manifest(Entry("a", "/a.cfg", Hash)), "unsafe manifest path: /a.cfg"),
                (Manifest(Entry("a", "c:a.cfg", Hash)), "unsafe manifest path: c:a.cfg"),
                (Manifest(Entry("a", "a\\\\b.cfg", Hash)), "unsafe manifest path: a//b.cfg"),
                (Manifest(Entry("a", "a.txt", Hash)), "unsafe manifest path: a.txt"),
                (Manifest(Entry("a", "index.cfg", Hash)), "unsafe manifest path: index.cfg"),
                (Manifest(Entry("a", "a.cfg", Hash), Entry("a", "b.cfg", Hash)), "duplicate id in manifest: a"),
                (Manifest(), "manifest has no entries")
            })
            {
                string error;
                Assert.Null(SharedCatalog.Parse(text, out error));
                Assert.Equal(expected, error);
            }
            string ok;
            // A manifest without the SharedRoutes wrapper and with a leading BOM still parses.
            // Backslashes become slashes, index.cfg is allowed inside a subfolder, and an
            // upper-case hash is lowered.
            SharedCatalog bare = SharedCatalog.Parse("\uFEFFversion = 1\n" + Entry("a", "sub\\index.cfg", Hash.ToUpperInvariant()), out ok);
            Assert.Equal(("sub/index.cfg", Hash), (bare.Entries[0].File, bare.Entries[0].Sha256));
        }

        /// <summary>
        /// A routes folder, the routes in memory and the install state, as the plug-in holds them.
        /// </summary>
        private sealed class Local
        {
            /// <summary>
            /// Each Local gets its own temp folder, so route files and state never leak between
            /// tests.
            /// </summary>
            public readonly string Dir = StorageTests.Temp();
            public readonly List<Route> Routes = new List<Route>();
            public readonly SharedInstallState State = new SharedInstallState();
            public readonly RouteStorage Storage;

            public Local() { Storage = new RouteStorage(Dir); }

            public string StatePath { get { return Path.Combine(Dir, "shared-installed.cfg"); } }

            /// <summary>
            /// The same storage, list and state go into every call, so a later Install sees what an
            /// earlier one wrote.
            /// </summary>
            public SharedInstallResult Install(SharedCatalog catalog, Dictionary<string, byte[]> files)
            {
                return SharedInstaller.Install(catalog, files, Storage, Routes, State, StatePath);
            }
        }

        [Fact]
        public void InstallAddsUpdatesAndKeepsModifiedConflictingAndBadEntries()
        {
            Local local = new Local();
            Dictionary<string, byte[]> files = new Dictionary<string, byte[]> { { "a.cfg", File("a", 90) }, { "b.cfg", File("b", 90) } };
            // A first install adds both routes to the list, writes their files and saves both
            // hashes to the state file.
            SharedInstallResult result = local.Install(Catalog(files), files);
            Assert.Equal((2, 2, 2), (result.Installed, local.Routes.Count, SharedInstallState.Load(local.StatePath).Count));
            Assert.True(System.IO.File.Exists(local.Storage.PathFor("a")));
            // Installing the same catalog again changes nothing, and both routes count as up to
            // date.
            Assert.Equal(2, local.Install(Catalog(files), files).UpToDate);

            // Next round: a's file changes upstream, b is edited locally, and a local route c
            // exists with the id the catalog now offers.
            files["a.cfg"] = File("a", 100);
            local.Routes.Single(r => r.Id == "b").HeadingDeg = 45;
            local.Routes.Add(new Route { Id = "c", Body = "Kerbin" });
            files["c.cfg"] = File("c", 90);
            result = local.Install(Catalog(files), files);
            // a, untouched locally, is updated and b, edited, is kept. c exists but was never
            // installed from the share, so it is a conflict and nothing new is installed.
            Assert.Equal((1, 1, 1, 0), (result.Updated, result.SkippedModified, result.SkippedConflict, result.Installed));
            Assert.Contains("heading = 100", System.IO.File.ReadAllText(local.Storage.PathFor("a")));
            // After the update only a is up to date; b and c stay skipped.
            Assert.Equal(1, local.Install(Catalog(files), files).UpToDate);

            // e.cfg holds a route with id 'other' rather than e. d's bytes are swapped after the
            // catalog is built, so its hash no longer matches.
            Dictionary<string, byte[]> wrong = new Dictionary<string, byte[]> { { "d.cfg", File("d", 90) }, { "e.cfg", File("other", 90) } };
            SharedCatalog catalog = Catalog(wrong);
            wrong["d.cfg"] = File("d", 91);
            Assert.Equal(new[] { "hash mismatch: d.cfg", "invalid route: e.cfg" }, local.Install(catalog, wrong).Notes);
            // An entry with no downloaded bytes is reported in Notes rather than failing the
            // install.
            wrong.Remove("d.cfg");
            Assert.Equal("not downloaded: d.cfg", local.Install(catalog, wrong).Notes[0]);
        }

        [Fact]
        public void UninstallRemovesUnmodifiedSharedRoutesAndKeepsModifiedOnes()
        {
            Local local = new Local();
            Dictionary<string, byte[]> files = new Dictionary<string, byte[]> { { "a.cfg", File("a", 90) }, { "b.cfg", File("b", 90) } };
            local.Install(Catalog(files), files);
            local.Routes.Single(r => r.Id == "b").HeadingDeg = 45;
            // Paths are taken before Uninstall, because PathFor returns empty once a route's file
            // is gone.
            string removed = local.Storage.PathFor("a");
            string kept = local.Storage.PathFor("b");
            // Uninstall deletes a's unchanged file, keeps b's edited one and empties the saved
            // state. A later install then adds only a, since b is now an ordinary local route.
            SharedUninstallResult result = SharedInstaller.Uninstall(local.Storage, local.Routes, local.State, local.StatePath);
            Assert.Equal((1, 1), (result.Removed, result.KeptModified));
            Assert.False(System.IO.File.Exists(removed));
            Assert.True(System.IO.File.Exists(kept));
            Assert.Equal(0, SharedInstallState.Load(local.StatePath).Count);
            Assert.Equal(1, local.Install(Catalog(files), files).Installed);
        }

        [Fact]
        public void InstallStateLoadsEachShapeAndSavesBack()
        {
            string dir = StorageTests.Temp();
            string path = Path.Combine(dir, "state.cfg");
            // A missing state file loads as empty.
            Assert.Equal(0, SharedInstallState.Load(path).Count);
            SharedInstallState state = new SharedInstallState();
            state.Set("a", "Alpha", "h1");
            state.Set("", "none", "h2");
            string error;
            Assert.True(state.Save(path, out error));
            SharedInstalledEntry entry;
            Assert.True(SharedInstallState.Load(path).TryGet("a", out entry));
            Assert.Equal(("Alpha", "h1"), (entry.Name, entry.Hash));
            // Hand-written state repeats id x and has an entry without an id. The later x wins and
            // the id-less entry is dropped, leaving one entry.
            System.IO.File.WriteAllText(path, "SharedInstalled\n{\n\tEntry\n\t{\n\t\tid = x\n\t\thash = 1\n\t}\n\tEntry\n\t{\n\t\tid = x\n\t\thash = 2\n\t}\n\tEntry\n\t{\n\t\tname = no id\n\t}\n}\n");
            SharedInstallState loaded = SharedInstallState.Load(path);
            Assert.Equal(1, loaded.Count);
            Assert.True(loaded.TryGet("x", out entry));
            Assert.Equal("2", entry.Hash);
        }
    }
}
