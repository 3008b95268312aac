/*
 * Checks the route data layer: reading and writing Route config nodes, RouteDraft's bounded undo
 * history, slug and unique-name generation, turning runway records into built-in routes and
 * merging them with user routes, and parsing runway nodes. The Node helper builds the ConfigNode
 * inputs that ReadFrom and RunwayInfo.TryParse consume, and each fact asserts both the accepted
 * and the rejected shapes.
 */
using System.Collections.Generic;
using System.Linq;
using Glissade3D;
using Xunit;

namespace Glissade3D.Tests
{
    public class RouteTests
    {
        /// <summary>
        /// The key is the text before the first '=' and the value is everything after it, both
        /// trimmed, so a value may itself contain '='.
        /// </summary>
        public static ConfigNode Node(params string[] pairs)
        {
            ConfigNode node = new ConfigNode("Route");
            foreach (string pair in pairs) node.AddValue(pair.Split('=')[0].Trim(), pair.Substring(pair.IndexOf('=') + 1).Trim());
            return node;
        }

        [Fact]
        public void ReadFromRejectsAMissingBodyOrPointAndDefaultsTheRest()
        {
            Assert.Null(Route.ReadFrom(null));
            // A missing body or coordinate, or a NaN or infinite one, rejects the whole node.
            Assert.Null(Route.ReadFrom(Node("lat = 1", "lon = 2")));
            Assert.Null(Route.ReadFrom(Node("body = Kerbin", "lon = 2")));
            Assert.Null(Route.ReadFrom(Node("body = Kerbin", "lat = NaN", "lon = 2")));
            Assert.Null(Route.ReadFrom(Node("body = Kerbin", "lat = 1", "lon = Infinity")));
            // Other fields fall back to defaults instead. The alt value 'high' becomes 0, and the
            // comma in '1,5' is not accepted, so width keeps its 40 default, while '1e3' parses as
            // 1000. A 12-character Id is generated and copied into Name.
            Route route = Route.ReadFrom(Node("body = Kerbin", "lat = 1.5", "lon = -2", "alt = high", "spacing = 1e3", "width = 1,5"));
            Assert.Equal(12, route.Id.Length);
            Assert.Equal(route.Id, route.Name);
            Assert.Equal((1.5, -2.0, 0.0, 90.0, 3.0), (route.Lat, route.Lon, route.AltMsl, route.HeadingDeg, route.AngleDeg));
            Assert.Equal((1000f, 40f), (route.Spacing, route.Width));
        }

        [Fact]
        public void WriteToAndReadFromKeepTheRouteUnderSameData()
        {
            Route route = new Route
            {
                Id = "r1", Name = "Long final", Body = "Kerbin", Lat = -0.0486123456789, Lon = 285.3, AltMsl = 70.12345,
                HeadingDeg = 90.4, AngleDeg = 3.25, MinDistance = 300.5f, MaxDistance = 8000f, Spacing = 450f, Width = 35f,
                Height = 18f, EndWidth = 20f, EndHeight = 9f, TaperDistance = 1200f, BuiltIn = true, AngleFromDefault = true
            };
            ConfigNode node = new ConfigNode("Route");
            route.WriteTo(node);
            Route back = Route.ReadFrom(node);
            Assert.True(back.SameData(route));
            // BuiltIn and AngleFromDefault are not written to the node, and SameData still notices
            // a 0.01 change in taper distance.
            Assert.False(back.BuiltIn || back.AngleFromDefault);
            back.TaperDistance = 1200.01f;
            Assert.False(back.SameData(route));
            Assert.False(route.SameData(null));
        }

        [Fact]
        public void DraftUndoesInOrderKeepsFiftyStepsAndCancelRestores()
        {
            Route source = new Route { Id = "r1", Body = "Kerbin", HeadingDeg = 10 };
            // The draft edits a copy, so the source keeps heading 10 through all sixty changes.
            RouteDraft draft = new RouteDraft(source, false);
            Assert.False(draft.IsDirty);
            Assert.False(draft.Undo());
            for (int i = 1; i <= 60; i++)
            {
                draft.BeginChange("step " + i);
                draft.Draft.HeadingDeg = 10 + i;
            }
            Assert.Equal((RouteDraft.MaxUndo, "step 60", true), (draft.UndoCount, draft.LastLabel, draft.IsDirty));
            Assert.Equal(10.0, source.HeadingDeg);
            // Only the last MaxUndo snapshots are kept. One undo returns the heading from before
            // step 60, which is 69. Undoing to the end stops at 20, the state before step 11,
            // because the snapshots for steps 1 to 10 were dropped.
            Assert.True(draft.Undo());
            Assert.Equal(69.0, draft.Draft.HeadingDeg);
            while (draft.Undo()) { }
            Assert.Equal(20.0, draft.Draft.HeadingDeg);
            draft.Draft.HeadingDeg = 99;
            draft.BeginChange("again");
            // Cancel throws away both the unsaved edits and the history, restoring the source's
            // heading.
            draft.Cancel();
            Assert.Equal((10.0, false, false), (draft.Draft.HeadingDeg, draft.CanUndo, draft.IsDirty));
            // A draft with no source and a true flag starts dirty with a new 12-character Id.
            RouteDraft fresh = new RouteDraft(null, true);
            Assert.True(fresh.IsDirty);
            Assert.Equal(12, fresh.Draft.Id.Length);
        }

