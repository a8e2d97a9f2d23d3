/*
 * Keeps triangle scenes in a static table keyed by integer id and answers batched ray-cast and
 * nearest-point queries against them. A caller gets an id from NewScene, adds meshes with AddMesh,
 * then calls Finish. Finish copies the collected triangles into flat arrays, computes smoothed
 * corner normals and builds the bounding-box tree that Rays and Nearest walk from node 0. Until
 * Finish runs, the triangle count is 0, so every query misses; triangles added later stay
 * invisible until Finish is called again. Batches larger than 64 items run through Parallel.For,
 * and each item writes only its own 11-float result slot.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

// Batch layout (flat float arrays):
//   org/dir : "xyz" per ray (3 floats each)
//   nearest : "point.xyz" per query (3 floats)
//   results : [hit, px, py, pz, sn.x, sn.y, sn.z, gn.x, gn.y, gn.z, mesh]
//             per point (11 floats), hit 0=miss 1=front 2=back 3=nearest

namespace VELVETO
{
    public static class Glue
    {
        /// <summary>
        /// Double-precision 3-vector passed by value, so the arithmetic operators never alias or
        /// mutate their inputs.
        /// </summary>
        private struct V
        {
            public double x, y, z;
            public V(double a, double b, double c) { x = a; y = b; z = c; }
            public static V operator +(V a, V b)
            { return new V(a.x + b.x, a.y + b.y, a.z + b.z); }
            public static V operator -(V a, V b)
            { return new V(a.x - b.x, a.y - b.y, a.z - b.z); }
            public static V operator *(V a, double s)
            { return new V(a.x * s, a.y * s, a.z * s); }
            public double Len
            { get { return Math.Sqrt(x * x + y * y + z * z); } }
            public V Norm
            {
                get
                {
                    double len = Len;
                    // A near-zero vector normalizes to +Z instead of dividing by almost nothing,
                    // so degenerate triangles and empty normal sums still yield a unit vector.
                    return len < 1e-12 ? new V(0.0, 0.0, 1.0)
                        : new V(x / len, y / len, z / len);
                }
            }
        }

        private static double Dot(V a, V b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
        private static V Cross(V a, V b)
        {
            return new V(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z,
                         a.x * b.y - a.y * b.x);
        }

        /// <summary>
        /// Floats per result slot, matching the results layout above; slot k starts at k * S.
        /// </summary>
        private const int S = 11;
        /// <summary>
        /// Shared by every caller and guarded by locking on the dictionary itself.
        /// </summary>
        private static readonly Dictionary<int, Scene> scenes =
            new Dictionary<int, Scene>();
        /// <summary>
        /// Ids start at 1 and only increase, so a freed id is not handed out again by NewScene.
        /// </summary>
        private static int next = 1;

        public static string Version() { return "1.0"; }

        // ---------------- Scene lifecycle ----------------

        public static int NewScene()
        {
            lock (scenes) { int id = next++; scenes[id] = new Scene(); return id; }
        }

        public static void FreeScene(int id)
        {
            // Removing an unknown id does nothing, but a later Find with a freed id throws
            // KeyNotFoundException.
            lock (scenes) { scenes.Remove(id); }
        }

        // The table is read under the same lock that NewScene and FreeScene write it under.
        private static Scene Find(int id) { lock (scenes) { return scenes[id]; } }

        /// <summary>
        /// Copies the three vertices of each triangle from v by index into the scene's own list, 9
        /// doubles per triangle, so triangles never share vertices. A trailing group of fewer than
        /// 3 indices is ignored. For example, t = {0,1,2, 2,1,3} adds 18 doubles and tags two
        /// triangles with this mesh index. The returned index counts from 0 within the scene and
        /// advances even when t is empty.
        /// </summary>
        public static int AddMesh(int id, float[] v, int[] t)
        {
            Scene s = Find(id);
            int mesh = s.meshes++;
            for (int k = 0; k + 2 < t.Length; k += 3)
            {
                for (int j = 0; j < 3; j++)
                {
                    int vi = t[k + j] * 3;
                    s.tv.Add(v[vi]); s.tv.Add(v[vi + 1]); s.tv.Add(v[vi + 2]);
                }
                s.own.Add(mesh);
            }
            return mesh;
        }

        public static int Finish(int id)
        {
            // Rebuilds everything from all triangles added so far and returns the total triangle
            // count.
            Scene s = Find(id); s.Build(); return s.n;
        }

        // ---------------- batch queries ----------------

        private static void Put(float[] o, int k, int hit, V p, V sn, V fn, int mesh)
        {
            // For k = 2 the slot covers o[22] through o[32].
            int b = k * S;
            o[b] = hit;
            o[b + 1] = (float)p.x; o[b + 2] = (float)p.y; o[b + 3] = (float)p.z;
            o[b + 4] = (float)sn.x; o[b + 5] = (float)sn.y; o[b + 6] = (float)sn.z;
            o[b + 7] = (float)fn.x; o[b + 8] = (float)fn.y; o[b + 9] = (float)fn.z;
            o[b + 10] = mesh;
        }

        /// <summary>
        /// Each direction is normalized, so maxT and the hit distance are both in world units. When
        /// both is set and the forward ray misses, the reversed ray is tried and any hit is
        /// reported as kind 2.
        /// </summary>
        public static float[] Rays(int id, float[] org, float[] dir,
            double maxT, bool both)
        {
            Scene s = Find(id);
            // The ray count comes from org alone; dir must hold at least as many triples.
            int n = org.Length / 3;
            float[] o = new float[n * S];
            Action<int> solve = k =>
            {
                V p = new V(org[k * 3], org[k * 3 + 1], org[k * 3 + 2]);
                // A zero direction becomes +Z through Norm.
                V d = new V(dir[k * 3], dir[k * 3 + 1], dir[k * 3 + 2]).Norm;
                int t;
                double u, v, w, dist;
                int hit = 0;
                if (s.Ray(p, d, maxT, out t, out u, out v, out w, out dist)) hit = 1;
                else if (both && s.Ray(p, d * -1.0, maxT, out t, out u, out v, out w, out dist))
                { hit = 2; d = d * -1.0; }
                if (hit == 0)
                { Put(o, k, 0, p, new V(0, 0, 1), new V(0, 0, 1), -1); return; }
                V pt = p + d * dist;
                V sn = s.SmoothN(t, u, v, w);
                V fn = s.FaceN(t);
                // Both normals are turned to oppose the travel direction, so they face the side
                // the ray came from, whatever the triangle winding.
                if (Dot(sn, d) > 0.0) sn = sn * -1.0;
                if (Dot(fn, d) > 0.0) fn = fn * -1.0;
                Put(o, k, hit, pt, sn, fn, s.owner[t]);
            };
            // Concurrent items share only scene arrays that are read and never written here, and
            // Ray allocates its own traversal stack per call.
            if (n > 64) Parallel.For(0, n, solve);
            else for (int k = 0; k < n; k++) solve(k);
            return o;
        }

        /// <summary>
        /// A point farther than maxD from every triangle is reported as a miss with hit 0.
        /// </summary>
        public static float[] Nearest(int id, float[] pts, double maxD)
        {
            Scene s = Find(id);
            int n = pts.Length / 3;
            float[] o = new float[n * S];
            Action<int> solve = k =>
            {
                V p = new V(pts[k * 3], pts[k * 3 + 1], pts[k * 3 + 2]);
                int t;
                double u, v, w;
                V cp;
                if (!s.Closest(p, maxD, out t, out u, out v, out w, out cp))
                { Put(o, k, 0, p, new V(0, 0, 1), new V(0, 0, 1), -1); return; }
                V sn = s.SmoothN(t, u, v, w);
                V fn = s.FaceN(t);
                V d = p - cp;
                // Normals are turned toward the query point. When the point lies on the surface, d
                // is about zero and the winding-based orientation is kept.
                if (d.Len > 1e-9 && Dot(sn, d) < 0.0) sn = sn * -1.0;
                if (d.Len > 1e-9 && Dot(fn, d) < 0.0) fn = fn * -1.0;
                Put(o, k, 3, cp, sn, fn, s.owner[t]);
            };
            if (n > 64) Parallel.For(0, n, solve);
            else for (int k = 0; k < n; k++) solve(k);
            return o;
        }

        // ---------------- scene ----------------

        private sealed class Scene
        {
            /// <summary>
            /// tv and own only grow as meshes are added; Build turns them into the flat arrays
            /// below.
            /// </summary>
            public List<double> tv = new List<double>();
            public List<int> own = new List<int>();
            public int meshes;
            // flat arrays
            public double[] vv;  // n*9
            /// <summary>
            /// Nine doubles per triangle, one unit normal per corner, in the same A, B, C order as
            /// vv.
            /// </summary>
            public double[] cn;  // n*9 corner normals
            public int[] owner;  // n
            public int n;
            /// <summary>
            /// Bounding-box tree stored by node id. A node with left &lt; 0 is a leaf whose
            /// triangles are order[first .. first + count).
            /// </summary>
            private double[] bmin, bmax;
            private int[] left, right, first, count;
            private int[] order;
            private int nodes;

            public void Build()
            {
                // Build resets order and the node counter, so calling Finish again yields a fresh
                // tree rather than appending to the old one.
                n = own.Count;
                vv = tv.ToArray(); owner = own.ToArray();
                cn = Corners();
                order = new int[n];
                for (int i = 0; i < n; i++) order[i] = i;
                // A binary tree whose leaves each hold at least one triangle has at most 2n - 1
                // nodes, so 2n slots suffice. Max(1, ...) keeps the arrays non-empty when n is 0.
                int cap = Math.Max(1, n * 2);
                bmin = new double[cap * 3]; bmax = new double[cap * 3];
                left = new int[cap]; right = new int[cap];
                first = new int[cap]; count = new int[cap]; nodes = 0;
                if (n > 0) Node(0, n);
            }

            /// <summary>
            /// Welds corners by rounding their coordinates to a 1e-4 grid; corners with equal
            /// rounded keys share a bucket. For example, 1.00004 and 1.00002 both become 10000.
            /// Each corner's normal is the normalized sum of the raw face normals in its bucket
            /// that lie within 40 degrees of this triangle's normal. Raw cross products are twice
            /// the triangle area, so larger faces weigh more.
            /// </summary>
            private double[] Corners()
            {
                double[] C = new double[n * 9];
                V[] fn = new V[n];
                Dictionary<Tuple<long, long, long>, List<int>> grid =
                    new Dictionary<Tuple<long, long, long>, List<int>>();
                double q = 1e-4;
                Tuple<long, long, long>[] key = new Tuple<long, long, long>[n * 3];
                for (int t = 0; t < n; t++)
                {
                    int b = t * 9;
                    V a = new V(vv[b], vv[b + 1], vv[b + 2]);
                    V bb = new V(vv[b + 3], vv[b + 4], vv[b + 5]);
                    V c = new V(vv[b + 6], vv[b + 7], vv[b + 8]);
                    fn[t] = Cross(bb - a, c - a);
                    for (int j = 0; j < 3; j++)
                    {
                        // tuple keys: componentwise equality and hashing.
                        Tuple<long, long, long> kk = Tuple.Create(
                            (long)Math.Round(vv[b + j * 3] / q),
                            (long)Math.Round(vv[b + j * 3 + 1] / q),
                            (long)Math.Round(vv[b + j * 3 + 2] / q));
                        key[t * 3 + j] = kk;
                        List<int> l;
                        if (!grid.TryGetValue(kk, out l)) { l = new List<int>(); grid[kk] = l; }
                        l.Add(t);
                    }
                }
                // cos 40 degrees is about 0.766. A cube's 90-degree neighbors fall below it, so
                // hard edges stay sharp.
                double lim = Math.Cos(40.0 / 180.0 * Math.PI);
                for (int t = 0; t < n; t++)
                {
                    V fnt = fn[t].Norm;
                    for (int j = 0; j < 3; j++)
                    {
                        V acc = new V(0, 0, 0);
                        // The triangle is always in its own corner's bucket, so it normally
                        // contributes its own normal.
                        foreach (int u in grid[key[t * 3 + j]])
                        {
                            V fu = fn[u].Norm;
                            if (Dot(fu, fnt) >= lim) acc = acc + fn[u];
                        }
                        // When nothing accumulates, as with a zero-area triangle, the corner takes
                        // the face normal.
                        V nn = acc.Len < 1e-12 ? fnt : acc.Norm;
                        C[t * 9 + j * 3] = nn.x; C[t * 9 + j * 3 + 1] = nn.y; C[t * 9 + j * 3 + 2] = nn.z;
                    }
                }
                return C;
            }

            private double Cen(int tri, int ax)
            {
                int b = tri * 9;
                return (vv[b + ax] + vv[b + 3 + ax] + vv[b + 6 + ax]) / 3.0;
            }

            /// <summary>
            /// Builds the subtree over order[a, b) and returns its id. The box covers every vertex
            /// of those triangles. Ranges of at most 4 triangles become leaves. Larger ranges are
            /// sorted by centroid along the box's longest axis and split at the median. Because of
            /// the median split, 10 triangles give 5 + 5, then 2 + 3 on each side: 7 nodes.
            /// </summary>
            private int Node(int a, int b)
            {
                int id = nodes++;
                double[] mn = { 1e30, 1e30, 1e30 }, mx = { -1e30, -1e30, -1e30 };
                for (int i = a; i < b; i++)
                {
                    int t = order[i] * 9;
                    for (int j = 0; j < 3; j++)
                        for (int k = 0; k < 3; k++)
                        {
                            double c = vv[t + j * 3 + k];
                            if (c < mn[k]) mn[k] = c;
                            if (c > mx[k]) mx[k] = c;
                        }
                }
                for (int k = 0; k < 3; k++) { bmin[id * 3 + k] = mn[k]; bmax[id * 3 + k] = mx[k]; }
                if (b - a <= 4)
                {
                    first[id] = a; count[id] = b - a; left[id] = right[id] = -1;
                    return id;
                }
                int ax = 0; double e = mx[0] - mn[0];
                for (int k = 1; k < 3; k++) if (mx[k] - mn[k] > e) { e = mx[k] - mn[k]; ax = k; }
                // sort by centroid on that axis
                double[] ck = new double[b - a];
                int[] ord = new int[b - a];
                for (int i = a; i < b; i++) { ck[i - a] = Cen(order[i], ax); ord[i - a] = order[i]; }
                Array.Sort(ck, ord);
                for (int i = a; i < b; i++) order[i] = ord[i - a];
                int mid = (a + b) / 2;
                // Inner nodes own no triangles directly; left >= 0 is what marks them as inner.
                count[id] = 0;
                first[id] = 0;
                // The left child is allocated first, so its id is always id + 1.
                int l = Node(a, mid), r = Node(mid, b);
                left[id] = l; right[id] = r;
                return id;
            }

            /// <summary>
            /// Squared distance from p to node id's box, zero when p is inside. For the box [0,1]^3
            /// and p = (2, 0.5, -1), the result is 1 + 0 + 1 = 2.
            /// </summary>
            private static double BoxD2(double[] mn, double[] mx, int id, V p)
            {
                double d = 0.0;
                double t = p.x < mn[id * 3] ? mn[id * 3] - p.x : (p.x > mx[id * 3] ? p.x - mx[id * 3] : 0.0);
                d += t * t;
                t = p.y < mn[id * 3 + 1] ? mn[id * 3 + 1] - p.y : (p.y > mx[id * 3 + 1] ? p.y - mx[id * 3 + 1] : 0.0);
                d += t * t;
                t = p.z < mn[id * 3 + 2] ? mn[id * 3 + 2] - p.z : (p.z > mx[id * 3 + 2] ? p.z - mx[id * 3 + 2] : 0.0);
                d += t * t;
                return d;
            }

            private V TA(int t) { int b = t * 9; return new V(vv[b], vv[b + 1], vv[b + 2]); }
            private V TB(int t) { int b = t * 9; return new V(vv[b + 3], vv[b + 4], vv[b + 5]); }
            private V TC(int t) { int b = t * 9; return new V(vv[b + 6], vv[b + 7], vv[b + 8]); }

            /// <summary>
            /// Blends the corner normals with barycentric weights: u for corner A, v for B and w
            /// for C, which is how Ray and Closest fill bu, bv and bw.
            /// </summary>
            public V SmoothN(int t, double u, double v, double w)
            {
                int b = t * 9;
                V sn = new V(cn[b] * u + cn[b + 3] * v + cn[b + 6] * w,
                             cn[b + 1] * u + cn[b + 4] * v + cn[b + 7] * w,
                             cn[b + 2] * u + cn[b + 5] * v + cn[b + 8] * w);
                return sn.Norm;
            }
            /// <summary>
            /// The face normal follows the winding order: A to B to C counter-clockwise when seen
            /// from the side it points to.
            /// </summary>
            public V FaceN(int t) { return Cross(TB(t) - TA(t), TC(t) - TA(t)).Norm; }

            /// <summary>
            /// Returns the nearest hit with distance strictly between 1e-9 and maxT. On a miss, tri
            /// is -1 and tt stays at maxT. The median-balanced tree keeps the 64-entry stack to
            /// roughly one entry per tree level plus one.
            /// </summary>
            public bool Ray(V o, V d, double maxT, out int tri,
                out double bu, out double bv, out double bw, out double tt)
            {
                tri = -1; bu = bv = bw = 0; tt = maxT;
                if (n == 0) return false;
                double best = maxT; bool hit = false;
                // Near-zero direction components are replaced by 1e-12, so slab bounds become huge
                // finite numbers instead of infinities or NaN.
                V inv = new V(1.0 / (Math.Abs(d.x) < 1e-12 ? 1e-12 : d.x),
                              1.0 / (Math.Abs(d.y) < 1e-12 ? 1e-12 : d.y),
                              1.0 / (Math.Abs(d.z) < 1e-12 ? 1e-12 : d.z));
                int[] st = new int[64]; int sp = 0;
                st[sp++] = 0;
                while (sp > 0)
                {
                    int nd = st[--sp];
                    // slab test
                    double t1 = 0.0, t2 = best;
                    bool ok = true;
                    for (int ax = 0; ax < 3 && ok; ax++)
                    {
                        double o1 = ax == 0 ? o.x : (ax == 1 ? o.y : o.z);
                        double i1 = ax == 0 ? inv.x : (ax == 1 ? inv.y : inv.z);
                        double ta = (bmin[nd * 3 + ax] - o1) * i1;
                        double tb = (bmax[nd * 3 + ax] - o1) * i1;
                        if (ta > tb) { double tmp = ta; ta = tb; tb = tmp; }
                        if (ta > t1) t1 = ta;
                        if (tb < t2) t2 = tb;
                        if (t1 > t2) ok = false;
                    }
                    if (!ok) continue;
                    if (left[nd] < 0)
                    {
                        for (int i = 0; i < count[nd]; i++)
                        {
                            int t = order[first[nd] + i];
                            V A = TA(t), B = TB(t), C = TC(t);
                            V e1 = B - A, e2 = C - A;
                            V h = Cross(d, e2);
                            double a = Dot(e1, h);
                            // A ray parallel to the triangle's plane is skipped.
                            if (Math.Abs(a) < 1e-14) continue;
                            double f = 1.0 / a;
                            V s = o - A;
                            double uu = Dot(s, h) * f;
                            // The 1e-9 slack accepts hits that land exactly on an edge, so a ray
                            // through an edge shared by two triangles still hits one of them.
                            if (uu < -1e-9 || uu > 1.0 + 1e-9) continue;
                            V q = Cross(s, e1);
                            double vv2 = Dot(d, q) * f;
                            if (vv2 < -1e-9 || uu + vv2 > 1.0 + 1e-9) continue;
                            double tt1 = Dot(e2, q) * f;
                            // Requiring tt1 > 1e-9 keeps a ray that starts on a surface from
                            // hitting that surface at distance zero.
                            if (tt1 > 1e-9 && tt1 < best)
                            { best = tt1; hit = true; tri = t; bu = 1.0 - uu - vv2; bv = uu; bw = vv2; }
                        }
                    }
                    else
                    {
                        // Children are pushed unordered. Correctness rests on best shrinking t2,
                        // not on the order in which nodes are visited.
                        st[sp++] = left[nd]; st[sp++] = right[nd];
                    }
                }
                if (hit) tt = best;
                return hit;
            }

            /// <summary>
            /// Tests the regions around vertex a, vertex b, edge ab, vertex c, edge ac and edge bc
            /// in turn, then falls back to the interior. u, v and w weight a, b and c. For a =
            /// (0,0,0), b = (1,0,0), c = (0,1,0) and p = (2,-1,0): d1 = 2 and d2 = -1 skip a; d3 =
            /// 1 and d4 = -1 return b.
            /// </summary>
            private static V ClosestTri(V p, V a, V b, V c, out double u, out double v, out double w)
            {
                V ab = b - a, ac = c - a, ap = p - a;
                double d1 = Dot(ab, ap), d2 = Dot(ac, ap);
                if (d1 <= 0 && d2 <= 0) { u = 1; v = 0; w = 0; return a; }
                V bp = p - b;
                double d3 = Dot(ab, bp), d4 = Dot(ac, bp);
                if (d3 >= 0 && d4 <= d3) { u = 0; v = 1; w = 0; return b; }
                double vc = d1 * d4 - d3 * d2;
                if (vc <= 0 && d1 >= 0 && d3 <= 0) { double t = d1 / (d1 - d3); u = 1 - t; v = t; w = 0; return a + ab * t; }
                V cp2 = p - c;
                double d5 = Dot(ab, cp2), d6 = Dot(ac, cp2);
                if (d6 >= 0 && d5 <= d6) { u = 0; v = 0; w = 1; return c; }
                double vb = d5 * d2 - d1 * d6;
                if (vb <= 0 && d2 >= 0 && d6 <= 0) { double t = d2 / (d2 - d6); u = 1 - t; v = 0; w = t; return a + ac * t; }
                double va = d3 * d6 - d5 * d4;
                if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0)
                { double t = (d4 - d3) / ((d4 - d3) + (d5 - d6)); u = 0; v = 1 - t; w = t; return b + (c - b) * t; }
                double denom = 1.0 / (va + vb + vc);
                v = vb * denom; w = vc * denom; u = 1 - v - w;
                return a + ab * v + ac * w;
            }

            /// <summary>
            /// maxD is squared, so a negative value acts like its absolute value. A triangle
            /// exactly at distance maxD is not found, because the comparison is strict.
            /// </summary>
            public bool Closest(V p, double maxD, out int tri,
                out double bu, out double bv, out double bw, out V cp)
            {
                tri = -1; bu = bv = bw = 0; cp = p;
                if (n == 0) return false;
                double best = maxD * maxD; bool hit = false;
                int[] st = new int[64]; int sp = 0;
                st[sp++] = 0;
                while (sp > 0)
                {
                    int nd = st[--sp];
                    // A box farther than the best squared distance cannot hold a closer point.
                    if (BoxD2(bmin, bmax, nd, p) > best) continue;
                    if (left[nd] < 0)
                    {
                        for (int i = 0; i < count[nd]; i++)
                        {
                            int t = order[first[nd] + i];
                            double u, v, w;
                            V q = ClosestTri(p, TA(t), TB(t), TC(t), out u, out v, out w);
                            V df = p - q;
                            double d2 = Dot(df, df);
                            if (d2 < best)
                            { best = d2; hit = true; tri = t; bu = u; bv = v; bw = w; cp = q; }
                        }
                    }
                    else
                    {
                        double d1 = BoxD2(bmin, bmax, left[nd], p), d2 = BoxD2(bmin, bmax, right[nd], p);
                        // The nearer child is pushed last so it is popped first, shrinking best
                        // early and pruning more of the farther subtree.
                        if (d1 < d2) { st[sp++] = right[nd]; st[sp++] = left[nd]; }
                        else { st[sp++] = left[nd]; st[sp++] = right[nd]; }
                    }
                }
                return hit;
            }
        }
    }
}
