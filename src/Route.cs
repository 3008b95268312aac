/*
 * Holds one landing target as plain fields and converts it to and from a config node. Saved values
 * use invariant-culture text. Reading is lenient: only body, lat and lon are required, and every
 * other field keeps its default when it is missing or unparsable. Clone, CopyFrom and SameData
 * cover the persisted fields. The two in-memory flags are copied only by Clone and are never
 * written or compared, so edit drafts and the library can tell saved data apart from runtime
 * state.
 */
using System;
using System.Globalization;

namespace Glissade3D {
    // One saved or editable landing target, expressed in game data.
    public sealed class Route {
        public const int FormatVersion = 1;

        /// <summary>
        /// ReadFrom fills an empty Id with NewId and an empty Name with the Id, so a route that has
        /// been read never carries either one blank.
        /// </summary>
        public string Id = "";
        public string Name = "";
        /// <summary>
        /// Required. ReadFrom returns null when this is empty or only whitespace.
        /// </summary>
        public string Body = "";
        public double Lat;
        public double Lon;
        public double AltMsl;
        /// <summary>
        /// Validate accepts 0 to 360 inclusive.
        /// </summary>
        public double HeadingDeg = 90.0;
        public double AngleDeg = 3.0;

        /// <summary>
        /// With these defaults RouteMath asks for 21 gates. The span is 9750, which is 19.5
        /// spacings; that floors to 19, plus 2 gives 21.
        /// </summary>
        public float MinDistance = 250f;
        public float MaxDistance = 10000f;
        public float Spacing = 500f;
        public float Width = 40f;
        public float Height = 20f;
        /// <summary>
        /// RouteMath.SizeAt uses EndWidth and EndHeight at slant 0 and Width and Height from
        /// TaperDistance onward. A TaperDistance of 0 disables the taper.
        /// </summary>
        public float EndWidth = 40f;
        public float EndHeight = 20f;
        public float TaperDistance;

        // In-memory only. A game-file runway is read-only.
        public bool BuiltIn;
        /// <summary>
        /// When set, EffectiveAngle ignores AngleDeg. WriteTo, SameData and CopyFrom all skip this
        /// flag.
        /// </summary>
        public bool AngleFromDefault;

        public string DisplayName {
            get { return string.IsNullOrEmpty(Name) ? Id : Name; }
        }

        public double EffectiveAngle(double defaultAngle) {
            return AngleFromDefault ? defaultAngle : AngleDeg;
        }

        /// <summary>
        /// CopyFrom leaves BuiltIn and AngleFromDefault alone, so Clone copies them itself.
        /// </summary>
        public Route Clone() {
            Route route = new Route();
            route.CopyFrom(this);
            route.BuiltIn = BuiltIn;
            route.AngleFromDefault = AngleFromDefault;
            return route;
        }

        /// <summary>
        /// A null source is ignored. The two in-memory flags of this instance stay unchanged.
        /// </summary>
        public void CopyFrom(Route other) {
            if (other == null) {
                return;
            }
            Id = other.Id;
            Name = other.Name;
            Body = other.Body;
            Lat = other.Lat;
            Lon = other.Lon;
            AltMsl = other.AltMsl;
            HeadingDeg = other.HeadingDeg;
            AngleDeg = other.AngleDeg;
            MinDistance = other.MinDistance;
            MaxDistance = other.MaxDistance;
            Spacing = other.Spacing;
            Width = other.Width;
            Height = other.Height;
            EndWidth = other.EndWidth;
            EndHeight = other.EndHeight;
            TaperDistance = other.TaperDistance;
        }

        /// <summary>
        /// Each tolerance matches the decimal places WriteTo keeps for that field: 1e-9 for nine
        /// places, 1e-6 for six and 1e-3 for three. The in-memory flags are not compared.
        /// </summary>
        public bool SameData(Route other) {
            if (other == null) {
                return false;
            }
            return Id == other.Id
                   && Name == other.Name
                   && Body == other.Body
                   && Nearly(Lat, other.Lat, 1e-9)
                   && Nearly(Lon, other.Lon, 1e-9)
                   && Nearly(AltMsl, other.AltMsl, 1e-3)
                   && Nearly(HeadingDeg, other.HeadingDeg, 1e-6)
                   && Nearly(AngleDeg, other.AngleDeg, 1e-6)
                   && Nearly(MinDistance, other.MinDistance, 1e-3)
                   && Nearly(MaxDistance, other.MaxDistance, 1e-3)
                   && Nearly(Spacing, other.Spacing, 1e-3)
                   && Nearly(Width, other.Width, 1e-3)
                   && Nearly(Height, other.Height, 1e-3)
                   && Nearly(EndWidth, other.EndWidth, 1e-3)
                   && Nearly(EndHeight, other.EndHeight, 1e-3)
                   && Nearly(TaperDistance, other.TaperDistance, 1e-3);
        }

