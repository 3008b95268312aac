using System;

namespace Glissade3D
{
    /// <summary>
    /// Minimal value-type 3-vector. Only what the glissade geometry needs,
    /// kept as a struct so the model can copy states freely without allocating.
    /// </summary>
    /// <remarks>
    /// The marker converts it to <see cref="UnityEngine.Vector3"/> as
    /// <c>(float)X, (float)Y, (float)Z</c> with no handedness swap.
    /// </remarks>
    public readonly struct Vec
    {
        public readonly double X;
        public readonly double Y;
        public readonly double Z;

        public Vec(double x, double y, double z) { X = x; Y = y; Z = z; }

        public static Vec operator +(Vec a, Vec b) => new Vec(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vec operator -(Vec a, Vec b) => new Vec(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vec operator -(Vec a) => new Vec(-a.X, -a.Y, -a.Z);
        public static Vec operator *(Vec a, double k) => new Vec(a.X * k, a.Y * k, a.Z * k);

        public static double Dot(Vec a, Vec b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        /// <summary>Right-handed cross product.</summary>
        public static Vec Cross(Vec a, Vec b) =>
            new Vec(a.Y * b.Z - a.Z * b.Y,
                    a.Z * b.X - a.X * b.Z,
                    a.X * b.Y - a.Y * b.X);

        public double Length => Math.Sqrt(Dot(this, this));

        /// <summary>Unit vector, or zero vector for near-zero length to avoid NaN propagation.</summary>
        public Vec Normalized
        {
            get
            {
                double len = Length;
                return len < 1e-12 ? new Vec(0, 0, 0) : new Vec(X / len, Y / len, Z / len);
            }
        }
    }

    /// <summary>
    /// A point expressed relative to an <see cref="ApproachPath"/>'s origin:
    /// <list type="bullet">
    ///   <item><description><see cref="Along"/> is the distance measured back along the path;
    ///     larger values mean the point is farther from the touchdown origin.</description></item>
    ///   <item><description><see cref="Lateral"/> is the signed offset along the path's
    ///     right-hand axis.</description></item>
    ///   <item><description><see cref="Vertical"/> is the signed offset above the path, along
    ///     the up component perpendicular to the direction of flight.</description></item>
    /// </list>
    /// </summary>
    public readonly record struct Deviation(double Along, double Lateral, double Vertical);

    /// <summary>
    /// A gate centered on one point of the track. <see cref="Forward"/> is the track
    /// direction and <see cref="Up"/> is the track's up, orthogonalized against
    /// Forward so the pair is always a valid orthonormal frame.
    /// </summary>
    public readonly record struct GateFrame(Vec Center, Vec Forward, Vec Up);

    /// <summary>
    /// A straight glissade: a line of constant descent from a touchdown origin,
    /// angled down by <see cref="AngleDeg"/> while flying in <see cref="Heading"/>.
    /// Knows nothing about the game — every method works in plain <see cref="Vec"/>/<see cref="double"/>.
    /// </summary>
    public sealed class ApproachPath
    {
        /// <summary>Touchdown point the path passes through.</summary>
        public Vec Origin { get; }

        /// <summary>Normalized horizontal heading the glissade is flown along.</summary>
        public Vec Heading { get; }

        /// <summary>Normalized local up used as the angle reference.</summary>
        public Vec Up { get; }

        /// <summary>Glissade angle in degrees, measured from horizontal.</summary>
        public double AngleDeg { get; }

        /// <summary>tan of the glissade angle.</summary>
        public double Tan => Math.Tan(_rad);

        private readonly double _rad;

        public ApproachPath(Vec origin, Vec heading, Vec up, double angleDeg)
        {
            // Heading and up are normalized here, and a zero input stays zero. AngleDeg is
            // measured from Heading only when Heading is perpendicular to up.
            Origin = origin;
            Heading = heading.Normalized;
            Up = up.Normalized;
            AngleDeg = angleDeg;
            // Example at 3°: Tan ≈ 0.0524, SlantFrom(1000) ≈ 1001.37, and HorizontalFrom maps that
            // back to 1000.
            _rad = angleDeg * Math.PI / 180.0;
        }

        /// <summary>Unit vector pointing back along the horizontal heading.</summary>
        public Vec Back => -Heading;

        /// <summary>Unit vector along the glissade flight direction, including its descent.</summary>
        public Vec FlightDirection =>
            (Heading * Math.Cos(_rad) - Up * Math.Sin(_rad)).Normalized;

        /// <summary>Unit vector pointing back up the glissade, opposite the flight direction.</summary>
        public Vec AlongBack => -FlightDirection;

        /// <summary>Unit vector horizontal, perpendicular to the direction of flight.</summary>
        public Vec Right => Vec.Cross(Up, Heading).Normalized;

        /// <summary>Unit vector perpendicular to both <see cref="AlongBack"/> and <see cref="Right"/>.</summary>
        public Vec UpPerp => Vec.Cross(Right, AlongBack).Normalized;

        /// <summary>World position of the path at a given slant distance back from the origin.</summary>
        public Vec PointAt(double slant) => Origin + AlongBack * slant;

        /// <summary>
        /// A gate frame centered at <paramref name="slant"/> metres back along the
        /// path. Unlike <see cref="UpPerp"/>, the returned up is orthogonalized
        /// against the gate's own forward, so the three vectors always form a valid
        /// frame regardless of the glissade angle.
        /// </summary>
        public GateFrame GateAt(double slant)
        {
            Vec forward = FlightDirection;
            // Removes the forward component of Up; what remains has length equal to the cosine of
            // the angle and is orthogonal to forward.
            Vec up = Up - forward * Vec.Dot(Up, forward);
            // A length under 0.0001 means the angle is within about 0.006° of vertical, so Right
            // stands in.
            Vec safeUp = up.Length < 0.0001 ? Right : up.Normalized;
            return new GateFrame(PointAt(slant), forward, safeUp);
        }

        /// <summary>
        /// Decompose a world position into (<see cref="Deviation.Along"/>,
        /// <see cref="Deviation.Lateral"/>, <see cref="Deviation.Vertical"/>)
        /// relative to this path.
        /// </summary>
        public Deviation Deviate(Vec position)
        {
            Vec rel = position - Origin;
            // Positive along means behind the origin, up the path. Example at 3°: a point 10 m
            // straight above the path point 1000 m back gives along 1000.52 and vertical 9.99,
            // because vertical is measured perpendicular to the slant, not plumb.
            double along = Vec.Dot(rel, AlongBack);
            // Dropping the along part leaves the offset in the cross-section, where Right and
            // UpPerp both lie.
            Vec inPlane = rel - AlongBack * along;
            return new Deviation(
                Along: along,
                Lateral: Vec.Dot(inPlane, Right),
                Vertical: Vec.Dot(inPlane, UpPerp));
        }

        /// <summary>Convert a horizontal distance along the path into slant distance along the glissade.</summary>
        public double SlantFrom(double horizontalDistance) => horizontalDistance / Math.Cos(_rad);

        /// <summary>Convert a slant distance along the glissade back into its horizontal projection.</summary>
        public double HorizontalFrom(double slant) => slant * Math.Cos(_rad);
    }
}
