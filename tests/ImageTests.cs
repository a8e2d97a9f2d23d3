/*
 * Exercises three helpers against files in a shared temporary folder: Thumb renders a mesh's
 * triangles into a PNG and returns a count, Tint writes a colour-adjusted copy of an image, and
 * Secure protects and restores a string. Tmp supplies the folder path that the other test classes
 * use too, and Solid writes a flat-coloured 24-bit PNG that the tint and mean-colour tests read
 * back pixel by pixel.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using VELVETO;
using Xunit;

// Thumbnails, tint and token protection.
public class ImageTests
{
    /// <summary>
    /// Four vertices as x,y,z triples: the origin and the three unit points on the axes.
    /// </summary>
    static readonly float[] Tet = { 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1 };
    /// <summary>
    /// Four triangles as index triples, one for each face of the tetrahedron.
    /// </summary>
    static readonly int[] TetTris = { 0, 2, 1, 0, 1, 3, 0, 3, 2, 1, 2, 3 };

    /// <summary>
    /// Creates the shared folder on every call so callers can write straight to the returned path;
    /// a name with a subfolder, as in the tint test, leaves that subfolder for the code under test
    /// to create.
    /// </summary>
    internal static string Tmp(string name)
    {
        string d = Path.Combine(Path.GetTempPath(), "program-tests");
        Directory.CreateDirectory(d);
        return Path.Combine(d, name);
    }

    internal static string Solid(string name, Color c, int w = 10, int h = 6)
    {
        string p = Tmp(name);
        using (var b = new Bitmap(w, h, PixelFormat.Format24bppRgb))
        {
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) b.SetPixel(x, y, c);
            b.Save(p, ImageFormat.Png);
        }
        return p;
    }

    static void Near(Color c, int r, int g, int b)
    {
        // Allows a difference of one per channel so rounding does not fail the check; the message
        // shows the actual colour.
        Assert.True(System.Math.Abs(c.R - r) <= 1 && System.Math.Abs(c.G - g) <= 1 && System.Math.Abs(c.B - b) <= 1, c.ToString());
    }

    static Color Pixel(string path, int x, int y) { using (var b = new Bitmap(path)) return b.GetPixel(x, y); }

    [Fact]
    public void ThumbRendersMeshToPng()
    {
        string p = Tmp("thumb.png");
        File.Delete(p);
        // One colour per vertex; the returned count must fall between two and four.
        int filled = Thumb.Render(Tet, TetTris, new[] { 0xff0000, 0x00ff00, 0x0000ff, 0xffffff }, 40, 30, p);
        Assert.InRange(filled, 2, 4);
        using (var b = new Bitmap(p))
        {
            Assert.Equal(new Size(40, 30), b.Size);
            Color mid = b.GetPixel(20, 15);
            Assert.True(mid.R + mid.G + mid.B > 150, "the mesh covers the centre");
        }
        Assert.Equal("1.0", Thumb.Version());
    }

    [Fact]
    public void ThumbRules()
    {
        string p = Tmp("thumb-empty.png");
        File.Delete(p);
        // Empty input and an index list too short for a triangle both return zero, and neither
        // writes the file.
        Assert.Equal(0, Thumb.Render(new float[0], new int[0], new int[0], 8, 8, p));
        Assert.Equal(0, Thumb.Render(Tet, new[] { 0, 1 }, new int[0], 8, 8, p));
        Assert.False(File.Exists(p));
        // the same triangle twice: the second never beats the first on equal depth
        Assert.Equal(1, Thumb.Render(Tet, new[] { 0, 1, 3, 0, 1, 3 }, new[] { 0xff0000, 0x00ff00 }, 8, 8, p));
    }

    [Fact]
    public void TintWritesAdjustedCopy()
    {
        string src = Solid("tint-src.png", Color.FromArgb(200, 100, 50)), dst = Tmp("tinted/out.png");
        // With 0, 1, 0, 0.5 every channel of 200,100,50 halves to 100,50,25; pixel 9,5 is the last
        // one of the default 10 by 6 image.
        Assert.True(Tint.Apply(src, dst, 0, 1, 0, 0.5));
        Near(Pixel(dst, 9, 5), 100, 50, 25);
    }

    [Fact]
    public void TintRules()
    {
        string src = Solid("tint-rules.png", Color.FromArgb(200, 100, 50)), dst = Tmp("tint-rules-out.png");
        Tint.Apply(src, dst, 0, 1, 0, 1);
        Near(Pixel(dst, 3, 3), 200, 100, 50);
        Tint.Apply(src, dst, 0, 0, 0, 1);
        Color grey = Pixel(dst, 3, 3);
        Assert.Equal(grey.R, grey.G); Assert.Equal(grey.G, grey.B);
        // The grey equals the weighted sum 59.8 + 58.7 + 5.7 = 124.2, compared at zero decimal
        // places.
        Assert.Equal(0.299 * 200 + 0.587 * 100 + 0.114 * 50, grey.R, 0);
        Tint.Apply(src, dst, 0, 1, 1, 1);
        // Only the third argument differs from the first case here: red rises to 236 and blue
        // falls to 41 while green stays at 100.
        Near(Pixel(dst, 3, 3), 236, 100, 41);
    }

    [Fact]
    public void SecureRoundTripsToken()
    {
        // A non-ASCII character checks that the text survives the encoding both ways.
        string b64 = Secure.Protect("tok-ä-123");
        Assert.NotEqual("tok-ä-123", b64);
        Assert.Equal("tok-ä-123", Secure.Unprotect(b64));
    }

    [Fact]
    public void SecureBadInputGivesNull()
    {
        Assert.Null(Secure.Unprotect("not base64!"));
        // Well-formed base64 that Protect did not produce also gives null rather than an
        // exception.
        Assert.Null(Secure.Unprotect("AAAAAAAAAAAAAAAA"));
    }
}
