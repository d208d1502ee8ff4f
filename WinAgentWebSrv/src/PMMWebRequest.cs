/*
 * Serves one HTTP request, read from an accepted socket, through the ASP.NET runtime as its worker
 * request. The constructor and later polls append raw socket bytes to an in-memory stream. Each
 * append parses any complete lines into the request line, a header table and the offset where the
 * body starts. ProcessWebRequest waits for the header block, checks the path against the
 * application's virtual path, hands the request to HttpRuntime and blocks until the runtime ends
 * it. Response status, headers and body collect in a PMMWebResponce and reach the socket in one
 * final flush, after which the socket is shut down and closed.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net.Sockets;
using System.Web;
using System.Web.Hosting;

using Logger = ForeignMigratorCore.Logger.Logger;
using Msc = ForeignMigratorCore.Msc;

namespace WinAgentWebSrv {
    /// <summary>
    /// An instance serves a single connection. The final flush closes its socket, and Close,
    /// Dispose and the finalizer all lead to the same teardown.
    /// </summary>
    public class PMMWebRequest : SimpleWorkerRequest, IDisposable {
        /// <summary>
        /// Nulled by Dispose, which is how FlushResponse and repeated Dispose calls detect a
        /// connection that is already closed.
        /// </summary>
        private Socket m_socket = null;
        /// <summary>
        /// Holds every byte received so far: the request line, the headers and then the body. Bytes
        /// are only ever appended.
        /// </summary>
        private MemoryStream m_inputStream = new MemoryStream();
        /// <summary>
        /// Start of the next line encodeContent has not parsed yet. It stays on an incomplete line
        /// until its '\r' arrives.
        /// </summary>
        private int m_streamPosition = 0;

        /// <summary>
        /// Byte offset where the body starts. It stays 0 until the blank line ending the headers is
        /// parsed, and readStdHeaders waits on that change.
        /// </summary>
        private int m_ContentOffset = 0;
        /// <summary>
        /// Next body byte for ReadEntityBody. It is -1 until GetPreloadedEntityBody or
        /// ReadEntityBody moves it to the body.
        /// </summary>
        private int m_bodyPosition = -1;

        private PMMWebResponce m_responce = new PMMWebResponce();

        private StringDictionary m_headers = new StringDictionary();
        /// <summary>
        /// Lines that were not stored as headers: duplicate header names, lines without a colon and
        /// the blank end-of-headers line.
        /// </summary>
        private StringCollection m_lines = new StringCollection();

        private string m_verb = "GET";
        private string m_httpVersion = "HTTP/1.0";
        private string m_url = String.Empty;
        private string m_path = String.Empty;
        private string m_pathInfo = String.Empty;
        /// <summary>
        /// Stays null when the URL has no '?', and GetQueryStringRawBytes then returns null as
        /// well.
        /// </summary>
        private string m_queryString = null;

        /// <summary>
        /// Set once the header block has been written, so it goes out at most once per connection.
        /// </summary>
        private bool m_headerSent = false;
        // Set when the runtime ends the request (EndOfRequest or CloseConnection).
        private System.Threading.ManualResetEvent m_requestEnded = new System.Threading.ManualResetEvent(false);

        /// <summary>
        /// Passes empty page and query values and a null writer to the base class, because all
        /// request data here comes from the socket. Whatever bytes have already arrived are read
        /// and parsed at once.
        /// </summary>
        public PMMWebRequest(Socket InputSocket)
            : base(String.Empty, String.Empty, null) {
            if (InputSocket == null) {
                throw new ArgumentNullException("InputSocket");
            }

            Logger.Debug("PMMWebRequest was created");

            m_socket = InputSocket;
            readContent();
        }

        ~PMMWebRequest() {
            Dispose();
        }

        /// <summary>
        /// Blocking entry point for the thread that owns the connection. It returns only after the
        /// response has been sent and the socket closed.
        /// </summary>
        public void ProcessWebRequest() {
            Logger.Debug("ProcessWebRequest started");
            readStdHeaders();
            if (isMyVirtualPath(m_path)) {
                Logger.Debug("ProcessWebRequest Path valid.");
                Logger.Debug("Content Length:", getContentLength().ToString());

                HttpRuntime.ProcessRequest(this);
                // The runtime may queue the request or finish it on another thread.
                m_requestEnded.WaitOne();

            } else {
                Logger.Debug("ProcessWebRequest invalid request path.", m_path);
                // An unmatched path is not passed to the runtime. Instead a small HTML page with
                // status 200 and a link to the application's Default.aspx is buffered.
                FormatResponceString(200, "Invalid request path!", "<br><a href=\"" + this.VirtualPath + "/Default.aspx\">Click hire to redirect to default page</a>");
            }
            Logger.Debug("ProcessWebRequest FlushResponse");
            // Both branches end with the final flush, which sends the buffered response and closes
            // the socket, once the runtime has ended the request.
            this.FlushResponse(true);
            Logger.Debug("ProcessWebRequest ednded");
        }

        private void readStdHeaders() {
            // Header parsing is complete only once m_ContentOffset has been set by the blank line.
            // A request whose headers never finish falls through after the polls with the defaults
            // still in place.
            waitForContent(delegate { return m_ContentOffset > 0; });
        }

        /// <summary>
        /// Polls the socket until the condition holds. Tries counts only polls that found no new
        /// bytes, so the limit is 10 silent pauses of 100 ms, about one second of silence. A client
        /// that keeps sending extends the wait.
        /// </summary>
        private void waitForContent(Func<bool> received) {
            int Tries = 0;
            while (!received() && Tries < 10) {
                if (!readContent()) {
                    System.Threading.Thread.Sleep(100);
                    Tries++;
                }
            }
        }

        /// <summary>
        /// Fills an HTML page with the code, the runtime's standard description for it, the message
        /// and the extra markup, and appends it to the response body.
        /// </summary>
        private void FormatResponceString(int StatusCode, string text, string addInfo) {
            string Template = "<html><head><title>Responce</title></head><body><br>Code:{0}<br>Description:{1}<br>Message:{2}{3}</body></html>";
            string Responce = String.Format(Template, StatusCode, HttpWorkerRequest.GetStatusDescription(StatusCode), text, addInfo);
            m_responce.WriteBody(Responce);
        }

        public void Close() {
            Dispose();
        }

        #region IDisposable Members

        /// <summary>
        /// Repeated calls do nothing once m_socket is null, so the finalizer, Close,
        /// CloseConnection and the final flush can all reach here.
        /// </summary>
        public void Dispose() {
            if (m_socket != null) {
                try {
                    logCall("Dispose");
                    m_socket.Shutdown(SocketShutdown.Both);
                } catch (Exception ex) {
                    Logger.IgnoreError(ex);
                } finally {
                    // A connection the client has already reset fails Shutdown, and is closed all
                    // the same.
                    m_socket.Close();
                    m_socket = null;
                    GC.SuppressFinalize(this);
                }
            }
        }

        #endregion

        #region SimpleWorkerRequest Members

        private void logCall(string Method) {
            Logger.Debug("Call method", Method);
        }
        private void logCall(string Method, string data) {
            if (data == null) {
                data = "(null)";
            }
            Logger.Debug("Call method", String.Format("{0}[{1}]", Method, data));
        }

        /// <summary>
        /// Releases the WaitOne in ProcessWebRequest, so the final flush happens only after the
        /// runtime is done.
        /// </summary>
        public override void EndOfRequest() {
            logCall("EndOfRequest");
            m_requestEnded.Set();
        }

        /// <summary>
        /// Closes the socket before waking ProcessWebRequest. The flush that follows then finds
        /// m_socket null and sends nothing.
        /// </summary>
        public override void CloseConnection() {
            logCall("CloseConnection");
            this.Close();
            m_requestEnded.Set();
        }

        public override bool IsClientConnected() {
            logCall("IsClientConnected", m_socket.Connected.ToString());
            return m_socket.Connected;
        }

        public override string GetHttpVerbName() {
            logCall("GetHttpVerbName", m_verb);
            return m_verb;
        }

        public override string GetHttpVersion() {
            logCall("GetHttpVersion", m_httpVersion);
            return m_httpVersion;
        }

        public override string GetLocalAddress() {
            string Value = ((System.Net.IPEndPoint)m_socket.LocalEndPoint).Address.ToString();
            logCall("GetLocalAddress", Value);
            return Value;
        }

        public override int GetLocalPort() {
            logCall("GetLocalPort", ((System.Net.IPEndPoint)m_socket.LocalEndPoint).Port.ToString());
            return ((System.Net.IPEndPoint)m_socket.LocalEndPoint).Port;
        }

        public override string GetRemoteAddress() {
            string Value = ((System.Net.IPEndPoint)m_socket.RemoteEndPoint).Address.ToString();
            logCall("GetRemoteAddress", Value);
            return Value;
        }

        public override int GetRemotePort() {
            logCall("GetRemotePort", ((System.Net.IPEndPoint)m_socket.RemoteEndPoint).Port.ToString());
            return ((System.Net.IPEndPoint)m_socket.RemoteEndPoint).Port;
        }

        /// <summary>
        /// Returns the body bytes already received after the headers. Example: with 300 bytes
        /// buffered and the body starting at 250, it returns 50 bytes and leaves m_bodyPosition at
        /// 300 for ReadEntityBody.
        /// </summary>
        public override byte[] GetPreloadedEntityBody() {
            logCall("GetPreloadedEntityBody");
            int PreloadedLength = (int)m_inputStream.Length - m_ContentOffset;

            if (PreloadedLength < 0) {
                PreloadedLength = 0;
            }

            byte[] Body = new byte[PreloadedLength];
            if (PreloadedLength > 0) {
                m_inputStream.Position = m_ContentOffset;
                m_inputStream.Read(Body, 0, PreloadedLength);
            }
            m_bodyPosition = m_ContentOffset + PreloadedLength;

            logCall("GetPreloadedEntityBody", System.Text.Encoding.UTF8.GetString(Body));
            return Body;
        }

        public override string GetQueryString() {
            logCall("GetQueryString", m_queryString);
            return m_queryString;
        }

        /// <summary>
        /// The raw bytes are the UTF-8 encoding of the query text, which parseUrl leaves in its
        /// escaped form.
        /// </summary>
        public override byte[] GetQueryStringRawBytes() {
            logCall("GetQueryStringRawBytes", m_queryString);
            if (m_queryString == null) {
                return null;
            } else {
                return System.Text.Encoding.UTF8.GetBytes(m_queryString);
            }
        }

        public override string GetAppPath() {
            logCall("GetAppPath", this.VirtualPath);
            return this.VirtualPath;
        }

        public override string GetAppPathTranslated() {
            // Only '/' is turned into the platform separator. Nothing else in the application path
            // is changed.
            string Path = HttpRuntime.AppDomainAppPath.Replace('/', System.IO.Path.DirectorySeparatorChar);

            logCall("GetAppPathTranslated", Path);

            return Path;
        }

        public override string GetUriPath() {
            logCall("GetUriPath", m_path);
            return m_path;
        }

        public override string GetRawUrl() {
            logCall("GetRawUrl", m_url);
            return m_url;
        }

        public override string GetFilePath() {
            logCall("GetFilePath", m_path);
            return m_path;
        }

        public override string GetFilePathTranslated() {
            string Path = MapPath(m_path);
            logCall("GetFilePathTranslated", Path);
            return Path;
        }

        public override string GetPathInfo() {
            logCall("GetPathInfo", m_pathInfo);
            return m_pathInfo;
        }

        public string VirtualPath {
            get {
                return HttpRuntime.AppDomainAppVirtualPath;
            }
        }

        /// <summary>
        /// Turns a virtual path into a file path below the application folder, or rejects it with
        /// HTTP 400. Example: with virtual path "/app", "/app/img/a.png" becomes "/img/a.png", then
        /// "img\a.png" on Windows, then the application folder joined with "img\a.png".
        /// </summary>
        public override string MapPath(string path) {
            logCall("MapPath");

            // An empty path or "/" maps to the application root.
            if (path == null || path.Length == 0 || path.Equals("/")) {
                //Path is root
                path = this.VirtualPath;
            }

            // This prefix test is case-sensitive, unlike isMyVirtualPath, so "/App/x" under "/app"
            // keeps its whole text and is mapped as "App\x".
            if (path.StartsWith(this.VirtualPath)) {
                path = path.Substring(this.VirtualPath.Length);
            }

            string MapedPath = path.Replace('/', System.IO.Path.DirectorySeparatorChar);

            // A leading separator would make the relative part rooted, and Path.Combine would then
            // drop the application folder.
            if (MapedPath.StartsWith(System.IO.Path.DirectorySeparatorChar.ToString())) {
                MapedPath = MapedPath.Substring(1);
            }

            MapedPath = System.IO.Path.Combine(HttpRuntime.AppDomainAppPath, MapedPath);
            MapedPath = MapedPath.Replace('/', System.IO.Path.DirectorySeparatorChar);

            // GetFullPath resolves ".." segments before the check, so "/app/../other" is caught
            // here even though the joined string begins with the application folder.
            if (!isInsideAppPath(System.IO.Path.GetFullPath(MapedPath))) {
                Logger.Debug(String.Format("Path '{0}' is outside of the application folder.", path));
                throw new HttpException(400, "Invalid request path");
            }

            Logger.Debug(String.Format("Translate path '{0}' to '{1}'.", path, MapedPath));

            return MapedPath;
        }

        /// <summary>
        /// The root gets a trailing separator before the prefix test, so a sibling folder such as
        /// "C:\app2" does not pass as inside "C:\app". The second test accepts the root folder
        /// itself.
        /// </summary>
        private static bool isInsideAppPath(string fullPath) {
            string root = System.IO.Path.GetFullPath(HttpRuntime.AppDomainAppPath);
            char sep = System.IO.Path.DirectorySeparatorChar;
            string rootDir = root.EndsWith(sep.ToString()) ? root : root + sep;
            return fullPath.StartsWith(rootDir, StringComparison.OrdinalIgnoreCase)
                || fullPath.Equals(rootDir.TrimEnd(sep), StringComparison.OrdinalIgnoreCase);
        }


        /// <summary>
        /// No server variables are supplied: every name yields an empty string.
        /// </summary>
        public override string GetServerVariable(string name) {
            logCall("GetServerVariable", name);
            return String.Empty;
        }

        /// <summary>
        /// Maps the runtime's header index to its standard name. StringDictionary compares keys
        /// case-insensitively, so "content-type" sent by the client still matches "Content-Type".
        /// </summary>
        public override string GetKnownRequestHeader(int index) {
            string HeaderName = HttpWorkerRequest.GetKnownRequestHeaderName(index);
            logCall("GetKnownRequestHeader", HeaderName);

            if (m_headers.ContainsKey(HeaderName)) {
                logCall("GetKnownRequestHeader ret", m_headers[HeaderName]);
                return m_headers[HeaderName];
            }
            logCall("GetKnownRequestHeader ret", null);
            return null;
        }

        public override string GetUnknownRequestHeader(string name) {
            logCall("GetUnknownRequestHeader", name);
            if (m_headers.ContainsKey(name)) {
                logCall("GetUnknownRequestHeader ret", m_headers[name]);
                return m_headers[name];
            }
            logCall("GetUnknownRequestHeader ret", null);
            return null;
        }

        /// <summary>
        /// Reports every stored header whose name is not a known request header, as name/value
        /// pairs. StringDictionary keeps its keys in lower case, so the names come back
        /// lower-cased.
        /// </summary>
        public override string[][] GetUnknownRequestHeaders() {
            logCall("GetUnknownRequestHeaders");

            System.Collections.ArrayList HeadList = new System.Collections.ArrayList();
            foreach (string TempKeyName in m_headers.Keys) {
                if (HttpWorkerRequest.GetKnownRequestHeaderIndex(TempKeyName) == -1) {
                    HeadList.Add(TempKeyName);
                }
            }
            string[][] ret = new string[HeadList.Count][];
            string logText = String.Empty;
            for (int i = 0; i < HeadList.Count; i++) {
                ret[i] = new string[2] { HeadList[i].ToString(), m_headers[HeadList[i].ToString()] };
                logText += String.Format("{0}:{1};", ret[i][0], ret[i][1]);
            }
            logCall("GetUnknownRequestHeaders ret", logText);
            return ret;
        }
        #region FlushResponse

        /// <summary>
        /// Writes the buffer in pieces no larger than the socket's send buffer size. It falls back
        /// to 4096 when that option is non-positive or cannot be read. Example: 10000 bytes at 4096
        /// go out as 4096, 4096 and 1808.
        /// </summary>
        private void sendBuffer(byte[] buffer) {
            if (buffer != null && buffer.Length > 0) {
                int ChunkSize = 4096;
                try {
                    ChunkSize = (int)m_socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer);
                    if (ChunkSize <= 0) {
                        ChunkSize = 4096;
                    }
                } catch (Exception ex) {
                    Msc.HandleException(ex, false, true);
                }
                int sendPos = 0;

                while (sendPos < buffer.Length) {
                    int sendValue = ChunkSize;
                    if (sendValue > (buffer.Length - sendPos)) {
                        sendValue = buffer.Length - sendPos;
                    }

                    m_socket.Send(buffer, sendPos, sendValue, SocketFlags.None);
                    sendPos += sendValue;
                }
            }
        }

        /// <summary>
        /// Partial flushes are ignored, so the whole response is buffered and sent in one go on the
        /// final flush.
        /// </summary>
        public override void FlushResponse(bool finalFlush) {
            if (!finalFlush) {
                return;
            }

            logCall("FlushResponse");

            // The runtime may already have done the final flush or called CloseConnection. The
            // flush ProcessWebRequest makes afterwards then stops here.
            if (m_socket == null) {
                return;
            }

            if (!m_headerSent) {
                byte[] HeaderBuffer = m_responce.GetResponseHeader(finalFlush);
                sendBuffer(HeaderBuffer);
                m_headerSent = true;
            }

            byte[] TextBuffer = m_responce.GetResponseBody();
            sendBuffer(TextBuffer);

            if (finalFlush) {
                this.Close();
            }
        }

        public override bool HeadersSent() {
            logCall("HeadersSent", m_headerSent.ToString());
            return m_headerSent;
        }

        #endregion

        /// <summary>
        /// Example: with Content-Length 100 and 350 bytes buffered from a body starting at 250, 100
        /// &lt;= 100 gives true. A missing Content-Length counts as 0, which is always true.
        /// </summary>
        public override bool IsEntireEntityBodyIsPreloaded() {
            bool ret = (getContentLength() <= (m_inputStream.Length - m_ContentOffset));

            logCall("IsEntireEntityBodyIsPreloaded", ret.ToString());
            return ret;
        }

        /// <summary>
        /// Copies at most size bytes into the caller's buffer and returns how many were copied. A
        /// return of 0 means no more bytes arrived within the wait.
        /// </summary>
        public override int ReadEntityBody(byte[] buffer, int size) {
            logCall("ReadEntityBody");
            if (size <= 0) {
                return 0;
            }
            // The body is read on from the end of what GetPreloadedEntityBody gave. Bytes not yet
            // received are waited for like the headers: 10 empty polls of 100 ms at most, after
            // which 0 is returned.
            if (m_bodyPosition < m_ContentOffset) {
                m_bodyPosition = m_ContentOffset;
            }
            waitForContent(delegate { return m_inputStream.Length > m_bodyPosition; });
            int count = (int)m_inputStream.Length - m_bodyPosition;

            if (count > 0) {
                if (count > size) {
                    count = size;
                }
                m_inputStream.Position = m_bodyPosition;
                m_inputStream.Read(buffer, 0, count);
                m_bodyPosition += count;
            } else {
                count = 0;
            }
            return count;
        }

        /// <summary>
        /// The length goes into the response header table under the standard Content-Length name.
        /// </summary>
        public override void SendCalculatedContentLength(int contentLength) {
            logCall("SendCalculatedContentLength", contentLength.ToString());
            m_responce.AddHeader(HttpWorkerRequest.GetKnownResponseHeaderName(HttpWorkerRequest.HeaderContentLength), contentLength.ToString());
        }
        public override void SendKnownResponseHeader(int index, string value) {
            logCall("SendKnownResponseHeader", HttpWorkerRequest.GetKnownResponseHeaderName(index));
            m_responce.AddHeader(HttpWorkerRequest.GetKnownResponseHeaderName(index), value);
        }
        public override void SendUnknownResponseHeader(string name, string value) {
            logCall("SendUnknownResponseHeader", name);
            m_responce.AddHeader(name, value);
        }
        /// <summary>
        /// Only the code is stored. The description argument is not kept.
        /// </summary>
        public override void SendStatus(int statusCode, string statusDescription) {
            logCall("SendStatus", statusCode.ToString());
            m_responce.StatusCode = statusCode;
        }

        /// <summary>
        /// Copies the first length bytes into a fresh array before handing them over. The file path
        /// can then refill its 32 KB buffer for the next read without touching what was already
        /// passed on.
        /// </summary>
        public override void SendResponseFromMemory(byte[] data, int length) {
            logCall("SendResponseFromMemory");

            if (length != 0) {
                byte[] Value = new byte[length];
                Buffer.BlockCopy(data, 0, Value, 0, length);
                m_responce.WriteBody(Value);
            }
        }

        public override void SendResponseFromFile(IntPtr handle, long offset, long length) {
            logCall("SendResponseFromFile");

            if (length != 0) {
                // ownsHandle is false, so disposing this stream leaves the caller's handle open. A
                // negative length still gets through to the private overload, which reads to the
                // end of the file.
                using (FileStream FStream = new FileStream(handle, FileAccess.Read, false)) {
                    SendResponseFromFile(FStream, offset, length);
                }
            }
        }

        public override void SendResponseFromFile(string filename, long offset, long length) {
            logCall("SendResponseFromFile", filename);
            // Only a positive length is sent here, so unlike the handle overload a negative length
            // sends nothing. FileShare.Read lets other requests read the same file at once.
            if (length > 0) {
                using (FileStream FStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    SendResponseFromFile(FStream, offset, length);
                }
            }
        }

        /// <summary>
        /// A negative offset starts at 0, and a negative length means the rest of the file from
        /// offset. Example: a 100000-byte file from offset 0 with length -1 goes out as 32768,
        /// 32768, 32768 and 1696 bytes, and an early end of file stops the loop.
        /// </summary>
        private void SendResponseFromFile(FileStream stream, long offset, long length) {
            if (offset < 0) {
                offset = 0;
            }
            if (length < 0) {
                length = stream.Length - offset;
            }
            if (length > 0) {
                stream.Position = offset;
                byte[] buffer = new byte[32768];
                while (length > 0) {
                    int count = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, length));
                    if (count <= 0) {
                        break;
                    }
                    SendResponseFromMemory(buffer, count);
                    length -= count;
                }
            }
        }
        #endregion

        /// <summary>
        /// Drains whatever the socket reports as available, repeating until nothing more is
        /// pending, and appends it under a lock. It returns true only if some bytes were added, and
        /// only then parses new lines.
        /// </summary>
        private bool readContent() {
            int recvBufferSize;
            bool ret = false;
            while (true) {
                recvBufferSize = m_socket.Available;
                if (recvBufferSize <= 0) {
                    break;
                }

                lock (m_inputStream) {
                    byte[] recvBuffer = new byte[recvBufferSize];
                    m_socket.Receive(recvBuffer, 0, recvBufferSize, SocketFlags.None);
                    m_inputStream.Position = m_inputStream.Length;
                    m_inputStream.Write(recvBuffer, 0, recvBufferSize);
                    ret = true;
                }
            }

            if (ret) {
                encodeContent();
            }

            return ret;
        }

        /// <summary>
        /// Cuts lines at '\r', so each line after the first starts with the '\n' of the previous
        /// CRLF, which Trim removes. Example: after "Host: h\r", the blank line reads as "\n\r",
        /// trims to empty, and sets the body offset just past its '\n'.
        /// </summary>
        private void encodeContent() {
            int readedSize;
            bool stop = false;

            // Parsing ends with the headers, so body lines are never taken as headers.
            while (!stop && m_ContentOffset == 0) {
                int start = m_streamPosition;
                m_inputStream.Position = m_streamPosition;
                do {
                    readedSize = m_inputStream.ReadByte();
                } while ((readedSize != (int)'\r') && (readedSize >= 0));

                // Without a '\r' the line is incomplete. m_streamPosition stays at its start, so
                // the next readContent parses it again with more bytes.
                if (readedSize == (int)'\r') {
                    byte[] lineBuf = new byte[m_inputStream.Position - start];
                    m_inputStream.Position = m_streamPosition;
                    m_inputStream.Read(lineBuf, 0, lineBuf.Length);
                    string line = new string(System.Text.Encoding.UTF8.GetChars(lineBuf));
                    line = line.Trim();

                    // Position 0 holds the request line, split on single spaces into verb, URL and
                    // version. Missing parts keep the defaults "GET", empty and "HTTP/1.0".
                    if (m_streamPosition == 0) {
                        string[] HeaderParts = line.Split(' ');
                        if (HeaderParts.Length > 0) {
                            m_verb = HeaderParts[0].Trim();
                        }

                        if (HeaderParts.Length > 1) {
                            m_url = HeaderParts[1].Trim();
                        }

                        if (HeaderParts.Length > 2) {
                            m_httpVersion = HeaderParts[2].Trim();
                        }
                        parseUrl();
                    } else {
                        int PassedIndex = line.IndexOf(':');

                        if (PassedIndex > 0) {
                            string KeyName = line.Substring(0, PassedIndex).Trim();
                            // Only the first value of a repeated header is kept.
                            // StringDictionary.Add would throw on the second, and the key test
                            // ignores case.
                            if (!m_headers.ContainsKey(KeyName)) {
                                m_headers.Add(KeyName, line.Substring(PassedIndex + 1).Trim());
                            } else {
                                m_lines.Add(line.Trim());
                                Logger.Debug(String.Format("Duplicate header key '{0};", KeyName), line);
                            }
                        } else {
                            m_lines.Add(line.Trim());
                        }

                        // m_inputStream.Position is just past the '\r' here, so adding 1 skips the
                        // '\n' and lands on the first body byte.
                        if (line == String.Empty && m_ContentOffset == 0) {
                            m_ContentOffset = (int)m_inputStream.Position + 1; // +1 for \n
                        }
                    }
                    m_streamPosition = (int)m_inputStream.Position;
                } else {
                    stop = true;
                }
            }
        }

        /// <summary>
        /// Splits the URL at the first '?' into path and query, unescapes only the path, then moves
        /// anything after a '/' following the last '.' into path info. Example:
        /// "/app/page.aspx/extra?x=1" gives path "/app/page.aspx", path info "/extra" and query
        /// "x=1".
        /// </summary>
        private void parseUrl() {
            Logger.Debug(String.Format("Parse url: Verb='{0}', URL='{1}', Version='{2}'", m_verb, m_url, m_httpVersion));

            int iqs = m_url.IndexOf('?');
            if (iqs > 0) {
                m_path = m_url.Substring(0, iqs);
                m_queryString = m_url.Substring(iqs + 1);
            } else {
                m_path = m_url;
            }
            m_path = Uri.UnescapeDataString(m_path);
            int iqp = m_path.LastIndexOf('.');

            if (iqp > 0) {
                int iqse = m_path.IndexOf('/', iqp);
                if (iqse > iqp) {
                    m_pathInfo = m_path.Substring(iqse);
                    m_path = m_path.Substring(0, iqse);
                }
            }
        }

        /// <summary>
        /// The request is ours when the lower-cased virtual path occurs at index 0 or 1 of the
        /// lower-cased path. Example: virtual path "/app" and "/App/Default.aspx" give index 0.
        /// </summary>
        private bool isMyVirtualPath(string Path) {
            int pos = Path.ToLower().IndexOf(this.VirtualPath.ToLower());

            return (pos == 0 || pos == 1);
        }

        /// <summary>
        /// Reads Content-Length from the request headers under the standard name. A missing or
        /// non-numeric value is logged and counts as 0.
        /// </summary>
        private int getContentLength() {
            int Length = 0;
            try {
                Length = int.Parse(m_headers[HttpWorkerRequest.GetKnownResponseHeaderName(HttpWorkerRequest.HeaderContentLength)]);
            } catch (Exception ex) {
                Logger.Debug("getContentLength failed", ex.Message);
            }
            return Length;
        }
    }
}
