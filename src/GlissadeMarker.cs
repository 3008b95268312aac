using System;
using UnityEngine;

// Three-dimensional point marker: a cone on top of a vertical reference bar, the
// cone's apex being the point itself, a plumb line to the ground, and a ground
// cross. It is deliberately NOT a sphere, so the tip carries direction.
//
// Every part is scaled from one saturated on-screen span, so the model keeps a
// steady visual reading on the way down: kilometres away it is a large cone with
// a long bar, and close to the target it is a small cone with a short bar.
//
// The parts use an unlit shader so they render regardless of scene lighting; a
// separate translucent material is available for parts created as translucent.
//
// Geometry is generated procedurally, so no asset bundle is needed and the axis
// placement is verifiable in code: every primitive spans its local Y from -0.5
// to 0.5, and the instance supplies the orientation.

namespace Glissade3D
{
    /// <summary>
    /// Debug logging switch shared by the marker code; it is off by default, so Line writes nothing
    /// until Enabled is set.
    /// </summary>
    public static class Dbg
    {
        public static bool Enabled = false;

        public static void Line(string message)
        {
            // Callers build the message before this check, so only the Debug.Log call is skipped
            // while logging is disabled.
            if (!Enabled) return;
            UnityEngine.Debug.Log("[Glissade3D][DBG] " + message);
        }
    }

    public sealed class MarkerVisual
    {
        private readonly Part _cone;
        private readonly Part _stem;
        private readonly Part _plumb;
        private readonly Part _ground;

        private bool _highlight;
        private bool _visible;
        private readonly string _tag;
        /// <summary>
        /// The impossible negative components make the first SetColor always differ from the stored
        /// value, so its tint is applied rather than skipped as unchanged.
        /// </summary>
        private Color _color = new Color(-1f, -1f, -1f, -1f);

        public MarkerVisual(Transform parent, string tag)
        {
            _tag = tag;

            // Beacon of the glissade point: a cone whose apex is the exact point, a
            // pole above it, a plumb line to the ground and a ground cross for exact
            // placement.
            _cone    = Create(parent, "GlissadePointArrow",  BuildCone(0.5f, 12),        false, 1.00f);
            _stem    = Create(parent, "GlissadePointStem",   BuildCylinder(0.5f, 8),     false, 1.00f);
            _plumb   = Create(parent, "GlissadePlumbLine",   BuildCylinder(0.5f, 6),     false, 0.80f);
            _ground  = Create(parent, "GlissadeGroundMark",  BuildGroundMark(),          false, 1.00f);

            // Must run after all four parts exist, since it tints every one of them; the parts
            // then start hidden until a caller shows them.
            SetColor(new Color(1.00f, 0.85f, 0.15f, 1.0f));
            SetVisible(false);
        }

        public void SetVisible(bool visible)
        {
            // A destroyed GameObject compares equal to null in Unity, so calls after Destroy do
            // nothing.
            if (_cone.Root == null) return;
            // The stored flag only gates logging; SetActive still runs on every call, and
            // Part.SetActive skips parts already in that state.
            if (_visible != visible)
            {
                _visible = visible;
                Dbg.Line($"marker {_tag} visible={visible}");
            }
            _cone.SetActive(visible);
            _stem.SetActive(visible);
            _plumb.SetActive(visible);
            _ground.SetActive(visible);
        }

        public void SetHighlight(bool highlight)
        {
            // Re-tints only on a change; every part is recomputed because the highlight blend
            // applies to all of them.
            if (highlight == _highlight) return;
            _highlight = highlight;
            Apply(_cone);
            Apply(_stem);
            Apply(_plumb);
            Apply(_ground);
        }

        public void SetColor(Color color)
        {
            if (color == _color) return;
            _color = color;
            Apply(_cone);
            Apply(_stem);
            Apply(_plumb);
            Apply(_ground);
        }

