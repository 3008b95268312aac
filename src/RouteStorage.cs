using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Glissade3D
{
    /// <summary>
    /// Route repository rooted at PluginData/routes.
    ///
    /// Every route is one .cfg file. New files use a readable slug plus a stable id suffix; old
    /// dd78...cfg hash names remain valid and are kept unless edit/rename requires a new path.
    /// </summary>
    public sealed class RouteStorage
    {
        private readonly string _routesDir;
        private readonly string _legacyPath;
        /// <summary>
        /// Maps a route id to the file it was loaded from or last written to. Ordinal, so ids that
        /// differ only in case are separate routes. Scan rebuilds it on every Load.
        /// </summary>
        private readonly Dictionary<string, string> _paths = new Dictionary<string, string>(StringComparer.Ordinal);

        public string RoutesDirectory { get { return _routesDir; } }

        public RouteStorage(string pluginDataDir)
        {
            _routesDir  = Path.Combine(pluginDataDir, "routes");
            _legacyPath = Path.Combine(pluginDataDir, "routes.cfg");
        }

        /// <summary>Absolute path of a known route file, or empty if the route is new/unknown.</summary>
        public string PathFor(string id)
        {
            string path;
            // Empty rather than null means "not on disk yet", so WriteRoute chooses a fresh file
            // stem.
            if (string.IsNullOrEmpty(id) || !_paths.TryGetValue(id, out path)) return "";
            return path;
        }

        /// <summary>Scans the repository. The caller decides how to merge with the runway harvest.</summary>
        public StorageLoadResult Load(double defaultAngle)
        {
            // Cleared so a reload does not keep paths of files removed or moved outside the game.
            _paths.Clear();
            StorageLoadResult result = new StorageLoadResult();

            // Migration first: so the scan below already sees the migrated files.
            MigrateLegacy(defaultAngle, result);
            Scan(defaultAngle, result);
            return result;
        }

        public bool Save(Route route, out string error)
        {
            return WriteRoute(route, out error);
        }

        public bool Delete(Route route, out string error)
        {
            error = "";
            string path = PathFor(route.Id);
            if (string.IsNullOrEmpty(path))
            {
                _paths.Remove(route.Id);   // never saved yet - nothing on disk
                return true;
            }
            try
            {
                // A file that is already gone still counts as deleted, and the id mapping is
                // dropped either way.
                if (File.Exists(path)) File.Delete(path);
                _paths.Remove(route.Id);
                return true;
            }
            catch (Exception e) { error = e.Message; return false; }
        }

        // --- migration & scan ---

        private void MigrateLegacy(double defaultAngle, StorageLoadResult result)
        {
            if (!File.Exists(_legacyPath)) return;
            // An empty or half-migrated directory is inspectable data, not permission to overwrite
            // deterministic path derived from a route id. Never guess in either direction: leave the
            // legacy file untouched and tell the operator exactly why it was ignored.
            if (HasRouteFiles())
            {
                result.Notes.Add("legacy routes.cfg ignored: routes folder already has files");
                return;
            }

            ConfigNode legacy = ConfigIo.Load(_legacyPath);
            if (legacy == null) { result.Notes.Add("legacy routes.cfg unreadable"); return; }

            // Write every route first; archive the legacy file only after all writes succeeded.
            List<string> written = new List<string>();
            foreach (ConfigNode node in legacy.GetNodes("Route"))
            {
                Route route = Route.ReadFrom(node);
                if (route == null) { result.Notes.Add("legacy routes.cfg has an invalid route"); continue; }
                // As in the scan, a later route with an id already written is dropped with a note;
                // it stays in the archived file.
                if (PathFor(route.Id).Length > 0) { result.Notes.Add("duplicate id " + route.Id + " in routes.cfg"); continue; }

                route.BuiltIn = false;   // user data by definition
                route.AngleFromDefault = false;
                string error;
                if (!WriteRoute(route, out error))
                {
                    result.Notes.Add("migration failed: " + error);
                    // Roll back the files written so far. Migration is skipped once any .cfg
                    // exists, so leftovers would block every later retry.
                    foreach (string p in written) TryDelete(p);
                    return;
                }
                written.Add(PathFor(route.Id));
            }

            // The archive name ends in local time as yyyyMMdd-HHmmss with invariant digits. It no
            // longer matches routes.cfg and lies outside the routes folder, so it is neither
            // migrated nor scanned again.
            string migrated = _legacyPath + ".migrated-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            try
            {
                // If this move fails, the legacy file stays but is ignored on the next Load,
                // because route files now exist.
                File.Move(_legacyPath, migrated);
                result.Notes.Add(string.Format("migrated {0} route(s); old file is {1}", written.Count, Path.GetFileName(migrated)));
            }
            catch (Exception e)
            {
                result.Notes.Add("could not archive routes.cfg: " + e.Message);
            }
        }

        private void Scan(double defaultAngle, StorageLoadResult result)
        {
            if (!Directory.Exists(_routesDir)) return;

            // Sorted order decides which file keeps a duplicated id: the first file in ordinal,
            // case-insensitive order wins on every file system.
            var files = Directory.GetFiles(_routesDir, "*.cfg", SearchOption.AllDirectories)
                                 .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                                 .ToList();
            HashSet<string> seenIds = new HashSet<string>(StringComparer.Ordinal);
            var multi = new List<KeyValuePair<string, List<Route>>>();

            foreach (string path in files)
            {
                ConfigNode root = ConfigIo.Load(path);
                if (root == null) { result.Notes.Add("unreadable: " + Relative(path)); continue; }

                List<Route> fromFile = new List<Route>();
                foreach (ConfigNode node in root.GetNodes("Route"))
                {
                    Route route = Route.ReadFrom(node);
                    if (route == null) { result.Notes.Add("invalid route in " + Relative(path)); continue; }

                    route.BuiltIn = false;          // the flag saved in a file is never trusted
                    route.AngleFromDefault = false;
                    // A later route with an id already seen is dropped with a note. Its file is
                    // left unchanged.
                    if (!seenIds.Add(route.Id))
                    {
                        result.Notes.Add("duplicate id " + route.Id + " in " + Relative(path));
                        continue;
                    }
                    fromFile.Add(route);
                }

                // The new writer is a Route root, but in-file imports remain supported as well:
                // hand nav-util Runway/NavUtilRunway blocks enter our repository. The original file
                // is left untouched, so nav-util can still restore it independently.
                foreach (ConfigNode node in root.GetNodes())
                {
                    RunwayInfo runway;
                    if (!IsRunwayNode(node.name) || !RunwayInfo.TryParse(node, out runway)) continue;
                    // Runway imports are not entered in _paths. They go to Imported for the caller
                    // to merge.
                    Route route = RouteStore.FromRunway(runway, defaultAngle);
                    if (route != null) result.Imported.Add(route);
                }

                // A single-route file keeps its current path even if its name does not match the
                // route's slug.
                if (fromFile.Count == 1)
                {
                    result.Routes.Add(fromFile[0]);
                    _paths[fromFile[0].Id] = path;
                }
                else if (fromFile.Count > 1)
                {
                    multi.Add(new KeyValuePair<string, List<Route>>(path, fromFile));
                }
                else if (root.GetNodes("Route").Length == 0
                      && root.GetNodes("Runway").Length == 0
                      && root.GetNodes("NavUtilRunway").Length == 0)
                {
                    // Reached only when the file has no Route, Runway or NavUtilRunway nodes at
                    // all. Files whose routes were all invalid or duplicated have already been
                    // noted above.
                    result.Notes.Add("no routes in " + Relative(path));
                }
            }

            // Documented manual convenience: split every route into its own file, then archive the
            // original only after all new files exist.
            foreach (var file in multi)
            {
                // These routes are not in _paths yet, so each WriteRoute creates a new file with a
                // unique stem in the routes root.
                bool wroteAll = true;
                foreach (Route route in file.Value)
                {
                    string error;
                    if (!WriteRoute(route, out error))
                    {
                        wroteAll = false;
                        result.Notes.Add("import failed: " + error);
                        // On failure the original keeps its .cfg name. The next scan then sees the
                        // same ids twice and keeps whichever file sorts first.
                        break;
                    }
                }
                if (wroteAll)
                {
                    try
                    {
                        // Appending .imported takes the file out of the *.cfg scan, so it is split
                        // only once.
                        File.Move(file.Key, file.Key + ".imported");
                        result.Notes.Add("imported multi-route file " + Relative(file.Key));
                    }
                    catch (Exception e) { result.Notes.Add("could not archive " + Relative(file.Key) + ": " + e.Message); }
                }
                // Added even when the split failed, so the routes are still listed this session.
                result.Routes.AddRange(file.Value);
            }
        }

        // --- writing ---

        private bool WriteRoute(Route route, out string error)
        {
            error = "";
            if (route == null) { error = "route is null"; return false; }
            try
            {
                // Created on every write in case the folder was removed between saves.
                Directory.CreateDirectory(_routesDir);

                string current = PathFor(route.Id);
                string target = ResolvePath(route, current);
                ConfigNode root = new ConfigNode("GlissadeRoutes");
                root.AddValue("version", Route.FormatVersion.ToString(CultureInfo.InvariantCulture));
                ConfigNode node = new ConfigNode("Route");
                route.WriteTo(node);
                root.AddNode(node);
                if (!ConfigIo.Save(root, target, false, out error)) return false;

                // The mapping changes only after the new file is written, so a failed save leaves
                // the old file and mapping in place.
                _paths[route.Id] = target;
                // The old file is removed only after the new one exists. A failed delete is only
                // logged because the route is saved; the next Load will find the id twice.
                if (!string.IsNullOrEmpty(current) && !string.Equals(current, target, StringComparison.OrdinalIgnoreCase) && File.Exists(current))
                {
                    try { File.Delete(current); }
                    catch (Exception e) { UnityEngine.Debug.LogWarning("[Glissade3D] could not remove old route file " + current + ": " + e.Message); }
                }
                return true;
            }
            catch (Exception e) { error = e.Message; return false; }
        }

        /// <summary>Keep an existing filename during ordinary edit. Names may collide; ids decide.</summary>
        private string ResolvePath(Route route, string current)
        {
            string slug = RouteNaming.Slug(route.Name, route.Id);
            // A rename outgrows its file name, but ordinary parameter edits do not.
            if (!string.IsNullOrEmpty(current) && File.Exists(current))
            {
                // The file stem already equals the slug, so the route is written back to the same
                // file.
                if (string.Equals(Path.GetFileNameWithoutExtension(current), slug, StringComparison.OrdinalIgnoreCase))
                    return current;
                // Renames retain the existing stable id suffix instead of colliding with another
                // route named like that current file. Readable prefix; real identity inside cfg.
                string renamedDir = Path.GetDirectoryName(current) ?? _routesDir;
                string renamedStem = RouteNaming.UniqueStem(slug, route.Id, TakenStems(route.Id));
                return Path.Combine(renamedDir, renamedStem + ".cfg");
            }
            // Routes without a file start in the routes root.
            string stem = RouteNaming.UniqueStem(slug, route.Id, TakenStems(route.Id));
            return Path.Combine(_routesDir, stem + ".cfg");
        }

        /// <summary>File stems already occupied, ignoring the file that currently holds this route.</summary>
        private HashSet<string> TakenStems(string exceptId)
        {
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!Directory.Exists(_routesDir)) return taken;
            // The route's own file is excluded so it never collides with its current name.
            string own = PathFor(exceptId);
            // All subfolders are searched, so stems stay unique across the whole tree even though
            // renames keep their subfolder.
            foreach (string path in Directory.GetFiles(_routesDir, "*.cfg", SearchOption.AllDirectories))
                if (string.IsNullOrEmpty(own) || !string.Equals(path, own, StringComparison.OrdinalIgnoreCase))
                    taken.Add(Path.GetFileNameWithoutExtension(path));
            return taken;
        }

        /// <summary>Any .cfg file below the routes folder, readable or not, counts as existing route data.</summary>
        private bool HasRouteFiles()
        {
            return Directory.Exists(_routesDir) && Directory.EnumerateFiles(_routesDir, "*.cfg", SearchOption.AllDirectories).Any();
        }

        private string Relative(string path)
        {
            if (string.IsNullOrEmpty(_routesDir)) return path;
            // Paths outside the routes folder are reported in full. The prefix test is textual.
            if (!path.StartsWith(_routesDir, StringComparison.OrdinalIgnoreCase)) return path;
            return path.Substring(_routesDir.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        private static bool IsRunwayNode(string name)
        {
            return name == "Runway" || name == "NavUtilRunway";
        }

        private static void TryDelete(string path)
        {
            try { if (!string.IsNullOrEmpty(path) && File.Exists(path)) File.Delete(path); }
            catch (Exception) { }
        }
    }
}
