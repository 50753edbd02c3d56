namespace Alvavel.Vector.Geometry.Operators;

/// <summary>
/// Plain 2D polygon tools for rings projected through a <see cref="PlaneFrame"/>: area, point
/// containment, segment crossing and ear-clipping triangulation.
/// </summary>
internal static class Polygon2D
{
    /// <summary>The turn at b: positive when a, b, c turn counter-clockwise.</summary>
    internal static float Cross(Float2 a, Float2 b, Float2 c) => (float)Turn(a, b, c);

    /// <summary>Half the shoelace sum: positive for a counter-clockwise ring.</summary>
    internal static float SignedArea(IReadOnlyList<Float2> polygon)
    {
        double sum = 0;
        for (int i = 0; i < polygon.Count; i++)
        {
            var a = polygon[i];
            var b = polygon[(i + 1) % polygon.Count];
            sum += (double)a.X * b.Y - (double)b.X * a.Y;
        }
        return (float)(sum * 0.5);
    }

    /// <summary>Even-odd test; a point exactly on the outline may fall either way.</summary>
    internal static bool Contains(IReadOnlyList<Float2> polygon, Float2 point)
    {
        bool inside = false;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            var pi = polygon[i];
            var pj = polygon[j];
            if (pi.Y > point.Y == pj.Y > point.Y) continue;
            double x = pj.X + ((double)point.Y - pj.Y) * ((double)pi.X - pj.X) / ((double)pi.Y - pj.Y);
            if (point.X < x) inside = !inside;
        }
        return inside;
    }

    /// <summary>
    /// True only when segments ab and cd cross at a single point lying more than eps (a distance)
    /// from all four ends; t and u give that point's place along ab and along cd.
    /// </summary>
    internal static bool ProperIntersection(Float2 a, Float2 b, Float2 c, Float2 d, float eps, out float t, out float u)
    {
        t = u = 0;
        double rx = (double)b.X - a.X, ry = (double)b.Y - a.Y;
        double sx = (double)d.X - c.X, sy = (double)d.Y - c.Y;
        double lr = Math.Sqrt(rx * rx + ry * ry), ls = Math.Sqrt(sx * sx + sy * sy);
        double denom = rx * sy - ry * sx;
        // Parallel or nearly parallel segments never cross at one clear point.
        if (lr <= eps || ls <= eps || Math.Abs(denom) <= 1e-9 * lr * ls) return false;
        double qx = (double)c.X - a.X, qy = (double)c.Y - a.Y;
        double tt = (qx * sy - qy * sx) / denom;
        double uu = (qx * ry - qy * rx) / denom;
        if (tt * lr <= eps || (1 - tt) * lr <= eps || uu * ls <= eps || (1 - uu) * ls <= eps) return false;
        t = (float)tt;
        u = (float)uu;
        return true;
    }

    /// <summary>
    /// Ear clipping. Returns index triples wound like the input ring, n - 2 of them for n points.
    /// When no clean ear is left (collinear or repeated points, self-touching rings) the most
    /// convex corner is clipped anyway, so the loop always ends.
    /// </summary>
    internal static List<int> Triangulate(List<Float2> polygon)
    {
        var result = new List<int>();
        int n = polygon.Count;
        if (n < 3) return result;
        double sign = SignedArea(polygon) < 0 ? -1 : 1;
        float minX = polygon.Min(p => p.X), maxX = polygon.Max(p => p.X);
        float minY = polygon.Min(p => p.Y), maxY = polygon.Max(p => p.Y);
        double size = Math.Max(maxX - minX, maxY - minY);
        double areaEps = size * size * 1e-10;
        double near = size * 1e-7;
        var ring = Enumerable.Range(0, n).ToList();
        while (ring.Count > 3)
        {
            int m = ring.Count;
            int ear = -1;
            for (int k = 0; k < m && ear < 0; k++)
                if (IsEar(k)) ear = k;
            if (ear < 0)
            {
                // Fallback: the corner turning most in the ring's direction.
                double best = double.NegativeInfinity;
                for (int k = 0; k < m; k++)
                {
                    double turn = sign * Turn(polygon[ring[(k + m - 1) % m]], polygon[ring[k]], polygon[ring[(k + 1) % m]]);
                    if (turn > best) { best = turn; ear = k; }
                }
            }
            result.Add(ring[(ear + m - 1) % m]);
            result.Add(ring[ear]);
            result.Add(ring[(ear + 1) % m]);
            ring.RemoveAt(ear);
        }
        result.AddRange(ring);
        return result;

        bool IsEar(int k)
        {
            int m = ring.Count;
            var a = polygon[ring[(k + m - 1) % m]];
            var b = polygon[ring[k]];
            var c = polygon[ring[(k + 1) % m]];
            if (sign * Turn(a, b, c) <= areaEps) return false;
            for (int j = 0; j < m; j++)
            {
                if (j == k || j == (k + m - 1) % m || j == (k + 1) % m) continue;
                var p = polygon[ring[j]];
                // Repeated points at a corner of the ear do not block it.
                if (Close(p, a) || Close(p, b) || Close(p, c)) continue;
                if (sign * Turn(a, b, p) >= -areaEps && sign * Turn(b, c, p) >= -areaEps && sign * Turn(c, a, p) >= -areaEps)
                    return false;
            }
            return true;
        }

        bool Close(Float2 p, Float2 q) => Math.Abs(p.X - q.X) <= near && Math.Abs(p.Y - q.Y) <= near;
    }

    private static double Turn(Float2 a, Float2 b, Float2 c) =>
        ((double)b.X - a.X) * ((double)c.Y - b.Y) - ((double)b.Y - a.Y) * ((double)c.X - b.X);
}
