/*
 * Holds the user's preferences and route defaults, reading them from settings.cfg under the game's
 * PluginData folder and writing them back. Load starts from the field initializers and lets
 * ApplyNode overwrite each value found in the file; a missing or unparsable value keeps what was
 * there. ToNode and Save take the reverse path through ConfigIo. NewRouteTemplate stamps the
 * current defaults into a new Route, and ResetToDefaults copies selected fields from a fresh
 * instance.
 */
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Glissade3D
{
    public sealed class GatesSettings
    {
        /// <summary>
        /// These initial values are what a missing file, a missing key or ResetToDefaults leaves in
        /// place.
        /// </summary>
        public string ActiveRouteId = "";
        public bool AutoRoute = true;
        public double DefaultAngle = 3.0;
        public float DefaultSpacing = 500f;
        public float DefaultWidth = 40f;
        public float DefaultHeight = 20f;
        public float DefaultMinDistance = 250f;
        public float DefaultMaxDistance = 10000f;
        public float DefaultEndWidth = 40f;
        public float DefaultEndHeight = 20f;
        public float DefaultTaperDistance = 0f;
        public bool ShowGates = true;
        public bool HideWhenLanded = true;
        public bool Advanced = false;
        public bool DebugLog = false;
        /// <summary>
        /// ShowWindow and the four size fields are neither read by ApplyNode nor written by ToNode,
        /// so they keep these initial values across sessions.
        /// </summary>
        public bool ShowWindow = false;
        public KeyCode ToggleKey = KeyCode.Y;
        public string SharedBaseUrl = "";
        public float WindowX = 260f;
        public float WindowY = 120f;
        public float WindowW = 540f;
        public float WindowH = 560f;
        public float EditorX = 700f;
        public float EditorY = 120f;
        public float EditorW = 420f;
        public float EditorH = 620f;

        private static string Folder
        {
            get { return Path.Combine(KSPUtil.ApplicationRootPath, "PluginData", "Glissade3D"); }
        }

        private static string FilePath
        {
            get { return Path.Combine(Folder, "settings.cfg"); }
        }

        public static GatesSettings Load()
        {
            GatesSettings settings = new GatesSettings();
            try
            {
                // A missing or empty file leaves every default in place.
                if (!File.Exists(FilePath)) return settings;
                ConfigNode file = ConfigIo.Load(FilePath);
                if (file == null) return settings;
                // The keys are accepted either inside a Glissade3D child node or directly at the
                // root.
                ConfigNode node = file.HasNode("Glissade3D") ? file.GetNode("Glissade3D") : file;
                settings.ApplyNode(node);
                Debug.Log(string.Format("[Glissade3D] settings loaded: angle={0} auto={1} active={2} debug={3}",
                    settings.DefaultAngle, settings.AutoRoute, settings.ActiveRouteId, settings.DebugLog));
            }
            catch (Exception e)
            {
                // Fields applied before the exception keep their new values and the rest stay at
                // their defaults.
                Debug.LogError("[Glissade3D] settings load failed: " + e.Message);
            }
            return settings;
        }

        public void ApplyNode(ConfigNode node)
        {
            ActiveRouteId = Text(node, "activeRouteId", ActiveRouteId);
            AutoRoute = ReadBool(node, "autoRoute", AutoRoute);
            // Each newer key falls back to an older one and then to the current value: with only
            // angleDeg = 5 present, DefaultAngle becomes 5.
            DefaultAngle = ReadDouble(node, "defaultAngle", ReadDouble(node, "angleDeg", DefaultAngle));
            // The angle is clamped to RouteMath's allowed range whichever key supplied it.
            DefaultAngle = Math.Max(RouteMath.MinAngle, Math.Min(RouteMath.MaxAngle, DefaultAngle));
            DefaultSpacing = (float)ReadDouble(node, "defaultSpacing", ReadDouble(node, "spacing", DefaultSpacing));
            DefaultWidth = (float)ReadDouble(node, "defaultWidth", ReadDouble(node, "width", DefaultWidth));
            DefaultHeight = (float)ReadDouble(node, "defaultHeight", ReadDouble(node, "height", DefaultHeight));
            DefaultMinDistance = (float)ReadDouble(node, "defaultMinDistance", ReadDouble(node, "minDistance", DefaultMinDistance));
            DefaultMaxDistance = (float)ReadDouble(node, "defaultMaxDistance", ReadDouble(node, "maxDistance", DefaultMaxDistance));
            DefaultTaperDistance = (float)ReadDouble(node, "defaultTaperDistance", DefaultTaperDistance);
            // The end size falls back to the start size just read, not to its own previous value,
            // so a file with width 60 and no end keys gives DefaultEndWidth 60.
            DefaultEndWidth = (float)ReadDouble(node, "defaultEndWidth", DefaultWidth);
            DefaultEndHeight = (float)ReadDouble(node, "defaultEndHeight", DefaultHeight);
            ShowGates = ReadBool(node, "showGates", ShowGates);
            HideWhenLanded = ReadBool(node, "hideWhenLanded", HideWhenLanded);
            Advanced = ReadBool(node, "advanced", Advanced);
            DebugLog = ReadBool(node, "debugLog", DebugLog);
            ToggleKey = ReadKey(node, "toggleKey", ToggleKey);
            // An absent key passes an empty string to DecodeBaseUrl instead of keeping the current
            // value, unlike the other fields.
            SharedBaseUrl = SharedInstaller.DecodeBaseUrl(Text(node, "sharedBaseUrl", ""));
            WindowX = (float)ReadDouble(node, "windowX", WindowX);
            WindowY = (float)ReadDouble(node, "windowY", WindowY);
            EditorX = (float)ReadDouble(node, "editorX", EditorX);
            EditorY = (float)ReadDouble(node, "editorY", EditorY);
        }

        public ConfigNode ToNode()
        {
            // The node name matches the child that Load looks for.
            ConfigNode node = new ConfigNode("Glissade3D");
            node.AddValue("activeRouteId", ActiveRouteId ?? "");
            node.AddValue("autoRoute", AutoRoute.ToString());
            // Num writes at most three decimals, so a save and reload rounds values: 3.14159 is
            // stored as 3.142.
            node.AddValue("defaultAngle", Num(DefaultAngle));
            node.AddValue("defaultSpacing", Num(DefaultSpacing));
            node.AddValue("defaultWidth", Num(DefaultWidth));
            node.AddValue("defaultHeight", Num(DefaultHeight));
            node.AddValue("defaultMinDistance", Num(DefaultMinDistance));
            node.AddValue("defaultMaxDistance", Num(DefaultMaxDistance));
            node.AddValue("defaultEndWidth", Num(DefaultEndWidth));
            node.AddValue("defaultEndHeight", Num(DefaultEndHeight));
            node.AddValue("defaultTaperDistance", Num(DefaultTaperDistance));
            node.AddValue("showGates", ShowGates.ToString());
            node.AddValue("hideWhenLanded", HideWhenLanded.ToString());
            node.AddValue("advanced", Advanced.ToString());
            node.AddValue("debugLog", DebugLog.ToString());
            node.AddValue("toggleKey", ToggleKey.ToString());
            node.AddValue("sharedBaseUrl", SharedInstaller.EncodeBaseUrl(SharedBaseUrl));
            node.AddValue("windowX", Num(WindowX));
            node.AddValue("windowY", Num(WindowY));
            node.AddValue("editorX", Num(EditorX));
            node.AddValue("editorY", Num(EditorY));
            return node;
        }

        public void Save()
        {
            string error;
            // The error text is not used here; ConfigIo.Save logs failures itself, and only
            // success is logged.
            if (ConfigIo.Save(ToNode(), FilePath, out error))
            {
                Debug.Log(string.Format("[Glissade3D] settings saved: angle={0} auto={1} active={2}",
                    DefaultAngle, AutoRoute, ActiveRouteId));
            }
        }

        /// <summary>
        /// Values are copied at call time, so later changes to the defaults leave routes already
        /// created unchanged.
        /// </summary>
        public Route NewRouteTemplate(string body, double lat, double lon, double alt, double heading, string name, string id)
        {
            return new Route
            {
                Id = id,
                Name = name,
                Body = body,
                Lat = lat,
                Lon = lon,
                AltMsl = alt,
                HeadingDeg = heading,
                AngleDeg = DefaultAngle,
                MinDistance = DefaultMinDistance,
                MaxDistance = DefaultMaxDistance,
                Spacing = DefaultSpacing,
                Width = DefaultWidth,
                Height = DefaultHeight,
                EndWidth = DefaultEndWidth,
                EndHeight = DefaultEndHeight,
                TaperDistance = DefaultTaperDistance
            };
        }

        public void ResetToDefaults()
        {
            // Only the route defaults, display flags, key and window positions are reset;
            // ActiveRouteId, AutoRoute, SharedBaseUrl, ShowWindow and the window sizes keep their
            // current values.
            GatesSettings defaults = new GatesSettings();
            DefaultAngle = defaults.DefaultAngle;
            DefaultSpacing = defaults.DefaultSpacing;
            DefaultWidth = defaults.DefaultWidth;
            DefaultHeight = defaults.DefaultHeight;
            DefaultMinDistance = defaults.DefaultMinDistance;
            DefaultMaxDistance = defaults.DefaultMaxDistance;
            DefaultEndWidth = defaults.DefaultEndWidth;
            DefaultEndHeight = defaults.DefaultEndHeight;
            DefaultTaperDistance = defaults.DefaultTaperDistance;
            ShowGates = defaults.ShowGates;
            HideWhenLanded = defaults.HideWhenLanded;
            Advanced = defaults.Advanced;
            DebugLog = defaults.DebugLog;
            ToggleKey = defaults.ToggleKey;
            WindowX = defaults.WindowX;
            WindowY = defaults.WindowY;
            EditorX = defaults.EditorX;
            EditorY = defaults.EditorY;
        }

        private static string Num(double value)
        {
            // NaN and infinity are written as "0" so the file always holds a parsable number, and
            // the invariant culture keeps the decimal separator a dot in every locale.
            return (double.IsNaN(value) || double.IsInfinity(value)) ? "0" : value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static string Text(ConfigNode node, string key, string fallback)
        {
            string value = node.GetValue(key);
            // Values are trimmed, so surrounding spaces never reach the fields.
            return value == null ? fallback : value.Trim();
        }

        private static double ReadDouble(ConfigNode node, string key, double fallback)
        {
            string raw = node.GetValue(key);
            double value;
            // Non-numeric, NaN and infinite values all give the fallback.
            return raw != null && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && !double.IsNaN(value) && !double.IsInfinity(value) ? value : fallback;
        }

        private static bool ReadBool(ConfigNode node, string key, bool fallback)
        {
            bool value;
            // bool.TryParse accepts True or False in any case and fails on null, so a missing key
            // returns the fallback.
            return bool.TryParse(node.GetValue(key), out value) ? value : fallback;
        }

        private static KeyCode ReadKey(ConfigNode node, string key, KeyCode fallback)
        {
            string raw = node.GetValue(key);
            KeyCode value;
            // Parsing ignores case, so "y" reads as KeyCode.Y; Enum.TryParse also accepts a
            // numeric string.
            return !string.IsNullOrEmpty(raw) && Enum.TryParse(raw, true, out value) ? value : fallback;
        }
    }
}
