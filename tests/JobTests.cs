/*
 * End-to-end tests that each start the host in a fresh temporary root and script a player's
 * clicks, keys, mouse moves and vessel placements. They check the printed window text, the
 * rendered objects, the log lines and the files under PluginData/Glissade3D. Some tests Play a
 * fixed script and split its prints; others Start and Send batches, so later commands can use
 * control numbers or screen positions read from an earlier print. Rows and Field read list rows
 * and editor values from a print's text. Every Game is disposed when its scope ends, which kills a
 * host that is still running.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace Glissade3D.Tests
{
    /// <summary>
    /// One test a job of shared/JOBS.md, played through the host example as a player would.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Used as the anchor for Game.Number, so a control such as Close is searched from the
        /// editor window's line onward and not matched in the main window above it.
        /// </summary>
        private const string EditorWindow = "window \"Edit\"";

        private static int Rows(string print)
        {
            // List rows are buttons whose labels start with "> " for the selected route or with
            // three spaces for the others.
            return Regex.Matches(print, "button \"(> |   )").Count;
        }

        private static double Field(string print, string name)
        {
            // Fields are printed as [name] = "value". A missing field leaves the group empty and
            // the parse throws.
            Match match = Regex.Match(print, @"\[" + name + @"\] = ""([^""]*)""");
            return double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        }

        [Fact]
        public void Job01_ToolbarButtonOpensTheWindowAndCloseDropsItAndSaves()
        {
            using Game game = new Game();
            // Saving is logged by the Close click, which runs after the second print, so that line
            // lands in the second print's text.
            string[] prints = Game.Prints(game.Play("print\ntoolbar\nprint\nclick Close\nprint"));
            Assert.DoesNotContain("window \"Glissade 3D\"", prints[0]);
            Assert.Contains("toolbar button: off", prints[0]);
            Assert.Contains("window \"Glissade 3D\"", prints[1]);
            Assert.Contains("toolbar button: on", prints[1]);
            Assert.Contains("[Glissade3D] settings saved", prints[1]);
            Assert.DoesNotContain("window \"Glissade 3D\"", prints[2]);
            Assert.Contains("toolbar button: off", prints[2]);
        }

        [Fact]
        public void Job02_TheListHoldsTheBodysRoutesFromEverySourceAndSearchFilters()
        {
            using Game game = new Game();
            // One extra runway comes from the custom runway file, and one more sits in a user
            // route file beside a route of its own.
            game.Write("PluginData/customRunways.cfg",
                "Runway\n{\n\tshortID = 36\n\tbody = Kerbin\n\thdg = 0\n\tgsLatitude = -0.1\n\tgsLongitude = 285\n}\n");
            game.Write("PluginData/Glissade3D/routes/mine.cfg", Game.RouteFile("mine", "My final", -0.05, 285.2, 70, 270) +
                "Runway\n{\n\tshortID = 18R\n\tbody = Kerbin\n\thdg = 180\n\tgsLatitude = 0.1\n\tgsLongitude = 285.3\n}\n");
            string[] prints = Game.Prints(game.Play("toolbar\nprint\ntype Search 27\nprint"));
            Assert.Contains("> 09  90.4°  5.0 km  *\"", prints[0]);
            Assert.Contains("   27  270.4°  7.0 km  *\"", prints[0]);
            Assert.Contains("   36  0°", prints[0]);
            Assert.Contains("   18R  180°", prints[0]);
            Assert.Matches("   My final  270°  [0-9.]+ km\"", prints[0]);
            // Five rows: the two built-in runways, the custom 36, the 18R block from the route
            // file, and the user route.
            Assert.Equal(5, Rows(prints[0]));
            // The search keeps only "27" even though "My final" has heading 270, so search looks
            // at names and not at headings.
            Assert.Equal(1, Rows(prints[1]));
            Assert.Contains("   27  270.4°", prints[1]);
        }

        [Fact]
        public void Job03_AutoPicksTheNearestAlignedRouteAClickChoosesAndAutoReturns()
        {
            using Game game = new Game();
            // The vessel sits mid-strip, where both runways lie off their own headings.
            game.Write("PluginData/Glissade3D/routes/far-east.cfg", Game.RouteFile("far-east", "Far east", -0.049, 287.4, 70, 90));
            // The frames give the automatic choice time to run before the first print.
            string[] prints = Game.Prints(game.Play(
                "vessel -0.049 285.4 300 90 0\nframes 60\ntoolbar\nprint\nclick 27\nprint\nclick Auto (nearest)\nprint"));
            Assert.Contains("trajectory: Far east (auto)", prints[0]);
            Assert.Contains("> 27  270.4°", prints[1]);
            Assert.Contains("trajectory: 27 (manual)", prints[1]);
            Assert.Contains("trajectory: Far east (auto)", prints[2]);
            // The choice made again by Auto is written to settings.
            string settings = File.ReadAllText(game.Path("PluginData", "Glissade3D", "settings.cfg"));
            Assert.Contains("activeRouteId = far-east", settings);
            Assert.Contains("autoRoute = True", settings);
        }

        [Fact]
        public void Job04_GatesStandAlongThePathAndHideByKeyAndOnTheGround()
        {
            using Game game = new Game();
            // The route ends 2250 m out, with gates that widen from 20 by 10 near the end to the
            // right of the taper distance.
            game.Write("PluginData/Glissade3D/routes/taper.cfg", Game.RouteFile("taper", "Taper", -0.0486, 285.3, 70, 90.4,
                "\tmaxDistance = 2250\n\tendWidth = 20\n\tendHeight = 10\n\ttaperDistance = 1000\n"));
            string[] prints = Game.Prints(game.Play(
                "toolbar\nclick Taper\nprint\nkey Y\nprint\nkey Y\nprint\nvessel -0.05 285.2 70 90 0 landed\nframes 2\nprint"));
            string[] gates = prints[0].Split('\n').Where(line => line.StartsWith("object Glissade3DGate")).ToArray();
            // The first and last gates differ by a factor of two, 20×10 against 40×20.
            Assert.Equal(6, gates.Length);
            Assert.Contains("scale (20, 10, 1)", gates[0]);
            Assert.Contains("scale (40, 20, 1)", gates[5]);
            // Every gate sits at screen x 960, the centre column.
            Assert.All(gates, gate => Assert.Matches(@"at \(960\.0, [\d.]+\) depth \d{4}\.\d ", gate));
            // Y hides the gates and a second Y shows them again.
            Assert.Equal(0, Game.Count(prints[1], "object Glissade3DGate"));
            Assert.Equal(6, Game.Count(prints[2], "object Glissade3DGate"));
            // A landed vessel hides the gates with the default settings.
            Assert.Equal(0, Game.Count(prints[3], "object Glissade3DGate"));
        }

        [Fact]
        public void Job05_TheReadoutGivesDistanceDeviationAndVerticalSpeeds()
        {
            using Game game = new Game();
            CelestialBody kerbin = new CelestialBody { Radius = 600000 };
            // A point 5000 m from the runway anchor along 270.4°, the reverse of the 90.4°
            // approach, places the vessel 5 km out on the extended centreline.
            var start = RoutePath.OffsetLatLon(kerbin, -0.0486, 285.3, 270.4, 5000);
            string lat = start.lat.ToString("R", CultureInfo.InvariantCulture);
            string south = (start.lat - 0.02).ToString("R", CultureInfo.InvariantCulture);
            string lon = start.lon.ToString("R", CultureInfo.InvariantCulture);
            string[] prints = Game.Prints(game.Play("toolbar\nprint\n" +
                "vessel " + lat + " " + lon + " 700 90.4 80\nframes 15\nprint\n" +
                "vessel " + south + " " + lon + " 332 90.4 80\nframes 15\nprint"));
            Assert.Matches(@"09  Heading 90.4°  Angle 3.0° \| DME 5.0\d km \| LAT 0.0 m   VERT -2\d.\d m \| VS VS now 0.\d m/s, need -4.2 m/s", prints[0]);
            // On a 3° path from a 70 m anchor, 5 km out lies near 70 + 5000·tan 3° ≈ 332 m, so 700
            // m reads about 368 m high.
            Assert.Matches(@"LAT -?0.\d m   VERT 3\d\d.\d m", prints[1]);
            Assert.Matches(@"LAT 2\d\d.\d m", prints[2]);
        }

        [Fact]
        public void Job06_TheDefaultGlideslopeStepsClampsMovesTheRunwaysAndIsSaved()
        {
            using Game game = new Game();
            game.Start();
            // A slide to 4.26 shows as 4.3, with one decimal.
            Assert.Contains("Glideslope 4.3°", game.Send("toolbar\nslide Glideslope 4.26\nprint"));
            Assert.Contains("Glideslope 4.4°", game.Send("click +\nprint"));
            // A plain + steps by 0.1; with shift the step is 1.
            Assert.Contains("Glideslope 5.4°", game.Send("click shift++\nprint"));
            // A slide to 95 stops at 90, and + cannot go past it.
            Assert.Contains("Glideslope 90.0°", game.Send("slide Glideslope 95\nclick +\nprint"));
            // Holding - for half a second with 40 frames repeats the step twice, 90.0 down to
            // 89.8.
            string print = game.Send("hold - 0.5\nframes 40\nprint");
            Assert.Contains("Glideslope 89.8°", print);
            // The built-in runway 09 follows the default glideslope.
            Assert.Contains("09  Heading 90.4°  Angle 89.8°", print);
            Assert.Contains("defaultAngle = 89.8", File.ReadAllText(game.Path("PluginData", "Glissade3D", "settings.cfg")));
            game.Quit();
        }

        [Fact]
        public void Job07_AdvancedSettingsRebindHideDebugResetAndPersist()
        {
            using Game game = new Game();
            game.Start();
            // While waiting for a key, a lone shift press is ignored and the button still asks for
            // a key.
            Assert.Contains("button \"Press a key...\"", game.Send("toolbar\nclick Advanced\nclick Gates key: Y\nkey shift\nprint"));
            // Escape cancels the rebind and keeps Y.
            Assert.Contains("button \"Gates key: Y\"", game.Send("key Escape\nprint"));
            string print = game.Send("click Gates key: Y\nkey G\nkey Y\nprint");
            Assert.Contains("button \"Gates key: G\"", print);
            // Once rebound, Y no longer hides anything: all 21 gates remain until G is pressed.
            Assert.Equal(21, Game.Count(print, "object Glissade3DGate"));
            Assert.Equal(0, Game.Count(game.Send("key G\nprint"), "object Glissade3DGate"));
            print = game.Send("click Hide while on the ground\nclick Debug log\nframes 40\nprint");
            Assert.Contains("toggle \"Hide while on the ground\" = off", print);
            // The switch is logged at debug level, so the line appears right after debug logging
            // is turned on.
            Assert.Contains("[Glissade3D][DBG] debug logging toggled from window", game.Output);
            string settings = File.ReadAllText(game.Path("PluginData", "Glissade3D", "settings.cfg"));
            Assert.Contains("toggleKey = G", settings);
            Assert.Contains("hideWhenLanded = False", settings);
            game.Quit();

            using Game again = new Game();
            // The saved settings are copied into a second, fresh root to show they are read back
            // at start.
            again.Write("PluginData/Glissade3D/settings.cfg", settings);
            again.Start();
            print = again.Send("toolbar\nprint");
            Assert.Contains("button \"Gates key: G\"", print);
            Assert.Contains("toggle \"Debug log\" = on", print);
            // Reset also folds the Advanced section, which shows as the ▸ arrow.
            Assert.Contains("button \"Advanced ▸\"", again.Send("click Reset\nframes 40\nprint"));
            // Remembers how much output exists, so the check below sees only lines written after
            // Reset.
            int seen = again.Output.Length;
            again.Send("frames 60\nprint");
            Assert.DoesNotContain("[DBG]", again.Output.Substring(seen));
            settings = File.ReadAllText(again.Path("PluginData", "Glissade3D", "settings.cfg"));
            Assert.Contains("toggleKey = Y", settings);
            Assert.Contains("hideWhenLanded = True", settings);
            again.Quit();
        }

        [Fact]
        public void Job08_NewEditAndCopyOpenTheEditor()
        {
            using Game game = new Game();
            game.Write("PluginData/Glissade3D/routes/mine.cfg", Game.RouteFile("mine", "My final", -0.05, 285.2, 70, 270));
            game.Start();
            string print = game.Send("toolbar\nclick New trajectory\nprint");
            // A new trajectory starts from the selected runway 09, at 332 m and heading 90.4.
            Assert.Contains("label \"New trajectory: Kerbin route\"", print);
            Assert.Equal(332.0, Field(print, "alt"), 1);
            Assert.Equal(90.4, Field(print, "heading"), 1);
            Assert.Contains("button tip \"Copy\"", print);
            // The editor's own Close has to be found by number below the editor's anchor; Copy
            // then opens a copy of 09.
            print = game.Send("click " + Game.Number(print, "button \"Close\"", EditorWindow) + "\nclick Close without saving\nclick Copy\nprint");
            Assert.Contains("label \"New trajectory: 09 copy\"", print);
            Assert.Equal(90.4, Field(print, "heading"), 1);
            print = game.Send("click " + Game.Number(print, "button \"Close\"", EditorWindow) + "\nclick Close without saving\nclick Edit\nprint");
            Assert.Contains("label \"Edit: My final\"", print);
            // Closing an editor with no changes needs no confirmation.
            print = game.Send("click " + Game.Number(print, "button \"Close\"", EditorWindow) + "\nprint");
            Assert.DoesNotContain(EditorWindow, print);
            // A double click on a row opens it for editing.
            Assert.Contains("label \"Edit: My final\"", game.Send("dclick My final\nprint"));
            game.Quit();
        }

        [Fact]
        public void Job09_EditorValuesTypedSteppedWrappedClampedValidatedAndUndone()
        {
            using Game game = new Game();
            game.Start();
            string print = game.Send("vessel -0.05 285.2 332 90 0\ntoolbar\nclick New trajectory\nprint");
            // While the field is focused, the partial text "1." is kept as typed.
            Assert.Contains("[lat] = \"1.\"", print = game.Send("type Lat 1.\nprint"));
            // From vessel puts the latitude back to the vessel's -0.05. On unfocus, heading -10
            // wraps to 350 and angle 120 stops at 90; the + next to [alt] adds 1 m.
            print = game.Send("unfocus\nclick From vessel\ntype Heading -10\nunfocus\ntype Angle 120\nunfocus\nclick " +
                Game.Number(print, "repeat \"+\"", "[alt]") + "\nprint");
            Assert.Equal(-0.05, Field(print, "lat"), 5);
            Assert.Equal(350.0, Field(print, "heading"));
            Assert.Equal(90.0, Field(print, "angle"));
            Assert.Equal(333.0, Field(print, "alt"));
            // Holding + for half a second adds two more metres, 333 to 335.
            print = game.Send("hold " + Game.Number(print, "repeat \"+\"", "[alt]") + " 0.5\nprint");
            Assert.Equal(335.0, Field(print, "alt"));
            // Drop to ground sets the altitude to the terrain height, 70.
            Assert.Equal(70.0, Field(print = game.Send("click Drop to ground\nprint"), "alt"));
            print = game.Send("click " + Game.Number(print, "Advanced", EditorWindow) + "\ntype \"Gates to\" 6000\ntype \"Gates to\" 100\nprint");
            Assert.Contains("label \"! far distance must be larger than near distance\"", print);
            Assert.Contains("button \"Apply\" (disabled)", print);
            // 300 clears the error, so the near distance is below 300.
            print = game.Send("type \"Gates to\" 300\nprint");
            Assert.DoesNotContain("far distance", print);
            Assert.Contains("button \"Apply\"\n", print);
            // One ctrl+z after unfocus takes the far distance back to 10000, not to any value
            // typed before the last one.
            Assert.Equal(10000.0, Field(game.Send("unfocus\nkey ctrl+z\nprint"), "p_maxDistance"));
            // The Close number comes from the print taken before the undo.
            print = game.Send("click " + Game.Number(print, "button \"Close\"", EditorWindow) + "\nprint");
            Assert.Contains("label \"Unsaved changes. Close without saving?\"", print);
            game.Quit();
        }

        [Fact]
        public void Job10_TwoPointModeDerivesTheAngleAndUndoBringsABack()
        {
            using Game game = new Game();
            game.Start();
            string print = game.Send("vessel -0.05 285.2 332 90 0\ntoolbar\nclick New trajectory\nclick Switch mode\nframes 15\nprint");
            // Two-point mode places point A from the current path; its altitude is read back here
            // to check the undo.
            double seeded = Field(print, "aAlt");
            Assert.InRange(seeded, 800, 1100);
            Assert.Contains("Kerbin route  Heading 90°  Angle 3.0°", print);
            print = game.Send("type aAlt 1500\nunfocus\nframes 15\nprint");
            // Raising A to 1500 m makes the angle steeper, at 6-point-something degrees.
            Assert.Matches(@"Kerbin route  Heading 90°  Angle 6\.\d°", print);
            print = game.Send("key ctrl+z\nframes 15\nprint");
            Assert.Equal(seeded, Field(print, "aAlt"), 0);
            Assert.Contains("Kerbin route  Heading 90°  Angle 3.0°", print);
            print = game.Send("click Here\nframes 15\nprint");
            // Here moves A to the vessel, 332 m.
            Assert.Equal(332.0, Field(print, "aAlt"), 0);
            game.Quit();
        }

        [Fact]
        public void Job11_MarkersPickAndDragInTheWorld()
        {
            using Game game = new Game();
            game.Start();
            string print = game.Send("vessel -0.05 285.2 332 90 0\ntoolbar\nprint");
            Assert.DoesNotContain("GlissadePointArrow", print);
            print = game.Send("click New trajectory\nprint");
            // The point arrow is drawn only while the editor is open, and is yellow by default.
            Assert.Contains("colour (1.00, 0.85, 0.15, 1.00)", print.Split('\n').First(line => line.Contains("GlissadePointArrow")));
            Assert.Contains("labels\n  #", print);
            Assert.Contains("label \"B\"", print);
            // Click starts picking: a press and release at 960,200 puts the point on the ground,
            // 70 m.
            print = game.Send("click Click\nmouse 960 200\ndown\nup\nmouse 100 100\nprint");
            Assert.Equal(70.0, Field(print, "alt"));
            Assert.Contains("colour (1.00, 0.85, 0.15, 1.00)", print.Split('\n').First(line => line.Contains("GlissadePointArrow")));
            double lat = Field(print, "lat");
            float[] ground = Game.Screen(print, "GlissadeGroundMark");
            string x = ground[0].ToString(CultureInfo.InvariantCulture);
            string y = ground[1].ToString(CultureInfo.InvariantCulture);
            print = game.Send("mouse " + x + " " + y + "\nprint");
            // With the mouse over the ground mark, the arrow takes a lighter colour.
            Assert.Contains("colour (1.00, 0.89, 0.36, 1.00)", print.Split('\n').First(line => line.Contains("GlissadePointArrow")));
            // A 150 px drag to the right moves the point south.
            print = game.Send("down\nmouse " + (ground[0] + 150).ToString(CultureInfo.InvariantCulture) + " " + y + "\nup\nprint");
            Assert.True(Field(print, "lat") < lat - 0.0001, "the drag moves the point to the right, south");
            Assert.Equal(70.0, Field(print, "alt"));
            print = game.Send("type Alt 150\nunfocus\nframes 2\nprint");
            lat = Field(print, "lat");
            // The cone's apex is the point: below the cone's middle, on the line through the stem.
            float[] cone = Game.Screen(print, "GlissadePointArrow");
            float[] stem = Game.Screen(print, "GlissadePointStem");
            string[] scale = Regex.Match(print, @"GlissadePointArrow .* scale \(([\d.]+), ([\d.]+)").Groups.Cast<Group>().Select(g => g.Value).ToArray();
            string[] bar = Regex.Match(print, @"GlissadePointStem .* scale \(([\d.]+), ([\d.]+)").Groups.Cast<Group>().Select(g => g.Value).ToArray();
            float coneHalf = float.Parse(scale[2], CultureInfo.InvariantCulture) / 2f;
            float share = coneHalf / (coneHalf + float.Parse(bar[2], CultureInfo.InvariantCulture) / 2f);
            // The cone and stem centres are a cone half plus a stem half apart. The apex lies a
            // cone half beyond the cone centre, away from the stem. With halves 5 and 15 the share
            // is 0.25, so centres 80 px apart put the apex 20 px past the cone centre.
            string apexX = (cone[0] - (stem[0] - cone[0]) * share).ToString(CultureInfo.InvariantCulture);
            float apexY = cone[1] - (stem[1] - cone[1]) * share;
            // Screen y grows upward, so +40 drags the point up; Escape ends the drag before
            // release.
            print = game.Send("mouse " + apexX + " " + apexY.ToString(CultureInfo.InvariantCulture) + "\ndown\nmouse " + apexX + " " +
                (apexY + 40).ToString(CultureInfo.InvariantCulture) + "\nkey Escape\nprint");
            double raised = Field(print, "alt");
            Assert.True(raised > 160, "the vertical drag raises the point");
            // A vertical drag leaves the latitude alone.
            Assert.Equal(lat, Field(print, "lat"));
            print = game.Send("mouse " + apexX + " " + (apexY + 120).ToString(CultureInfo.InvariantCulture) + "\nup\nprint");
            // After Escape, further motion and the release leave the altitude where the drag
            // stopped.
            Assert.Equal(raised, Field(print, "alt"));
            game.Quit();
        }

        [Fact]
        public void Job12_ApplySavesTheRouteARenameMovesItsFileAndErrorsAreRefused()
        {
            using Game game = new Game();
            game.Start();
            string routes = game.Path("PluginData", "Glissade3D", "routes");
            string print = game.Send("toolbar\nclick New trajectory\ntype Name Long final\nclick Apply\nprint");
            Assert.Contains("> Long final  90.4°", print);
            Assert.Contains("trajectory: Long final (manual)", print);
            // The file name is made from the route's name.
            string text = File.ReadAllText(Path.Combine(routes, "long-final.cfg"));
            string id = Regex.Match(text, @"id = (\w+)").Groups[1].Value;
            game.Send("click Edit\ntype Name Longer final\nclick Apply\nprint");
            Assert.False(File.Exists(Path.Combine(routes, "long-final.cfg")));
            // After the rename, the file carries the new name's slug but keeps the same id.
            Assert.Contains("id = " + id, File.ReadAllText(Path.Combine(routes, "longer-final.cfg")));
            print = game.Send("click New trajectory\nprint");
            // A near distance above the far one blocks Apply, so no third file or apply log
            // appears.
            print = game.Send("click " + Game.Number(print, "Advanced", EditorWindow) + "\ntype \"Gates to\" 100\nclick Apply\nprint");
            Assert.Contains("label \"! far distance must be larger than near distance\"", print);
            Assert.Contains("button \"Apply\" (disabled)", print);
            string output = game.Quit();
            Assert.Equal(2, Game.Count(output, "[Glissade3D] route applied"));
            Assert.Single(Directory.GetFiles(routes));
        }

        [Fact]
        public void Job13_DeleteAsksThenRemovesTheUserRouteButNeverARunway()
        {
            using Game game = new Game();
            game.Write("PluginData/Glissade3D/routes/mine.cfg", Game.RouteFile("mine", "My final", -0.05, 285.2, 70, 270));
            game.Start();
            string print = game.Send("toolbar\nclick My final\nclick Delete\nprint");
            Assert.Contains("button \"Cancel\"", print);
            // The two built-in runways show their delete control disabled.
            Assert.Equal(2, Game.Count(print, "tip \"Delete\" (disabled)"));
            print = game.Send("click Cancel\nprint");
            Assert.True(File.Exists(game.Path("PluginData", "Glissade3D", "routes", "mine.cfg")));
            Assert.Contains("trajectory: My final (manual)", print);
            // The second Delete confirms the dialog; the selection then goes back to the automatic
            // choice.
            print = game.Send("click Delete\nclick Delete\nframes 15\nprint");
            Assert.False(File.Exists(game.Path("PluginData", "Glissade3D", "routes", "mine.cfg")));
            Assert.DoesNotContain("My final  ", print);
            Assert.Contains("(auto)", print);
            Assert.DoesNotContain("Exception", game.Quit());
        }

        [Fact]
        public void Job14_PauseStopsTimeAndLocksUntilPressedAgainClosedOrLeft()
        {
            using Game game = new Game();
            game.Start();
            string print = game.Send("toolbar\nclick Pause\nprint");
            // Pausing sets time scale 0 and holds a Glissade3DEditor lock; Paused shows it is on.
            Assert.Contains("time scale 0, locks: Glissade3DEditor", print);
            Assert.Contains("button \"Paused\"", print);
            Assert.Contains("time scale 1, locks: none", game.Send("click Paused\nprint"));
            print = game.Send("click New trajectory\nclick Pause\nprint");
            Assert.Contains("time scale 0", print);
            // Closing the editor ends the pause.
            print = game.Send("click " + Game.Number(print, "button \"Close\"", EditorWindow) + "\nclick Close without saving\nprint");
            Assert.Contains("time scale 1, locks: none", print);
            game.Send("click Pause\nprint");
            // Leaving flight while paused turns the pause off before settings are saved and the
            // flight closes.
            Assert.EndsWith("[Glissade3D] editor pause off\n[Glissade3D] settings saved: angle=3 auto=True active=nav-kerbin-09-90.4\n[host] flight closed\n", game.Quit());
        }

        [Fact]
        public void Job15_ReadingFromDiskMigratesLegacyRoutesAndSplitsMultiRouteFiles()
        {
            using Game game = new Game();
            game.Start();
            // Advanced is opened first so the disk button can be clicked; the legacy file is
            // written while the host runs.
            game.Send("toolbar\nclick Advanced\nprint");
            string folder = game.Path("PluginData", "Glissade3D");
            // Removing the version line makes this the legacy layout; the third route has no body
            // and is reported as invalid.
            game.Write("PluginData/Glissade3D/routes.cfg", string.Join("", new[]
            {
                Game.RouteFile("legacy1", "Old one", -0.05, 285, 70, 90), Game.RouteFile("legacy2", "Old two", -0.06, 285.1, 70, 90),
                "Route\n{\n\tname = no body\n}\n"
            }).Replace("version = 1\n", ""));
            string print = game.Send("click Read trajectories from disk\nprint");
            Assert.Contains(" Old one  90°", print);
            Assert.Contains(" Old two  90°", print);
            Assert.True(File.Exists(Path.Combine(folder, "routes", "old-one.cfg")));
            // The legacy file is renamed with a .migrated- suffix, not deleted.
            Assert.Single(Directory.GetFiles(folder, "routes.cfg.migrated-*"));
            Assert.False(File.Exists(Path.Combine(folder, "routes.cfg")));
            // A file holding several routes gets split up, and "legacy1" repeats an id that is
            // already loaded.
            game.Write("PluginData/Glissade3D/routes/pair.cfg", Game.RouteFile("p1", "Pair one", -0.05, 285, 70, 90) +
                Game.RouteFile("p2", "Pair two", -0.05, 285, 70, 270) + Game.RouteFile("legacy1", "Stolen", -0.05, 285, 70, 0));
            print = game.Send("click Read trajectories from disk\nprint");
            Assert.Contains(" Pair two  270°", print);
            // The duplicate id is refused, and the route loaded first keeps that id.
            Assert.DoesNotContain("Stolen", print);
            Assert.True(File.Exists(Path.Combine(folder, "routes", "pair.cfg.imported")));
            Assert.True(File.Exists(Path.Combine(folder, "routes", "pair-one.cfg")));
            string output = game.Quit();
            Assert.Contains("[Glissade3D] routes: legacy routes.cfg has an invalid route", output);
            Assert.Contains("[Glissade3D] routes: duplicate id legacy1 in pair.cfg", output);
        }

        [Fact]
        public void Job16_SharedTrajectoriesInstallFromTheAddressAndUninstall()
        {
            using Game game = new Game();
            string address;
            HttpListener server = Game.Serve(Game.SharedSample(), out address);
            // The address goes into the settings escaped with Uri.EscapeDataString.
            game.Write("PluginData/Glissade3D/settings.cfg", "sharedBaseUrl = " + Uri.EscapeDataString(address) + "\n");
            game.Start();
            string print = game.Send("toolbar\nclick Advanced\nclick Install shared trajectories\nwait 2\nprint");
            Assert.Contains("label \"2 installed, 0 updated, 0 skipped\"", print);
            Assert.Contains("   Island approach  92°", print);
            // The ↓ mark shows on shared routes.
            Assert.Matches("   Steep final 27  270.4°  [0-9.]+ km  ↓\"", print);
            Assert.Contains("label \"Shared trajectories: 2\"", print);
            // A second install skips both routes, which are already present and unchanged.
            Assert.Contains("label \"0 installed, 0 updated, 2 skipped\"", game.Send("click Install shared trajectories\nwait 2\nprint"));
            print = game.Send("click Uninstall shared trajectories\nclick Delete\nprint");
            Assert.Contains("label \"Removed 2, kept 0 modified\"", print);
            Assert.DoesNotContain("↓", print);
            server.Stop();
            // With the server stopped, installing reports a download failure in the window.
            Assert.Contains("Shared trajectories: download failed: ", game.Send("click Install shared trajectories\nwait 2\nprint"));
            game.Quit();
        }

        [Fact]
        public void Job17_TheWindowsSpeakTheGamesLanguage()
        {
            using Game german = new Game();
            german.Start("de");
            string print = german.Send("toolbar\nprint");
            Assert.Contains("Körper: Kerbin", print);
            Assert.Contains("tip \"Kopie\"", print);
            german.Quit();
            using Game brazilian = new Game();
            brazilian.Start("pt-BR");
            Assert.Contains("button \"Auto (mais próxima)\"", brazilian.Send("toolbar\nprint"));
            brazilian.Quit();
            using Game korean = new Game();
            korean.Start("ko");
            // Korean shows the English text.
            Assert.Contains("button \"Auto (nearest)\"", korean.Send("toolbar\nprint"));
            korean.Quit();
        }

        [Fact]
        public void Job18_SelfCheckPassesDebugLogsAndSharedAutoInstallRuns()
        {
            using Game game = new Game();
            // GLISSADE_SMOKE runs the self-check, and GLISSADE_DEBUG turns on debug logging from
            // the start.
            game.Start("en-us", "GLISSADE_SMOKE=1", "GLISSADE_DEBUG=1");
            string output = game.Send("frames 500\nprint") + game.Quit();
            // Output after Quit holds every line, including those written after the last print.
            output = game.Output;
            Assert.Contains("[Glissade3D][SMOKE] DONE failures=0", output);
            Assert.DoesNotContain("FAIL", output);
            Assert.Contains("[Glissade3D][DBG] shared base='" + SharedInstaller.DefaultBaseUrl + "'", output);

            using Game shared = new Game();
            string address;
            HttpListener server = Game.Serve(Game.SharedSample(), out address);
            shared.Write("PluginData/Glissade3D/settings.cfg", "sharedBaseUrl = " + Uri.EscapeDataString(address) + "\n");
            // GLISSADE_SHARED_AUTOINSTALL installs from the served folder without any click; the
            // wait lets it finish.
            shared.Start("en-us", "GLISSADE_SHARED_AUTOINSTALL=1");
            shared.Send("wait 6\nprint");
            server.Stop();
            Assert.Contains("[Glissade3D][SMOKE] shared autoinstall done status='2 installed, 0 updated, 0 skipped' managed=2", shared.Quit());
        }

        [Fact]
        public void Job19_TheMainMenuLogsOneDiagnosticsLine()
        {
            using Game game = new Game();
            // An empty script only starts the host and quits it.
            string output = game.Play("");
            // The text before the first "[host] flight" line belongs to the main menu.
            string menu = output.Split("[host] flight")[0];
            Assert.Equal(1, Game.Count(menu, "[Glissade3D] diagnostics:"));
            Assert.Contains("[Glissade3D] diagnostics: version=1.0.0.0, runwayNodes=3, unlit=True, translucent=True", menu);
        }
    }
}
