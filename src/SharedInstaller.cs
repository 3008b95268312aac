/*
 * Installs and uninstalls routes listed in a shared catalog, working on the caller's route list,
 * the on-disk route storage and the install-state record together. Install checks each downloaded
 * file against the manifest hash and id, then decides per route whether to add it, update it,
 * leave it, or skip it because the user edited it or already owns a route with that id. Uninstall
 * deletes only installed routes whose current hash still matches the one recorded at install. Both
 * save the state file once at the end and report counts and notes instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Glissade3D
{
    public sealed class SharedInstallResult
    {
        public int Installed;
        public int Updated;
        public int UpToDate;
        public int SkippedModified;
        public int SkippedConflict;
        public int Failed;
        /// <summary>
        /// Counts edited and id-clashing routes together; Failed stays separate.
        /// </summary>
        public int Skipped { get { return SkippedModified + SkippedConflict; } }
        public readonly List<string> Notes = new List<string>();
        /// <summary>
        /// True only when something was written, so runs that were all up to date or skipped report
        /// no change.
        /// </summary>
        public bool Changed { get { return Installed + Updated > 0; } }
    }

    public sealed class SharedUninstallResult
    {
        public int Removed;
        public int KeptModified;
        public int Failed;
        public readonly List<string> Notes = new List<string>();
    }

    public static class SharedInstaller
    {
        public const string ManifestName = "index.cfg";
        public const string DefaultBaseUrl = "https://raw.githubusercontent.com/prirelia/glissade3d/main/shared/";

        /// <summary>Setting-safe representation preserving slashes, query, fragment, and other URL chars.</summary>
        public static string EncodeBaseUrl(string url)
        {
            // The whole URL is escaped, including ':' and '/', so the stored setting holds no path
            // separators; DecodeBaseUrl reverses this and returns "" on failure.
            return string.IsNullOrWhiteSpace(url) ? "" : Uri.EscapeDataString(url.Trim());
        }

        public static string DecodeBaseUrl(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            try { return Uri.UnescapeDataString(value.Trim()); }
            catch (Exception) { return ""; }
        }

        /// <summary>Absolute HTTP(S) URL, normalized to a directory URL. No network check is performed.</summary>
        public static string NormalizeBaseUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return "";
            string text = url.Trim();
            Uri uri;
            // Rejects relative URLs, non-HTTP schemes and empty hosts with "", then appends a
            // trailing slash to the trimmed text so manifest-relative file names can be joined
            // onto it.
            if (!Uri.TryCreate(text, UriKind.Absolute, out uri)) return "";
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return "";
            if (string.IsNullOrEmpty(uri.Host)) return "";
            return text.EndsWith("/", StringComparison.Ordinal) ? text : text + "/";
        }

        /// <summary>Store downloaded entries; `files` keys are manifest-relative paths.</summary>
        public static SharedInstallResult Install(SharedCatalog catalog, IDictionary<string, byte[]> files, RouteStorage storage, IList<Route> routes, SharedInstallState state, string statePath)
        {
            SharedInstallResult result = new SharedInstallResult();
            if (catalog == null || files == null || storage == null || routes == null || state == null)
            { result.Failed++; result.Notes.Add("missing arguments"); return result; }

            foreach (SharedEntry entry in catalog.Entries)
            {
                byte[] bytes;
                // Checks run in order: file present, byte hash equal to the manifest hash, parsed
                // route id equal to the manifest id; any failure counts once and moves on to the
                // next entry.
                if (!files.TryGetValue(entry.File, out bytes) || bytes == null) { result.Failed++; result.Notes.Add("not downloaded: " + entry.File); continue; }
                if (!string.Equals(SharedHash.Bytes(bytes), entry.Sha256, StringComparison.OrdinalIgnoreCase))
                { result.Failed++; result.Notes.Add("hash mismatch: " + entry.File); continue; }
                Route incoming = ParseRoute(bytes);
                if (incoming == null || incoming.Id != entry.Id) { result.Failed++; result.Notes.Add("invalid route: " + entry.File); continue; }

                Route current = Find(routes, incoming.Id);
                SharedInstalledEntry owned;
                bool managed = state.TryGet(incoming.Id, out owned);
                // A local route with this id that state does not record belongs to the user, so it
                // is left alone and counted as a conflict.
                if (current != null && !managed)
                {
                    // Do not create a second local row or guess an operator move.
                    result.SkippedConflict++;
                    result.Notes.Add("id conflict: " + incoming.Id);
                    continue;
                }

                if (managed && current != null)
                {
                    // Comparing the local route's current hash with the hash recorded at install
                    // shows whether the user edited it; if so, the update is skipped.
                    if (!string.Equals(SharedHash.Of(current), owned.Hash, StringComparison.Ordinal))
                    { result.SkippedModified++; result.Notes.Add("modified, kept: " + incoming.Name); continue; }
                    string hash = SharedHash.Of(incoming);
                    // An incoming hash equal to the recorded one means the catalog version has not
                    // changed since install.
                    if (string.Equals(hash, owned.Hash, StringComparison.Ordinal)) { result.UpToDate++; continue; }
                    string saveError;
                    // storage.Save finds the existing file by id, so the update overwrites or
                    // renames that file rather than creating a second one.
                    if (!storage.Save(incoming, out saveError)) { result.Failed++; result.Notes.Add("save failed: " + saveError); continue; }
                    // Owned is the object held by state, so these assignments update the record in
                    // place; the in-memory route is replaced to match it.
                    routes[routes.IndexOf(current)] = incoming;
                    owned.Name = incoming.Name;
                    owned.Hash = hash;
                    result.Updated++;
                    continue;
                }

                // Reached for new ids and for recorded ids with no local route, which are
                // installed again as new.
                string error;
                if (!storage.Save(incoming, out error)) { result.Failed++; result.Notes.Add("save failed: " + error); continue; }
                // The recorded hash is of the route as saved; later Install and Uninstall calls
                // compare against it.
                state.Set(incoming.Id, incoming.Name, SharedHash.Of(incoming));
                routes.Add(incoming);
                result.Installed++;
            }
            string stateError;
            // State is saved even when entries failed, so successful installs stay recorded; a
            // failed save counts as one more failure.
            if (!state.Save(statePath, out stateError)) { result.Failed++; result.Notes.Add("state save failed: " + stateError); }
            return result;
        }

        /// <summary>Removes unmodified routes recorded as shared; modified ones are never deleted.</summary>
        public static SharedUninstallResult Uninstall(RouteStorage storage, IList<Route> routes, SharedInstallState state, string statePath)
        {
            SharedUninstallResult result = new SharedUninstallResult();
            // Null arguments give one failure without a note.
            if (storage == null || routes == null || state == null) { result.Failed++; return result; }
            // Ids are copied first because removing state entries while enumerating state.Entries
            // would throw.
            List<string> ids = new List<string>();
            foreach (SharedInstalledEntry entry in state.Entries) ids.Add(entry.Id);
            foreach (string id in ids)
            {
                SharedInstalledEntry owned;
                if (!state.TryGet(id, out owned)) continue;
                Route current = Find(routes, id);
                // A recorded route that no longer exists locally just loses its record.
                if (current == null) { state.Remove(id); continue; }
                // An edited route is kept and its record dropped, so afterwards it is treated as
                // an ordinary user route.
                if (!string.Equals(SharedHash.Of(current), owned.Hash, StringComparison.Ordinal))
                { result.KeptModified++; result.Notes.Add("kept modified: " + current.Name); state.Remove(id); continue; }
                string error;
                // On a failed delete the record stays, so a later uninstall can retry.
                if (!storage.Delete(current, out error)) { result.Failed++; result.Notes.Add("delete failed: " + error); continue; }
                state.Remove(id);
                routes.Remove(current);
                result.Removed++;
            }
            string stateError;
            if (!state.Save(statePath, out stateError)) { result.Failed++; result.Notes.Add("state save failed: " + stateError); }
            return result;
        }

        private static Route Find(IList<Route> routes, string id)
        {
            if (routes == null || string.IsNullOrEmpty(id)) return null;
            // Ordinal, case-sensitive id match returning the first hit, like RouteStore.IndexOfId.
            foreach (Route route in routes) if (string.Equals(route.Id, id, StringComparison.Ordinal)) return route;
            return null;
        }

        private static Route ParseRoute(byte[] bytes)
        {
            try
            {
                string text = System.Text.Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
                ConfigNode root = ConfigNode.Parse(text);
                if (root == null) return null;
                // Accepts either a root named Route or a root with a Route child; only the first
                // such child is read, and any parse exception yields null.
                ConfigNode block = root.name == "Route" ? root : root.GetNode("Route");
                return block == null ? null : Route.ReadFrom(block);
            }
            catch (Exception) { return null; }
        }
    }
}
