using System;
using UnityEngine;

namespace Glissade3D
{
    /// <summary>
    /// Conversions between world, render and screen space for the markers, the gates and the
    /// editor's pick and drag. World positions stay in double precision until the last step.
    /// </summary>
    public static class WorldPicker
    {
        public static Vector3 ToRender(Vector3 renderOrigin, Vector3d vesselWorld, Vector3d world)
        {
            Vector3d offset = world - vesselWorld;
            return renderOrigin + new Vector3((float)offset.x, (float)offset.y, (float)offset.z);
        }

        public static Vector3d GroundPoint(CelestialBody body, double lat, double lon)
        {
            return body.GetWorldSurfacePosition(lat, lon, body.TerrainAltitude(lat, lon, true));
        }

        /// <summary>
        /// Longitude comes back in [0, 360), as the routes keep it.
        /// </summary>
        public static void ToLatLonAlt(CelestialBody body, Vector3d world, out double lat, out double lon, out double alt)
        {
            lat = body.GetLatitude(world);
            lon = RouteMath.NormalizeLon(body.GetLongitude(world));
            alt = body.GetAltitude(world);
        }

        /// <summary>
        /// False when the mouse ray runs parallel to the plane or meets it behind the camera.
        /// </summary>
        public static bool TryGroundMove(CelestialBody body, Camera camera, Vector2 mouse, Vector3d planePoint, Vector3d planeNormal, out Vector3d hit)
        {
            Ray ray = camera.ScreenPointToRay(mouse);
            return TryPlane(ray, planePoint, planeNormal, out hit);
        }

        /// <summary>
        /// The point of the vertical line through center nearest the mouse ray, so only the
        /// altitude changes. False when the ray runs along that line.
        /// </summary>
        public static bool TryVerticalMove(CelestialBody body, Camera camera, Vector2 mouse, Vector3d center, out Vector3d hit)
        {
            hit = center;
            Ray ray = camera.ScreenPointToRay(mouse);
            Vector3d direction = ((Vector3d)ray.direction).normalized;
            Vector3d vertical = (center - body.position).normalized;
            Vector3d between = (Vector3d)ray.origin - center;
            double along = Vector3d.Dot(direction, vertical);
            double denominator = 1d - along * along;
            if (denominator < 1e-9) return false;
            double s = (Vector3d.Dot(vertical, between) - along * Vector3d.Dot(direction, between)) / denominator;
            hit = center + vertical * s;
            return true;
        }

        /// <summary>
        /// The ground under the mouse; where the ray meets no ground, its crossing with the plane
        /// through center that faces the camera.
        /// </summary>
        public static bool TryPick(Camera camera, Vector3d center, out Vector3d hit)
        {
            Ray ray = camera.ScreenPointToRay(Input.mousePosition);
            RaycastHit ground;
            if (Physics.Raycast(ray, out ground))
            {
                hit = ground.point;
                return true;
            }
            return TryPlane(ray, center, (Vector3d)camera.transform.position - center, out hit);
        }

        private static bool TryPlane(Ray ray, Vector3d planePoint, Vector3d planeNormal, out Vector3d hit)
        {
            hit = planePoint;
            Vector3d origin = ray.origin;
            Vector3d direction = ((Vector3d)ray.direction).normalized;
            Vector3d normal = planeNormal.normalized;
            double facing = Vector3d.Dot(direction, normal);
            if (Math.Abs(facing) < 1e-9) return false;
            double distance = Vector3d.Dot(planePoint - origin, normal) / facing;
            if (distance < 0d) return false;
            hit = origin + direction * distance;
            return true;
        }
    }
}
