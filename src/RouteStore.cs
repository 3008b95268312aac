/*
 * Static helpers over route lists: merging runway-derived built-ins with stored user routes,
 * looking routes up by id or body, and making editable copies with non-clashing names. FromRunway
 * and BuiltInId turn a parsed runway into a built-in route whose id is recomputed the same way on
 * each harvest, so a user route saved under that id takes its place in Merge. Id matches are
 * ordinal and case-sensitive, while body and display-name matches ignore case.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Glissade3D
{
    public static class RouteStore
    {
        /// <summary>built-in (runway-derived) plus user routes; a user route with the same Id replaces a built-in one</summary>
        public static List<Route> Merge(IEnumerable<Route> builtIns, IEnumerable<Route> user)
        {
            // Built-ins keep their input order; ones without an id are dropped, since they could
            // never be matched or replaced.
            List<Route> result = new List<Route>();
            if (builtIns != null)
                foreach (Route route in builtIns) if (route != null && !string.IsNullOrEmpty(route.Id)) result.Add(route);
            if (user == null) return result;

            foreach (Route u in user)
            {
                if (u == null || string.IsNullOrEmpty(u.Id)) continue;
                // Lookup runs over the growing result, so a user route also replaces an earlier
                // user route with the same id, keeping the later one at the earlier position.
                int existing = IndexOfId(result, u.Id);
                if (existing >= 0)
                {
                    u.BuiltIn = false; // the user has claimed this entry
                    result[existing] = u;
                }
                else
                {
                    u.BuiltIn = false;
                    result.Add(u);
                }
            }
            return result;
        }

        public static int IndexOfId(List<Route> routes, string id)
        {
            if (routes == null || string.IsNullOrEmpty(id)) return -1;
            for (int i = 0; i < routes.Count; i++)
                if (string.Equals(routes[i].Id, id, StringComparison.Ordinal)) return i;
            return -1;
        }

        public static Route Find(List<Route> routes, string id)
        {
            int i = IndexOfId(routes, id);
            return i < 0 ? null : routes[i];
        }

        public static List<Route> ForBody(IEnumerable<Route> routes, string body)
        {
            List<Route> result = new List<Route>();
            // Body comparison ignores case, so a route stored with body "kerbin" still matches
            // "Kerbin".
            foreach (Route r in routes) if (string.Equals(r.Body, body, StringComparison.OrdinalIgnoreCase)) result.Add(r);
            return result;
        }

        /// <summary>copy of a route that the user may edit and store as its own</summary>
        public static Route Duplicate(Route source, IEnumerable<Route> existing)
        {
            if (source == null) return null;
            Route copy = source.Clone();
            // A fresh id keeps the copy from replacing its source in Merge or sharing its storage
            // file; the angle is copied explicitly and AngleFromDefault is cleared so the copy
            // keeps a fixed angle instead of following the default.
            copy.Id = Route.NewId();
            copy.Name = UniqueName(SourceName(source) + " copy", existing);
            copy.BuiltIn = false;
            copy.AngleFromDefault = false;
            copy.AngleDeg = source.AngleDeg;
            return copy;
        }

        public static string UniqueName(string wanted, IEnumerable<Route> existing)
        {
            // Names are compared against DisplayName, ignoring case. Example: wanted "Approach
            // copy" with "Approach copy" and "Approach copy (2)" taken returns "Approach copy
            // (3)"; after 998 numbered tries it falls back to appending a new id.
            string baseName = string.IsNullOrEmpty(wanted) ? "Route" : wanted.Trim();
            if (existing == null) return baseName;

            HashSet<string> taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Route r in existing) taken.Add(r.DisplayName);
            if (!taken.Contains(baseName)) return baseName;

            for (int i = 2; i < 1000; i++)
            {
                string candidate = string.Format("{0} ({1})", baseName, i);
                if (!taken.Contains(candidate)) return candidate;
            }
            return baseName + " " + Route.NewId();
        }

        // --- conversion from nav-util-api ---

        public static Route FromRunway(RunwayInfo runway, double defaultAngle)
        {
            if (runway == null) return null;
            return new Route
            {
                Id              = BuiltInId(runway),
                Name            = runway.DisplayName,
                Body            = runway.Body,
                Lat             = runway.GsLat,
                Lon             = runway.GsLon,
                AltMsl          = runway.AltMsl,
                HeadingDeg      = runway.HeadingDeg,
                AngleDeg        = defaultAngle,
                BuiltIn         = true,
                AngleFromDefault= true
            };
        }

        /// <summary>Stable id of a runway-derived built-in: body, display name and heading.</summary>
        public static string BuiltInId(RunwayInfo runway)
        {
            // The heading is rounded to one decimal with invariant formatting so the id does not
            // change with culture or tiny float drift: body "Kerbin", name "09", heading 89.96
            // gives "nav-kerbin-09-90.0", and any spaces become underscores.
            string heading = Math.Round(runway.HeadingDeg, 1).ToString("0.0", CultureInfo.InvariantCulture);
            return ("nav-" + runway.Body + "-" + runway.DisplayName + "-" + heading)
                .ToLowerInvariant()
                .Replace(' ', '_');
        }

        private static string SourceName(Route route)
        {
            // Fallback order is name, then id, then the literal "Route".
            if (!string.IsNullOrEmpty(route.Name)) return route.Name;
            return string.IsNullOrEmpty(route.Id) ? "Route" : route.Id;
        }
    }
}