        // Render-space pose: the marker is expressed relative to the vessel's real
        // double position. Scale comes from one saturated span computed once per
        // update, so every child of the marker agrees on the size of the target.
        public void Update(Vector3 renderOrigin, Vector3d vesselWorld, Vector3d point,
                           Vector3d up, Vector3d groundPoint, double distance,
                           double fovDeg, double screenHeight)
        {
            if (_cone.Root == null) return;

            // With NaN here every pose and scale would be NaN, so the frame is skipped and the
            // parts keep their last pose.
            if (double.IsNaN(distance) || double.IsInfinity(distance) ||
                double.IsNaN(point.x) || double.IsNaN(point.y) || double.IsNaN(point.z))
            {
                Dbg.Line($"marker {_tag} skipped: bad geometry distance={distance} point={point}");
                return;
            }

            // Example: at 100 m with a 60° field of view and 1080 px, the span is about 23.5,
            // giving cone radius 1.65, cone height 3.76, bar height 8.23 and cross radius 10.6.
            float span = (float)MarkerScale.Span(distance, fovDeg, screenHeight);

            // Cone size from the span.
            float radius     = span * 0.07f;
            // The floors take over for small spans: cone height below span 12.5, bar height below
            // 17.1 and cross radius below 13.3. The radius has no floor, so at the minimum span of
            // 0.6 the cone is 2 high but only 0.084 wide.
            float coneHeight = Mathf.Max(span * 0.16f, 2f);
            // The meshes have radius 0.5, so the X/Z scale is the full diameter, here twice the
            // cone radius.
            float width      = radius * 2f;

            // Points: the cone is the visible point and the bar holds it up.
            float barRadius   = Mathf.Max(span * 0.012f, 0.04f);
            float barHeight   = Mathf.Max(span * 0.35f, 6f);
            float lineRadius  = Mathf.Max(span * 0.008f, 0.04f);
            // The ground mesh reaches ±1 in X and Z, so this is the arm length from the centre;
            // the mesh is flat, so its Y scale has no effect.
            float crossRadius = Mathf.Max(6f, span * 0.45f);

            // Orientation: a stable yaw about the vertical, so parts that carry more
            // than one axis (the ground cross) keep a fixed reference.
            Vector3 upU = ToVector3(up).normalized;
            // stableRot maps local Y onto up, so the flat ground mesh lies perpendicular to up and
            // the cone apex (local -Y) points down.
            Quaternion stableRot = StableRotation(upU);

            // Cone.
            Vector3d coneBase = point + up * (coneHeight * 0.5);
            // The cone mesh spans ±0.5 in Y with its apex at -0.5, so centring it half a height
            // above point puts the apex exactly on point.
            _cone.SetPose(Render(renderOrigin, vesselWorld, coneBase), stableRot,
                          new Vector3(width, coneHeight, width));

            // Bar: the reference above the cone, rising from its rim, so the cone
            // visibly tops a pole and its apex reads as the floating point.
            Vector3d barBase = point + up * (coneHeight + barHeight * 0.5);
            // The centre sits at rim height plus half the bar, so the bar's lower end meets the
            // cone rim.
            _stem.SetPose(Render(renderOrigin, vesselWorld, barBase), stableRot,
                          new Vector3(barRadius * 2f, barHeight, barRadius * 2f));

            // Plumb line: tip to ground, keeping the ground point fixed.
            Vector3d plumb = groundPoint - point;
            // The 0.5 floor keeps the line visible when point is on or near the ground. The
            // midpoint still uses the true offset, so a zero-length plumb is drawn 0.5 long,
            // centred on point.
            double plumbLength = Math.Max(plumb.magnitude, 0.5);
            // Below 1e-6 the offset has no usable direction, so straight down along -up is used
            // instead.
            Vector3 plumbDir = plumb.magnitude < 1e-6 ? -upU : ToVector3(plumb).normalized;
            // The cylinder runs along local Y, so turning Y onto the offset and scaling Y by the
            // length makes it span from point to ground.
            Quaternion plumbRot = Quaternion.FromToRotation(Vector3.up, plumbDir);
            Vector3d plumbMid = point + plumb * 0.5;
            _plumb.SetPose(Render(renderOrigin, vesselWorld, plumbMid), plumbRot,
                           new Vector3(lineRadius * 2f, (float)plumbLength, lineRadius * 2f));

            // Ground cross.
            _ground.SetPose(Render(renderOrigin, vesselWorld, groundPoint + up * 0.6),
                            stableRot, Vector3.one * crossRadius);
        }

        /// <summary>
        /// Releases the GameObject plus each part's own mesh and material copy; the templates held
        /// by Materials are not touched.
        /// </summary>
        public void Destroy()
        {
            _cone.Destroy();
            _stem.Destroy();
            _plumb.Destroy();
            _ground.Destroy();
        }

        private static Vector3 Render(Vector3 renderOrigin, Vector3d vesselWorld, Vector3d world)
            => WorldPicker.ToRender(renderOrigin, vesselWorld, world);

