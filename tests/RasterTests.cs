using System;
using System.Drawing;
using System.Linq;
using System.IO;
using System.Threading;
using Autodesk.Max;
using Xunit;

// G-buffer passes through the Autodesk.Max stand-in scene, and the mean colour.
public class RasterTests
{
    // camera at z = 10 looking down -z: right, up, back, position, fov, shift, near
    static readonly double[] Cam = { 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 10, 1.0, 0, 0.1 };

    static float[] Square(float x0, float y0, float s, float z)
    {
        return new[] { x0, y0, z, x0 + s, y0, z, x0 + s, y0 + s, z, x0, y0 + s, z };
    }
    static readonly int[] Quad = { 0, 1, 2, 0, 2, 3 };

    // node 1: a 4x4 square left of centre (pixels x 9..32, y 12..36), node 2: a nearer 2x2
    // square moved there by its transform, overlapping it (pixels x 25..39, y 17..31)
    static void TwoNodes()
    {
        Scene.Clear();
        Scene.Add(1, null, Square(-4, -2, 4, 0), Quad, new[] { 0, 1 });
        Scene.Add(2, new float[] { 1, 0, 0, 0, 1, 0, 0, 0, 1, -1, -1, 1 }, Square(0, 0, 2, 0), Quad, null);
    }

    // handle, pick colour, default colour, stride, table (id, r, g, b)*
    static int[] Rec(int handle, int pick, params int[] table)
    {
        var r = new int[9 + table.Length];
        r[0] = handle; r[1] = pick; r[2] = 0; r[3] = 0; r[4] = 90; r[5] = 90; r[6] = 90; r[7] = 1; r[8] = table.Length / 4;
        table.CopyTo(r, 9);
        return r;
    }

    static int[] Concat(params int[][] a) { return a.SelectMany(x => x).ToArray(); }

    static string Prefix(string name) { return ImageTests.Tmp(name + "-"); }

    [Fact]
    public void RasterizesNodesAsync()
    {
        TwoNodes();
        string pre = Prefix("async");
        var g = new GeoRasterizer(Concat(Rec(1, 200), Rec(2, 100)), Cam, 64, 48, 2, pre);
        Assert.Equal(2, g.NodesTotal);
        while (g.Step(5) > 0) { }
        Assert.Equal(2, g.NodesDone);
        g.StartEncode();
        for (int i = 0; i < 500 && !g.Done; i++) Thread.Sleep(20);
        Assert.True(g.Done);
        Assert.Equal("", g.Error);
        Assert.Contains("\"nodesRequested\":2,\"nodesFound\":2,\"drawn\":2,\"noMesh\":0,\"errors\":0,\"trianglesIn\":4", g.Result);
        Assert.Equal(new[] { 1, 2 }, g.DrawnHandles.OrderBy(x => x));
        Assert.All(g.DrawnPixels, n => Assert.InRange(n, 100, 600));
        foreach (string f in new[] { "silhouette.png", "edges.png", "depth.png", "normal.png", "id.png", "base.jpg" })
            Assert.True(File.Exists(pre + f), f);
    }

    [Fact]
    public void RasterRules()
    {
        TwoNodes();
        Scene.Add(3, null, null, null, null);
        string pre = Prefix("rules");
        // node 1's table: id 1 exact (red); id 2 has no entry and falls back to entry (2-1) mod 2 (blue)
        string json = GeoRasterizer.Rasterize(
            Concat(Rec(1, 200, 1, 255, 0, 0, 7, 0, 0, 255), Rec(2, 100), Rec(3, 50), Rec(9, 30)), Cam, 64, 48, 1, pre, null);
        Assert.Contains("\"nodesRequested\":4,\"nodesFound\":3,\"drawn\":2,\"noMesh\":1,\"errors\":0", json);
        using (var id = new Bitmap(pre + "id.png"))
        {
            Assert.Equal(Color.FromArgb(200, 0, 0), id.GetPixel(12, 24));   // node 1
            Assert.Equal(Color.FromArgb(100, 0, 0), id.GetPixel(28, 24));   // node 2, in front
            Assert.Equal(Color.FromArgb(0, 0, 0), id.GetPixel(2, 2));       // background
        }
        using (var b = new Bitmap(pre + "base.jpg"))
        {
            Color red = b.GetPixel(20, 32), blue = b.GetPixel(14, 18), grey = b.GetPixel(35, 24);
            Assert.True(red.R > 200 && red.B < 60, "exact entry: " + red);
            Assert.True(blue.B > 200 && blue.R < 60, "modulo entry: " + blue);
            Assert.True(Math.Abs(grey.R - 90) < 20 && Math.Abs(grey.B - 90) < 20, "default: " + grey);
        }

        // a primitive is drawn through a mesh copy, which is deleted again
        Scene.Clear();
        Scene.Add(4, null, Square(-4, -2, 4, 0), Quad, null, true);
        Assert.Contains("\"drawn\":1,", GeoRasterizer.Rasterize(Rec(4, 10), Cam, 16, 16, 1, Prefix("primitive"), null));
        Assert.Equal(0, Scene.Copies);

        // a cancelled rasterizer stops before the first node
        var g = new GeoRasterizer(Rec(1, 200), Cam, 16, 16, 1, Prefix("cancel"));
        g.Cancel = true;
        Assert.Equal(0, g.Step(1000));
        Assert.Equal(0, g.NodesDone);
        Scene.Clear();
    }

    [Fact]
    public void MeanColorOfImage()
    {
        string p = ImageTests.Solid("mean.png", Color.FromArgb(10, 120, 240), 30, 20);
        int[] m = GeoRasterizer.MeanColor(p);
        Assert.True(Math.Abs(m[0] - 10) <= 1 && Math.Abs(m[1] - 120) <= 1 && Math.Abs(m[2] - 240) <= 1, string.Join(",", m));
        Assert.Null(GeoRasterizer.MeanColor(ImageTests.Tmp("missing.png")));
    }
}
