/*
 * Builds an HTTP/1.1 response in memory. Callers set StatusCode, add headers and append body
 * bytes, then fetch the header block and the body as separate byte arrays. The header block is
 * generated on demand, and generating it also adds Server, Date, Content-Length and optionally
 * Connection to the stored headers. Clear empties headers and body for reuse but leaves StatusCode
 * as it is.
 */
using System;
using System.Text;
using System.Web;
using System.IO;
using System.Collections.Specialized;
using System.Reflection;

namespace WinAgentWebSrv
{
    class PMMWebResponce
    {
        #region Private fields 
        private MemoryStream m_outputStream = new MemoryStream();
        /// <summary>
        /// StringDictionary matches keys case-insensitively and stores them lowercased, so
        /// enumerated keys come back in lowercase.
        /// </summary>
        private StringDictionary m_headers = new StringDictionary();

        #endregion //Private fields

        #region Public properties

        public int StatusCode = 200;

        #endregion //Public properties

        #region Public methods

        /// <summary>
        /// A later call for the same key replaces the earlier value.
        /// </summary>
        public void AddHeader(string key, string value)
        {
            if (m_headers.ContainsKey(key))
                m_headers[key] = value;
            else
                m_headers.Add(key, value);
        }

        public void WriteBody(string body)
        {
            if (body == null)
                body = string.Empty;

            // A null string writes zero bytes and adds nothing to the body.
            WriteBody(UTF8Encoding.UTF8.GetBytes(body));
        }

        public void WriteBody(byte[] body)
        {
            if (body != null)
                m_outputStream.Write(body, 0, body.Length);
        }

        public string CreateResponse(bool CloseConnect)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append(string.Format("HTTP/1.1 {0} {1}\r\n", StatusCode, HttpWorkerRequest.GetStatusDescription(StatusCode)));
            // These headers are written into m_headers, so they stay after the call and are
            // overwritten on the next one.
            AddHeader(HttpWorkerRequest.GetKnownResponseHeaderName(HttpWorkerRequest.HeaderServer), "PMM " + System.Reflection.Assembly.GetCallingAssembly().GetName().Version);
            AddHeader(HttpWorkerRequest.GetKnownResponseHeaderName(HttpWorkerRequest.HeaderDate), DateTime.Now.ToUniversalTime().ToString(System.Globalization.DateTimeFormatInfo.InvariantInfo.RFC1123Pattern));
            // A Content-Length set by the caller is kept; otherwise the buffered byte count is
            // used, so a UTF-8 body "héllo" gives 6.
            if (!m_headers.ContainsKey(HttpWorkerRequest.GetKnownResponseHeaderName(HttpWorkerRequest.HeaderContentLength)))
                AddHeader(HttpWorkerRequest.GetKnownResponseHeaderName(HttpWorkerRequest.HeaderContentLength), m_outputStream.Length.ToString());
            if (CloseConnect)
                AddHeader(HttpWorkerRequest.GetKnownResponseHeaderName(HttpWorkerRequest.HeaderConnection), "Close");

            // Known headers are emitted first, in index order; other headers follow after them.
            for (int i = 0; i < HttpWorkerRequest.ResponseHeaderMaximum; i++)
                if (m_headers.ContainsKey(HttpWorkerRequest.GetKnownResponseHeaderName(i)))
                    sb.Append(string.Format("{0}:{1}\r\n", HttpWorkerRequest.GetKnownResponseHeaderName(i), m_headers[HttpWorkerRequest.GetKnownResponseHeaderName(i)]));

            foreach (string key in m_headers.Keys)
                if (HttpWorkerRequest.GetKnownResponseHeaderIndex(key) == -1)
                    sb.Append(string.Format("{0}:{1}\r\n", key, m_headers[key]));

            // The empty line ends the header block.
            sb.Append("\r\n");

            ForeignMigratorCore.Logger.Logger.Debug("CreateResponse header", sb.ToString());

            return sb.ToString();
        }

        public void Clear()
        {
            m_headers.Clear();
            // SetLength(0) discards the buffered body but keeps the same stream.
            m_outputStream.SetLength(0);
        }

        public byte[] GetResponseHeader(bool CloseConnect)
        {
            return ASCIIEncoding.UTF8.GetBytes(CreateResponse(CloseConnect));
        }

        public byte[] GetResponseBody()
        {
            return m_outputStream.ToArray();
        }

        #endregion //Public methods

    }
}
