/*
 * Drives the media job functions end to end with a real ffmpeg found in a stubs folder above the
 * test binaries. The static constructor locates that folder, points an environment variable and
 * PATH at it, and builds a two-second 160x120 test clip with sound that every import uses. Each
 * test gets its own root folder, starts jobs that return an id, and polls them with Wait until the
 * status leaves the running state, after which the job is dropped. Results are checked as JSON
 * text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using M = BiaMedia_cf66c92984c3;

// Media jobs, with Debian's ffmpeg through the stubs/ shims.
public class MediaTests
{
    /// <summary>
    /// Built once by the static constructor and shared by all tests.
    /// </summary>
    static readonly string Clip;
    /// <summary>
    /// xUnit makes a new instance for each test, so the GUID keeps each test's media, sequences and
    /// exports apart.
    /// </summary>
    readonly string root = ImageTests.Tmp("media-" + Guid.NewGuid().ToString("N"));
    const string Scene = "shot 1";

    static MediaTests()
    {
        // Climbs from the binary folder toward the root until a folder holding stubs/ffmpeg.exe
        // appears; if none does, GetDirectoryName eventually returns null and Path.Combine throws.
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs", "ffmpeg.exe"))) dir = Path.GetDirectoryName(dir);
        string stubs = Path.Combine(dir, "stubs");
        // PATH is prepended so the bare "ffmpeg" that Ffmpeg starts resolves to the same folder
        // first.
        Environment.SetEnvironmentVariable("BUTAIANIMATE_FFMPEG", Path.Combine(stubs, "ffmpeg.exe"));
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Clip = ImageTests.Tmp("clip.mp4");
        // Two seconds at 24 fps and 160x120 with a sine track; these numbers return in the import
        // check as dur 2, w 160, h 120, fps 24 and hasAudio true.
        Ffmpeg("-y -v error -f lavfi -i testsrc=duration=2:size=160x120:rate=24 -f lavfi -i sine=duration=2 " +
               "-c:v libx264 -pix_fmt yuv420p -c:a aac -shortest " + Clip);
    }

    static void Ffmpeg(string args)
    {
        // Shell execution is off so the name is looked up on PATH, and waiting for exit ensures
        // the output file exists before the caller uses it.
        using (var p = Process.Start(new ProcessStartInfo("ffmpeg", args) { UseShellExecute = false })) p.WaitForExit();
    }

    static string Wait(string id)
    {
        string st;
        // Polls every 50 ms while the status JSON begins with the running state, for at most 1200
        // tries, about a minute; the last status is returned either way.
        for (int i = 0; (st = M.Status(id)).StartsWith("{\"state\":\"running\"") && i < 1200; i++) Thread.Sleep(50);
        // Runs even when the loop stopped on its limit with the job still running.
        M.Drop(id);
        return st;
    }

    string Imported(string id = "clip1")
    {
        // Imports the shared clip under the given id into this test's root and scene, and fails
        // the test unless the job ends done.
        string st = Wait(M.StartImport(root, Scene, id, Clip));
        Assert.StartsWith("{\"state\":\"done\"", st);
        return st;
    }

    [Fact]
    public void InfoReportsFfmpeg()
    {
        // The base URL and export folder come back verbatim at the end of the JSON.
        string info = M.Info("http://127.0.0.1:1/", "/tmp/x");
        Assert.StartsWith("{\"ok\":true,\"version\":\"ffmpeg version", info);
        Assert.Contains("\"libx264\":true", info);
        Assert.EndsWith(",\"base\":\"http://127.0.0.1:1/\",\"exportDir\":\"/tmp/x\",\"platform\":\"max\"}", info);
    }

    [Fact]
    public void ImportDescribesClip()
    {
        Assert.Contains("\"result\":{\"id\":\"clip1\",\"name\":\"clip.mp4\",\"kind\":\"video\",\"dur\":2,\"w\":160,\"h\":120,\"fps\":24,\"hasAudio\":true,\"ext\":\"mp4\"", Imported());
        // An id that no job ever had reports unknown.
        Assert.Equal("{\"state\":\"unknown\"}", M.Status("gone"));
    }

    [Fact]
    public void CheckAndRemove()
    {
        Imported();
        // The list is comma-separated; the empty entry between the two commas is skipped rather
        // than reported.
        Assert.Equal("{\"clip1\":true,\"x\":false}", M.Check(root, Scene, "clip1,,x"));
        Assert.True(M.Remove(root, Scene, "clip1"));
        // Removing the same id a second time returns false.
        Assert.False(M.Remove(root, Scene, "clip1"));
        // leftovers of a dead job don't count
        string dir = M.DirOf(root, Scene);
        File.WriteAllText(Path.Combine(dir, "a.mp4.copy"), "x");
        File.WriteAllText(Path.Combine(dir, "b.partial.mp4"), "x");
        // clip1 is false here as well, since it was removed above.
        Assert.Equal("{\"clip1\":false,\"a\":false,\"b\":false}", M.Check(root, Scene, "clip1,a,b"));
    }

    [Fact]
    public void FramesAreRawRgb()
    {
        Imported();
        // Asks for frames at 0.5 s and 9 s of a 2 s clip at 16 by 8; the second time lies past the
        // end.
        string st = Wait(M.StartFrames(root, Scene, "clip1", "0.5,9", 16, 8));
        string b64 = st.Split(new[] { "\"b64\":\"" }, StringSplitOptions.None)[1].Split('"')[0];
        // Frames are raw bytes, three per pixel with no header: 16 x 16 x 3 = 768.
        Assert.Equal(16 * 16 * 3, Convert.FromBase64String(b64).Length);   // height raised to 16
        // The time past the end gives null as the second array entry.
        Assert.EndsWith("},null]}}", st);
    }

    [Fact]
    public void ThumbsAreJpegs()
    {
        Imported();
        string st = Wait(M.StartThumbs(root, Scene, "clip1", "0,1", 64));
        // Counts the prefix that base64 JPEG data begins with, expecting one per requested time.
        Assert.Equal(2, st.Split(new[] { "\"jpg\":\"/9j/" }, StringSplitOptions.None).Length - 1);
        // An id never imported ends with media_missing.
        Assert.Contains("\"code\":\"media_missing\"", Wait(M.StartThumbs(root, Scene, "none", "0", 64)));
    }

    [Fact]
    public void SequenceEncodesToVideo()
    {
        string frames = ImageTests.Tmp("frame%d.png");
        // Writes three 320x180 PNGs named frame1 to frame3 through ffmpeg's numbered pattern.
        Ffmpeg("-y -v error -f lavfi -i testsrc=size=320x180:rate=1 -frames:v 3 " + frames);
        string dir = M.SeqDir(root, Scene, "s1");
        // Copies them into the sequence folder under five-digit names, f00001 to f00003.
        for (int k = 1; k <= 3; k++) File.Copy(frames.Replace("%d", k.ToString()), Path.Combine(dir, "f" + k.ToString("00000") + ".png"));
        // Three frames give dur 0.125, which is 3/24, at the requested 640x360.
        Assert.Contains("\"result\":{\"id\":\"vp\",\"name\":\"Viewport video\",\"kind\":\"video\",\"dur\":0.125,\"w\":640,\"h\":360",
            Wait(M.StartSeqEncode(root, Scene, "s1", "vp", 0, 3, 640, 360, "")));
        Assert.Equal("{\"vp\":true}", M.Check(root, Scene, "vp"));
        // An odd width is refused, and so is 320x180, while 640x360 was accepted above.
        Assert.Contains("\"code\":\"bad_request\"", Wait(M.StartSeqEncode(root, Scene, "s1", "v2", 0, 3, 641, 360, "")));
        Assert.Contains("\"code\":\"bad_request\"", Wait(M.StartSeqEncode(root, Scene, "s1", "v2", 0, 3, 320, 180, "")));
        Assert.Contains("\"code\":\"no_frames\"", Wait(M.StartSeqEncode(root, Scene, "s1", "v2", 2, 0, 640, 360, "")));
        // SeqClear returns the number of frames removed, three here; after that even the arguments
        // that worked above find no frames.
        Assert.Equal(3, M.SeqClear(root, Scene, "s1"));
        Assert.Contains("\"code\":\"no_frames\"", Wait(M.StartSeqEncode(root, Scene, "s1", "v2", 0, 0, 640, 360, "")));
    }

    /// <summary>
    /// Joins arguments with the unit separator U+001F, the single-string form that StartExport and
    /// ValidateJoined take.
    /// </summary>
    static string Join(params string[] a) { return string.Join("\u001F", a); }

    [Fact]
    public void ExportRunsWhitelistedCommand()
    {
        Imported();
        string exp = Path.Combine(root, "exports");
        // {in:clip1} names imported media by id and {out} marks the output; the display name "my
        // demo" becomes my_demo plus a 14-digit stamp.
        string st = Wait(M.StartExport(root, exp, Scene, Join("-nostdin", "-y", "-i", "{in:clip1}", "-t", "1", "-c:v", "libx264",
            "-pix_fmt", "yuv420p", "-progress", "pipe:1", "{out}"), "my demo", 1));
        Assert.Contains("\"result\":{\"name\":\"my_demo-", st);
        string name = Path.GetFileName(Directory.GetFiles(exp).Single());
        Assert.Matches(@"^my_demo-\d{14}\.mp4$", name);
        // Explorer (the stand-in on PATH) shows it; a name with a path in it is refused
        Assert.True(M.Reveal(exp, name));
        Assert.False(M.Reveal(exp, "../" + name));
        Assert.False(M.Reveal(exp, "missing.mp4"));
    }

    [Fact]
    public void ExportRules()
    {
        // An empty string means the arguments passed; any other value names the first rule broken,
        // such as the flag or value refused.
        Assert.Equal("", M.ValidateArgs(new[] { "-stream_loop", "-1", "-i", "{in:a}", "-filter_complex", "[0:v]scale=2:2,fps=24[v]", "-map", "[v]", "{out}" }));
        // Too few arguments to form a command fail as shape.
        Assert.Equal("shape", M.ValidateArgs(new[] { "-i", "{in:a}", "{out}" }));
        Assert.Equal("flag:-vf", M.ValidateJoined(Join("-i", "{in:a}", "-vf", "x", "{out}")));
        // The flag -crf is known but the value 51 is refused.
        Assert.Equal("value:-crf", M.ValidateArgs(new[] { "-i", "{in:a}", "-crf", "51", "{out}" }));
        // A real path after -i is refused; inputs must use the {in:id} form.
        Assert.Equal("value:-i", M.ValidateArgs(new[] { "-i", "/etc/passwd", "-y", "{out}" }));
        Assert.Equal("out_not_last", M.ValidateArgs(new[] { "-i", "{in:a}", "{out}", "-y" }));
        Assert.Equal("out", M.ValidateArgs(new[] { "-i", "{in:a}", "-y", "-an" }));
        // Both zero inputs and 25 inputs fail as inputs.
        Assert.Equal("inputs", M.ValidateArgs(new[] { "-y", "-an", "-nostdin", "{out}" }));
        Assert.Equal("inputs", M.ValidateArgs(Enumerable.Repeat(new[] { "-i", "{in:a}" }, 25).SelectMany(x => x).Concat(new[] { "{out}" }).ToArray()));
        // -stream_loop must be followed directly by -i; here -y sits between them.
        Assert.Equal("loop_without_input", M.ValidateArgs(new[] { "-stream_loop", "-1", "-y", "-i", "{in:a}", "{out}" }));
        // A graph using the movie source fails as a value, and so does one with unbalanced
        // brackets.
        Assert.Equal("value:-filter_complex", M.ValidateArgs(new[] { "-i", "{in:a}", "-filter_complex", "[0:v]movie=x[v]", "{out}" }));
        Assert.Equal("value:-filter_complex", M.ValidateArgs(new[] { "-i", "{in:a}", "-filter_complex", "[0:v]scale[v][x", "{out}" }));
        // an unknown input fails before FFmpeg runs
        string exp = Path.Combine(root, "exports");
        // The message repeats the unknown id, and the directory check below shows the export
        // folder is not even created.
        Assert.Contains("\"error\":{\"code\":\"media_unknown\",\"message\":\"media_unknown:nope\"",
            Wait(M.StartExport(root, exp, Scene, Join("-i", "{in:nope}", "-y", "{out}"), "x", 1)));
        Assert.False(Directory.Exists(exp));
    }

    [Fact]
    public void ImportRules()
    {
        // An id with a path part is refused, a .txt source by its extension, and a file with a
        // video extension but no readable video when it is probed.
        Assert.Contains("\"code\":\"bad_id\"", Wait(M.StartImport(root, Scene, "../x", Clip)));
        string txt = ImageTests.Tmp("notes.txt");
        File.WriteAllText(txt, "x");
        Assert.Contains("\"code\":\"bad_type\"", Wait(M.StartImport(root, Scene, "x", txt)));
        string fake = ImageTests.Tmp("fake.mp4");
        File.WriteAllText(fake, "not a video");
        Assert.Contains("\"code\":\"unreadable_media\"", Wait(M.StartImport(root, Scene, "fake", fake)));
        // A failed import leaves nothing that counts as present.
        Assert.Equal("{\"fake\":false}", M.Check(root, Scene, "fake"));
        // Extension checks ignore case, as a.MOV shows.
        Assert.True(M.ExtAllowed("a.MOV") && M.ExtAllowed("b.flac") && !M.ExtAllowed("c.exe"));
        // The space in the scene name becomes an underscore.
        Assert.Equal("shot_1", M.SafeName(Scene));
        Assert.Equal("\"a\\\"b\\n\\u0001\"", M.JsonString("a\"b\n\u0001"));
    }

    [Fact]
    public void CancelledJobsEndCancelled()
    {
        Imported();
        string exp = Path.Combine(root, "exports");
        // Two exports that loop the clip for 3000 seconds, so both are still running when
        // cancelled.
        string[] ids = Enumerable.Range(0, 2).Select(i => M.StartExport(root, exp, Scene, Join("-nostdin", "-y", "-stream_loop", "-1", "-i", "{in:clip1}",
            "-t", "3000", "-c:v", "libx264", "-preset", "slow", "{out}"), "long", 3000)).ToArray();
        // Gives both jobs time to get past startup before the first cancel.
        Thread.Sleep(1500);
        Assert.True(M.Cancel(ids[0]));
        Assert.Contains("\"state\":\"cancelled\"", Wait(ids[0]));
        // Cancel touched only ids[0], so the second job is still running until CancelAll.
        M.CancelAll();
        Assert.Contains("\"state\":\"cancelled\"", Wait(ids[1]));
        // Cancelled exports leave no file behind.
        Assert.Empty(Directory.GetFiles(exp));
        // Once the job has ended and been dropped, cancelling its id returns false.
        Assert.False(M.Cancel(ids[0]));
    }

    [Fact]
    public void ClipFromServiceAndUploadToIt()
    {
        // The service serves this folder and stores uploads under its up subfolder, as the byte
        // comparison below checks.
        string served = Path.Combine(root, "served");
        Directory.CreateDirectory(served);
        File.Copy(Clip, Path.Combine(served, "ai.mp4"));
        int port = NetTests.FreePort();
        using (new Service(port, served, "tok"))
        {
            string url = "http://127.0.0.1:" + port + "/";
            Assert.Contains("\"result\":{\"id\":\"ai1\",\"name\":\"AI clip\",\"kind\":\"video\"",
                Wait(M.StartImportClip(root, Scene, "ai1", url + "ai.mp4", "tok", "")));
            // A missing file on the service ends as clip_not_found and leaves nothing that counts
            // for ai2.
            Assert.Contains("\"code\":\"clip_not_found\"", Wait(M.StartImportClip(root, Scene, "ai2", url + "none.mp4", "tok", "")));
            Assert.Equal("{\"ai2\":false}", M.Check(root, Scene, "ai2"));

            // The upload result echoes the path below the base URL and the clip's exact byte
            // count.
            Assert.Contains("\"result\":{\"path\":\"up/ai1.mp4\",\"bytes\":" + new FileInfo(Clip).Length + "}",
                Wait(M.StartUploadClip(root, Scene, "ai1", url + "up/ai1.mp4", "tok")));
            Assert.Equal(File.ReadAllBytes(Clip), File.ReadAllBytes(Path.Combine(served, "up", "ai1.mp4")));
            // A wrong token ends as upload_failed; an id never imported ends as media_missing.
            Assert.Contains("\"code\":\"upload_failed\"", Wait(M.StartUploadClip(root, Scene, "ai1", url + "up/x.mp4", "bad")));
            Assert.Contains("\"code\":\"media_missing\"", Wait(M.StartUploadClip(root, Scene, "ai9", url + "up/x.mp4", "tok")));
        }
    }

    [Fact]
    public void ProjectSaveKeepsBackupAndLoadFallsBack()
    {
        Directory.CreateDirectory(root);
        string f = Path.Combine(root, "p.json");
        // Each good save keeps the previous content as .bak; text that is not JSON is refused and
        // leaves both files as they were.
        Assert.True(M.SaveProject(f, "{\"v\":1}"));
        Assert.True(M.SaveProject(f, "{\"v\":2}"));
        Assert.False(M.SaveProject(f, "{\"v\":3"));
        Assert.Equal("{\"v\":2}", M.LoadProject(f));
        Assert.Equal("{\"v\":1}", File.ReadAllText(f + ".bak"));
        // With the main file broken, loading falls back to the backup; a missing file gives an
        // empty string.
        File.WriteAllText(f, "broken");
        Assert.Equal("{\"v\":1}", M.LoadProject(f));
        Assert.Equal("", M.LoadProject(Path.Combine(root, "none.json")));
    }

    [Fact]
    public void IsJsonRules()
    {
        Assert.True(M.IsJson(" {\"a\":[1,-2.5e3,true,null,{}],\"b\\\"\":\"\\u00e9\"} "));
        // Nesting of 65 levels passes and 66 fails.
        Assert.True(M.IsJson(new string('[', 65) + new string(']', 65)));
        Assert.False(M.IsJson(new string('[', 66) + new string(']', 66)));
        // Trailing text, a trailing comma and a raw tab inside a string are rejected, and null
        // gives false rather than throwing.
        Assert.False(M.IsJson("{} x"));
        Assert.False(M.IsJson("{\"a\":1,}"));
        Assert.False(M.IsJson("\"tab\there\""));
        Assert.False(M.IsJson(null));
    }
}
