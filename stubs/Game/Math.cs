// Stand-in for the game's math library (ColossalFramework.Math); a plain replacement, not the real game.
using System;
using UnityEngine;

namespace ColossalFramework.Math
{
    public struct Bezier2
    {
        public Vector2 a, b, c, d;
        public Bezier2(Vector2 a, Vector2 b, Vector2 c, Vector2 d) { this.a = a; this.b = b; this.c = c; this.d = d; }
        public static Bezier2 XZ(Vector3 a, Vector3 b, Vector3 c, Vector3 d) => new Bezier2(VectorUtils.XZ(a), VectorUtils.XZ(b), VectorUtils.XZ(c), VectorUtils.XZ(d));
        public Vector2 Position(float t)
        {
            float u = 1f - t, k0 = u * u * u, k1 = 3f * u * u * t, k2 = 3f * u * t * t, k3 = t * t * t;
            return new Vector2(a.x * k0 + b.x * k1 + c.x * k2 + d.x * k3, a.y * k0 + b.y * k1 + c.y * k2 + d.y * k3);
        }
        // Squared distance from position to the nearest point of the curve; u is that point's parameter (0..1).
        public float DistanceSqr(Vector2 position, out float u)
        {
            Bezier2 self = this;
            Func<float, float> dist = t => { Vector2 p = self.Position(t); float dx = p.x - position.x, dy = p.y - position.y; return dx * dx + dy * dy; };
            const int steps = 16;
            float best = 0f, bestD = dist(0f);
            for (int i = 1; i <= steps; i++) { float t = i / (float)steps, dd = dist(t); if (dd < bestD) { bestD = dd; best = t; } }
            for (float step = 0.5f / steps; step > 1e-6f; step *= 0.5f)
            {
                float lo = Mathf.Max(best - step, 0f), hi = Mathf.Min(best + step, 1f), dl = dist(lo), dh = dist(hi);
                if (dl < bestD) { bestD = dl; best = lo; }
                if (dh < bestD) { bestD = dh; best = hi; }
            }
            u = best;
            return bestD;
        }
    }

    public struct Bezier3
    {
        public Vector3 a, b, c, d;
        public Bezier3(Vector3 a, Vector3 b, Vector3 c, Vector3 d) { this.a = a; this.b = b; this.c = c; this.d = d; }
        public Vector3 Position(float t)
        {
            float u = 1f - t;
            return a * (u * u * u) + b * (3f * u * u * t) + c * (3f * u * t * t) + d * (t * t * t);
        }
        public Vector3 Tangent(float t)
        {
            float u = 1f - t;
            return (b - a) * (3f * u * u) + (c - b) * (6f * u * t) + (d - c) * (3f * t * t);
        }
    }

    public struct Segment3
    {
        public Vector3 a, b;
        public Segment3(Vector3 a, Vector3 b) { this.a = a; this.b = b; }
    }

    // Deterministic 64-bit linear congruential generator; each draw uses the high 32 bits of the state.
    public struct Randomizer
    {
        public ulong seed;
        public Randomizer(int seed) { this.seed = (ulong)(long)seed; }
        private uint Next()
        {
            seed = seed * 6364136223846793005UL + 1442695040888963407UL;
            return (uint)(seed >> 32);
        }
        // 0 .. range-1 (0 when range is 0).
        public int Int32(uint range) => (int)(((ulong)Next() * range) >> 32);
        // min .. max, both included.
        public int Int32(int min, int max)
        {
            if (max <= min) return min;
            ulong span = (ulong)((long)max - min + 1);
            return (int)(min + (long)(((ulong)Next() * span) >> 32));
        }
    }

    public static class VectorUtils
    {
        public static Vector2 XZ(Vector3 v) => new Vector2(v.x, v.z);
        public static float LengthXZ(Vector3 v) => MathF.Sqrt(v.x * v.x + v.z * v.z);
        public static Vector3 NormalizeXZ(Vector3 v) => NormalizeXZ(v, out float _);
        // The vector laid flat (y = 0) and scaled to unit length in the XZ plane; length is its XZ length before.
        public static Vector3 NormalizeXZ(Vector3 v, out float length)
        {
            length = LengthXZ(v);
            return length > 1e-9f ? new Vector3(v.x / length, 0f, v.z / length) : Vector3.zero;
        }
    }

    public static class MathUtils
    {
        // Whether the box min..max is at least partly inside the space bounded by the six planes, whose normals
        // point inward: the box is outside as soon as its corner farthest along one plane's normal lies behind it.
        public static bool InsideFrustum(Vector3 min, Vector3 max, Plane planeA, Plane planeB, Plane planeC, Plane planeD, Plane planeE, Plane planeF)
            => InFront(min, max, planeA) && InFront(min, max, planeB) && InFront(min, max, planeC)
            && InFront(min, max, planeD) && InFront(min, max, planeE) && InFront(min, max, planeF);
        private static bool InFront(Vector3 min, Vector3 max, Plane p)
        {
            Vector3 n = p.normal;
            Vector3 far = new Vector3(n.x >= 0f ? max.x : min.x, n.y >= 0f ? max.y : min.y, n.z >= 0f ? max.z : min.z);
            return p.GetDistanceToPoint(far) >= 0f;
        }
    }
}
