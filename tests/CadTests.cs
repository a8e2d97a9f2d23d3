/*
 * Tests `Cad`'s hidden-line projection. Each test projects a mesh with a view frame and a params
 * string, reads bounds, stats or the polylines of one layer, and frees the id before asserting.
 * One test also checks that `WriteDxf` writes its records as CRLF-separated DXF lines. `Polylines`
 * splits a flat line buffer into one array per polyline.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VELVETO;
using Xunit;

// Hidden-line projection and DXF export.
public class CadTests
{
    // looking down the z axis from above: u = x, v = y, depth = -z
    static readonly double[] Top = { 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, -1 };

    /// <summary>
    /// The eight corners of the unit cube.
    /// </summary>
    static readonly float[] Cube = {
        0, 0, 0, 1, 0, 0, 1, 1, 0, 0, 1, 0, 0, 0, 1, 1, 0, 1, 1, 1, 1, 0, 1, 1 };
    /// <summary>
    /// Twelve triangles, two per face. Seen from above, the cube's outline is the unit square.
    /// </summary>
    static readonly int[] CubeTris = {
        0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4,
        1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7 };

    // a 2x2 plate at z = 1 in front of a small triangle at z = 0
    static readonly float[] PlateAndTri = {
        0, 0, 1, 2, 0, 1, 2, 2, 1, 0, 2, 1, 0.5f, 0.5f, 0, 1.5f, 0.5f, 0, 1, 1.5f, 0 };
    /// <summary>
    /// The first two triangles form the plate, and the third uses vertices 4 to 6.
    /// </summary>
    static readonly int[] PlateAndTriTris = { 0, 1, 2, 0, 2, 3, 4, 5, 6 };

    static List<float[]> Polylines(float[] lines)
    {
        var o = new List<float[]>();
        // Each polyline is its point count n, one more value and n pairs, so a 4-point polyline
        // takes 10 floats.
        for (int p = 0; p < lines.Length; p += 2 + (int)lines[p] * 2)
            o.Add(lines.Skip(p).Take(2 + (int)lines[p] * 2).ToArray());
        return o;
    }

    [Fact]
    public void ProjectsVisibleOutline()
    {
        int id = Cad.Project(Cube, CubeTris, Top, "mode=0");
        float[] b = Cad.Bounds(id);
        List<float[]> vis = Polylines(Cad.Lines(id, 0));
        string stats = Cad.Stats(id);
        Cad.Free(id);
        // The `Top` frame drops z, so the bounds are just the unit square.
        Assert.Equal(new float[] { 0, 0, 1, 1 }, b);
        Assert.Single(vis);
        // The outline has 4 points, and its second value is 1.
        Assert.Equal(new float[] { 4, 1 }, vis[0].Take(2).ToArray());
        for (int i = 2; i < vis[0].Length; i += 2)
            Assert.True(vis[0][i] == 0 || vis[0][i] == 1 || vis[0][i + 1] == 0 || vis[0][i + 1] == 1);
        // 18 edges are the cube's 12 edges plus the 6 face diagonals.
        Assert.Contains("triangles=12;edges=18;", stats);
        Assert.Equal("1.0", Cad.Version());
    }

    [Fact]
    public void CoveredEdgesGoToHiddenLayer()
    {
        int plain = Cad.Project(PlateAndTri, PlateAndTriTris, Top, "mode=1");
        // Without a hidden option, the covered triangle draws nothing on layer 1.
        Assert.Empty(Cad.Lines(plain, 1));
        Assert.Single(Polylines(Cad.Lines(plain, 0)));
        Cad.Free(plain);

        int id = Cad.Project(PlateAndTri, PlateAndTriTris, Top, "mode=1;hidden=1");
        List<float[]> hid = Polylines(Cad.Lines(id, 1));
        Cad.Free(id);
        Assert.Single(hid);
        // With hidden=1, the covered triangle becomes one 3-point polyline whose second value is
        // 1.
        Assert.Equal(new float[] { 3, 1 }, hid[0].Take(2).ToArray());

        // other results made and freed meanwhile on another thread never hide this one
        int kept = Cad.Project(PlateAndTri, PlateAndTriTris, Top, "mode=1");
        // For three seconds the query on `kept` repeats while another thread projects and frees;
        // any exception fails the test.
        GlueTests.WhileOthersComeAndGo(() => Cad.Free(Cad.Project(PlateAndTri, PlateAndTriTris, Top, "mode=1")),
            () => { Cad.Stats(kept); Cad.Bounds(kept); Cad.Lines(kept, 0); });
        Cad.Free(kept);

        int dashed = Cad.Project(PlateAndTri, PlateAndTriTris, Top, "mode=1;hidden=2;dash=0.2;gap=0.1");
        List<float[]> dashes = Polylines(Cad.Lines(dashed, 1));
        Cad.Free(dashed);
        // The triangle's perimeter is about 1 + 2 × 1.118 = 3.24, and dash 0.2 plus gap 0.1
        // repeats every 0.3, giving about 10.8 periods. Every resulting piece has 0 as its second
        // value.
        Assert.True(dashes.Count > 10);
        Assert.All(dashes, d => Assert.Equal(0, d[1]));
    }

    [Fact]
    public void WritesDxf()
    {
        string p = ImageTests.Tmp("out.dxf");
        // One polyline record with three vertices on layer 1 and one text on layer 0 at (0.5,
        // 0.25) give 2 entities.
        int n = Cad.WriteDxf(p, new[] { "VISIBLE", "HIDDEN" }, new[] { 7, 8 },
            new double[] { 1, 1, 1, 3, 0, 0, 0, 1, 0, 0, 1, 1, 0, 2, 0, 0.5, 0.25, 0, 0.1, 0, 0, 9 },
            new[] { "Title" });
        Assert.Equal(2, n);
        // The file uses CRLF line ends.
        string[] l = File.ReadAllText(p).Split(new[] { "\r\n" }, System.StringSplitOptions.None);
        Assert.Equal(3, l.Count(s => s == "VERTEX"));
        int pl = System.Array.IndexOf(l, "POLYLINE");
        // After POLYLINE come group 8 with the layer name, then 66 = 1 and 70 = 1.
        Assert.Equal(new[] { "POLYLINE", "8", "HIDDEN", "66", "1", "70", "1" }, l.Skip(pl).Take(7).ToArray());
        int seq = System.Array.IndexOf(l, "SEQEND");
        Assert.Equal(new[] { "SEQEND", "8", "HIDDEN", "0", "TEXT", "8", "VISIBLE", "10", "0.5", "20", "0.25" },
            l.Skip(seq).Take(11).ToArray());
        Assert.Contains("Title", l);
        // The file ends with CRLF, so the last element of the split is empty and EOF is second
        // from the end.
        Assert.Equal("EOF", l[l.Length - 2]);
    }
}
