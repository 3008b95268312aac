/*
 * Computes lowercase hex SHA-256 digests, either of raw bytes or of a route's behavior-relevant
 * fields joined into one canonical string, so stored and incoming routes can be compared for
 * edits.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Glissade3D
{
    public static class SharedHash
    {
        /// <summary>Canonical hash of every user-owned Route field that affects behavior.</summary>
        public static string Of(Route route)
        {
            if (route == null) return "";
            // Field order and the "|" separator define the hash; BuiltIn and AngleFromDefault are
            // left out, so changing only those does not count as an edit.
            string text = string.Join("|", new string[]
            {
                route.Id ?? "", route.Name ?? "", route.Body ?? "", Num(route.Lat), Num(route.Lon), Num(route.AltMsl),
                Num(route.HeadingDeg), Num(route.AngleDeg), Num(route.MinDistance), Num(route.MaxDistance),
                Num(route.Spacing), Num(route.Width), Num(route.Height), Num(route.EndWidth), Num(route.EndHeight),
                Num(route.TaperDistance)
            });
            return Sha256(Encoding.UTF8.GetBytes(text));
        }

        public static string Bytes(byte[] bytes) { return Sha256(bytes ?? Array.Empty<byte>()); }

        /// <summary>
        /// Round-trip formatting with invariant culture makes any change in a numeric value change
        /// the text, independent of locale.
        /// </summary>
        private static string Num(double value) { return value.ToString("R", CultureInfo.InvariantCulture); }
        private static string Num(float value) { return value.ToString("R", CultureInfo.InvariantCulture); }
        private static string Sha256(byte[] bytes)
        {
            // BitConverter yields dash-separated uppercase pairs; removing dashes and lowercasing
            // gives 64 characters in the form the manifest parser produces.
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }
    }
}
