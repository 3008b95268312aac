/*
 * Parses one runway record from a config node into a plain object and derives the short label and
 * list text shown for it. TryParse rejects records lacking a body, heading or glideslope position,
 * and fills the remaining fields only when they are present and parseable, leaving their defaults
 * otherwise.
 */
using System;
using System.Globalization;

namespace Glissade3D
{
    /// <summary>
    /// One runway record read from a nav-util config node.
    ///
    /// Body, heading and glideslope position are required; other values that are missing
    /// keep their defaults instead of breaking the read.
    /// </summary>
    public sealed class RunwayInfo
    {
        public string Ident     = "";   // nav id, e.g. "KSC" or "#ksc-05"
        public string ShortId   = "";   // runway number, e.g. "05"
        public string Body      = "";
        public string NodeName  = "";   // "Runway" or "NavUtilRunway"

        public double HeadingDeg;
        public double AltMsl;
        public double GsLat;
        public double GsLon;
        public double LocLat;
        public double LocLon;
        /// <summary>
        /// Marker distances keep these defaults unless the node supplies a parseable number.
        /// </summary>
        public double OuterMarker  = 10000;
        public double MiddleMarker = 2000;
        public double InnerMarker  = 200;
        public bool Custom;

        public string DisplayName
        {
            get
            {
                // Example: ShortId "05" wins; with no ShortId, Ident "KSC" is used, but an Ident
                // starting with "#" falls through to "RWY".
                if (!string.IsNullOrEmpty(ShortId)) return ShortId;
                if (!string.IsNullOrEmpty(Ident) && !Ident.StartsWith("#")) return Ident;
                return "RWY";
            }
        }

        public string ListLabel
        {
            // Heading shows at most one decimal and altitude none: heading 90.04 and altitude 70.4
            // give "90°" and "70 m" after the display name.
            get { return string.Format("{0}  {1:0.#}°  {2:0} m", DisplayName, HeadingDeg, AltMsl); }
        }

        /// <summary>Reads one runway record. Returns false if it is not a usable runway.</summary>
        public static bool TryParse(ConfigNode node, out RunwayInfo info)
        {
            // info is created before any check, so the out value is never null even when false is
            // returned, and after a failure it can hold partially read fields.
            info = new RunwayInfo();
            if (node == null) return false;

            info.NodeName = node.name;
            info.Ident    = node.GetValue("ident") ?? "";
            info.ShortId  = node.GetValue("shortID") ?? "";
            info.Body     = node.GetValue("body") ?? "";
            if (info.Body.Length == 0) return false;

            if (!TryNum(node, "hdg", out info.HeadingDeg)) return false;
            if (!TryNum(node, "gsLatitude", out info.GsLat)) return false;
            if (!TryNum(node, "gsLongitude", out info.GsLon)) return false;

            // TryNum writes 0 on failure, which is also these fields' default, so missing optional
            // values read as 0.
            TryNum(node, "altMSL", out info.AltMsl);
            TryNum(node, "locLatitude", out info.LocLat);
            TryNum(node, "locLongitude", out info.LocLon);
            double outer, middle, inner;
            // Markers go through locals because TryNum zeroes its output on failure, which would
            // otherwise wipe the nonzero defaults.
            if (TryNum(node, "outerMarkerDist", out outer)) info.OuterMarker = outer;
            if (TryNum(node, "middleMarkerDist", out middle)) info.MiddleMarker = middle;
            if (TryNum(node, "innerMarkerDist", out inner)) info.InnerMarker = inner;

            string custom = node.GetValue("custom") ?? "";
            // Only "true" in any letter case, or "1", counts as set.
            info.Custom = custom.Equals("true", StringComparison.OrdinalIgnoreCase) || custom == "1";
            return true;
        }

        private static bool TryNum(ConfigNode node, string key, out double value)
        {
            value = 0;
            string raw = node.GetValue(key);
            if (string.IsNullOrEmpty(raw)) return false;
            // Invariant culture with NumberStyles.Float: "1.5e3" and " -12.5" parse, while "1,5"
            // or thousands separators do not.
            return double.TryParse(raw.Trim(), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }
}
