using System;

namespace Glissade3D
{
    // Pixel-referenced marker scale.
    //
    // A marker of fixed world size covers a rapidly shrinking share of the screen
    // as the camera backs away. The marker is therefore sized from a span in
    // SCREEN PIXELS, converted to world units at the camera plane for the
    // particular distance:
    //
    //     world = pixels * 2 * distance * tan(fov / 2) / screen_height
    //
    // Pixels follow an inverse square-root falloff of the distance, floored at
    // 100 m and clamped between FarPixels and NearPixels, and the world span is
    // then clamped between MinSpan and MaxSpan.
    //
    // MinSpan and MaxSpan are fixed absolute world extents: MinSpan keeps the
    // marker visible close in, and MaxSpan bounds its size at long distance.
    public static class MarkerScale
    {
        public const double NearPixels = 220.0;
        public const double FarPixels = 24.0;
        public const double MinSpan = 0.6;
        public const double MaxSpan = 400.0;

        public static double Pixels(double distance)
        {
            // Below 100 m the distance is held at 100, which gives 700 px, so NearPixels (220)
            // applies out to about 1,012 m; FarPixels (24) is reached near 85 km.
            double capped = Math.Max(distance, 100.0);
            double pixels = 7000.0 / Math.Sqrt(capped);
            return Clamp(pixels, FarPixels, NearPixels);
        }

        public static double WorldPerPixel(double distance, double fovDeg, double screenHeight)
        {
            // A non-positive field of view falls back to 60°; the screen height is at least 1 px
            // and the distance at least 1 m.
            double fov = fovDeg <= 0 ? 60.0 : fovDeg;
            double height = Math.Max(screenHeight, 1.0);
            double frustumHeight = 2.0 * Math.Max(distance, 1.0) * Math.Tan(fov * 0.5 * Math.PI / 180.0);
            return frustumHeight / height;
        }

        public static double Span(double distance, double fovDeg, double screenHeight)
        {
            double pixels = Pixels(distance);
            double span = pixels * WorldPerPixel(distance, fovDeg, screenHeight);
            // At 60° and 1080 px: 100 m gives 23.5, 10 km gives 748 clamped to 400, and 1 m gives
            // 0.24 raised to 0.6.
            return Clamp(span, MinSpan, MaxSpan);
        }

        // Fraction of a fully visible screen height that the marker spans, useful for
        // verifying the rule independently of the resolution.
        public static double ScreenFraction(double distance, double fovDeg)
        {
            double fov = fovDeg <= 0 ? 60.0 : fovDeg;
            double frustumHeight = 2.0 * Math.Max(distance, 1.0) * Math.Tan(fov * 0.5 * Math.PI / 180.0);
            // The height is fixed at 1080, so while the span is unclamped the result is pixels /
            // 1080, e.g. 220 / 1080 ≈ 0.204.
            double span = Span(distance, fov, 1080.0);
            return span / frustumHeight;
        }

        private static double Clamp(double value, double min, double max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }
    }
}
