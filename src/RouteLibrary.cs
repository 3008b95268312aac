/*
 * Keeps the process-wide route list. On load, built-in runways from the game database and the
 * legacy config file are combined with imports and user routes from storage. Imports are
 * deduplicated by id, first source first, and then merged with user routes through
 * RouteStore.Merge. Saves and deletes go to storage first, and the in-memory list changes only
 * when storage reports success. LastError records only storage failures and is cleared on Reload.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Glissade3D {
    // Routes known to the plugin: game-file runways first, then user routes.
    public static class RouteLibrary {
        /// <summary>
        /// Reload clears this list and fills it again. UpsertUser and DeleteUser edit it in place.
        /// </summary>
        public static readonly List<Route> Routes = new List<Route>();
        public static string LastError { get; private set; } = "";

        // True when no route in the list has this id.
        public static bool IsNewId(string id) {
            return RouteStore.IndexOfId(Routes, id) < 0;
        }

        private static bool _loaded;
        private static RouteStorage _storage;

        private static string PluginDir {
            get {
                return Path.Combine(
                    KSPUtil.ApplicationRootPath, "PluginData", "Glissade3D");
            }
        }

        private static string LegacyPath {
            get {
                return Path.Combine(
                    KSPUtil.ApplicationRootPath, "PluginData", "customRunways.cfg");
            }
        }

        public static string RoutesDirectory {
            get { return Storage.RoutesDirectory; }
        }

        public static RouteStorage Storage {
            get {
                // Created on first access, rooted at PluginData/Glissade3D under the game root.
                return _storage ?? (_storage = new RouteStorage(PluginDir));
            }
        }

        /// <summary>
        /// Loads only once. Later calls return at once whatever angle they pass; use Reload to read
        /// everything again.
        /// </summary>
        public static void EnsureLoaded(double defaultAngle) {
            if (_loaded) {
                return;
            }
            _loaded = true;
            Reload(defaultAngle);
        }

        public static void Reload(double defaultAngle) {
            Routes.Clear();
            LastError = "";

            var imports = new List<Route>();
            // Ordinal comparison, so ids that differ only in case are treated as distinct. The
            // first occurrence of an id wins, which gives game-database runways priority over
            // legacy ones and legacy ones priority over storage imports.
            var importedIds = new HashSet<string>(StringComparer.Ordinal);

            foreach (Route route in LoadGameDatabaseRoutes(defaultAngle)) {
                if (importedIds.Add(route.Id)) {
                    imports.Add(route);
                }
            }
            foreach (Route route in LoadLegacyRoutes(defaultAngle)) {
                if (importedIds.Add(route.Id)) {
                    imports.Add(route);
                }
            }

            // Any notes from storage are logged before the list is built.
            StorageLoadResult result = Storage.Load(defaultAngle);
            foreach (string note in result.Notes) {
                UnityEngine.Debug.Log("[Glissade3D] routes: " + note);
            }
            foreach (Route route in result.Imported) {
                if (importedIds.Add(route.Id)) {
                    imports.Add(route);
                }
            }
            Routes.AddRange(RouteStore.Merge(imports, result.Routes));
            UnityEngine.Debug.Log(string.Format(
                "[Glissade3D] routes: {0} ({1} import, {2} user)",
                Routes.Count, imports.Count, result.Routes.Count));
            foreach (Route route in Routes) {
                UnityEngine.Debug.Log(string.Format(
                    "[Glissade3D]   {0} {1} id={2} hdg={3:0.#} angle={4:0.#} builtin={5}",
                    route.Body, route.DisplayName, route.Id,
                    route.HeadingDeg, route.AngleDeg, route.BuiltIn));
            }
        }

        public static List<Route> ForBody(string body) {
            return RouteStore.ForBody(Routes, body);
        }

        public static Route ById(string id) {
            return RouteStore.Find(Routes, id);
        }

        public static string PathFor(string id) {
            return Storage.PathFor(id);
        }

        /// <summary>
        /// Clears both in-memory flags, so the saved route keeps its own angle from then on. The
        /// list stores the passed instance itself: it replaces the entry in place when the id is
        /// already known and otherwise appends it.
        /// </summary>
        public static bool UpsertUser(Route route, out string error) {
            if (route == null) {
                error = "route is null";
                return false;
            }
            route.BuiltIn = false;
            route.AngleFromDefault = false;
            if (!Storage.Save(route, out error)) {
                LastError = error;
                return false;
            }
            int index = RouteStore.IndexOfId(Routes, route.Id);
            if (index >= 0) {
                Routes[index] = route;
            } else {
                Routes.Add(route);
            }
            return true;
        }

        /// <summary>
        /// Built-in routes are refused before storage is touched. The entry is removed from the
        /// list only after storage confirms the delete.
        /// </summary>
        public static bool DeleteUser(string id, out string error) {
            int index = RouteStore.IndexOfId(Routes, id);
            if (index < 0) {
                error = "route not found";
                return false;
            }
            Route route = Routes[index];
            if (route.BuiltIn) {
                error = "read-only route";
                return false;
            }
            if (!Storage.Delete(route, out error)) {
                LastError = error;
                return false;
            }
            Routes.RemoveAt(index);
            return true;
        }

        /// <summary>
        /// A failing lookup is logged and gives an empty list. Nodes that RunwayInfo cannot parse,
        /// or that FromRunway turns into null, are skipped.
        /// </summary>
        private static List<Route> LoadGameDatabaseRoutes(double defaultAngle) {
            var list = new List<Route>();
            ConfigNode[] nodes;
            try {
                nodes = GameDatabase.Instance.GetConfigNodes("Runway");
            } catch (Exception ex) {
                UnityEngine.Debug.LogError("[Glissade3D] runway lookup failed: " + ex.Message);
                return list;
            }
            if (nodes == null) {
                return list;
            }
            foreach (ConfigNode node in nodes) {
                RunwayInfo info;
                if (RunwayInfo.TryParse(node, out info)) {
                    Route route = RouteStore.FromRunway(info, defaultAngle);
                    if (route != null) {
                        list.Add(route);
                    }
                }
            }
            return list;
        }

        // Runways from the legacy PluginData/customRunways.cfg. The file is only read.
        private static List<Route> LoadLegacyRoutes(double defaultAngle) {
            var list = new List<Route>();
            if (!File.Exists(LegacyPath)) {
                return list;
            }
            try {
                ConfigNode root = ConfigIo.Load(LegacyPath);
                if (root == null) {
                    return list;
                }
                foreach (string key in new[] { "Runway", "NavUtilRunway" }) {
                    foreach (ConfigNode node in root.GetNodes(key)) {
                        RunwayInfo info;
                        if (RunwayInfo.TryParse(node, out info)) {
                            Route route = RouteStore.FromRunway(info, defaultAngle);
                            if (route != null) {
                                list.Add(route);
                            }
                        }
                    }
                }
                UnityEngine.Debug.Log(
                    string.Format("[Glissade3D] legacy runways imported: {0}", list.Count));
            } catch (Exception ex) {
                UnityEngine.Debug.LogError("[Glissade3D] legacy runway file failed: " + ex.Message);
            }
            return list;
        }
    }
}
