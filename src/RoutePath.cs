/*
 * Builds the world-space approach geometry for a route on a celestial body and checks it against
 * the terrain. Build places the threshold at the route's lat, lon and altitude, takes the gate
 * direction from a point 1 km along the heading at the same altitude, and takes up as the vector
 * from the body centre, then hands these to ApproachPath. AddTerrainWarnings reuses Build together
 * with the gate count, slant and size from RouteMath, and converts between Vector3d and Vec.
 */
using System;
using System.Collections.Generic;

namespace Glissade3D {
    // Builds the approach geometry for a route.
    public static class RoutePath {
        public static ApproachPath Build(Route route, CelestialBody body,
                                         double defaultAngle) {
            if (route == null || body == null) {
                return null;
            }
            Vector3d threshold = body.GetWorldSurfacePosition(
                route.Lat, route.Lon, route.AltMsl);
            // 1 km ahead along the heading, used only to fix the gate direction.
            var ahead = OffsetLatLon(body, route.Lat, route.Lon, route.HeadingDeg, 1000.0);
            Vector3d along = body.GetWorldSurfacePosition(
                ahead.lat, ahead.lon, route.AltMsl) - threshold;
            Vector3d up = threshold - body.position;
            // Under 1 m for either vector counts as degenerate, and no path is built.
            if (along.magnitude < 1.0 || up.magnitude < 1.0) {
                return null;
            }
            return new ApproachPath(ToVec(threshold), ToVec(along), ToVec(up),
                                    route.EffectiveAngle(defaultAngle));
        }

        public static Vec VecFrom(Vector3d value) {
            return new Vec(value.x, value.y, value.z);
        }

        // Point `distance` metres from (lat, lon) along compass heading
        // `headingDeg`. The cosine-of-latitude denominator is clamped so the
        // east-west move stays finite near the poles, and the longitude is wrapped.
        public static (double lat, double lon) OffsetLatLon(
            CelestialBody body, double lat, double lon,
            double headingDeg, double distance) {
            double headingRad = headingDeg * Math.PI / 180.0;
            double latRad = lat * Math.PI / 180.0;
            double lonCos = Math.Max(Math.Cos(latRad), 1e-6);
            // A flat small-offset estimate: the heading's cosine moves latitude and its sine moves
            // longitude, both as arc angles on the body radius. Heading 0 moves only north.
            double dLat = distance * Math.Cos(headingRad) / body.Radius * 180.0 / Math.PI;
            double dLon = distance * Math.Sin(headingRad) / (body.Radius * lonCos)
                          * 180.0 / Math.PI;
            return (lat + dLat, NormalizeLon(lon + dLon));
        }

        public static double NormalizeLon(double lon) {
            return RouteMath.NormalizeLon(lon);
        }

        // Warns when the anchor or the lowest edge of a gate lies below the
        // terrain. Warnings only.
        public static void AddTerrainWarnings(Route route, CelestialBody body,
                                              double defaultAngle,
                                              List<RouteProblem> problems) {
            if (route == null || body == null || problems == null) {
                return;
            }
            // Non-finite values would make positions meaningless, so no warnings are added at all.
            if (!RouteMath.IsFiniteRoute(route)) {
                return;
            }
            ApproachPath path = Build(route, body, defaultAngle);
            if (path == null) {
                return;
            }
            int gates = RouteMath.GateCount(route);
            bool under = false;
            double anchorTerrain = body.TerrainAltitude(route.Lat, route.Lon, true);
            // The 1 m tolerance keeps an anchor placed on the surface from warning on rounding.
            if (route.AltMsl < anchorTerrain - 1.0) {
                problems.Add(new RouteProblem(false, "warn_anchor_underground"));
            }
            for (int i = 0; i < gates; i++) {
                float slant = RouteMath.SlantOf(route, i);
                // Gates are checked in order from the anchor outward. The loop stops at the first
                // gate whose lower edge is 0.5 m or more below terrain, and only one warn_terrain
                // is added.
                GateFrame frame = path.GateAt(slant);
                float width;
                float height;
                RouteMath.SizeAt(route, slant, out width, out height);
                var center = new Vector3d(frame.Center.X, frame.Center.Y, frame.Center.Z);
                var up = new Vector3d(frame.Up.X, frame.Up.Y, frame.Up.Z);
                // Lowest edge of the gate.
                Vector3d bottom = center - up * (height * 0.5);
                double lat = body.GetLatitude(bottom, false);
                double lon = body.GetLongitude(bottom, false);
                if (body.GetAltitude(bottom)
                    < body.TerrainAltitude(lat, lon, true) - 0.5) {
                    under = true;
                    break;
                }
            }
            if (under) {
                problems.Add(new RouteProblem(false, "warn_terrain"));
            }
        }

        // Conversions between Vector3d and the plugin's own Vec.
        public static Vec ToVec(Vector3d value) {
            return new Vec(value.x, value.y, value.z);
        }

        public static Vector3d ToVector3d(Vec value) {
            return new Vector3d(value.X, value.Y, value.Z);
        }
    }
}
