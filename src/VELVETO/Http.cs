using System;
using System.IO;
using System.Text;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;

namespace VELVETO {
    // Background HTTP for the panel. A UI thread can't sit blocked inside a
    // socket read or it freezes itself; instead: Start() returns an id right
    // away, the request runs on the thread pool, and the UI polls until
    // Poll(id) hands back "CODE\nBODY" (or "ERR\n...").
    public static class Http {
        /// <summary>
        /// Finished results wait here until polled; an id that is never polled keeps its entry for
        /// the life of the process.
        /// </summary>
        private static readonly ConcurrentDictionary<int, string> done
            = new ConcurrentDictionary<int, string>();
        private static int next = 0;   // 0 is "not started"

        public static int Start(string method, string url, string body,
                                string token, int timeoutMs) {
            // Interlocked keeps ids unique when Start runs on several threads at once.
            int id = Interlocked.Increment(ref next);   // 1 for the first call
            Task.Run(() => {
                string res;
                try { res = Do(method, url, body, token, timeoutMs); }
                catch (Exception e) { res = "ERR\n" + e.Message; }
                // Written only after Do finishes, so Poll sees either nothing or the complete
                // result, never a partial one.
                done[id] = res;
            });
            return id;
        }

        public static string Poll(int id) {
            string res;
            // TryRemove hands each result out once; a second Poll of the same id returns null,
            // just like a request still running.
            return done.TryRemove(id, out res) ? res : null;
        }

        // The bearer token is only ever sent to an allow-listed host.
        // Plain http is allowed only to localhost.
        private static bool TokenHostOk(Uri u) {
            if (u == null) return false;
            // The host is compared in lower case so a differently cased URL still matches the
            // allow-list.
            string h = u.Host.ToLowerInvariant();
            if (u.Scheme == "https" && (h == "tools.example" || h == "www.tools.example"))
                return true;
            return u.Scheme == "http" && (h == "127.0.0.1" || h == "localhost");
        }

        private static string Do(string method, string url, string body,
                                 string token, int timeoutMs) {
            try {
                // Process-wide setting that affects every other request in the host application as
                // well.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = method;
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                req.UserAgent = "VELVETO-Tools-3dsMax";
                req.Accept = "application/json";
                // Checked before any header or body is written, so a refused host never receives
                // the token.
                if (!String.IsNullOrEmpty(token) && !TokenHostOk(req.RequestUri))
                    return "ERR\ntoken refused: not an allowed host";
                // Never follow redirects on a request carrying the bearer
                // token -- a redirect to another host would re-send it.
                req.AllowAutoRedirect = false;
                if (!String.IsNullOrEmpty(token))
                    req.Headers["Authorization"] = "Bearer " + token;
                // A null body sends no content, and GET never sends one.
                if (method != "GET" && body != null) {
                    byte[] data = Encoding.UTF8.GetBytes(body);
                    req.ContentType = "application/json"; req.ContentLength = data.Length;
                    using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                }
                HttpWebResponse resp;
                try { resp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException we) {
                    if (we.Response == null) return "ERR\n" + we.Status + ": " + we.Message;
                    // A 4xx or 5xx status arrives as a WebException that carries a response, so
                    // its code and body are returned like a success.
                    resp = (HttpWebResponse)we.Response;   // HTTP error status, returned not thrown
                }
                using (resp) using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return ((int)resp.StatusCode) + "\n" + r.ReadToEnd();
            } catch (Exception e) {
                return "ERR\n" + e.Message;
            }
        }
    }
}
