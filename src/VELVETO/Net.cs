/*
 * Sends one HTTP request and flattens the outcome into a single string: the numeric status code, a
 * newline, then the body, or ERR, a newline and a message when no response arrives or anything
 * throws. Request sets the process-wide TLS protocols, builds the request, checks any bearer token
 * with TokenHostOk before attaching it, writes a JSON body for non-GET calls, and reads error
 * responses as well as successful ones.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace VELVETO
{
    // HTTP over TLS 1.1/1.2.
    // Returns "status\nbody"; on a transport failure, "ERR\nmessage".
    public static class Net
    {
        // Bearer tokens only ever go over https to the service host (or a loopback bridge).
        private static bool TokenHostOk(Uri u)
        {
            // A null URI fails the check, so a token is never attached to an unparsed target.
            if (u == null) return false;
            string h = u.Host.ToLowerInvariant();
            // Hosts are compared lowercased, so mixed case still matches; https allows only the
            // two listed service names.
            if (u.Scheme == "https") return h == "vendor3d.example" || h == "www.vendor3d.example";
            // Plain http passes only for loopback names, on any port; every other scheme fails.
            return u.Scheme == "http" && (h == "127.0.0.1" || h == "localhost");
        }

        public static string Request(string method, string url, string body, string token, int timeoutMs)
        {
            try
            {
                // This setting is process-wide, so it also applies to later requests made
                // elsewhere in the same process.
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method            = method;
                req.Timeout           = timeoutMs;
                req.ReadWriteTimeout  = timeoutMs;
                req.UserAgent         = "VELVETO-Tools-3dsMax";
                req.Accept            = "application/json";
                // Refuse a bearer token aimed anywhere else, and never bounce a
                // credentialed request to another host on a 30x.
                if (!string.IsNullOrEmpty(token) && !TokenHostOk(req.RequestUri))
                    return "ERR\ntoken refused: not an allowed host";
                // With redirects off, a 30x is not followed, and its own status is what the caller
                // sees.
                req.AllowAutoRedirect = false;
                if (!string.IsNullOrEmpty(token))
                    req.Headers["Authorization"] = "Bearer " + token;

                // ContentLength comes from the UTF-8 byte count, not the character count.
                if (method != "GET" && body != null)
                {
                    byte[] payload = Encoding.UTF8.GetBytes(body);
                    req.ContentType   = "application/json";
                    req.ContentLength = payload.Length;
                    using (Stream s = req.GetRequestStream())
                        s.Write(payload, 0, payload.Length);
                }

                HttpWebResponse resp;
                try   { resp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException we)
                {
                    // With no response object, this is a transport failure such as a timeout; the
                    // WebExceptionStatus name prefixes the message.
                    if (we.Response == null) return "ERR\n" + we.Status + ": " + we.Message;
                    resp = (HttpWebResponse)we.Response;   // 4xx/5xx still carry a body
                }

                using (resp)
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return ((int)resp.StatusCode).ToString() + "\n" + sr.ReadToEnd();
            }
            catch (Exception ex)
            {
                return "ERR\n" + ex.Message;
            }
        }
    }
}
