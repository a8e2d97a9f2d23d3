/*
 * Manages media for a scene: it finds a working FFmpeg/FFprobe pair once, copies, downloads or
 * uploads media files stored as media/<scene>/<id>.<ext>, probes them into JSON metadata, grabs
 * raw frames and JPEG thumbnails, encodes PNG sequences and runs exports whose arguments must pass
 * an allowlist. Each long task is a Job: Start records it in the Jobs table under Gate and runs
 * its body on a background thread, which writes Progress, State, Result and error fields. Callers
 * poll Status, stop work with Cancel, and remove the entry with Drop. Every job body that needs
 * FFmpeg calls Locate first, because ffmpegPath, ffprobePath and ffOk stay unset until Locate has
 * run. Results are JSON text built by hand with J and N, and IsJson checks JSON that comes in from
 * outside.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

// Media helpers for the 3ds Max plugin: FFmpeg lookup, media import, frame and thumbnail
// extraction, sequence encoding and export. Each long operation runs on its own thread and
// reports progress through Status(), so the caller never blocks.
public static class BiaMedia_cf66c92984c3 {
  // ───────── small helpers ─────────
  const char SEP = '\u001F'; // US between MAXScript-joined items
  /// <summary>
  /// Guards the job table. Job fields themselves are written without it.
  /// </summary>
  static readonly object Gate = new object();
  /// <summary>
  /// Guards the one-time FFmpeg search, so a long search never holds up Status, Cancel or Start.
  /// </summary>
  static readonly object LocateGate = new object();
  /// <summary>
  /// Ids are 1 to 40 letters, digits, underscores or hyphens, so an id can never hold a dot, a path
  /// separator or a wildcard once it becomes part of a file name; \z anchors at the true end, so a
  /// trailing newline is rejected.
  /// </summary>
  static readonly Regex IdRx = new Regex(@"^[A-Za-z0-9_-]{1,40}\z");
  /// <summary>
  /// Keyed by the GUID string from Start; an entry stays until Drop removes it, whatever state the
  /// job is in.
  /// </summary>
  static readonly Dictionary<string, Job> Jobs = new Dictionary<string, Job>();

  // ───────── minimal JSON ─────────
  static string J(string s) {
    // A null string becomes the bare literal null rather than a quoted string, so the result can
    // be spliced straight in as a JSON value.
    if (s == null) return "null";
    var b = new StringBuilder("\"");
    foreach (var ch in s) {
      if (ch == '"')  { b.Append("\\\""); continue; }
      if (ch == '\\') { b.Append("\\\\"); continue; }
      if (ch == '\n') { b.Append("\\n"); continue; }
      if (ch == '\r') { b.Append("\\r"); continue; }
      if (ch == '\t') { b.Append("\\t"); continue; }
      if (ch < 0x20)  { b.Append("\\u" + ((int)ch).ToString("x4")); continue; }
      b.Append(ch);
    }
    return b.Append('"').ToString();
  }
  /// <summary>
  /// Invariant culture keeps '.' as the decimal point, and the format keeps at most three decimals
  /// and drops trailing zeros: 2.5 gives "2.5", 1.23456 gives "1.235" and 3.0 gives "3".
  /// </summary>
  static string N(double v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }

  // the same escaper, for the caller
  public static string JsonString(string s) { return J(s); }

  // A filesystem-safe name from caller text.
  public static string SafeName(string s) {
    if (s == null) s = "";
    // Truncating before mapping caps the result at 80 characters.
    if (s.Length > 80) s = s.Substring(0, 80);
    var b = new StringBuilder();
    foreach (var ch in s)
      b.Append(((ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9') || ch == '_' || ch == '-') ? ch : '_');
    // Each character outside [A-Za-z0-9_-] becomes '_', so "My Scene!" gives "My_Scene_". A null
    // or empty input gives the fixed fallback name.
    return b.Length == 0 ? "butaianimate" : b.ToString();
  }

  // ───────── process spawning ─────────
  // Windows command-line quoting: backslashes that precede a quote must be doubled.
  static string Quote(string a) {
    // An argument with no space, tab, newline or quote passes through bare; an empty string fails
    // the Length test and comes out as a pair of quotes.
    if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '\n', '"' }) < 0) return a;
    var b = new StringBuilder("\"");
    // bs counts a run of backslashes that is still pending; how many are written depends on the
    // next character.
    int bs = 0;
    // A quote after n backslashes becomes 2n+1 backslashes and an escaped quote, so a"b becomes
    // "a\"b"; before any other character the n backslashes are written as they are.
    foreach (var ch in a) {
      if (ch == '\\') bs++;
      else if (ch == '"') { b.Append('\\', bs * 2 + 1); b.Append('"'); bs = 0; }
      else { b.Append('\\', bs); bs = 0; b.Append(ch); }
    }
    // Backslashes at the very end sit before the closing quote, so they are doubled: C:\dir\
    // becomes "C:\dir\\".
    b.Append('\\', bs * 2);
    return b.Append('"').ToString();
  }
  static string JoinArgs(IList<string> args) {
    var b = new StringBuilder();
    // Each argument is quoted on its own and joined with single spaces into one command line.
    for (int i = 0; i < args.Count; i++) { if (i > 0) b.Append(' '); b.Append(Quote(args[i])); }
    return b.ToString();
  }
  /// <summary>
  /// No shell and no console window; stdout and stderr are always redirected, so whoever starts the
  /// process must drain both pipes. The working directory is the executable's own folder.
  /// </summary>
  static ProcessStartInfo Psi(string exe, IList<string> args, bool stdin) {
    return new ProcessStartInfo(exe, JoinArgs(args)) {
      UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
      RedirectStandardError = true, RedirectStandardInput = stdin, WorkingDirectory = Path.GetDirectoryName(exe)
    };
  }
  // Run to completion: drain stdout (capped) and stderr concurrently so a chatty process cannot
  // deadlock on a full pipe, and honour a hard timeout. Returns the exit code.
  static int Run(string exe, IList<string> args, int timeoutMs, int maxOut, out byte[] stdout, out string stderr, Job job) {
    var pr = Process.Start(Psi(exe, args, false));
    var ms = new MemoryStream();
    var err = new StringBuilder();
    var t1 = new Thread(() => {
      try { var buf = new byte[65536]; int n; Stream s = pr.StandardOutput.BaseStream;
        // Once maxOut is reached, further chunks are read and thrown away rather than stored, so
        // the pipe keeps draining. A chunk that would overflow is dropped whole, so stdout can
        // stop short of maxOut.
        while ((n = s.Read(buf, 0, buf.Length)) > 0) { if (ms.Length + n <= maxOut) ms.Write(buf, 0, n); } }
      catch { } });
    var t2 = new Thread(() => {
      // The size check comes before the append, so the final line can push stderr a little past
      // 4000 characters.
      try { string line; while ((line = pr.StandardError.ReadLine()) != null) { if (err.Length < 4000) err.AppendLine(line); } }
      catch { } });
    // Background threads, so a stuck reader cannot keep the host process alive.
    t1.IsBackground = true; t2.IsBackground = true; t1.Start(); t2.Start();
    int waited = 0;
    // Polls every 100 ms. waited counts polling time only, so the timeout is roughly timeoutMs
    // plus one poll. A set Cancelled flag on the job ends the run the same way a timeout does.
    while (!pr.WaitForExit(100)) {
      waited += 100;
      if ((job != null && job.Cancelled) || waited > timeoutMs) { try { pr.Kill(); } catch { } break; }
    }
    // After a kill, or a normal exit, this unbounded wait makes sure the process has really ended
    // before ExitCode is read.
    pr.WaitForExit();
    // Each join is limited to two seconds, so a reader that never ends cannot stall the caller;
    // stdout and stderr are captured after the joins.
    t1.Join(2000); t2.Join(2000);
    stdout = ms.ToArray();
    stderr = err.ToString();
    // The using block disposes the Process only after its exit code has been read.
    using (pr) return pr.ExitCode;
  }

  // ───────── async jobs (progress/status/cancel) ─────────
  class Job {
    /// <summary>
    /// State begins as "running", and Start's thread sets it to "done", "cancelled" or "failed".
    /// The job thread writes these fields without a lock while Status reads them; only Cancelled is
    /// volatile.
    /// </summary>
    public string Id, Kind, State = "running", ErrCode, ErrMsg, ErrDetail, Result;
    public double Progress;
    /// <summary>
    /// Cancelled is set from the caller's thread by Cancel and read by the job thread at each
    /// check.
    /// </summary>
    public volatile bool Cancelled;
    /// <summary>
    /// Only StartExport sets Proc, so Cancel can kill the export's FFmpeg at once; other jobs
    /// notice the flag through Run's polling or their own loops.
    /// </summary>
    public Process Proc;
  }

  /// <summary>
  /// Code is the machine-readable error code that Status reports; Detail can carry extra text, such
  /// as the tail of FFmpeg's stderr.
  /// </summary>
  class JobError : Exception {
    public string Code, Detail;
    public JobError(string code, string msg) : base(msg) { Code = code; }
    public JobError(string code, string msg, string detail) : base(msg) { Code = code; Detail = detail; }
  }

  // ───────── FFmpeg / FFprobe location and capability report ─────────
  static string ffmpegPath, ffprobePath, ffVersion, ffCaps;
  /// <summary>
  /// ffTried makes Locate run once: after the first call it returns at once, even when no FFmpeg
  /// was found.
  /// </summary>
  static bool ffOk, ffTried;

  static void Locate() {
    lock (LocateGate) {
      // The flag is set before the search, so a failed search is never repeated within the
      // process.
      if (ffTried) return;
      ffTried = true;
      // Candidates are tried in order: the environment override, then ffmpeg.exe in each PATH
      // folder, then WinGet package folders. The first one that passes every check wins.
      var cands = new List<string>();
      var env = Environment.GetEnvironmentVariable("BUTAIANIMATE_FFMPEG");
      if (!string.IsNullOrEmpty(env)) cands.Add(env);
      var path = Environment.GetEnvironmentVariable("PATH") ?? "";
      // Each PATH entry is trimmed and its quotes removed; Path.Combine can throw on invalid
      // characters, and the catch skips that entry.
      foreach (var dir in path.Split(';')) if (dir.Trim().Length > 0) {
        try { cands.Add(Path.Combine(dir.Trim().Trim('"'), "ffmpeg.exe")); } catch { }
      }
      var local = Environment.GetEnvironmentVariable("LOCALAPPDATA");
      if (!string.IsNullOrEmpty(local)) {
        try {
          var winget = Path.Combine(Path.Combine(Path.Combine(local, "Microsoft"), "WinGet"), "Packages");
          // Looks in every WinGet package folder whose name starts with "Gyan.FFmpeg" and adds
          // bin\ffmpeg.exe from each of its subfolders.
          if (Directory.Exists(winget)) foreach (var p in Directory.GetDirectories(winget, "Gyan.FFmpeg*"))
            foreach (var d in Directory.GetDirectories(p)) cands.Add(Path.Combine(Path.Combine(d, "bin"), "ffmpeg.exe"));
        } catch { }
      }
      foreach (var c in cands) {
        try {
          if (!File.Exists(c)) continue;
          byte[] o; string e;
          // A candidate must exit with 0 within 15 seconds and print a header that begins "ffmpeg
          // version", or it is skipped.
          if (Run(c, new[] { "-version" }, 15000, 100000, out o, out e, null) != 0) continue;
          var header = Encoding.UTF8.GetString(o);
          if (!header.StartsWith("ffmpeg version")) continue;
          // The exit codes of the encoder and filter listings are not checked; an empty listing
          // just turns the matching capabilities false.
          Run(c, new[] { "-hide_banner", "-encoders" }, 15000, 400000, out o, out e, null);
          var enc = Encoding.UTF8.GetString(o);
          Run(c, new[] { "-hide_banner", "-filters" }, 15000, 400000, out o, out e, null);
          var flt = Encoding.UTF8.GetString(o);
          var probe = Path.Combine(Path.GetDirectoryName(c), "ffprobe.exe");
          // A candidate with no ffprobe.exe next to it is skipped, so ffmpegPath and ffprobePath
          // are always set together.
          if (!File.Exists(probe)) continue;

          // Word boundaries stop longer names from matching: "libx264rgb" does not count as
          // libx264, because no boundary falls between 4 and r.
          bool libx264 = Regex.IsMatch(enc, @"\blibx264\b");
          bool aac = Regex.IsMatch(enc, @"\baac\b");
          bool xfade = Regex.IsMatch(flt, @"\bxfade\b");
          bool cte = Regex.IsMatch(flt, @"\bcolortemperature\b");
          bool eq = Regex.IsMatch(flt, @"\beq\b");
          bool acrossfade = Regex.IsMatch(flt, @"\bacrossfade\b");
          bool amix = Regex.IsMatch(flt, @"\bamix\b");

          // The first candidate that passes is kept even when some capabilities are missing; ffOk
          // is then false while ffmpegPath is set. That is why frames and thumbs check only
          // ffmpegPath, while sequence encoding and export require ffOk.
          ffmpegPath = c; ffprobePath = probe;
          // The version string is the first line of the -version output.
          ffVersion = header.Split('\n')[0].Trim();
          ffOk = libx264 && aac && xfade && cte && eq && acrossfade && amix;
          // ffCaps is finished JSON object text, which Info embeds without escaping.
          ffCaps = "{\"libx264\":" + (libx264 ? "true" : "false") + ",\"aac\":" + (aac ? "true" : "false") +
                   ",\"xfade\":" + (xfade ? "true" : "false") + ",\"colortemperature\":" + (cte ? "true" : "false") +
                   ",\"eq\":" + (eq ? "true" : "false") + ",\"acrossfade\":" + (acrossfade ? "true" : "false") +
                   ",\"amix\":" + (amix ? "true" : "false") + "}";
          // Stops at the first candidate that passes; an exception while checking one candidate
          // just moves on to the next.
          return;
        } catch { }
      }
    }
  }
  /// <summary>
  /// Runs Locate first. A null ffCaps becomes an empty object, and baseUrl and exportDir are echoed
  /// back escaped.
  /// </summary>
  public static string Info(string baseUrl, string exportDir) {
    Locate();
    return "{\"ok\":" + (ffOk ? "true" : "false") + ",\"version\":" + J(ffVersion) +
           ",\"caps\":" + (ffCaps == null ? "{}" : ffCaps) + ",\"base\":" + J(baseUrl) +
           ",\"exportDir\":" + J(exportDir) + ",\"platform\":\"max\"}";
  }

  // ───────── async: start / status / cancel / drop ─────────
  // body runs on its own thread; it throws JobError(code,msg,detail) for a user-facing failure
  static string Start(string kind, ThreadStart body, Job j) {
    // The GUID id never passes through IdRx. The job is registered before its thread starts, so
    // Status can find it at once.
    j.Id = Guid.NewGuid().ToString();
    j.Kind = kind;
    lock (Gate) Jobs[j.Id] = j;
    var th = new Thread(() => {
      // A body that returns normally sets State to done, or to cancelled if the flag was set, but
      // only while State is still "running"; Progress is forced to 1.0.
      try { body(); if (j.State == "running") { j.State = j.Cancelled ? "cancelled" : "done"; j.Progress = 1.0; } }
      catch (JobError e) { j.State = (j.Cancelled || e.Code == "cancelled") ? "cancelled" : "failed"; j.ErrCode = e.Code; j.ErrMsg = e.Message; j.ErrDetail = e.Detail; }
      catch (Exception e) { j.State = j.Cancelled ? "cancelled" : "failed"; j.ErrCode = "error"; j.ErrMsg = e.Message.Length > 300 ? e.Message.Substring(0, 300) : e.Message; }
    }) { IsBackground = true };
    th.Start();
    // Returns the id at once; the work goes on in the background.
    return j.Id;
  }
  public static string Status(string id) {
    Job j;
    // The lock covers only the lookup; an unknown id gives state "unknown".
    lock (Gate) if (!Jobs.TryGetValue(id, out j)) return "{\"state\":\"unknown\"}";
    // Fields are read without the lock while the job thread may be writing them, so a single reply
    // can mix values from before and after an update.
    var r = new StringBuilder("{\"state\":" + J(j.State) + ",\"progress\":" + N(j.Progress) + ",\"kind\":" + J(j.Kind));
    if (j.ErrCode != null) r.Append(",\"error\":{\"code\":" + J(j.ErrCode) + ",\"message\":" + J(j.ErrMsg) + ",\"detail\":" + J(j.ErrDetail) + "}");
    else r.Append(",\"error\":null");
    // Result is raw JSON text and is added only once the state is done.
    if (j.State == "done" && j.Result != null) r.Append(",\"result\":" + j.Result);
    return r.Append('}').ToString();
  }
  public static bool Cancel(string id) {
    Job j;
    // Returns false only for an unknown id; calling it again on a job that has ended just sets the
    // flag again.
    lock (Gate) if (!Jobs.TryGetValue(id, out j)) return false;
    j.Cancelled = true;
    // Only export jobs have a Proc; other jobs see the flag at their next check.
    try { if (j.Proc != null && !j.Proc.HasExited) j.Proc.Kill(); } catch { }
    return true;
  }
  /// <summary>
  /// Removes the entry without cancelling it; a job that is still running goes on but can no longer
  /// be reached through Status or Cancel.
  /// </summary>
  public static void Drop(string id) { lock (Gate) Jobs.Remove(id); }
  public static void CancelAll() {
    List<string> ids;
    // The keys are copied under the lock, so the cancelling loop does not enumerate the table
    // while other threads add or remove jobs.
    lock (Gate) ids = new List<string>(Jobs.Keys);
    foreach (var id in ids) Cancel(id);
  }

  // ───────── media folder: media/<sceneName>/<id>.<ext> ─────────
  public static string DirOf(string root, string scene) {
    // The scene name passes through SafeName, and the folder is created on every call.
    var d = Path.Combine(root, SafeName(scene));
    Directory.CreateDirectory(d);
    return d;
  }
  static string FileOf(string root, string scene, string id) {
    // The id check comes before id is used in the "id.*" search pattern, so it cannot add
    // wildcards or separators.
    if (!IdRx.IsMatch(id)) return null;
    var dir = DirOf(root, scene);
    // Returns the first match GetFiles lists; if two files share an id with different extensions,
    // the one returned depends on the listing order.
    foreach (var f in Directory.GetFiles(dir, id + ".*")) {
      var low = Path.GetFileName(f).ToLowerInvariant();
      // Temporary files from copies and encodes also match "id.*", so they are skipped and never
      // reported as media.
      if (low.EndsWith(".copy") || low.EndsWith(".partial.mp4")) continue; // leftovers of a dead job
      return f;
    }
    return null;
  }
  /// <summary>
  /// idsCsv is split on commas and empty entries are skipped. The reply maps each id to whether a
  /// usable file exists, and an invalid id maps to false.
  /// </summary>
  public static string Check(string root, string scene, string idsCsv) {
    var b = new StringBuilder("{");
    bool first = true;
    foreach (var id in idsCsv.Split(',')) {
      if (id.Length == 0) continue;
      if (!first) b.Append(','); first = false;
      b.Append(J(id) + ":" + (FileOf(root, scene, id) != null ? "true" : "false"));
    }
    return b.Append('}').ToString();
  }
  /// <summary>
  /// Deletes only the file FileOf resolves, and returns false when there is none.
  /// </summary>
  public static bool Remove(string root, string scene, string id) {
    var f = FileOf(root, scene, id);
    if (f == null) return false;
    File.Delete(f);
    return true;
  }
  /// <summary>
  /// Lowercase extensions without the dot, compared against the lowercased extension of a path.
  /// </summary>
  static readonly HashSet<string> VideoExt = new HashSet<string> { "mp4", "mov", "m4v", "webm", "mkv", "avi" };
  static readonly HashSet<string> AudioExt = new HashSet<string> { "mp3", "wav", "m4a", "aac", "flac", "ogg" };

  // after an export: open Explorer with the finished file selected
  public static bool Reveal(string exportDir, string name) {
    // name must be a bare file name of 1 to 160 allowed characters ending in .mp4, so it cannot
    // hold a separator that leads out of exportDir.
    if (!Regex.IsMatch(name, @"^[A-Za-z0-9_.-]{1,160}\.mp4\z")) return false;
    var f = Path.Combine(exportDir, name);
    if (!File.Exists(f)) return false;
    // Explorer's /select, switch is followed by the quoted full path, so the file is shown
    // selected.
    Process.Start(new ProcessStartInfo("explorer.exe", "/select," + Quote(f)) { UseShellExecute = false });
    return true;
  }

  // the metadata object for a media file
  static string Describe(string file, string id, string name, string origin) {
    // Every successful candidate sets ffprobePath, so this throws only when Locate found no FFmpeg
    // at all; missing capabilities do not block probing.
    Locate();
    if (!ffOk && ffprobePath == null) throw new JobError("ffmpeg_missing", "FFmpeg was not found");
    byte[] o; string e;
    // The default writer prints key=value lines inside [STREAM]...[/STREAM] and
    // [FORMAT]...[/FORMAT] sections.
    int code = Run(ffprobePath, new[] { "-v", "error", "-show_entries",
      "format=duration:stream=codec_type,codec_name,width,height,r_frame_rate,avg_frame_rate,pix_fmt,sample_rate,channels",
      "-of", "default=noprint_wrappers=0", file }, 30000, 200000, out o, out e, null);
    // Any nonzero ffprobe exit is reported as unreadable media.
    if (code != 0) throw new JobError("unreadable_media", "unreadable");
    var text = Encoding.UTF8.GetString(o);
    double dur = 0; string vc = "", ac = ""; int w = 0, h = 0; double fps = 0;
    bool hasV = false, hasA = false;
    // ffprobe prints one section per [STREAM] / [FORMAT] block
    foreach (var block in Regex.Split(text, @"\[/?STREAM\]|\[/?FORMAT\]")) {
      var kv = new Dictionary<string, string>();
      foreach (var line in block.Split('\n')) {
        // Lines without '=' or starting with '=' are skipped; everything after the first '=' is
        // the value, so values that contain '=' stay whole.
        int i = line.IndexOf('='); if (i <= 0) continue;
        kv[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
      }
      // Duration is taken only from a block with no codec_type, which is the FORMAT section. If
      // parsing fails, TryParse leaves dur at 0.
      if (kv.ContainsKey("duration") && !kv.ContainsKey("codec_type")) double.TryParse(kv["duration"], NumberStyles.Float, CultureInfo.InvariantCulture, out dur);
      string ct;
      if (kv.TryGetValue("codec_type", out ct)) {
        // Only the first video stream and the first audio stream are used.
        if (ct == "video" && !hasV) {
          hasV = true; vc = kv.ContainsKey("codec_name") ? kv["codec_name"] : "";
          int.TryParse(kv.ContainsKey("width") ? kv["width"] : "0", out w);
          int.TryParse(kv.ContainsKey("height") ? kv["height"] : "0", out h);
          // The average rate is preferred; when it is "0/0" or cannot be parsed, Rate gives 0 and
          // the nominal r_frame_rate is used instead.
          fps = Rate(kv.ContainsKey("avg_frame_rate") ? kv["avg_frame_rate"] : "");
          if (fps <= 0) fps = Rate(kv.ContainsKey("r_frame_rate") ? kv["r_frame_rate"] : "");
        }
        if (ct == "audio" && !hasA) { hasA = true; ac = kv.ContainsKey("codec_name") ? kv["codec_name"] : ""; }
      }
    }
    // A file with neither a video nor an audio stream is rejected.
    if (!hasV && !hasA) throw new JobError("unreadable_media", "unreadable");
    var fi = new FileInfo(file);
    // kind is "video" whenever a video stream exists, otherwise "audio"; the display name is cut
    // to 120 characters.
    return "{\"id\":" + J(id) + ",\"name\":" + J(name.Length > 120 ? name.Substring(0, 120) : name) +
      ",\"kind\":" + J(hasV ? "video" : "audio") + ",\"dur\":" + N(Math.Round(dur, 3)) +
      ",\"w\":" + w + ",\"h\":" + h + ",\"fps\":" + N(Math.Round(fps, 2)) +
      ",\"hasAudio\":" + (hasA ? "true" : "false") + ",\"ext\":" + J(Path.GetExtension(file).TrimStart('.').ToLowerInvariant()) +
      ",\"origin\":" + J(origin) + ",\"bytes\":" + fi.Length + ",\"vcodec\":" + J(vc) + ",\"acodec\":" + J(ac) + "}";
  }
  /// <summary>
  /// Parses an "n/d" fraction: "30000/1001" gives about 29.97, while "0/0", a bare "25" or text
  /// that is not a number gives 0.
  /// </summary>
  static double Rate(string s) {
    var parts = s.Split('/');
    double n, d;
    if (parts.Length == 2 && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out n) &&
        double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out d) && d != 0) return n / d;
    return 0;
  }

  // copy a (possibly network) file into the media folder in 1 MB slices, to <id>.<ext>.copy
  // first, so a failed copy leaves <id>.<ext> untouched
  static void CopyFile(string src, string dst, Job j) {
    // The total is the source size when the copy starts and is used only for progress.
    var total = new FileInfo(src).Length;
    long done = 0;
    var tmp = dst + ".copy";
    try {
      // FileShare.ReadWrite lets the copy open a source that another process still holds open for
      // writing.
      using (FileStream i = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
      using (FileStream o = new FileStream(tmp, FileMode.Create, FileAccess.Write)) {
        var buf = new byte[1048576];
        int n;
        while ((n = i.Read(buf, 0, buf.Length)) > 0) {
          if (j.Cancelled) throw new JobError("cancelled", "cancelled");
          o.Write(buf, 0, n); done += n;
          // The copy fills progress from 0 to 0.9; the rest is left for the metadata probe that
          // follows. Copying 512 MB of 1 GB shows 0.45.
          j.Progress = total > 0 ? 0.9 * done / total : 0;
        }
      }
      // The old destination is replaced only after the whole copy has landed in the temporary
      // file.
      if (File.Exists(dst)) File.Delete(dst);
      File.Move(tmp, dst);
    } catch {
      try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
      throw;
    }
  }

  /// <summary>
  /// Decides by extension alone; the content is checked later by Describe.
  /// </summary>
  public static bool ExtAllowed(string path) {
    var ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
    return VideoExt.Contains(ext) || AudioExt.Contains(ext);
  }

  public static string StartImport(string root, string scene, string id, string srcPath) {
    var j = new Job();
    return Start("import", () => {
      // Checks run inside the job, so their failures reach the caller through Status rather than
      // as exceptions.
      if (!IdRx.IsMatch(id)) throw new JobError("bad_id", "bad id");
      if (!ExtAllowed(srcPath)) throw new JobError("bad_type", "file type not supported");
      var fi = new FileInfo(srcPath);
      if (!fi.Exists) throw new JobError("bad_pick", "file is gone");
      // The limit is 4 GiB, that is 4294967296 bytes.
      if (fi.Length > 4L * 1024 * 1024 * 1024) throw new JobError("too_large", "file too large");
      var dir = DirOf(root, scene);
      // The stored extension is lowercased, so "Clip.MOV" is stored as <id>.mov.
      var dst = Path.Combine(dir, id + Path.GetExtension(srcPath).ToLowerInvariant());
      CopyFile(srcPath, dst, j);
      // If probing fails, the copied file is deleted: a missing FFmpeg is rethrown as is, and any
      // other failure becomes unreadable_media. A cancel during the copy happens before this point
      // and is not caught here.
      try { j.Result = Describe(dst, id, Path.GetFileName(srcPath), "import"); }
      catch (JobError e) when (e.Code == "ffmpeg_missing") { try { File.Delete(dst); } catch { } throw; }
      catch { try { File.Delete(dst); } catch { } throw new JobError("unreadable_media", "the file cannot be read as video or audio"); }
    }, j);
  }

  // ───────── clip download from the service ─────────
  public static string StartImportClip(string root, string scene, string id, string url, string token, string name) {
    var j = new Job();
    return Start("importClip", () => {
      if (!IdRx.IsMatch(id)) throw new JobError("bad_id", "bad id");
      var dir = DirOf(root, scene);
      var dst = Path.Combine(dir, id + ".mp4");
      string tmp = dst + ".copy";
      try {
        // ServicePointManager is process-wide, so this assignment limits every later request in
        // the process to TLS 1.2.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
        req.Method = "GET";
        req.Headers["Authorization"] = "Bearer " + token;
        // Timeout bounds the wait for the response, and ReadWriteTimeout bounds each single read.
        req.Timeout = 60000;
        req.ReadWriteTimeout = 60000;
        using (var resp = (System.Net.HttpWebResponse)req.GetResponse())
        using (Stream s = resp.GetResponseStream())
        using (FileStream o = new FileStream(tmp, FileMode.Create, FileAccess.Write)) {
          // ContentLength is -1 when the server gives no length; progress then stays at 0.5 until
          // the download ends.
          long total = resp.ContentLength, done = 0;
          var buf = new byte[262144];
          int n;
          while ((n = s.Read(buf, 0, buf.Length)) > 0) {
            if (j.Cancelled) throw new JobError("cancelled", "cancelled");
            o.Write(buf, 0, n); done += n;
            // The download stops once it has received more than 2 GiB (2147483648 bytes).
            if (done > 2147483648L) throw new JobError("too_large", "too large");
            j.Progress = total > 0 ? 0.9 * done / total : 0.5;
          }
        }
        if (File.Exists(dst)) File.Delete(dst);
        File.Move(tmp, dst);
      } catch (System.Net.WebException) {
        try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
        throw new JobError("clip_not_found", "the clip could not be fetched");
      } catch {
        try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
        throw;
      }
      // Default display name "AI clip" and origin "ai"; the same delete-on-failure rules apply as
      // in StartImport.
      try { j.Result = Describe(dst, id, string.IsNullOrEmpty(name) ? "AI clip" : name, "ai"); }
      catch (JobError e) when (e.Code == "ffmpeg_missing") { try { File.Delete(dst); } catch { } throw; }
      catch { try { File.Delete(dst); } catch { } throw new JobError("unreadable_media", "the clip cannot be read"); }
    }, j);
  }

  // ───────── upload a media file to the service ─────────
  public static string StartUploadClip(string root, string scene, string id, string url, string token) {
    var j = new Job();
    return Start("uploadClip", () => {
      // The id is resolved through FileOf, so only stored, finished media can be sent.
      var path = FileOf(root, scene, id);
      if (path == null) throw new JobError("media_missing", "media missing");
      long total = new FileInfo(path).Length;
      // The file must be between 1000 bytes and 300 MiB; sizes outside either bound are reported
      // with code too_large.
      if (total < 1000 || total > 300L * 1048576) throw new JobError("too_large", "bad size");
      try {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
        req.Method = "POST";
        req.Headers["Authorization"] = "Bearer " + token;
        // The content type is always video/mp4, whatever the stored extension.
        req.ContentType = "video/mp4";
        req.ContentLength = total;
        // With a fixed ContentLength and buffering turned off, the body streams straight from disk
        // instead of being held in memory.
        req.AllowWriteStreamBuffering = false;
        // Up to ten minutes for the response and two minutes for each read or write.
        req.Timeout = 600000;
        req.ReadWriteTimeout = 120000;
        using (Stream o = req.GetRequestStream())
        using (FileStream i = new FileStream(path, FileMode.Open, FileAccess.Read)) {
          var buf = new byte[262144];
          int n;
          long done = 0;
          while ((n = i.Read(buf, 0, buf.Length)) > 0) {
            if (j.Cancelled) throw new JobError("cancelled", "cancelled");
            o.Write(buf, 0, n); done += n;
            // Sending fills progress from 0 to 0.95; when the body finishes, Start sets 1.0.
            j.Progress = 0.95 * done / total;
          }
        }
        using (var resp = (System.Net.HttpWebResponse)req.GetResponse())
        using (var rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
          var body = rd.ReadToEnd();
          // Status embeds Result raw, so the reply is stored only if IsJson accepts it.
          if (!IsJson(body)) throw new JobError("bad_answer", "bad answer");
          j.Result = body;
        }
      } catch (System.Net.WebException) {
        throw new JobError("upload_failed", "the clip could not be sent to the service");
      }
    }, j);
  }

  // ───────── raw RGB frames straight from the file ─────────
  public static string StartFrames(string root, string scene, string id, string timesCsv, int w, int h) {
    var j = new Job();
    return Start("frames", () => {
      Locate();
      // Needs only the FFmpeg path, so frames work even when some export capabilities are missing.
      if (ffmpegPath == null) throw new JobError("ffmpeg_missing", "FFmpeg was not found");
      var path = FileOf(root, scene, id);
      if (path == null) throw new JobError("media_missing", "media missing");
      // Width is clamped to 16–640 and height to 16–360, so 1000×10 becomes 640×16.
      w = Math.Max(16, Math.Min(640, w)); h = Math.Max(16, Math.Min(360, h));
      var times = timesCsv.Split(',');
      // At most 80 times. An empty timesCsv gives one empty entry, which fails to parse and
      // reports bad_request.
      if (times.Length > 80) throw new JobError("bad_request", "too many times");
      var r = new StringBuilder("{\"frames\":[");
      int done = 0;
      foreach (var ts in times) {
        if (j.Cancelled) throw new JobError("cancelled", "cancelled");
        double t;
        if (!double.TryParse(ts, NumberStyles.Float, CultureInfo.InvariantCulture, out t)) throw new JobError("bad_request", "bad time");
        // Negative times are clamped to 0.
        t = Math.Max(0, t);
        // scaled to fit and padded with black to the requested size
        var vf = "scale=" + w + ":" + h + ":force_original_aspect_ratio=decrease:flags=bicubic," +
                 "pad=" + w + ":" + h + ":(ow-iw)/2:(oh-ih)/2:color=black,format=rgb24";
        byte[] o; string e;
        // rgb24 uses three bytes per pixel, so a 320×180 frame is 172800 bytes.
        int bytesLen = w * h * 3;
        // -ss placed before -i seeks the input. The exit code is ignored; the output cap sits just
        // above one frame, and the length check below decides what counts as a frame.
        Run(ffmpegPath, new[] { "-v", "error", "-ss", t.ToString("0.000", CultureInfo.InvariantCulture),
          "-i", path, "-frames:v", "1", "-vf", vf, "-f", "rawvideo", "-" }, 60000, bytesLen + 16, out o, out e, j);
        // done counts frames handled so far; a comma goes before every entry but the first.
        if (done++ > 0) r.Append(',');
        // Any output that is not exactly one frame, for example a time past the end that yields no
        // bytes, becomes null, so each array slot still matches its time.
        if (o.Length == bytesLen) r.Append("{\"t\":" + N(t) + ",\"w\":" + w + ",\"h\":" + h + ",\"b64\":\"" + Convert.ToBase64String(o) + "\"}");
        else r.Append("null");
        // Progress stops at 0.98; Start raises it to 1.0 when the body returns.
        j.Progress = (double)done / times.Length * 0.98;
      }
      j.Result = r.Append("]}").ToString();
    }, j);
  }
  // JPEG thumbs for the timeline tracks
  public static string StartThumbs(string root, string scene, string id, string timesCsv, int w) {
    var j = new Job();
    return Start("thumbs", () => {
      Locate();
      if (ffmpegPath == null) throw new JobError("ffmpeg_missing", "FFmpeg was not found");
      var path = FileOf(root, scene, id);
      if (path == null) throw new JobError("media_missing", "media missing");
      // Only the width is clamped, to 16–480; scale=w:-2 keeps the aspect ratio with an even
      // height.
      w = Math.Max(16, Math.Min(480, w));
      var times = timesCsv.Split(',');
      // At most 40 thumbnails per job.
      if (times.Length > 40) throw new JobError("bad_request", "too many times");
      var r = new StringBuilder("{\"thumbs\":[");
      int done = 0;
      foreach (var ts in times) {
        if (j.Cancelled) throw new JobError("cancelled", "cancelled");
        double t;
        if (!double.TryParse(ts, NumberStyles.Float, CultureInfo.InvariantCulture, out t)) throw new JobError("bad_request", "bad time");
        t = Math.Max(0, t);
        byte[] o; string e;
        // One MJPEG image at quality 4 is written to stdout, with stdout capped at 4 MB.
        Run(ffmpegPath, new[] { "-v", "error", "-ss", t.ToString("0.000", CultureInfo.InvariantCulture),
          "-i", path, "-frames:v", "1", "-vf", "scale=" + w + ":-2", "-f", "image2pipe", "-c:v", "mjpeg", "-q:v", "4", "-" }, 60000, 4000000, out o, out e, j);
        if (done++ > 0) r.Append(',');
        // Output of 100 bytes or less counts as no image and becomes null in that slot.
        if (o.Length > 100) r.Append("{\"t\":" + N(t) + ",\"jpg\":\"" + Convert.ToBase64String(o) + "\"}");
        else r.Append("null");
        j.Progress = (double)done / times.Length * 0.98;
      }
      j.Result = r.Append("]}").ToString();
    }, j);
  }

  // ───────── viewport frame sequence → video ─────────
  public static string SeqDir(string root, string scene, string seq) {
    // A null seq is checked as "" and fails. Called directly rather than from a job, this JobError
    // reaches the caller as a plain exception.
    if (!IdRx.IsMatch(seq ?? "")) throw new JobError("bad_id", "bad sequence id");
    // Sequences live in media/<scene>/_seq/<seq>.
    var d = Path.Combine(DirOf(root, scene), "_seq", seq);
    Directory.CreateDirectory(d);
    return d;
  }
  /// <summary>
  /// Deletes only files named f plus five digits plus .png, ignoring case, and returns how many it
  /// deleted.
  /// </summary>
  public static int SeqClear(string root, string scene, string seq) {
    var d = SeqDir(root, scene, seq);
    int n = 0;
    foreach (var f in Directory.GetFiles(d)) {
      if (SeqFileRx.IsMatch(Path.GetFileName(f))) { File.Delete(f); n++; }
    }
    // Directory.Delete fails on a folder that still holds other files, and the catch leaves that
    // folder in place.
    try { Directory.Delete(d); } catch { } // removed only when now empty
    return n;
  }
  static readonly Regex SeqFileRx = new Regex(@"^f\d{5}\.png\z", RegexOptions.IgnoreCase);

  // Encode a frame sequence (_seq/<seq>/fNNNNN.png) into the media folder.
  // A sequence has no soundtrack.
  public static string StartSeqEncode(string root, string scene, string seq, string id, int first, int frames, int w, int h, string name) {
    var j = new Job();
    return Start("seqEncode", () => {
      Locate();
      // Needs the full capability set, not only the FFmpeg path.
      if (!ffOk) throw new JobError("ffmpeg_missing", "FFmpeg was not found");
      if (!IdRx.IsMatch(id ?? "")) throw new JobError("bad_id", "bad id");
      // Width 640–3840 and height 360–3840, both even as yuv420p requires; first and frames must
      // not be negative.
      if (w < 640 || w > 3840 || h < 360 || h > 3840 || w % 2 != 0 || h % 2 != 0 || first < 0 || frames < 0)
        throw new JobError("bad_request", "bad size");
      var sd = SeqDir(root, scene, seq);
      int got = 0;
      // Only counts matching files; it does not check that the numbering has no gaps.
      foreach (var f in Directory.GetFiles(sd)) { if (SeqFileRx.IsMatch(Path.GetFileName(f))) got++; }
      if (got < 2) throw new JobError("no_frames", "no pictures");
      // frames set to 0 means everything from first onward. With 100 files and first 10, frames 0
      // takes 90 and frames 50 takes 50.
      int take = frames > 0 ? Math.Min(frames, got - first) : (got - first);
      // Fewer than two usable frames is rejected, which also covers a first that is too large.
      if (take < 2) throw new JobError("no_frames", "no pictures");
      var dir = DirOf(root, scene);
      var dst = Path.Combine(dir, id + ".mp4");
      // The encode writes to <id>.partial.mp4, which FileOf skips, so a half-written file is never
      // served as media.
      var tmp = Path.Combine(dir, id + ".partial.mp4");
      // A partial file left by an earlier run is removed first.
      try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
      // fit each picture onto a black canvas of the requested size
      var vf = "scale=" + w + ":" + h + ":force_original_aspect_ratio=decrease:flags=lanczos:out_range=tv," +
               "pad=" + w + ":" + h + ":(ow-iw)/2:(oh-ih)/2:color=black,setsar=1,format=yuv420p";
      byte[] o; string e;
      // The image files are read starting at number first+1, so first 0 starts at f00001.png.
      // Input and output run at 24 fps with no audio; x264 runs with CRF 17, and faststart moves
      // the index to the front. Timeout is 30 minutes, and stdout is capped small because nothing
      // is expected there.
      int code = Run(ffmpegPath, new[] {
        "-y", "-v", "error",
        "-framerate", "24", "-start_number", (first + 1).ToString(CultureInfo.InvariantCulture),
        "-i", Path.Combine(sd, "f%05d.png"),
        "-frames:v", take.ToString(CultureInfo.InvariantCulture),
        "-vf", vf, "-an",
        "-c:v", "libx264", "-preset", "medium", "-crf", "17",
        "-pix_fmt", "yuv420p", "-r", "24", "-movflags", "+faststart", tmp
      }, 1800000, 1000, out o, out e, j);
      // A cancel kills FFmpeg inside Run and can leave a partial file; it is removed here before
      // reporting cancelled.
      if (j.Cancelled) { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } throw new JobError("cancelled", "cancelled"); }
      if (code != 0 || !File.Exists(tmp)) {
        try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
        // Failure keeps the last 600 characters of stderr as the error detail.
        throw new JobError("ffmpeg_failed", "ffmpeg_failed", e.Length > 600 ? e.Substring(e.Length - 600) : e);
      }
      // An earlier file with the same id is replaced only after the new encode succeeded.
      if (File.Exists(dst)) File.Delete(dst);
      File.Move(tmp, dst);
      j.Progress = 1.0;
      // Origin "viewport" and the default name "Viewport video" go into the metadata that becomes
      // the job result.
      j.Result = Describe(dst, id, string.IsNullOrEmpty(name) ? "Viewport video" : name, "viewport");
    }, j);
  }

  // ───────── export: the argument whitelist ─────────
  static readonly Regex NumRx = new Regex(@"^\d{1,6}(\.\d{1,3})?\z");
  // value regexes per flag; a null value means the flag takes no value
  static readonly Dictionary<string, Regex> FlagRx = BuildFlags();
  /// <summary>
  /// A flag is allowed only if it is a key here, spelled exactly as given.
  /// </summary>
  static Dictionary<string, Regex> BuildFlags() {
    var d = new Dictionary<string, Regex>();
    var none = new[] { "-y", "-nostdin", "-hide_banner", "-nostats", "-an" };
    // A null value marks a flag that takes no value, so ValidateArgs moves on by one item.
    foreach (var f in none) d[f] = null;
    d["-loglevel"] = new Regex(@"^(error|warning|info)\z");
    d["-progress"] = new Regex(@"^pipe:1\z");
    d["-stream_loop"] = new Regex(@"^-1\z");
    // -i accepts only a {in:<id>} placeholder; StartExport later swaps it for a resolved media
    // path, so raw paths never get through.
    d["-i"] = new Regex(@"^\{in:[A-Za-z0-9_-]{1,40}\}\z");
    // This pattern matches anything; ValidateArgs sends this flag's value to ValidGraph instead.
    d["-filter_complex"] = new Regex(@"(?s).*"); // bounded by ValidGraph() below
    d["-map"] = new Regex(@"^\[[a-z0-9_]{1,24}\]\z");
    d["-c:v"] = new Regex(@"^libx264\z");
    d["-c:a"] = new Regex(@"^aac\z");
    d["-preset"] = new Regex(@"^(ultrafast|superfast|veryfast|faster|fast|medium|slow)\z");
    // CRF values 12 to 30.
    d["-crf"] = new Regex(@"^(1[2-9]|2\d|30)\z");
    d["-pix_fmt"] = new Regex(@"^yuv420p\z");
    d["-profile:v"] = new Regex(@"^(high|main)\z");
    // Levels 4.0 to 5.2, such as "4.1".
    d["-level"] = new Regex(@"^[4-5]\.[0-2]\z");
    d["-colorspace"] = new Regex(@"^bt709\z");
    d["-color_primaries"] = new Regex(@"^bt709\z");
    d["-color_trc"] = new Regex(@"^bt709\z");
    d["-movflags"] = new Regex(@"^\+faststart\z");
    // Audio bitrate of two or three digits followed by k, such as "128k".
    d["-b:a"] = new Regex(@"^\d{2,3}k\z");
    d["-ar"] = new Regex(@"^(44100|48000)\z");
    d["-ac"] = new Regex(@"^[12]\z");
    d["-t"] = NumRx;
    d["-r"] = new Regex(@"^(24|25|30|60)\z");
    return d;
  }
  /// <summary>
  /// No quotes, backslashes, apostrophes or other shell-sensitive characters can get in; spaces
  /// pass here but are rejected right after.
  /// </summary>
  static readonly Regex GraphChars = new Regex(@"^[A-Za-z0-9_.:=\-+*/()\[\]|,; ]*\z");
  /// <summary>
  /// Labels such as [0:v] or [v1]: 1 to 24 letters, digits, underscores or colons.
  /// </summary>
  static readonly Regex LabelRx = new Regex(@"\[[A-Za-z0-9_:]{1,24}\]");
  // filter-graph filter allowlist: names that can do nothing but rearrange pixels and audio
  static readonly string[] Filters = { "trim","setpts","fps","scale","pad","setsar","eq","colortemperature","format","xfade","concat","fade",
                                       "null","atrim","asetpts","atempo","aresample","aformat","apad","volume","afade","adelay","amix","acrossfade","anull","anullsrc" };
  static bool ValidGraph(string g) {
    // The graph must be 1 to 60000 characters long and use only the allowed characters.
    if (g == null || g.Length == 0 || g.Length > 60000 || !GraphChars.IsMatch(g)) return false;
    if (g.IndexOf(' ') >= 0) return false;
    // Chains are split on ';' and filters on ','; with labels removed, each filter's name (the
    // text before '=') must be in Filters. "[0:v]scale=1280:720,setsar=1[v]" reduces to scale and
    // setsar and passes.
    foreach (var seg in g.Split(';')) {
      var core = LabelRx.Replace(seg, ""); // strip input/output labels
      foreach (var raw in core.Split(',')) {
        // Empty entries from a trailing comma, ";;" or a chain made only of labels are rejected.
        if (raw.Length == 0) return false;
        var name = raw.Split('=')[0];
        if (Array.IndexOf(Filters, name) < 0) return false;
        // Brackets left after label stripping mean a label that LabelRx did not accept, such as
        // one with a hyphen.
        if (raw.IndexOf('[') >= 0 || raw.IndexOf(']') >= 0) return false; // no brackets outside labels
      }
    }
    return true;
  }

  // returns "" when accepted, otherwise the rejection reason
  public static string ValidateArgs(string[] args) {
    // The list must have 4 to 400 items.
    if (args == null || args.Length < 4 || args.Length > 400) return "shape";
    int ins = 0, outs = 0;
    int i = 0;
    while (i < args.Length) {
      var a = args[i];
      // {out} is the only output slot: it must be the last item and must appear exactly once, and
      // StartExport replaces it with the temporary path.
      if (a == "{out}") { if (i != args.Length - 1) return "out_not_last"; outs++; i++; continue; }
      // Any other item in flag position must be a known flag, so stray bare values are rejected;
      // the reason quotes at most 40 characters.
      if (!FlagRx.ContainsKey(a)) return "flag:" + (a.Length > 40 ? a.Substring(0, 40) : a);
      var rx = FlagRx[a];
      if (rx == null) { i++; continue; }              // flag without value
      // A valued flag with nothing after it is rejected.
      if (i + 1 >= args.Length) return "value:" + a;
      var v = args[i + 1];
      bool ok = a == "-filter_complex" ? ValidGraph(v) : rx.IsMatch(v);
      if (!ok) return "value:" + a;
      // -stream_loop must be followed directly by -i.
      if (a == "-stream_loop") {                       // the loop is bound to the next input only
        if (i + 2 >= args.Length || args[i + 2] != "-i") return "loop_without_input";
      }
      if (a == "-i") ins++;
      // Skips the flag and its value. ["-y","-i","{in:a1}","-c:v","libx264","{out}"] moves by 1, 2
      // and 2 items, counts one input, ends on {out}, and passes.
      i += 2;
    }
    if (outs != 1) return "out";
    // From 1 to 24 inputs.
    if (ins < 1 || ins > 24) return "inputs";
    return "";
  }
  public static string ValidateJoined(string joined) {
    // Items arrive joined by the unit separator character SEP.
    return ValidateArgs(joined.Split(SEP));
  }

  public static string StartExport(string root, string exportDir, string scene, string joinedArgs, string name, double duration) {
    var j = new Job();
    // Split before the job starts; validation happens inside the job, so a rejection shows up in
    // Status as args_rejected with its reason.
    var args = joinedArgs.Split(SEP);
    return Start("export", () => {
      Locate();
      if (!ffOk) throw new JobError("ffmpeg_missing", "FFmpeg was not found");
      var rej = ValidateArgs(args);
      if (rej.Length > 0) throw new JobError("args_rejected", "args_rejected:" + rej);
      // the only filesystem locations this command ever names: our media folder and our export folder
      var paths = new Dictionary<string, string>();
      // Every placeholder id is resolved through FileOf ahead of time; an id with no stored media
      // fails the job as media_unknown.
      foreach (var a in args) { var m = Regex.Match(a, @"^\{in:([A-Za-z0-9_-]{1,40})\}\z"); if (m.Success) {
        var p = FileOf(root, scene, m.Groups[1].Value);
        if (p == null) throw new JobError("media_unknown", "media_unknown:" + m.Groups[1].Value);
        paths[m.Groups[1].Value] = p;
      } }
      Directory.CreateDirectory(exportDir);
      // Names take the form <safe name>-<14-digit local timestamp>.mp4; when that exists, -2, -3
      // and so on are added.
      var stamp = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
      var baseName = SafeName(name) + "-" + stamp;
      var dst = Path.Combine(exportDir, baseName + ".mp4");
      int k = 1; while (File.Exists(dst)) dst = Path.Combine(exportDir, baseName + "-" + (++k) + ".mp4");
      // Takes the four-character ".mp4" off the end and appends ".partial.mp4".
      var tmp = dst.Substring(0, dst.Length - 4) + ".partial.mp4";
      try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }

      // {out} becomes the temporary path, placeholders become media paths, and every other item is
      // passed on unchanged and quoted by Psi.
      var flat = new List<string>();
      foreach (var a in args) {
        if (a == "{out}") { flat.Add(tmp); continue; }
        var m = Regex.Match(a, @"^\{in:([A-Za-z0-9_-]{1,40})\}\z");
        flat.Add(m.Success ? paths[m.Groups[1].Value] : a);
      }
      // Started directly rather than through Run, so stdout can be read line by line for progress;
      // Proc is stored so Cancel can kill the process at once.
      var pr = Process.Start(Psi(ffmpegPath, flat, false));
      j.Proc = pr;
      var err = new StringBuilder();
      var t0 = DateTime.Now;
      // stderr is drained on its own thread, so a full stderr pipe cannot stall FFmpeg while this
      // thread reads stdout; about 3000 characters are kept.
      var t2 = new Thread(() => {
        try { string line; while ((line = pr.StandardError.ReadLine()) != null) { if (err.Length < 3000) err.AppendLine(line); } }
        catch { } }) { IsBackground = true };
      t2.Start();
      try {
        string line;
        while ((line = pr.StandardOutput.ReadLine()) != null) {
          // Lines from -progress pipe:1; both keys are read as microseconds. out_time_us=15000000
          // with a 60 s duration gives 0.25, capped at 0.999. Without -progress, or with duration
          // 0 or less, progress stays at 0 until the end.
          var m = Regex.Match(line, @"^out_time_(?:us|ms)=(\d+)");
          if (m.Success && duration > 0) {
            double us;
            if (double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out us)) j.Progress = Math.Min(0.999, (us / 1000000.0) / duration);
          }
          // The flag is checked only when a stdout line arrives; Cancel also kills Proc directly.
          if (j.Cancelled) { try { pr.Kill(); } catch { } break; }
        }
      } catch { }
      // No timeout here; the run ends when FFmpeg exits or when a cancel kills it.
      pr.WaitForExit();
      t2.Join(2000);
      // A cancelled run removes its partial file and reports cancelled.
      if (j.Cancelled) { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } throw new JobError("cancelled", "cancelled"); }
      if (pr.ExitCode != 0 || !File.Exists(tmp)) {
        try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
        // Failure keeps the last 800 characters of stderr as the error detail.
        throw new JobError("ffmpeg_failed", "ffmpeg_failed", err.Length > 800 ? err.ToString().Substring(err.Length - 800) : err.ToString());
      }
      // dst was picked so that it did not exist, so the move needs no delete first.
      File.Move(tmp, dst);
      j.Progress = 1.0;
      var fi = new FileInfo(dst);
      // The result gives the file name, full path, size, and seconds since FFmpeg was launched.
      j.Result = "{\"name\":" + J(Path.GetFileName(dst)) + ",\"path\":" + J(dst) + ",\"bytes\":" + fi.Length +
                 ",\"seconds\":" + N((DateTime.Now - t0).TotalSeconds) + "}";
    }, j);
  }

  // ───────── minimal JSON validator (for service replies and project files) ─────────
  public static bool IsJson(string s) {
    // Null is rejected. The whole string must be exactly one value with only whitespace around it,
    // and any exception counts as invalid.
    if (s == null) return false;
    int p = 0;
    try { SkipWs(s, ref p); if (!Val(s, ref p, 0)) return false; SkipWs(s, ref p); return p == s.Length; }
    catch { return false; }
  }
  /// <summary>
  /// Skips only the four JSON whitespace characters.
  /// </summary>
  static void SkipWs(string s, ref int p) { while (p < s.Length && (s[p] == ' ' || s[p] == '\t' || s[p] == '\r' || s[p] == '\n')) p++; }
  static bool Val(string s, ref int p, int depth) {
    // Nesting deeper than 64 levels is rejected, which limits recursion.
    if (depth > 64 || p >= s.Length) return false;
    char ch = s[p];
    if (ch == '{') {
      p++; SkipWs(s, ref p);
      if (p < s.Length && s[p] == '}') { p++; return true; }
      while (true) {
        // Object keys must be strings.
        SkipWs(s, ref p); if (!Str(s, ref p)) return false;
        SkipWs(s, ref p); if (p >= s.Length || s[p] != ':') return false; p++;
        SkipWs(s, ref p); if (!Val(s, ref p, depth + 1)) return false;
        SkipWs(s, ref p); if (p >= s.Length) return false;
        // After each member comes a comma or the closing brace; "{\"a\":1,}" fails because Str
        // expects a quote after the comma.
        if (s[p] == ',') { p++; continue; } if (s[p] == '}') { p++; return true; } return false;
      }
    }
    if (ch == '[') {
      p++; SkipWs(s, ref p);
      if (p < s.Length && s[p] == ']') { p++; return true; }
      while (true) {
        SkipWs(s, ref p); if (!Val(s, ref p, depth + 1)) return false;
        SkipWs(s, ref p); if (p >= s.Length) return false;
        if (s[p] == ',') { p++; continue; } if (s[p] == ']') { p++; return true; } return false;
      }
    }
    if (ch == '"') return Str(s, ref p);
    // Near the end of the string the ordinal compare uses a shorter slice, so a cut-off "tru" does
    // not match.
    if (String.CompareOrdinal(s, p, "true", 0, 4) == 0) { p += 4; return true; }
    if (String.CompareOrdinal(s, p, "false", 0, 5) == 0) { p += 5; return true; }
    if (String.CompareOrdinal(s, p, "null", 0, 4) == 0) { p += 4; return true; }
    // Collects a run of number characters and lets double.TryParse decide, so forms such as "+1",
    // "01" or ".5" are accepted as well.
    int start = p;
    while (p < s.Length && "+-.eE0123456789".IndexOf(s[p]) >= 0) p++;
    if (p == start) return false;
    double d;
    return double.TryParse(s.Substring(start, p - start), NumberStyles.Float, CultureInfo.InvariantCulture, out d);
  }
  /// <summary>
  /// After a backslash the next character is skipped without checking it; a backslash at the very
  /// end runs past the string and fails. Raw control characters inside a string are rejected.
  /// </summary>
  static bool Str(string s, ref int p) {
    if (p >= s.Length || s[p] != '"') return false;
    p++;
    while (p < s.Length) {
      char ch = s[p];
      if (ch == '"') { p++; return true; }
      if (ch == '\\') { p += 2; continue; }
      if (ch < 0x20) return false;
      p++;
    }
    return false;
  }

  // ───────── project files: validate, atomic write, backup-on-overwrite, .bak fallback ─────────
  public static bool SaveProject(string file, string data) {
    // Invalid JSON is refused and nothing is written.
    if (!IsJson(data)) return false;
    var tmp = file + ".tmp";
    // Written as UTF-8 without a byte order mark.
    File.WriteAllText(tmp, data, new UTF8Encoding(false));
    // The previous file is copied to .bak (a failed copy is ignored), then deleted, then the
    // temporary file is moved in. If the move fails, LoadProject falls back to the .bak.
    if (File.Exists(file)) { try { File.Copy(file, file + ".bak", true); } catch { } File.Delete(file); }
    File.Move(tmp, file);
    return true;
  }
  public static string LoadProject(string file) {
    // Tries the file first, then its .bak; the first one that reads and passes IsJson is returned,
    // and if neither does, the result is an empty string.
    foreach (var f in new[] { file, file + ".bak" }) {
      try { if (File.Exists(f)) { var s = File.ReadAllText(f, Encoding.UTF8); if (IsJson(s)) return s; } } catch { }
    }
    return "";
  }
}
