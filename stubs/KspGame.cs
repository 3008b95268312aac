// Stand-in for the KSP game API, written from what the plug-in calls. The game can't be had
// here; this is not the game. The host sets the root folder, the language, the body, the vessel
// and the camera, and drives the toolbar.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

public delegate void Callback();

[AttributeUsage(AttributeTargets.Class)]
public sealed class KSPAddon : Attribute
{
    public enum Startup { MainMenu, Flight }

    public readonly Startup startup;
    public readonly bool once;

    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
        this.once = once;
    }
}

public static class KSPUtil
{
    public static string ApplicationRootPath { get; set; } = "";
}

/// <summary>
/// The game's config text: "name { key = value ... }", nesting, and "//" comments.
/// </summary>
public sealed class ConfigNode
{
    private readonly List<KeyValuePair<string, string>> _values = new List<KeyValuePair<string, string>>();
    private readonly List<ConfigNode> _nodes = new List<ConfigNode>();

    public ConfigNode(string name = "") { this.name = name ?? ""; }

    public string name { get; set; }

    public void AddValue(string name, string value) { _values.Add(new KeyValuePair<string, string>(name, value ?? "")); }
    public void AddNode(ConfigNode node) { _nodes.Add(node); }
    public bool HasNode(string name) { return GetNode(name) != null; }
    public ConfigNode[] GetNodes() { return _nodes.ToArray(); }
    public ConfigNode[] GetNodes(string name) { return _nodes.Where(node => node.name == name).ToArray(); }
    public ConfigNode GetNode(string name) { return _nodes.FirstOrDefault(node => node.name == name); }

    public string GetValue(string name)
    {
        foreach (KeyValuePair<string, string> pair in _values)
            if (pair.Key == name) return pair.Value;
        return null;
    }

    /// <summary>
    /// A nameless root holding the top-level values and nodes.
    /// </summary>
    public static ConfigNode Parse(string text)
    {
        ConfigNode root = new ConfigNode();
        Stack<ConfigNode> open = new Stack<ConfigNode>();
        open.Push(root);
        string pending = "";
        foreach (string raw in text.Split('\n'))
        {
            int comment = raw.IndexOf("//", StringComparison.Ordinal);
            string line = comment >= 0 ? raw.Substring(0, comment) : raw;
            int start = 0;
            // Braces cut a line into pieces, so "Route { id = a }" reads as three.
            for (int i = 0; i <= line.Length; i++)
            {
                char c = i < line.Length ? line[i] : '\n';
                if (c != '{' && c != '}' && c != '\n') continue;
                string piece = line.Substring(start, i - start).Trim();
                start = i + 1;
                int equals = piece.IndexOf('=');
                if (equals >= 0)
                {
                    open.Peek().AddValue(piece.Substring(0, equals).Trim(), piece.Substring(equals + 1).Trim());
                    pending = "";
                }
                else if (piece.Length > 0)
                {
                    pending = piece;
                }
                if (c == '{')
                {
                    ConfigNode node = new ConfigNode(pending);
                    open.Peek().AddNode(node);
                    open.Push(node);
                    pending = "";
                }
                else if (c == '}')
                {
                    if (open.Count > 1) open.Pop();
                    pending = "";
                }
            }
        }
        return root;
    }

    /// <summary>
    /// Writes the values and child nodes, not the node's own name.
    /// </summary>
    public void Save(string path)
    {
        StringBuilder text = new StringBuilder();
        Write(text, "");
        File.WriteAllText(path, text.ToString());
    }

    private void Write(StringBuilder text, string indent)
    {
        foreach (KeyValuePair<string, string> pair in _values)
            text.Append(indent).Append(pair.Key).Append(" = ").Append(pair.Value).Append('\n');
        foreach (ConfigNode node in _nodes)
        {
            text.Append(indent).Append(node.name).Append('\n').Append(indent).Append("{\n");
            node.Write(text, indent + "\t");
            text.Append(indent).Append("}\n");
        }
    }
}

/// <summary>
/// The top-level nodes of every .cfg under the root's GameData folder.
/// </summary>
public sealed class GameDatabase
{
    public static GameDatabase Instance { get; } = new GameDatabase();

    /// <summary>
    /// Reads and parses every .cfg from disk on each call, unlike the game, which returns nodes
    /// from the database it loaded once at startup.
    /// </summary>
    public ConfigNode[] GetConfigNodes(string typeName)
    {
        List<ConfigNode> nodes = new List<ConfigNode>();
        string folder = Path.Combine(KSPUtil.ApplicationRootPath, "GameData");
        if (!Directory.Exists(folder)) return nodes.ToArray();
        foreach (string file in Directory.GetFiles(folder, "*.cfg", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            nodes.AddRange(ConfigNode.Parse(File.ReadAllText(file)).GetNodes(typeName));
        return nodes.ToArray();
    }
}

public struct Vector3d
{
    public double x;
    public double y;
    public double z;

    public Vector3d(double x, double y, double z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public double magnitude { get { return Math.Sqrt(x * x + y * y + z * z); } }

    public Vector3d normalized
    {
        get
        {
            double length = magnitude;
            return length > 1e-12 ? this / length : new Vector3d(0d, 0d, 0d);
        }
    }

    public static double Dot(Vector3d a, Vector3d b) { return a.x * b.x + a.y * b.y + a.z * b.z; }

    public static Vector3d operator +(Vector3d a, Vector3d b) { return new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z); }
    public static Vector3d operator -(Vector3d a, Vector3d b) { return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z); }
    public static Vector3d operator -(Vector3d a) { return new Vector3d(-a.x, -a.y, -a.z); }
    public static Vector3d operator *(Vector3d a, double k) { return new Vector3d(a.x * k, a.y * k, a.z * k); }
    public static Vector3d operator /(Vector3d a, double k) { return new Vector3d(a.x / k, a.y / k, a.z / k); }
    public static implicit operator Vector3d(Vector3 v) { return new Vector3d(v.x, v.y, v.z); }

    public override string ToString()
    {
        return string.Format(CultureInfo.InvariantCulture, "[{0:0.###}, {1:0.###}, {2:0.###}]", x, y, z);
    }
}

/// <summary>
/// A sphere: latitude toward +y, longitude from +x toward +z, terrain at one height the host
/// sets.
/// </summary>
public sealed class CelestialBody
{
    public string bodyName = "";
    public double Radius;
    public Vector3d position;
    public double TerrainHeight;