        [Fact]
        public void SlugsAreLowercaseDashedCutAndNeverReserved()
        {
            // Slugs are lowercased, whitespace runs become one dash, repeated dashes collapse,
            // underscores stay and other symbols drop. An empty result becomes 'route-' plus the
            // id's last six characters, or 'route-new' when there is no id. A reserved device name
            // gets a leading underscore, and an overlong slug is cut with no trailing dash.
            Assert.Equal("long-final-approach", RouteNaming.Slug("  Long Final  Approach ", "id"));
            Assert.Equal("a-b_c", RouteNaming.Slug("A--B_c!", "id"));
            Assert.Equal("route-abcdef", RouteNaming.Slug("!!!", "123abcdef"));
            Assert.Equal("route-new", RouteNaming.Slug(null, null));
            Assert.Equal("_con", RouteNaming.Slug("CON", "id"));
            Assert.Equal(new string('x', 63), RouteNaming.Slug(new string('x', 63) + " y", "id"));
        }

        [Fact]
        public void UniqueStemsAndNamesCountUpIgnoringCase()
        {
            Assert.Equal("long-final", RouteNaming.UniqueStem("long-final", "id", null));
            Assert.Equal("long-final-3", RouteNaming.UniqueStem("long-final", "id", new[] { "Long-Final", "long-final-2", null }));
            // The stem 'a' and 'a-2' through 'a-999' are all taken, so counting gives up and the
            // id's last six characters, '567890', are used instead.
            IEnumerable<string> full = new[] { "a" }.Concat(Enumerable.Range(2, 998).Select(n => "a-" + n));
            Assert.Equal("a-567890", RouteNaming.UniqueStem("a", "1234567890", full));
            // The unnamed route counts under its Id 'x', and names compare ignoring case, so the
            // trimmed ' X ' also needs the '(2)' suffix.
            List<Route> routes = new List<Route> { new Route { Name = "09 copy" }, new Route { Id = "x", Name = "" } };
            Assert.Equal("09 copy (2)", RouteStore.UniqueName("09 copy", routes));
            Assert.Equal("X (2)", RouteStore.UniqueName(" X ", routes));
            Assert.Equal("Route", RouteStore.UniqueName(null, null));
        }

        [Fact]
        public void RunwaysBecomeReadOnlyRoutesThatCopyAndMergeUnderUserRoutes()
        {
            RunwayInfo runway = new RunwayInfo { Body = "Kerbin", ShortId = "09 L", HeadingDeg = 90.04 };
            // A built-in Id joins the lowercased body, the lowercased short id with spaces turned
            // into underscores, and the heading to one decimal.
            Assert.Equal("nav-kerbin-09_l-90.0", RouteStore.BuiltInId(runway));
            Route builtIn = RouteStore.FromRunway(runway, 3.5);
            Assert.True(builtIn.BuiltIn && builtIn.AngleFromDefault);
            Route copy = RouteStore.Duplicate(builtIn, new[] { builtIn });
            Assert.NotEqual(builtIn.Id, copy.Id);
            Assert.Equal(("09 L copy", false, false, 3.5), (copy.Name, copy.BuiltIn, copy.AngleFromDefault, copy.AngleDeg));
            Route claimed = new Route { Id = builtIn.Id, Name = "claimed", BuiltIn = true };
            // A user route that reuses a built-in Id replaces that route and is marked not
            // built-in, and a built-in with an empty Id is dropped. ForBody matches the body name
            // ignoring case.
            Assert.Equal(new[] { claimed, copy }, RouteStore.Merge(new[] { builtIn, new Route { Id = "" } }, new[] { claimed, copy }));
            Assert.False(claimed.BuiltIn);
            Assert.Equal(new[] { builtIn }, RouteStore.ForBody(new[] { builtIn, new Route { Body = "Mun" } }, "KERBIN"));
        }

        [Fact]
        public void RunwayRecordsNeedBodyHeadingAndGlideslopePoint()
        {
            RunwayInfo info;
            Assert.False(RunwayInfo.TryParse(null, out info));
            Assert.NotNull(info);
            // Each of body, hdg, gsLatitude and gsLongitude is required, and even a failed parse
            // leaves info non-null.
            Assert.False(RunwayInfo.TryParse(Node("hdg = 90", "gsLatitude = 0", "gsLongitude = 0"), out info));
            Assert.False(RunwayInfo.TryParse(Node("body = Kerbin", "gsLatitude = 0", "gsLongitude = 0"), out info));
            Assert.False(RunwayInfo.TryParse(Node("body = Kerbin", "hdg = 90", "gsLongitude = 0"), out info));
            Assert.False(RunwayInfo.TryParse(Node("body = Kerbin", "hdg = 90", "gsLatitude = 0"), out info));
            Assert.True(RunwayInfo.TryParse(Node("body = Kerbin", "hdg = 90", "gsLatitude = 1", "gsLongitude = 2",
                "outerMarkerDist = far", "middleMarkerDist = 1500", "custom = TRUE", "ident = #ksc"), out info));
            // An unparsable outer marker falls back to 10000 and the unset inner marker to 200.
            // Custom accepts 'TRUE' but not 'yes', and an ident of '#ksc' shows as 'RWY' while
            // 'KSC' is kept.
            Assert.Equal((10000.0, 1500.0, 200.0, true, "RWY"), (info.OuterMarker, info.MiddleMarker, info.InnerMarker, info.Custom, info.DisplayName));
            Assert.True(RunwayInfo.TryParse(Node("body = Kerbin", "hdg = 90", "gsLatitude = 1", "gsLongitude = 2", "custom = yes", "ident = KSC"), out info));
            Assert.Equal((false, "KSC"), (info.Custom, info.DisplayName));
        }
    }
}
