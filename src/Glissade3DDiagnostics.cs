/*
 * Provides file helpers for KSP ConfigNode files and a startup log line. ConfigIo.Load reads and
 * parses a file and records a one-line summary. ConfigIo.Save writes to a temporary file and swaps
 * it into place, keeping a .bak copy by default. Glissade3DDiagnostics logs the assembly version,
 * the runway config count and whether two shaders exist when the main menu loads.
 */
using System;
using System.IO;
using UnityEngine;

namespace Glissade3D
{
    public static class ConfigIo
    {
        public static ConfigNode Load(string path)
        {
            // Returns null for a missing or empty file, which GatesSettings.Load treats as no
            // settings.
            if (!File.Exists(path)) return null;
            string text = File.ReadAllText(path);
            if (string.IsNullOrEmpty(text)) return null;
            ConfigNode node = ConfigNode.Parse(text);
            Dbg.Line("cfg " + Path.GetFileName(path) + ": bytes=" + new FileInfo(path).Length
                + " chars=" + text.Length + " node=" + (node != null ? node.name : null)
                + " children=" + (node != null ? node.GetNodes().Length : -1)
                + " first=" + FirstChar(text));
            return node;
        }

        public static bool Save(ConfigNode node, string path, out string error)
        {
            return Save(node, path, true, out error);
        }

        public static bool Save(ConfigNode node, string path, bool keepBackup, out string error)
        {
            error = "";
            // A null node returns false with an empty error string and writes nothing.
            if (node == null) return false;
            try
            {
                string directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                // Writing to a uniquely named temp file beside the target means the target is
                // touched only after node.Save returns.
                string commitPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                string backupPath = path + ".bak";

                try
                {
                    node.Save(commitPath);
                    if (File.Exists(path))
                    {
                        try
                        {
                            // File.Replace swaps the temp file in and moves the old file to .bak,
                            // or discards it when keepBackup is false.
                            File.Replace(commitPath, path, keepBackup ? backupPath : null);
                            return true;
                        }
                        catch (Exception replaceException)
                        {
                            Dbg.Line("replace failed for " + Path.GetFileName(path) + ": " + replaceException.Message);
                        }
                        // If File.Replace fails, fall back to an overwrite.
                        if (keepBackup) File.Copy(path, backupPath, true);
                    }

                    // Reached when the target did not exist or Replace failed; this copy
                    // overwrites the target in place.
                    File.Copy(commitPath, path, true);
                    return true;
                }
                finally
                {
                    // Runs on every exit, including the returns above; after a successful Replace
                    // the temp file is already gone.
                    if (File.Exists(commitPath)) File.Delete(commitPath);
                }
            }
            catch (Exception e)
            {
                error = e.Message;
                Debug.LogError("[Glissade3D] save failed for " + Path.GetFileName(path) + ": " + e.Message);
                return false;
            }
        }

        private static string FirstChar(string text)
        {
            if (string.IsNullOrEmpty(text)) return "none";
            // The first character is reported as its numeric code, so an invisible one such as a
            // byte order mark shows as 65279.
            int c = text[0];
            return c.ToString();
        }
    }

    /// <summary>
    /// The once flag is false, so Start runs each time the main menu loads.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.MainMenu, false)]
    public sealed class Glissade3DDiagnostics : MonoBehaviour
    {
        void Start()
        {
            var version = typeof(Glissade3DDiagnostics).Assembly.GetName().Version;
            ConfigNode[] runways = GameDatabase.Instance.GetConfigNodes("Runway");
            Shader unlit = Shader.Find("KSP/Unlit");
            Shader translucent = Shader.Find("KSP/Alpha/Translucent");
            Debug.Log("[Glissade3D] diagnostics: version=" + version + ", runwayNodes=" + (runways != null ? runways.Length : -1)
                + ", unlit=" + (unlit != null) + ", translucent=" + (translucent != null));
        }
    }
}
