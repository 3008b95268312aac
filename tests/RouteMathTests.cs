/*
 * Pins RouteMath's numeric rules with xUnit facts: gate counts and their cap, gate slant positions
 * and tapering sizes, validation keys and their order, fitting a route between two surface points,
 * and the spherical bearing, distance and longitude helpers. Several facts change one Route
 * between asserts, so each expected number is also a worked example of a formula.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Glissade3D;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Glissade3D.Tests
{
    public class RouteMathTests
    {
        /// <summary>
        /// Marks errors with '! ' and warnings with '? ' and keeps the order Validate returns, so
        /// the sequence asserts also check report order.
        /// </summary>
        private static string[] Keys(Route route)
        {
            return RouteMath.Validate(route).Select(problem => (problem.IsError ? "! " : "? ") + problem.Key).ToArray();
        }

        [Fact]
        public void GateCountFollowsSpacingAndClampsAtTheHardLimit()
        {
            // With spacing 500 over 250 to 10000 m the route asks for 21 gates. With spacing 10 it
            // asks for 977, which is above MaxGates, so GateCount returns the cap while
            // RequestedGateCount keeps the raw figure.
            Route route = new Route { MinDistance = 250f, MaxDistance = 10000f, Spacing = 500f };
            Assert.Equal(21, RouteMath.GateCount(route));
            route.Spacing = 10f;
            Assert.Equal(977, RouteMath.RequestedGateCount(route));
            Assert.Equal(RouteMath.MaxGates, RouteMath.GateCount(route));
            // Zero spacing over a huge span must saturate at int.MaxValue. A maximum of 100 below
            // the 250 minimum, or a NaN maximum, still gives one gate, and a null route gives
            // none.
            route.MaxDistance = float.MaxValue;
            route.Spacing = 0f;
            Assert.Equal(int.MaxValue, RouteMath.RequestedGateCount(route));
            route.MaxDistance = 100f;
            Assert.Equal(1, RouteMath.GateCount(route));
            route.MaxDistance = float.NaN;
            Assert.Equal(1, RouteMath.GateCount(route));
            Assert.Equal(0, RouteMath.GateCount(null));
        }

        [Fact]
        public void SlantsStartAtTheAnchorAndSizesTaperTowardThePinch()
        {
            // MinDistance and Spacing are left at their defaults of 250 and 500. Gate 0 is the
            // anchor at slant 0, gate 1 sits at 250, and each later gate adds 500, so gate 20 is
            // at 250 + 19 × 500 = 9750.
            Route route = new Route { Width = 40f, Height = 20f, EndWidth = 20f, EndHeight = 10f, TaperDistance = 1000f };
            Assert.Equal(new[] { 0f, 250f, 750f, 9750f }, new[] { 0, 1, 2, 20 }.Select(i => RouteMath.SlantOf(route, i)));
            float width;
            float height;
            RouteMath.SizeAt(route, 0f, out width, out height);
            Assert.Equal((20f, 10f), (width, height));
            RouteMath.SizeAt(route, 250f, out width, out height);
            // The expected width is not the linear 25. Here 3.125 of the 20 m gap is 0.15625,
            // which equals 3t² − 2t³ at t = 250/1000 = 0.25, so the taper eases in.
            Assert.Equal(23.125f, width, 3);
            RouteMath.SizeAt(route, 1000f, out width, out height);
            Assert.Equal((40f, 20f), (width, height));
            // A taper distance of 0.01 m leaves even the anchor gate at full size.
            route.TaperDistance = 0.01f;
            RouteMath.SizeAt(route, 0f, out width, out height);
            Assert.Equal((40f, 20f), (width, height));
            // Gate 2 lands at 250.5, half a metre past gate 1, so the negative spacing is replaced
            // by 0.5.
            route.Spacing = -5f;
            Assert.Equal(250.5f, RouteMath.SlantOf(route, 2));
        }

        [Fact]
        public void ValidateReportsEachErrorAndWarning()
        {
            Assert.Empty(Keys(new Route { Body = "Kerbin" }));
            Assert.Equal(new[] { "! err_no_route" }, RouteMath.Validate(null).Select(p => "! " + p.Key));
            RouteMath.Validate(new Route(), null);
            // Each field breaks exactly one rule, so the expected list fixes both which errors
            // fire and the order they are reported in.
            Route bad = new Route
            {
                Lat = double.NaN, HeadingDeg = 361, AngleDeg = -91, MinDistance = 500f, MaxDistance = 400f,
                Spacing = 0.8f, Width = 0.4f, EndWidth = 0.2f, TaperDistance = 500f
            };
            Assert.Equal(new[] { "! err_no_body", "! err_bad_point", "! err_heading", "! err_angle", "! err_distance",
                "! err_spacing", "! err_size", "! err_end_size", "! err_taper" }, Keys(bad));
            // Wide spacing, an end width above the default 40 m width and a negative minimum only
            // produce warnings, so HasErrors stays false.
            Route wide = new Route { Body = "Kerbin", Spacing = 6000f, EndWidth = 50f, MinDistance = -10f, MaxDistance = 100000f };
            Assert.Equal(new[] { "? warn_spacing_large", "? warn_taper_grows", "? warn_min_distance" }, Keys(wide));
            Assert.False(RouteMath.HasErrors(RouteMath.Validate(wide)));
            Assert.Equal(new[] { "? warn_many_gates" }, Keys(new Route { Body = "Kerbin", Spacing = 100f }));
            Assert.Equal(new[] { "! err_too_many_gates", "? warn_gates_dense" }, Keys(new Route { Body = "Kerbin", Spacing = 10f }));
        }

        [Fact]
        public void FromTwoPointsAnchorsAtBAndRejectsBadPoints()
        {
            // Point A lies 954 m west of B on the equator of a 600 km sphere and 50 m higher. The
            // route anchors at B with heading 90°, an angle of atan(50/954) ≈ 3° and a MaxDistance
            // of √(954² + 50²) ≈ 955.3. The old 1000 m minimum is now above that maximum and drops
            // to a tenth of it, 95.53.
            Route route = new Route { MinDistance = 1000f };
            string error;
            double west = 954.0 / 600000.0 * 180.0 / Math.PI;
            Assert.True(RouteMath.FromTwoPoints(route, 0, -10 - west, 120, 0, -10, 70, 600000, out error));
            Assert.Equal(3.0, route.AngleDeg, 2);
            Assert.Equal(90.0, route.HeadingDeg, 6);
            Assert.Equal((0.0, 350.0, 70.0), (route.Lat, route.Lon, route.AltMsl));
            Assert.Equal(955.3, route.MaxDistance, 1);
            Assert.Equal(95.53, route.MinDistance, 2);
            Assert.True(RouteMath.FromTwoPoints(route, 0, -10 - west, 70, 0, -10, 120, 600000, out error));
            Assert.Equal(-3.0, route.AngleDeg, 2);
            Assert.Equal(95.53, route.MinDistance, 2);
            // At this radius 0.00001° is about 0.1 m, so the points are too close. A NaN
            // coordinate or a zero radius reports err_bad_point, and a null route reports
            // no_route.
            Assert.False(RouteMath.FromTwoPoints(route, 0, 0, 70, 0, 0.00001, 70, 600000, out error));
            Assert.Equal("points_too_close", error);
            Assert.False(RouteMath.FromTwoPoints(route, double.NaN, 0, 70, 0, 1, 70, 600000, out error));
            Assert.Equal("err_bad_point", error);
            Assert.False(RouteMath.FromTwoPoints(route, 0, 0, 70, 0, 1, 70, 0, out error));
            Assert.Equal("err_bad_point", error);
            Assert.False(RouteMath.FromTwoPoints(null, 0, 0, 70, 0, 1, 70, 600000, out error));
            Assert.Equal("no_route", error);
        }

        [Fact]
        public void BearingDistanceAndLongitudeOnTheSphere()
        {
            Assert.Equal(new[] { 90.0, 270.0, 0.0, 180.0 }, new[]
            {
                RouteMath.BearingDeg(0, 0, 0, 1), RouteMath.BearingDeg(0, 1, 0, 0),
                RouteMath.BearingDeg(0, 0, 1, 0), RouteMath.BearingDeg(1, 0, 0, 0)
            }.Select(b => Math.Round(b, 6)));
            // One equatorial degree is πR/180 and 180° is half the circumference, πR. NormalizeLon
            // maps -90 to 270 and 370 to 10.
            Assert.Equal(Math.PI * 600000 / 180, RouteMath.DistanceMeters(0, 0, 0, 1, 600000), 3);
            Assert.Equal(Math.PI * 600000, RouteMath.DistanceMeters(0, 0, 0, 180, 600000), 3);
            Assert.Equal((270.0, 10.0), (RouteMath.NormalizeLon(-90), RouteMath.NormalizeLon(370)));
        }
    }
}