        /// <summary>
        /// Locks yaw to world forward projected onto the plane normal to up. The 1e-3
        /// squared-length cut corresponds to up lying within about 1.8° of forward, where world
        /// right is used instead.
        /// </summary>
        private static Quaternion StableRotation(Vector3 up)
        {
            Vector3 reference = Vector3.ProjectOnPlane(Vector3.forward, up);
            if (reference.sqrMagnitude < 1e-3f)
                reference = Vector3.ProjectOnPlane(Vector3.right, up);
            if (reference.sqrMagnitude < 1e-3f)
                reference = Vector3.up;
            return Quaternion.LookRotation(reference.normalized, up);
        }

        private static Vector3 ToVector3(Vec value)
            => new Vector3((float)value.X, (float)value.Y, (float)value.Z);

        private static Vector3 ToVector3(Vector3d value)
            => new Vector3((float)value.x, (float)value.y, (float)value.z);

        /// <summary>
        /// Example: the base colour (1, 0.85, 0.15) becomes (1, 0.8875, 0.3625) when highlighted.
        /// Alpha is the colour alpha times the part's Alpha, e.g. 0.8 for the plumb line.
        /// </summary>
        private void Apply(Part part)
        {
            // Parts with no material, or whose shader lacks _Color, are left untinted.
            if (part.Material == null) return;
            if (!part.Material.HasProperty("_Color")) return;

            Color tint = _color;
            if (_highlight) tint = Color.Lerp(tint, Color.white, 0.25f);
            float visualAlpha = tint.a * part.Alpha;
            // Highlighted translucent parts never drop below 0.85 alpha.
            if (_highlight && part.Translucent)
                visualAlpha = Mathf.Max(visualAlpha, 0.85f);

            part.Material.color = new Color(tint.r, tint.g, tint.b, visualAlpha);
        }

        /// <summary>
        /// Each part owns a fresh Mesh and its own Material copy, so a part's tint never reaches
        /// the shared template; Part.Destroy releases both.
        /// </summary>
        private static Part Create(Transform parent, string name, Mesh mesh, bool translucent, float alpha)
        {
            Part part = new Part();
            part.Mesh = mesh;
            part.Alpha = alpha;
            part.Translucent = translucent;
            part.Root = new GameObject(name);
            part.Root.transform.SetParent(parent, false);
            part.Root.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.Renderer = part.Root.AddComponent<MeshRenderer>();
            Materials.Configure(part.Renderer);
            // Falls back to the opaque shared material when no translucent one exists; with
            // neither available, the part's GameObject is deactivated.
            part.Material = Materials.CreateInstance(translucent ? Materials.Translucent : Materials.Shared);
            if (part.Material == null)
                part.Material = Materials.CreateInstance(Materials.Shared);
            if (part.Material != null)
            {
                part.Renderer.sharedMaterial = part.Material;
            }
            else
            {
                part.Root.SetActive(false);
                Dbg.Line("marker part " + name + " has no material");
            }
            return part;
        }

        // A cone with its apex on -Y (y=-0.5) and its open rim on +Y (y=0.5),
        // fanned around the Y axis.
        private static Mesh BuildCone(float radius, int segments)
        {
            // Each segment adds its own three vertices rather than sharing the apex: 12 segments
            // give 36 vertices and, with both windings, 24 triangles. The rim has no cap.
            var vertices = new System.Collections.Generic.List<Vector3>();
            var triangles = new System.Collections.Generic.List<int>();

            Vector3 bottomCenter = new Vector3(0f, -0.5f, 0f);
            float top = 0.5f;

            for (int segment = 0; segment < segments; segment++)
            {
                float a0 = (segment) * Mathf.PI * 2f / segments;
                float a1 = (segment + 1) * Mathf.PI * 2f / segments;

                int first = vertices.Count;

                vertices.Add(bottomCenter);
                vertices.Add(new Vector3(Mathf.Cos(a0) * radius, top, Mathf.Sin(a0) * radius));
                vertices.Add(new Vector3(Mathf.Cos(a1) * radius, top, Mathf.Sin(a1) * radius));

                AddTriangle(triangles, first + 0, first + 1, first + 2);
            }

            return Finalize("GlissadePointConeMesh", vertices, triangles);
        }

