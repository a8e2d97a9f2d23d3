using System;
using System.Threading;
using VELVETO;
using Xunit;

// Ray casts and nearest points.
public class GlueTests
{
    // a unit square in the plane z = z0, as two triangles
    static float[] Square(float z0) { return new float[] { 0, 0, z0, 1, 0, z0, 1, 1, z0, 0, 1, z0 }; }
    static readonly int[] Quad = { 0, 1, 2, 0, 2, 3 };

    static int SceneOf(params float[][] meshes)
    {
        int id = Glue.NewScene();
        foreach (float[] m in meshes) Glue.AddMesh(id, m, Quad);
        Assert.Equal(meshes.Length * 2, Glue.Finish(id));
        return id;
    }

    [Fact]
    public void RaysHitTheMesh()
    {
        int id = SceneOf(Square(0));
        float[] r = Glue.Rays(id, new float[] { 0.25f, 0.5f, 2, 5, 5, 2 }, new float[] { 0, 0, -1, 0, 0, -1 }, 100, false);
        Glue.FreeScene(id);
        Assert.Equal(22, r.Length);
        Assert.Equal(new float[] { 1, 0.25f, 0.5f, 0, 0, 0, 1, 0, 0, 1, 0 }, Slice(r, 0));
        Assert.Equal(0, r[11]);
        Assert.Equal(-1, r[21]);
        Assert.Equal("1.0", Glue.Version());
    }

    [Fact]
    public void RayRules()
    {
        int id = SceneOf(Square(0), Square(-1));
        float[] org = { 0.5f, 0.5f, 2 };
        // pointing away: a back hit only with both, normals facing the origin
        Assert.Equal(0, Glue.Rays(id, org, new float[] { 0, 0, 1 }, 100, false)[0]);
        float[] back = Glue.Rays(id, org, new float[] { 0, 0, 1 }, 100, true);
        Assert.Equal(new float[] { 2, 0.5f, 0.5f, 0, 0, 0, 1, 0, 0, 1, 0 }, Slice(back, 0));
        // the hit lies 2 units away: nothing within maxT 1.5
        Assert.Equal(0, Glue.Rays(id, org, new float[] { 0, 0, -1 }, 1.5, false)[0]);
        // from below, the second mesh is hit first
        float[] up = Glue.Rays(id, new float[] { 0.5f, 0.5f, -3 }, new float[] { 0, 0, 2 }, 100, false);
        Assert.Equal(1, up[0]); Assert.Equal(-1, up[3]); Assert.Equal(-1, up[9]); Assert.Equal(1, up[10]);
        // other scenes created and freed meanwhile on another thread never hide this one
        WhileOthersComeAndGo(() => Glue.FreeScene(Glue.NewScene()), () => Glue.Rays(id, org, new float[] { 0, 0, -1 }, 100, false));
        Glue.FreeScene(id);
    }

    // runs query for three seconds while another thread keeps adding and freeing other entries
    internal static void WhileOthersComeAndGo(Action churn, Action query)
    {
        bool stop = false;
        var t = new Thread(() => { while (!Volatile.Read(ref stop)) churn(); });
        t.Start();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try { while (sw.ElapsedMilliseconds < 3000) query(); }
        finally { Volatile.Write(ref stop, true); t.Join(); }
    }

    [Fact]
    public void NearestFindsClosestPoint()
    {
        int id = SceneOf(Square(0));
        float[] r = Glue.Nearest(id, new float[] { 2, 0.5f, -1 }, 10);
        Glue.FreeScene(id);
        Assert.Equal(new float[] { 3, 1, 0.5f, 0, 0, 0, -1, 0, 0, -1, 0 }, Slice(r, 0));
    }

    [Fact]
    public void NearestRules()
    {
        int id = SceneOf(Square(0), Square(-1));
        // a point between the squares is nearest to the second one; the first lies beyond maxD
        float[] r = Glue.Nearest(id, new float[] { 0.5f, 0.5f, -0.75f, 0.5f, 0.5f, 5 }, 1);
        Glue.FreeScene(id);
        Assert.Equal(new float[] { 3, 0.5f, 0.5f, -1, 0, 0, 1, 0, 0, 1, 1 }, Slice(r, 0));
        Assert.Equal(0, r[11]);
        Assert.Equal(-1, r[21]);
    }

    static float[] Slice(float[] r, int k)
    {
        var o = new float[11];
        System.Array.Copy(r, k * 11, o, 0, 11);
        return o;
    }
}
