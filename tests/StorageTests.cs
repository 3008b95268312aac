/*
 * Checks RouteStorage and RouteLibrary against real temp folders. Routes are saved one per file
 * under routes/, named from the route name. A load scans those files, splits multi-route files,
 * imports Runway nodes and migrates a legacy routes.cfg once. The library test points the game
 * root at a temp folder and checks how game runways, custom runways and user files merge by id.
 */
using System;
using System.IO;
using System.Linq;
using Glissade3D;
using Xunit;

namespace Glissade3D.Tests
{
    public class StorageTests
    {
        /// <summary>
        /// Each call makes a unique folder. Deletion waits for process exit, so a test can reopen
        /// storage on the same folder.
        /// </summary>
        public static string Temp()
        {
            string dir = Path.Combine(Path.GetTempPath(), "glissade-rules-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Directory.Delete(dir, true);
            return dir;
        }

        private static void Write(string path, string text)
        {
            // Parent folders are created first, so tests can write into routes/ before any storage
            // exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        [Fact]
        public void SavedRoutesLoadBackAndARenameMovesTheFileKeepingTheId()
        {
            string dir = Temp();
            string error;
            RouteStorage storage = new RouteStorage(dir);
            Route route = new Route { Id = "r1", Name = "Long final", Body = "Kerbin", Lat = 1, Lon = 2 };
            Assert.True(storage.Save(route, out error));
            string first = storage.PathFor("r1");
            // The file name is the route name lower-cased with spaces turned to hyphens: 'Long
            // final' becomes long-final.cfg.
            Assert.Equal(Path.Combine(dir, "routes", "long-final.cfg"), first);
            route.Name = "Longer final";
            // Renaming moves the file on the next save; the old path is gone while id r1 maps to
            // the new one.
            Assert.True(storage.Save(route, out error));
            Assert.False(File.Exists(first));
            route.HeadingDeg = 100;
            Assert.True(storage.Save(route, out error));
            Assert.Equal(Path.Combine(dir, "routes", "longer-final.cfg"), storage.PathFor("r1"));
            // 'Longer Final' gives the same file name as r1, so r2 gets a -2 suffix instead of
            // overwriting it.
            Assert.True(storage.Save(new Route { Id = "r2", Name = "Longer Final", Body = "Kerbin" }, out error));
            Assert.EndsWith("longer-final-2.cfg", storage.PathFor("r2"));
            // A fresh storage on the same folder reads both files back, and r1 matches every field
            // including the later heading.
            StorageLoadResult loaded = new RouteStorage(dir).Load(3);
            Assert.Equal(2, loaded.Routes.Count);
            Assert.True(loaded.Routes.Single(r => r.Id == "r1").SameData(route));
            // Delete removes the file and forgets the path; deleting again still succeeds.
            Assert.True(storage.Delete(route, out error));
            Assert.False(File.Exists(Path.Combine(dir, "routes", "longer-final.cfg")));
            Assert.Equal("", storage.PathFor("r1"));
            Assert.True(storage.Delete(route, out error));
        }

        [Fact]
        public void ScanKeepsTheFirstFileOfAnIdSplitsMultiRouteFilesAndImportsRunways()
        {
            string dir = Temp();
            string routes = Path.Combine(dir, "routes");
            // a.cfg and B.cfg both declare id dup; only the first, from a.cfg, is kept, and B.cfg
            // is reported.
            Write(Path.Combine(routes, "a.cfg"), Game.RouteFile("dup", "First", 0, 0, 70, 90));
            Write(Path.Combine(routes, "B.cfg"), Game.RouteFile("dup", "Second", 0, 0, 70, 90));
            // c.cfg holds two routes and a Runway node. The routes are split out, the runway
            // becomes an imported route with an id built from body, short id and heading, and the
            // file is renamed to .imported.
            Write(Path.Combine(routes, "c.cfg"), Game.RouteFile("m1", "Multi one", 0, 0, 70, 90) + Game.RouteFile("m2", "Multi two", 0, 0, 70, 90) +
                "Runway\n{\n\tshortID = 18\n\tbody = Kerbin\n\thdg = 180\n\tgsLatitude = 0\n\tgsLongitude = 0\n}\n");
            Write(Path.Combine(routes, "d.cfg"), "nothing = here\n");
            StorageLoadResult result = new RouteStorage(dir).Load(3);
            Assert.Equal(new[] { "First", "Multi one", "Multi two" }, result.Routes.Select(r => r.Name));
            Assert.Equal("nav-kerbin-18-180.0", Assert.Single(result.Imported).Id);
            Assert.Equal(new[] { "duplicate id dup in B.cfg", "no routes in d.cfg", "imported multi-route file c.cfg" }, result.Notes);
            Assert.True(File.Exists(Path.Combine(routes, "c.cfg.imported")));
            // Reloading finds the split routes without importing again, since the multi-route file
            // was renamed away.
            result = new RouteStorage(dir).Load(3);
            Assert.Equal(new[] { "First", "Multi one", "Multi two" }, result.Routes.Select(r => r.Name));
            Assert.Empty(result.Imported);
        }

        [Fact]
        public void LegacyRoutesMigrateOnceAndNeverOverExistingRouteFiles()
        {
            string dir = Temp();
            string legacy = Path.Combine(dir, "routes.cfg");
            // Two valid routes and one Route without a body; the invalid one is reported and not
            // migrated.
            Write(legacy, Game.RouteFile("l1", "Old one", 0, 0, 70, 90) + Game.RouteFile("l2", "Old two", 0, 0, 70, 90) + "Route\n{\n\tname = no body\n}\n");
            StorageLoadResult result = new RouteStorage(dir).Load(3);
            Assert.Equal(new[] { "Old one", "Old two" }, result.Routes.Select(r => r.Name));
            Assert.Equal("legacy routes.cfg has an invalid route", result.Notes[0]);
            Assert.StartsWith("migrated 2 route(s); old file is routes.cfg.migrated-", result.Notes[1]);
            Assert.False(File.Exists(legacy));
            Assert.Single(Directory.GetFiles(dir, "routes.cfg.migrated-*"));
            // A legacy file written again is left in place and ignored because routes/ already has
            // files, so migration happens only once.
            Write(legacy, Game.RouteFile("l3", "Late", 0, 0, 70, 90));
            result = new RouteStorage(dir).Load(3);
            Assert.Equal(2, result.Routes.Count);
            Assert.Equal(new[] { "legacy routes.cfg ignored: routes folder already has files" }, result.Notes);
            Assert.True(File.Exists(legacy));
        }

        [Fact]
        public void TheLibraryMergesGameLegacyImportsAndUserRoutesAndKeepsRunways()
        {
            string root = Temp();
            // The library takes its paths from the game root, so the root is pointed at a temp
            // folder first.
            KSPUtil.ApplicationRootPath = root;
            string runway09 = "Runway\n{\n\tshortID = 09\n\tbody = Kerbin\n\thdg = 90\n\tgsLatitude = 0\n\tgsLongitude = 0\n}\n";
            Write(Path.Combine(root, "GameData", "runways.cfg"), runway09);
            // customRunways.cfg repeats runway 09 as a NavUtilRunway with longitude 1 and adds
            // runway 27.
            Write(Path.Combine(root, "PluginData", "customRunways.cfg"), runway09.Replace("Runway", "NavUtilRunway").Replace("= 0\n}", "= 1\n}") +
                "Runway\n{\n\tshortID = 27\n\tbody = Kerbin\n\thdg = 270\n\tgsLatitude = 0\n\tgsLongitude = 1\n}\n");
            Write(Path.Combine(root, "PluginData", "Glissade3D", "routes", "claim.cfg"), Game.RouteFile("nav-kerbin-27-270.0", "Claimed 27", 0, 1, 70, 270));
            Write(Path.Combine(root, "PluginData", "Glissade3D", "routes", "mine.cfg"), Game.RouteFile("mine", "Mine", 0, 2, 70, 90) +
                "Runway\n{\n\tshortID = 18\n\tbody = Kerbin\n\thdg = 180\n\tgsLatitude = 1\n\tgsLongitude = 0\n}\n");
            RouteLibrary.Reload(3);
            // The order is game runway, custom runway, runway imported from a user file, then user
            // routes. The game's 09 wins, so longitude stays 0, and claim.cfg, which shares runway
            // 27's id, replaces it as a user route.
            Assert.Equal(new[] { "nav-kerbin-09-90.0", "nav-kerbin-27-270.0", "nav-kerbin-18-180.0", "mine" }, RouteLibrary.Routes.Select(r => r.Id));
            Assert.Equal((0.0, "Claimed 27", false), (RouteLibrary.Routes[0].Lon, RouteLibrary.Routes[1].Name, RouteLibrary.Routes[1].BuiltIn));
            string error;
            // Built-in runways cannot be deleted and an unknown id fails. Deleting a user route
            // removes its file and drops it from the list, leaving three.
            Assert.False(RouteLibrary.DeleteUser("nav-kerbin-09-90.0", out error));
            Assert.Equal("read-only route", error);
            Assert.False(RouteLibrary.DeleteUser("nope", out error));
            Assert.True(RouteLibrary.DeleteUser("mine", out error));
            Assert.False(File.Exists(Path.Combine(root, "PluginData", "Glissade3D", "routes", "mine.cfg")));
            Assert.Equal(3, RouteLibrary.Routes.Count);
        }
    }
}