        // An open cylinder with its axis on +Y, running from y=-0.5 to y=0.5.
        private static Mesh BuildCylinder(float radius, int segments)
        {
            // Four vertices per segment with both ends open: 8 segments give 32 vertices and 32
            // triangles.
            var vertices = new System.Collections.Generic.List<Vector3>();
            var triangles = new System.Collections.Generic.List<int>();

            for (int segment = 0; segment < segments; segment++)
            {
                float a0 = (segment) * Mathf.PI * 2f / segments;
                float a1 = (segment + 1) * Mathf.PI * 2f / segments;

                float x0 = Mathf.Cos(a0) * radius;
                float z0 = Mathf.Sin(a0) * radius;
                float x1 = Mathf.Cos(a1) * radius;
                float z1 = Mathf.Sin(a1) * radius;

                int first = vertices.Count;

                vertices.Add(new Vector3(x0, -0.5f, z0));
                vertices.Add(new Vector3(x1, -0.5f, z1));
                vertices.Add(new Vector3(x1,  0.5f, z1));
                vertices.Add(new Vector3(x0,  0.5f, z0));

                AddQuad(triangles, first);
            }

            return Finalize("GlissadePointCylinderMesh", vertices, triangles);
        }

        // A flat four-way cross lying on the ground, two units across, with a ring
        // near its centre. Drawn around the Y axis so a stable yaw is enough to
        // place it.
        private static Mesh BuildGroundMark()
        {
            var vertices = new System.Collections.Generic.List<Vector3>();
            var triangles = new System.Collections.Generic.List<int>();

            // A ring on the ground under the point.
            const int ringSegments = 36;
            // The ring is a thin band from 0.49 to 0.55 of the arm length, built from 36 quads in
            // the Y=0 plane.
            for (int segment = 0; segment < ringSegments; segment++)
            {
                float a0 = segment * Mathf.PI * 2f / ringSegments;
                float a1 = (segment + 1) * Mathf.PI * 2f / ringSegments;
                int first = vertices.Count;
                vertices.Add(new Vector3(Mathf.Cos(a0) * 0.49f, 0f, Mathf.Sin(a0) * 0.49f));
                vertices.Add(new Vector3(Mathf.Cos(a0) * 0.55f, 0f, Mathf.Sin(a0) * 0.55f));
                vertices.Add(new Vector3(Mathf.Cos(a1) * 0.55f, 0f, Mathf.Sin(a1) * 0.55f));
                vertices.Add(new Vector3(Mathf.Cos(a1) * 0.49f, 0f, Mathf.Sin(a1) * 0.49f));
                AddQuad(triangles, first);
            }

            // The arms run from -1 to 1 and are 0.06 wide; the heads at the ends of each arm are
            // added separately.
            float barHalf = 0.03f;
            AddBar(vertices, triangles, -1f, -barHalf, 1f, barHalf);
            AddBar(vertices, triangles, -barHalf, -1f, barHalf, 1f);

            // Each head is a triangle from 0.74 out to its tip at 1, 0.3 wide at its base,
            // overlapping the end of its arm.
            const float headStart = 0.74f;
            const float headHalf = 0.15f;
            const float tip = 1f;
            AddHead(vertices, triangles, new Vector3(1f, 0f, 0f), headStart, headHalf, tip);
            AddHead(vertices, triangles, new Vector3(-1f, 0f, 0f), headStart, headHalf, tip);
            AddHead(vertices, triangles, new Vector3(0f, 0f, 1f), headStart, headHalf, tip);
            AddHead(vertices, triangles, new Vector3(0f, 0f, -1f), headStart, headHalf, tip);

            return Finalize("GlissadeGroundMarkMesh", vertices, triangles);
        }

        private static void AddHead(System.Collections.Generic.List<Vector3> vertices,
                                    System.Collections.Generic.List<int> triangles,
                                    Vector3 direction, float headStart, float headHalf, float tip)
        {
            // The direction turned 90° within the XZ plane, giving the head's width axis.
            Vector3 side = new Vector3(-direction.z, 0f, direction.x);
            int first = vertices.Count;
            vertices.Add(direction * headStart + side * headHalf);
            vertices.Add(direction * headStart - side * headHalf);
            vertices.Add(direction * tip);
            AddTriangle(triangles, first, first + 1, first + 2);
        }

        private static void AddBar(System.Collections.Generic.List<Vector3> vertices,
                                   System.Collections.Generic.List<int> triangles,
                                   float x0, float z0, float x1, float z1)
        {
            int first = vertices.Count;
            vertices.Add(new Vector3(x0, 0f, z0));
            vertices.Add(new Vector3(x1, 0f, z0));
            vertices.Add(new Vector3(x1, 0f, z1));
            vertices.Add(new Vector3(x0, 0f, z1));
            AddQuad(triangles, first);
        }

        private static void AddTriangle(System.Collections.Generic.List<int> triangles, int a, int b, int c)
        {
            // Emitted in both winding directions, so culling never hides a part.
            triangles.Add(a); triangles.Add(b); triangles.Add(c);
            triangles.Add(c); triangles.Add(b); triangles.Add(a);
        }