        /// <summary>
        /// The invariant culture keeps '.' as the decimal mark on every locale, and '#' drops
        /// trailing zeros, so 3.0 becomes "3" and 250.5 stays "250.5".
        /// </summary>
        public void WriteTo(ConfigNode node) {
            node.AddValue("id", Id);
            node.AddValue("name", Name);
            node.AddValue("body", Body);
            node.AddValue("lat", Num(Lat, "0.#########"));
            node.AddValue("lon", Num(Lon, "0.#########"));
            node.AddValue("alt", Num(AltMsl, "0.###"));
            node.AddValue("heading", Num(HeadingDeg, "0.######"));
            node.AddValue("angle", Num(AngleDeg, "0.######"));
            node.AddValue("minDistance", Num(MinDistance, "0.###"));
            node.AddValue("maxDistance", Num(MaxDistance, "0.###"));
            node.AddValue("spacing", Num(Spacing, "0.###"));
            node.AddValue("width", Num(Width, "0.###"));
            node.AddValue("height", Num(Height, "0.###"));
            node.AddValue("endWidth", Num(EndWidth, "0.###"));
            node.AddValue("endHeight", Num(EndHeight, "0.###"));
            node.AddValue("taperDistance", Num(TaperDistance, "0.###"));
        }

        /// <summary>
        /// Returns null for a null node, a blank body, or a missing, unparsable or non-finite lat
        /// or lon. The remaining fields fall back to their declared defaults.
        /// </summary>
        public static Route ReadFrom(ConfigNode node) {
            if (node == null) {
                return null;
            }
            Route route = new Route();
            route.Id = Value(node, "id", "");
            route.Name = Value(node, "name", "");
            route.Body = Value(node, "body", "");
            if (route.Body.Length == 0) {
                return null;
            }
            if (!TryNum(node, "lat", out route.Lat)) {
                return null;
            }
            if (!TryNum(node, "lon", out route.Lon)) {
                return null;
            }
            if (!TryNum(node, "alt", out route.AltMsl)) {
                // TryNum can return false after writing NaN or Infinity into the out field, so the
                // reset is needed to keep AltMsl finite.
                route.AltMsl = 0.0;
            }
            double value;
            if (TryNum(node, "heading", out value)) {
                route.HeadingDeg = value;
            }
            if (TryNum(node, "angle", out value)) {
                route.AngleDeg = value;
            }
            // The distance and size fields are parsed as doubles and narrowed to float.
            double f;
            if (TryNum(node, "minDistance", out f)) {
                route.MinDistance = (float)f;
            }
            if (TryNum(node, "maxDistance", out f)) {
                route.MaxDistance = (float)f;
            }
            if (TryNum(node, "spacing", out f)) {
                route.Spacing = (float)f;
            }
            if (TryNum(node, "width", out f)) {
                route.Width = (float)f;
            }
            if (TryNum(node, "height", out f)) {
                route.Height = (float)f;
            }
            if (TryNum(node, "endWidth", out f)) {
                route.EndWidth = (float)f;
            }
            if (TryNum(node, "endHeight", out f)) {
                route.EndHeight = (float)f;
            }
            if (TryNum(node, "taperDistance", out f)) {
                route.TaperDistance = (float)f;
            }
            if (string.IsNullOrEmpty(route.Id)) {
                // Nothing is written back here, so a node without an id gets a different id on
                // each read.
                route.Id = NewId();
            }
            if (string.IsNullOrEmpty(route.Name)) {
                route.Name = route.Id;
            }
            return route;
        }

        public static string NewId() {
            // The "N" format gives 32 hex digits with no hyphens, and this keeps the first 12.
            return Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        private static string Value(ConfigNode node, string key, string fallback) {
            string text = node.GetValue(key);
            // Missing or empty text gives the fallback. Any other text is trimmed, so a
            // whitespace-only value comes back empty.
            return string.IsNullOrEmpty(text) ? fallback : text.Trim();
        }

        private static string Num(double value, string format) {
            return value.ToString(format, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// NumberStyles.Float accepts surrounding whitespace, a sign, a decimal point and an
        /// exponent, but not thousands separators, so "1,000" fails. Parsed NaN or Infinity is left
        /// in `value` while the method returns false.
        /// </summary>
        private static bool TryNum(ConfigNode node, string key, out double value) {
            value = 0.0;
            string text = node.GetValue(key);
            if (string.IsNullOrEmpty(text)) {
                return false;
            }
            const NumberStyles Style = NumberStyles.Float;
            if (!double.TryParse(
                    text.Trim(), Style, CultureInfo.InvariantCulture, out value)) {
                return false;
            }
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// The bound is inclusive: a difference exactly equal to the tolerance still counts as
        /// equal.
        /// </summary>
        private static bool Nearly(double a, double b, double tolerance) {
            return Math.Abs(a - b) <= tolerance;
        }
    }
}
