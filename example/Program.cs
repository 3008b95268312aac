// Plays the game's part for the plug-in, which the game itself would load: it runs the main
// menu and the flight scene with the plug-in's addons, keeps a body, a vessel and a camera, runs
// frames, takes a player's clicks and keys as typed commands and prints what the windows show.
// It is a stand-in host over stubs/, not the game.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using Glissade3D;
using KSP.Localization;
using KSP.UI.Screens;
using UnityEngine;

namespace GameHost
{
    public static class Program
    {
        /// <summary>
        /// Reads --root DIR and --lang CODE, each taking the next argument; any other argument
        /// becomes the script path, and the last one wins. A trailing "--root" or "--lang" with
        /// nothing after it is taken as the script path. With no script, commands are read from
        /// standard input. Main always returns 0.
        /// </summary>
        public static int Main(string[] args)
        {
            string root = "game";
            string language = "en-us";
            string script = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--root" && i + 1 < args.Length) root = args[++i];
                else if (args[i] == "--lang" && i + 1 < args.Length) language = args[++i];
                else script = args[i];
            }
            // The using disposes the reader once Run returns, and that reader is Console.In when
            // no script is given.
            using (TextReader input = script != null ? File.OpenText(script) : Console.In)
                new Host(root, language).Run(input);
            return 0;
        }
    }

    /// <summary>
    /// Holds one run of the session: the world objects, the controls and windows recorded by the
    /// last Repaint pass, and the input waiting for the next frame.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// Each Frame advances real time, and game time at a time scale of 1, by this much. That
        /// makes 50 frames per second, and Wait and Hold turn seconds into frame counts with it.
        /// </summary>
        private const float FrameSeconds = 0.02f;
        // The sample's runway 09, which the vessel approaches at start.
        private const double RunwayLat = -0.0486;
        /// <summary>
        /// 285.3 east is the same meridian as longitude -74.7 in the sample file (285.3 - 360).
        /// </summary>
        private const double RunwayLon = 285.3;
        private const double RunwayHeading = 90.4;
        private const double RunwayAlt = 70.0;
        /// <summary>
        /// Run writes this only when GameData does not exist yet, so a root that already has a
        /// GameData folder keeps its own files unchanged.
        /// </summary>
        private const string SampleRunways =
            "// Sample runways of the example host: one strip on Kerbin, one runway on the Mun.\n" +
            "Runway\n{\n\tident = KSC\n\tshortID = 09\n\tbody = Kerbin\n\thdg = 90.4\n\taltMSL = 70\n" +
            "\tgsLatitude = -0.0486\n\tgsLongitude = -74.7\n\tlocLatitude = -0.0502\n\tlocLongitude = -74.49\n" +
            "\touterMarkerDist = 10000\n\tmiddleMarkerDist = 2000\n\tinnerMarkerDist = 200\n}\n" +
            "Runway\n{\n\tident = KSC\n\tshortID = 27\n\tbody = Kerbin\n\thdg = 270.4\n\taltMSL = 70\n" +
            "\tgsLatitude = -0.0502\n\tgsLongitude = -74.51\n\tlocLatitude = -0.0486\n\tlocLongitude = -74.72\n" +
            "\touterMarkerDist = 10000\n\tmiddleMarkerDist = 2000\n\tinnerMarkerDist = 200\n}\n" +
            "Runway\n{\n\tident = MUN\n\tshortID = 18\n\tbody = Mun\n\thdg = 180\n\taltMSL = 1200\n" +
            "\tgsLatitude = 2.5\n\tgsLongitude = 80\n}\n";

        /// <summary>
        /// An absolute path, resolved once in the constructor.
        /// </summary>
        private readonly string _root;
        private readonly string _language;
        /// <summary>
        /// The flight-scene addons, which the no-argument Frame drives.
        /// </summary>
        private List<MonoBehaviour> _addons = new List<MonoBehaviour>();
        private CelestialBody _body;
        private Vessel _vessel;
        private Camera _camera;
        /// <summary>
        /// Compass bearing in degrees, used by Frame to move the vessel and by UpdateWorld to
        /// orient it.
        /// </summary>
        private double _heading;
        /// <summary>
        /// Ground speed per second, in the same units as the body's radius, because Destination
        /// divides distance by that radius.
        /// </summary>
        private double _speed;
        /// <summary>
        /// Commands look up the player's query in this list before any input is queued, so a
        /// control must have been drawn in the last frame to be used.
        /// </summary>
        private List<GuiControl> _lastRepaint = new List<GuiControl>();
        private List<GuiWindow> _windows = new List<GuiWindow>();
        /// <summary>
        /// The list shown by the last print, which "#N" queries number into. It stays null until
        /// the first print, and until then _lastRepaint is used.
        /// </summary>
        private List<GuiControl> _printed;
        /// <summary>
        /// At most one input event, sent in the next frame between Layout and Repaint. Frame clears
        /// it after that single use.
        /// </summary>
        private Pending _pending;
        /// <summary>
        /// Query of the control under a held mouse button; during each Repaint that control becomes
        /// the target.
        /// </summary>
        private string _held;
        private string _hover;
        /// <summary>
        /// The index the last pending event went to, so the second half of a double click reuses it
        /// without resolving the query again.
        /// </summary>
        private int _lastTarget = -1;

        /// <summary>
        /// When Query is set, Frame resolves it against that frame's Layout controls and it
        /// replaces Index. With no Query, Index is used as it stands, and -1 is what key presses
        /// send.
        /// </summary>
        private sealed class Pending
        {
            public string Query;
            public int Index = -1;
            public EventType Type;
            public int Clicks = 1;
            public string Text = "";
            public KeyCode Key;
        }

        public Host(string root, string language)
        {
            // The path is resolved against the working directory once, so every later Path.Combine
            // yields an absolute path.
            _root = Path.GetFullPath(root);
            _language = language;
        }

        /// <summary>
        /// Order matters: the root path and language are set before any addon starts, so Awake and
        /// Start already see them. The main-menu addons get one frame and are destroyed before the
        /// flight world exists.
        /// </summary>
        public void Run(TextReader input)
        {
            Directory.CreateDirectory(_root);
            KSPUtil.ApplicationRootPath = _root + Path.DirectorySeparatorChar;
            string gameData = Path.Combine(_root, "GameData");
            if (!Directory.Exists(gameData))
            {
                Directory.CreateDirectory(gameData);
                File.WriteAllText(Path.Combine(gameData, "sample-runways.cfg"), SampleRunways);
            }
            Localizer.CurrentLanguage = _language;

            Console.WriteLine("[host] main menu");
            List<MonoBehaviour> menu = StartAddons(KSPAddon.Startup.MainMenu);
            // The vessel is still null here, so Frame skips moving it and the menu addons get one
            // Update and one set of GUI passes.
            Frame(menu);
            StopAddons(menu);

            Console.WriteLine("[host] flight");
            // The world and the launcher are created before the flight addons, so their Awake and
            // Start already find the active vessel, the camera and ApplicationLauncher.Instance.
            SetUpWorld();
            ApplicationLauncher.Instance = new ApplicationLauncher();
            _addons = StartAddons(KSPAddon.Startup.Flight);
            Frame();
            string line;
            // Each line is one command; the loop ends at end of input or when Command returns
            // false for "quit".
            while ((line = input.ReadLine()) != null)
            {
                if (!Command(line)) break;
            }
            StopAddons(_addons);
            Console.WriteLine("[host] flight closed");
        }

        /// <summary>
        /// Creates every class in the plug-in's assembly whose KSPAddon attribute names this scene,
        /// each on its own GameObject, and calls Awake as soon as it is added. Start runs only
        /// after every addon exists, so one addon's Start can rely on the Awake of all the others.
        /// The order follows GetTypes, which promises no particular order.
        /// </summary>
        private static List<MonoBehaviour> StartAddons(KSPAddon.Startup scene)
        {
            List<MonoBehaviour> addons = new List<MonoBehaviour>();
            foreach (Type type in typeof(Glissade3DAddon).Assembly.GetTypes())
            {
                KSPAddon addon = type.GetCustomAttribute<KSPAddon>();
                if (addon == null || addon.startup != scene) continue;
                MonoBehaviour behaviour = (MonoBehaviour)new GameObject(type.Name).AddComponent(type);
                addons.Add(behaviour);
                Call(behaviour, "Awake");
            }
            foreach (MonoBehaviour behaviour in addons) Call(behaviour, "Start");
            return addons;
        }

        private static void StopAddons(List<MonoBehaviour> addons)
        {
            foreach (MonoBehaviour behaviour in addons)
            {
                // OnDestroy is called directly, before the GameObject is destroyed.
                Call(behaviour, "OnDestroy");
                UnityEngine.Object.Destroy(behaviour.gameObject);
            }
        }

        /// <summary>
        /// An exception in an addon's callback is logged and the frame goes on, as in the game.
        /// </summary>
        private static void Call(MonoBehaviour behaviour, string method)
        {
            // A null behaviour, or one with no method of that name, is skipped. Only an exception
            // thrown inside the invoked method is caught.
            if (behaviour == null) return;
            MethodInfo info = behaviour.GetType().GetMethod(method,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            try { if (info != null) info.Invoke(behaviour, null); }
            catch (TargetInvocationException e) { Console.WriteLine(e.InnerException); }
        }

        // --- the world ---

        private void SetUpWorld()
        {
            // The terrain height equals RunwayAlt, so the sample runway lies on the ground.
            _body = new CelestialBody { bodyName = "Kerbin", Radius = 600000d, TerrainHeight = 70d };
            _vessel = new GameObject("Vessel").AddComponent<Vessel>();
            _vessel.mainBody = _body;
            FlightGlobals.ActiveVessel = _vessel;
            _camera = new GameObject("FlightCamera").AddComponent<Camera>();
            _camera.fieldOfView = 60f;
            FlightCamera.fetch = new FlightCamera { mainCamera = _camera };
            // The start point is 5000 back along the reciprocal bearing, 90.4 + 180 = 270.4, so
            // the vessel flies toward the runway.
            double[] start = Destination(RunwayLat, RunwayLon, RunwayHeading + 180d, 5000d);
            // The height follows a 3° path: 5000 × tan 3° ≈ 262, plus the runway's 70 gives about
            // 332. The vessel is airborne on heading 90.4 at speed 80.
            Place(start[0], start[1], RunwayAlt + 5000d * Math.Tan(3d * Math.PI / 180d), RunwayHeading, 80d, false);
        }

        /// <summary>
        /// The body is moved so the vessel sits at the world origin, as the game's floating
        /// origin does.
        /// </summary>
        private void Place(double lat, double lon, double alt, double heading, double speed, bool landed)
        {
            _vessel.latitude = lat;
            _vessel.longitude = lon;
            _vessel.altitude = alt;
            _vessel.LandedOrSplashed = landed;
            _heading = heading;
            _speed = speed;
            // The body is first moved to the origin so that GetWorldPos3D returns the vessel's
            // offset from the body's centre. Negating that offset then puts the vessel at (0, 0,
            // 0). Only Place re-centres the world; the movement in Frame lets the vessel drift
            // away from the origin until the next Place.
            _body.position = new Vector3d(0d, 0d, 0d);
            _body.position = -_vessel.GetWorldPos3D();
            UpdateWorld();
        }

        /// <summary>
        /// Finds the direction of travel by stepping 10 along the heading, then removing the part
        /// of that step along the local up. Forward is therefore level even though the step follows
        /// the curved surface, and the surface velocity is set along it.
        /// </summary>
        private void UpdateWorld()
        {
            Vector3d here = _vessel.GetWorldPos3D();
            Vector3d up = (here - _body.position).normalized;
            double[] ahead = Destination(_vessel.latitude, _vessel.longitude, _heading, 10d);
            Vector3d along = _body.GetWorldSurfacePosition(ahead[0], ahead[1], _vessel.altitude) - here;
            Vector3d forward = (along - up * Vector3d.Dot(along, up)).normalized;
            _vessel.srf_velocity = forward * _speed;
            // The camera's rotation looks level along the heading with the local up as its up.
            Quaternion rotation = Quaternion.LookRotation(ToVector3(forward), ToVector3(up));
            // As in the game, a level aircraft's transform has up along the nose and forward to the ground.
            _vessel.transform.SetPositionAndRotation(ToVector3(here), Quaternion.LookRotation(ToVector3(-up), ToVector3(forward)));
            // The camera sits 40 behind and 12 above the vessel, looking level along the heading
            // rather than down at the vessel.
            _camera.transform.SetPositionAndRotation(ToVector3(here - forward * 40d + up * 12d), rotation);
        }

        /// <summary>
        /// The point a distance away along a compass bearing, on the body's sphere.
        /// </summary>
        private double[] Destination(double lat, double lon, double bearing, double distance)
        {
            // Uses the great-circle destination formula on a sphere of the body's radius. For
            // example, 5000 on a radius of 600000 is d ≈ 0.00833 rad. Heading 90 from the equator
            // gives phi2 = 0 and dLon = d, so longitude grows by about 0.477°. The result's
            // longitude is not wrapped into any range.
            double d = distance / _body.Radius;
            double phi = lat * Math.PI / 180d;
            double theta = bearing * Math.PI / 180d;
            double phi2 = Math.Asin(Math.Sin(phi) * Math.Cos(d) + Math.Cos(phi) * Math.Sin(d) * Math.Cos(theta));
            double dLon = Math.Atan2(Math.Sin(theta) * Math.Sin(d) * Math.Cos(phi), Math.Cos(d) - Math.Sin(phi) * Math.Sin(phi2));
            return new[] { phi2 * 180d / Math.PI, lon + dLon * 180d / Math.PI };
        }

        /// <summary>
        /// Narrows each component to float, losing precision far from the origin.
        /// </summary>
        private static Vector3 ToVector3(Vector3d v) { return new Vector3((float)v.x, (float)v.y, (float)v.z); }

        // --- frames ---

        private void Frame() { Frame(_addons); }

        /// <summary>
        /// Update, coroutines, then the GUI passes: Layout, the queued event if any, Repaint.
        /// </summary>
        private void Frame(List<MonoBehaviour> addons)
        {
            // Real time and the frame count always advance. Game time and the vessel's movement
            // advance only while timeScale is above zero, so a pause freezes the vessel while the
            // addons keep getting frames.
            Time.frameCount++;
            Time.unscaledTime += FrameSeconds;
            if (Time.timeScale > 0f)
            {
                Time.time += FrameSeconds * Time.timeScale;
                if (_vessel != null)
                {
                    // The step is speed × 0.02 × timeScale; for example 80 × 0.02 = 1.6 per frame
                    // at a time scale of 1.
                    double[] next = Destination(_vessel.latitude, _vessel.longitude, _heading, _speed * FrameSeconds * Time.timeScale);
                    _vessel.latitude = next[0];
                    _vessel.longitude = next[1];
                    UpdateWorld();
                }
            }
            foreach (MonoBehaviour behaviour in addons) Call(behaviour, "Update");
            // Coroutines advance once per frame, after every addon's Update.
            MonoBehaviour.StepCoroutines();

            // Each GUI pass calls OnGUI on every addon again through this delegate.
            Action draw = () => { foreach (MonoBehaviour behaviour in addons) Call(behaviour, "OnGUI"); };
            GuiDriver.Target = -1;
            GuiDriver.Pass(NewEvent(EventType.Layout), draw);
            // This is a snapshot of the Layout pass. The hover and pending queries are resolved
            // against it, because the last Repaint may have drawn different controls.
            List<GuiControl> layout = new List<GuiControl>(GuiDriver.Controls);
            // The hover is resolved anew each frame, so it follows its control if the layout
            // shifts.
            GuiDriver.Hovered = _hover != null ? Resolve(layout, _hover) : -1;
            if (_pending != null)
            {
                // Taken and cleared before the pass, so the event is sent exactly once.
                Pending pending = _pending;
                _pending = null;
                // A query wins over a stored index. Keys and the second half of a double click
                // come with a fixed index instead.
                pending.Index = pending.Query != null ? Resolve(layout, pending.Query) : pending.Index;
                GuiDriver.Target = pending.Index;
                GuiDriver.Text = pending.Text;
                Event e = NewEvent(pending.Type);
                e.clickCount = pending.Clicks;
                e.keyCode = pending.Key;
                GuiDriver.Pass(e, draw);
                _lastTarget = pending.Index;
            }
            // A held button makes its control the Repaint target on every frame that the hold
            // lasts.
            GuiDriver.Target = _held != null ? Resolve(layout, _held) : -1;
            GuiDriver.Pass(NewEvent(EventType.Repaint), draw);
            GuiDriver.Target = -1;
            // Copies made after Repaint; these are what the next commands aim at and what print
            // shows.
            _lastRepaint = new List<GuiControl>(GuiDriver.Controls);
            _windows = new List<GuiWindow>(GuiDriver.Windows);
            // Keeps this frame's button state for comparison in the next frame. Pressed keys are
            // cleared, so a key press lasts one frame only.
            Input.MouseWasHeld = Input.MouseHeld;
            Input.Pressed.Clear();
        }

        private static Event NewEvent(EventType type)
        {
            // GUI coordinates start at the top, and this position is flipped to match. For
            // example, a mouse y of 100 on a 768-high screen becomes 668.
            Vector3 mouse = Input.mousePosition;
            return new Event
            {
                type = type,
                mousePosition = new Vector2(mouse.x, Screen.height - mouse.y),
                shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)
            };
        }

        private void Frames(int count)
        {
            for (int i = 0; i < count; i++) Frame();
        }

        /// <summary>
        /// Keeps pace with the real clock, so downloads have the time they would have in game.
        /// </summary>
        private void Wait(double seconds)
        {
            Stopwatch clock = Stopwatch.StartNew();
            // For example, 1 s gives 50 frames, and after frame 10 the run should be at 200 ms. A
            // slow frame is never made up by skipping frames, so the wait only runs long. A span
            // under half a frame gives no frames at all.
            int count = (int)Math.Round(seconds / FrameSeconds);
            for (int i = 0; i < count; i++)
            {
                Frame();
                int ahead = (int)((i + 1) * FrameSeconds * 1000f - clock.ElapsedMilliseconds);
                if (ahead > 0) Thread.Sleep(ahead);
            }
        }

        // --- the player's commands ---

        private bool Command(string raw)
        {
            // The verb is the first word and rest is everything after it, trimmed. Numbers are
            // parsed in the invariant culture, so "0.5" works whatever the locale, but text that
            // is not a number throws.
            string line = StripComment(raw).Trim();
            if (line.Length == 0) return true;
            int space = line.IndexOf(' ');
            string verb = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            string[] words = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (verb)
            {
                case "frames": Frames(int.Parse(rest, CultureInfo.InvariantCulture)); break;
                case "wait": Wait(Number(rest)); break;
                case "toolbar": Toolbar(); break;
                case "click": Click(rest, 1); break;
                case "dclick": Click(rest, 2); break;
                // The last word is the number of seconds and everything before it is the query, so
                // a query may contain spaces.
                case "hold": Hold(LeadOf(rest), Number(words[words.Length - 1])); break;
                case "slide": Slide(LeadOf(rest), words[words.Length - 1]); break;
                case "type": TypeInto(rest); break;
                case "hover": Hover(rest); break;
                case "unfocus":
                    // Clears both the keyboard focus and the named focus, then lets a frame draw
                    // the result.
                    GUIUtility.keyboardControl = 0;
                    GuiDriver.FocusName = "";
                    Frame();
                    break;
                case "key": Key(rest); break;
                case "mouse":
                    // Sets an explicit mouse position and drops any hover, so the hovered control
                    // comes from this position alone.
                    Input.mousePosition = new Vector3((float)Number(words[0]), (float)Number(words[1]), 0f);
                    _hover = null;
                    Frame();
                    break;
                // Changes only the button state; no event is aimed at a control.
                case "down": Input.MouseHeld = true; Frame(); break;
                case "up": Input.MouseHeld = false; Frame(); break;
                case "vessel":
                    // Expects lat lon alt heading speed, optionally followed by "landed", and
                    // re-centres the world on the vessel.
                    Place(Number(words[0]), Number(words[1]), Number(words[2]), Number(words[3]), Number(words[4]),
                        words.Length > 5 && words[5] == "landed");
                    break;
                case "terrain": _body.TerrainHeight = Number(rest); break;
                case "print": Print(); break;
                case "quit": return false;
                // An unknown verb also skips the extra frame that other commands get.
                default: Console.WriteLine("[host] unknown command: " + verb); return true;
            }
            // After an input, one more frame lets the world catch up, as it would before the
            // player looks again.
            if (verb != "frames" && verb != "wait" && verb != "print" && verb != "vessel" && verb != "terrain") Frame();
            return true;
        }

        /// <summary>
        /// '#' starts a comment at the line's start or after a blank, unless a digit follows it,
        /// as in a control's number "#12".
        /// </summary>
        private static string StripComment(string line)
        {
            // For example, "click OK # note" becomes "click OK ", while "click #12" is kept whole.
            // In "a#b" the # is kept because no blank comes before it.
            for (int i = 0; i < line.Length; i++)
            {
                if (line[i] != '#' || (i > 0 && line[i - 1] != ' ')) continue;
                if (i + 1 < line.Length && char.IsDigit(line[i + 1])) continue;
                return line.Substring(0, i);
            }
            return line;
        }

        private static double Number(string text) { return double.Parse(text, CultureInfo.InvariantCulture); }

        /// <summary>
        /// "OK 2" gives "OK". With no space in rest, LastIndexOf returns -1 and Substring throws.
        /// </summary>
        private static string LeadOf(string rest) { return rest.Substring(0, rest.LastIndexOf(' ')).Trim(); }

        private void Toolbar()
        {
            // Only the first registered button is ever toggled.
            if (ApplicationLauncher.Instance.Buttons.Count == 0) Console.WriteLine("[host] no toolbar button");
            else ApplicationLauncher.Instance.Buttons[0].Toggle();
            Frame();
        }

        private void Click(string query, int clicks)
        {
            // Modifier may strip "shift+" from the query and hold Shift for the whole action; it
            // is released at the end.
            bool shift = Modifier(ref query);
            GuiControl control = Aim(query);
            // A repeat control is held for 0 s, which Hold turns into one frame with the button
            // down.
            if (control != null && control.Kind == "repeat") Hold(query, 0d);
            else if (control != null)
            {
                // A text field is clicked with MouseDown, which focuses it; every other control
                // gets MouseUp.
                EventType type = control.Kind == "textfield" ? EventType.MouseDown : EventType.MouseUp;
                _pending = new Pending { Query = query, Type = type };
                Frame();
                if (clicks == 2)
                {
                    // The second half of the click goes to the control the first half reached,
                    // with clickCount 2.
                    _pending = new Pending { Index = _lastTarget, Type = type, Clicks = 2 };
                    Frame();
                }
            }
            if (shift) Input.Held.Remove(KeyCode.LeftShift);
        }

        /// <summary>
        /// Holds the left button on a control for the given seconds, then lets go.
        /// </summary>
        private void Hold(string query, double seconds)
        {
            bool shift = Modifier(ref query);
            if (Aim(query) != null)
            {
                Input.MouseHeld = true;
                _held = query;
                // For example, 0.5 s gives 25 held frames, and there is always at least one.
                Frames(Math.Max(1, (int)Math.Round(seconds / FrameSeconds)));
                _held = null;
                Input.MouseHeld = false;
                // A release frame follows, so the control sees the button come up.
                Frame();
            }
            if (shift) Input.Held.Remove(KeyCode.LeftShift);
        }

        private void Slide(string query, string value)
        {
            if (Aim(query) == null) return;
            // The value is passed as the event's text, unparsed.
            _pending = new Pending { Query = query, Type = EventType.MouseDrag, Text = value };
            Frame();
        }

        /// <summary>
        /// "type T TEXT": a click that focuses the field, then TEXT typed over its content. T is
        /// one word, or several in double quotes.
        /// </summary>
        private void TypeInto(string rest)
        {
            string query;
            string text;
            // For example, type "Runway name" KSC 09 gives the query Runway name and the text KSC
            // 09. If the closing quote is missing, the input is split at the first space instead,
            // and the quote stays in the query.
            if (rest.StartsWith("\"", StringComparison.Ordinal) && rest.IndexOf('"', 1) > 0)
            {
                int close = rest.IndexOf('"', 1);
                query = rest.Substring(1, close - 1);
                text = rest.Substring(close + 1).Trim();
            }
            else
            {
                int space = rest.IndexOf(' ');
                query = space < 0 ? rest : rest.Substring(0, space);
                text = space < 0 ? "" : rest.Substring(space + 1).Trim();
            }
            if (Aim(query) == null) return;
            // The MouseDown frame focuses the field, and the next frame's KeyDown carries the
            // whole text at once.
            _pending = new Pending { Query = query, Type = EventType.MouseDown };
            Frame();
            _pending = new Pending { Query = query, Type = EventType.KeyDown, Text = text };
            Frame();
        }

        private void Hover(string query)
        {
            if (Aim(query) == null) return;
            // The hover persists across frames until a "mouse" command clears it.
            _hover = query;
            Frame();
        }

        /// <summary>
        /// "key NAME" with modifiers in "ctrl+z" style.
        /// </summary>
        private void Key(string name)
        {
            // For example, "ctrl+shift+z" gives the modifiers LeftControl and LeftShift and the
            // key Z, read by TryParse ignoring case. A single digit maps to Alpha0 plus that
            // digit, so "1" becomes Alpha1. An unknown word is reported but still sent.
            List<KeyCode> modifiers = new List<KeyCode>();
            KeyCode key = KeyCode.None;
            string[] parts = name.Split('+');
            for (int i = 0; i < parts.Length; i++)
            {
                string word = parts[i].Trim().ToLowerInvariant();
                KeyCode code = word == "ctrl" ? KeyCode.LeftControl : word == "shift" ? KeyCode.LeftShift
                    : word == "alt" ? KeyCode.LeftAlt : KeyCode.None;
                if (word.Length == 1 && char.IsDigit(word[0])) code = KeyCode.Alpha0 + (word[0] - '0');
                else if (code == KeyCode.None && !Enum.TryParse(word, true, out code)) Console.WriteLine("[host] unknown key: " + parts[i]);
                if (i < parts.Length - 1) modifiers.Add(code);
                else key = code;
            }
            // The modifiers are held for this one frame only, and the key stays pressed until that
            // frame's end.
            Input.Held.UnionWith(modifiers);
            Input.Pressed.Add(key);
            _pending = new Pending { Index = -1, Type = EventType.KeyDown, Key = key };
            Frame();
            Input.Held.ExceptWith(modifiers);
        }

        /// <summary>
        /// "shift+T" holds Shift for the action when no control is named so.
        /// </summary>
        private bool Modifier(ref string query)
        {
            // "shift+" counts as a modifier only when no control in the last repaint answers to
            // the whole query, so a button labelled "shift+A" wins. The 6 in Substring(6) is the
            // length of "shift+".
            if (!query.StartsWith("shift+", StringComparison.OrdinalIgnoreCase) || Resolve(_lastRepaint, query) >= 0)
                return false;
            query = query.Substring(6);
            Input.Held.Add(KeyCode.LeftShift);
            return true;
        }

        /// <summary>
        /// Finds the control on screen and puts the mouse on its window, as the player's hand
        /// would.
        /// </summary>
        private GuiControl Aim(string query)
        {
            int index = Resolve(_lastRepaint, query);
            if (index < 0)
            {
                Console.WriteLine("[host] no control to use: " + query);
                return null;
            }
            GuiControl control = _lastRepaint[index];
            // The mouse moves to the centre of the window whose title matches, with y flipped to
            // start at the bottom. For example, a rect of (100, 50, 200×100) on a 768-high screen
            // gives (200, 668). If no window matches, the mouse stays where it was; if several do,
            // the last one wins.
            foreach (GuiWindow window in _windows)
            {
                if (window.Title != control.Window) continue;
                Input.mousePosition = new Vector3(window.Rect.x + window.Rect.width * 0.5f,
                    Screen.height - (window.Rect.y + window.Rect.height * 0.5f), 0f);
            }
            return control;
        }

        /// <summary>
        /// "#N" is the control numbered N in the last print. Otherwise the first enabled control
        /// whose text, tooltip, name or label just before it is the query, then the first that
        /// contains it.
        /// </summary>
        private int Resolve(List<GuiControl> controls, string query)
        {
            int number;
            if (query.StartsWith("#", StringComparison.Ordinal) &&
                int.TryParse(query.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out number))
            {
                // Counts how many identical controls come before #N in the printed list, then
                // takes that same occurrence in the current list. For example, two equal OK
                // buttons printed as #3 and #7 make "#7" find the second OK, even if other
                // controls have moved. NumberStyles.None rejects signs, so "#-1" falls through to
                // text matching.
                List<GuiControl> shown = _printed ?? _lastRepaint;
                if (number < 1 || number > shown.Count) return -1;
                GuiControl wanted = shown[number - 1];
                int occurrence = 0;
                for (int i = 0; i < number - 1; i++) if (Same(shown[i], wanted)) occurrence++;
                for (int i = 0; i < controls.Count; i++)
                    if (Same(controls[i], wanted) && occurrence-- == 0) return i;
                return -1;
            }
            // Every exact rule is tried before any substring rule. Within each pass the rules run
            // in order: text, tooltip, name, then the label just before the control. The list
            // position decides only between controls matched by the same rule. Labels and disabled
            // controls never match themselves, although a label still supplies rule 3. Exact
            // matching trims the value; substring matching does not.
            foreach (bool exact in new[] { true, false })
            {
                for (int rule = 0; rule < 4; rule++)
                {
                    for (int i = 0; i < controls.Count; i++)
                    {
                        GuiControl control = controls[i];
                        if (control.Kind == "label" || !control.Enabled) continue;
                        string value = rule == 0 ? control.Text : rule == 1 ? control.Tooltip : rule == 2 ? control.Name
                            : i > 0 && controls[i - 1].Kind == "label" ? controls[i - 1].Text : "";
                        if (value.Length > 0 && (exact ? value.Trim() == query : value.Contains(query))) return i;
                    }
                }
            }
            return -1;
        }

        private static bool Same(GuiControl a, GuiControl b)
        {
            // The value and the enabled state are left out, so a field whose content changes still
            // matches its printed entry.
            return a.Window == b.Window && a.Kind == b.Kind && a.Text == b.Text && a.Tooltip == b.Tooltip && a.Name == b.Name;
        }

        // --- what the player sees ---

        private void Print()
        {
            // Fixes the numbering that "#N" queries use until the next print.
            _printed = _lastRepaint;
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "-- print at frame {0}, {1:0.00} s", Time.frameCount, Time.unscaledTime));
            string window = null;
            for (int i = 0; i < _printed.Count; i++)
            {
                GuiControl control = _printed[i];
                // A header is printed whenever the window changes, so a window whose controls are
                // not contiguous gets its header again. Controls whose window has no recorded rect
                // print under "labels".
                if (control.Window != window)
                {
                    window = control.Window;
                    GuiWindow shown = _windows.Find(w => w.Title == window);
                    Console.WriteLine(shown == null ? "labels" : string.Format(CultureInfo.InvariantCulture,
                        "window \"{0}\" at ({1:0}, {2:0}) {3:0}x{4:0}", shown.Title, shown.Rect.x, shown.Rect.y,
                        shown.Rect.width, shown.Rect.height));
                }
                string line = "  #" + (i + 1) + " " + control.Kind;
                if (control.Name.Length > 0) line += " [" + control.Name + "]";
                if (control.Text.Length > 0) line += " \"" + control.Text.Replace("\n", " | ") + "\"";
                if (control.Tooltip.Length > 0) line += " tip \"" + control.Tooltip + "\"";
                // A text field's value is always shown quoted, even when empty; other values are
                // shown only when non-empty.
                if (control.Kind == "textfield") line += " = \"" + control.Value + "\"";
                else if (control.Value.Length > 0) line += " = " + control.Value;
                if (!control.Enabled) line += " (disabled)";
                Console.WriteLine(line);
            }
            // Lists each active object that has a MeshRenderer, projected through the camera. Its
            // colour comes from the property block's _Color, otherwise from the shared material,
            // otherwise white.
            foreach (GameObject item in GameObject.Scene)
            {
                MeshRenderer renderer = item.GetComponent<MeshRenderer>();
                if (renderer == null || !item.activeInHierarchy) continue;
                Vector3 screen = _camera.WorldToScreenPoint(item.transform.position);
                Color colour;
                if (renderer.PropertyBlock == null || !renderer.PropertyBlock.TryGetColor("_Color", out colour))
                    colour = renderer.sharedMaterial != null ? renderer.sharedMaterial.color : Color.white;
                Vector3 scale = item.transform.localScale;
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
                    "object {0} at ({1:0.0}, {2:0.0}) depth {3:0.0} scale ({4:0.##}, {5:0.##}, {6:0.##}) colour {7}",
                    item.name, screen.x, screen.y, screen.z, scale.x, scale.y, scale.z, colour));
            }
            List<ApplicationLauncherButton> buttons = ApplicationLauncher.Instance.Buttons;
            Console.WriteLine(buttons.Count == 0 ? "toolbar: no button" : "toolbar button: " + (buttons[0].IsOn ? "on" : "off"));
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "time scale {0}, locks: {1}", Time.timeScale,
                InputLockManager.Locks.Count == 0 ? "none" : string.Join(", ", InputLockManager.Locks.Keys)));
        }
    }
}