        /// <summary>
        /// Expects the four vertices in order around the quad, and splits it along the 0–2
        /// diagonal.
        /// </summary>
        private static void AddQuad(System.Collections.Generic.List<int> triangles, int index)
        {
            AddTriangle(triangles, index + 0, index + 1, index + 2);
            AddTriangle(triangles, index + 0, index + 2, index + 3);
        }

        private static Mesh Finalize(string name, System.Collections.Generic.List<Vector3> vertices,
                                     System.Collections.Generic.List<int> triangles)
        {
            // Every mesh here stays far below the 65,535-vertex limit of Unity's default 16-bit
            // index format; the ground mark, the largest, has 164.
            Mesh mesh = new Mesh();
            mesh.name = name;
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        private sealed class Part
        {
            public GameObject Root;
            public Mesh Mesh;
            public MeshRenderer Renderer;
            public Material Material;
            public float Alpha = 1f;
            public bool Translucent;

            public void SetPose(Vector3 position, Quaternion rotation, Vector3 scale)
            {
                Root.transform.SetPositionAndRotation(position, rotation);
                Root.transform.localScale = scale;
            }

            public void SetActive(bool active)
            {
                // Skips the call when the object is already in the requested state.
                if (Root.activeSelf != active) Root.SetActive(active);
            }

            public void Destroy()
            {
                if (Root != null) UnityEngine.Object.Destroy(Root);
                if (Mesh != null) UnityEngine.Object.Destroy(Mesh);
                if (Material != null) UnityEngine.Object.Destroy(Material);
            }
        }
    }

    /// <summary>
    /// Lazily built material templates; parts render with copies made by CreateInstance.
    /// </summary>
    public static class Materials
    {
        public static bool HasColor { get; private set; }
        public static string ShaderName { get; private set; } = "none";

        private static Material _shared;
        private static Material _translucent;
        private static bool _resolved;

        public static Material Shared { get { Ensure(); return _shared; } }

        public static Material Translucent { get { EnsureTranslucent(); return _translucent; } }

        public static Material CreateInstance() => CreateInstance(Shared);

        public static Material CreateInstance(Material shared)
        {
            if (shared == null) return null;
            return new Material(shared);
        }

        private static void Ensure()
        {
            if (_resolved) return;
            // Set before the search, so a failed lookup is never retried and its error is logged
            // once; Shared then stays null.
            _resolved = true;

            // The first shader found wins, in this order.
            string[] candidates = { "KSP/Unlit", "KSP/Alpha/Translucent", "Sprites/Default", "Particles/Additive", "UI/Default" };
            foreach (string candidate in candidates)
            {
                var shader = Shader.Find(candidate);
                if (shader == null) continue;
                Material material = new Material(shader);
                material.name = "Glissade3DUnlit";
                _shared = material;
                ShaderName = shader.name;
                break;
            }

            if (_shared == null)
            {
                UnityEngine.Debug.LogError("[Glissade3D] no usable shader found");
                return;
            }

            HasColor = _shared.HasProperty("_Color");
            if (HasColor)
            {
                // Copies start white until Apply tints them.
                _shared.SetColor("_Color", Color.white);
            }
            UnityEngine.Debug.Log($"[Glissade3D] shader={ShaderName} colorProperty={HasColor}");
        }

        private static void EnsureTranslucent()
        {
            // Only a found material is cached; when none is found, each access repeats the lookups
            // and logs the warning again.
            if (_translucent != null) return;
            Shader shader = Shader.Find("KSP/Alpha/Translucent");
            if (shader == null)
                shader = Shader.Find("Legacy Shaders/Transparent/Diffuse");
            if (shader == null)
                shader = Shader.Find("Sprites/Default");
            if (shader == null)
            {
                UnityEngine.Debug.LogWarning("[Glissade3D] no translucent shader found, marker stays opaque");
                return;
            }
            Material material = new Material(shader);
            material.name = "Glissade3DTranslucent";
            // 3000 is Unity's Transparent render queue, so these parts draw after opaque geometry.
            material.renderQueue = 3000;
            _translucent = material;
            if (_translucent.HasProperty("_Color"))
                _translucent.SetColor("_Color", new Color(1f, 1f, 1f, 0.55f));
        }

        public static void Configure(MeshRenderer renderer)
        {
            // These parts neither cast nor receive shadows and ignore light and reflection probes.
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        }
    }
}
