using System.IO;
using System.Net;
using System.Text;

namespace Ralrimex.Setup
{
    // Plain HTTP for the handful of calls the setup program makes. Strict
    // timeouts everywhere: a setup that hangs on a dead network is worse
    // than one that reports "cloud unreachable".
    internal static class Http
    {
        // (status, body); an HTTP error response still yields its status and
        // body, transport failures throw.
        public static (int Status, string Body) Send(string method, string url, string json, int timeoutMs)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            // Timeout covers getting the request stream and the response. ReadWriteTimeout covers
            // each read and write on those streams, so both are needed for the limit to hold
            // throughout.
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.UserAgent = "RalrimexSetup";
            if (json != null)
            {
                var bytes = Encoding.UTF8.GetBytes(json);
                req.ContentType = "application/json";
                req.ContentLength = bytes.Length;
                // The body is fully written before GetResponse. ContentLength is set beforehand to
                // match it.
                using (var s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
            }
            try
            {
                using var resp = (HttpWebResponse)req.GetResponse();
                using var sr = new StreamReader(resp.GetResponseStream());
                return ((int)resp.StatusCode, sr.ReadToEnd());
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse r)
            {
                // The error response is disposed here as well, so its connection is released.
                using (r)
                using (var sr = new StreamReader(r.GetResponseStream())) return ((int)r.StatusCode, sr.ReadToEnd());
            }
        }

        // Streams a URL to a file, capped at maxBytes so a wrong Content-Length
        // can never fill the disk.
        public static void Download(string url, string path, long maxBytes)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            // These limits apply to each operation, not to the whole download.
            req.Timeout = 30000; req.ReadWriteTimeout = 30000; req.UserAgent = "RalrimexSetup";
            using (var resp = req.GetResponse())
            using (var src = resp.GetResponseStream())
            using (var dst = File.Create(path))
            {
                var buf = new byte[81920];
                long total = 0;
                // The size is checked before each write, so the file never grows past maxBytes.
                // For example, with maxBytes 1000, the chunk that brings the total to 1001 throws
                // instead of being written.
                for (int n; (n = src.Read(buf, 0, buf.Length)) > 0;)
                {
                    total += n;
                    if (total > maxBytes) throw new IOException("download larger than announced");
                    dst.Write(buf, 0, n);
                }
            }
        }
    }
}
