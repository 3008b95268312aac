/*
 * Keeps an edit session for one route: a frozen Original, a mutable Draft, and a bounded stack of
 * Draft snapshots for undo. Callers call BeginChange before each mutation. Revision grows on every
 * change, undo or cancel, so views can notice that Draft changed or was replaced.
 */
using System.Collections.Generic;

namespace Glissade3D {
    // The editor works on a copy. Cancel restores the original.
    public sealed class RouteDraft {
        public const int MaxUndo = 50;

        private readonly List<UndoEntry> _undo = new List<UndoEntry>();

        /// <summary>
        /// Two separate clones are made so that editing Draft never touches Original or the
        /// caller's route. A null source starts from a blank route.
        /// </summary>
        public RouteDraft(Route source, bool isNew) {
            Original = source != null ? source.Clone() : new Route();
            Draft = source != null ? source.Clone() : new Route();
            IsNew = isNew;
            if (isNew && string.IsNullOrEmpty(Draft.Id)) {
                Draft.Id = Route.NewId();
            }
        }

        public Route Draft { get; private set; }
        public Route Original { get; private set; }
        public bool IsNew { get; private set; }
        public int Revision { get; private set; }
        public int UndoCount { get { return _undo.Count; } }
        public bool CanUndo { get { return _undo.Count > 0; } }

        public string LastLabel {
            get {
                return _undo.Count > 0 ? _undo[_undo.Count - 1].Label : "";
            }
        }

        public bool IsDirty {
            // A new route always counts as dirty, even before any edit.
            get { return IsNew || !Draft.SameData(Original); }
        }

        /// <summary>
        /// Call this before mutating Draft, because the snapshot records the state to return to.
        /// Past 50 entries the oldest is dropped.
        /// </summary>
        public void BeginChange(string label) {
            _undo.Add(new UndoEntry { Label = label, Snapshot = Draft.Clone() });
            while (_undo.Count > MaxUndo) {
                _undo.RemoveAt(0);
            }
            Revision++;
        }

        /// <summary>
        /// Replaces Draft with a different instance, so code holding the old reference must read it
        /// again. There is no redo.
        /// </summary>
        public bool Undo() {
            if (_undo.Count == 0) {
                return false;
            }
            UndoEntry entry = _undo[_undo.Count - 1];
            _undo.RemoveAt(_undo.Count - 1);
            Draft = entry.Snapshot;
            Revision++;
            return true;
        }

        public void Cancel() {
            Draft = Original.Clone();
            _undo.Clear();
            Revision++;
        }

        private sealed class UndoEntry {
            public string Label;
            public Route Snapshot;
        }
    }
}
