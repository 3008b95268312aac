/*
 * Pure helpers for route geometry and checks. They count gates and place them by slant distance,
 * taper gate size along the approach, do spherical bearing and distance, fill a route from two
 * surface points, and validate a route into a list of keyed errors and warnings. Gate counting and
 * validation share the same spacing and limits, so a route that passes validation has a gate count
 * the renderer will not clamp.
 */
using System;
using System.Collections.Generic;

namespace Glissade3D {
    // One result of validating a route.
    public sealed class RouteProblem {
        /// <summary>
        /// Errors make HasErrors true. Warnings have IsError false.
        /// </summary>
        public bool IsError;
        /// <summary>
        /// A message key, such as "err_spacing" or "warn_terrain".
        /// </summary>
        public string Key;

        public RouteProblem(bool isError, string key) {
            IsError = isError;
            Key = key;
        }
    }

    public static class RouteMath {
        public const double MinAngle = -90.0;
        public const double MaxAngle = 90.0;
        public const float MinSpacing = 1f;
        public const float MaxSpacing = 5000f;
        public const float MinSize = 0.5f;
        /// <summary>
        /// Hard cap used by GateCount and by the err_too_many_gates check. ComfortableGates only
        /// triggers a warning.
        /// </summary>
        public const int MaxGates = 201;
        public const int ComfortableGates = 80;

        // How many gates a route keeps, clamped to the hard limit.
        public static int GateCount(Route route) {
            return Math.Min(RequestedGateCount(route), MaxGates);
        }

        // How many gates the route asks for, before the clamp.
        // 0 for a missing route, 1 when the distances are not finite or not
        // increasing. A valid route keeps at least two gates when its two slant
        // ends differ by less than one spacing. int.MaxValue on overflow so it
        // is always rejected as too many rather than wrapping.
        public static int RequestedGateCount(Route route) {
            if (route == null) {
                return 0;
            }
            if (!IsFinite(route.MinDistance) || !IsFinite(route.MaxDistance)) {
                return 1;
            }
            if (route.MaxDistance <= route.MinDistance) {
                return 1;
            }
            double span = route.MaxDistance - route.MinDistance;
            double steps = span / SpacingOf(route);
            // Stops `2 + floor(steps)` from overflowing int.
            if (steps >= int.MaxValue - 2) {
                return int.MaxValue;
            }
            // Example: min 250, max 10000, spacing 500. Steps are 19.5, so the result is 2 + 19 =
            // 21.
            return 2 + (int)Math.Floor(steps);
        }

        // Distance of gate `index` from the anchor point.
        public static float SlantOf(Route route, int index) {
            // Gate 0 sits at the anchor. Gate 1 is at MinDistance, and each later gate is one
            // spacing further out. With min 250 and spacing 500, gate 20 is at 250 + 19×500 =
            // 9750.
            if (index <= 0) {
                return 0f;
            }
            return route.MinDistance + (index - 1) * SpacingOf(route);
        }

        // A zero, negative or non-finite spacing falls back to 0.5 m.
        private static float SpacingOf(Route route) {
            float spacing = route.Spacing;
            return (!IsFinite(spacing) || spacing <= MinSize) ? MinSize : spacing;
        }

        /// <summary>
        /// C# % keeps the sign of the dividend, so -10 % 360 is -10, which is then shifted to 350.
        /// 370 maps to 10.
        /// </summary>
        public static double NormalizeLon(double lon) {
            double wrapped = lon % 360.0;
            return wrapped < 0.0 ? wrapped + 360.0 : wrapped;
        }

