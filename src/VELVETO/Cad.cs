/*
 * Projects a triangle mesh into a 2D view frame, finds its boundary, silhouette and crease edges,
 * cuts them where other triangles cross them, and marks each piece visible or hidden by comparing
 * depths against covering triangles. Project stores the chained, merged and optionally simplified
 * or dashed polylines in a locked static table and returns an integer handle. Stats, Bounds and
 * Lines read that result by handle, and Free drops it. Chain, MergeOpen, Simplify and Dashes
 * post-process the segments in that order. WriteDxf separately serializes a flat record array as
 * an R12 DXF text file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace VELVETO
{
    /// <summary>
    /// All state lives in the static results table and the handle counter; Project, Free, Stats,
    /// Bounds and Lines go through that table, while Version and WriteDxf do not touch it.
    /// </summary>
    public static class Cad
    {
        // Parameter-String-Mini-Parser. Format "key=value;key=value".
        private sealed class Prm
        {
            /// <summary>
            /// Keys are compared case-sensitively after trimming; a key given twice keeps its last
            /// parsable value.
            /// </summary>
            private readonly Dictionary<string, double> d = new Dictionary<string, double>();
            public Prm(string s)
            {
                // Example: "crease=45; simplify=0.1;;x" yields crease=45 and simplify=0.1, because
                // the split drops the empty entry and "x" has no '='.
                if (string.IsNullOrEmpty(s)) return;
                foreach (string part in s.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int i = part.IndexOf('=');
                    double v;
                    // Values are parsed with the invariant culture and the Float style, so a
                    // decimal point is required whatever the host locale; "1,5" fails and that key
                    // is skipped, as is an entry whose '=' comes first.
                    if (i > 0 && double.TryParse(part.Substring(i + 1).Trim(),
                                                 NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                        d[part.Substring(0, i).Trim()] = v;
                }
            }
            /// <summary>
            /// Returns def when the key was absent or its value did not parse.
            /// </summary>
            public double G(string k, double def) { double v; return d.TryGetValue(k, out v) ? v : def; }
        }

        /// <summary>
        /// Maps handles returned by Project to their results; every access locks the dictionary
        /// itself.
        /// </summary>
        private static readonly Dictionary<int, Result> results = new Dictionary<int, Result>();
        /// <summary>
        /// Handles start at 1 and only grow, incremented under the results lock.
        /// </summary>
        private static int next = 1;

        private sealed class Result
        {
            // [0] sichtbare, [1] verdeckte Linien
            public List<double[]>[] layers = new[] { new List<double[]>(), new List<double[]>() };
            /// <summary>
            /// Runs parallel to layers: closed[k][i] tells whether layers[k][i] is a closed loop.
            /// </summary>
            public List<bool>[] closed = new[] { new List<bool>(), new List<bool>() };
            public string stats = "";
            /// <summary>
            /// Holds minx, miny, maxx, maxy in view coordinates.
            /// </summary>
            public double[] bbox = new double[4];
        }

        /// <summary>
        /// pts is a flat x,y array; a closed loop does not repeat its first point at the end.
        /// </summary>
        private sealed class Poly
        {
            public double[] pts;
            public bool closed;
        }

        /// <summary>
        /// One straight piece of an edge in view coordinates, together with whether a nearer
        /// triangle covers it.
        /// </summary>
        private struct Seg
        {
            public double ax, ay, bx, by;
            public bool hidden;
        }

        public static string Version() { return "1.0"; }

        /// <summary>
        /// Removing an unknown handle does nothing.
        /// </summary>
        public static void Free(int id) { lock (results) { results.Remove(id); } }

        // The table is read under the same lock that Project and Free write it under.
        private static Result Find(int id) { lock (results) { return results[id]; } }

        /// <summary>
        /// Find uses the dictionary indexer, so a freed or unknown handle throws
        /// KeyNotFoundException here and in Bounds and Lines.
        /// </summary>
        public static string Stats(int id) { return Find(id).stats; }

        public static float[] Bounds(int id)
        {
            double[] b = Find(id).bbox;
            // Narrowed to float for the caller, in the order minx, miny, maxx, maxy.
            return new[] { (float)b[0], (float)b[1], (float)b[2], (float)b[3] };
        }

        // Linien eines Layers: [count, closed, x0,y0, ...] wiederholend.
        public static float[] Lines(int id, int layer)
        {
            Result r = Find(id);
            List<float> o = new List<float>();
            for (int l = 0; l < r.layers[layer].Count; l++)
            {
                double[] pl = r.layers[layer][l];
                // Each polyline becomes a header of point count and closed flag (1 or 0) followed
                // by its x,y pairs; a closed triangle yields 3, 1, x0, y0, x1, y1, x2, y2.
                o.Add(pl.Length / 2);
                o.Add(r.closed[layer][l] ? 1 : 0);
                for (int j = 0; j < pl.Length; j++) o.Add((float)pl[j]);
            }
            return o.ToArray();
        }

        /// <summary>
        /// Order-independent edge key: Key(5,2) and Key(2,5) both give 2*4000003+5, so the two
        /// windings of a shared edge land on the same entry.
        /// </summary>
        private static long Key(long a, long b) { return a < b ? a * 4000003L + b : b * 4000003L + a; }

        /// <summary>
        /// Turns a box into inclusive column and row ranges clamped to the grid; the corners may be
        /// passed in either order.
        /// </summary>
        private static void CellRange(Geo g, double x0, double y0, double x1, double y1,
                                      out int c0, out int c1, out int r0, out int r1)
        {
            c0 = (int)Math.Floor((Math.Min(x0, x1) - g.gx0) / g.gcw);
            c1 = (int)Math.Floor((Math.Max(x0, x1) - g.gx0) / g.gcw);
            r0 = (int)Math.Floor((Math.Min(y0, y1) - g.gy0) / g.gch);
            r1 = (int)Math.Floor((Math.Max(y0, y1) - g.gy0) / g.gch);
            if (c0 < 0) c0 = 0;
            if (r0 < 0) r0 = 0;
            if (c1 >= g.gn) c1 = g.gn - 1;
            if (r1 >= g.gn) r1 = g.gn - 1;
        }

        /// <summary>
        /// Collects the triangles listed in any cell under the segment's bounding box grown by pad.
        /// The HashSet removes triangles registered in several cells. This is only a coarse filter,
        /// and callers still test each triangle exactly.
        /// </summary>
        private static List<int> Candidates(Geo g, double x0, double y0, double x1, double y1, double pad)
        {
            int c0, c1, r0, r1;
            CellRange(g, x0 - pad, y0 - pad, x1 + pad, y1 + pad, out c0, out c1, out r0, out r1);
            HashSet<int> set = new HashSet<int>();
            for (int r = r0; r <= r1; r++)
                for (int c = c0; c <= c1; c++)
                {
                    List<int> cell = g.grid[r * g.gn + c];
                    if (cell != null) foreach (int t in cell) set.Add(t);
                }
            return new List<int>(set);
        }

        // Baryzentrischer Inside-Test mit interpolierter Tiefe.
        private static bool Inside(Geo g, int t, double px, double py, double tol, out double depth)
        {
            depth = 0;
            double ax = g.x[g.a[t]], ay = g.y[g.a[t]];
            double bx = g.x[g.b[t]], by = g.y[g.b[t]];
            double cx = g.x[g.c[t]], cy = g.y[g.c[t]];
            double d = (by - cy) * (ax - cx) + (cx - bx) * (ay - cy);
            // A triangle seen edge-on has zero projected area and contains nothing.
            if (Math.Abs(d) < 1e-18) return false;
            double w0 = ((by - cy) * (px - cx) + (cx - bx) * (py - cy)) / d;
            double w1 = ((cy - ay) * (px - cx) + (ax - cx) * (py - cy)) / d;
            double w2 = 1 - w0 - w1;
            if (w0 < tol || w1 < tol || w2 < tol) return false;
            depth = w0 * g.z[g.a[t]] + w1 * g.z[g.b[t]] + w2 * g.z[g.c[t]];
            return true;
        }

        /// <summary>
        /// Intersects segment AB with CD and returns t as the parameter along AB. Hits within 1e-9
        /// of AB's own ends are rejected because callers already hold 0 and 1 as split points,
        /// while CD's endpoints are accepted with a small tolerance on u.
        /// </summary>
        private static bool SegSeg(double ax, double ay, double bx, double by,
                                   double cx, double cy, double dx, double dy, out double t)
        {
            t = 0;
            double r1 = bx - ax, r2 = by - ay, s1 = dx - cx, s2 = dy - cy;
            double d = r1 * s2 - r2 * s1;
            // Parallel or collinear segments report no hit.
            if (Math.Abs(d) < 1e-18) return false;
            double tA = ((cx - ax) * s2 - (cy - ay) * s1) / d;
            double u = ((cx - ax) * r2 - (cy - ay) * r1) / d;
            if (tA <= 1e-9 || tA >= 1 - 1e-9 || u < -1e-9 || u > 1 + 1e-9) return false;
            t = tA;
            return true;
        }

        /// <summary>
        /// Deduplicated view-space mesh: x and y are screen coordinates and z is depth along the
        /// frame's forward axis; a, b and c index triangle corners into these arrays.
        /// </summary>
        private sealed class Geo
        {
            public double[] x, y, z;
            public int[] a, b, c; // Weltindex-Dreiecke
            public int nt;
            public double[] nz;       // z-Komponente der Flächennormale je Tri
            public double[] n3;       // packed x,y,z je Tri
            public double minx, maxx, miny, maxy, diag;
            /// <summary>
            /// Row-major gn-by-gn cells over the projected bounds, each listing the triangles whose
            /// 2D box touches it; empty cells stay null.
            /// </summary>
            public List<int>[] grid;
            public int gn;
            public double gx0, gy0, gcw, gch;
        }

        // Projektion, Kantenklassifikation, Edge Split und Sichtbarkeitstest.
        public static int Project(float[] v, int[] t, double[] frame, string prm)
        {
            // Parameters: mode (0, default 1, or 2), crease angle in degrees (30), simplify
            // tolerance (a non-positive value means a derived one), hidden (0 drops covered lines,
            // 2 dashes them, other values keep them solid), plus dash and gap lengths.
            Prm p = new Prm(prm);
            Stopwatch sw = Stopwatch.StartNew();
            int mode = (int)p.G("mode", 1);
            // The threshold is compared with the dot product of two unit face normals; at 30
            // degrees cosT is about 0.866, so neighbours folding by more than 30 degrees count as
            // a crease.
            double cosT = Math.Cos(p.G("crease", 30) * Math.PI / 180.0);
            double simp = p.G("simplify", 0);
            int hiddenMode = (int)p.G("hidden", 0);
            double dash = p.G("dash", 5), gap = p.G("gap", 2.5);

            // frame holds origin, right, up and forward as twelve doubles. The axes are used as
            // given, so unnormalized or skewed axes scale or shear the drawing.
            double ox = frame[0], oy = frame[1], oz = frame[2];
            double rx = frame[3], ry = frame[4], rz = frame[5];
            double ux = frame[6], uy = frame[7], uz = frame[8];
            double fx = frame[9], fy = frame[10], fz = frame[11];

            int vc = v.Length / 3;
            double[] vu = new double[vc], vv = new double[vc], vd = new double[vc];
            double minx = 1e30, maxx = -1e30, miny = 1e30, maxy = -1e30, minz = 1e30, maxz = -1e30;
            // Each vertex is written in frame coordinates as dot products: u along right, v along
            // up, depth along forward. This is orthographic, with no perspective divide.
            for (int i = 0; i < vc; i++)
            {
                double dx = v[i * 3] - ox, dy = v[i * 3 + 1] - oy, dz = v[i * 3 + 2] - oz;
                vu[i] = dx * rx + dy * ry + dz * rz;
                vv[i] = dx * ux + dy * uy + dz * uz;
                vd[i] = dx * fx + dy * fy + dz * fz;
                if (vu[i] < minx) minx = vu[i]; if (vu[i] > maxx) maxx = vu[i];
                if (vv[i] < miny) miny = vv[i]; if (vv[i] > maxy) maxy = vv[i];
                if (vd[i] < minz) minz = vd[i]; if (vd[i] > maxz) maxz = vd[i];
            }
            // The 3D diagonal of the view-space bounds sets every tolerance, which keeps results
            // independent of model units; an empty or single-point mesh falls back to 1.
            double diag = Math.Sqrt((maxx - minx) * (maxx - minx) + (maxy - miny) * (maxy - miny) +
                                    (maxz - minz) * (maxz - minz));
            if (diag < 1e-12) diag = 1;
            // With diag 1000, eps is 0.001 and tol is about 0.0001.
            double eps = diag * 1e-6;
            double tol = diag * 1e-7 + 1e-9;

            // Vertex-Dedup + degenerierte Tris raus
            Dictionary<Tuple<long, long, long>, int> dedup = new Dictionary<Tuple<long, long, long>, int>();
            int[] map = new int[vc];
            List<double> gx = new List<double>(), gy = new List<double>(), gz = new List<double>();
            for (int i = 0; i < vc; i++)
            {
                // Vertices are snapped to an eps lattice, and those with equal rounded coordinates
                // share the first one's id and exact position. With eps 0.001, the values 1.0004
                // and 0.9996 both round to 1000 and merge.
                var k = Tuple.Create((long)Math.Round(vu[i] / eps),
                                     (long)Math.Round(vv[i] / eps),
                                     (long)Math.Round(vd[i] / eps));
                int id;
                if (!dedup.TryGetValue(k, out id))
                {
                    id = gx.Count;
                    dedup[k] = id;
                    gx.Add(vu[i]); gy.Add(vv[i]); gz.Add(vd[i]);
                }
                map[i] = id;
            }
            Geo geo = new Geo();
            geo.x = gx.ToArray(); geo.y = gy.ToArray(); geo.z = gz.ToArray();
            geo.diag = diag;

            List<int> ga = new List<int>(), gb = new List<int>(), gc = new List<int>();
            List<double> gnz = new List<double>(), gn3 = new List<double>();
            // Index triples are read in threes and a trailing partial triple is ignored. Triangles
            // that collapsed in dedup or have near-zero area are dropped, so geo triangle numbers
            // differ from input order.
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                int a = map[t[i]], b = map[t[i + 1]], c = map[t[i + 2]];
                if (a == b || b == c || a == c) continue;
                double e1x = geo.x[b] - geo.x[a], e1y = geo.y[b] - geo.y[a], e1z = geo.z[b] - geo.z[a];
                double e2x = geo.x[c] - geo.x[a], e2y = geo.y[c] - geo.y[a], e2z = geo.z[c] - geo.z[a];
                // The cross product e1×e2 gives the normal; the sign of its depth component tells
                // whether the face points along or against the forward axis.
                double nx = e1y * e2z - e1z * e2y, ny = e1z * e2x - e1x * e2z, nz = e1x * e2y - e1y * e2x;
                double len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                if (len < 1e-18) continue;
                ga.Add(a); gb.Add(b); gc.Add(c); gnz.Add(nz / len);
                gn3.Add(nx / len); gn3.Add(ny / len); gn3.Add(nz / len);
            }
            geo.a = ga.ToArray(); geo.b = gb.ToArray(); geo.c = gc.ToArray();
            geo.nz = gnz.ToArray(); geo.n3 = gn3.ToArray(); geo.nt = geo.a.Length;
            geo.minx = minx; geo.maxx = maxx; geo.miny = miny; geo.maxy = maxy;

            // Aims at about two triangles per cell, capped at 400 per side: 800 triangles give
            // ceil(sqrt(400)) = 20, so a 20x20 grid.
            geo.gn = Math.Max(1, Math.Min(400, (int)Math.Ceiling(Math.Sqrt(Math.Max(1, geo.nt) / 2.0))));
            geo.gx0 = minx - eps; geo.gy0 = miny - eps;
            // The grid covers the projected bounds padded by eps, and the 1e-12 floor keeps cell
            // sizes nonzero when the projection is flat in one axis.
            geo.gcw = Math.Max(1e-12, (maxx - minx + 2 * eps) / geo.gn);
            geo.gch = Math.Max(1e-12, (maxy - miny + 2 * eps) / geo.gn);
            geo.grid = new List<int>[geo.gn * geo.gn];
            // Each triangle goes into every cell that its 2D bounding box overlaps.
            for (int ti = 0; ti < geo.nt; ti++)
            {
                double tx0 = Math.Min(geo.x[geo.a[ti]], Math.Min(geo.x[geo.b[ti]], geo.x[geo.c[ti]]));
                double tx1 = Math.Max(geo.x[geo.a[ti]], Math.Max(geo.x[geo.b[ti]], geo.x[geo.c[ti]]));
                double ty0 = Math.Min(geo.y[geo.a[ti]], Math.Min(geo.y[geo.b[ti]], geo.y[geo.c[ti]]));
                double ty1 = Math.Max(geo.y[geo.a[ti]], Math.Max(geo.y[geo.b[ti]], geo.y[geo.c[ti]]));
                int cc0, cc1, rr0, rr1;
                CellRange(geo, tx0, ty0, tx1, ty1, out cc0, out cc1, out rr0, out rr1);
                for (int r = rr0; r <= rr1; r++)
                    for (int c = cc0; c <= cc1; c++)
                    {
                        int idx = r * geo.gn + c;
                        if (geo.grid[idx] == null) geo.grid[idx] = new List<int>();
                        geo.grid[idx].Add(ti);
                    }
            }

            // Edge Split + Sichtbarkeits-Klassifikation
            Dictionary<long, int[]> edges = new Dictionary<long, int[]>();
            // Edge record: endpoints, first triangle, second triangle (-1 until seen) and use
            // count. Only the first two triangles are stored, and further ones just raise the
            // count.
            for (int ti = 0; ti < geo.nt; ti++)
            {
                int[] tv = new[] { geo.a[ti], geo.b[ti], geo.c[ti] };
                for (int k = 0; k < 3; k++)
                {
                    int i0 = tv[k], i1 = tv[(k + 1) % 3];
                    long ek = Key(i0, i1);
                    int[] e;
                    if (!edges.TryGetValue(ek, out e)) { e = new[] { i0, i1, ti, -1, 1 }; edges[ek] = e; }
                    else { if (e[4] == 1) e[3] = ti; e[4]++; }
                }
            }
            List<int[]> cand = new List<int[]>();
            int silh = 0, bnd = 0, crease = 0;
            // Count 1 marks a boundary. Count 2 marks a silhouette when the faces' depth-normal
            // signs differ or exactly one face is edge-on, and otherwise a crease if the fold
            // exceeds the angle. Counts above 2 are treated as creases.
            foreach (var kv in edges)
            {
                int[] e = kv.Value;
                bool keepEdge = false, hidden = false;
                if (e[4] == 1) { keepEdge = true; bnd++; }
                else if (e[4] == 2)
                {
                    double z0 = geo.nz[e[2]], z1 = geo.nz[e[3]];
                    double d = geo.n3[e[2] * 3] * geo.n3[e[3] * 3] +
                               geo.n3[e[2] * 3 + 1] * geo.n3[e[3] * 3 + 1] +
                               geo.n3[e[2] * 3 + 2] * geo.n3[e[3] * 3 + 2];
                    int sg0 = z0 < -1e-9 ? -1 : (z0 > 1e-9 ? 1 : 0);
                    int sg1 = z1 < -1e-9 ? -1 : (z1 > 1e-9 ? 1 : 0);
                    if (sg0 * sg1 < 0 || (sg0 != 0 && sg1 == 0) || (sg0 == 0 && sg1 != 0))
                    { keepEdge = true; silh++; }
                    else if (d < cosT) { hidden = true; crease++; }
                }
                else { hidden = true; crease++; }
                // Boundary and silhouette edges become candidates with flag 1; creases join only
                // when mode is not 0.
                if (keepEdge || (hidden && mode != 0))
                    cand.Add(new[] { e[0], e[1], e[2], e[3], keepEdge ? 1 : 0 });
            }

            List<Seg> rawSegs = new List<Seg>();
            int cn = cand.Count;
            List<Seg>[] perCand = new List<Seg>[cn];
            // Cuts one candidate edge at every parameter where it crosses a nearby triangle's
            // projected edge or passes through its plane. Visibility is then constant within each
            // piece and can be judged at the piece's midpoint.
            Action<int> work = ci =>
            {
                int[] ce = cand[ci];
                double sx = geo.x[ce[0]], sy = geo.y[ce[0]], sz = geo.z[ce[0]];
                double ex = geo.x[ce[1]], ey = geo.y[ce[1]], ez = geo.z[ce[1]];
                // Each call writes only its own perCand slot and only reads geo and cand, so the
                // parallel loop shares no written state.
                List<Seg> list = perCand[ci] = new List<Seg>();
                double elen = Math.Sqrt((ex - sx) * (ex - sx) + (ey - sy) * (ey - sy));
                // An edge seen nearly end-on, shorter than eps on screen, yields nothing.
                if (elen < eps) return;
                List<int> c0 = Candidates(geo, sx, sy, ex, ey, eps * 4);
                List<double> ts = new List<double> { 0, 1 };
                foreach (int cti in c0)
                {
                    int ta = geo.a[cti], tb = geo.b[cti], tc = geo.c[cti];
                    int[][] elist = { new[] { ta, tb }, new[] { tb, tc }, new[] { tc, ta } };
                    foreach (int[] ed in elist)
                    {
                        double tt;
                        if (SegSeg(sx, sy, ex, ey, geo.x[ed[0]], geo.y[ed[0]], geo.x[ed[1]], geo.y[ed[1]], out tt))
                            ts.Add(tt);
                    }
                    // sd and ed1 are signed distances of the edge ends from the triangle's plane,
                    // and a sign change gives the crossing parameter; sd=2 and ed1=-1 give tt=2/3.
                    // Triangles seen almost edge-on are skipped.
                    double n0 = geo.n3[cti * 3], n1 = geo.n3[cti * 3 + 1], n2 = geo.n3[cti * 3 + 2];
                    if (Math.Abs(n2) > 1e-9)
                    {
                        double sd = n0 * (sx - geo.x[ta]) + n1 * (sy - geo.y[ta]) + n2 * (sz - geo.z[ta]);
                        double ed1 = n0 * (ex - geo.x[ta]) + n1 * (ey - geo.y[ta]) + n2 * (ez - geo.z[ta]);
                        if ((sd < 0) != (ed1 < 0) && Math.Abs(ed1 - sd) > 1e-18)
                        {
                            double tt = sd / (sd - ed1);
                            if (tt > 1e-9 && tt < 1 - 1e-9) ts.Add(tt);
                        }
                    }
                }
                ts.Sort();
                double dirx = (ex - sx) / elen, diry = (ey - sy) / elen;
                // Sideways probe distance for mode 0, at least 20 eps.
                double dprobe = Math.Max(eps * 20, diag * 2e-6);
                for (int i = 0; i + 1 < ts.Count; i++)
                {
                    double t0b = ts[i], t1b = ts[i + 1];
                    // Pieces shorter than half an eps are skipped, including the zero-length ones
                    // left by repeated split parameters.
                    if ((t1b - t0b) * elen < eps * 0.5) continue;
                    double tm = (t0b + t1b) / 2;
                    double midx = sx + (ex - sx) * tm, midy = sy + (ey - sy) * tm, midz = sz + (ez - sz) * tm;
                    // Mode 0 keeps a piece only when exactly one side of it, probed dprobe away at
                    // right angles to the edge, falls inside some projected triangle. This traces
                    // the outline of the projected shape, ignores depth and marks nothing hidden.
                    if (mode == 0)
                    {
                        double px = -diry, py = dirx;
                        bool a1 = false, a2 = false;
                        foreach (int cti in c0)
                        {
                            double dd;
                            if (!a1 && Inside(geo, cti, midx + px * dprobe, midy + py * dprobe, 1e-7, out dd)) a1 = true;
                            if (!a2 && Inside(geo, cti, midx - px * dprobe, midy - py * dprobe, 1e-7, out dd)) a2 = true;
                            if (a1 && a2) break;
                        }
                        if (a1 != a2)
                            list.Add(new Seg { ax = sx + (ex - sx) * t0b, ay = sy + (ey - sy) * t0b,
                                               bx = sx + (ex - sx) * t1b, by = sy + (ey - sy) * t1b, hidden = false });
                        continue;
                    }
                    bool cov = false;
                    // A piece is covered when a triangle strictly contains its midpoint at a depth
                    // smaller than the midpoint's by more than 20 tol, so smaller depth is treated
                    // as nearer.
                    if (mode == 1 || hiddenMode > 0)
                        foreach (int cti in c0)
                        {
                            double dd;
                            if (Inside(geo, cti, midx, midy, 1e-9, out dd) && dd < midz - tol * 20) { cov = true; break; }
                        }
                    // With hidden 0, mode 2 keeps every piece as visible and mode 1 drops covered
                    // pieces. With hidden above 0, covered pieces are kept and marked hidden.
                    if (mode == 2 && hiddenMode == 0) cov = false;
                    if (cov && mode == 1 && hiddenMode == 0) continue;
                    list.Add(new Seg { ax = sx + (ex - sx) * t0b, ay = sy + (ey - sy) * t0b,
                                       bx = sx + (ex - sx) * t1b, by = sy + (ey - sy) * t1b, hidden = cov });
                }
            };
            // Above 200 candidates the work runs on the thread pool. The pieces are then gathered
            // in candidate order, so output order does not depend on scheduling.
            if (cn > 200) System.Threading.Tasks.Parallel.For(0, cn, work);
            else for (int ci = 0; ci < cn; ci++) work(ci);
            foreach (List<Seg> l in perCand) if (l != null) rawSegs.AddRange(l);

            Result res = new Result();
            int pieces = rawSegs.Count;
            // hidp 0 builds the visible layer and hidp 1 the hidden layer. Chaining snaps at 4 eps
            // and merging at 40 eps, and a non-positive simplify value falls back to 2 eps.
            for (int hidp = 0; hidp < 2; hidp++)
            {
                List<Seg> part = new List<Seg>();
                foreach (Seg s in rawSegs) if (hidp == 1 == s.hidden) part.Add(s);
                List<Poly> polys = Chain(part, eps * 4, simp > 0 ? simp : eps * 2);
                // Dashed hidden lines skip merging and are cut into open dash pieces instead.
                if (!(hidp == 1 && hiddenMode == 2))
                    polys = MergeOpen(polys, eps * 40, simp > 0 ? simp : eps * 2);
                foreach (Poly po in polys)
                {
                    if (hidp == 1 && hiddenMode == 2)
                    {
                        foreach (double[] d in Dashes(po.pts, po.closed, dash, gap))
                        { res.layers[1].Add(d); res.closed[1].Add(false); }
                        continue;
                    }
                    res.layers[hidp].Add(po.pts);
                    res.closed[hidp].Add(po.closed);
                }
            }
            // The bounds cover visible polylines only; when there are none, the projected mesh
            // bounds are used.
            double bx0 = 1e30, by0 = 1e30, bx1 = -1e30, by1 = -1e30;
            foreach (double[] pl in res.layers[0])
                for (int i = 0; i + 1 < pl.Length; i += 2)
                {
                    if (pl[i] < bx0) bx0 = pl[i];
                    if (pl[i] > bx1) bx1 = pl[i];
                    if (pl[i + 1] < by0) by0 = pl[i + 1];
                    if (pl[i + 1] > by1) by1 = pl[i + 1];
                }
            if (bx0 > bx1) { bx0 = minx; bx1 = maxx; by0 = miny; by1 = maxy; }
            res.bbox = new[] { bx0, by0, bx1, by1 };
            // Uses the same key=value;... form that Prm parses.
            res.stats = "triangles=" + geo.nt + ";edges=" + edges.Count + ";silhouette=" + silh +
                        ";boundary=" + bnd + ";crease=" + crease + ";candidates=" + cn + ";pieces=" + pieces +
                        ";polylines=" + res.layers[0].Count + ";hiddenPolylines=" + res.layers[1].Count +
                        ";ms=" + sw.ElapsedMilliseconds;

            // The id is allocated and stored inside one lock, so concurrent Project calls get
            // distinct handles.
            lock (results) { int rid = next++; results[rid] = res; return rid; }
        }

        // Segmente deduplizieren, Endpunkte snappen und zu Polylinien verketten
        private static List<Poly> Chain(List<Seg> segs, double eps, double simp)
        {
            // Runs are grown only through points shared by exactly two segments, so a point with
            // one, three or more segments ends a run and T-junctions split polylines.
            List<Poly> polys = new List<Poly>();
            int n = segs.Count;
            if (n == 0) return polys;
            HashSet<string> seen = new HashSet<string>();
            List<Seg> dedupd = new List<Seg>();
            foreach (Seg s in segs)
            {
                // The dedup key is the snapped endpoint pair in canonical order, so a segment and
                // its reverse count once; a segment that snaps to a single point is dropped.
                long k1 = (long)Math.Round(s.ax / eps), k2 = (long)Math.Round(s.ay / eps);
                long k3 = (long)Math.Round(s.bx / eps), k4 = (long)Math.Round(s.by / eps);
                if (k1 == k3 && k2 == k4) continue;
                string key = (k1 < k3 || (k1 == k3 && k2 < k4))
                             ? k1 + "," + k2 + "," + k3 + "," + k4
                             : k3 + "," + k4 + "," + k1 + "," + k2;
                if (seen.Add(key)) dedupd.Add(s);
            }
            n = dedupd.Count;
            Func<double, double, string> keyf = (x, y) =>
                Math.Round(x / eps) + "," + Math.Round(y / eps);
            Dictionary<string, List<int>> adj = new Dictionary<string, List<int>>();
            for (int i = 0; i < n; i++)
            {
                string k0 = keyf(dedupd[i].ax, dedupd[i].ay), k1 = keyf(dedupd[i].bx, dedupd[i].by);
                foreach (string kk in new[] { k0, k1 })
                {
                    List<int> l;
                    if (!adj.TryGetValue(kk, out l)) { l = new List<int>(); adj[kk] = l; }
                    l.Add(i);
                }
            }
            bool[] used = new bool[n];
            // Each unused segment seeds a run that grows first at its tail (end 0), then at its
            // head (end 1).
            for (int i = 0; i < n; i++)
            {
                if (used[i]) continue;
                used[i] = true;
                LinkedList<double[]> run = new LinkedList<double[]>();
                run.AddLast(new[] { dedupd[i].ax, dedupd[i].ay });
                run.AddLast(new[] { dedupd[i].bx, dedupd[i].by });
                int end = 0;
                while (end < 2)
                {
                    double[] cur = end == 0 ? run.Last.Value : run.First.Value;
                    string k = keyf(cur[0], cur[1]);
                    List<int> lst;
                    if (adj.TryGetValue(k, out lst) && lst.Count == 2)
                    {
                        int nxt = -1;
                        foreach (int j in lst) if (!used[j]) nxt = j;
                        if (nxt >= 0)
                        {
                            used[nxt] = true;
                            double[] anx = new[] { dedupd[nxt].ax, dedupd[nxt].ay };
                            double[] bnx = new[] { dedupd[nxt].bx, dedupd[nxt].by };
                            // The next segment may point either way, and its far end is the
                            // endpoint whose key differs from the current one.
                            double[] nx = keyf(anx[0], anx[1]) == k ? bnx : anx;
                            if (end == 0) run.AddLast(nx); else run.AddFirst(nx);
                            continue;
                        }
                    }
                    end++;
                }
                List<double[]> pl = new List<double[]>(run);
                // A run whose first and last points snap together is closed, and the duplicated
                // end is removed. Two points cannot form a loop, and neither can a run that
                // simplification reduces to two.
                bool closed = pl.Count > 2 && keyf(pl[0][0], pl[0][1]) == keyf(pl[pl.Count - 1][0], pl[pl.Count - 1][1]);
                if (closed) pl.RemoveAt(pl.Count - 1);
                pl = Simplify(pl, closed, simp);
                if (pl.Count < 2) continue;
                double[] flat = new double[pl.Count * 2];
                for (int k = 0; k < pl.Count; k++) { flat[k * 2] = pl[k][0]; flat[k * 2 + 1] = pl[k][1]; }
                polys.Add(new Poly { pts = flat, closed = closed && pl.Count > 2 });
            }
            return polys;
        }

        // Chain-Endpoints coincident -> eine Linie
        private static List<Poly> MergeOpen(List<Poly> polys, double tol, double simp)
        {
            // Joins open polylines whose ends lie within tol of each other and repeats until a
            // pass joins nothing. Each pass rebuilds the endpoint list and makes at most one join,
            // with a quadratic endpoint search. With more than 4000 polylines, the input comes
            // back unchanged.
            List<Poly> o = new List<Poly>(polys);
            if (o.Count > 4000) return o;
            double tol2 = tol * tol;
            bool merged = true;
            while (merged)
            {
                merged = false;
                List<int> poi = new List<int>();
                List<bool> isHead = new List<bool>();
                List<double> px = new List<double>(), py = new List<double>();
                for (int p = 0; p < o.Count; p++)
                {
                    if (o[p].closed) continue;
                    double[] pts = o[p].pts;
                    int n = pts.Length / 2;
                    if (n < 2) continue;
                    poi.Add(p); isHead.Add(true); px.Add(pts[0]); py.Add(pts[1]);
                    poi.Add(p); isHead.Add(false); px.Add(pts[(n - 1) * 2]); py.Add(pts[(n - 1) * 2 + 1]);
                }
                for (int i = 0; i < poi.Count && !merged; i++)
                {
                    int hit = -1, count = 0;
                    for (int j = 0; j < poi.Count; j++)
                    {
                        if (j == i) continue;
                        double dxx = px[j] - px[i], dyy = py[j] - py[i];
                        if (dxx * dxx + dyy * dyy <= tol2) { count++; hit = j; }
                    }
                    // An end merges only when exactly one other end is near it, so junctions of
                    // three or more ends stay apart. A polyline's two ends are not joined to each
                    // other, and the pair is acted on only from its lower index.
                    if (count != 1) continue;
                    if (poi[hit] == poi[i]) continue;
                    int ai = poi[i], bi = poi[hit];
                    if (hit < i) continue; // symmetric pair handled once
                    List<double[]> pa = new List<double[]>(), pb = new List<double[]>();
                    double[] A = o[ai].pts, B = o[bi].pts;
                    for (int k = 0; k < A.Length / 2; k++) pa.Add(new[] { A[k * 2], A[k * 2 + 1] });
                    for (int k = 0; k < B.Length / 2; k++) pb.Add(new[] { B[k * 2], B[k * 2 + 1] });
                    // pa is turned so its matching end comes last and pb so its matching end comes
                    // first, and pb's first point is dropped as a duplicate. If A's tail meets B's
                    // head, neither is reversed and the result is A followed by B without its
                    // first point.
                    if (isHead[i]) pa.Reverse();
                    if (!isHead[hit]) pb.Reverse();
                    pa.AddRange(pb.GetRange(1, pb.Count - 1));
                    double dxx2 = pa[0][0] - pa[pa.Count - 1][0], dyy2 = pa[0][1] - pa[pa.Count - 1][1];
                    bool closed = pa.Count > 2 && dxx2 * dxx2 + dyy2 * dyy2 <= tol2;
                    if (closed) pa.RemoveAt(pa.Count - 1);
                    pa = Simplify(pa, closed, simp);
                    if (pa.Count < 2) continue;
                    double[] flat = new double[pa.Count * 2];
                    for (int k = 0; k < pa.Count; k++) { flat[k * 2] = pa[k][0]; flat[k * 2 + 1] = pa[k][1]; }
                    // The larger index is removed first so the smaller one still points at the
                    // right item.
                    o.RemoveAt(Math.Max(ai, bi)); o.RemoveAt(Math.Min(ai, bi));
                    o.Add(new Poly { pts = flat, closed = closed && pa.Count > 2 });
                    merged = true;
                }
            }
            return o;
        }

        /// <summary>
        /// Distance from p to segment ab, with the projection clamped to the segment; for a
        /// zero-length segment it is the distance to a.
        /// </summary>
        private static double PD(double[] p, double[] a, double[] b)
        {
            double dx = b[0] - a[0], dy = b[1] - a[1], L2 = dx * dx + dy * dy;
            if (L2 < 1e-24) return Math.Sqrt((p[0] - a[0]) * (p[0] - a[0]) + (p[1] - a[1]) * (p[1] - a[1]));
            double t = ((p[0] - a[0]) * dx + (p[1] - a[1]) * dy) / L2;
            t = t < 0 ? 0 : (t > 1 ? 1 : t);
            double cx = a[0] + dx * t - p[0], cy = a[1] + dy * t - p[1];
            return Math.Sqrt(cx * cx + cy * cy);
        }

        /// <summary>
        /// Douglas-Peucker step: marks the interior point farthest from chord i0-i1 when it exceeds
        /// tol, then recurses on both halves. The caller must mark both ends beforehand.
        /// </summary>
        private static void DP(List<double[]> pts, int i0, int i1, double tol, bool[] keep)
        {
            if (i1 <= i0 + 1) return;
            double dmax = -1; int idx = -1;
            for (int i = i0 + 1; i < i1; i++)
            {
                double d = PD(pts[i], pts[i0], pts[i1]);
                if (d > dmax) { dmax = d; idx = i; }
            }
            if (dmax > tol) { keep[idx] = true; DP(pts, i0, idx, tol, keep); DP(pts, idx, i1, tol, keep); }
        }

        private static List<double[]> Simplify(List<double[]> pts, bool closed, double tol)
        {
            // Fewer than three points or a non-positive tol return the input list itself.
            if (pts.Count < 3 || tol <= 0) return pts;
            List<double[]> work = new List<double[]>(pts);
            if (closed) work.Add(pts[0]);
            bool[] keep = new bool[work.Count];
            keep[0] = true; keep[work.Count - 1] = true;
            // A closed loop's chord from the first point back to itself has zero length. The loop
            // is therefore split at the point farthest from the first point, where PD with a equal
            // to b gives plain distance, and each half is simplified.
            if (closed && work.Count > 3)
            {
                int anchor = 1; double best2 = -1;
                for (int i = 1; i < work.Count - 1; i++)
                {
                    double d = PD(work[i], work[0], work[0]);
                    if (d > best2) { best2 = d; anchor = i; }
                }
                keep[anchor] = true;
                DP(work, 0, anchor, tol, keep);
                DP(work, anchor, work.Count - 1, tol, keep);
            }
            else DP(work, 0, work.Count - 1, tol, keep);
            List<double[]> o = new List<double[]>();
            for (int i = 0; i < work.Count; i++) if (keep[i]) o.Add(work[i]);
            // Drops the repeated closing point added above.
            if (closed) o.RemoveAt(o.Count - 1);
            return o;
        }

        /// <summary>
        /// Walks the polyline by arc length, alternating dash and gap lengths that carry across
        /// vertices; rem is the length left in the current state. With dash 5 and gap 2.5, a
        /// straight 12-unit line yields dashes 0–5 and 7.5–12.
        /// </summary>
        private static List<double[]> Dashes(double[] pts, bool closed, double dash, double gap)
        {
            List<double[]> outp = new List<double[]>();
            int n = pts.Length / 2;
            List<double[]> ps = new List<double[]>();
            for (int i = 0; i < n; i++) ps.Add(new[] { pts[i * 2], pts[i * 2 + 1] });
            // For a closed loop the first point is appended so the closing edge is dashed too.
            if (closed) ps.Add(ps[0]);
            bool draw = true;
            double rem = dash;
            List<double> seg = new List<double> { ps[0][0], ps[0][1] };
            for (int i = 0; i + 1 < ps.Count; i++)
            {
                double ax = ps[i][0], ay = ps[i][1], bx = ps[i + 1][0], by = ps[i + 1][1];
                double len = Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
                double t = 0;
                while (len - t > rem)
                {
                    t += rem;
                    double px = ax + (bx - ax) * (t / len), py = ay + (by - ay) * (t / len);
                    if (draw)
                    {
                        seg.Add(px); seg.Add(py);
                        outp.Add(seg.ToArray());
                        seg = new List<double>();
                        draw = false; rem = gap;
                    }
                    else
                    {
                        seg = new List<double>(); seg.Add(px); seg.Add(py);
                        draw = true; rem = dash;
                    }
                }
                rem -= len - t;
                if (draw) { seg.Add(bx); seg.Add(by); }
            }
            // A trailing dash is emitted only if it holds at least two points.
            if (draw && seg.Count >= 4) outp.Add(seg.ToArray());
            return outp;
        }

        // ---- DXF-Serialisierung (R12, AC1009)
        public static int WriteDxf(string path, string[] layerNames, int[] layerColors,
                                   double[] recs, string[] texts)
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            StringBuilder sb = new StringBuilder();
            int entities = 0;
            Action<int, string> put = (code, val) =>
            {
                // Every DXF item is a group-code line followed by a value line.
                sb.Append(code.ToString(ci)).Append("\r\n").Append(val).Append("\r\n");
            };
            put(0, "SECTION"); put(2, "HEADER"); put(9, "$ACADVER"); put(1, "AC1009"); put(0, "ENDSEC");
            put(0, "SECTION"); put(2, "TABLES");
            put(0, "TABLE"); put(2, "LAYER"); put(70, layerNames.Length.ToString(ci));
            for (int i = 0; i < layerNames.Length; i++)
            {
                put(0, "LAYER"); put(2, layerNames[i]); put(70, "0"); put(62, layerColors[i].ToString(ci)); put(6, "CONTINUOUS");
            }
            put(0, "ENDTAB"); put(0, "ENDSEC");
            put(0, "SECTION"); put(2, "ENTITIES");
            int pos = 0;
            // Up to nine decimals in invariant culture, without trailing zeros.
            Func<double, string> F = d => d.ToString("0.#########", ci);
            // Kind 1 record: [1, layer, closed, n, then n x,y,z triples]. Kind 2 record: [2,
            // layer, x, y, z, height, rotation, text index]. Any other kind ends parsing, and the
            // records after it are ignored.
            while (pos < recs.Length)
            {
                int kind = (int)recs[pos];
                if (kind == 1)
                {
                    int layer = (int)recs[pos + 1];
                    bool closed = recs[pos + 2] > 0.5;
                    int nv = (int)recs[pos + 3];
                    // Group 66 set to 1 announces that VERTEX entities follow, ended by SEQEND;
                    // group 70 set to 1 marks the polyline closed.
                    put(0, "POLYLINE"); put(8, layerNames[layer]); put(66, "1");
                    put(70, closed ? "1" : "0");
                    for (int v = 0; v < nv; v++)
                    {
                        put(0, "VERTEX"); put(8, layerNames[layer]);
                        put(10, F(recs[pos + 4 + v * 3]));
                        put(20, F(recs[pos + 5 + v * 3]));
                        put(30, F(recs[pos + 6 + v * 3]));
                    }
                    put(0, "SEQEND"); put(8, layerNames[layer]);
                    pos += 4 + nv * 3;
                    entities++;
                }
                else if (kind == 2)
                {
                    int layer = (int)recs[pos + 1];
                    put(0, "TEXT"); put(8, layerNames[layer]);
                    put(10, F(recs[pos + 2])); put(20, F(recs[pos + 3])); put(30, F(recs[pos + 4]));
                    put(40, F(recs[pos + 5]));
                    // The text comes from texts by index, and group 50 carries its rotation.
                    put(1, texts[(int)recs[pos + 7]]);
                    put(50, F(recs[pos + 6]));
                    pos += 8; entities++;
                }
                else break;
            }
            put(0, "ENDSEC"); put(0, "EOF");
            // The whole file is built in memory and written in one call, replacing any existing
            // file at path.
            System.IO.File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
            return entities;
        }
    }
}
