/*
 * Downloads files in the background and tracks each download as a job looked up by an integer id,
 * and also reads a catalog JSON and keeps a local index up to date. Start registers a Job and
 * hands it to Run on a thread-pool task. Run fills <dest>.part, resuming with HTTP Range, checks
 * its size and SHA-256, then moves it onto the destination. Along the way Run updates the job's
 * got, total, state and msg fields, which Poll formats and Cancel interrupts. The catalog helpers
 * parse JSON into dictionaries and arrays: Annotate marks files already on disk, Lookup reports
 * one item's resolution, and Merge folds an entry into index.json and index.js. Jobs are only ever
 * added to the table.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace VELVETO
{
    // Background file downloader (resumable, size/checksum verified, polled by id)
    // plus helpers for the catalog JSON and the local index.
    public static class Downloader
    {
        /// <summary>
        /// State shared between the worker task and callers of Poll and Cancel; state moves from
        /// "running" to one of "done", "paused", "error" or "cancelled".
        /// </summary>
        private sealed class Job
        {
            /// <summary>
            /// got counts bytes in the part file, including resumed ones; total is the expected
            /// size, or 0 until known. Both are read with Interlocked.Read so 64-bit values are
            /// never torn.
            /// </summary>
            public long got, total;
            public volatile bool cancel;
            public volatile HttpWebRequest req;
            public volatile IDisposable res;   // response, disposed on cancel to break a blocked read
            public volatile string state = "running";
            /// <summary>
            /// Short result code such as "disk_full", "hash_mismatch", "size_mismatch", "net:..."
            /// or "&lt;status&gt;:&lt;code&gt;"; empty while nothing has failed.
            /// </summary>
            public string msg = "";
        }

        private static readonly ConcurrentDictionary<int, Job> jobs = new ConcurrentDictionary<int, Job>();
        /// <summary>
        /// Incremented atomically, so the first id is 1 and ids are unique for the process
        /// lifetime.
        /// </summary>
        private static int next = 0;

        public static int Start(string url, string token, string destFinal,
                                long expectedBytes, string sha256Hex)
        {
            int id = Interlocked.Increment(ref next);
            var j = new Job();
            // Registered before the task starts, so polling the returned id never yields
            // no_such_job.
            jobs[id] = j;
            // Lower-cased to match Sha's lowercase hex; a null or blank checksum becomes "" and
            // disables hash checking.
            string sha = (sha256Hex ?? "").Trim().ToLowerInvariant();
            Task.Run(() =>
            {
                // Anything Run throws without handling, such as a failing directory creation or
                // file delete, ends the job as "error" with a "net:" message.
                try { Run(j, url, token, destFinal, expectedBytes, sha); }
                catch (Exception e) { j.msg = "net:" + e.Message; j.state = "error"; }
            });
            return id;
        }

        public static string Poll(int id)
        {
            Job j;
            if (!jobs.TryGetValue(id, out j))
                return "error|0|0|no_such_job";
            // Formatted as "state|got|total|msg", e.g. "running|1048576|52428800|" while a 50 MiB
            // file is a quarter done.
            return j.state + "|" + Interlocked.Read(ref j.got) + "|" +
                   Interlocked.Read(ref j.total) + "|" + j.msg;
        }

        public static void Cancel(int id)
        {
            Job j;
            if (jobs.TryGetValue(id, out j))
            {
                // Run checks the flag only between steps; aborting the request and disposing the
                // response wake a worker blocked in GetResponse or Read.
                j.cancel = true;
                // Failures are ignored because the request or response may already be finished or
                // disposed.
                try { var r = j.req; if (r != null) r.Abort(); } catch { }
                try { var s = j.res; if (s != null) s.Dispose(); } catch { }
            }
        }

        private static string Sha(string path)
        {
            using (var fs = File.OpenRead(path))
            using (var sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(fs);
                var sb = new StringBuilder();
                // "x2" gives two lowercase hex digits per byte, so the 32-byte hash becomes 64
                // characters.
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        // A complete file: exact byte count when known, and checksum when given.
        private static bool Good(string path, long bytes, string sha)
        {
            try
            {
                if (!File.Exists(path)) return false;
                long len = new FileInfo(path).Length;
                // With no known size (bytes <= 0), any non-empty file passes the length test.
                if (bytes > 0) { if (len != bytes) return false; }
                else if (len <= 0) return false;
                return sha == "" || Sha(path) == sha;
            }
            catch { return false; }
        }

        // "<status>:<code>" - the "code" of a JSON error body, else the status description.
        private static string Fail(HttpWebResponse r)
        {
            string code = "";
            string body = "";
            try
            {
                using (var sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
                {
                    body = sr.ReadToEnd();
                    // Only the first 2000 characters are kept for the code search below.
                    if (body.Length > 2000) body = body.Substring(0, 2000);
                }
            }
            catch { }
            // Takes the first "code":"..." string value; a 403 with body {"code":"expired"} yields
            // "403:expired", and with no match the status description is used instead.
            var m = System.Text.RegularExpressions.Regex.Match(body, "\"code\"\\s*:\\s*\"([^\"]+)\"");
            if (m.Success) code = m.Groups[1].Value;
            return (int)r.StatusCode + ":" + (code != "" ? code : r.StatusDescription);
        }

        // "Disk full" narrowly = ERROR_DISK_FULL (112) / ERROR_HANDLE_DISK_FULL (39),
        // taken from the low word of the IOException's HResult.
        private static bool IsDiskFull(Exception e)
        {
            // Walks the InnerException chain because the IOException may be wrapped by another
            // exception.
            for (Exception x = e; x != null; x = x.InnerException)
            {
                var io = x as IOException;
                if (io != null)
                {
                    // Win32 errors surface as HResults of the form 0x8007xxxx, so masking with
                    // 0xFFFF recovers the Win32 code.
                    int w32 = io.HResult & 0xFFFF;
                    if (w32 == 112 || w32 == 39) return true;
                }
            }
            return false;
        }

        // True when a local volume reports less than 'need' free.
        // False for UNC/network paths and on any error.
        private static bool NoRoom(string dest, long need)
        {
            try
            {
                string root = Path.GetPathRoot(Path.GetFullPath(dest));
                // A root starting with two backslashes is a UNC share, whose free space is not
                // queried here.
                if (string.IsNullOrEmpty(root) || root.StartsWith(@"\\")) return false;
                return new DriveInfo(root).AvailableFreeSpace < need;
            }
            catch { return false; }
        }

        private static void Run(Job j, string url, string token, string dest,
                                long expected, string sha)
        {
            // This setting is process-wide and applies to every later request that goes through
            // ServicePointManager.
            ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11;

            string dir = Path.GetDirectoryName(dest);
            if (dir != "" && !Directory.Exists(dir)) Directory.CreateDirectory(dir);

            // Already present and verified -> done, no network needed.
            if (Good(dest, expected, sha))
            {
                // got equals total, so pollers see 100%.
                j.total = j.got = new FileInfo(dest).Length;
                j.state = "done"; return;
            }

            // Work on <dest>.part and resume it; one retry if the server rejects the range.
            string part = dest + ".part";
            // Unknown size stays 0 until a response's Content-Length supplies it.
            j.total = expected > 0 ? expected : 0;
            // A second pass happens only through the continue after a 416 on the first pass; every
            // other path returns.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                long existing = File.Exists(part) ? new FileInfo(part).Length : 0;
                // A part file larger than the expected size cannot be resumed, so it is discarded.
                if (expected > 0 && existing > expected)
                {
                    File.Delete(part);
                    existing = 0;
                }
                j.got = existing;

                // A part that already has exactly the expected size skips the network and goes
                // straight to the hash check. Otherwise, free space must cover the missing bytes
                // plus 16 MiB, e.g. expected 100 MiB with 40 MiB present needs 76 MiB.
                if (expected <= 0 || existing != expected)
                {
                    // Refuse only when we already know we cannot fit.
                    if (expected > 0 && NoRoom(dest, (expected - existing) + (16L << 20)))
                    { j.msg = "disk_full"; j.state = "error"; return; }

                    var req = (HttpWebRequest)WebRequest.Create(url);
                    req.Method = "GET";
                    req.Timeout = 30000;
                    req.ReadWriteTimeout = 30000;   // a throttle must NOT hang forever
                    req.UserAgent = "VELVETO-Tools-3dsMax";
                    req.AllowAutoRedirect = true;
                    if (!string.IsNullOrEmpty(token))
                        req.Headers["Authorization"] = "Bearer " + token;
                    // Sends "Range: bytes=<existing>-", asking only for the missing tail.
                    if (existing > 0)
                        req.AddRange(existing);
                    j.req = req;
                    // The request is published before this check, so a racing Cancel either aborts
                    // it or is seen here.
                    if (j.cancel) { j.state = "cancelled"; return; }

                    HttpWebResponse res;
                    try
                    {
                        res = (HttpWebResponse)req.GetResponse();
                    }
                    catch (WebException e)
                    {
                        if (e.Response == null)
                        {
                            // No HTTP response at all (connection / abort / timeout).
                            if (j.cancel) { j.state = "cancelled"; return; }
                            j.msg = "net:" + e.Status;
                            // With bytes already saved the job is "paused" so a later Start can
                            // resume; with none it is an "error".
                            j.state = (existing > 0) ? "paused" : "error";
                            return;
                        }
                        var r = (HttpWebResponse)e.Response;
                        try
                        {
                            // Saved offset rejected -> drop the part file and restart once.
                            if (r.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable
                                && existing > 0 && attempt == 0)
                            {
                                // The finally still disposes r, and the next pass sees no part
                                // file and starts from byte 0.
                                File.Delete(part);
                                continue;
                            }
                            j.msg = Fail(r);
                            j.state = "error";
                            return;
                        }
                        finally { r.Dispose(); }
                    }

                    j.res = res;
                    int code = (int)res.StatusCode;
                    // Appending needs 206 Partial Content; a 200 carries the whole file, so the
                    // part is recreated from scratch.
                    bool append = (code == 206 && existing > 0);
                    if (!append) { existing = 0; j.got = 0; }   // 200 ignored our Range
                    // When the size was unknown, total is derived, e.g. 30 MiB resumed plus a 70
                    // MiB Content-Length gives 100 MiB.
                    if (expected <= 0 && res.ContentLength > 0)
                        j.total = existing + res.ContentLength;

                    try
                    {
                        using (var rs = res.GetResponseStream())
                        using (var fs = new FileStream(part,
                            append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read))
                        {
                            // Data is copied in 64 KiB chunks, each written before the counter
                            // moves.
                            var buf = new byte[65536];
                            int n;
                            while ((n = rs.Read(buf, 0, buf.Length)) > 0)
                            {
                                fs.Write(buf, 0, n);
                                // Atomic add pairs with Poll's Interlocked.Read.
                                Interlocked.Add(ref j.got, n);
                                if (j.cancel)
                                {
                                    // Flushing keeps the received bytes in the part file for a
                                    // later resume.
                                    fs.Flush();
                                    j.state = "cancelled"; return;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A full disk is reported as "disk_full" instead of a resumable pause.
                        if (IsDiskFull(e))
                        { j.msg = "disk_full"; j.state = "error"; return; }
                        j.msg = "net:" + e.Message;
                        // A read broken by Cancel disposing the response arrives here as an
                        // exception, so the cancel flag decides between "cancelled" and "paused".
                        j.state = j.cancel ? "cancelled" : "paused";
                        return;
                    }
                    finally { res.Dispose(); }

                    // Keep a short part file; the next job resumes via Range.
                    long have = new FileInfo(part).Length;
                    // Only checked when the size is known: expected 100 with 90 on disk pauses for
                    // a resume, while 110 deletes the part and errors.
                    if (expected > 0 && have != expected)
                    {
                        j.msg = "size_mismatch";
                        if (have < expected) { j.state = "paused"; return; }
                        File.Delete(part);   // longer than announced cannot be Range-fixed
                        j.state = "error"; return;
                    }
                }

                // The hash covers the whole part file; on mismatch the part is deleted so the next
                // attempt starts from byte 0.
                if (sha != "" && Sha(part) != sha)
                {
                    try { File.Delete(part); } catch { }
                    j.msg = "hash_mismatch"; j.state = "error"; return;
                }

                try
                {
                    // File.Move does not overwrite, so an existing destination is deleted first.
                    if (File.Exists(dest)) File.Delete(dest);
                    File.Move(part, dest);
                }
                catch (Exception e)
                { j.msg = "io:" + e.Message; j.state = "error"; return; }

                j.total = j.got = new FileInfo(dest).Length;
                j.state = "done";
                return;
            }
            j.msg = "range_failed"; j.state = "error";
        }

        // ------------------------------------------------------------------
        // Catalog JSON and the local index ({root}\index.json / index.js).

        // A fresh serializer per call, with no length cap and JSON nested at most 64 deep.
        private static JavaScriptSerializer Js() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 64 }; }

        // Parses into Dictionary<string,object> / object[] / string / int / long / decimal / double / bool / null.
        public static object ParseJson(string json) { return Js().DeserializeObject(json); }

        // Extension the remote file uses for a resolution ("hdr" / "exr").
        private static string Ext(string format)
        {
            format = (format ?? "").ToLowerInvariant();
            // Any format other than "exr", including null or "", maps to "hdr".
            return format == "exr" ? "exr" : "hdr";
        }

        // {root}\files\{res}\{id}_{res}.{ext}
        public static string LocalPath(string root, string id, string res, string format)
        {
            // Root C:\hdri, id "sky", res "4k", format "EXR" gives C:\hdri\files\4k\sky_4k.exr.
            string p = Path.Combine(Path.Combine(Path.Combine(root, "files"), res),
                                    id + "_" + res + "." + Ext(format));
            // Catalog values such as ".." or a rooted path in id or res would otherwise place the
            // file outside root.
            if (!Inside(root, p))
                throw new ArgumentException("file path leaves the root folder");
            return p;
        }

        // True when 'path' resolves to a location below 'root' (empty root = current folder).
        private static bool Inside(string root, string path)
        {
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(root) ? "." : root);
            string sep = Path.DirectorySeparatorChar.ToString();
            // The trailing separator stops C:\hdri from matching C:\hdri2\...
            if (!baseDir.EndsWith(sep)) baseDir += sep;
            string full = Path.GetFullPath(path);
            return full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        private static Dictionary<string, object> D(object o) { return o as Dictionary<string, object>; }
        /// <summary>
        /// Values that cannot be converted, such as text, become 0.
        /// </summary>
        private static long L(object o) { try { return Convert.ToInt64(o); } catch { return 0; } }
        private static string S(object o) { return o == null ? "" : Convert.ToString(o); }
        /// <summary>
        /// Turns an object[] or any non-string enumerable into a list; anything else, including
        /// null and strings, gives an empty list.
        /// </summary>
        private static List<object> Arr(object o)
        {
            var list = new List<object>();
            var oa = o as object[];
            if (oa != null) list.AddRange(oa);
            else
            {
                var en = o as System.Collections.IEnumerable;
                if (en != null && !(o is string))
                    foreach (var x in en) list.Add(x);
            }
            return list;
        }

        // Annotate the live catalog JSON with which files are already on disk.
        // For every item/resolution whose file exists at LocalPath with the exact
        // byte count, set files[res].local = "ready".
        public static string Annotate(string root, string catalogJson)
        {
            // Invalid JSON is not caught here and throws to the caller; a catalog without "items"
            // comes back unchanged.
            var cat = D(Js().DeserializeObject(catalogJson));
            if (cat == null || !cat.ContainsKey("items")) return catalogJson;
            foreach (object o in Arr(cat["items"]))
            {
                var item = D(o);
                if (item == null || !item.ContainsKey("files")) continue;
                var files = D(item["files"]);
                if (files == null) continue;
                foreach (string res in new List<string>(files.Keys))
                {
                    var ent = D(files[res]);
                    if (ent == null) continue;
                    try
                    {
                        // An item without "id" throws KeyNotFoundException, which the catch below
                        // turns into skipping that entry.
                        string id = S(item["id"]);
                        string fmt = S(ent.ContainsKey("format") ? ent["format"] : "hdr");
                        string p = LocalPath(root, id, res, fmt);
                        if (File.Exists(p))
                        {
                            // A missing "bytes" gives 0, so only an empty file would then count as
                            // ready.
                            long want = L(ent.ContainsKey("bytes") ? ent["bytes"] : 0);
                            if (new FileInfo(p).Length == want)
                                ent["local"] = "ready";
                        }
                    }
                    catch { }
                }
            }
            // The result is re-serialized, so its formatting can differ from the input even when
            // nothing was marked.
            return Js().Serialize(cat);
        }

        // Resolve an item/resolution of the catalog to the facts needed for it.
        // Returns "<format>|<bytes>|<sha256>|<name>" (name is the asset's catalog
        // name, falling back to the id) or "ERR|no_catalog" / "ERR|no_such_item" /
        // "ERR|no_such_resolution" / "ERR|<message>".
        public static string Lookup(string catalogJson, string id, string res)
        {
            try
            {
                var cat = D(Js().DeserializeObject(catalogJson));
                if (cat == null || !cat.ContainsKey("items")) return "ERR|no_catalog";
                foreach (object o in Arr(cat["items"]))
                {
                    var item = D(o);
                    // Items lacking "id" throw and end in "ERR|<message>"; only the first item
                    // with a matching id is considered.
                    if (item == null || S(item["id"]) != id) continue;
                    var files = item.ContainsKey("files") ? D(item["files"]) : null;
                    if (files == null || !files.ContainsKey(res))
                        return "ERR|no_such_resolution";
                    var ent = D(files[res]);
                    string fmt = S(ent.ContainsKey("format") ? ent["format"] : "hdr");
                    string name = S(item.ContainsKey("name") ? item["name"] : id);
                    // E.g. "exr|52428800|<sha256>|Sunset"; a missing "bytes" key throws and comes
                    // back as "ERR|<message>".
                    return fmt + "|" + L(ent["bytes"]) + "|" +
                           S(ent.ContainsKey("sha256") ? ent["sha256"] : "") + "|" + name;
                }
                return "ERR|no_such_item";
            }
            catch (Exception ex) { return "ERR|" + ex.Message; }
        }

        private static void WriteAtomic(string path, string text)
        {
            string tmp = path + ".tmp";
            // Written as UTF-8 without a byte-order mark, then swapped in for the old file.
            File.WriteAllText(tmp, text, new UTF8Encoding(false));
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        // Union-merge a downloaded asset into the local index: merge into
        // {root}\index.json, write index.json + index.js (window.VELVETO_HDRI_CAT=...;).
        // Never removes entries.
        // Returns "OK" or "ERR|<message>".
        public static string Merge(string root, string catalogJson, string id, string res)
        {
            try
            {
                // Any missing key or non-object value along the way throws and is returned as
                // "ERR|<message>".
                var cat = D(Js().DeserializeObject(catalogJson));
                Dictionary<string, object> item = null;
                foreach (object o in Arr(cat["items"]))
                {
                    var d = D(o);
                    if (d != null && S(d["id"]) == id) { item = d; break; }
                }
                if (item == null) return "ERR|no_such_item";

                var files = D(item["files"]);
                var ent = D(files[res]);
                // Normalized through Ext so the recorded file name matches what LocalPath builds.
                string fmt = Ext(S(ent.ContainsKey("format") ? ent["format"] : "hdr"));
                // Called only for its root check; an escaping path throws here, before the index
                // is read or written.
                LocalPath(root, id, res, fmt);

                string indexPath = Path.Combine(root, "index.json");
                Dictionary<string, object> index = null;
                if (File.Exists(indexPath))
                    index = D(Js().DeserializeObject(File.ReadAllText(indexPath, Encoding.UTF8)));
                if (index == null) index = new Dictionary<string, object>();
                // schema is set to 1 only when absent, so an existing value is kept.
                if (!index.ContainsKey("schema")) index["schema"] = 1;

                var items = index.ContainsKey("items") ? Arr(index["items"]) : new List<object>();
                Dictionary<string, object> dest = null;
                foreach (object o in items)
                {
                    var d = D(o);
                    if (d != null && S(d["id"]) == id) { dest = d; break; }
                }
                // A new entry is seeded from the catalog item, with no tags and a preview path
                // under previews/.
                if (dest == null)
                {
                    dest = new Dictionary<string, object>();
                    dest["id"] = id;
                    dest["name"] = S(item.ContainsKey("name") ? item["name"] : id);
                    string cat0 = S(item.ContainsKey("category") ? item["category"] : "");
                    dest["category"] = cat0;
                    dest["categories"] = cat0 == "" ? new object[0] : new object[] { cat0 };
                    dest["tags"] = new object[0];
                    dest["authors"] = item.ContainsKey("authors") ? item["authors"] : new object[0];
                    dest["license"] = S(item.ContainsKey("license") ? item["license"] : "");
                    var prev = new Dictionary<string, object>();
                    prev["file"] = "previews/" + id + ".webp";
                    dest["preview"] = prev;
                    dest["versions"] = new Dictionary<string, object>();
                    dest["velveto_remote"] = true;   // marker: entry added from the remote catalog
                    items.Add(dest);
                }

                var versions = dest.ContainsKey("versions") ? D(dest["versions"]) : null;
                if (versions == null)
                {
                    versions = new Dictionary<string, object>();
                    dest["versions"] = versions;
                }
                // The entry for this resolution is replaced whole; other resolutions already in
                // versions are left untouched.
                var v = new Dictionary<string, object>();
                v["state"] = "ready";
                v["format"] = fmt;
                // Uses forward slashes and is relative to root, mirroring the LocalPath layout.
                v["file"] = "files/" + res + "/" + id + "_" + res + "." + fmt;
                v["bytes"] = L(ent["bytes"]);
                v["md5"] = "";
                v["sha256"] = S(ent.ContainsKey("sha256") ? ent["sha256"] : "");
                versions[res] = v;

                // The list is stored back as an array before serializing.
                index["items"] = items.ToArray();
                string json = Js().Serialize(index);
                WriteAtomic(indexPath, json);
                // index.js holds the same JSON wrapped as a script assigning
                // window.VELVETO_HDRI_CAT; it is written after index.json.
                WriteAtomic(Path.Combine(root, "index.js"), "window.VELVETO_HDRI_CAT=" + json + ";");
                return "OK";
            }
            catch (Exception e) { return "ERR|" + e.Message; }
        }
    }
}