        public static bool IsFinite(double value) {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        // True when every numeric field is a real number.
        public static bool IsFiniteRoute(Route route) {
            return route != null
                && IsFinite(route.Lat)
                && IsFinite(route.Lon)
                && IsFinite(route.AltMsl)
                && IsFinite(route.HeadingDeg)
                && IsFinite(route.AngleDeg)
                && IsFinite(route.MinDistance)
                && IsFinite(route.MaxDistance)
                && IsFinite(route.Spacing)
                && IsFinite(route.Width)
                && IsFinite(route.Height)
                && IsFinite(route.EndWidth)
                && IsFinite(route.EndHeight)
                && IsFinite(route.TaperDistance);
        }

        // 1 at the start, 0 once `slant` reaches the taper distance.
        // No taper means 0 everywhere. Smoothstep keeps the gates from kinking.
        public static float TaperFactor(Route route, float slant) {
            if (route == null || route.TaperDistance <= 0.01f) {
                return 0f;
            }
            // Example: taper 1000 and slant 250 give u = 0.75, and the factor is 0.5625 × 1.5 =
            // 0.84375. At slant 500 the factor is 0.5.
            float u = 1f - Clamp01(slant / route.TaperDistance);
            return u * u * (3f - 2f * u);
        }

        /// <summary>
        /// Blends from End size at factor 1 to the base size at factor 0. Width 40, EndWidth 10 and
        /// factor 0.5 give width 25.
        /// </summary>
        public static void SizeAt(Route route, float slant,
                                  out float width, out float height) {
            float t = TaperFactor(route, slant);
            width = route.Width + (route.EndWidth - route.Width) * t;
            height = route.Height + (route.EndHeight - route.Height) * t;
        }

        // Initial bearing from point A to point B, degrees [0, 360).
        public static double BearingDeg(
            double lat1, double lon1, double lat2, double lon2) {
            double phi1 = lat1 * Math.PI / 180.0;
            double phi2 = lat2 * Math.PI / 180.0;
            double dLon = (lon2 - lon1) * Math.PI / 180.0;
            double y = Math.Sin(dLon) * Math.Cos(phi2);
            double x = Math.Cos(phi1) * Math.Sin(phi2) -
                       Math.Sin(phi1) * Math.Cos(phi2) * Math.Cos(dLon);
            double bearing = Math.Atan2(y, x) * 180.0 / Math.PI;
            // Atan2 returns -180 to 180, so adding 360 before the modulo maps -90 to 270.
            return (bearing + 360.0) % 360.0;
        }

        // Haversine distance in metres on a sphere of `radius`.
        public static double DistanceMeters(
            double lat1, double lon1, double lat2, double lon2, double radius) {
            double phi1 = lat1 * Math.PI / 180.0;
            double phi2 = lat2 * Math.PI / 180.0;
            double dPhi = (lat2 - lat1) * Math.PI / 180.0;
            double dLon = (lon2 - lon1) * Math.PI / 180.0;
            double a = Math.Sin(dPhi * 0.5) * Math.Sin(dPhi * 0.5) +
                       Math.Cos(phi1) * Math.Cos(phi2) *
                       Math.Sin(dLon * 0.5) * Math.Sin(dLon * 0.5);
            // Min guards Asin against rounding pushing sqrt(a) just above 1.
            return 2.0 * radius * Math.Asin(Math.Min(1.0, Math.Sqrt(a)));
        }

        // Point A is the runway threshold and point B is the touchdown target.
        // Fills lat/lon/alt, heading, angle and the gate range in place.
        public static bool FromTwoPoints(
            Route target,
            double latA, double lonA, double altA,
            double latB, double lonB, double altB,
            double bodyRadius, out string error) {
            error = "";
            if (target == null) {
                error = "no_route";
                return false;
            }
            if (!IsFinite(latA) || !IsFinite(lonA) || !IsFinite(altA) ||
                !IsFinite(latB) || !IsFinite(lonB) || !IsFinite(altB) ||
                !IsFinite(bodyRadius) || bodyRadius <= 0.0) {
                error = "err_bad_point";
                return false;
            }
            double horizontal = DistanceMeters(
                latA, lonA, latB, lonB, bodyRadius);
            // Closer than 5 m is rejected because heading and angle would have no usable
            // direction.
            if (horizontal < 5.0) {
                error = "points_too_close";
                return false;
            }
            double drop = altA - altB;
            // Negative angles mean point B is above point A.
            // Clamp to the input range.
            double angle = Math.Atan2(drop, horizontal) * 180.0 / Math.PI;
            angle = Math.Max(MinAngle, Math.Min(MaxAngle, angle));
            double slant = Math.Sqrt(horizontal * horizontal + drop * drop);
            target.Lat = latB;
            target.Lon = NormalizeLon(lonB);
            target.AltMsl = altB;
            target.HeadingDeg = BearingDeg(latA, lonA, latB, lonB);
            target.AngleDeg = angle;
            target.MaxDistance = (float)Math.Max(slant, 2.0);
            // MinDistance is kept unless it would leave no range. Then it becomes a tenth of
            // MaxDistance, so a 200 m slant gives 20.
            if (target.MinDistance >= target.MaxDistance) {
                target.MinDistance = target.MaxDistance * 0.1f;
            }
            return true;
        }

        public static List<RouteProblem> Validate(Route route) {
            var list = new List<RouteProblem>();
            Validate(route, list);
            return list;
        }

        /// <summary>
        /// Every check runs and adds its own entry, so one call reports all problems. The only
        /// exception is a null route, which stops after err_no_route. A null list does nothing.
        /// </summary>
        public static void Validate(Route route, List<RouteProblem> problems) {
            if (problems == null) {
                return;
            }
            if (route == null) {
                problems.Add(new RouteProblem(true, "err_no_route"));
                return;
            }
            if (string.IsNullOrEmpty(route.Body)) {
                problems.Add(new RouteProblem(true, "err_no_body"));
            }
            if (!IsFinite(route.Lat) || !IsFinite(route.Lon) || !IsFinite(route.AltMsl)) {
                problems.Add(new RouteProblem(true, "err_bad_point"));
            }
            if (!IsFinite(route.HeadingDeg) ||
                route.HeadingDeg < 0 || route.HeadingDeg > 360) {
                problems.Add(new RouteProblem(true, "err_heading"));
            }
            if (!IsFinite(route.AngleDeg) ||
                route.AngleDeg < MinAngle || route.AngleDeg > MaxAngle) {
                problems.Add(new RouteProblem(true, "err_angle"));
            }
            if (!IsFinite(route.MinDistance) || !IsFinite(route.MaxDistance) ||
                route.MaxDistance <= route.MinDistance) {
                problems.Add(new RouteProblem(true, "err_distance"));
            }
            if (!IsFinite(route.Spacing) || route.Spacing < MinSpacing) {
                problems.Add(new RouteProblem(true, "err_spacing"));
            } else if (route.Spacing > MaxSpacing) {
                problems.Add(new RouteProblem(false, "warn_spacing_large"));
            }
            if (!IsFinite(route.Width) || !IsFinite(route.Height) ||
                route.Width < MinSize || route.Height < MinSize) {
                problems.Add(new RouteProblem(true, "err_size"));
            }
            if (!IsFinite(route.EndWidth) || !IsFinite(route.EndHeight) ||
                route.EndWidth < MinSize || route.EndHeight < MinSize) {
                problems.Add(new RouteProblem(true, "err_end_size"));
            }
            if (!IsFinite(route.TaperDistance) ||
                route.TaperDistance < 0 || route.TaperDistance > route.MaxDistance) {
                problems.Add(new RouteProblem(true, "err_taper"));
            }
            if (route.EndWidth > route.Width || route.EndHeight > route.Height) {
                problems.Add(new RouteProblem(false, "warn_taper_grows"));
            }
            if (route.MinDistance < 0) {
                problems.Add(new RouteProblem(false, "warn_min_distance"));
            }
            // Uses the count before clamping, so a route asking for more than MaxGates is reported
            // instead of being silently cut.
            int gates = RequestedGateCount(route);
            if (gates > MaxGates) {
                problems.Add(new RouteProblem(true, "err_too_many_gates"));
            } else if (gates > ComfortableGates) {
                problems.Add(new RouteProblem(false, "warn_many_gates"));
            }
            // Compares spacing along the path with gate width. It is a warning only.
            if (route.Spacing < route.Width) {
                problems.Add(new RouteProblem(false, "warn_gates_dense"));
            }
        }

        /// <summary>
        /// Returns true on the first entry marked as an error. An empty list gives false.
        /// </summary>
        public static bool HasErrors(List<RouteProblem> problems) {
            foreach (RouteProblem problem in problems) {
                if (problem.IsError) {
                    return true;
                }
            }
            return false;
        }

        private static float Clamp01(float value) {
            if (value < 0f) {
                return 0f;
            }
            return value > 1f ? 1f : value;
        }
    }
}
