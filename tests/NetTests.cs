/*
 * Tests HTTP requests, polled background requests, resumable asset downloads with size and SHA-256
 * checks, and catalog lookup, merge and annotate, all against a Service started for each test on a
 * free loopback port. The constructor places a fixed asset at files/sky.hdr under a per-instance
 * served folder and takes a sibling -lib folder as the local library root; Dispose stops the
 * service. Results are compared as plain strings: status and body joined by a newline for
 * requests, pipe-separated fields for downloads and lookups.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using VELVETO;
using Xunit;

// Request, background request, asset download and annotate; against the service
// stand-in on a free loopback port.
public class NetTests : IDisposable
{
    /// <summary>
    /// Known bytes, 48 of them, whose length and hash the download tests compare against.
    /// </summary>
    static readonly byte[] Asset = Encoding.ASCII.GetBytes("0123456789abcdefghijklmnopqrstuvwxyz-asset-bytes");
    readonly string served = ImageTests.Tmp("served-" + Guid.NewGuid().ToString("N"));
    readonly string root;
    readonly int port = FreePort();
    readonly Service service;

    public NetTests()
    {
        Directory.CreateDirectory(Path.Combine(served, "files"));
        File.WriteAllBytes(Path.Combine(served, "files", "sky.hdr"), Asset);
        // The library root is not created here; the download and merge tests rely on those calls
        // creating the folders they need.
        root = served + "-lib";
        service = new Service(port, served, "tok");
    }

    public void Dispose() { service.Dispose(); }

    /// <summary>
    /// Binding port 0 lets the system assign an unused port, which is read back before the listener
    /// is released; callers either start a server on it or use it as a port with nothing listening.
    /// </summary>
    internal static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    string Url(string path) { return "http://127.0.0.1:" + port + "/" + path; }

    static string Sha(byte[] b)
    {
        // Lowercase hex without dashes, the form the catalog's sha256 field holds.
        using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
    }

    static string Catalog(long bytes, string sha)
    {
        // The 1k entry carries the given size and hash; the 2k entry is a 5-byte exr with no hash,
        // used by the merge and annotate tests.
        return "{\"items\":[{\"id\":\"sky\",\"name\":\"Sky\",\"category\":\"out\",\"files\":{\"1k\":{\"format\":\"hdr\",\"bytes\":" + bytes
            + ",\"sha256\":\"" + sha + "\"},\"2k\":{\"format\":\"exr\",\"bytes\":5}}}]}";
    }

    string Download(string dest, long bytes, string sha, string url = null)
    {
        // Defaults to the served asset and the token tok, then polls until the job leaves running.
        return Poll(Downloader.Start(url ?? Url("files/sky.hdr"), "tok", dest, bytes, sha));
    }

    [Fact]
    public void RequestReturnsStatusAndBody()
    {
        // The body follows the status line as text; the POST stores its body under up/ and reports
        // its 7 bytes.
        Assert.Equal("200\n" + Encoding.ASCII.GetString(Asset), Net.Request("GET", Url("files/sky.hdr"), null, "tok", 5000));
        Assert.Equal("200\n{\"path\":\"up/a.json\",\"bytes\":7}", Net.Request("POST", Url("up/a.json"), "{\"a\":1}", "tok", 5000));
        Assert.Equal("{\"a\":1}", File.ReadAllText(Path.Combine(served, "up", "a.json")));
    }

    [Fact]
    public void RequestRules()
    {
        // A token sent to a host that is not allowed gives an ERR line instead of a status code.
        Assert.Equal("ERR\ntoken refused: not an allowed host", Net.Request("GET", "http://files.example/x", null, "tok", 5000));
        Assert.Equal("404\n{\"code\":\"not_found\"}", Net.Request("GET", Url("nothing"), null, "tok", 5000));
        // No token gives 401; a port with nothing listening gives ERR and a message.
        Assert.Equal("401\n{\"code\":\"unauthorized\"}", Net.Request("GET", Url("files/sky.hdr"), null, null, 5000));
        Assert.StartsWith("ERR\n", Net.Request("GET", "http://127.0.0.1:" + FreePort() + "/", null, null, 5000));
    }

    [Fact]
    public void HttpPollHandsResultOutOnce()
    {
        // Start returns an id at once and the result is polled.
        int id = Http.Start("GET", Url("nothing"), null, "tok", 5000);
        Assert.Equal("404\n{\"code\":\"not_found\"}", Wait(id));
        // After the result has been read once, the same id gives null, just as a pending request
        // does.
        Assert.Null(Http.Poll(id));
        Assert.Equal("ERR\ntoken refused: not an allowed host", Wait(Http.Start("GET", "http://files.example/", null, "tok", 5000)));
    }

    static string Wait(int id)
    {
        string r = null;
        // Up to 250 polls 20 ms apart, about five seconds; null means not ready yet.
        for (int i = 0; i < 250 && (r = Http.Poll(id)) == null; i++) Thread.Sleep(20);
        return r;
    }

    [Fact]
    public void AssetDownloadsVerifiesAndMerges()
    {
        string cat = Catalog(Asset.Length, Sha(Asset));
        // Lookup returns format, size, hash and display name separated by pipes.
        string[] look = Downloader.Lookup(cat, "sky", "1k").Split('|');
        Assert.Equal(new[] { "hdr", Asset.Length.ToString(), Sha(Asset), "Sky" }, look);
        string dest = Downloader.LocalPath(root, "sky", "1k", look[0]);
        // Fields are state, bytes received, bytes expected and an empty error.
        Assert.Equal("done|" + Asset.Length + "|" + Asset.Length + "|", Download(dest, long.Parse(look[1]), look[2]));
        Assert.Equal(Asset, File.ReadAllBytes(dest));
        Assert.Equal("OK", Downloader.Merge(root, cat, "sky", "1k"));
        // Merge records the file path relative to the library root.
        Assert.Contains("\"file\":\"files/1k/sky_1k.hdr\"", File.ReadAllText(Path.Combine(root, "index.json")));
    }

    [Fact]
    public void DownloadRules()
    {
        string dest = Path.Combine(root, "d.hdr");
        // A wrong hash fails and the .part file is removed.
        Assert.EndsWith("|hash_mismatch", Download(dest, Asset.Length, "00ff"));
        Assert.False(File.Exists(dest + ".part"));
        int n = Asset.Length;
        // Receiving less than expected, 48 of 58, leaves the job paused, while more than expected,
        // 48 against 5, is an error; both report size_mismatch.
        Assert.Equal("paused|" + n + "|" + (n + 10) + "|size_mismatch", Download(dest, n + 10, ""));
        Assert.Equal("error|" + n + "|5|size_mismatch", Download(dest, 5, ""));
        // HTTP failures carry the status code and the service's error code.
        Assert.Equal("error|0|0|404:not_found", Download(dest, 0, "", Url("files/none.hdr")));
        Assert.Equal("error|0|0|401:unauthorized", Poll(Downloader.Start(Url("files/sky.hdr"), null, dest, 0, "")));
        // None of the failed attempts leaves the destination file.
        Assert.False(File.Exists(dest));

        // a cut download is resumed by Range: the part's own first bytes stay
        File.WriteAllBytes(dest + ".part", new byte[10]);
        // The ten zero bytes already in .part stay and the remaining 38 come from offset 10.
        Assert.StartsWith("done|", Download(dest, Asset.Length, ""));
        byte[] got = File.ReadAllBytes(dest);
        Assert.Equal(new byte[10], new ArraySegment<byte>(got, 0, 10));
        Assert.Equal(new ArraySegment<byte>(Asset, 10, Asset.Length - 10), new ArraySegment<byte>(got, 10, got.Length - 10));

        // a complete file needs no network
        File.WriteAllBytes(dest, Asset);
        // The URL points to a port with nothing listening, so success shows the size and hash were
        // checked locally.
        Assert.StartsWith("done|", Download(dest, Asset.Length, Sha(Asset), "http://127.0.0.1:" + FreePort() + "/x"));
    }

    static string Poll(int id)
    {
        string st;
        // Up to 500 polls 20 ms apart; each status line begins with the state name.
        for (int i = 0; (st = Downloader.Poll(id)).StartsWith("running|") && i < 500; i++) Thread.Sleep(20);
        return st;
    }

    [Fact]
    public void CancelStopsDownload()
    {
        // a server that accepts and never answers
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        // Nothing answers, so the job is still running after 300 ms.
        int id = Downloader.Start("http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port + "/x", null, Path.Combine(root, "c.hdr"), 0, "");
        Thread.Sleep(300);
        Assert.StartsWith("running|", Downloader.Poll(id));
        Downloader.Cancel(id);
        Assert.StartsWith("cancelled|", Poll(id));
        l.Stop();
        // An unknown id gives error with zero counts and no_such_job.
        Assert.Equal("error|0|0|no_such_job", Downloader.Poll(-1));
    }

    [Fact]
    public void CatalogRules()
    {
        string cat = Catalog(3, "");
        // Each lookup failure is ERR with a reason; truncated JSON also gives an ERR line.
        Assert.Equal("ERR|no_catalog", Downloader.Lookup("{}", "sky", "1k"));
        Assert.Equal("ERR|no_such_item", Downloader.Lookup(cat, "sea", "1k"));
        Assert.Equal("ERR|no_such_resolution", Downloader.Lookup(cat, "sky", "8k"));
        Assert.StartsWith("ERR|", Downloader.Lookup("{\"items\":[", "sky", "1k"));
        // An id that climbs out of the library root throws ArgumentException.
        Assert.Throws<ArgumentException>(() => Downloader.LocalPath(root, "../../../x", "1k", "hdr"));
        // The format is lowercased in the file name.
        Assert.EndsWith("sky_2k.exr", Downloader.LocalPath(root, "sky", "2k", "EXR"));

        // Merge keeps other items and the item's other versions, and writes index.js beside index.json
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, "index.json"),
            "{\"schema\":1,\"items\":[{\"id\":\"old\"},{\"id\":\"sky\",\"versions\":{\"4k\":{\"state\":\"ready\"}}}]}");
        Assert.Equal("OK", Downloader.Merge(root, cat, "sky", "2k"));
        string json = File.ReadAllText(Path.Combine(root, "index.json"));
        // ParseJson gives dictionaries for objects and object arrays for lists; the two items are
        // old and sky.
        var items = (object[])((System.Collections.Generic.Dictionary<string, object>)Downloader.ParseJson(json))["items"];
        Assert.Equal(2, items.Length);
        Assert.Contains("\"4k\":{\"state\":\"ready\"}", json);
        Assert.Contains("\"2k\":{\"state\":\"ready\",\"format\":\"exr\",\"file\":\"files/2k/sky_2k.exr\",\"bytes\":5", json);
        // index.js wraps the same JSON in a script assignment.
        Assert.Equal("window.VELVETO_HDRI_CAT=" + json + ";", File.ReadAllText(Path.Combine(root, "index.js")));
        Assert.Equal("ERR|no_such_item", Downloader.Merge(root, cat, "sea", "1k"));
    }

    [Fact]
    public void AnnotateMarksFilesWithExactSize()
    {
        // An empty hash, so only the exact size decides.
        string cat = Catalog(Asset.Length, "");
        Directory.CreateDirectory(Path.Combine(root, "files", "1k"));
        Directory.CreateDirectory(Path.Combine(root, "files", "2k"));
        File.WriteAllBytes(Downloader.LocalPath(root, "sky", "1k", "hdr"), Asset);
        File.WriteAllBytes(Downloader.LocalPath(root, "sky", "2k", "exr"), new byte[4]);
        string o = Downloader.Annotate(root, cat);
        // The 1k file matches its 48 bytes and is marked ready; the 2k file holds 4 bytes against
        // 5 and gets no local field.
        Assert.Contains("\"sha256\":\"\",\"local\":\"ready\"}", o);
        Assert.Contains("\"2k\":{\"format\":\"exr\",\"bytes\":5}", o);
        // Input without items comes back unchanged.
        Assert.Equal("{\"x\":1}", Downloader.Annotate(root, "{\"x\":1}"));
    }
}
