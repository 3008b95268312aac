/*
 * Builds and drives one gate in the scene: a flat rectangular frame mesh on its own child object.
 * Callers set its size, pose, color and visibility through setters that skip work when nothing
 * changed. The constructor resolves the shared material once per process through EnsureAssets and
 * builds a unit-sized frame. It then picks a coloring path: a property block on the shared
 * material when _hasColor is set, otherwise a private copy of the material. Destroy frees the
 * object, its mesh and any copied material.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Glissade3D
{
    public sealed class GateVisual
    {
        private readonly GameObject _gameObject;
        private readonly MeshRenderer _renderer;
        private readonly Mesh _mesh;
        private readonly MaterialPropertyBlock _block;

        private static Material _material;
        private static bool _resolved;
        private static bool _hasColor;
        private Material _instanceMaterial;
        /// <summary>
        /// These start values are ones no ordinary call should match, so the first SetColor and
        /// SetSize always apply; NaN never compares approximately equal to anything.
        /// </summary>
        private Color _lastColor = new Color(-1f, -1f, -1f, -1f);
        private float _lastWidth = float.NaN;
        private float _lastHeight = float.NaN;

        public GateVisual(Transform parent)
        {
            EnsureAssets();
            _gameObject = new GameObject("Glissade3DGate");
            _gameObject.transform.SetParent(parent, false);

            // The frame is built at unit size and SetSize stretches it through localScale, so the
            // 0.06 bar scales too: a 40 by 20 gate gets side bars 2.4 wide and top and bottom bars
            // 1.2 tall.
            _mesh = BuildFrameMesh(1f, 1f, 0.06f);
            _gameObject.AddComponent<MeshFilter>().sharedMesh = _mesh;
            _renderer = _gameObject.AddComponent<MeshRenderer>();
            _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _renderer.receiveShadows = false;
            _renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            _renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

            // Without a material the gate stays inactive and has neither a block nor a copied
            // material, so SetColor later does nothing.
            if (_material == null)
            {
                _gameObject.SetActive(false);
                return;
            }

            if (_hasColor)
            {
                // One shared material with a per-renderer property block keeps allocations low.
                _block = new MaterialPropertyBlock();
                _renderer.sharedMaterial = _material;
            }
            else
            {
                // Each gate gets its own copy so setting its color does not change other gates;
                // Destroy releases it.
                _instanceMaterial = new Material(_material);
                _renderer.sharedMaterial = _instanceMaterial;
            }
        }

        public void SetSize(float width, float height)
        {
            if (Mathf.Approximately(width, _lastWidth) && Mathf.Approximately(height, _lastHeight)) return;
            _lastWidth = width;
            _lastHeight = height;
            _gameObject.transform.localScale = new Vector3(width, height, 1f);
        }

        public void SetTransform(Vector3 position, Quaternion rotation)
        {
            _gameObject.transform.SetPositionAndRotation(position, rotation);
        }

        public void SetColor(Color color)
        {
            if (color == _lastColor) return;
            _lastColor = color;
            if (_instanceMaterial != null)
            {
                _instanceMaterial.color = color;
                return;
            }

            // Reached only when no material was resolved.
            if (_block == null) return;
            _block.SetColor("_Color", color);
            _renderer.SetPropertyBlock(_block);
        }

        public void SetActive(bool active)
        {
            if (_gameObject.activeSelf != active) _gameObject.SetActive(active);
        }

        public void Destroy()
        {
            // The shared material is static and left alive; only objects this instance created are
            // destroyed.
            Object.Destroy(_gameObject);
            if (_mesh != null) Object.Destroy(_mesh);
            if (_instanceMaterial != null) Object.Destroy(_instanceMaterial);
        }

        private static void EnsureAssets()
        {
            // Runs once per process, so later gates reuse the first result, including a null
            // material, and the error is logged only once.
            if (_resolved) return;
            _resolved = true;

            _material = Materials.Shared;
            _hasColor = Materials.HasColor;

            if (_material == null)
            {
                Debug.LogError("[Glissade3D] gate has no material");
            }
        }

        private static Mesh BuildFrameMesh(float width, float height, float thickness)
        {
            var vertices = new List<Vector3>(16);
            var triangles = new List<int>(24);

            float halfW = width * 0.5f;
            float halfH = height * 0.5f;
            // Bar thickness is capped at a quarter of the smaller side so opposite bars cannot
            // meet; at unit size the cap is 0.25, so t stays 0.06.
            float t = Mathf.Min(thickness, Mathf.Min(halfW, halfH) * 0.5f);

            // Top and bottom bars span the full width and the side bars span the full height, so
            // the corner squares are covered twice.
            AddQuad(vertices, triangles, -halfW, halfH - t, halfW, halfH);
            AddQuad(vertices, triangles, -halfW, -halfH, halfW, -halfH + t);
            AddQuad(vertices, triangles, -halfW, -halfH, -halfW + t, halfH);
            AddQuad(vertices, triangles, halfW - t, -halfH, halfW, halfH);

            var mesh = new Mesh();
            mesh.name = "Glissade3DGateMesh";
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        private static void AddQuad(List<Vector3> vertices, List<int> triangles, float x0, float y0, float x1, float y1)
        {
            int start = vertices.Count;
            vertices.Add(new Vector3(x0, y0, 0f));
            vertices.Add(new Vector3(x1, y0, 0f));
            vertices.Add(new Vector3(x1, y1, 0f));
            vertices.Add(new Vector3(x0, y1, 0f));
            triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2);
            triangles.Add(start); triangles.Add(start + 2); triangles.Add(start + 3);
            // The second pair repeats both triangles with reversed winding, so the quad shows from
            // both sides when the shader culls back faces.
            triangles.Add(start + 2); triangles.Add(start + 1); triangles.Add(start);
            triangles.Add(start + 3); triangles.Add(start + 2); triangles.Add(start);
        }
    }
}
