/*
 * Tests the geometry helpers directly against the library types, without the host. They cover
 * deviation from an approach path and its gate frames, route paths built on a body of radius
 * 600000 with terrain at 70, marker sizes on screen, and picking world points through a camera.
 * The picking test sets the global active vessel and mouse position, and restores both in a
 * finally block so nothing is left set after it ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Glissade3D;
using UnityEngine;
using Xunit;

namespace Glissade3D.Tests
{
    public class GeometryTests
    {
        private static CelestialBody Kerbin()
        {
            // Each test builds its own body, so changes such as the position set by the picking
            // test stay within that test.
            return new CelestialBody { bodyName = "Kerbin", Radius = 600000, TerrainHeight = 70 };
        }

        [Fact]
        public void DeviationIsPositiveBehindAboveAndRightOfThePath()
        {
            // Heading and up are given with lengths 2 and 5; the asserts below expect a unit Right
            // and distances in metres.
            ApproachPath path = new ApproachPath(new Vec(0, 0, 0), new Vec(2, 0, 0), new Vec(0, 5, 0), 3);
            Vec onPath = path.PointAt(1000);
            Deviation d = path.Deviate(onPath);
            // A point made by PointAt lies on the path, so only the along distance, 1000, is
            // nonzero.
            Assert.Equal((1000.0, 0.0, 0.0), (Math.Round(d.Along, 6), Math.Round(d.Lateral, 6), Math.Round(d.Vertical, 6)));
            Deviation above = path.Deviate(onPath + new Vec(0, 10, 0));
            // Raising the point 10 m straight up splits it across the 3° tilted frame: along gains
            // 10·sin 3° ≈ 0.52 and vertical is 10·cos 3° ≈ 9.99.
            Assert.Equal((1000.52, 9.99), (Math.Round(above.Along, 2), Math.Round(above.Vertical, 2)));
            Assert.Equal(5.0, path.Deviate(onPath + path.Right * 5).Lateral, 9);
            // With heading +X and up +Y, the right side is -Z.
            Assert.Equal(-1.0, path.Right.Z, 9);
            // 1000 m along the ground at 3° gives a slant of 1000 / cos 3° ≈ 1001.37, and
            // HorizontalFrom turns it back into 1000.
            Assert.Equal(1001.37, path.SlantFrom(1000), 2);
            Assert.Equal(1000.0, path.HorizontalFrom(path.SlantFrom(1000)), 9);
        }

        [Fact]
        public void GateFramesStayOrthonormalUpToVertical()
        {
            // Covers a shallow slope, a steep negative one, and an exactly vertical one, where
            // forward and world up are parallel; the frame must still be orthogonal with a unit
            // up.
            foreach (double angle in new[] { 3.0, -89.0, 90.0 })
            {
                GateFrame frame = new ApproachPath(new Vec(0, 0, 0), new Vec(1, 0, 0), new Vec(0, 1, 0), angle).GateAt(100);
                Assert.Equal(0.0, Vec.Dot(frame.Forward, frame.Up), 6);
                Assert.Equal(1.0, frame.Up.Length, 6);
            }
            Assert.Equal(-1.0, new ApproachPath(new Vec(0, 0, 0), new Vec(1, 0, 0), new Vec(0, 1, 0), 90).GateAt(0).Up.Z, 6);
        }

        [Fact]
        public void RoutePathsStandOnTheBodyAndWarnOfTheTerrain()
        {
            CelestialBody body = Kerbin();
            // 10 km east on a 600000 m radius is 10000/600000 rad ≈ 0.95493°, so longitude 359.99
            // becomes 360.94493, which wraps to 0.94493.
            var ahead = RoutePath.OffsetLatLon(body, 0, 359.99, 90, 10000);
            Assert.Equal((0.0, 0.94493), (Math.Round(ahead.lat, 9), Math.Round(ahead.lon, 5)));
            // Starting at the pole, where east has no fixed direction, must still give a finite
            // longitude.
            Assert.True(RouteMath.IsFinite(RoutePath.OffsetLatLon(body, 90, 0, 90, 10).lon));
            Route route = new Route { Body = "Kerbin", Lat = 0, Lon = 0, AltMsl = 500, HeadingDeg = 90, AngleDeg = 3 };
            ApproachPath path = RoutePath.Build(route, body, 5);
            Assert.Equal(3.0, path.AngleDeg);
            // A route heading of 90° maps to +Z in this world frame.
            Assert.Equal(1.0, path.Heading.Z, 6);
            Assert.Equal(500.0, body.GetAltitude(RoutePath.ToVector3d(path.Origin)), 6);
            route.AngleFromDefault = true;
            // With AngleFromDefault the default angle passed in, 5, replaces the route's own 3.
            Assert.Equal(5.0, RoutePath.Build(route, body, 5).AngleDeg);
            Assert.Null(RoutePath.Build(null, body, 5));
            Func<Route, string[]> warnings = r =>
            {
                List<RouteProblem> problems = new List<RouteProblem>();
                RoutePath.AddTerrainWarnings(r, body, 5, problems);
                return problems.Select(p => p.Key).ToArray();
            };
            // At 500 m the path clears the 70 m terrain, so there is no warning.
            Assert.Empty(warnings(route));
            route.AltMsl = 70;
            // An anchor level with the terrain height gives the terrain warning alone.
            Assert.Equal(new[] { "warn_terrain" }, warnings(route));
            route.AltMsl = 60;
            // Below the terrain, the anchor warning is listed ahead of the terrain warning.
            Assert.Equal(new[] { "warn_anchor_underground", "warn_terrain" }, warnings(route));
            route.Lat = double.NaN;
            // A NaN latitude gives no warnings at all.
            Assert.Empty(warnings(route));
        }

        [Fact]
        public void MarkerSpanClampsItsPixelsAndWorldSize()
        {
            // Marker size stays between 24 and 220 pixels: 10 m hits the upper bound, 1e6 m the
            // lower one, and 40000 m lands in between at 35.
            Assert.Equal((220.0, 24.0, 35.0), (MarkerScale.Pixels(10), MarkerScale.Pixels(1e6), MarkerScale.Pixels(40000)));
            // World size is bounded too: 0.6 m when very near and 400 m when far.
            Assert.Equal((0.6, 400.0), (MarkerScale.Span(1, 60, 1080), MarkerScale.Span(10000, 60, 1080)));
            // At 100 m with a 60° field over 1080 px, one pixel covers 2·100·tan 30° / 1080 ≈
            // 0.1069 m, and 220 px of that is ≈ 23.52 m.
            Assert.Equal(23.52, MarkerScale.Span(100, 60, 1080), 2);
            // A zero field of view and a zero screen height must give the same value as 60° over 1
            // px.
            Assert.Equal(MarkerScale.WorldPerPixel(100, 60, 1), MarkerScale.WorldPerPixel(100, 0, 0));
            Assert.Equal(220 / 1080.0, MarkerScale.ScreenFraction(100, 60), 9);
        }

        [Fact]
        public void WorldPickerConvertsMovesAndPicksOnTheGround()
        {
            CelestialBody body = Kerbin();
            // The camera stands 100 m over sea level at lat 0, lon 0, at the world origin.
            body.position = new Vector3d(-600100, 0, 0);
            Vessel vessel = new GameObject("vessel").AddComponent<Vessel>();
            vessel.mainBody = body;
            FlightGlobals.ActiveVessel = vessel;
            Camera camera = new GameObject("camera").AddComponent<Camera>();
            Vector3 down = new Vector3(-1, 0, 0);
            Vector3 north = new Vector3(0, 1, 0);
            try
            {
                double lat;
                double lon;
                double alt;
                Vector3d world = body.GetWorldSurfacePosition(10, -20, 500);
                WorldPicker.ToLatLonAlt(body, world, out lat, out lon, out alt);
                // Longitude -20 comes back as 340, wrapped into the 0–360 range.
                Assert.Equal((10.0, 340.0, 500.0), (Math.Round(lat, 9), Math.Round(lon, 9), Math.Round(alt, 6)));
                Assert.Equal(0.0, (body.GetWorldSurfacePosition(lat, lon, alt) - world).magnitude, 6);
                // GroundPoint lies at the body's terrain height, 70.
                Assert.Equal(70.0, body.GetAltitude(WorldPicker.GroundPoint(body, 1, 2)), 6);
                Vector3 render = WorldPicker.ToRender(new Vector3(1, 2, 3), new Vector3d(1000.5, 0, 0), new Vector3d(1010.5, 5, 0));
                // The input vector is moved by the difference between the two points: (1,2,3) +
                // (10,5,0) = (11,7,3).
                Assert.Equal((11f, 7f, 3f), (render.x, render.y, render.z));

                // The camera looks straight down with north at the top of the screen; 960,540 is
                // the centre of the 1920×1080 screen these tests use.
                camera.transform.SetPositionAndRotation(Vector3.zero, Quaternion.LookRotation(down, north));
                Input.mousePosition = new Vector3(960, 540, 0);
                Vector3d hit;
                Assert.True(WorldPicker.TryPick(camera, new Vector3d(0, 1000, 0), out hit));
                Assert.Equal((70.0, 0.0), (Math.Round(body.GetAltitude(hit), 3), Math.Round(body.GetLatitude(hit), 6)));
                Vector3d ground = WorldPicker.GroundPoint(body, 0, 0);
                Vector3d up = new Vector3d(1, 0, 0);
                Assert.True(WorldPicker.TryGroundMove(body, camera, new Vector2(1400, 540), ground, up, out hit));
                // The ground plane lies 70 m above the surface radius, at x = -600100 + 600070 =
                // -30, and a point right of centre ends up on the +Z side.
                Assert.Equal(-30.0, hit.x, 3);
                Assert.True(hit.z > 10);
                // A plane through x = 50 lies behind a camera looking toward -X, so the ray never
                // reaches it.
                Assert.False(WorldPicker.TryGroundMove(body, camera, new Vector2(960, 540), new Vector3d(50, 0, 0), up, out hit));

                // Now the camera looks north with +X up; 960,1080 is the centre of the top edge,
                // since screen y grows upward.
                camera.transform.SetPositionAndRotation(Vector3.zero, Quaternion.LookRotation(north, -down));
                Input.mousePosition = new Vector3(960, 1080, 0);
                Assert.True(WorldPicker.TryPick(camera, new Vector3d(0, 1000, 0), out hit));
                // The top edge points 30° above the horizon, so the ray meets y = 1000 at x =
                // 1000·tan 30° ≈ 577.35.
                Assert.Equal((1000.0, 577.35), (Math.Round(hit.y, 3), Math.Round(hit.x, 2)));
                // A point behind the camera cannot be picked.
                Assert.False(WorldPicker.TryPick(camera, new Vector3d(0, -1000, 0), out hit));
                // From the screen centre the ray runs parallel to the ground plane and never meets
                // it.
                Assert.False(WorldPicker.TryGroundMove(body, camera, new Vector2(960, 540), ground, up, out hit));
                Vector3d center = body.GetWorldSurfacePosition(0.1, 0, 100);
                Assert.True(WorldPicker.TryVerticalMove(body, camera, new Vector2(960, 1080), center, out hit));
                Assert.Equal((0.1, 0.0), (Math.Round(body.GetLatitude(hit), 9), Math.Round(body.GetLongitude(hit), 9)));
                // The point lies about 1047 m north (0.1° of 600000 m). The top-edge ray rises
                // about 1047·tan 30° ≈ 605 m over that distance, so it lands near 700 m altitude.
                Assert.InRange(body.GetAltitude(hit), 600, 800);
                camera.transform.SetPositionAndRotation(Vector3.zero, Quaternion.LookRotation(-down, north));
                // Looking straight up along the point's own vertical, the vertical move must
                // report failure.
                Assert.False(WorldPicker.TryVerticalMove(body, camera, new Vector2(960, 540), new Vector3d(500, 0, 0), out hit));
            }
            finally
            {
                FlightGlobals.ActiveVessel = null;
                Input.mousePosition = Vector3.zero;
            }
        }
    }
}
