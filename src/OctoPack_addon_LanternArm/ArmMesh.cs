/*
 * Builds triangle meshes procedurally as plain lists of vertices and indices. Point is a small
 * float vector, and Surface appends unshared triangles through Triangle. Surface also builds swept
 * tubes, octagonal bars, lofted octagonal rings, rims and boxes, mostly by stitching rings with
 * two triangles per quad and capping ends with fans. Normals, called afterwards, merges vertices
 * at identical positions to give smooth per-vertex normals.
 */
using System;
using System.Collections.Generic;

namespace OctoPack_addon_LanternArm;

internal struct Point : IEquatable<Point>
{
    internal float X, Y, Z;
    internal Point(float x, float y, float z) { X = x; Y = y; Z = z; }
    /// <summary>
    /// Equality is exact per float, which lets Point key the dictionary in Normals; positions that
    /// differ by rounding stay separate.
    /// </summary>
    public bool Equals(Point other) { return X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z); }
    public override bool Equals(object value) { return value is Point && Equals((Point)value); }
    public override int GetHashCode() { return ((X.GetHashCode() * 397) ^ Y.GetHashCode()) * 397 ^ Z.GetHashCode(); }
    public static Point operator +(Point a, Point b) { return new Point(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
    public static Point operator -(Point a, Point b) { return new Point(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
    public static Point operator *(Point a, float k) { return new Point(a.X * k, a.Y * k, a.Z * k); }
    internal float Length { get { return (float)Math.Sqrt(X * X + Y * Y + Z * Z); } }
    /// <summary>
    /// The length is floored at 1e-12, so a zero vector yields zero instead of NaN.
    /// </summary>
    internal Point Unit { get { return this * (1f / Math.Max(1e-12f, Length)); } }
    internal static Point Cross(Point a, Point b)
    {
        return new Point(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    }
}

internal sealed class Surface
{
    internal bool Smooth;
    internal readonly List<Point> Vertices = new List<Point>();
    internal readonly List<int> Triangles = new List<int>();

    /// <summary>
    /// Each call adds three new vertices, so no vertex is shared between triangles; the order a, b,
    /// c sets which way the triangle faces.
    /// </summary>
    internal void Triangle(Point a, Point b, Point c)
    {
        int first = Vertices.Count;
        Vertices.Add(a); Vertices.Add(b); Vertices.Add(c);
        Triangles.Add(first); Triangles.Add(first + 1); Triangles.Add(first + 2);
    }

    /// <summary>
    /// For each position, sums the unnormalised cross products of all triangles touching it, then
    /// normalises the sum. Since a cross product's length is twice the triangle area, larger faces
    /// weigh more. Example: faces of area 1 and 3 pull the normal 1:3 toward the larger.
    /// </summary>
    internal Point[] Normals()
    {
        var sum = new Dictionary<Point, Point>();
        for (int i = 0; i < Triangles.Count; i += 3)
        {
            var a = Vertices[Triangles[i]];
            var b = Vertices[Triangles[i + 1]];
            var c = Vertices[Triangles[i + 2]];
            var face = Point.Cross(b - a, c - a);
            foreach (Point p in new[] { a, b, c })
            {
                Point previous;
                sum.TryGetValue(p, out previous);
                sum[p] = previous + face;
            }
        }
        var normals = new Point[Vertices.Count];
        for (int i = 0; i < normals.Length; i++)
            normals[i] = sum[Vertices[i]].Unit;
        return normals;
    }

    /// <summary>
    /// A straight cylinder with capped ends, built as a two-point sweep.
    /// </summary>
    internal void Tube(Point a, Point b, float r, int sides = 12) { Sweep(new[] { a, b }, r, sides); }

    /// <summary>
    /// Places a ring of `sides` points around each path point in the plane perpendicular to the
    /// local tangent, then stitches consecutive rings.
    /// </summary>
    internal void Sweep(Point[] path, float radius, int sides = 12)
    {
        var rings = new Point[path.Length, sides];
        for (int p = 0; p < path.Length; p++)
        {
            // Central difference; the end points use themselves and their one neighbour. Example
            // with 3 points: point 0 uses p1 − p0, and point 1 uses p2 − p0.
            Point tangent = (path[Math.Min(path.Length - 1, p + 1)] - path[Math.Max(0, p - 1)]).Unit;
            // The seed switches to Z when the tangent is nearly along X, so the cross product does
            // not collapse toward zero.
            Point seed = Math.Abs(tangent.X) < .9f ? new Point(1, 0, 0) : new Point(0, 0, 1);
            Point normal = Point.Cross(tangent, seed).Unit;
            Point side = Point.Cross(tangent, normal).Unit;
            for (int k = 0; k < sides; k++)
            {
                double angle = k * 2 * Math.PI / sides;
                rings[p, k] = path[p] + (normal * (float)Math.Cos(angle) + side * (float)Math.Sin(angle)) * radius;
            }
        }
        for (int p = 1; p < path.Length; p++)
            for (int k = 0; k < sides; k++)
            {
                // Wraps the last side back to the first, closing the ring.
                int next = (k + 1) % sides;
                Triangle(rings[p - 1, k], rings[p, next], rings[p, k]);
                Triangle(rings[p - 1, k], rings[p - 1, next], rings[p, next]);
            }
        for (int k = 0; k < sides; k++)
        {
            int next = (k + 1) % sides;
            // End caps fan from the path end points, with opposite winding at the two ends.
            Triangle(path[0], rings[0, next], rings[0, k]);
            Triangle(path[path.Length - 1], rings[path.Length - 1, k], rings[path.Length - 1, next]);
        }
    }

    /// <summary>
    /// Like Sweep, but uses a fixed 8-point chamfered-square profile. The profile is scaled per
    /// path point by widths along the normal and depths along the side. widths, depths and any
    /// twists need an entry for every path point.
    /// </summary>
    internal void Bar(Point[] path, float[] widths, float[] depths, float irregular = 0, float[] twists = null)
    {
        Point[] profile =
        {
            new Point(-.7f,-1,0), new Point(.7f,-1,0), new Point(1,-.7f,0), new Point(1,.7f,0),
            new Point(.7f,1,0), new Point(-.7f,1,0), new Point(-1,.7f,0), new Point(-1,-.7f,0)
        };
        var rings = new Point[path.Length, 8];
        for (int p = 0; p < path.Length; p++)
        {
            Point tangent = (path[Math.Min(path.Length - 1, p + 1)] - path[Math.Max(0, p - 1)]).Unit;
            Point seed = Math.Abs(tangent.X) < .9f ? new Point(1, 0, 0) : new Point(0, 0, 1);
            // Removes the tangent component from the seed, so the normal is the seed made
            // perpendicular to the tangent.
            Point normal = (seed - tangent * (tangent.X * seed.X + tangent.Y * seed.Y + tangent.Z * seed.Z)).Unit;
            Point side = Point.Cross(tangent, normal).Unit;
            if (twists != null)
            {
                // Twist angles are in radians and rotate the normal and side axes around the
                // tangent.
                float cos = (float)Math.Cos(twists[p]), sin = (float)Math.Sin(twists[p]);
                Point original = normal;
                normal = original * cos + side * sin;
                side = side * cos - original * sin;
            }
            for (int k = 0; k < 8; k++)
            {
                // Example: irregular 0.1 scales each corner between 0.9 and 1.1, in a fixed
                // pattern per ring and corner.
                float scale = 1 + irregular * (float)Math.Sin(p * 1.91 + k * 2.17);
                rings[p, k] = path[p] + normal * (profile[k].X * widths[p] * scale) + side * (profile[k].Y * depths[p] * scale);
            }
        }
        for (int p = 1; p < path.Length; p++)
        {
            for (int k = 0; k < 8; k++)
            {
                int next = (k + 1) % 8;
                Triangle(rings[p - 1, k], rings[p, next], rings[p, k]);
                Triangle(rings[p - 1, k], rings[p - 1, next], rings[p, next]);
            }
        }
        for (int k = 0; k < 8; k++)
        {
            int next = (k + 1) % 8;
            Triangle(path[0], rings[0, next], rings[0, k]);
            Triangle(path[path.Length - 1], rings[path.Length - 1, k], rings[path.Length - 1, next]);
        }
    }

    /// <summary>
    /// Deterministic integer hash of key into a float from 0 to 1 inclusive. The low 24 bits are
    /// divided by 2^24 − 1, and unchecked allows the multiplications to wrap.
    /// </summary>
    internal static float Noise(int key)
    {
        unchecked
        {
            uint value = (uint)key * 747796405u + 2891336453u;
            value = ((value >> (int)((value >> 28) + 4)) ^ value) * 277803737u;
            value = ((value >> 22) ^ value);
            return (value & 0xFFFFFF) / 16777215f;
        }
    }

    /// <summary>
    /// Returns an octagon in the XZ plane at the centre's height. cut shrinks each corner toward
    /// the centre by cut times a noise value; example: cut 0.2 and noise 0.5 leave a corner at 90%
    /// of its distance. The noise key comes from the rounded Y × 10000, so rings at the same height
    /// get the same pattern.
    /// </summary>
    internal static Point[] Ring(Point center, float width, float depth, float cut = 0)
    {
        float[] xPattern = { -.7f, .7f, 1, 1, .7f, -.7f, -1, -1 };
        float[] zPattern = { 1, 1, .7f, -.7f, -1, -1, -.7f, .7f };
        var ring = new Point[8];
        for (int i = 0; i < 8; i++)
        {
            float damage = cut * Noise((int)Math.Round(center.Y * 10000) + i * 733);
            ring[i] = center + new Point(xPattern[i] * width * (1 - damage), 0, zPattern[i] * depth * (1 - damage));
        }
        return ring;
    }

    /// <summary>
    /// Every ring must have 8 points in matching order. Caps fan from each end ring's centroid, and
    /// 0.125 averages the 8 points.
    /// </summary>
    internal void Loft(Point[][] rings, bool caps = true, bool reverse = false)
    {
        for (int s = 1; s < rings.Length; s++)
            for (int k = 0; k < 8; k++)
            {
                int next = (k + 1) % 8;
                Face(rings[s - 1][k], rings[s][next], rings[s][k], reverse);
                Face(rings[s - 1][k], rings[s - 1][next], rings[s][next], reverse);
            }
        if (!caps) return;
        Point front = default(Point), back = default(Point);
        for (int k = 0; k < 8; k++) { front += rings[0][k] * .125f; back += rings[rings.Length - 1][k] * .125f; }
        for (int k = 0; k < 8; k++)
        {
            int next = (k + 1) % 8;
            Face(front, rings[0][next], rings[0][k], reverse);
            Face(back, rings[rings.Length - 1][k], rings[rings.Length - 1][next], reverse);
        }
    }

    internal void Face(Point a, Point b, Point c, bool reverse)
    {
        // reverse swaps b and c, flipping which side the triangle faces.
        if (reverse) Triangle(a, c, b); else Triangle(a, b, c);
    }

    /// <summary>
    /// Fills the band between two 8-point rings with two triangles per corner pair; outer and inner
    /// must use the same corner order.
    /// </summary>
    internal void Rim(Point[] outer, Point[] inner, bool reverse = false)
    {
        for (int k = 0; k < 8; k++)
        {
            int next = (k + 1) % 8;
            Face(outer[k], inner[next], outer[next], reverse);
            Face(outer[k], inner[k], inner[next], reverse);
        }
    }

    /// <summary>
    /// Corner index bits select the sign on each axis: bit 0 for X, bit 1 for Y, bit 2 for Z.
    /// Example: i = 5 gives (+X, −Y, +Z). The faces table lists six quads of four corners, and each
    /// quad is split along its first-to-third diagonal.
    /// </summary>
    internal void Box(Point c, Point half)
    {
        var p = new Point[8];
        for (int i = 0; i < 8; i++)
            p[i] = c + new Point((i & 1) == 0 ? -half.X : half.X, (i & 2) == 0 ? -half.Y : half.Y,
                (i & 4) == 0 ? -half.Z : half.Z);
        int[] faces = { 0, 4, 6, 2, 1, 3, 7, 5, 0, 1, 5, 4, 2, 6, 7, 3, 0, 2, 3, 1, 4, 5, 7, 6 };
        for (int i = 0; i < faces.Length; i += 4)
        {
            Triangle(p[faces[i]], p[faces[i + 1]], p[faces[i + 2]]);
            Triangle(p[faces[i]], p[faces[i + 2]], p[faces[i + 3]]);
        }
    }
}
