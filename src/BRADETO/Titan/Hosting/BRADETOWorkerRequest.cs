/*
 * Turns one raw HTTP request read from an IConnectionContext into the worker-request calls ASP.NET
 * makes, and sends the answer back on the same connection. Process must run first: ReadRequest
 * fills the request fields, and the path checks then either answer directly through Respond or
 * split the path into file path and path info and pass the request to HttpRuntime. HttpRuntime
 * reads through the getters and answers through SendStatus, the header methods and the body
 * methods. Those fill the status, header text and body buffer. FlushResponse writes the headers
 * once and drains the body, and EndOfRequest closes the connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using BRADETO.Titan.Interop;

namespace BRADETO.Titan.Hosting
{
    /// <summary>
    /// Hands one request on one connection of the native server to ASP.NET, and its answer back.
    /// </summary>
    public class BRADETOWorkerRequest : Cassini.Request
    {
        #region Private & Protected Fields

        /// <summary>
        /// Limit on the head: each read asks for at most this many bytes, and a head still
        /// unfinished once more than this has arrived is rejected with 400.
        /// </summary>
        private const int MaxHeadLength = 32768;
        /// <summary>
        /// Set from the constructor's context; every read and write goes through it, and
        /// EndOfRequest closes it.
        /// </summary>
        private IConnectionContext _connection;
        private ASPNetHost _host;

        // request
        private string _verb;
        /// <summary>
        /// The request-line target exactly as sent, query string included; _path is its URL-decoded
        /// part before the first '?'.
        /// </summary>
        private string _rawUrl;
        private string _protocol;
        private string _path;
        /// <summary>
        /// Filled by Process: _filePath is _path up to the first segment that names an existing
        /// file, and _pathInfo is the rest, e.g. /app/page.aspx and /more.
        /// </summary>
        private string _filePath;
        private string _pathInfo;
        private string _queryString;
        /// <summary>
        /// Indexed by known-header index; a repeated known header keeps its last value, and headers
        /// that were not sent stay null.
        /// </summary>
        private string[] _knownRequestHeaders = new string[RequestHeaderMaximum];
        /// <summary>
        /// Name and value pairs in arrival order; repeated names are all kept.
        /// </summary>
        private List<string[]> _unknownRequestHeaders = new List<string[]>();

        // response
        private int _statusCode = 200;
        /// <summary>
        /// Header lines in wire form, "name: value" plus CRLF; only what is here at the first flush
        /// gets written.
        /// </summary>
        private StringBuilder _responseHeaders = new StringBuilder();
        /// <summary>
        /// Body bytes added since the last flush; FlushResponse empties it after each write.
        /// </summary>
        private MemoryStream _responseBody = new MemoryStream();
        /// <summary>
        /// Set by the first flush so the status and headers go out once.
        /// </summary>
        private bool _headersSent;

        #endregion

        #region Public Methods and Properties

        public BRADETOWorkerRequest(object context, ASPNetHost host)
        {
            // The cast throws InvalidCastException for any context that is not an
            // IConnectionContext.
            _connection = (IConnectionContext)context;
            _host = host;
        }

        /// <summary>
        /// Reads and parses the request, answers what the host itself answers (bad requests, paths
        /// outside the app, client script files, the redirect of the bare app path), and hands the
        /// rest to the HttpRuntime.
        /// </summary>
        public void Process()
        {
            // A head over the limit, a connection that closes or stays silent, or a request line
            // such as "GET" alone ends here with 400.
            if (!ReadRequest())
            {
                Respond(400, null, null);
                return;
            }

            bool isClientScriptPath;
            if (!_host.IsVirtualPathInApp(_path, out isClientScriptPath))
            {
                Respond(404, null, null);
                return;
            }

            if (isClientScriptPath)
            {
                // The path after the normalized client-script prefix is appended to the physical
                // client-script folder; an existing file is sent whole, otherwise a 404 goes out
                // with no body.
                string file = _host.PhysicalClientScriptPath + _path.Substring(_host.NormalizedClientScriptPath.Length);
                bool found = File.Exists(file);
                Respond(found ? 200 : 404, null, found ? file : null);
                return;
            }

            bool isFolder = _path.EndsWith("/", StringComparison.Ordinal);
            // The bare app path, e.g. /app for the app /app/, is answered with 302 and a Location
            // of /app/.
            if (_host.IsVirtualPathAppPath(_path) && !isFolder)
            {
                Respond(302, _path + "/", null);
                return;
            }

            // Where the part of the path under the app's physical folder starts.
            int start = _host.NormalizedVirtualPath.Length;
            if (isFolder)
            {
                // For a folder such as /app/, the first name in defaultFileNames whose file exists
                // in the matching physical folder is appended; if none exists, the path stays a
                // folder.
                string folder = _host.PhysicalPath + _path.Substring(start);
                foreach (string name in defaultFileNames)
                {
                    if (File.Exists(folder + name))
                    {
                        _path += name;
                        break;
                    }
                }
            }

            // The file path ends at the first segment that names a file; the rest is the path info.
            int end = _path.Length;
            // Each slash after start closes a candidate segment. For /app/page.aspx/more with
            // start 5, the first slash is at 14, and Substring(5, 9) is page.aspx, which exists,
            // so end is 14. If IndexOf finds no such slash and returns -1, the whole path is the
            // file path.
            for (int slash = _path.IndexOf('/', start); slash > 0; slash = _path.IndexOf('/', slash + 1))
            {
                if (File.Exists(_host.PhysicalPath + _path.Substring(start, slash - start)))
                {
                    end = slash;
                    break;
                }
            }

            _filePath = _path.Substring(0, end);
            _pathInfo = _path.Substring(end);
            // HttpRuntime then reads the request through the getters below and answers through the
            // Send and Flush members.
            HttpRuntime.ProcessRequest(this);
        }

        public override string GetUriPath() { return _path; }

        public override string GetQueryString() { return _queryString; }

        public override string GetRawUrl() { return _rawUrl; }

        public override string GetHttpVerbName() { return _verb; }

        public override string GetHttpVersion() { return _protocol; }

        public override string GetFilePath() { return _filePath; }

        public override string GetFilePathTranslated() { return MapPath(_filePath); }

        public override string GetPathInfo() { return _pathInfo; }

        public override string GetKnownRequestHeader(int index) { return _knownRequestHeaders[index]; }

        public override string GetUnknownRequestHeader(string name)
        {
            foreach (string[] header in _unknownRequestHeaders)
            {
                // Matching ignores case; of repeated headers the first is returned, and null when
                // none matches.
                if (String.Equals(header[0], name, StringComparison.OrdinalIgnoreCase))
                {
                    return header[1];
                }
            }

            return null;
        }

        public override string[][] GetUnknownRequestHeaders() { return _unknownRequestHeaders.ToArray(); }

        public override byte[] GetPreloadedEntityBody() { return _preloadedContent; }

        /// <summary>
        /// Compares the body bytes read with Content-Length, so it is false when the connection
        /// went quiet before the full body arrived.
        /// </summary>
        public override bool IsEntireEntityBodyIsPreloaded() { return _preloadedContentLength == _contentLength; }

        /// <summary>
        /// Only the code is kept; the connection derives the reason phrase from it when writing
        /// headers.
        /// </summary>
        public override void SendStatus(int statusCode, string statusDescription) { _statusCode = statusCode; }

        public override void SendKnownResponseHeader(int index, string value)
        {
            // Known headers are turned into their names so both kinds share one header buffer.
            SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value);
        }

        public override void SendUnknownResponseHeader(string name, string value)
        {
            _responseHeaders.Append(name + ": " + value + "\r\n");
        }

        public override void SendResponseFromMemory(byte[] data, int length)
        {
            _responseBody.Write(data, 0, length);
        }

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            // Reads the whole file and copies the requested range; offset and length are cast to
            // int.
            _responseBody.Write(File.ReadAllBytes(filename), (int)offset, (int)length);
        }

        /// <summary>
        /// Writes the status and headers once, then the body collected since the last flush.
        /// </summary>
        public override void FlushResponse(bool finalFlush)
        {
            // The first flush, final or not, sends the status and headers; header calls after it
            // only grow the unsent buffer.
            if (!_headersSent)
            {
                _connection.WriteHeaders(_statusCode, _responseHeaders.ToString());
                _headersSent = true;
            }

            if (_responseBody.Length > 0)
            {
                _connection.WriteBody(_responseBody.ToArray(), 0, (int)_responseBody.Length);
                // Emptied so the next flush sends only bytes added since.
                _responseBody.SetLength(0);
            }
        }

        public override void EndOfRequest()
        {
            _connection.Close();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Reads the head up to the blank line and the body after it; false for a head that never
        /// ends or a request line that is not three words.
        /// </summary>
        private bool ReadRequest()
        {
            // The buffer grows by copying, and after each read the whole buffer is searched again
            // for the blank line that ends the head.
            byte[] received = new byte[0];
            int headLength;
            while ((headLength = Encoding.ASCII.GetString(received).IndexOf("\r\n\r\n", StringComparison.Ordinal)) < 0)
            {
                byte[] more = _connection.ReadRequestBytes(MaxHeadLength);
                // An empty read, meaning nothing arrived within the connection's wait or it
                // closed, fails the request, as does a buffer already over MaxHeadLength without a
                // blank line.
                if (more.Length == 0 || received.Length > MaxHeadLength)
                {
                    return false;
                }

                received = Append(received, more);
            }

            // headLength stops before the blank line, so lines[0] is the request line and the rest
            // are header lines.
            string[] lines = Encoding.ASCII.GetString(received, 0, headLength).Split(new string[] { "\r\n" }, StringSplitOptions.None);
            // Split on single spaces, so a target holding a raw space gives more than three words
            // and fails.
            string[] words = lines[0].Split(' ');
            if (words.Length != 3)
            {
                return false;
            }

            _verb = words[0];
            _rawUrl = words[1];
            _protocol = words[2];
            int query = _rawUrl.IndexOf('?');
            // Only the path is decoded; the query stays raw, e.g. /app/a%20b.aspx?q=%41 gives the
            // path /app/a b.aspx and the query q=%41.
            _path = HttpUtility.UrlDecode(query < 0 ? _rawUrl : _rawUrl.Substring(0, query));
            _queryString = query < 0 ? String.Empty : _rawUrl.Substring(query + 1);

            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                // colon > 0 skips lines with no name before the colon.
                if (colon > 0)
                {
                    string name = lines[i].Substring(0, colon).Trim();
                    string value = lines[i].Substring(colon + 1).Trim();
                    int index = GetKnownRequestHeaderIndex(name);
                    if (index >= 0)
                    {
                        _knownRequestHeaders[index] = value;
                    }
                    else
                    {
                        _unknownRequestHeaders.Add(new string[] { name, value });
                    }
                }
            }

            // With a missing or unparsable Content-Length, _contentLength becomes 0 and no further
            // body is read.
            Int32.TryParse(_knownRequestHeaders[HeaderContentLength], out _contentLength);
            // Bytes already received after the 4-byte blank line are the start of the body.
            _preloadedContent = new byte[received.Length - headLength - 4];
            Array.Copy(received, headLength + 4, _preloadedContent, 0, _preloadedContent.Length);
            while (_preloadedContent.Length < _contentLength)
            {
                // Asks only for the missing count; an empty read stops early and leaves the body
                // short.
                byte[] more = _connection.ReadRequestBytes(_contentLength - _preloadedContent.Length);
                if (more.Length == 0)
                {
                    break;
                }

                _preloadedContent = Append(_preloadedContent, more);
            }

            _preloadedContentLength = _preloadedContent.Length;
            return true;
        }

        private static byte[] Append(byte[] first, byte[] second)
        {
            byte[] result = new byte[first.Length + second.Length];
            first.CopyTo(result, 0);
            second.CopyTo(result, first.Length);
            return result;
        }

        /// <summary>
        /// Answers the request here, through the same response members that ASP.NET uses.
        /// </summary>
        private void Respond(int statusCode, string location, string file)
        {
            SendStatus(statusCode, GetStatusDescription(statusCode));
            if (location != null)
            {
                SendKnownResponseHeader(HeaderLocation, location);
            }

            if (file != null)
            {
                // The whole file becomes the body; the 404 cases pass null and send headers only.
                SendResponseFromFile(file, 0, new FileInfo(file).Length);
            }

            // The final flush writes the headers and any body, then the connection closes without
            // HttpRuntime taking part.
            FlushResponse(true);
            EndOfRequest();
        }

        #endregion
    }
}
