/*
 * Reads one HTTP-style request from a TCP connection, parses its header block, and hands the
 * request to a web application chosen by the first path segment. ParseIncomingData drives
 * everything: chunks are buffered until a blank line ends the header, then ParseRequestHdr fills
 * in the method, path, query fields and headers and asks the server for an application. After
 * that, ProcessRequest and all later body bytes go to that application. The same object is passed
 * to the application as its request context, so the application reads headers and writes responses
 * back through it. EndRequest closes the socket and sets m_Closed, which stops the read loop.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Diagnostics;
using System.Collections.Specialized;
using System.Web;

using Tallanor.Plugin;

namespace GalviTro
{
    /// <summary>
    /// One instance serves the one TcpClient given to its constructor; its fields are written by
    /// the parsing methods and read back by the application through the context interface.
    /// </summary>
    class GladRequestHandler : IGladRequestContext
    {
        /// <summary>
        /// Header buffer; the constructor replaces this 8 KB array with a 16 KB one, and
        /// AppendReadData grows it further when needed.
        /// </summary>
        public byte[] m_ReadDataBuffer = new byte[READDATABUFFERSIZE];
        public int m_ReadDataSize;
        public int m_ReadDataBufferSize = READDATABUFFERSIZE;
        /// <summary>
        /// Scan position for the header terminator, kept between reads so the search resumes where
        /// it stopped; once the terminator is found it marks the first body byte.
        /// </summary>
        public int m_LastSearchSize;

        public TcpClient m_TcpClient;
        /// <summary>
        /// Holds request headers other than Content-Length; NameValueCollection's default key
        /// comparison ignores case, and repeated names keep every value.
        /// </summary>
        public NameValueCollection m_RequestHdr = new NameValueCollection();


        private const int READDATABUFFERSIZE = 8*1024;
        MiniWebSvr m_MiniWebSvr;

        String m_AppName;

        /// <summary>
        /// Null when no factory matched the first path segment or the application's BeginRequest
        /// returned false; in that case the next step answers 404.
        /// </summary>
        IGladWebApp m_CurrentApp;

        public GladRequestHandler(TcpClient tcpClient, MiniWebSvr Svr)
        {
            m_TcpClient = tcpClient;
            m_MiniWebSvr = Svr;

            // Starts at twice the read chunk size, so a header that fits in two reads needs no
            // reallocation.
            m_ReadDataBufferSize = READDATABUFFERSIZE * 2;
            m_ReadDataBuffer = new byte[m_ReadDataBufferSize];

            m_ReadDataSize = 0;
            m_LastSearchSize = 0;
        }

        /// <summary>
        /// Runs until the socket is closed, a read returns 0, or a handler returns false; any
        /// exception also ends the loop through the catch below.
        /// </summary>
        public void ParseIncomingData()
        {
            byte[] ReadDataTemp = new byte[READDATABUFFERSIZE];
            int ReadDataTempSize;

            try
            {
                NetworkStream networkStream = m_TcpClient.GetStream();
                if (networkStream.CanRead == false)
                    return;

                do
                {
                    ReadDataTempSize = networkStream.Read(ReadDataTemp, 0, ReadDataTemp.Length);

                    //To solve keep alive, do not need to parse till all data is read.
                    if (Uri != null)
                    {
                        // Uri is set only once the header block is parsed, so from then on each
                        // chunk is body data passed straight to the application; a 0-byte read
                        // reaches OnEndRecvingData and ends the loop.
                        if (!HandleIncomeData(ReadDataTemp, ReadDataTempSize))
                            break;

                        continue;
                    }

                    // AppendReadData returns true only on the read that completes the header;
                    // earlier reads just accumulate.
                    if (AppendReadData(ReadDataTemp, ReadDataTempSize) == true)
                    {
                        if (ProcessRequest() == false)
                            break;

                        // Bytes read together with the header but past its terminator are the
                        // start of the body, and they must reach the application before the next
                        // read or they would be lost.
                        if (m_LastSearchSize < m_ReadDataSize)
                        {
                            byte[] UnParsedData = new byte[m_ReadDataSize - m_LastSearchSize];
                            System.Buffer.BlockCopy(m_ReadDataBuffer, m_LastSearchSize, UnParsedData, 0, m_ReadDataSize - m_LastSearchSize);

                            if(HandleIncomeData(UnParsedData, UnParsedData.Length) == false)
                                break;
                        }
                    }

                } while (m_Closed == false && ReadDataTempSize > 0);
            }
            catch (Exception e)
            {
                Trace.WriteLine("ParseIncomingData" + e.Message);
                //Ignore all the exceptions
            }
        }

        /// <summary>
        /// Writes up to size bytes to the trace as two-digit hex, adding the character in
        /// parentheses for bytes 32 through 121 and a line break after every ten bytes; the title
        /// shows the full array length, not size. The lock keeps two dumps from the same handler
        /// from interleaving.
        /// </summary>
        private void DumpBuffer(String title, byte[] Data, int size)
        {
            lock (this)
            {
                int lineBytes = 0;

                Trace.Write(title + "::" + Data.Length + "(b): ");
                for (int i = 0; i < size && i < Data.Length; i++)
                {
                    Trace.Write(String.Format("{0:x2}", Data[i]));
                    if (Data[i] >= 32 && Data[i] < 122)
                        Trace.Write("(" + Convert.ToChar(Data[i]) + ") ");
                    lineBytes++;

                    if (lineBytes % 10 == 0)
                        Trace.WriteLine("");
                }

                Trace.WriteLine("");
            }
        }

        /// <summary>
        /// Returns whether ParseIncomingData should keep reading. Without an application it answers
        /// 404, and that response also closes the connection.
        /// </summary>
        private Boolean HandleIncomeData(byte[] Data, int DataSize)
        {
            // Missing it cause a bug.
            if (m_CurrentApp == null)
            {
                SendResponse(404, 0, null, 0, true);
                return false;
            }

            // A 0-byte read means the peer closed its side, so the application is told that
            // receiving has ended and the loop stops.
            if (DataSize == 0)
            {
                m_CurrentApp.OnEndRecvingData();
                // Do nothing, will be disconnected later
                return false;
            }

            return m_CurrentApp.OnRecvRequestData(Data, DataSize);
        }
        /// <summary>
        /// Called once, right after the header is parsed and before any body bytes are delivered.
        /// </summary>
        private Boolean ProcessRequest()
        {
            if (m_CurrentApp == null)
            {
                SendResponse(404, 0, null, 0, true);
                return false;
            }

            return m_CurrentApp.ProcessRequest();
        }

        /// <summary>
        /// Appends a chunk to the header buffer and looks for CR LF CR LF. When the chunk doesn't
        /// fit, the buffer grows to twice its size plus the chunk length: a 16384-byte buffer with
        /// 16000 bytes used and 8192 arriving becomes 40960.
        /// </summary>
        private Boolean AppendReadData(byte[] Data, int DataSize)
        {
            if (DataSize + m_ReadDataSize > m_ReadDataBufferSize)
            {
                byte[] tempReadDataBuffer = new byte[m_ReadDataBufferSize * 2 + DataSize];

                System.Buffer.BlockCopy(m_ReadDataBuffer, 0, tempReadDataBuffer, 0, m_ReadDataSize);
                m_ReadDataBuffer = tempReadDataBuffer;
                m_ReadDataBufferSize = m_ReadDataBufferSize * 2 + DataSize;
            }

            System.Buffer.BlockCopy(Data, 0, m_ReadDataBuffer, m_ReadDataSize, DataSize);
            m_ReadDataSize += DataSize;

            // The scan stops three bytes short of the end, so a terminator split across two reads
            // is still found on the next call.
            while (m_LastSearchSize + 4 <= m_ReadDataSize)
            {
                if (m_ReadDataBuffer[m_LastSearchSize] == 13 &&
                    m_ReadDataBuffer[m_LastSearchSize + 1] == 10 &&
                    m_ReadDataBuffer[m_LastSearchSize + 2] == 13 &&
                    m_ReadDataBuffer[m_LastSearchSize + 3] == 10)
                {
                    // Should be the end of the truck
                    m_ReadDataBuffer[m_LastSearchSize] = 0;
                    // m_LastSearchSize now points at the body's start: for "GET / HTTP/1.1"
                    // followed by CR LF CR LF, the match is at 14 and this becomes 18.
                    m_LastSearchSize += 4;

                    ParseRequestHdr();
                    return true;
                }

                m_LastSearchSize++;
            }

            return false;
        }

        /// <summary>
        /// Splits the header block into lines; the first line gives the method, path and query, and
        /// later lines that contain a colon become headers.
        /// </summary>
        private void ParseRequestHdr()
        {
            String strHdr = null;
            char[] separator = new char[]{'\r', '\n'};
            String[] Headers = null;

            // A value below 5 means the terminator sat at offset 0 and there is no header text, so
            // no application is chosen and ProcessRequest answers 404.
            if (m_LastSearchSize < 5)
                return;
            // Leaves out the last four bytes, which are the terminator.
            strHdr = Encoding.UTF8.GetString(m_ReadDataBuffer, 0, m_LastSearchSize - 4);

            // Splitting on CR and LF separately leaves an empty string between them; such lines
            // have no colon and are skipped once Method is set.
            Headers = strHdr.Split(separator);
            foreach(String line in Headers)
            {

                Trace.WriteLine("Header line:" + line);

                String name = null;
                String value = null;

                int Index = line.IndexOf(':');

                // Only the first line takes this branch, since the branch sets m_Method.
                if (Method == null) /* The first line of the header */
                {
                    int FirstIndexOfSpace = line.IndexOf(' ');

                    int LastSpaceIndex = line.LastIndexOf(' ');

                    Index = FirstIndexOfSpace;

                    m_Method = line.Substring(0, Index);

                    // The path is everything between the first and last space, so the protocol
                    // version is dropped.
                    m_Uri = line.Substring(Index + 1, LastSpaceIndex - Index - 1);

                    Index = m_Uri.IndexOf('?');
                    if (Index != -1)
                    {
                        // For "GET /store/docs/a%20b.txt?x=1 HTTP/1.1", x=1 is parsed here and the
                        // path becomes "/store/docs/a%20b.txt".
                        m_QueryStrFields = HttpUtility.ParseQueryString(m_Uri.Substring(Index + 1));
                        m_Uri = m_Uri.Substring(0, Index);
                    }

                    // The first path segment names the application, and the rest, URL-decoded,
                    // becomes Uri: the example gives app "store" and Uri "/docs/a b.txt". A path
                    // with no further slash gets Uri "/". The app name itself is not decoded.
                    m_AppName = m_Uri.Substring(1);                    
                    Index = m_AppName.IndexOf('/');
                    if (Index != -1)
                    {
                        m_Uri = m_AppName.Substring(Index);
                        m_Uri = HttpUtility.UrlDecode(m_Uri);
                        m_AppName = m_AppName.Substring(0, Index);
                    }
                    else
                        m_Uri = "/";

                    
                    m_AppName = m_AppName.Trim();
                    m_Uri = m_Uri.Trim();

                    // If no factory is registered under that name, this return skips the remaining
                    // header lines and BeginRequest, leaving m_CurrentApp null.
                    IGladWebAppFactory AppFactory = m_MiniWebSvr.GetHandlingApplication(m_AppName);
                    if (AppFactory == null)
                        return;

                    m_CurrentApp = AppFactory.CreateNewWebAppHandler();
                }
                else if (Index != -1)
                {
                    name = line.Substring(0, Index);
                    value = line.Substring(Index + 1).Trim();

                    // Content-Length is kept separately as a number; UInt32.Parse throws on a
                    // non-numeric or negative value, and the exception ends ParseIncomingData's
                    // loop.
                    if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                        m_ContentLength = UInt32.Parse(value);
                    else
                        m_RequestHdr.Add(name, value);
                }
            }

            // BeginRequest runs after all headers are stored so the application can read them; a
            // false result drops the application, and the request then gets 404.
            if (m_CurrentApp != null)
            {
                if (m_CurrentApp.BeginRequest(this) == false)
                    m_CurrentApp = null;
            }


            
        }

        public String Method
        {
            get { return m_Method; }
        }

        public String Uri
        {
            get { return m_Uri; }
        }

        public UInt32 ContentLength
        {
            get { return m_ContentLength; }
        }

        /// <summary>
        /// Headers take precedence over query-string fields of the same name, so a value such as
        /// UserName may come from either.
        /// </summary>
        public String GetRequestHdr(String name)
        {
            String Value;
            Value = m_RequestHdr.Get(name);
            if (Value == null && m_QueryStrFields != null)
                Value = m_QueryStrFields.Get(name);

            return Value;
        }

        public void AbortRequest()
        {
            EndRequest();
        }

        public UInt32 RespContentLength
        {
            set
            {
                m_RespContentLength = value;
            }
        }

        /// <summary>
        /// Added headers are written by every later SendResponse on this handler; for a repeated
        /// name, only the first value is sent.
        /// </summary>
        public void AddRespHdr(String name, String value)
        {
            m_RespFields.Add(name, value);
        }

        public Boolean RecvFullRequest
        {
            get { return m_RecvFullBody; }
        }

        /// <summary>
        /// Writes raw bytes with no header; any exception, such as one from a closed socket,
        /// becomes GladResult.Fail.
        /// </summary>
        public GladResult SendResponseData(byte[] Data, UInt32 DataSize)
        {
            try
            {
                NetworkStream networkStream = m_TcpClient.GetStream();
                networkStream.Write(Data, 0, (int)DataSize);
            }
            catch (Exception)
            {
                return GladResult.Fail;
            }

            return GladResult.Success;
        }

        /// <summary>
        /// Builds and sends the status line and headers, then the optional body. TotalSize goes
        /// into Content-Length apart from DataSize, so a caller can announce the full length and
        /// stream the body later through SendResponseData. When End is set, the connection is
        /// closed after sending, even if the header write failed.
        /// </summary>
        public GladResult SendResponse(UInt32 StatusCode, UInt32 TotalSize, byte[] Data, UInt32 DataSize, Boolean End)
        {
            StringBuilder sbHeader = new StringBuilder();

            String StatusMsg = "Unknown";

            DateTime timeStamp = DateTime.UtcNow;

            GladResult sendResult = GladResult.Fail;

            // Codes not listed here keep the message "Unknown".
            switch (StatusCode)
            {
                case 200: StatusMsg = "OK"; break;
                case 201: StatusMsg = "Created"; break;
                case 205: StatusMsg = "Reset Content"; break;
                case 206: StatusMsg = "Partial Content"; break;
                case 207: StatusMsg = "Multi-Status"; break;

                case 301: StatusMsg = "Moved Permanently"; break;
                case 303: StatusMsg = "Moved"; break;

                case 400: StatusMsg = "Bad Request"; break;
                case 401: StatusMsg = "Unauthorized"; break;
                case 403: StatusMsg = "Forbidden"; break;
                case 404: StatusMsg = "Not Found"; break;
                case 405: StatusMsg = "Method Not Allowed"; break;
                case 408: StatusMsg = "Request Timeout"; break;
                case 409: StatusMsg = "Conflict"; break;
                case 410: StatusMsg = "Gone"; break;
                case 411: StatusMsg = "Length Required"; break;
                case 414: StatusMsg = "Request-URI Too Long"; break;
                case 416: StatusMsg = "Requested Range Not Satisfiable"; break;

                case 500: StatusMsg = "Internal Server Error"; break;
                case 501: StatusMsg = "Not Implemented"; break;
                case 503: StatusMsg = "Service Unavailable"; break;
            }

            // Normally, DAV header code plus Offset.
            // Make a mapping later
            if (StatusCode <= 6)
                StatusCode += 420;

            // Codes up to 6 leave with 420 added (3 becomes 423), still carrying the message
            // picked above, which is "Unknown" for them.
            sbHeader.AppendFormat("HTTP/1.1 {0} {1}\r\n", StatusCode, StatusMsg);
            // The "R" format gives the RFC 1123 date form used by HTTP, taken from UTC time.
            sbHeader.AppendFormat("Date: {0}\r\n", timeStamp.ToString("R"));

            sbHeader.Append("Server: GalviTro\r\n");

            
            sbHeader.AppendFormat("Content-Length: {0}\r\n", TotalSize);

            for (int Index = 0; Index < m_RespFields.Count; Index++)
            {
                String Key = m_RespFields.GetKey(Index);
                String[] Values = m_RespFields.GetValues(Index);

                if (Key != null && Values != null && Values.Length > 0)
                    sbHeader.AppendFormat("{0}: {1}\r\n", Key, Values[0]);
            }

            sbHeader.Append("\r\n");

            String strHeader = sbHeader.ToString();
            byte[] strHeaderData = System.Text.Encoding.UTF8.GetBytes( strHeader );

            Trace.WriteLine("MARKER MARKER MARKER");
            Trace.WriteLine(sbHeader.ToString());
            Trace.WriteLine("MARKER MARKER MARKER");

            sendResult = SendResponseData(strHeaderData, (uint)strHeaderData.Length);

            if (sendResult.Succeeded == false)
            {
                if (End)
                    EndRequest();
                return sendResult;
            }

            // A header-only response is sent when Data is null or DataSize is 0.
            if (Data != null && DataSize > 0)
            {
                sendResult = SendResponseData(Data, DataSize);
            }

            if (End)
                EndRequest();

            return sendResult;
        }

        /// <summary>
        /// Setting m_Closed ends ParseIncomingData's loop after the current iteration; every
        /// response sent with End set comes through here and closes the connection.
        /// </summary>
        public void EndRequest()
        {
            m_TcpClient.Close();
            m_Closed = true;
        }

        public Boolean m_RecvFullBody;
        /// <summary>
        /// Set only by EndRequest and checked by the read loop.
        /// </summary>
        public Boolean m_Closed;

        public UInt32 m_ContentLength;
        public String m_Method;
        public String m_Uri;
        public NameValueCollection m_QueryStrFields;
        public NameValueCollection m_RespFields = new NameValueCollection();
        public UInt32 m_RespContentLength;
    }
}
