/*
 * Runs one command per process: it parses the arguments into number arrays and calls the VELVETO
 * entry points, then prints the results to standard output. It returns 0 on success, 1 when a job
 * fails or is rejected, and 2 for usage. Long jobs (asset downloads, rasterising, media jobs) are
 * started once and then polled in a sleep loop. Before each poll loop the shared `cancel` delegate
 * is pointed at that job's cancel call, so Ctrl+C stops the job and the loop then prints its final
 * state. A missing argument shows up as an `IndexOutOfRangeException` from indexing `a` and ends
 * in the usage text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using VELVETO;

// The start: does what the host's scripts inside 3ds Max do, one command a job (see README).
// Arrays are comma-separated numbers in the invariant culture.
static class Example
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    // what Ctrl+C does for the job being polled
    static Action cancel = () => { };

    static int Main(string[] a)
    {
        // Setting `e.Cancel` keeps the process alive, so the poll loop can see the cancelled job
        // finish. Before any job has set `cancel`, Ctrl+C does nothing.
        Console.CancelKeyPress += (s, e) => { e.Cancel = true; cancel(); };
        // This also covers an empty command line, because `Run` reads `a[0]` first.
        try { return Run(a); }
        catch (IndexOutOfRangeException) { return Usage(); }
    }

    static int Usage()
    {
        Console.Error.WriteLine(@"usage: Example COMMAND ...
  version
  thumb VERTS TRIS COLORS W H OUT.png      (COLORS: 0xRRGGBB or decimal, one per triangle)
  tint SRC DST HUE SAT TEMP LIGHT
  protect TEXT | unprotect B64
  rays ORIGINS DIRS MAXT BOTH VERTS TRIS [VERTS TRIS ...]
  nearest POINTS MAXD VERTS TRIS [VERTS TRIS ...]
  cad VERTS TRIS FRAME PARAMS OUT.dxf [TITLE]
  raster CAM W H SSAA PREFIX VERTS TRIS COLORS [VERTS TRIS COLORS ...]
  mean IMAGE
  request METHOD URL BODY TOKEN | fetch METHOD URL BODY TOKEN      (- for no body or token)
  asset ROOT CATALOG.json ID RES URL TOKEN
  annotate ROOT CATALOG.json
  media ROOT SCENE info BASEURL EXPORTDIR | import ID FILE | check IDS | remove ID
        | frames ID TIMES W H | thumbs ID TIMES W | seq SEQ ID W H NAME FRAME.png...
        | export EXPORTDIR NAME DURATION ARG... | reveal EXPORTDIR NAME | clip ID URL TOKEN NAME
        | upload ID URL TOKEN | save FILE JSON | load FILE");
        // Exit code 2 sets usage errors apart from the 1 returned for failed jobs.
        return 2;
    }

    /// <summary>
    /// For example, "1.5,2" gives {1.5, 2}. The invariant culture keeps '.' as the decimal point on
    /// every machine.
    /// </summary>
    static float[] F(string s) { return s.Split(',').Select(x => float.Parse(x, Inv)).ToArray(); }
    static double[] D(string s) { return s.Split(',').Select(x => double.Parse(x, Inv)).ToArray(); }
    static int[] I(string s)
    {
        // Only a lowercase "0x" prefix is read as hex. For example, "0xFF8000,12" gives {16744448,
        // 12}.
        return s.Split(',').Select(x => x.StartsWith("0x") ? Convert.ToInt32(x.Substring(2), 16) : int.Parse(x, Inv)).ToArray();
    }
    /// <summary>
    /// Prints values space-separated in the invariant culture, which is how the 11-float query
    /// records are shown.
    /// </summary>
    static string Join<T>(IEnumerable<T> v) where T : IFormattable { return string.Join(" ", v.Select(x => x.ToString(null, Inv))); }

    static int Run(string[] a)
    {
        switch (a[0])
        {
            case "version":
                Console.WriteLine(Thumb.Version() + " " + Glue.Version() + " " + Cad.Version());
                return 0;
            case "thumb":
                Console.WriteLine(Thumb.Render(F(a[1]), I(a[2]), I(a[3]), int.Parse(a[4]), int.Parse(a[5]), a[6]));
                return 0;
            case "tint":
                Console.WriteLine(Tint.Apply(a[1], a[2], double.Parse(a[3], Inv), double.Parse(a[4], Inv),
                                             double.Parse(a[5], Inv), double.Parse(a[6], Inv)));
                return 0;
            case "protect":
                Console.WriteLine(Secure.Protect(a[1]));
                return 0;
            case "unprotect":
                // `Unprotect` can return null, and that case is printed as the word "null".
                Console.WriteLine(Secure.Unprotect(a[1]) ?? "null");
                return 0;
            case "rays":
            case "nearest":
                return Query(a);
            case "cad":
                return CadToDxf(a);
            case "raster":
                return Raster(a);
            case "mean":
                int[] m = GeoRasterizer.MeanColor(a[1]);
                Console.WriteLine(m == null ? "null" : string.Join(",", m));
                return 0;
            case "request":
                // `request` makes one call and prints its result, while `fetch` starts the same
                // call and polls it. `Opt` turns "-" into null for the body and token.
                Console.WriteLine(Net.Request(a[1], a[2], Opt(a[3]), Opt(a[4]), 30000));
                return 0;
            case "fetch":
                int h = Http.Start(a[1], a[2], Opt(a[3]), Opt(a[4]), 30000);
                string res;
                while ((res = Http.Poll(h)) == null) Thread.Sleep(50);
                Console.WriteLine(res);
                return 0;
            case "asset":
                return Asset(a);
            case "media":
                return Media(a);
            case "annotate":
                Console.WriteLine(Downloader.Annotate(a[1], File.ReadAllText(a[2])));
                return 0;
        }
        // Any unknown command falls through to here.
        return Usage();
    }

    static string Opt(string s) { return s == "-" ? null : s; }

    // the host's download flow, from the catalog entry to the local index
    static int Asset(string[] a)
    {
        string cat = File.ReadAllText(a[2]), id = a[3], res = a[4];
        string look = Downloader.Lookup(cat, id, res);
        // `Lookup` returns either an "ERR|" message or a pipe-separated record for the entry.
        if (look.StartsWith("ERR|")) { Console.WriteLine(look); return 1; }
        // A limit of 4 fields keeps any '|' inside the name as part of the last field.
        string[] f = look.Split(new[] { '|' }, 4);   // format|bytes|sha256|name
        string dest = Downloader.LocalPath(a[1], id, res, f[0]);
        // The catalog's byte count and sha256 are handed to `Start` along with the destination
        // path.
        int job = Downloader.Start(a[5], Opt(a[6]), dest, long.Parse(f[1], Inv), f[2]);
        cancel = () => Downloader.Cancel(job);
        string st, last = null;
        while (true)
        {
            st = Downloader.Poll(job);
            // A status is printed only when it differs from the previous poll, so a status that
            // stays the same is not repeated every 50 ms.
            if (st != last) Console.WriteLine(st);
            last = st;
            // Any status that does not start with "running|" ends the loop, but only one that
            // starts with "done|" counts as success.
            if (!st.StartsWith("running|")) break;
            Thread.Sleep(50);
        }
        if (!st.StartsWith("done|")) return 1;
        // The local index is merged only after a finished download.
        Console.WriteLine(Downloader.Merge(a[1], cat, id, res));
        return 0;
    }

    // one Glue scene from the VERTS TRIS pairs from index 'from' on
    static int Query(string[] a)
    {
        bool rays = a[0] == "rays";
        // For `rays`, ORIGINS, DIRS, MAXT and BOTH come before the meshes, so the meshes start at
        // index 5; for `nearest`, POINTS and MAXD put them at index 3.
        int from = rays ? 5 : 3;
        // At least one VERTS TRIS pair is required.
        if (a.Length < from + 2) return Usage();
        int id = Glue.NewScene();
        // A trailing argument without a partner is ignored.
        for (int i = from; i + 1 < a.Length; i += 2) Glue.AddMesh(id, F(a[i]), I(a[i + 1]));
        // `Finish` is called after every mesh has been added and before any query.
        Glue.Finish(id);
        // Only "1" or "true" turns on BOTH.
        float[] r = rays ? Glue.Rays(id, F(a[1]), F(a[2]), double.Parse(a[3], Inv), a[4] == "1" || a[4] == "true")
                         : Glue.Nearest(id, F(a[1]), double.Parse(a[2], Inv));
        Glue.FreeScene(id);
        // Each query point yields 11 floats, so two origins give 22 floats printed as two lines.
        for (int k = 0; k < r.Length; k += 11) Console.WriteLine(Join(r.Skip(k).Take(11)));
        return 0;
    }

    // projection, then both layers' polylines (and TITLE) as DXF records
    static int CadToDxf(string[] a)
    {
        int id = Cad.Project(F(a[1]), I(a[2]), D(a[3]), a[4]);
        Console.WriteLine(Cad.Stats(id));
        // The code uses `b` as min x, min y, max x, max y.
        float[] b = Cad.Bounds(id);
        Console.WriteLine("bounds " + Join(b));
        var recs = new List<double>();
        for (int layer = 0; layer < 2; layer++)
        {
            float[] l = Cad.Lines(id, layer);
            // A polyline in the buffer is the point count n, one value that is passed through, and
            // then n x,y pairs, so it takes 2 + 2n floats. A 4-point outline takes 10 floats.
            for (int p = 0; p < l.Length; p += 2 + (int)l[p] * 2)
            {
                int n = (int)l[p];
                // Each polyline record is 1, the layer, the passed-through value and n, followed
                // by n x,y,0 triples. For example, a 4-point outline on layer 0 becomes 1,0,v,4
                // followed by 12 numbers.
                recs.AddRange(new double[] { 1, layer, l[p + 1], n });
                for (int j = 0; j < n; j++) recs.AddRange(new double[] { l[p + 2 + j * 2], l[p + 3 + j * 2], 0 });
            }
        }
        string[] texts = new string[0];
        if (a.Length > 6)
        {
            // The title record uses type 2 on layer 0, placed at the lower corner of the bounds.
            // Its height is the larger extent divided by 20, so 1x1 bounds give 0.05.
            recs.AddRange(new double[] { 2, 0, b[0], b[1], 0, Math.Max(b[2] - b[0], b[3] - b[1]) / 20, 0, 0 });
            texts = new[] { a[6] };
        }
        // Layer numbers index into both the name array and the colour array: 0 is VISIBLE with 7,
        // and 1 is HIDDEN with 8. The printed number is the entity count that `WriteDxf` returns.
        Console.WriteLine("entities " + Cad.WriteDxf(a[5], new[] { "VISIBLE", "HIDDEN" }, new[] { 7, 8 }, recs.ToArray(), texts));
        Cad.Free(id);
        return 0;
    }

    // one stand-in node per VERTS TRIS COLORS group, then the panel's asynchronous path
    static int Raster(string[] a)
    {
        // Nine arguments are the command, CAM, W, H, SSAA, PREFIX and one VERTS TRIS COLORS group.
        if (a.Length < 9) return Usage();
        var recs = new List<int>();
        Autodesk.Max.Scene.Clear();
        // Groups start at index 6 and get handles from 1 upward. An incomplete trailing group is
        // ignored.
        for (int i = 6, h = 1; i + 2 < a.Length; i += 3, h++)
        {
            int[] tris = I(a[i + 1]), cols = I(a[i + 2]);
            // Triangle k gets material id k, and the table built below stores `cols[k]` under key
            // k+1.
            Autodesk.Max.Scene.Add((uint)h, null, F(a[i]), tris, Enumerable.Range(0, tris.Length / 3).ToArray());
            // handle, a distinct pick colour, the first colour as default, stride 1, then the table
            recs.AddRange(new[] { h, (h * 53) & 255, (h * 97) & 255, (h * 151) & 255,
                                  (cols[0] >> 16) & 255, (cols[0] >> 8) & 255, cols[0] & 255, 1, cols.Length });
            for (int k = 0; k < cols.Length; k++)
                recs.AddRange(new[] { k + 1, (cols[k] >> 16) & 255, (cols[k] >> 8) & 255, cols[k] & 255 });
        }
        var g = new GeoRasterizer(recs.ToArray(), D(a[1]), int.Parse(a[2]), int.Parse(a[3]), int.Parse(a[4]), a[5]);
        cancel = () => g.Cancel = true;
        while (g.Step(50) > 0) Console.WriteLine("nodes " + g.NodesDone + "/" + g.NodesTotal);
        Console.WriteLine("nodes " + g.NodesDone + "/" + g.NodesTotal);
        // Encoding starts only after stepping has finished, and `Done` is then polled.
        g.StartEncode();
        while (!g.Done) Thread.Sleep(20);
        // An empty `Error` means success, and in that case `Result` is printed.
        Console.WriteLine(g.Error.Length > 0 ? g.Error : g.Result);
        // `DrawnHandles` and `DrawnPixels` are read as parallel arrays.
        for (int i = 0; i < g.DrawnHandles.Length; i++) Console.WriteLine("node " + g.DrawnHandles[i] + " pixels " + g.DrawnPixels[i]);
        return 0;
    }

    // the host's media calls; ROOT and the export folder are absolute, as the host's are
    static int Media(string[] a)
    {
        string root = Path.GetFullPath(a[1]), scene = a[2];
        switch (a[3])
        {
            case "info":
                Console.WriteLine(BiaMedia_cf66c92984c3.Info(a[4], Path.GetFullPath(a[5])));
                return 0;
            case "import":
                return Job(BiaMedia_cf66c92984c3.StartImport(root, scene, a[4], Path.GetFullPath(a[5])));
            case "check":
                Console.WriteLine(BiaMedia_cf66c92984c3.Check(root, scene, a[4]));
                return 0;
            case "remove":
                Console.WriteLine(BiaMedia_cf66c92984c3.Remove(root, scene, a[4]));
                return 0;
            case "frames":
                return Job(BiaMedia_cf66c92984c3.StartFrames(root, scene, a[4], a[5], int.Parse(a[6]), int.Parse(a[7])));
            case "thumbs":
                return Job(BiaMedia_cf66c92984c3.StartThumbs(root, scene, a[4], a[5], int.Parse(a[6])));
            case "seq":
                // the viewport grab: frames copied into the sequence folder as f00001.png, ...
                int n = a.Length - 9;
                // Zero frames is allowed; only missing fixed arguments are rejected.
                if (n < 0) return Usage();
                // `File.Copy` below does not overwrite, so the folder is cleared first.
                BiaMedia_cf66c92984c3.SeqClear(root, scene, a[4]);
                string dir = BiaMedia_cf66c92984c3.SeqDir(root, scene, a[4]);
                // The third frame, for example, becomes f00003.png.
                for (int k = 0; k < n; k++) File.Copy(a[9 + k], Path.Combine(dir, "f" + (k + 1).ToString("00000") + ".png"));
                return Job(BiaMedia_cf66c92984c3.StartSeqEncode(root, scene, a[4], a[5], 0, n, int.Parse(a[6]), int.Parse(a[7]), a[8]));
            case "export":
                if (a.Length < 8) return Usage();
                // The export arguments are joined with U+001F, so an argument may contain spaces.
                // A non-empty reason from `ValidateJoined` rejects the export before any job
                // starts.
                string joined = string.Join("\u001F", a.Skip(7));
                string why = BiaMedia_cf66c92984c3.ValidateJoined(joined);
                if (why.Length > 0) { Console.WriteLine("rejected: " + why); return 1; }
                return Job(BiaMedia_cf66c92984c3.StartExport(root, Path.GetFullPath(a[4]), scene, joined, a[5], double.Parse(a[6], Inv)));
            case "reveal":
                Console.WriteLine(BiaMedia_cf66c92984c3.Reveal(Path.GetFullPath(a[4]), a[5]));
                return 0;
            case "clip":
                return Job(BiaMedia_cf66c92984c3.StartImportClip(root, scene, a[4], a[5], Opt(a[6]), a[7]));
            case "upload":
                return Job(BiaMedia_cf66c92984c3.StartUploadClip(root, scene, a[4], a[5], Opt(a[6])));
            case "save":
                Console.WriteLine(BiaMedia_cf66c92984c3.SaveProject(a[4], a[5]));
                return 0;
            case "load":
                Console.WriteLine(BiaMedia_cf66c92984c3.LoadProject(a[4]));
                return 0;
        }
        return Usage();
    }

    // polls a media job until it is no longer running, prints its final status, then drops it
    static int Job(string id)
    {
        cancel = () => BiaMedia_cf66c92984c3.Cancel(id);
        string st;
        while ((st = BiaMedia_cf66c92984c3.Status(id)).StartsWith("{\"state\":\"running\"")) Thread.Sleep(100);
        Console.WriteLine(st);
        // The job is dropped only after its final status has been printed.
        BiaMedia_cf66c92984c3.Drop(id);
        // Only a status that starts with {"state":"done" gives exit code 0.
        return st.StartsWith("{\"state\":\"done\"") ? 0 : 1;
    }
}
