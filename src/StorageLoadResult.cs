using System.Collections.Generic;

namespace Glissade3D {
    // Result of loading the user route files.
    public sealed class StorageLoadResult {
        public readonly List<Route> Routes = new List<Route>();
        /// <summary>
        /// Entries here join the imports after game and legacy runways, so they lose id clashes.
        /// </summary>
        public readonly List<Route> Imported = new List<Route>();
        public readonly List<string> Notes = new List<string>();
    }
}
