/*
 * Draws a flight-scene overlay: a chain of 3D gates along an approach path for the chosen route on
 * the vessel's current body. A main window lists, searches and manages routes, and an editor
 * window changes one route as an undoable draft. Each frame, Update handles input, picks the route
 * to show (an open draft wins over the active or auto-chosen one), builds an ApproachPath cached
 * for that frame, and places pooled GateVisual objects in render space. OnGUI draws both windows
 * with IMGUI, and text fields, repeat buttons, world clicks and drags call Change before they
 * write draft fields. Settings are saved after a short debounce, shared routes can be downloaded
 * and installed with UnityWebRequest, and an environment variable arms a step-by-step self-test
 * that runs inside the live game.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using KSP.UI.Screens;
using UnityEngine;

namespace Glissade3D
{
    /// <summary>
    /// Created each time a flight scene loads, because the false argument asks for a new instance
    /// per load rather than one for the whole session. Awake then makes sure only one instance does
    /// any work.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class Glissade3DAddon : MonoBehaviour
    {
        /// <summary>
        /// IMGUI window ids passed to GUI.Window. The two values must differ so the main window and
        /// the editor window keep separate layout and drag state.
        /// </summary>
        private const int WindowId = 18247;
        private const int EditorId = 18248;
        /// <summary>
        /// Screen-space radius in pixels around a point marker or its ground point. The mouse must
        /// be within it for the hover highlight to show and for a click to start a drag.
        /// </summary>
        private const float GrabPixels = 16f;
        /// <summary>
        /// RepeatButton timing in seconds. The click itself counts once, the first repeat follows
        /// 0.45 s later, and further repeats come every 0.1 s while the button stays held.
        /// </summary>
        private const float HoldDelay = 0.45f;
        private const float HoldRepeat = 0.1f;
        /// <summary>
        /// Gates use ActiveColor normally and EditingColor while the editor is open. Marker B
        /// always uses EditingColor and marker A uses PointAColor, so the two points of two-point
        /// mode can be told apart on screen and in their labels.
        /// </summary>
        private static readonly Color ActiveColor = new Color(0.15f, 0.95f, 0.35f, 1f);
        private static readonly Color EditingColor = new Color(1f, 0.85f, 0.15f, 1f);
        private static readonly Color PointAColor = new Color(0.35f, 0.85f, 1f, 1f);

        /// <summary>
        /// Pooled gate objects, one per gate of the shown route. They are destroyed and recreated
        /// only when _builtKey changes, and are repositioned every frame otherwise.
        /// </summary>
        private readonly List<GateVisual> _gates = new List<GateVisual>();
        /// <summary>
        /// Routes for the vessel's current body, refilled by RefreshBodyRoutes. The list in the
        /// main window, auto selection, distance refresh and delete lookups all read from this
        /// list, not from the whole library.
        /// </summary>
        private readonly List<Route> _bodyRoutes = new List<Route>();
        /// <summary>
        /// Raw text typed into a focused number field, keyed by its control name. Holding it keeps
        /// half-typed input such as "-" or "1." from being replaced each frame by the formatted
        /// value of the number it cannot yet parse to.
        /// </summary>
        private readonly Dictionary<string, string> _buffers =
            new Dictionary<string, string>();
        /// <summary>
        /// Cached validation result for the draft. It stays valid while _problemsRevision,
        /// _problemsBody and _problemsAngle still match the draft revision, body name and default
        /// angle.
        /// </summary>
        private readonly List<RouteProblem> _problems = new List<RouteProblem>();
        /// <summary>
        /// Straight-line distance in metres from the vessel to each body route's origin point,
        /// keyed by route id. It is rebuilt at most once a second and only while the main window is
        /// shown.
        /// </summary>
        private readonly Dictionary<string, double> _routeDistance =
            new Dictionary<string, double>();
        /// <summary>
        /// Per-frame cache for PathFor: the last built ApproachPath plus every input it was built
        /// from. A match is needed on frame number, body, id, point, heading and effective angle
        /// before the path is reused.
        /// </summary>
        private int _pathFrame = -1;
        private string _pathId = "";
        private ApproachPath _path;
        private CelestialBody _pathBody;
        private double _pathLat;
        private double _pathLon;
        private double _pathAlt;
        private double _pathHeading;
        private double _pathAngle;
        /// <summary>
        /// Parent transform for every gate and marker object. Destroying it in OnDestroy removes
        /// them all.
        /// </summary>
        private Transform _root;
        private GatesSettings _settings = new GatesSettings();
        private ApplicationLauncherButton _launcher;
        private Texture2D _icon;
        /// <summary>
        /// The route id and gate count the current gate objects were built for, written as
        /// "id|count". Empty means nothing is built, which forces a rebuild on the next EnsureGates
        /// call.
        /// </summary>
        private string _builtKey = "";
        private string _bodyName = "";
        /// <summary>
        /// Unscaled-time deadlines for the 0.2 s readout refresh and the 1 s auto-route check.
        /// Unscaled time keeps both running while the editor pause holds the time scale at zero.
        /// </summary>
        private float _nextReadout;
        private float _nextAutoSelect;
        /// <summary>
        /// Reset on every gate rebuild so exactly one geometry line is logged per rebuild.
        /// </summary>
        private bool _loggedGeometry;
        /// <summary>
        /// True while the main window waits for the next key press to become the gate toggle key.
        /// OnGUI captures that key, and Update does not act on the toggle key meanwhile.
        /// </summary>
        private bool _rebinding;
        private string _readout = "";
        private Vector2 _scroll;
        private Vector2 _contentScroll;
        private Vector2 _editorScroll;
        private string _search = "";
        private string _toast = "";
        private string _errorText = "";
        private float _toastUntil;
        /// <summary>
        /// Record of which routes came from the shared download. It is reloaded from
        /// SharedStatePath after each install, uninstall or disk reread so the list's download mark
        /// stays current.
        /// </summary>
        private SharedInstallState _sharedState = new SharedInstallState();
        private string _sharedStatus = "";
        /// <summary>
        /// True while InstallSharedRoutine runs. It disables both shared buttons so a second
        /// install or an uninstall cannot start mid-download.
        /// </summary>
        private bool _sharedBusy;
        private bool _confirmUninstall;
        /// <summary>
        /// Marker B shows the route point and marker A the two-point mode's point A. Both are
        /// children of _root and are shown only while the editor is open.
        /// </summary>
        private MarkerVisual _marker;
        private MarkerVisual _markerA;
        private bool _editorOpen;
        private RouteDraft _draft;
        private bool _advancedProfile;
        /// <summary>
        /// Pending click-to-place target: 0 none, 1 the single point in point-and-angle mode, 2
        /// point A, 3 point B. PlacePoint clears it after one placement.
        /// </summary>
        private int _pickTarget;
        /// <summary>
        /// Drag state: mode 0 is no drag, 1 moves over a ground plane (latitude and longitude), 2
        /// moves along the vertical (altitude). Target 1 is the route point, 2 is point A.
        /// </summary>
        private int _dragMode;
        private int _dragTarget;
        /// <summary>
        /// Plane used by a horizontal drag. It passes through the ground point under the grabbed
        /// point, with the local vertical as its normal, and is fixed when the drag begins.
        /// </summary>
        private Vector3d _dragPlanePoint;
        private Vector3d _dragPlaneNormal;
        /// <summary>
        /// Last on-screen rects of the two windows, recorded in OnGUI. MouseOverWindows uses them
        /// so world clicks that land on a window do not pick or drag.
        /// </summary>
        private Rect _mainRect;
        private Rect _editorRect;
        /// <summary>
        /// Metres moved by one nudge of a position field. DrawEditorWindow turns it into degree
        /// steps using the body radius.
        /// </summary>
        private float _nudgeMetres = 1f;
        /// <summary>
        /// Two-step confirmations. _confirmDiscard guards closing a dirty draft and _confirmDelete
        /// guards deleting _pendingDeleteId from the list.
        /// </summary>
        private bool _confirmDiscard;
        private bool _confirmDelete;
        /// <summary>
        /// Control id of the repeat button now held, and the unscaled time its next repeat is due.
        /// Only one repeat button can be held at a time.
        /// </summary>
        private string _pressId = "";
        private float _holdAt;
        private string _pendingDeleteId = "";
        /// <summary>
        /// Debounced save. MarkSettingsDirty sets the flag and a deadline, and FlushSettingsIfDue
        /// writes once the deadline passes.
        /// </summary>
        private bool _settingsDirty;
        private float _settingsSaveAt;
        /// <summary>
        /// Stops EnsureLauncher from retrying every frame after the toolbar button could not be
        /// added.
        /// </summary>
        private bool _launcherFailed;
        /// <summary>
        /// Revision of the draft the cached problems belong to. -1 marks the cache stale.
        /// </summary>
        private int _problemsRevision = -1;
        private string _problemsBody = "";
        private float _nextDistanceRefresh;
        private double _problemsAngle;
        private float _problemsLogAt;
        /// <summary>
        /// Two-points mode state. Point A lives only in these fields, not in the route, and _hasA
        /// says whether they hold a position yet.
        /// </summary>
        private bool _pointMode;
        /// <summary>
        /// Last below-terrain state of marker B, so the log line appears only when that state
        /// flips.
        /// </summary>
        private bool _markerUnderground;
        private float _nextMarkerLog;
        private float _nextAnchorLog;
        private double _aLat;
        private double _aLon;
        private double _aAlt;
        private bool _hasA;
        /// <summary>
        /// Set only when TogglePause stopped time. _savedTimeScale holds the scale to put back on
        /// release.
        /// </summary>
        private bool _pausedByUs;
        private float _savedTimeScale = 1f;
        /// <summary>
        /// Self-test step index: -1 means not running, otherwise RunSmoke runs the step once
        /// _smokeNext passes. _smokeFailures counts failed checks across all steps.
        /// </summary>
        private int _smokeStep = -1;
        private float _smokeNext;
        private int _smokeFailures;

        /// <summary>
        /// The single working instance. _duplicate marks any other instance so that every Unity
        /// callback on it returns at once.
        /// </summary>
        private static Glissade3DAddon _instance;
        private bool _duplicate;
        private bool _started;

        private void Awake()
        {
            // A second instance keeps running as a MonoBehaviour but does nothing. It also leaves
            // the static slot owned by the first instance.
            if (_instance != null && _instance != this)
            {
                _duplicate = true;
                Debug.Log("[Glissade3D] duplicate addon instance ignored");
                return;
            }
            _instance = this;
        }

        private void Start()
        {
            // Start runs in dependency order: settings first, because the debug flag, default
            // angle and route choice come from them; then the library; then the root and markers;
            // then the body's route list.
            if (_duplicate) return;
            _settings = GatesSettings.Load();
            Loc.Initialize();
            // Debug lines are on when the setting is enabled or when the GLISSADE_DEBUG variable
            // equals "1". The same rule is applied again wherever the setting can change.
            Dbg.Enabled = _settings.DebugLog ||
                System.Environment.GetEnvironmentVariable("GLISSADE_DEBUG") == "1";
            _sharedState = SharedInstallState.Load(SharedStatePath);
            // With no base URL from settings or the default, the status line explains why the
            // install button stays disabled.
            if (string.IsNullOrEmpty(SharedBaseUrl()))
            {
                _sharedStatus = Loc.Get("shared_unconfigured");
            }
            Dbg.Line("shared base='" + SharedBaseUrl() + "' managed=" +
                _sharedState.Count);
            Dbg.Line(string.Format("start: angle={0:0.###} auto={1} active={2}",
                _settings.DefaultAngle, _settings.AutoRoute,
                _settings.ActiveRouteId));
            // The library must be loaded before RefreshBodyRoutes reads it below.
            RouteLibrary.EnsureLoaded(_settings.DefaultAngle);
            GameObject go = new GameObject("Glissade3DRoot");
            // The root object survives scene loads, so OnDestroy must destroy it explicitly.
            DontDestroyOnLoad(go);
            _root = go.transform;
            // Markers are created once and hidden or shown later. They need _root, so they are
            // created after it.
            _marker = new MarkerVisual(_root, "B");
            _markerA = new MarkerVisual(_root, "A");
            RefreshBodyRoutes();
            Debug.Log(string.Format("[Glissade3D] started routes={0} angle={1}",
                RouteLibrary.Routes.Count, _settings.DefaultAngle));
            // GLISSADE_SMOKE=1 arms the self-test. Its first step runs 2 s after Start, and the
            // rest follow every 0.5 s from Update.
            if (System.Environment.GetEnvironmentVariable("GLISSADE_SMOKE") == "1")
            {
                _smokeStep = 0;
                _smokeNext = Time.unscaledTime + 2f;
                Debug.Log("[Glissade3D][SMOKE] armed");
            }
            // GLISSADE_SHARED_AUTOINSTALL=1 starts a shared install with no click, running in
            // parallel with any smoke steps.
            if (System.Environment.GetEnvironmentVariable(
                "GLISSADE_SHARED_AUTOINSTALL") == "1")
            {
                StartCoroutine(SharedAutoInstallSmoke());
            }
            _started = true;
        }

        /// <summary>
        /// Waits 3 s, then runs the same install routine as the window's button and logs the
        /// resulting status, managed count and library size. It is skipped when no base URL is
        /// configured.
        /// </summary>
        private System.Collections.IEnumerator SharedAutoInstallSmoke()
        {
            yield return new WaitForSeconds(3f);
            Debug.Log("[Glissade3D][SMOKE] shared autoinstall base='" +
                SharedBaseUrl() + "'");
            if (string.IsNullOrEmpty(SharedBaseUrl()))
            {
                Debug.Log("[Glissade3D][SMOKE] shared autoinstall skipped: no base url");
                yield break;
            }
            // Yielding on the nested coroutine waits for the whole install, so the log below sees
            // its final status.
            yield return StartCoroutine(InstallSharedRoutine());
            Debug.Log(string.Format(
                "[Glissade3D][SMOKE] shared autoinstall done status='{0}' managed={1} routes={2}",
                _sharedStatus, _sharedState.Count, RouteLibrary.Routes.Count));
        }

        /// <summary>
        /// Clears the singleton slot first so a later instance can take over. A duplicate returns
        /// right after that. Otherwise teardown removes only what this instance created, and the
        /// final Save writes immediately instead of waiting for the debounce.
        /// </summary>
        private void OnDestroy()
        {
            if (_instance == this) _instance = null;
            if (_duplicate) return;
            // The launcher button exists only if Start ran, so it is removed only then.
            if (_started && _launcher != null && ApplicationLauncher.Instance != null)
            {
                ApplicationLauncher.Instance.RemoveModApplication(_launcher);
                _launcher = null;
            }
            // Ends the editor pause if it is still on, restoring the time scale and lifting the
            // control lock.
            if (_started) ReleasePause();
            ClearGates();
            if (_marker != null) _marker.Destroy();
            if (_markerA != null) _markerA.Destroy();
            if (_root != null) Destroy(_root.gameObject);
            if (_icon != null) Destroy(_icon);
            // Settings are written only by an instance that finished Start, so an instance that
            // never loaded them does not overwrite the file with defaults.
            if (!_started) return;
            _settingsDirty = false;
            _settings.Save();
        }

        private void Update()
        {
            if (_duplicate) return;
            // Each frame runs in a fixed order: launcher, pending save, toggle key, world mouse
            // input, editor keys, then vessel-dependent work. That work refreshes routes on a body
            // change, then distances, self-test, readout, auto pick, markers, hover and gates.
            EnsureLauncher();
            FlushSettingsIfDue();
            // The toggle key is ignored while any IMGUI control has keyboard focus, so typing in a
            // text field never flips gate visibility, and while a new key is being bound.
            if (!_rebinding && _settings.ToggleKey != KeyCode.None &&
                GUIUtility.keyboardControl == 0 && Input.GetKeyDown(_settings.ToggleKey))
            {
                _settings.ShowGates = !_settings.ShowGates;
                MarkSettingsDirty();
            }
            HandleWorldInput();
            if (_editorOpen && _draft != null)
            {
                // Escape cancels a pending pick and any drag in progress but leaves the editor
                // open.
                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    _pickTarget = 0;
                    if (_dragMode != 0) { _dragMode = 0; _dragTarget = 0; }
                }
                // Ctrl+Z undoes one draft step, but only when no text field is focused. Point A is
                // then re-derived because it is not stored in the draft.
                if (GUIUtility.keyboardControl == 0 &&
                    Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.Z))
                {
                    _draft.Undo();
                    SyncPointAFromDraft();
                    Dbg.Line("undo via keyboard");
                }
            }
            Vessel vessel = FlightGlobals.ActiveVessel;
            // With no active vessel there is no frame to place anything in, so gates are destroyed
            // and marker B is hidden.
            if (vessel == null)
            {
                ClearGates();
                if (_marker != null) _marker.SetVisible(false);
                return;
            }
            // Switching bodies reloads the route list. That may also change the active route.
            if (vessel.mainBody != null && vessel.mainBody.bodyName != _bodyName)
            {
                RefreshBodyRoutes();
            }
            // Distances feed only the main window's list, so they are skipped while it is closed.
            if (_settings.ShowWindow) RefreshDistances(vessel);
            if (_smokeStep >= 0 && Time.unscaledTime >= _smokeNext) RunSmoke();
            // The readout text is rebuilt five times a second rather than every frame.
            if (Time.unscaledTime >= _nextReadout)
            {
                _nextReadout = Time.unscaledTime + 0.2f;
                UpdateReadout(vessel);
            }
            // Auto selection waits while the editor is open so the shown route cannot change under
            // the draft. Otherwise it runs once a second.
            if (!_editorOpen && _settings.AutoRoute &&
                Time.unscaledTime >= _nextAutoSelect)
            {
                _nextAutoSelect = Time.unscaledTime + 1f;
                PickAutoRoute(vessel);
            }
            // Null here means no draft and no usable active route on this body.
            Route shown = DisplayRoute(vessel);
            if (shown == null)
            {
                ClearGates();
                if (_marker != null) _marker.SetVisible(false);
                return;
            }
            // Markers and hover run even when gates are hidden by the toggle or by being landed,
            // so editing still works in those states.
            UpdateMarker(shown, vessel);
            UpdateHover(vessel, FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null);
            if (!_settings.ShowGates ||
                (_settings.HideWhenLanded && vessel.LandedOrSplashed))
            {
                ClearGates();
                return;
            }
            // Within one frame this normally returns the path UpdateReadout already built, as long
            // as the inputs match.
            ApproachPath path = PathFor(shown, vessel);
            if (path == null) { ClearGates(); return; }
            EnsureGates(shown);
            // A route whose gate count is zero builds no gates, so there is nothing to place.
            if (_gates.Count == 0) return;
            UpdateGates(shown, path, vessel);
        }

        /// <summary>
        /// Tries to add the toolbar button each frame until ApplicationLauncher exists. After one
        /// failed add it stops for the life of this instance. The button's on and off callbacks
        /// only flip the ShowWindow setting, which OnGUI reads.
        /// </summary>
        private void EnsureLauncher()
        {
            if (_launcher != null || _launcherFailed) return;
            if (ApplicationLauncher.Instance == null) return;
            // The icon texture is built once and reused. OnDestroy destroys it.
            if (_icon == null) _icon = BuildIcon();
            _launcher = ApplicationLauncher.Instance.AddModApplication(
                () => { _settings.ShowWindow = true; },
                () => { _settings.ShowWindow = false; },
                null, null, null, null,
                ApplicationLauncher.AppScenes.FLIGHT, _icon);
            if (_launcher == null)
            {
                _launcherFailed = true;
                Debug.LogError("[Glissade3D] launcher button could not be added");
                return;
            }
            Debug.Log("[Glissade3D] launcher button added");
        }

        /// <summary>
        /// Rebuilds _bodyRoutes for the vessel's current body and records that body's name, which
        /// Update compares against to detect a body change. An empty list clears the active id.
        /// </summary>
        private void RefreshBodyRoutes()
        {
            Vessel vessel = FlightGlobals.ActiveVessel;
            _bodyName = vessel != null && vessel.mainBody != null
                ? vessel.mainBody.bodyName
                : "";
            _bodyRoutes.Clear();
            _bodyRoutes.AddRange(RouteLibrary.ForBody(_bodyName));
            Debug.Log(string.Format("[Glissade3D] body {0}: {1} routes",
                _bodyName, _bodyRoutes.Count));
            if (_bodyRoutes.Count == 0)
            {
                _settings.ActiveRouteId = "";
                return;
            }
            // A saved active id not found on this body forces auto mode even after a manual
            // choice, since that route cannot be shown here.
            if (_settings.AutoRoute ||
                RouteStore.Find(_bodyRoutes, _settings.ActiveRouteId) == null)
            {
                _settings.AutoRoute = true;
                if (vessel != null) PickAutoRoute(vessel);
            }
        }

        /// <summary>
        /// Scores every body route and makes the lowest score active. Score is the straight-line
        /// distance from the vessel to the route origin, plus 100 000 m when the bearing from
        /// vessel to origin is 60° or more off the route heading. An empty list or no body leaves
        /// the active id as it is.
        /// </summary>
        private void PickAutoRoute(Vessel vessel)
        {
            CelestialBody body = vessel.mainBody;
            if (body == null) return;
            Vector3d vessel3d = vessel.GetWorldPos3D();
            int best = -1;
            double bestScore = double.MaxValue;
            for (int i = 0; i < _bodyRoutes.Count; i++)
            {
                Route route = _bodyRoutes[i];
                Vector3d origin = body.GetWorldSurfacePosition(route.Lat, route.Lon, route.AltMsl);
                double range = (origin - vessel3d).magnitude;
                // Wraps the bearing difference into -180..180. For a bearing of 100° and heading
                // 90°: (100-90+540) % 360 - 180 = 10. For a bearing of 270° and heading 90°: 720 %
                // 360 - 180 = -180, which gets the penalty.
                double off = (RouteMath.BearingDeg(vessel.latitude, vessel.longitude,
                    route.Lat, route.Lon) - route.HeadingDeg + 540d) % 360d - 180d;
                // Because of the 100 km penalty, a route inside the ±60° cone beats any route
                // outside it unless the outside one is more than 100 km closer.
                double score = Math.Abs(off) < 60d ? range : range + 100000d;
                if (score < bestScore) { bestScore = score; best = i; }
            }
            if (best < 0) return;
            Route chosen = _bodyRoutes[best];
            // Nothing is logged or written when the best route is already active.
            if (chosen.Id == _settings.ActiveRouteId) return;
            Dbg.Line("auto route: '" + _settings.ActiveRouteId + "' -> '" + chosen.Id +
                "' (" + chosen.DisplayName + ")");
            _settings.ActiveRouteId = chosen.Id;
        }

        /// <summary>
        /// Returns the saved active route only if it is in this body's list and its Body name
        /// matches the vessel's body, ignoring case. Any mismatch yields null rather than a route
        /// on another body.
        /// </summary>
        private Route ActiveRoute(Vessel vessel)
        {
            if (vessel == null || vessel.mainBody == null) return null;
            Route route = RouteStore.Find(_bodyRoutes, _settings.ActiveRouteId);
            if (route == null) return null;
            return string.Equals(route.Body, vessel.mainBody.bodyName,
                StringComparison.OrdinalIgnoreCase) ? route : null;
        }

        /// <summary>
        /// While the editor is open the draft is shown in place of the saved route, so changes are
        /// seen live before Apply.
        /// </summary>
        private Route DisplayRoute(Vessel vessel)
        {
            if (_editorOpen && _draft != null && _draft.Draft != null)
                return _draft.Draft;
            return ActiveRoute(vessel);
        }

        /// <summary>
        /// Rebuilds the gate objects only when the route id or gate count changes. Any other
        /// geometry change just moves the existing gates in UpdateGates, which runs every frame.
        /// </summary>
        private void EnsureGates(Route route)
        {
            int count = RouteMath.GateCount(route);
            string key = route.Id + "|" + count;
            // The count check also catches the case where the key matches but the gates were
            // cleared elsewhere.
            if (key == _builtKey && _gates.Count > 0) return;
            RebuildGates(route, key);
        }

        /// <summary>
        /// Destroys and recreates all gate objects for the route and records the key they match.
        /// The count is logged only when it differs from the previous build, to keep the log quiet
        /// for same-size rebuilds.
        /// </summary>
        private void RebuildGates(Route route, string key)
        {
            int old = _gates.Count;
            ClearGates();
            _builtKey = key;
            Dbg.Line(string.Format("rebuild gates: id={0} count={1} angle={2:0.###} ",
                route.Id, RouteMath.GateCount(route),
                route.EffectiveAngle(_settings.DefaultAngle)) +
                string.Format("min={0:0.#} max={1:0.#} spc={2:0.#} ",
                route.MinDistance, route.MaxDistance, route.Spacing) +
                string.Format("w={0:0.#} h={1:0.#} ew={2:0.#} eh={3:0.#} taper={4:0.#}",
                route.Width, route.Height, route.EndWidth, route.EndHeight,
                route.TaperDistance));
            int count = RouteMath.GateCount(route);
            for (int i = 0; i < count; i++)
            {
                GateVisual gate = new GateVisual(_root);
                gate.SetColor(_editorOpen ? EditingColor : ActiveColor);
                _gates.Add(gate);
            }
            // Allows UpdateGates to log one geometry line for the new set.
            _loggedGeometry = false;
            if (count != old)
                Debug.Log(string.Format("[Glissade3D] gates rebuilt: {0}", count));
        }

        /// <summary>
        /// Positions every gate for this frame. For each index it gets the gate's distance along
        /// the path, sizes the gate from the route's taper profile, asks the path for the frame at
        /// that distance, and maps the frame's centre from world to render coordinates relative to
        /// the vessel.
        /// </summary>
        private void UpdateGates(Route route, ApproachPath path, Vessel vessel)
        {
            Vector3d worldPos = vessel.GetWorldPos3D();
            Vec vesselPos = RoutePath.VecFrom(worldPos);
            Vector3 baseRender = vessel.transform.position;
            // Deviation of the vessel from the path. Here it is used only for the one-off geometry
            // log.
            Deviation dev = path.Deviate(vesselPos);
            if (!_loggedGeometry)
            {
                _loggedGeometry = true;
                double dist = (worldPos - RoutePath.ToVector3d(path.Origin)).magnitude;
                Debug.Log(string.Format(
                    "[Glissade3D] geometry: route={0} dme={1:0} along={2:0} lateral={3:0.0} vertical={4:0.0} gates={5} angle={6:0.##}",
                    route.DisplayName, dist, dev.Along, dev.Lateral, dev.Vertical,
                    _gates.Count, path.AngleDeg));
            }
            Color color = _editorOpen ? EditingColor : ActiveColor;
            for (int i = 0; i < _gates.Count; i++)
            {
                // Gate i's distance along the path comes from RouteMath, and both size and frame
                // are taken at that same distance.
                float slant = RouteMath.SlantOf(route, i);
                GateVisual gate = _gates[i];
                float width;
                float height;
                RouteMath.SizeAt(route, slant, out width, out height);
                gate.SetSize(width, height);
                // Colour is set every frame, so opening or closing the editor recolours existing
                // gates without a rebuild.
                gate.SetColor(color);
                GateFrame frame = path.GateAt(slant);
                Vector3d worldCenter = RoutePath.ToVector3d(frame.Center);
                // Gate centres are worked out in world coordinates, then shifted by the vessel's
                // render position minus its world position. This keeps the gates in the right
                // place whatever offset the render frame has.
                Vector3 renderCenter = WorldPicker.ToRender(baseRender, worldPos, worldCenter);
                // The anchor log line is written only for the first gate, at most once a second,
                // and only with debug logging on.
                if (i == 0 && Dbg.Enabled && Time.unscaledTime >= _nextAnchorLog)
                {
                    _nextAnchorLog = Time.unscaledTime + 1f;
                    Dbg.Line(string.Format(
                        "anchor: frame={0} route=({1:0.######},{2:0.######},{3:0.0}) ",
                        Time.frameCount, route.Lat, route.Lon, route.AltMsl) +
                        string.Format("vesselWorld=({0:0.0},{1:0.0},{2:0.0}) ",
                        worldPos.x, worldPos.y, worldPos.z) +
                        string.Format("vesselRender=({0:0.0},{1:0.0},{2:0.0}) ",
                        baseRender.x, baseRender.y, baseRender.z) +
                        string.Format("gate0=({0:0.0},{1:0.0},{2:0.0}) ",
                        worldCenter.x, worldCenter.y, worldCenter.z) +
                        string.Format("gate0render=({0:0.0},{1:0.0},{2:0.0})",
                        renderCenter.x, renderCenter.y, renderCenter.z));
                }
                // The gate faces along the frame's Forward with its top toward the frame's Up. The
                // double-precision vectors are narrowed to floats for Unity.
                Quaternion rotation = Quaternion.LookRotation(
                    new Vector3((float)frame.Forward.X, (float)frame.Forward.Y, (float)frame.Forward.Z),
                    new Vector3((float)frame.Up.X, (float)frame.Up.Y, (float)frame.Up.Z));
                gate.SetActive(true);
                gate.SetTransform(renderCenter, rotation);
            }
        }

        /// <summary>
        /// Destroys every gate object. Clearing _builtKey forces the next EnsureGates to rebuild
        /// even for the same route.
        /// </summary>
        private void ClearGates()
        {
            foreach (GateVisual gate in _gates) gate.Destroy();
            _gates.Clear();
            _builtKey = "";
        }

        /// <summary>
        /// Shows marker B at the route point, and marker A in two-point mode, only while the editor
        /// is open. Each marker gets its world point, the outward direction from the body centre,
        /// the ground point below, its distance and the camera field of view (60° when there is no
        /// camera).
        /// </summary>
        private void UpdateMarker(Route route, Vessel vessel)
        {
            if (_marker == null) return;
            CelestialBody body = vessel.mainBody;
            if (body == null || !_editorOpen)
            {
                _marker.SetVisible(false);
                return;
            }
            // NaN coordinates, for example from an unparsable value, hide the marker instead of
            // placing it at an undefined position.
            if (double.IsNaN(route.Lat) || double.IsNaN(route.Lon) || double.IsNaN(route.AltMsl))
            {
                _marker.SetVisible(false);
                Dbg.Line(string.Format("marker B hidden: bad coordinates {0} {1} {2}",
                    route.Lat, route.Lon, route.AltMsl));
                return;
            }
            Vector3d world = body.GetWorldSurfacePosition(route.Lat, route.Lon, route.AltMsl);
            Vector3d ground = WorldPicker.GroundPoint(body, route.Lat, route.Lon);
            Vector3d outward = (world - body.position).normalized;
            double distance = (vessel.GetWorldPos3D() - world).magnitude;
            Camera camera = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
            float fov = camera != null ? camera.fieldOfView : 60f;
            // Marker B counts as underground when its altitude above sea level is below the
            // terrain height at its latitude and longitude.
            double terrain = body.TerrainAltitude(route.Lat, route.Lon, true);
            bool under = route.AltMsl < terrain;
            // Logs only when the underground state flips, and at most once every 2 s.
            if (under != _markerUnderground)
            {
                _markerUnderground = under;
                if (Time.unscaledTime >= _nextMarkerLog)
                {
                    _nextMarkerLog = Time.unscaledTime + 2f;
                    Dbg.Line(string.Format("marker B below terrain={0} alt={1:0.0} terrain={2:0.0}",
                        under, route.AltMsl, terrain));
                }
            }
            _marker.SetColor(EditingColor);
            _marker.SetVisible(true);
            _marker.Update(vessel.transform.position, vessel.GetWorldPos3D(),
                world, outward, ground, distance, fov, Screen.height);
            // Marker A needs two-point mode and a set point A. Otherwise it is hidden.
            if (_markerA == null) return;
            if (!_pointMode || !_hasA) { _markerA.SetVisible(false); return; }
            Vector3d worldA = body.GetWorldSurfacePosition(_aLat, _aLon, _aAlt);
            Vector3d groundA = WorldPicker.GroundPoint(body, _aLat, _aLon);
            Vector3d outA = (worldA - body.position).normalized;
            double distanceA = (vessel.GetWorldPos3D() - worldA).magnitude;
            _markerA.SetColor(PointAColor);
            _markerA.SetVisible(true);
            _markerA.Update(vessel.transform.position, vessel.GetWorldPos3D(),
                worldA, outA, groundA, distanceA, fov, Screen.height);
        }

        /// <summary>
        /// Highlights a marker when the mouse is within GrabPixels of either the point or its
        /// ground point on screen. Highlighting is suppressed during a drag so only an idle marker
        /// lights up. With no editor, draft or camera, both highlights are cleared.
        /// </summary>
        private void UpdateHover(Vessel vessel, Camera camera)
        {
            if (!_editorOpen || _draft == null || camera == null)
            {
                if (_marker != null) _marker.SetHighlight(false);
                if (_markerA != null) _markerA.SetHighlight(false);
                return;
            }
            CelestialBody body = vessel.mainBody;
            Route route = _draft.Draft;
            Vector2 mouse = Input.mousePosition;
            Vector3d worldB = body.GetWorldSurfacePosition(route.Lat, route.Lon, route.AltMsl);
            Vector3d groundB = WorldPicker.GroundPoint(body, route.Lat, route.Lon);
            // The nearer of the two screen distances counts, so hovering either the point or its
            // ground projection highlights the marker.
            float bestB = Mathf.Min(
                Vector2.Distance(mouse, camera.WorldToScreenPoint(RenderPosition(vessel, worldB))),
                Vector2.Distance(mouse, camera.WorldToScreenPoint(RenderPosition(vessel, groundB))));
            _marker.SetHighlight(bestB <= GrabPixels && _dragMode == 0);
            if (_markerA == null) return;
            if (!_pointMode || !_hasA) { _markerA.SetHighlight(false); return; }
            Vector3d worldA = body.GetWorldSurfacePosition(_aLat, _aLon, _aAlt);
            Vector3d groundA = WorldPicker.GroundPoint(body, _aLat, _aLon);
            float bestA = Mathf.Min(
                Vector2.Distance(mouse, camera.WorldToScreenPoint(RenderPosition(vessel, worldA))),
                Vector2.Distance(mouse, camera.WorldToScreenPoint(RenderPosition(vessel, groundA))));
            _markerA.SetHighlight(bestA <= GrabPixels && _dragMode == 0);
        }

        /// <summary>
        /// Builds the four-line readout for the shown route: name, heading and angle; DME in km to
        /// the path origin; lateral and vertical deviation in metres; and current vertical speed
        /// against the vertical speed the path needs.
        /// </summary>
        private void UpdateReadout(Vessel vessel)
        {
            Route route = DisplayRoute(vessel);
            if (route == null) { _readout = Loc.Get("no_route"); return; }
            ApproachPath path = PathFor(route, vessel);
            if (path == null) { _readout = Loc.Get("no_geometry"); return; }
            Vector3d worldPos = vessel.GetWorldPos3D();
            Deviation dev = path.Deviate(RoutePath.VecFrom(worldPos));
            double dme = (worldPos - RoutePath.ToVector3d(path.Origin)).magnitude;
            Vector3d up = RoutePath.ToVector3d(path.Up);
            Vector3d sVel = vessel.srf_velocity;
            // Vertical speed is the surface velocity projected on the path's Up vector.
            double verticalSpeed = Vector3d.Dot(sVel, up);
            // The needed rate is the horizontal speed (surface velocity minus its Up part) times
            // path.Tan, negated. With 100 m/s horizontal and a Tan of 0.05 that gives -5.0 m/s.
            double needed = -(sVel - up * verticalSpeed).magnitude * path.Tan;
            _readout = string.Join("\n", new[]
            {
                string.Format("{0}  {1} {2:0.#}°  {3} {4:0.0}°",
                    route.DisplayName, Loc.Get("heading"), route.HeadingDeg,
                    Loc.Get("angle"), path.AngleDeg),
                string.Format("DME {0:0.00} km", dme / 1000d),
                string.Format("LAT {0:0.0} m   VERT {1:0.0} m",
                    dev.Lateral, dev.Vertical),
                string.Format("VS {0} {1:0.0} m/s, {2} {3:0.0} m/s",
                    Loc.Get("vs_now"), verticalSpeed, Loc.Get("need"), needed)
            });
        }

        /// <summary>
        /// Returns an ApproachPath for the route on the vessel's body, rebuilding it at most once
        /// per frame per distinct set of inputs. It returns null when the route, vessel or body is
        /// missing.
        /// </summary>
        private ApproachPath PathFor(Route route, Vessel vessel)
        {
            if (route == null || vessel == null || vessel.mainBody == null) return null;
            double angle = route.EffectiveAngle(_settings.DefaultAngle);
            // The comparisons use double.Equals, under which NaN equals NaN. A route with NaN
            // coordinates therefore still hits the cache instead of rebuilding every call.
            if (_path != null && _pathFrame == Time.frameCount &&
                _pathBody == vessel.mainBody && _pathId == route.Id &&
                _pathLat.Equals(route.Lat) && _pathLon.Equals(route.Lon) &&
                _pathAlt.Equals(route.AltMsl) && _pathHeading.Equals(route.HeadingDeg) &&
                _pathAngle.Equals(angle))
            {
                return _path;
            }
            // The default angle is passed so a route whose angle follows the default uses the
            // current setting.
            _path = RoutePath.Build(route, vessel.mainBody, _settings.DefaultAngle);
            _pathFrame = Time.frameCount;
            _pathId = route.Id;
            _pathBody = vessel.mainBody;
            _pathLat = route.Lat; _pathLon = route.Lon; _pathAlt = route.AltMsl;
            _pathHeading = route.HeadingDeg; _pathAngle = angle;
            return _path;
        }

        /// <summary>
        /// Refreshes the distance table at most once a second. The table is cleared before the body
        /// check, so with no body the list shows 0 km for every route.
        /// </summary>
        private void RefreshDistances(Vessel vessel)
        {
            if (vessel == null || Time.unscaledTime < _nextDistanceRefresh) return;
            _nextDistanceRefresh = Time.unscaledTime + 1f;
            _routeDistance.Clear();
            CelestialBody body = vessel.mainBody;
            if (body == null) return;
            Vector3d here = vessel.GetWorldPos3D();
            foreach (Route route in _bodyRoutes)
            {
                Vector3d p = body.GetWorldSurfacePosition(
                    route.Lat, route.Lon, route.AltMsl);
                _routeDistance[route.Id] = (p - here).magnitude;
            }
        }

        /// <summary>
        /// Returns the draft's validation problems, recomputing only when the draft revision, body
        /// name or default angle changed since the last run. Terrain warnings are added only when a
        /// body is known. With no draft, the previous list is returned unchanged.
        /// </summary>
        private List<RouteProblem> EditorProblems()
        {
            RouteDraft draft = _draft;
            if (draft == null) return _problems;
            CelestialBody body = VesselBody();
            string bodyName = body != null ? body.bodyName : "";
            double angle = _settings.DefaultAngle;
            if (_problemsRevision == draft.Revision && _problemsBody == bodyName &&
                _problemsAngle.Equals(angle))
                return _problems;
            _problemsRevision = draft.Revision;
            _problemsBody = bodyName;
            _problemsAngle = angle;
            _problems.Clear();
            try
            {
                RouteMath.Validate(draft.Draft, _problems);
                if (body != null)
                    RoutePath.AddTerrainWarnings(draft.Draft, body, angle, _problems);
                _problemsRevision = draft.Revision;
                _problemsBody = bodyName;
                _problemsAngle = angle;
            }
            catch (Exception error)
            {
                _problemsRevision = -1;
                _problems.Clear();
                _problems.Add(new RouteProblem(true, "no_geometry"));
                if (Time.unscaledTime >= _problemsLogAt)
                {
                    _problemsLogAt = Time.unscaledTime + 2f;
                    Debug.LogError("[Glissade3D] validation failed: " + error.Message);
                }
            }
            return _problems;
        }

        /// <summary>
        /// Each call pushes the save 0.75 s further out, so a burst of changes such as dragging the
        /// angle slider writes the file once.
        /// </summary>
        private void MarkSettingsDirty()
        {
            _settingsDirty = true;
            _settingsSaveAt = Time.unscaledTime + 0.75f;
        }

        /// <summary>
        /// Called each frame from Update. It writes the settings once the debounce deadline has
        /// passed.
        /// </summary>
        private void FlushSettingsIfDue()
        {
            if (!_settingsDirty || Time.unscaledTime < _settingsSaveAt) return;
            _settingsDirty = false;
            _settings.Save();
        }

        /// <summary>
        /// Opens the editor on a fresh draft of the route and resets all editor-side state. When
        /// another draft is open with unsaved changes it refuses and shows a toast instead. The
        /// player must close or apply that draft first.
        /// </summary>
        private void OpenEditor(Route route, bool isNew)
        {
            if (_editorOpen)
            {
                if (_draft != null && _draft.IsDirty)
                {
                    Toast(Loc.Get("close_editor_first"));
                    return;
                }
                CloseEditor();
            }
            // Building a new RouteDraft gives the editor its own copy to change, which Apply or
            // Close later replaces.
            _draft = new RouteDraft(route, isNew);
            _pressId = "";
            _editorOpen = true;
            _pickTarget = 0;
            _pointMode = false;
            // Two-point mode always starts off, with no point A, for a newly opened draft.
            _hasA = false;
            _dragMode = 0;
            _confirmDiscard = false;
            _confirmDelete = false;
            _pendingDeleteId = "";
            // Buffers are cleared so number fields show the new draft's values rather than text
            // left over from the previous draft.
            _buffers.Clear();
            // Forces validation of the new draft on the first EditorProblems call.
            _problemsRevision = -1;
            _problems.Clear();
            Debug.Log(string.Format("[Glissade3D] editor opened: {0} new={1} readOnly={2}",
                route.DisplayName, isNew, route.BuiltIn));
            Dbg.Line(string.Format("editor fields: id={0} lat={1:0.########} lon={2:0.########} alt={3:0.##} ",
                route.Id, route.Lat, route.Lon, route.AltMsl) +
                string.Format("hdg={0:0.###} ang={1:0.###} def={2} ",
                route.HeadingDeg, route.AngleDeg, route.AngleFromDefault) +
                string.Format("min={0:0.#} max={1:0.#} spc={2:0.#} ",
                route.MinDistance, route.MaxDistance, route.Spacing) +
                string.Format("w={0:0.#} h={1:0.#} ew={2:0.#} eh={3:0.#} taper={4:0.#}",
                route.Width, route.Height, route.EndWidth, route.EndHeight,
                route.TaperDistance));
        }

        /// <summary>
        /// Drops the draft without saving and returns to normal display. It releases the pause,
        /// clears picks, drags and field buffers, hides both markers, and clears gates so they
        /// rebuild in the active colour for the saved route.
        /// </summary>
        private void CloseEditor()
        {
            if (_draft != null)
                Dbg.Line(string.Format("close editor: dirty={0} undo={1}",
                    _draft.IsDirty, _draft.UndoCount));
            ReleasePause();
            _editorOpen = false;
            _draft = null;
            _pickTarget = 0;
            _dragMode = 0;
            _confirmDiscard = false;
            _buffers.Clear();
            if (_marker != null) _marker.SetVisible(false);
            if (_markerA != null) _markerA.SetVisible(false);
            ClearGates();
        }

        /// <summary>
        /// Validates the draft, refuses to save while any error remains (showing the first error's
        /// text), then upserts the route into the user library. On success the saved route becomes
        /// the manual active route, the editor closes, and the body list is refreshed so the new or
        /// changed route appears.
        /// </summary>
        private void ApplyDraft()
        {
            if (_draft == null) return;
            List<RouteProblem> problems = EditorProblems();
            if (Dbg.Enabled)
            {
                Dbg.Line(string.Format("validate: {0} problem(s)", problems.Count));
                foreach (RouteProblem item in problems)
                    Dbg.Line("  " + (item.IsError ? "error" : "warning") + ": " + item.Key);
            }
            // Only the first error is shown. All of them are listed in the editor.
            if (RouteMath.HasErrors(problems))
            {
                foreach (RouteProblem item in problems)
                {
                    if (!item.IsError) continue;
                    _errorText = Loc.Get(item.Key);
                    break;
                }
                Debug.LogWarning("[Glissade3D] apply blocked: validation errors");
                return;
            }
            string message;
            // A failed write keeps the editor open with the draft intact, so nothing typed is
            // lost.
            if (!RouteLibrary.UpsertUser(_draft.Draft, out message))
            {
                _errorText = Loc.Get("save_failed") + ": " + message;
                return;
            }
            _settings.ActiveRouteId = _draft.Draft.Id;
            // Applying a route pins it as the manual choice, so auto selection does not switch
            // away from what was just saved.
            _settings.AutoRoute = false;
            MarkSettingsDirty();
            _errorText = "";
            Toast(Loc.Get("saved"));
            Debug.Log("[Glissade3D] route applied: " +
                _draft.Draft.DisplayName + " id=" + _draft.Draft.Id);
            Dbg.Line("applied: " + _draft.Draft.DisplayName + " id=" + _draft.Draft.Id);
            CloseEditor();
            RefreshBodyRoutes();
        }

        /// <summary>
        /// Deletes the route awaiting confirmation. The pending state is cleared first, so a failed
        /// or ignored delete also ends the confirm row.
        /// </summary>
        private void DeletePending()
        {
            string id = _pendingDeleteId;
            _pendingDeleteId = "";
            _confirmDelete = false;
            Route route = RouteStore.Find(_bodyRoutes, id);
            Debug.Log(string.Format("[Glissade3D] delete route: id={0} found={1} builtIn={2}",
                id, route != null, route != null && route.BuiltIn));
            Dbg.Line(string.Format("delete route: {0} builtIn={1}",
                route != null ? route.Id : null,
                route != null ? (bool?)route.BuiltIn : (bool?)null));
            // Unknown ids and built-in routes are ignored. The list disables their delete buttons
            // anyway.
            if (route == null || route.BuiltIn) return;
            string message;
            if (!RouteLibrary.DeleteUser(route.Id, out message))
            {
                Debug.LogWarning("[Glissade3D] delete failed: " + message);
                _errorText = Loc.Get("save_failed") + ": " + message;
                return;
            }
            Debug.Log("[Glissade3D] route deleted: " + id);
            // Deleting the active route falls back to auto mode so a new route gets picked.
            if (_settings.ActiveRouteId == id)
            {
                _settings.ActiveRouteId = "";
                _settings.AutoRoute = true;
            }
            MarkSettingsDirty();
            CloseEditor();
            RefreshBodyRoutes();
            Toast(Loc.Get("saved"));
        }

        /// <summary>
        /// Shows a short message in whichever window is open, for 3 s of unscaled time.
        /// </summary>
        private void Toast(string text)
        {
            _toast = text;
            _toastUntil = Time.unscaledTime + 3f;
        }

        /// <summary>
        /// Routes world mouse input while editing. A release ends any drag, a held button continues
        /// one, and a press starts a pending placement if one is armed, otherwise a drag. Presses
        /// over either window are ignored so clicking controls does not move points.
        /// </summary>
        private void HandleWorldInput()
        {
            if (!_editorOpen || _draft == null) return;
            if (FlightGlobals.ActiveVessel == null) return;
            Camera camera = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
            if (camera == null) return;
            // A release ends any drag even if the cursor is now over a window.
            if (Input.GetMouseButtonUp(0))
            {
                if (_dragMode != 0)
                {
                    Dbg.Line(string.Format("drag end target={0} mode={1} a={2:0.########},{3:0.########},{4:0.##} b={5:0.########},{6:0.########},{7:0.##}",
                        _dragTarget, _dragMode, _aLat, _aLon, _aAlt,
                        _draft.Draft.Lat, _draft.Draft.Lon, _draft.Draft.AltMsl));
                    Debug.Log("[Glissade3D] drag ended");
                }
                _dragMode = 0;
                _dragTarget = 0;
                return;
            }
            // During a drag no new pick or drag starts, and the window check is skipped so
            // dragging across a window keeps working.
            if (_dragMode != 0)
            {
                if (Input.GetMouseButton(0)) ContinueDrag(camera);
                return;
            }
            if (MouseOverWindows()) return;
            // An armed placement takes the click before drag handling, so a pick never also starts
            // a drag.
            if (_pickTarget != 0 && Input.GetMouseButtonDown(0))
            {
                PlacePoint(camera);
                return;
            }
            if (Input.GetMouseButtonDown(0))
            {
                BeginDrag(camera);
            }
        }

        /// <summary>
        /// Starts a drag if the mouse is within GrabPixels of a handle. Route point B is always
        /// considered, and point A only in two-point mode with A set. Grabbing the point itself
        /// gives a vertical drag and grabbing its ground point gives a horizontal one. Returns
        /// false when nothing is close enough.
        /// </summary>
        private bool BeginDrag(Camera camera)
        {
            Vessel vessel = FlightGlobals.ActiveVessel;
            if (vessel == null) return false;
            CelestialBody body = vessel.mainBody;
            Route route = _draft.Draft;
            Vector2 mouse = Input.mousePosition;
            float best = GrabPixels;
            int target = 0;
            int mode = 0;
            ConsiderHandle(vessel, camera, mouse,
                body.GetWorldSurfacePosition(route.Lat, route.Lon, route.AltMsl),
                WorldPicker.GroundPoint(body, route.Lat, route.Lon),
                1, ref best, ref target, ref mode);
            // A is checked after B with the shared best distance, so A wins only when it is at
            // least as close as B.
            if (_pointMode && _hasA)
            {
                ConsiderHandle(vessel, camera, mouse,
                    body.GetWorldSurfacePosition(_aLat, _aLon, _aAlt),
                    WorldPicker.GroundPoint(body, _aLat, _aLon),
                    2, ref best, ref target, ref mode);
            }
            if (mode == 0) return false;
            _dragTarget = target;
            _dragMode = mode;
            // The horizontal drag plane passes through the ground point of the grabbed handle,
            // with the local vertical at that point as its normal.
            Vector3d plane = target == 2
                ? WorldPicker.GroundPoint(body, _aLat, _aLon)
                : WorldPicker.GroundPoint(body, route.Lat, route.Lon);
            _dragPlanePoint = plane;
            _dragPlaneNormal = (plane - body.position).normalized;
            // An undo step opens before any coordinate changes, and repeated drags of the same
            // kind merge into one step.
            Change(target == 2 ? "point A" : "move point");
            Dbg.Line(string.Format("drag begin target={0} mode={1} distance={2:0.#}px",
                _dragTarget, _dragMode, best));
            Debug.Log(string.Format("[Glissade3D] drag begin target={0} mode={1}",
                _dragTarget, _dragMode));
            return true;
        }

        /// <summary>
        /// Updates the best match with this handle. The point itself yields mode 2 and its ground
        /// point mode 1. The &lt;= comparisons let the ground point win a tie and let a later
        /// handle win a tie with an earlier one.
        /// </summary>
        private static void ConsiderHandle(Vessel vessel, Camera camera, Vector2 mouse,
            Vector3d point, Vector3d ground, int target, ref float best, ref int bestTarget,
            ref int bestMode)
        {
            Vector2 screen = camera.WorldToScreenPoint(RenderPosition(vessel, point));
            Vector2 groundScreen = camera.WorldToScreenPoint(RenderPosition(vessel, ground));
            float markerDistance = Vector2.Distance(mouse, screen);
            if (markerDistance <= best)
            {
                best = markerDistance;
                bestTarget = target;
                bestMode = 2;
            }
            float groundDistance = Vector2.Distance(mouse, groundScreen);
            if (groundDistance <= best)
            {
                best = groundDistance;
                bestTarget = target;
                bestMode = 1;
            }
        }

        /// <summary>
        /// Moves the grabbed handle to follow the mouse. Mode 1 intersects the mouse ray with the
        /// fixed drag plane and keeps the hit's latitude and longitude. Mode 2 finds a point on the
        /// vertical through the handle and keeps only its altitude.
        /// </summary>
        private void ContinueDrag(Camera camera)
        {
            Vessel vessel = FlightGlobals.ActiveVessel;
            if (vessel == null) return;
            CelestialBody body = vessel.mainBody;
            Vector2 mouse = Input.mousePosition;
            if (_dragMode == 1)
            {
                Vector3d hit;
                if (!WorldPicker.TryGroundMove(body, camera, mouse,
                    _dragPlanePoint, _dragPlaneNormal, out hit))
                    return;
                // Hits more than 300 km from the vessel are dropped, for example when the mouse
                // ray runs nearly parallel to the plane.
                if ((hit - vessel.GetWorldPos3D()).magnitude > 300000d) return;
                double plat;
                double plon;
                double palt;
                WorldPicker.ToLatLonAlt(body, hit, out plat, out plon, out palt);
                // Only latitude and longitude are passed, so the altitude above sea level stays as
                // it was.
                ApplyDrag(plat, plon, null);
                return;
            }
            if (_dragMode == 2)
            {
                Vector3d center = CurrentDragPoint(body);
                Vector3d hit;
                if (!WorldPicker.TryVerticalMove(body, camera, mouse, center, out hit))
                    return;
                // The clamp keeps the point clear of the terrain.
                double lat = body.GetLatitude(hit);
                double lon = body.GetLongitude(hit);
                double ground = body.TerrainAltitude(lat, lon, true);
                double alt = Math.Max(body.GetAltitude(hit), ground + 0.5);
                ApplyDrag(null, null, alt);
            }
        }

        /// <summary>
        /// World position of the handle being dragged: point A for target 2, otherwise the draft's
        /// route point.
        /// </summary>
        private Vector3d CurrentDragPoint(CelestialBody body)
        {
            if (_dragTarget == 2)
                return body.GetWorldSurfacePosition(_aLat, _aLon, _aAlt);
            Route route = _draft.Draft;
            return body.GetWorldSurfacePosition(route.Lat, route.Lon, route.AltMsl);
        }

        /// <summary>
        /// Writes the given coordinates to the drag target. A null argument leaves that coordinate
        /// unchanged. Only the route point's longitude is normalized here. In two-point mode the
        /// live re-derivation runs after either point moves.
        /// </summary>
        private void ApplyDrag(double? lat, double? lon, double? alt)
        {
            if (_draft == null) return;
            if (_dragTarget == 2)
            {
                if (lat.HasValue) _aLat = lat.Value;
                if (lon.HasValue) _aLon = lon.Value;
                if (alt.HasValue) _aAlt = alt.Value;
                ApplyTwoPointsLive();
                return;
            }
            Route route = _draft.Draft;
            if (lat.HasValue) route.Lat = lat.Value;
            if (lon.HasValue) route.Lon = RoutePath.NormalizeLon(lon.Value);
            if (alt.HasValue) route.AltMsl = alt.Value;
            ApplyTwoPointsLive();
        }

        /// <summary>
        /// Places the armed target where the mouse ray hits, using the route point as the reference
        /// centre for the pick. Target 2 sets point A. Targets 1 and 3 set the route point. A
        /// failed pick leaves the target armed so the next click can retry.
        /// </summary>
        private void PlacePoint(Camera camera)
        {
            Vessel vessel = FlightGlobals.ActiveVessel;
            if (vessel == null || _draft == null) return;
            CelestialBody body = vessel.mainBody;
            Route route = _draft.Draft;
            Vector3d center = body.GetWorldSurfacePosition(route.Lat, route.Lon, route.AltMsl);
            Vector3d hit;
            if (!WorldPicker.TryPick(camera, center, out hit)) return;

            double lat;
            double lon;
            double alt;
            WorldPicker.ToLatLonAlt(body, hit, out lat, out lon, out alt);
            int target = _pickTarget;
            // Placement is one-shot: the target is disarmed before the point is written.
            _pickTarget = 0;
            if (target == 2)
            {
                // Change runs before the fields are written so the undo step opens ahead of the
                // edit.
                Change("point A");
                _aLat = lat; _aLon = lon; _aAlt = alt;
                _hasA = true;
                ApplyTwoPointsLive();
                Toast(string.Format("{0}: {1:0.00000}, {2:0.00000}, {3:0.0}",
                    Loc.Get("point_a"), lat, lon, alt));
                Dbg.Line(string.Format("point A picked {0:0.00000} {1:0.00000} {2:0.0}",
                    lat, lon, alt));
                return;
            }
            Change("place point");
            route.Lat = lat; route.Lon = lon; route.AltMsl = alt;
            ApplyTwoPointsLive();
            Toast(string.Format("{0:0.00000}, {1:0.00000}, {2:0.0}", lat, lon, alt));
            // The "B" tag is logged only for target 3, the two-point mode's B. Target 1 logs no
            // letter.
            Dbg.Line(string.Format("point {0} picked {1:0.00000} {2:0.00000} {3:0.0}",
                target == 3 ? "B" : "", lat, lon, alt));
            Debug.Log(string.Format("[Glissade3D] point placed {0:0.00000} {1:0.00000} {2:0.0}",
                lat, lon, alt));
        }

        /// <summary>
        /// Opens an undo step labelled with the kind of edit, unless the latest step has the same
        /// label. That merges a run of same-kind edits, such as many nudges of one field, into one
        /// undo. It also marks the cached problem list stale, and it must be called before fields
        /// are written.
        /// </summary>
        private void Change(string label)
        {
            if (_draft == null) return;
            _problemsRevision = -1;
            if (_draft.CanUndo && _draft.LastLabel == label) return;
            _draft.BeginChange(label);
            Route r = _draft.Draft;
            Dbg.Line(string.Format("change '{0}': lat={1:0.########} lon={2:0.########} alt={3:0.##} ",
                label, r.Lat, r.Lon, r.AltMsl) +
                string.Format("hdg={0:0.###} ang={1:0.###} min={2:0.#} ",
                r.HeadingDeg, r.AngleDeg, r.MinDistance) +
                string.Format("max={0:0.#} spc={1:0.#} w={2:0.#} h={3:0.#} ",
                r.MaxDistance, r.Spacing, r.Width, r.Height) +
                string.Format("ew={0:0.#} eh={1:0.#} taper={2:0.#}",
                r.EndWidth, r.EndHeight, r.TaperDistance));
        }

        /// <summary>
        /// Maps a world position to render coordinates by offsetting from the vessel's render
        /// position. This is the same mapping gates and markers use, so screen hit tests line up
        /// with what is drawn.
        /// </summary>
        private static Vector3 RenderPosition(Vessel vessel, Vector3d world)
        {
            return WorldPicker.ToRender(vessel.transform.position,
                vessel.GetWorldPos3D(), world);
        }

        /// <summary>
        /// Input.mousePosition has its origin at the bottom left while GUI rects use the top left,
        /// so y is flipped before testing. A width of 1 or less means a window was never drawn and
        /// is skipped.
        /// </summary>
        private bool MouseOverWindows()
        {
            Vector2 mouse = new Vector2(Input.mousePosition.x,
                Screen.height - Input.mousePosition.y);
            if (_settings.ShowWindow && _mainRect.width > 1f && _mainRect.Contains(mouse))
                return true;
            if (_editorOpen && _editorRect.width > 1f && _editorRect.Contains(mouse))
                return true;
            return false;
        }

        /// <summary>
        /// Keeps at least 140 px of each window's width and 60 px of its height on screen, so a
        /// window cannot be dragged out of reach. The stored size is not changed. Screens under 100
        /// px in either direction are left alone.
        /// </summary>
        private void ClampWindows()
        {
            if (Screen.width < 100 || Screen.height < 100) return;
            _settings.WindowX = Mathf.Clamp(_settings.WindowX, 0f,
                Mathf.Max(0f, Screen.width - 140f));
            _settings.WindowY = Mathf.Clamp(_settings.WindowY, 0f,
                Mathf.Max(0f, Screen.height - 60f));
            _settings.EditorX = Mathf.Clamp(_settings.EditorX, 0f,
                Mathf.Max(0f, Screen.width - 140f));
            _settings.EditorY = Mathf.Clamp(_settings.EditorY, 0f,
                Mathf.Max(0f, Screen.height - 60f));
        }

        /// <summary>
        /// Draws the "B" label and, in two-point mode, the "A" label next to the points on screen
        /// while editing.
        /// </summary>
        private void DrawWorldLabels()
        {
            if (!_editorOpen || _draft == null) return;
            Vessel vessel = FlightGlobals.ActiveVessel;
            Camera camera = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
            if (vessel == null || camera == null) return;
            CelestialBody body = vessel.mainBody;
            Route route = _draft.Draft;
            DrawPointLabel(camera, vessel,
                body.GetWorldSurfacePosition(route.Lat, route.Lon, route.AltMsl),
                "B", EditingColor);
            if (_pointMode && _hasA)
            {
                DrawPointLabel(camera, vessel,
                    body.GetWorldSurfacePosition(_aLat, _aLon, _aAlt),
                    "A", PointAColor);
            }
        }

        /// <summary>
        /// Projects the point to the screen and draws a small coloured label offset 12 px to its
        /// right. Points behind the camera (z &lt;= 0) are skipped because their projection would
        /// appear mirrored. GUI.color is restored so later controls keep their own colours.
        /// </summary>
        private static void DrawPointLabel(Camera camera, Vessel vessel, Vector3d world,
            string text, Color color)
        {
            Vector3 screen = camera.WorldToScreenPoint(RenderPosition(vessel, world));
            if (screen.z <= 0f) return;
            Color original = GUI.color;
            GUI.color = color;
            // Screen y grows upward while GUI y grows downward, hence Screen.height minus
            // screen.y.
            GUI.Label(new Rect(screen.x + 12f, Screen.height - screen.y - 12f, 30f, 24f), text);
            GUI.color = original;
        }

        /// <summary>
        /// Toggles the editor pause. Pausing stores the current time scale (1 if it is already 0 or
        /// below), sets time scale to 0, and sets a control lock under the fixed id
        /// "Glissade3DEditor".
        /// </summary>
        private void TogglePause()
        {
            if (_pausedByUs) { ReleasePause(); return; }
            _savedTimeScale = Time.timeScale <= 0f ? 1f : Time.timeScale;
            Time.timeScale = 0f;
            _pausedByUs = true;
            // The lock is removed by the same id string in ReleasePause.
            InputLockManager.SetControlLock((ControlTypes)9007199254806656UL, "Glissade3DEditor");
            Debug.Log("[Glissade3D] editor pause on");
        }

        /// <summary>
        /// Ends the pause only if TogglePause started it. The time scale is put back only while it
        /// is still about 0, so a speed set elsewhere during the pause is kept.
        /// </summary>
        private void ReleasePause()
        {
            if (!_pausedByUs) return;
            _pausedByUs = false;
            InputLockManager.RemoveControlLock("Glissade3DEditor");
            if (Math.Abs(Time.timeScale) < 0.001f)
                Time.timeScale = _savedTimeScale > 0f ? _savedTimeScale : 1f;
            Debug.Log("[Glissade3D] editor pause off");
        }

        /// <summary>
        /// Draws the GUI layer. While a key is being bound, each key press is captured here and
        /// consumed before any window draws. Otherwise it draws the main window and the editor when
        /// open, world labels, and the hovered control's tooltip.
        /// </summary>
        private void OnGUI()
        {
            if (_duplicate) return;
            // Binding ignores None and the shift, control and alt keys so a modifier alone cannot
            // become the toggle key. Escape cancels binding and keeps the old key.
            if (_rebinding && Event.current != null && Event.current.type == EventType.KeyDown)
            {
                KeyCode key = Event.current.keyCode;
                if (key == KeyCode.Escape)
                {
                    _rebinding = false;
                }
                else if (key != KeyCode.None &&
                    key != KeyCode.LeftShift && key != KeyCode.RightShift &&
                    key != KeyCode.LeftControl && key != KeyCode.RightControl &&
                    key != KeyCode.LeftAlt && key != KeyCode.RightAlt)
                {
                    _settings.ToggleKey = key;
                    _rebinding = false;
                    MarkSettingsDirty();
                }
                // Consuming the event stops the captured key from also reaching text fields or
                // buttons.
                Event.current.Use();
                return;
            }
            if (!_settings.ShowWindow && !_editorOpen) return;
            // Clamping once per Layout event, before the windows draw, keeps their positions
            // stable within a frame.
            if (Event.current != null && Event.current.type == EventType.Layout)
                ClampWindows();
            if (_settings.ShowWindow)
            {
                Rect rect = new Rect(_settings.WindowX, _settings.WindowY,
                    _settings.WindowW, _settings.WindowH);
                // GUI.Window returns the dragged rect. Its position is written back to the
                // settings so it persists across saves.
                Rect moved = GUI.Window(WindowId, rect, DrawMainWindow, "Glissade 3D");
                _settings.WindowX = moved.x;
                _settings.WindowY = moved.y;
                // Only a rect with a real width is kept for MouseOverWindows.
                if (moved.width > 1f) _mainRect = moved;
            }
            if (_editorOpen && _draft != null)
            {
                Rect rect = new Rect(_settings.EditorX, _settings.EditorY,
                    _settings.EditorW, _settings.EditorH);
                Rect moved = GUI.Window(EditorId, rect, DrawEditorWindow, Loc.Get("edit"));
                _settings.EditorX = moved.x;
                _settings.EditorY = moved.y;
                if (moved.width > 1f) _editorRect = moved;
            }
            // Drawn after the windows.
            DrawWorldLabels();
            // Shows GUI.tooltip in a box beside the cursor, moved left of the screen edge or above
            // the cursor when it would overflow.
            if (!string.IsNullOrEmpty(GUI.tooltip) && Event.current != null)
            {
                Vector2 mouse = Event.current.mousePosition;
                Rect rect = new Rect(mouse.x + 14f, mouse.y + 14f, 240f, 24f);
                if (rect.xMax > Screen.width) rect.x = Screen.width - rect.width - 4f;
                if (rect.yMax > Screen.height) rect.y = mouse.y - rect.height - 6f;
                GUI.Label(rect, GUI.tooltip, GUI.skin.box);
            }
        }

        /// <summary>
        /// Draws the main window: pause, body and route status, search and new-route, the filtered
        /// route list with per-row edit, duplicate and delete, auto mode, gate toggle,
        /// default-angle controls, the advanced block with shared routes, then readout, messages
        /// and close.
        /// </summary>
        private void DrawMainWindow(int id)
        {
            Vessel vessel = FlightGlobals.ActiveVessel;
            Route active = vessel != null ? ActiveRoute(vessel) : null;
            string activeName = active != null ? active.DisplayName : Loc.Get("none");
            string mode = _settings.AutoRoute ? Loc.Get("auto") : Loc.Get("manual");

            _contentScroll = GUILayout.BeginScrollView(_contentScroll,
                GUIStyle.none, GUI.skin.verticalScrollbar);
            GUILayout.BeginVertical(GUILayout.Width(Mathf.Max(280f, _settings.WindowW - 56f)));
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(_pausedByUs ? Loc.Get("paused") : Loc.Get("pause"),
                GUILayout.Width(140f)))
            {
                TogglePause();
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.Label(Loc.Get("body") + ": " + _bodyName +
                "   " + Loc.Get("route") + ": " + activeName +
                " (" + mode + ")");

            GUILayout.BeginHorizontal();
            GUILayout.Label(Loc.Get("search"), GUILayout.Width(60f));
            _search = GUILayout.TextField(_search ?? "");
            if (GUILayout.Button(Loc.Get("new_route"), GUILayout.Width(160f)))
                CreateRoute();
            GUILayout.EndHorizontal();

            _scroll = GUILayout.BeginScrollView(_scroll, GUIStyle.none,
                GUI.skin.verticalScrollbar, GUILayout.Height(150f));
            // Iterates a copy because a click in the loop can run DeletePending, ApplyDraft or
            // RefreshBodyRoutes, which clear and refill _bodyRoutes mid-iteration.
            foreach (Route route in _bodyRoutes.ToArray())
            {
                if (!Matches(route, _search)) continue;
                bool selected = route.Id == _settings.ActiveRouteId;
                double distance;
                // Routes not yet measured show 0.0 km.
                double km = _routeDistance.TryGetValue(route.Id, out distance)
                    ? distance : 0d;
                // "> " marks the active route, "↓" one installed from the shared download, and "*"
                // a built-in route.
                string label = (selected ? "> " : "   ") + route.DisplayName +
                    string.Format("  {0:0.#}°  {1:0.0} km", route.HeadingDeg, km / 1000d) +
                    (_sharedState.Contains(route.Id) ? "  ↓" : "") +
                    (route.BuiltIn ? "  *" : "");
                GUILayout.BeginHorizontal();
                if (GUILayout.Button(label))
                {
                    // A double click opens the editor; the first click of the
                    // pair is harmless and simply keeps the route selected.
                    if (Event.current != null && Event.current.clickCount >= 2 &&
                        !route.BuiltIn)
                    {
                        OpenEditor(route, false);
                    }
                    else
                    {
                        Select(route.Id);
                    }
                }
                // Edit and delete are disabled for built-in routes. Duplicate stays enabled so a
                // built-in route can be copied and then edited.
                GUI.enabled = !route.BuiltIn;
                // The row's icon buttons are swapped for a confirm and cancel pair while this
                // route awaits deletion.
                if (_confirmDelete && _pendingDeleteId == route.Id)
                {
                    if (GUILayout.Button(Loc.Get("delete"), GUILayout.Width(80f)))
                    {
                        DeletePending();
                    }
                    if (GUILayout.Button(Loc.Get("cancel"), GUILayout.Width(80f)))
                    {
                        _confirmDelete = false; _pendingDeleteId = "";
                    }
                }
                else
                {
                    if (GUILayout.Button(new GUIContent(UiIcons.Edit, Loc.Get("edit")),
                        GUILayout.Width(30f), GUILayout.Height(22f)))
                    {
                        OpenEditor(route, false);
                    }
                    GUI.enabled = true;
                    if (GUILayout.Button(new GUIContent(UiIcons.Copy, Loc.Get("dup_short")),
                        GUILayout.Width(30f), GUILayout.Height(22f)))
                    {
                        DuplicateRoute(route);
                    }
                    GUI.enabled = !route.BuiltIn;
                    if (GUILayout.Button(new GUIContent(UiIcons.Delete, Loc.Get("delete")),
                        GUILayout.Width(30f), GUILayout.Height(22f)))
                    {
                        _pendingDeleteId = route.Id;
                        _confirmDelete = true;
                        Debug.Log("[Glissade3D] delete requested: " + route.Id);
                    }
                }
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();

            if (GUILayout.Button(Loc.Get("auto_nearest"))) SetAuto();
            bool gates = GUILayout.Toggle(_settings.ShowGates, Loc.Get("show_gates"));
            if (gates != _settings.ShowGates)
            {
                _settings.ShowGates = gates;
                MarkSettingsDirty();
            }
            GUILayout.Label(string.Format("{0} {1:0.0}°  ({2})",
                Loc.Get("glideslope"), _settings.DefaultAngle, Loc.Get("read_only")));
            // Holding Shift makes the +/- buttons step 1° instead of 0.1°.
            float step = Event.current != null && Event.current.shift ? 1f : 0.1f;
            GUILayout.BeginHorizontal();
            float slope = GUILayout.HorizontalSlider((float)_settings.DefaultAngle, -90f, 90f);
            // Slider output is rounded to 0.1°, so dragging stores values like 3.2 rather than
            // 3.2173.
            slope = Mathf.Round(slope * 10f) / 10f;
            if (RepeatButton("main-angle-", "-", 24f)) slope -= step;
            if (RepeatButton("main-angle+", "+", 24f)) slope += step;
            GUILayout.EndHorizontal();
            slope = Mathf.Clamp(slope, -90f, 90f);
            // Any real change saves the setting and clears gates, so they rebuild for the new
            // angle.
            if (Math.Abs(slope - _settings.DefaultAngle) > 0.0001)
            {
                _settings.DefaultAngle = slope;
                MarkSettingsDirty();
                ClearGates();
            }
            if (GUILayout.Button(Loc.Get("advanced") + " " +
                (_settings.Advanced ? "▾" : "▸")))
            {
                _settings.Advanced = !_settings.Advanced;
                MarkSettingsDirty();
            }
            if (_settings.Advanced)
            {
                if (GUILayout.Button(_rebinding ? Loc.Get("press_key")
                    : Loc.Get("gates_key") + ": " + _settings.ToggleKey))
                {
                    _rebinding = true;
                }
                bool landed = GUILayout.Toggle(_settings.HideWhenLanded,
                    Loc.Get("hide_landed"));
                if (landed != _settings.HideWhenLanded)
                {
                    _settings.HideWhenLanded = landed;
                    MarkSettingsDirty();
                }
                bool debug = GUILayout.Toggle(_settings.DebugLog, Loc.Get("debug_log"));
                if (debug != _settings.DebugLog)
                {
                    _settings.DebugLog = debug;
                    // The environment variable keeps debug lines on even when the box is unticked.
                    Dbg.Enabled = debug ||
                        Environment.GetEnvironmentVariable("GLISSADE_DEBUG") == "1";
                    MarkSettingsDirty();
                    Dbg.Line("debug logging toggled from window");
                }
                if (GUILayout.Button(Loc.Get("reset")))
                {
                    // After a reset the debug flag is recomputed from the reset setting and gates
                    // are cleared so the default profile shows.
                    _settings.ResetToDefaults();
                    Dbg.Enabled = _settings.DebugLog ||
                        Environment.GetEnvironmentVariable("GLISSADE_DEBUG") == "1";
                    MarkSettingsDirty();
                    ClearGates();
                }
                if (GUILayout.Button(Loc.Get("read_routes"))) ReadRoutesFromDisk();
                GUILayout.Space(6f);
                GUILayout.Label(Loc.Get("shared_routes") + ": " + _sharedState.Count);
                // Install needs a base URL and no install already running.
                GUI.enabled = !_sharedBusy && !string.IsNullOrEmpty(SharedBaseUrl());
                if (GUILayout.Button(Loc.Get("install_shared")))
                {
                    StartCoroutine(InstallSharedRoutine());
                }
                // Uninstall needs at least one managed shared route and no install running. It
                // only arms a confirmation here.
                GUI.enabled = !_sharedBusy && _sharedState.Count > 0;
                if (GUILayout.Button(Loc.Get("uninstall_shared")))
                {
                    _confirmUninstall = true;
                    // Only one confirmation shows at a time, so a pending route delete is dropped.
                    _confirmDelete = false;
                }
                GUI.enabled = true;
                if (_sharedBusy || !string.IsNullOrEmpty(_sharedStatus))
                    GUILayout.Label(_sharedStatus);
                if (_confirmUninstall)
                {
                    GUILayout.Label(Loc.Get("shared_confirm"));
                    GUILayout.BeginHorizontal();
                    if (GUILayout.Button(Loc.Get("delete")))
                    {
                        UninstallShared();
                    }
                    if (GUILayout.Button(Loc.Get("cancel"))) _confirmUninstall = false;
                    GUILayout.EndHorizontal();
                }
            }
            GUILayout.Space(4f);
            GUILayout.Label(_readout);
            // Built-in routes cannot be edited directly, so a hint points to duplicating them.
            if (active != null && active.BuiltIn)
            {
                GUILayout.Label(Loc.Get("duplicate_to_edit"));
            }
            // Toast text lingers in the field, but is shown only until its 3 s deadline.
            if (_toast.Length > 0 && Time.unscaledTime < _toastUntil)
                GUILayout.Label(_toast);
            if (_errorText.Length > 0) GUILayout.Label(_errorText);
            GUILayout.Space(6f);
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(Loc.Get("close"), GUILayout.Width(140f)))
            {
                CloseMainWindow();
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
            GUILayout.EndScrollView();
            // Only a 20 px strip along the top acts as the drag handle, so clicks in the body
            // reach the controls.
            GUI.DragWindow(new Rect(0f, 0f, Mathf.Max(60f, _settings.WindowW - 24f), 20f));
        }

        /// <summary>
        /// Draws the editor for the open draft. In point-and-angle mode it shows one point with
        /// heading and angle fields. In two-point mode it shows points A and B, from which heading,
        /// angle and range are derived. Below come profile fields, validation problems, apply and
        /// undo, and close with a discard confirmation.
        /// </summary>
        private void DrawEditorWindow(int id)
        {
            RouteDraft draft = _draft;
            if (draft == null) return;
            Route route = draft.Draft;
            _editorScroll = GUILayout.BeginScrollView(_editorScroll, GUIStyle.none,
                GUI.skin.verticalScrollbar);
            GUILayout.BeginVertical(GUILayout.Width(Mathf.Max(300f, _settings.EditorW - 56f)));
            GUILayout.Label((draft.IsNew ? Loc.Get("new_route") : Loc.Get("edit")) +
                ": " + route.DisplayName);
            GUILayout.BeginHorizontal();
            GUILayout.Label(Loc.Get("route_name"), GUILayout.Width(110f));
            string name = GUILayout.TextField(route.Name ?? "");
            // Change runs before the rename is stored, so consecutive keystrokes merge into one
            // "rename" undo step.
            if (name != route.Name) { Change("rename"); route.Name = name; }
            GUILayout.EndHorizontal();
            GUILayout.Label(Loc.Get("body") + ": " + route.Body);

            GUILayout.Space(4f);
            GUILayout.Label(Loc.Get("point") + " — " +
                (_pointMode ? Loc.Get("mode_two_points") : Loc.Get("mode_point_angle")));
            if (_pointMode)
            {
                // With no body a 600 000 m radius is used for the step sizes.
                double worldRadius = VesselBody()?.Radius ?? 600000d;
                // Degrees per nudge along a meridian: 1 m on a 600 000 m radius gives 1 / 600000 ×
                // 180 / π ≈ 0.0000955°.
                float latStepA = (float)(_nudgeMetres / worldRadius * 180d / Math.PI);
                // A degree of longitude shrinks with cos(latitude), so the step grows toward the
                // poles. At 60° it doubles to about 0.000191°. The cosine is floored at 1e-6 so
                // the poles do not divide by zero.
                float lonStepA = (float)(_nudgeMetres /
                    (worldRadius * Math.Max(Math.Cos(_aLat * Math.PI / 180d), 1e-6)) *
                    180d / Math.PI);
                float lonStepB = (float)(_nudgeMetres /
                    (worldRadius * Math.Max(Math.Cos(route.Lat * Math.PI / 180d), 1e-6)) *
                    180d / Math.PI);
                Color saved = GUI.color;
                GUILayout.BeginHorizontal();
                GUILayout.BeginVertical(GUILayout.Width(150f));
                GUI.color = PointAColor; GUILayout.Label("A"); GUI.color = saved;
                GUILayout.BeginHorizontal();
                if (GUILayout.Button(Loc.Get("set_here")))
                {
                    SetPointA();
                }
                if (GUILayout.Button(_pickTarget == 2 ? Loc.Get("picking") : Loc.Get("pick_click")))
                {
                    _pickTarget = _pickTarget == 2 ? 0 : 2;
                }
                GUILayout.EndHorizontal();
                // Each compact row returns the typed or nudged value. Changes are detected below
                // against the stored fields.
                double aLat = CompactNumberRow(Loc.Get("lat_short"), _aLat, latStepA, "0.00000", "aLat");
                double aLon = CompactNumberRow(Loc.Get("lon_short"), _aLon, lonStepA, "0.00000", "aLon");
                double aAlt = CompactNumberRow(Loc.Get("alt_short"), _aAlt, _nudgeMetres, "0.0", "aAlt");
                // Differences below 1e-9° or 1e-6 m are treated as no change, so reformatting
                // noise does not open undo steps.
                if (Math.Abs(aLat - _aLat) > 1e-9 || Math.Abs(aLon - _aLon) > 1e-9 ||
                    Math.Abs(aAlt - _aAlt) > 1e-6)
                {
                    Change("point A");
                    // Editing A's fields also marks A as set and re-derives the route from the two
                    // points.
                    _aLat = aLat; _aLon = RoutePath.NormalizeLon(aLon); _aAlt = aAlt;
                    _hasA = true;
                    ApplyTwoPointsLive();
                }
                GUILayout.EndVertical();
                GUILayout.BeginVertical(GUILayout.Width(150f));
                GUI.color = EditingColor; GUILayout.Label("B"); GUI.color = saved;
                GUILayout.BeginHorizontal();
                if (GUILayout.Button(Loc.Get("set_here")))
                {
                    SetPointB();
                }
                if (GUILayout.Button(_pickTarget == 3 ? Loc.Get("picking") : Loc.Get("pick_click")))
                {
                    _pickTarget = _pickTarget == 3 ? 0 : 3;
                }
                GUILayout.EndHorizontal();
                // A's latitude step is reused for B because the latitude step does not depend on
                // latitude. Longitude gets its own step from B's latitude.
                double bLat = CompactNumberRow(Loc.Get("lat_short"), route.Lat, latStepA, "0.00000", "bLat");
                double bLon = CompactNumberRow(Loc.Get("lon_short"), route.Lon, lonStepB, "0.00000", "bLon");
                double bAlt = CompactNumberRow(Loc.Get("alt_short"), route.AltMsl, _nudgeMetres, "0.0", "bAlt");
                if (Math.Abs(bLat - route.Lat) > 1e-9 || Math.Abs(bLon - route.Lon) > 1e-9 ||
                    Math.Abs(bAlt - route.AltMsl) > 1e-6)
                {
                    Change("point B");
                    route.Lat = bLat; route.Lon = RoutePath.NormalizeLon(bLon); route.AltMsl = bAlt;
                    ApplyTwoPointsLive();
                }
                GUILayout.EndVertical();
                GUILayout.EndHorizontal();
                GUI.color = saved;
            }
            else
            {
                // Same degree-per-metre steps as in two-point mode, based on the single route
                // point's latitude.
                double worldRadius = VesselBody()?.Radius ?? 600000d;
                float latStep = (float)(_nudgeMetres / worldRadius * 180d / Math.PI);
                float lonStep = (float)(_nudgeMetres /
                    (worldRadius * Math.Max(Math.Cos(route.Lat * Math.PI / 180d), 1e-6)) *
                    180d / Math.PI);
                double lat = NumberRow(Loc.Get("lat"), route.Lat, latStep, "0.00000", "lat");
                double lon = NumberRow(Loc.Get("lon"), route.Lon, lonStep, "0.00000", "lon");
                double alt = NumberRow(Loc.Get("alt"), route.AltMsl, _nudgeMetres, "0.0", "alt");
                // Each axis opens its own change, but all use the same label, so a burst of edits
                // across the three fields forms one undo step.
                if (Math.Abs(lat - route.Lat) > 1e-9)
                {
                    Change("move point");
                    route.Lat = lat;
                }
                if (Math.Abs(lon - route.Lon) > 1e-9)
                {
                    Change("move point");
                    route.Lon = RoutePath.NormalizeLon(lon);
                }
                if (Math.Abs(alt - route.AltMsl) > 1e-6)
                {
                    Change("move point");
                    route.AltMsl = alt;
                }
                GUILayout.BeginHorizontal();
                if (GUILayout.Button(_pickTarget == 1 ? Loc.Get("picking") : Loc.Get("pick_click")))
                {
                    _pickTarget = _pickTarget == 1 ? 0 : 1;
                }
                // Both buttons change the route point through Change, so they can be undone.
                if (GUILayout.Button(Loc.Get("from_vessel"))) FromVessel();
                if (GUILayout.Button(Loc.Get("drop_ground"))) DropToGround();
                GUILayout.EndHorizontal();
                GUILayout.Label(string.Format("{0}: {1:0} m — {2}",
                    Loc.Get("nudge"), _nudgeMetres, Loc.Get("hold_hint")));
            }
            // Switching to two-point mode seeds A from the current footprint. Switching back
            // forgets A. Picks, buffers and focus are cleared so fields show fresh values.
            if (GUILayout.Button(Loc.Get("switch_mode")))
            {
                _pointMode = !_pointMode;
                if (_pointMode) SeedPointA(); else _hasA = false;
                _pickTarget = 0;
                _buffers.Clear();
                GUI.FocusControl("");
                Dbg.Line(string.Format("mode switched: twoPoints={0}", _pointMode));
            }

            // Heading and angle are typed only in point-and-angle mode. Two-point mode derives
            // them from A and B.
            if (!_pointMode)
            {
                // Shift makes heading steps 10° instead of 1°.
                float step = Event.current != null && Event.current.shift ? 10f : 1f;
                double heading = NumberRow(Loc.Get("heading"), route.HeadingDeg,
                    step, "0.0", "heading");
                if (Math.Abs(heading - route.HeadingDeg) > 1e-6)
                {
                    Change("heading");
                    // Wraps into 0..360: -5 becomes 355 and 365 becomes 5.
                    route.HeadingDeg = ((heading % 360d) + 360d) % 360d;
                }
                // Angle steps are 1° with Shift, otherwise HoldRepeat's 0.1.
                float angleStep = Event.current != null && Event.current.shift ? 1f : HoldRepeat;
                double angle = NumberRow(Loc.Get("angle"),
                    route.EffectiveAngle(_settings.DefaultAngle), angleStep, "0.0", "angle");
                double currentAngle = route.EffectiveAngle(_settings.DefaultAngle);
                if (Math.Abs(angle - currentAngle) > 1e-6)
                {
                    Change("angle");
                    // Any edit gives the route its own angle, clamped to RouteMath's limits,
                    // instead of following the default.
                    route.AngleFromDefault = false;
                    route.AngleDeg = Math.Max(RouteMath.MinAngle, Math.Min(RouteMath.MaxAngle, angle));
                }
            }
            if (GUILayout.Button(Loc.Get("advanced") + " " + (_advancedProfile ? "▾" : "▸")))
                _advancedProfile = !_advancedProfile;
            // Each profile row opens an undo step labelled with its own id, so nudges of one field
            // merge but different fields stay separate.
            if (_advancedProfile)
            {
                ProfileRow("minDistance", Loc.Get("min_distance"), route,
                    r => r.MinDistance, (r, v) => r.MinDistance = v, 10f);
                ProfileRow("maxDistance", Loc.Get("max_distance"), route,
                    r => r.MaxDistance, (r, v) => r.MaxDistance = v, 100f);
                ProfileRow("spacing", Loc.Get("spacing"), route,
                    r => r.Spacing, (r, v) => r.Spacing = v, 10f);
                ProfileRow("width", Loc.Get("width"), route,
                    r => r.Width, (r, v) => r.Width = v, 1f);
                ProfileRow("height", Loc.Get("height"), route,
                    r => r.Height, (r, v) => r.Height = v, 1f);
                ProfileRow("endWidth", Loc.Get("end_size") + " W", route,
                    r => r.EndWidth, (r, v) => r.EndWidth = v, 0.5f);
                ProfileRow("endHeight", Loc.Get("end_size") + " H", route,
                    r => r.EndHeight, (r, v) => r.EndHeight = v, 0.5f);
                ProfileRow("taper", Loc.Get("taper"), route,
                    r => r.TaperDistance, (r, v) => r.TaperDistance = v, 5f);
            }

            GUILayout.Space(6f);
            // Problems are recomputed only when the draft revision, body or default angle has
            // changed.
            List<RouteProblem> problems = EditorProblems();
            foreach (RouteProblem problem in problems)
            {
                Color saved = GUI.color;
                GUI.color = problem.IsError ? new Color(1f, 0.5f, 0.4f)
                    : new Color(1f, 0.85f, 0.4f);
                GUILayout.Label((problem.IsError ? "! " : "? ") +
                    Loc.Get(problem.Key));
                GUI.color = saved;
            }
            GUILayout.Space(6f);
            GUILayout.BeginHorizontal();
            // Apply is disabled while any error remains. ApplyDraft repeats the same check before
            // saving.
            GUI.enabled = !RouteMath.HasErrors(problems);
            if (GUILayout.Button(Loc.Get("apply"), GUILayout.Width(110f))) ApplyDraft();
            GUI.enabled = true;
            // Undo names the step it will revert, taken from the draft's last label.
            GUI.enabled = draft.CanUndo;
            if (GUILayout.Button(Loc.Get("undo") + (draft.CanUndo
                ? ": " + draft.LastLabel : "")))
            {
                draft.Undo();
                SyncPointAFromDraft();
            }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            if (_errorText.Length > 0) GUILayout.Label(_errorText);
            if (_toast.Length > 0 && Time.unscaledTime < _toastUntil)
                GUILayout.Label(_toast);

            GUILayout.Space(6f);
            GUILayout.BeginHorizontal();
            // A dirty draft shows a discard confirmation before closing. A clean one closes at
            // once.
            if (_confirmDiscard)
            {
                GUILayout.Label(Loc.Get("discard"));
                if (GUILayout.Button(Loc.Get("discard_yes"))) CloseEditor();
                if (GUILayout.Button(Loc.Get("discard_no"))) _confirmDiscard = false;
            }
            else if (GUILayout.Button(Loc.Get("close")))
            {
                RequestCloseEditor();
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
            GUILayout.EndScrollView();
            GUI.DragWindow(new Rect(0f, 0f, Mathf.Max(60f, _settings.EditorW - 24f), 20f));
        }

        /// <summary>
        /// The active vessel's main body, or null when there is no vessel.
        /// </summary>
        private CelestialBody VesselBody()
        {
            Vessel vessel = FlightGlobals.ActiveVessel;
            return vessel != null ? vessel.mainBody : null;
        }

        /// <summary>
        /// Draws one profile field through NumberRow. Changes smaller than 0.0001 are ignored. A
        /// real change opens an undo step labelled with the field id and stores the value rounded
        /// to 3 decimals through the setter.
        /// </summary>
        private void ProfileRow(string id, string label, Route route,
            Func<Route, float> get, Action<Route, float> set, float step)
        {
            // The "p_" prefix keeps these control names apart from the position and angle fields
            // in _buffers.
            double value = NumberRow(label, get(route), step, "0.##", "p_" + id);
            if (Math.Abs(value - get(route)) < 0.0001) return;
            Change(id);
            set(route, (float)Math.Round(value, 3));
        }

        /// <summary>
        /// Draws a labelled number field with - and + repeat buttons and returns the resulting
        /// value. Unfocused, the field shows the value formatted with the invariant culture.
        /// Focused, it shows the buffered text, and parseable text replaces the value. Unparseable
        /// text leaves the value as passed in. Buttons add or subtract step on top.
        /// </summary>
        private double NumberRow(string label, double value, float step,
            string format, string id)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(110f));
            bool focused = GUI.GetNameOfFocusedControl() == id;
            // Losing focus drops the buffer, so the field shows the stored, formatted value again.
            if (!focused) _buffers.Remove(id);
            string shown = focused && _buffers.ContainsKey(id)
                ? _buffers[id]
                : value.ToString(format, CultureInfo.InvariantCulture);
            GUI.SetNextControlName(id);
            string typedValue = GUILayout.TextField(shown, GUILayout.Width(110f));
            // Only text the player actually changed is buffered. Merely focusing a field does not
            // alter its value.
            if (focused && typedValue != shown) _buffers[id] = typedValue;
            string buffered;
            double parsed;
            // The invariant culture makes "1.5" parse as one and a half on any system locale.
            if (focused && _buffers.TryGetValue(id, out buffered) &&
                double.TryParse(buffered, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out parsed))
            {
                value = parsed;
            }
            if (RepeatButton(id + "-", "-", 24f)) value -= step;
            if (RepeatButton(id + "+", "+", 24f)) value += step;
            GUILayout.EndHorizontal();
            return value;
        }

        /// <summary>
        /// Returns true once on the click, then after HoldDelay once every HoldRepeat while the
        /// mouse button stays down on the same button. Releasing the mouse anywhere clears the held
        /// id, so the next press counts as a fresh click.
        /// </summary>
        private bool RepeatButton(string id, string label, float width)
        {
            bool pressed = GUILayout.RepeatButton(label, GUILayout.Width(width));
            float now = Time.unscaledTime;
            if (!Input.GetMouseButton(0))
            {
                // A press is released even when the cursor has left the button.
                _pressId = "";
                return false;
            }
            // A held mouse that is not over this button does nothing for it.
            if (!pressed) return false;
            if (_pressId != id)
            {
                // The click itself counts as the first step; repeating starts
                // only after the hold delay has passed.
                _pressId = id;
                _holdAt = now + HoldDelay;
                return true;
            }
            // Between repeats the button reports false even though it is still held.
            if (now < _holdAt) return false;
            _holdAt = now + HoldRepeat;
            return true;
        }

        /// <summary>
        /// Same behaviour as NumberRow with narrower label, field and buttons, for the side-by-side
        /// A and B columns.
        /// </summary>
        private double CompactNumberRow(string label, double value, float step,
            string format, string id)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(22f));
            bool focused = GUI.GetNameOfFocusedControl() == id;
            if (!focused) _buffers.Remove(id);
            string shown = focused && _buffers.ContainsKey(id)
                ? _buffers[id]
                : value.ToString(format, CultureInfo.InvariantCulture);
            GUI.SetNextControlName(id);
            string typedValue = GUILayout.TextField(shown, GUILayout.Width(72f));
            if (focused && typedValue != shown) _buffers[id] = typedValue;
            string buffered;
            double parsed;
            if (focused && _buffers.TryGetValue(id, out buffered) &&
                double.TryParse(buffered, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out parsed))
            {
                value = parsed;
            }
            if (RepeatButton(id + "-", "-", 20f)) value -= step;
            if (RepeatButton(id + "+", "+", 20f)) value += step;
            GUILayout.EndHorizontal();
            return value;
        }

        /// <summary>
        /// Starts a new route at the vessel's position and altitude above sea level, with the
        /// vessel's level heading. The name is made unique among all routes, and the rest comes
        /// from the settings template.
        /// </summary>
        private void CreateRoute()
        {
            Vessel vessel = FlightGlobals.ActiveVessel;
            if (vessel == null) return;
            CelestialBody body = vessel.mainBody;
            double lat = vessel.latitude;
            double lon = RoutePath.NormalizeLon(vessel.longitude);
            double alt = body.GetAltitude(vessel.GetWorldPos3D());
            double heading = VesselHeading(vessel);
            // The base name is the body's name plus " route". RouteStore.UniqueName turns it into
            // a name not yet used in the library.
            string name = RouteStore.UniqueName(body.bodyName + " route", RouteLibrary.Routes);
            Route route = _settings.NewRouteTemplate(body.bodyName, lat, lon, alt,
                heading, name, Route.NewId());
            Dbg.Line(string.Format("new route: {0} lat={1:0.########} lon={2:0.########} alt={3:0.##} hdg={4:0.###}",
                name, lat, lon, alt, heading));
            // New routes are never saved before the player has edited them; the
            // draft exists only in memory until Apply.
            OpenEditor(route, true);
        }

        /// <summary>
        /// Copies the route under a new identity via RouteStore and opens the copy as a new draft.
        /// This is how built-in routes are changed. A null copy opens nothing.
        /// </summary>
        private void DuplicateRoute(Route route)
        {
            Route copy = RouteStore.Duplicate(route, RouteLibrary.Routes);
            if (copy == null) return;
            OpenEditor(copy, true);
            Debug.Log("[Glissade3D] duplicated " + route.DisplayName + " -> " + copy.DisplayName);
        }

        /// <summary>
        /// Moves the draft's point to the vessel's latitude, normalized longitude and altitude
        /// above sea level as one "move point" undo step.
        /// </summary>
        private void FromVessel()
        {
            Vessel vessel = FlightGlobals.ActiveVessel;
            if (vessel == null) return;
            CelestialBody body = vessel.mainBody;
            Change("move point");
            _draft.Draft.Lat = vessel.latitude;
            _draft.Draft.Lon = RoutePath.NormalizeLon(vessel.longitude);
            _draft.Draft.AltMsl = body.GetAltitude(vessel.GetWorldPos3D());
        }

        /// <summary>
        /// Sets the draft's altitude to the terrain height at its current latitude and longitude,
        /// keeping the horizontal position.
        /// </summary>
        private void DropToGround()
        {
            Vessel vessel = FlightGlobals.ActiveVessel;
            if (vessel == null) return;
            CelestialBody body = vessel.mainBody;
            Route route = _draft.Draft;
            Change("move point");
            route.AltMsl = body.TerrainAltitude(route.Lat, route.Lon, true);
        }

        // Point A is not stored in the route, so it is seeded from the far end
        // of the current footprint the first time the two-points mode appears.
        private void SeedPointA()
        {
            // An existing point A is kept. Seeding happens only when none is set and a path can be
            // built on a known body.
            if (_draft == null || _hasA) return;
            CelestialBody body = VesselBody();
            if (body == null) return;
            ApproachPath path = RoutePath.Build(_draft.Draft, body, _settings.DefaultAngle);
            if (path == null) return;
            // A is placed at the far end of the gate span. For a MinDistance of 250 and a
            // MaxDistance of 5000, it lands 5000 along the path.
            double span = Math.Max(_draft.Draft.MaxDistance, _draft.Draft.MinDistance);
            Vector3d world = RoutePath.ToVector3d(path.PointAt(span));
            double lat;
            double lon;
            double alt;
            WorldPicker.ToLatLonAlt(body, world, out lat, out lon, out alt);
            _aLat = lat; _aLon = lon; _aAlt = alt;
            _hasA = true;
            Dbg.Line(string.Format("point A seeded from path far end {0:0.00000} {1:0.00000} {2:0.0}",
                _aLat, _aLon, _aAlt));
        }

        /// <summary>
        /// Recomputes point A from the restored draft after an undo, using the same far-end rule as
        /// SeedPointA. This keeps A consistent with the route's heading, angle and range.
        /// </summary>
        private void SyncPointAFromDraft()
        {
            if (!_pointMode || !_hasA || _draft == null) return;
            CelestialBody body = VesselBody();
            if (body == null) return;
            ApproachPath path = RoutePath.Build(_draft.Draft, body, _settings.DefaultAngle);
            if (path == null) return;
            double span = Math.Max(_draft.Draft.MaxDistance, _draft.Draft.MinDistance);
            Vector3d world = RoutePath.ToVector3d(path.PointAt(span));
            WorldPicker.ToLatLonAlt(body, world, out _aLat, out _aLon, out _aAlt);
            Dbg.Line(string.Format("point A synced after undo {0:0.00000} {1:0.00000} {2:0.0}",
                _aLat, _aLon, _aAlt));
        }

        /// <summary>
        /// Sets point A to the vessel's position as an undoable step, then re-derives the route
        /// from A and B.
        /// </summary>
        private void SetPointA()
        {
            Vessel vessel = FlightGlobals.ActiveVessel;
            if (vessel == null) return;
            Change("point A");
            _aLat = vessel.latitude;
            _aLon = RoutePath.NormalizeLon(vessel.longitude);
            _aAlt = vessel.mainBody.GetAltitude(vessel.GetWorldPos3D());
            _hasA = true;
            ApplyTwoPointsLive();
            Dbg.Line(string.Format("point A set from vessel {0:0.00000} {1:0.00000} {2:0.0}",
                _aLat, _aLon, _aAlt));
        }

        /// <summary>
        /// Sets route point B to the vessel's position as an undoable step, then re-derives the
        /// route from A and B.
        /// </summary>
        private void SetPointB()
        {
            Vessel vessel = FlightGlobals.ActiveVessel;
            if (vessel == null || _draft == null) return;
            CelestialBody body = vessel.mainBody;
            double lat = vessel.latitude;
            double lon = RoutePath.NormalizeLon(vessel.longitude);
            double alt = body.GetAltitude(vessel.GetWorldPos3D());
            Change("point B");
            _draft.Draft.Lat = lat;
            _draft.Draft.Lon = lon;
            _draft.Draft.AltMsl = alt;
            ApplyTwoPointsLive();
            Dbg.Line(string.Format("point B set from vessel {0:0.00000} {1:0.00000} {2:0.0}",
                lat, lon, alt));
        }

        /// <summary>
        /// In two-point mode with A set, rewrites the draft's heading, angle and range from A, B
        /// and the body radius through RouteMath.FromTwoPoints. Returns false with no change
        /// outside that mode, with no body, or when FromTwoPoints rejects the pair.
        /// </summary>
        private bool ApplyTwoPointsLive()
        {
            if (_draft == null || !_pointMode || !_hasA) return false;
            CelestialBody body = VesselBody();
            if (body == null) return false;
            string note;
            if (!RouteMath.FromTwoPoints(_draft.Draft, _aLat, _aLon, _aAlt,
                _draft.Draft.Lat, _draft.Draft.Lon, _draft.Draft.AltMsl,
                body.Radius, out note))
                return false;
            Dbg.Line(string.Format("two points live: hdg={0:0.###} ang={1:0.###} max={2:0.#}",
                _draft.Draft.HeadingDeg, _draft.Draft.AngleDeg, _draft.Draft.MaxDistance));
            return true;
        }

        /// <summary>
        /// The nose, vesselTransform.up, is flattened onto the surface's level plane, and the bearing
        /// is taken to a point 100 m ahead. A vertical nose has no level part and falls back to 90°.
        /// </summary>
        private static double VesselHeading(Vessel vessel)
        {
            CelestialBody body = vessel.mainBody;
            Vector3d position = vessel.GetWorldPos3D();
            Vector3d up = (position - body.position).normalized;
            Vector3d forward = vessel.vesselTransform.up;
            Vector3d level = forward - up * Vector3d.Dot(forward, up);
            if (level.magnitude < 1e-6) return 90d;
            Vector3d ahead = position + level.normalized * 100d;
            double lat = body.GetLatitude(ahead);
            double lon = body.GetLongitude(ahead);
            return RouteMath.BearingDeg(vessel.latitude, vessel.longitude, lat, lon);
        }

        /// <summary>
        /// Closes at once when the draft has no unsaved changes. Otherwise it only arms the discard
        /// confirmation.
        /// </summary>
        private void RequestCloseEditor()
        {
            if (_draft != null && _draft.IsDirty)
            {
                _confirmDiscard = true;
                return;
            }
            CloseEditor();
        }

        /// <summary>
        /// Pins a route as the manual choice, schedules a settings save, and clears gates so they
        /// rebuild for it.
        /// </summary>
        private void Select(string id)
        {
            Dbg.Line("manual select: '" + _settings.ActiveRouteId + "' -> '" + id + "'");
            _settings.AutoRoute = false;
            _settings.ActiveRouteId = id;
            MarkSettingsDirty();
            ClearGates();
        }

        /// <summary>
        /// Turns auto mode on and picks right away rather than waiting up to a second. The timer
        /// reset also lets Update's next check run immediately.
        /// </summary>
        private void SetAuto()
        {
            Dbg.Line("auto mode enabled");
            _settings.AutoRoute = true;
            _nextAutoSelect = 0f;
            Vessel vessel = FlightGlobals.ActiveVessel;
            if (vessel != null) PickAutoRoute(vessel);
            MarkSettingsDirty();
        }

        /// <summary>
        /// Reloads the library from disk, then rebuilds the body list, drops the cached path and
        /// problem list, and reloads the shared-install record so every view matches the files.
        /// </summary>
        private void ReadRoutesFromDisk()
        {
            RouteLibrary.Reload(_settings.DefaultAngle);
            RefreshBodyRoutes();
            _path = null;
            _pathFrame = -1;
            _problemsRevision = -1;
            _sharedState = SharedInstallState.Load(SharedStatePath);
            Toast(Loc.Get("read_routes") + ": " + RouteLibrary.Routes.Count);
            Debug.Log("[Glissade3D] routes read from disk: " + RouteLibrary.Routes.Count);
        }

        /// <summary>
        /// Location of the shared-install record under the game's root folder, in
        /// PluginData/Glissade3D.
        /// </summary>
        private static string SharedStatePath
        {
            get
            {
                return Path.Combine(KSPUtil.ApplicationRootPath, "PluginData",
                    "Glissade3D", "shared-installed.cfg");
            }
        }

        /// <summary>
        /// Uses the base URL from settings when it is set, else SharedInstaller's default, and
        /// normalizes either. An empty result means shared routes are unconfigured.
        /// </summary>
        private string SharedBaseUrl()
        {
            string baseUrl = string.IsNullOrEmpty(_settings.SharedBaseUrl)
                ? SharedInstaller.DefaultBaseUrl
                : _settings.SharedBaseUrl;
            return SharedInstaller.NormalizeBaseUrl(baseUrl);
        }

        /// <summary>
        /// Joins with exactly one slash: "base" with "/routes/a.cfg" and "base/" with
        /// "routes/a.cfg" both give "base/routes/a.cfg".
        /// </summary>
        private static string JoinUrl(string baseUrl, string relative)
        {
            if (!baseUrl.EndsWith("/", StringComparison.Ordinal)) baseUrl += "/";
            return baseUrl + relative.TrimStart('/');
        }

        /// <summary>
        /// Downloads a URL with a 20 s timeout and calls exactly one callback: fail with the error
        /// text on a network or HTTP error, otherwise done with the body bytes. The request is
        /// disposed by the using block in both cases.
        /// </summary>
        private static System.Collections.IEnumerator FetchBytes(string url,
            Action<byte[]> done, Action<string> fail)
        {
            using (UnityEngine.Networking.UnityWebRequest request =
                UnityEngine.Networking.UnityWebRequest.Get(url))
            {
                request.timeout = 20;
                yield return request.SendWebRequest();
                if (request.isNetworkError || request.isHttpError)
                {
                    fail(request.error);
                    yield break;
                }
                done(request.downloadHandler.data);
            }
        }

        /// <summary>
        /// Downloads index.cfg, parses it into a catalog, then downloads each listed file in order
        /// with a progress status. Installation runs only when every file arrived with no error, so
        /// a partial download changes nothing. It ends by reloading the library and shared record
        /// and clearing the busy flag.
        /// </summary>
        private System.Collections.IEnumerator InstallSharedRoutine()
        {
            _sharedBusy = true;
            _confirmUninstall = false;
            _sharedStatus = Loc.Get("shared_working");
            string baseUrl = SharedBaseUrl();
            SharedCatalog catalog = null;
            Dictionary<string, byte[]> files =
                new Dictionary<string, byte[]>(StringComparer.Ordinal);
            string error = "";
            Debug.Log("[Glissade3D] shared install from " + baseUrl);
            if (string.IsNullOrEmpty(baseUrl))
            {
                error = Loc.Get("shared_unconfigured");
            }
            else
            {
                byte[] manifest = null;
                // The fail callback sets error, and the done callback leaves it empty.
                yield return FetchBytes(JoinUrl(baseUrl, "index.cfg"),
                    data => manifest = data,
                    message => error = message);
                // The catalog is parsed only after a clean download. A parse error comes back
                // through error.
                if (manifest != null && string.IsNullOrEmpty(error))
                {
                    catalog = SharedCatalog.Parse(
                        System.Text.Encoding.UTF8.GetString(manifest), out error);
                }
                if (catalog != null)
                {
                    int index = 0;
                    foreach (SharedEntry entry in catalog.Entries)
                    {
                        index++;
                        _sharedStatus = Loc.Get("shared_working") + " " +
                            index + "/" + catalog.Entries.Count;
                        byte[] data = null;
                        yield return FetchBytes(JoinUrl(baseUrl, entry.File),
                            bytes => data = bytes,
                            message => error = message);
                        // The first missing file or error stops the loop. The count check below
                        // then blocks the install.
                        if (data == null || !string.IsNullOrEmpty(error)) break;
                        files[entry.File] = data;
                    }
                }
            }
            if (catalog != null && string.IsNullOrEmpty(error) &&
                files.Count == catalog.Entries.Count)
            {
                // SharedInstaller writes into the route storage and updates the state file at
                // SharedStatePath.
                SharedInstallResult result = SharedInstaller.Install(catalog, files,
                    RouteLibrary.Storage, RouteLibrary.Routes, _sharedState,
                    SharedStatePath);
                foreach (string note in result.Notes)
                    Debug.Log("[Glissade3D] shared: " + note);
                // The status shows installed and updated counts, with up-to-date, skipped and
                // failed entries summed into the third number.
                _sharedStatus = string.Format(Loc.Get("shared_result"),
                    result.Installed, result.Updated,
                    result.UpToDate + result.Skipped + result.Failed);
                // The library is reloaded from disk so installed routes appear, and the cached
                // path is dropped.
                RouteLibrary.Reload(_settings.DefaultAngle);
                RefreshBodyRoutes();
                _path = null;
                _pathFrame = -1;
                Debug.Log(string.Format(
                    "[Glissade3D] shared install: installed={0} updated={1} skipped={2} failed={3}",
                    result.Installed, result.Updated, result.Skipped, result.Failed));
            }
            else
            {
                _sharedStatus = (string.IsNullOrEmpty(error)
                    ? Loc.Get("shared_failed")
                    : Loc.Get("shared_failed") + ": " + error);
                Debug.LogWarning("[Glissade3D] shared install failed: " + error);
            }
            // Reloaded on both success and failure, so the count shown always matches the file.
            _sharedState = SharedInstallState.Load(SharedStatePath);
            _sharedBusy = false;
        }

        /// <summary>
        /// Removes the routes recorded as installed from the shared download. The status reports
        /// how many were removed and how many were kept because they were modified. The library,
        /// body list, path cache and shared record are then reloaded.
        /// </summary>
        private void UninstallShared()
        {
            _confirmUninstall = false;
            SharedUninstallResult result = SharedInstaller.Uninstall(
                RouteLibrary.Storage, RouteLibrary.Routes, _sharedState,
                SharedStatePath);
            foreach (string note in result.Notes)
                Debug.Log("[Glissade3D] shared: " + note);
            _sharedStatus = string.Format(Loc.Get("shared_removed"),
                result.Removed, result.KeptModified);
            RouteLibrary.Reload(_settings.DefaultAngle);
            RefreshBodyRoutes();
            _path = null;
            _pathFrame = -1;
            _sharedState = SharedInstallState.Load(SharedStatePath);
            Debug.Log(string.Format(
                "[Glissade3D] shared uninstall: removed={0} kept={1} failed={2}",
                result.Removed, result.KeptModified, result.Failed));
        }

        /// <summary>
        /// Hides the main window, cancels any key binding or uninstall confirmation, and saves
        /// settings immediately instead of waiting for the debounce.
        /// </summary>
        private void CloseMainWindow()
        {
            _settings.ShowWindow = false;
            _rebinding = false;
            _confirmUninstall = false;
            // The launcher button keeps its own toggled state, so closing the
            // window by any other route has to drop it too.
            if (_launcher != null) _launcher.SetFalse(false);
            _settingsDirty = false;
            _settings.Save();
        }

        /// <summary>
        /// Case-insensitive substring match on the display name. An empty search matches every
        /// route.
        /// </summary>
        private static bool Matches(Route route, string search)
        {
            if (string.IsNullOrEmpty(search)) return true;
            return route.DisplayName.IndexOf(search,
                StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Runs one self-test step per call, 0.5 s apart, against the live game. A failed check is
        /// logged through Fail and counted, and the sequence moves on. An exception becomes one
        /// failure for its step. After step 10 the default case logs the total and stops the test.
        /// </summary>
        private void RunSmoke()
        {
            // The next step is scheduled before this one runs, so a throwing step does not stall
            // the sequence.
            _smokeNext = Time.unscaledTime + 0.5f;
            try
            {
                switch (_smokeStep)
                {
                    // Step 0 checks storage and shared install in temporary folders, then that the
                    // real library holds at least one route.
                    case 0:
                    {
                        StorageSmoke();
                        SharedSmoke();
                        Debug.Log(string.Format("[Glissade3D][SMOKE] routes={0} body={1}",
                            RouteLibrary.Routes.Count, _bodyName));
                        if (RouteLibrary.Routes.Count == 0) Fail("no routes loaded");
                        break;
                    }
                    // Step 1 checks that vessel coordinates survive a conversion to latitude,
                    // longitude and altitude and back.
                    case 1:
                    {
                        RoundTripCheck();
                        break;
                    }
                    // Step 2 opens a new-route draft at the vessel, just as the window's button
                    // does.
                    case 2:
                    {
                        CreateRoute();
                        if (_draft == null) Fail("editor did not open");
                        else
                        {
                            Debug.Log(string.Format(
                                "[Glissade3D][SMOKE] draft created id={0} lat={1:0.00000} lon={2:0.00000}",
                                _draft.Draft.Id, _draft.Draft.Lat, _draft.Draft.Lon));
                        }
                        break;
                    }
                    // Step 3 makes two undo steps, one through Change and one through BeginChange
                    // directly, then checks that validation finds no error and that the route
                    // survives a ConfigNode write and read.
                    case 3:
                    {
                        if (_draft == null) { Fail("no draft"); break; }
                        Change("angle");
                        _draft.Draft.AngleDeg = 6.5;
                        _draft.BeginChange("taper");
                        _draft.Draft.TaperDistance = 400f;
                        _draft.Draft.EndWidth = 12f;
                        _draft.Draft.EndHeight = 8f;
                        List<RouteProblem> problems = RouteMath.Validate(_draft.Draft);
                        Debug.Log(string.Format("[Glissade3D][SMOKE] validate problems={0} errors={1}",
                            problems.Count, RouteMath.HasErrors(problems) ? "yes" : "no"));
                        if (RouteMath.HasErrors(problems))
                            Fail("validation errors on a generated route");
                        Route copy = _draft.Draft.Clone();
                        ConfigNode node = new ConfigNode("Route");
                        copy.WriteTo(node);
                        Route back = Route.ReadFrom(node);
                        Debug.Log(string.Format("[Glissade3D][SMOKE] roundtrip equal={0}",
                            back != null && back.SameData(copy)));
                        if (back == null || !back.SameData(copy))
                            Fail("round-trip mismatch");
                        break;
                    }
                    // Step 4 applies the draft and checks that the editor closed and the route
                    // file exists.
                    case 4:
                    {
                        ApplyDraft();
                        if (_editorOpen) Fail("editor still open after apply");
                        else
                        {
                            string path = RouteLibrary.PathFor(_settings.ActiveRouteId);
                            Debug.Log(string.Format("[Glissade3D][SMOKE] route file={0} exists={1}",
                                path, File.Exists(path)));
                            if (!File.Exists(path)) Fail("route file not written");
                        }
                        break;
                    }
                    // Step 5 reloads from disk, then checks the route file, the gate count (more
                    // than one), that the taper reaches EndWidth at distance 0, and that a -89°
                    // path still gives a finite Up at 100 along.
                    case 5:
                    {
                        RouteLibrary.Reload(_settings.DefaultAngle);
                        RefreshBodyRoutes();
                        Route applied = RouteStore.Find(RouteLibrary.Routes,
                            _settings.ActiveRouteId);
                        if (applied == null) { Fail("applied route not found after reload"); break; }
                        string path = RouteLibrary.PathFor(applied.Id);
                        Debug.Log(string.Format(
                            "[Glissade3D][SMOKE] route file after reload={0} exists={1}",
                            path, File.Exists(path)));
                        if (!File.Exists(path)) Fail("route file missing after reload");
                        ApproachPath approachPath = RoutePath.Build(applied,
                            FlightGlobals.ActiveVessel.mainBody, _settings.DefaultAngle);
                        if (approachPath == null) { Fail("path is null"); break; }
                        // Gates are cleared before EnsureGates so the count check sees a fresh
                        // build.
                        ClearGates();
                        _builtKey = "";
                        EnsureGates(applied);
                        int expected = RouteMath.GateCount(applied);
                        bool ok = _gates.Count == expected && expected > 1;
                        Debug.Log(string.Format("[Glissade3D][SMOKE] gates={0} expected={1}",
                            _gates.Count, expected));
                        if (!ok) Fail("gate count mismatch");
                        float w0;
                        float h0;
                        RouteMath.SizeAt(applied, 0f, out w0, out h0);
                        float wT;
                        float hT;
                        RouteMath.SizeAt(applied, applied.TaperDistance, out wT, out hT);
                        Debug.Log(string.Format("[Glissade3D][SMOKE] pinch={0:0.0}x{1:0.0} entry={2:0.0}x{3:0.0}",
                            w0, h0, wT, hT));
                        if (Math.Abs(w0 - applied.EndWidth) > 0.001)
                            Fail("taper does not reach pinch size");
                        // Steep angle math: far gate must stay finite
                        Route steep = applied.Clone();
                        steep.AngleFromDefault = false;
                        steep.AngleDeg = -89d;
                        ApproachPath steepPath = RoutePath.Build(steep,
                            FlightGlobals.ActiveVessel.mainBody, _settings.DefaultAngle);
                        if (steepPath == null) { Fail("steep path is null"); break; }
                        GateFrame far = steepPath.GateAt(100d);
                        bool finite = !double.IsNaN(far.Up.X) && !double.IsNaN(far.Up.Y) &&
                            !double.IsNaN(far.Up.Z);
                        Debug.Log(string.Format(
                            "[Glissade3D][SMOKE] steep angle=-89 finite={0} up=({1:0.###},{2:0.###},{3:0.###})",
                            finite, far.Up.X, far.Up.Y, far.Up.Z));
                        if (!finite) Fail("steep angle frame is not finite");
                        break;
                    }
                    // Steps 6 and 7 pause and then release, and check that time scale comes back
                    // above zero.
                    case 6:
                    {
                        TogglePause();
                        Debug.Log(string.Format("[Glissade3D][SMOKE] timeScale after pause={0}",
                            Time.timeScale));
                        break;
                    }
                    case 7:
                    {
                        ReleasePause();
                        Debug.Log(string.Format("[Glissade3D][SMOKE] timeScale after release={0}",
                            Time.timeScale));
                        if (Time.timeScale <= 0f) Fail("timeScale was not restored");
                        break;
                    }
                    // Step 8 drives marker B directly for the applied route, bypassing the
                    // editor-open check in UpdateMarker.
                    case 8:
                    {
                        Vessel vessel = FlightGlobals.ActiveVessel;
                        Route applied = RouteStore.Find(RouteLibrary.Routes,
                            _settings.ActiveRouteId);
                        if (applied == null || vessel == null) { Fail("marker step has no route"); break; }
                        CelestialBody body = vessel.mainBody;
                        Vector3d world = body.GetWorldSurfacePosition(applied.Lat, applied.Lon, applied.AltMsl);
                        Vector3d ground = WorldPicker.GroundPoint(body, applied.Lat, applied.Lon);
                        Vector3d outward = (world - body.position).normalized;
                        _marker.SetVisible(true);
                        Camera camera = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
                        float fov = camera != null ? camera.fieldOfView : 60f;
                        _marker.Update(vessel.transform.position, vessel.GetWorldPos3D(),
                            world, outward, ground,
                            (world - vessel.GetWorldPos3D()).magnitude, fov, Screen.height);
                        Debug.Log("[Glissade3D][SMOKE] marker updated");
                        break;
                    }
                    // Step 9 runs a world pick centred on the applied route and only logs the
                    // outcome. With no camera it is skipped.
                    case 9:
                    {
                        Camera camera = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
                        if (camera == null) { Debug.Log("[Glissade3D][SMOKE] camera absent, pick skipped"); break; }
                        Route applied = RouteStore.Find(RouteLibrary.Routes, _settings.ActiveRouteId);
                        Vector3d center = FlightGlobals.ActiveVessel.mainBody.GetWorldSurfacePosition(
                            applied.Lat, applied.Lon, applied.AltMsl);
                        Vector3d hit;
                        bool ok = WorldPicker.TryPick(camera, center, out hit);
                        Debug.Log(string.Format("[Glissade3D][SMOKE] pick={0} finite={1}", ok, !double.IsNaN(hit.x)));
                        break;
                    }
                    // Step 10 deletes the applied route and checks that it is gone from the
                    // library and that its file is removed.
                    case 10:
                    {
                        string id = _settings.ActiveRouteId;
                        string path = RouteLibrary.PathFor(id);
                        string message;
                        if (!RouteLibrary.DeleteUser(id, out message)) Fail("delete failed: " + message);
                        bool gone = RouteStore.Find(RouteLibrary.Routes, id) == null;
                        Debug.Log(string.Format("[Glissade3D][SMOKE] deleted={0} fileGone={1}",
                            gone, !File.Exists(path)));
                        if (!gone) Fail("route still present after delete");
                        if (!string.IsNullOrEmpty(path) && File.Exists(path))
                            Fail("route file still present after delete");
                        break;
                    }
                    default:
                        Debug.Log(string.Format("[Glissade3D][SMOKE] DONE failures={0}",
                            _smokeFailures));
                        _smokeStep = -1;
                        return;
                }
            }
            catch (Exception error)
            {
                Fail(error.GetType().Name + ": " + error.Message + "\n" + error.StackTrace);
            }
            // Reached after every non-default step, failed or not.
            _smokeStep++;
        }

        /// <summary>
        /// Exercises the shared install path offline. It writes one route file to a unique
        /// temporary folder, builds a catalog text whose sha256 is that file's hash, then installs,
        /// loads and uninstalls into storage inside that folder. The folder is deleted in finally,
        /// and any error while deleting is ignored.
        /// </summary>
        private void SharedSmoke()
        {
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                "glissade-shared-smoke-" + System.Guid.NewGuid().ToString("N"));
            try
            {
                System.IO.Directory.CreateDirectory(dir);
                Route route = new Route
                {
                    Id = "5h4r3d000001", Name = "Shared smoke", Body = "Kerbin",
                    Lat = -0.05, Lon = 285.3, AltMsl = 70d, HeadingDeg = 90d,
                    AngleDeg = 3d, MinDistance = 250f, MaxDistance = 5000f,
                    Spacing = 500f, Width = 40f, Height = 20f, EndWidth = 20f,
                    EndHeight = 10f, TaperDistance = 400f
                };
                string file = System.IO.Path.Combine(dir, "route.cfg");
                ConfigNode cfg = new ConfigNode("GlissadeRoutes");
                ConfigNode node = new ConfigNode("Route");
                route.WriteTo(node);
                cfg.AddNode(node);
                string error;
                if (!ConfigIo.Save(cfg, file, true, out error)) { Fail("shared smoke write: " + error); return; }
                byte[] data = System.IO.File.ReadAllBytes(file);
                // The catalog text uses the same node layout the parser reads: a SharedRoutes node
                // with version 1 and one Entry giving id, name, file and hash.
                string text = "SharedRoutes\n{\n    version = 1\n    Entry\n    {\n        id = " +
                    route.Id + "\n        name = " + route.Name + "\n        file = route.cfg\n        sha256 = " +
                    SharedHash.Bytes(data) + "\n    }\n}\n";
                SharedCatalog catalog = SharedCatalog.Parse(text, out error);
                if (catalog == null) { Fail("shared smoke catalog: " + error); return; }
                RouteStorage storage = new RouteStorage(dir);
                List<Route> routes = new List<Route>();
                string statePath = System.IO.Path.Combine(dir, "shared-installed.cfg");
                Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
                files.Add("route.cfg", data);
                SharedInstallResult installed = SharedInstaller.Install(catalog, files,
                    storage, routes, new SharedInstallState(), statePath);
                // Exactly one install and zero failures are expected for the single entry.
                if (installed.Installed != 1 || installed.Failed != 0)
                { Fail("shared smoke install"); return; }
                StorageLoadResult loaded = storage.Load(_settings.DefaultAngle);
                if (loaded.Routes.Count != 1) { Fail("shared smoke load"); return; }
                SharedUninstallResult removed = SharedInstaller.Uninstall(storage,
                    loaded.Routes, SharedInstallState.Load(statePath), statePath);
                if (removed.Removed != 1) { Fail("shared smoke uninstall"); return; }
                Debug.Log("[Glissade3D][SMOKE] shared ok");
            }
            catch (Exception error)
            {
                Fail("shared smoke: " + error.GetType().Name + ": " + error.Message);
            }
            finally
            {
                try { System.IO.Directory.Delete(dir, true); } catch { }
            }
        }

        /// <summary>
        /// Checks route storage in a unique temporary folder. A saved route must reload as exactly
        /// one route with the same data. A single routes.cfg in a separate folder must load as one
        /// route and leave exactly one "routes.cfg.migrated-*" archive beside it. The folder is
        /// deleted in finally.
        /// </summary>
        private void StorageSmoke()
        {
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                "glissade-smoke-" + System.Guid.NewGuid().ToString("N"));
            try
            {
                System.IO.Directory.CreateDirectory(dir);
                RouteStorage storage = new RouteStorage(dir);
                Route route = new Route
                {
                    Id = "5m0ke0000001", Name = "Smoke route", Body = "Kerbin",
                    Lat = -0.05, Lon = 285.3, AltMsl = 70d, HeadingDeg = 90d,
                    AngleDeg = 3d, MinDistance = 250f, MaxDistance = 10000f,
                    Spacing = 500f, Width = 40f, Height = 20f, EndWidth = 40f,
                    EndHeight = 20f, TaperDistance = 0f
                };
                string error;
                if (!storage.Save(route, out error)) { Fail("storage save: " + error); return; }
                if (!System.IO.File.Exists(storage.PathFor(route.Id)))
                { Fail("storage file missing"); return; }
                // A fresh RouteStorage is used so the load reads from disk rather than any state
                // kept by the instance that saved.
                StorageLoadResult loaded = new RouteStorage(dir).Load(_settings.DefaultAngle);
                if (loaded.Routes.Count != 1) { Fail("storage load count=" + loaded.Routes.Count); return; }
                if (!loaded.Routes[0].SameData(route)) { Fail("storage roundtrip data"); return; }
                string legacyDir = System.IO.Path.Combine(dir, "legacy");
                System.IO.Directory.CreateDirectory(legacyDir);
                ConfigNode cfg = new ConfigNode("GlissadeRoutes");
                ConfigNode node = new ConfigNode("Route");
                route.WriteTo(node);
                cfg.AddNode(node);
                if (!ConfigIo.Save(cfg, System.IO.Path.Combine(legacyDir, "routes.cfg"),
                    true, out error)) { Fail("storage legacy write: " + error); return; }
                StorageLoadResult migrated = new RouteStorage(legacyDir).Load(_settings.DefaultAngle);
                if (migrated.Routes.Count != 1) { Fail("storage migration count=" + migrated.Routes.Count); return; }
                string[] bak = System.IO.Directory.GetFiles(legacyDir, "routes.cfg.migrated-*");
                if (bak.Length != 1) { Fail("storage migration archive"); return; }
                Debug.Log("[Glissade3D][SMOKE] storage ok");
            }
            catch (Exception error)
            {
                Fail("storage: " + error.GetType().Name + ": " + error.Message);
            }
            finally
            {
                try { System.IO.Directory.Delete(dir, true); } catch { }
            }
        }

        /// <summary>
        /// Converts the vessel's world position to latitude, longitude and altitude and back,
        /// failing when the two positions differ by more than 5 m.
        /// </summary>
        private void RoundTripCheck()
        {
            Vessel vessel = FlightGlobals.ActiveVessel;
            CelestialBody body = vessel.mainBody;
            Vector3d world = vessel.GetWorldPos3D();
            double lat;
            double lon;
            double alt;
            WorldPicker.ToLatLonAlt(body, world, out lat, out lon, out alt);
            Vector3d back = body.GetWorldSurfacePosition(lat, lon, alt);
            double error = (back - world).magnitude;
            Debug.Log(string.Format("[Glissade3D][SMOKE] coord roundtrip lat={0:0.00000} lon={1:0.00000} alt={2:0.0} error={3:0.00} m",
                lat, lon, alt, error));
            if (error > 5d) Fail(string.Format("coordinate round-trip error {0:0.0} m", error));
        }

        /// <summary>
        /// Counts one failure and logs it with the current step index. The step still advances
        /// afterwards.
        /// </summary>
        private void Fail(string message)
        {
            _smokeFailures++;
            Debug.LogError(string.Format("[Glissade3D][SMOKE] FAIL step {0}: {1}",
                _smokeStep, message));
        }

        /// <summary>
        /// Builds the 38×38 toolbar icon: a green hollow rectangle on a transparent background.
        /// Point filtering keeps its edges sharp when scaled.
        /// </summary>
        private static Texture2D BuildIcon()
        {
            Texture2D tex = new Texture2D(38, 38, TextureFormat.RGBA32, false);
            Color32[] pixels = new Color32[38 * 38];
            for (int y = 0; y < 38; y++)
            {
                for (int x = 0; x < 38; x++)
                {
                    // The outer box spans x 6..31 and y 10..27, and the inner hole x 10..27 and y
                    // 14..23. That leaves a frame 4 px thick on every side.
                    bool outer = x >= 6 && x <= 31 && y >= 10 && y <= 27;
                    bool inner = x >= 10 && x <= 27 && y >= 14 && y <= 23;
                    bool on = outer && !inner;
                    pixels[y * 38 + x] = on
                        ? new Color32(40, 220, 90, 255)
                        : new Color32(0, 0, 0, 0);
                }
            }
            tex.SetPixels32(pixels);
            // Apply uploads the pixel array to the texture.
            tex.Apply();
            tex.filterMode = FilterMode.Point;
            return tex;
        }
    }
}