    public Vector3d GetWorldSurfacePosition(double lat, double lon, double alt)
    {
        double phi = lat * Math.PI / 180d;
        double lambda = lon * Math.PI / 180d;
        double r = Radius + alt;
        return position + new Vector3d(Math.Cos(phi) * Math.Cos(lambda), Math.Sin(phi), Math.Cos(phi) * Math.Sin(lambda)) * r;
    }

    /// <summary>
    /// worldToLocal is ignored and the body has no rotation, so latitude and longitude are fixed to
    /// world axes, unlike the game, where bodies rotate.
    /// </summary>
    public double GetLatitude(Vector3d pos, bool worldToLocal = false)
    {
        Vector3d d = (pos - position).normalized;
        return Math.Asin(Math.Max(-1d, Math.Min(1d, d.y))) * 180d / Math.PI;
    }

    public double GetLongitude(Vector3d pos, bool worldToLocal = false)
    {
        Vector3d d = pos - position;
        return Math.Atan2(d.z, d.x) * 180d / Math.PI;
    }

    public double GetAltitude(Vector3d pos) { return (pos - position).magnitude - Radius; }

    /// <summary>
    /// Returns the one height the host sets wherever it is asked, ignoring latitude and longitude,
    /// unlike the game, which samples the body's terrain there.
    /// </summary>
    public double TerrainAltitude(double lat, double lon, bool allowNegative = false)
    {
        return allowNegative ? TerrainHeight : Math.Max(0d, TerrainHeight);
    }
}

public class Vessel : MonoBehaviour
{
    public CelestialBody mainBody;
    public double latitude;
    public double longitude;
    public double altitude;
    public Vector3d srf_velocity;
    public bool LandedOrSplashed;

    public Transform vesselTransform { get { return transform; } }

    public Vector3d GetWorldPos3D() { return mainBody.GetWorldSurfacePosition(latitude, longitude, altitude); }
}

public static class FlightGlobals
{
    public static Vessel ActiveVessel { get; set; }
}

public sealed class FlightCamera
{
    public static FlightCamera fetch { get; set; }

    public Camera mainCamera;
}

[Flags]
public enum ControlTypes : ulong { }

public static class InputLockManager
{
    public static readonly Dictionary<string, ControlTypes> Locks = new Dictionary<string, ControlTypes>();

    public static void SetControlLock(ControlTypes locks, string lockID) { Locks[lockID] = locks; }
    public static void RemoveControlLock(string lockID) { Locks.Remove(lockID); }
}

namespace KSP.Localization
{
    public static class Localizer
    {
        public static string CurrentLanguage { get; set; } = "en-us";
    }
}

namespace KSP.UI.Screens
{
    public sealed class ApplicationLauncher
    {
        [Flags]
        public enum AppScenes { FLIGHT = 1 }

        public static ApplicationLauncher Instance { get; set; }

        public readonly List<ApplicationLauncherButton> Buttons = new List<ApplicationLauncherButton>();

        /// <summary>
        /// Only the on and off callbacks are kept; the hover, enable and disable callbacks, the
        /// scenes and the texture's display are ignored here, unlike the game's launcher, which
        /// uses them.
        /// </summary>
        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover,
            Callback onHoverOut, Callback onEnable, Callback onDisable, AppScenes visibleInScenes, Texture texture)
        {
            ApplicationLauncherButton button = new ApplicationLauncherButton(onTrue, onFalse, texture);
            Buttons.Add(button);
            return button;
        }

        public void RemoveModApplication(ApplicationLauncherButton button) { Buttons.Remove(button); }
    }

    public sealed class ApplicationLauncherButton
    {
        private readonly Callback _onTrue;
        private readonly Callback _onFalse;

        internal ApplicationLauncherButton(Callback onTrue, Callback onFalse, Texture icon)
        {
            _onTrue = onTrue;
            _onFalse = onFalse;
            Icon = icon;
        }

        public bool IsOn { get; private set; }
        public Texture Icon { get; }

        /// <summary>
        /// The player's click on the button.
        /// </summary>
        public void Toggle()
        {
            IsOn = !IsOn;
            Callback call = IsOn ? _onTrue : _onFalse;
            if (call != null) call();
        }

        public void SetFalse(bool makeCall)
        {
            IsOn = false;
            if (makeCall && _onFalse != null) _onFalse();
        }
    }
}
