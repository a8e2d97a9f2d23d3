/*
 * Renders a triangle mesh to a PNG thumbnail. Vertices are projected orthographically along a
 * fixed oblique view direction and fitted to a canvas three times the requested size. Each
 * triangle is then rasterized into a depth buffer with flat directional shading, and the canvas is
 * averaged down in 3x3 blocks into the saved bitmap. Render takes flat xyz coordinates, index
 * triples and one packed 0xRRGGBB colour per triangle, and returns how many triangles won at least
 * one pixel.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace VELVETO
{
    public static class Thumb
    {
        // version signature
        public static string Version() { return "1.0"; }

        /// <summary>
        /// Expects col to hold at least one entry per index triple and w, h to be positive; v is
        /// read as consecutive x, y, z floats.
        /// </summary>
        public static int Render(float[] v, int[] t, int[] col, int w, int h, string path)
        {
            // Integer division drops any trailing indices that do not make a full triple.
            int nt = t.Length / 3;
            // With no triangles or fewer than one full vertex, nothing is written to path and 0 is
            // returned.
            if (nt == 0 || v.Length < 9) { return 0; }
            // extents
            int ww = w * 3; int hh = h * 3;
            double xmin = 1e30, ymin = 1e30, zmin = 1e30, xmax = -1e30, ymax = -1e30, zmax = -1e30;
            for (int i = 0; i + 2 < v.Length; i += 3)
            {
                if (v[i] < xmin) xmin = v[i];
                if (v[i] > xmax) xmax = v[i];
                if (v[i + 1] < ymin) ymin = v[i + 1];
                if (v[i + 1] > ymax) ymax = v[i + 1];
                if (v[i + 2] < zmin) zmin = v[i + 2];
                if (v[i + 2] > zmax) zmax = v[i + 2];
            }
            // The bounding-box centre becomes the origin for projection, so the view rotates about
            // the middle of the model.
            double cx = (xmin + xmax) / 2, cy = (ymin + ymax) / 2, cz = (zmin + zmax) / 2;
            // direction from the model toward the camera
            double dx0 = 0.62, dy0 = -0.74, dz0 = 0.50, dn0 = Math.Sqrt(dx0 * dx0 + dy0 * dy0 + dz0 * dz0);
            dx0 /= dn0; dy0 /= dn0; dz0 /= dn0;
            // compute with forward F=(-dx0,-dy0,-dz0), worldUp=(0,0,1)
            double Fx = -dx0, Fy = -dy0, Fz = -dz0;
            // right = normalize(cross(F, worldUp)) = cross(F,(0,0,1)) = (Fy*1 - Fz*0, Fz*0 - Fx*1, Fx*0 - Fy*0) = (Fy, -Fx, 0)
            double rrx = Fy, rry = -Fx, rrz = 0; double rrn = Math.Sqrt(rrx * rrx + rry * rry); rrx /= rrn; rry /= rrn;
            // up = cross(right, F)
            double urx = rry * Fz - rrz * Fy;
            // Right and forward are unit and perpendicular, so their cross product is already unit
            // length and needs no normalizing.
            double ury = rrz * Fx - rrx * Fz;
            double urz = rrx * Fy - rry * Fx;
            // project verts
            int nv = v.Length / 3;
            // sx/sy are screen-plane coordinates along right and up, and sz is the depth along
            // forward used by the z-buffer.
            double[] sx = new double[nv], sy = new double[nv], sz = new double[nv];
            double xxmin = 1e30, xxmax = -1e30, yymin = 1e30, yymax = -1e30;
            for (int i = 0; i < nv; i++)
            {
                double X = v[i * 3] - cx, Y = v[i * 3 + 1] - cy, Z = v[i * 3 + 2] - cz;
                double a = X * rrx + Y * rry + Z * rrz;
                double b = X * urx + Y * ury + Z * urz;
                double c = X * Fx + Y * Fy + Z * Fz; // depth (smaller toward viewer)
                sx[i] = a; sy[i] = b; sz[i] = c;
                if (a < xxmin) xxmin = a; if (a > xxmax) xxmax = a;
                if (b < yymin) yymin = b; if (b > yymax) yymax = b;
            }
            // Clamping each span keeps a mesh that is flat or a single point on screen from
            // dividing by zero.
            double spanx = Math.Max(1e-9, (xxmax - xxmin)), spany = Math.Max(1e-9, (yymax - yymin));
            // The 0.86 factor leaves about a 7% margin on each side; for example ww=300 and
            // spanx=2 give a scale of 129 if that axis is the tighter fit.
            double scale = Math.Min(ww * 0.86 / spanx, hh * 0.86 / spany);
            double offx = ww / 2.0 - (xxmin + xxmax) / 2.0 * scale;
            // The y offset adds rather than subtracts because image rows grow downward, and sy is
            // negated when mapped to pixels.
            double offy = hh / 2.0 + (yymin + yymax) / 2.0 * scale;
            // zbuffer + color
            float[] zbuf = new float[ww * hh];
            int[] imgc = new int[ww * hh];
            // Starting every depth at float.MaxValue lets the first triangle touching a pixel
            // always win it.
            for (int i = 0; i < zbuf.Length; i++) zbuf[i] = float.MaxValue;
            // background vertical gradient dark slate
            for (int y = 0; y < hh; y++)
            {
                double tt = (double)y / hh;
                // At the top row (tt=0) the background is (36,40,47); it fades linearly toward
                // (22,24,29) at the bottom.
                int br = (int)(22 + 14 * (1 - tt));
                int bg2 = (int)(24 + 16 * (1 - tt));
                int bb = (int)(29 + 18 * (1 - tt));
                int bgc = (br << 16) | (bg2 << 8) | bb;
                for (int x = 0; x < ww; x++) imgc[y * ww + x] = bgc;
            }
            // light direction (toward light, normalized)
            double lx = -0.45, ly = -0.55, lz = 0.70;
            double ln = Math.Sqrt(lx * lx + ly * ly + lz * lz); lx /= ln; ly /= ln; lz /= ln;
            int filled = 0;
            for (int ti = 0; ti < nt; ti++)
            {
                int a = t[ti * 3], b = t[ti * 3 + 1], c = t[ti * 3 + 2];
                // Triangles with any out-of-range index are skipped rather than throwing.
                if (a < 0 || b < 0 || c < 0 || a >= nv || b >= nv || c >= nv) continue;
                // face normal in world space
                double e1x = v[b*3]-v[a*3], e1y=v[b*3+1]-v[a*3+1], e1z=v[b*3+2]-v[a*3+2];
                double e2x = v[c*3]-v[a*3], e2y=v[c*3+1]-v[a*3+1], e2z=v[c*3+2]-v[a*3+2];
                double nx = e1y*e2z-e1z*e2y, ny = e1z*e2x-e1x*e2z, nz = e1x*e2y-e1y*e2x;
                double nn = Math.Sqrt(nx*nx+ny*ny+nz*nz);
                // Zero-area triangles have no usable normal and are dropped without counting.
                if (nn < 1e-18) continue; nx/=nn; ny/=nn; nz/=nn;
                if (nx*dx0+ny*dy0+nz*dz0 < 0) { nx=-nx; ny=-ny; nz=-nz; } // flip normal toward camera
                double dot = nx*lx+ny*ly+nz*lz;
                double shade = 0.30 + 0.70 * Math.Max(0.0, dot) + 0.10 * Math.Max(0.0, (nx*dx0+ny*dy0+nz*dz0));
                int base_ = col[ti];
                double rr = ((base_ >> 16) & 255) * shade;
                double gg = ((base_ >> 8) & 255) * shade;
                double bb = (base_ & 255) * shade;
                int cc = (Math.Min(255,(int)rr)<<16) | (Math.Min(255,(int)gg)<<8) | Math.Min(255,(int)bb);
                double Ax = offx + sx[a] * scale, Ay = offy - sy[a] * scale;
                double Bx = offx + sx[b] * scale, By = offy - sy[b] * scale;
                double Cx = offx + sx[c] * scale, Cy = offy - sy[c] * scale;
                int minx = (int)Math.Floor(Math.Min(Ax, Math.Min(Bx, Cx)));
                int maxx = (int)Math.Ceiling(Math.Max(Ax, Math.Max(Bx, Cx)));
                int miny = (int)Math.Floor(Math.Min(Ay, Math.Min(By, Cy)));
                int maxy = (int)Math.Ceiling(Math.Max(Ay, Math.Max(By, Cy)));
                // Triangles whose whole bounding box lies off the canvas are skipped; partly
                // visible ones are clipped to the canvas.
                if (maxx < 0 || maxy < 0 || minx >= ww || miny >= hh) continue;
                if (minx < 0) minx = 0; if (miny < 0) miny = 0;
                if (maxx >= ww) maxx = ww - 1; if (maxy >= hh) maxy = hh - 1;
                // den is twice the signed screen-space area of the projected triangle, so it nears
                // zero when the triangle is seen edge-on.
                double den = (By - Cy) * (Ax - Cx) + (Cx - Bx) * (Ay - Cy);
                bool anyf = false;
                if (Math.Abs(den) < 1e-12)
                {
                    // edge-on: paint centroid pixel
                    int cxp = (int)Math.Round((Ax+Bx+Cx)/3), cyp = (int)Math.Round((Ay+By+Cy)/3);
                    if (cxp >= 0 && cyp >= 0 && cxp < ww && cyp < hh)
                    {
                        float dep = (float)((sz[a]+sz[b]+sz[c])/3);
                        if (dep < zbuf[cyp*ww+cxp]) { zbuf[cyp*ww+cxp]=dep; imgc[cyp*ww+cxp]=cc; anyf=true; }
                    }
                    if (anyf) filled++;
                    continue;
                }
                for (int py = miny; py <= maxy; py++)
                {
                    for (int px = minx; px <= maxx; px++)
                    {
                        double qx = px + 0.5, qy = py + 0.5;
                        // Barycentric weights are taken at pixel centres; the small negative
                        // tolerance keeps pixels lying exactly on an edge, so shared edges leave
                        // no gaps.
                        double w1 = ((By - Cy)*(qx - Cx) + (Cx - Bx)*(qy - Cy)) / den;
                        double w2 = ((Cy - Ay)*(qx - Cx) + (Ax - Cx)*(qy - Cy)) / den;
                        double w3 = 1 - w1 - w2;
                        if (w1 < -1e-9 || w2 < -1e-9 || w3 < -1e-9) continue;
                        // Depth is interpolated linearly, which matches the orthographic
                        // projection with no perspective divide.
                        float dep = (float)(w1*sz[a] + w2*sz[b] + w3*sz[c]);
                        int idx = py*ww + px;
                        if (dep < zbuf[idx]) { zbuf[idx] = dep; imgc[idx] = cc; anyf = true; }
                    }
                }
                if (anyf) filled++;
            }
            // write PNG at w*h by 3x3 supersample average
            using (Bitmap bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
            {
                for (int py = 0; py < h; py++)
                {
                    for (int px = 0; px < w; px++)
                    {
                        int sr=0, sg=0, sbb=0;
                        for (int oy = 0; oy < 3; oy++)
                        {
                            for (int ox = 0; ox < 3; ox++)
                            {
                                // Each output pixel averages its 3x3 block of canvas samples per
                                // channel, truncating the division by 9.
                                int c2 = imgc[(py*3+oy)*ww + px*3+ox];
                                sr += (c2>>16)&255; sg += (c2>>8)&255; sbb += c2&255;
                            }
                        }
                        bmp.SetPixel(px, py, Color.FromArgb(sr/9, sg/9, sbb/9));
                    }
                }
                bmp.Save(path, ImageFormat.Png);
            }
            // A triangle counts once it wins any pixel, even if a later triangle overwrites all of
            // them.
            return filled;
        }
    }
}
