// Stand-in for the plug-in's web service, whose real hosts can't be reached here. Bound to
// 127.0.0.1 on the given port, it serves a folder: GET returns a file (with "Range: bytes=N-"
// giving 206, or 416 past the end), POST and PUT store the body under the path, and with a token
// set every request needs "Authorization: Bearer <token>". Errors carry a JSON {"code":...} body.
// Usage: mono Service.exe PORT FOLDER [TOKEN]
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

public sealed class Service : IDisposable
{
    readonly HttpListener listener = new HttpListener();
    readonly string root, token;

    public Service(int port, string folder, string token)
    {
        root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        this.token = string.IsNullOrEmpty(token) ? null : token;
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        new Thread(Loop) { IsBackground = true }.Start();
    }

    public void Dispose() { listener.Close(); }

    static int Main(string[] a)
    {
        if (a.Length < 2) { Console.Error.WriteLine("usage: Service PORT FOLDER [TOKEN]"); return 2; }
        using (new Service(int.Parse(a[0]), a[1], a.Length > 2 ? a[2] : null))
        {
            Console.WriteLine("serving " + a[1] + " on http://127.0.0.1:" + a[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }
        return 0;
    }

    void Loop()
    {
        while (true)
        {
            HttpListenerContext c;
            try { c = listener.GetContext(); } catch { return; }
            ThreadPool.QueueUserWorkItem(_ => Handle(c));
        }
    }

    static void Reply(HttpListenerResponse r, int status, string json)
    {
        byte[] b = Encoding.UTF8.GetBytes(json);
        r.StatusCode = status;
        r.ContentType = "application/json";
        r.ContentLength64 = b.Length;
        r.OutputStream.Write(b, 0, b.Length);
        r.Close();
    }

    void Handle(HttpListenerContext c)
    {
        HttpListenerRequest q = c.Request;
        HttpListenerResponse r = c.Response;
        try
        {
            if (token != null && q.Headers["Authorization"] != "Bearer " + token)
            { Reply(r, 401, "{\"code\":\"unauthorized\"}"); return; }
            string rel = Uri.UnescapeDataString(q.Url.AbsolutePath).TrimStart('/');
            string path = Path.GetFullPath(Path.Combine(root, rel));
            // no path may leave the folder
            if (!path.StartsWith(root)) { Reply(r, 404, "{\"code\":\"not_found\"}"); return; }
            if (q.HttpMethod == "POST" || q.HttpMethod == "PUT")
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                long n;
                using (var f = File.Create(path)) { q.InputStream.CopyTo(f); n = f.Length; }
                Reply(r, 200, "{\"path\":\"" + rel.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\",\"bytes\":" + n + "}");
                return;
            }
            if (!File.Exists(path)) { Reply(r, 404, "{\"code\":\"not_found\"}"); return; }
            byte[] data = File.ReadAllBytes(path);
            int from = 0;
            Match m = Regex.Match(q.Headers["Range"] ?? "", @"^bytes=(\d+)-$");
            if (m.Success)
            {
                from = (int)Math.Min(long.Parse(m.Groups[1].Value), int.MaxValue);
                if (from >= data.Length)
                {
                    r.AddHeader("Content-Range", "bytes */" + data.Length);
                    Reply(r, 416, "{\"code\":\"range_not_satisfiable\"}");
                    return;
                }
                r.StatusCode = 206;
                r.AddHeader("Content-Range", "bytes " + from + "-" + (data.Length - 1) + "/" + data.Length);
            }
            r.ContentLength64 = data.Length - from;
            r.OutputStream.Write(data, from, data.Length - from);
            r.Close();
        }
        catch (Exception) { try { r.Abort(); } catch { } }
    }
}
