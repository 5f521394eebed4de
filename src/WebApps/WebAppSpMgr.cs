/*
 * Serves one storage request by mapping its method name to a call on a storage plugin, chosen from
 * the virtual directory in the path and the user in the UserName field. BeginRequest picks the
 * plugin. ProcessRequest starts PUT at once and runs other methods once the whole body is
 * buffered, while OnRecvRequestData either buffers body bytes or streams them to the plugin during
 * PUT. The plugin answers either at once or, with Pending, later through this object's
 * session-context callbacks, which build listings, pass file bytes to the socket and send the
 * final response. Errors are reported with status 200 and the result's text as the body.
 */
using System;
using System.Text;

using Tallanor.Plugin;
using System.Diagnostics;

namespace GalviTro.WebApps
{
    /// <summary>
    /// The factory creates a new instance for each parsed request, so its buffers and flags start
    /// empty each time.
    /// </summary>
    class WebAppSpMgr : MarshalByRefObject, IGladWebApp, IStorageSessionCtx
    {
        private const int READDATABUFFERSIZE = 8 * 1024;

        IGladRequestContext m_Context;
        WebAppSpMgrFactory m_Factory;
        IStoragePluginRequestHandler m_StoragePlugin;

        public byte[] m_ReadDataBuffer = new byte[READDATABUFFERSIZE];
        public int m_ReadDataSize;
        public int m_ReadDataBufferSize = READDATABUFFERSIZE;
        /// <summary>
        /// True after PutFile accepts a non-empty upload; from then on, body bytes go to the plugin
        /// instead of the buffer.
        /// </summary>
        public Boolean m_PuttingData;

        String m_Uri;
        /// <summary>
        /// Created fresh by ListDirectory, filled by AddDirectoryItem and sent by EndDirList.
        /// </summary>
        StringBuilder m_DirList;

        /// <summary>
        /// Counts the upload bytes passed to the plugin so far; it is compared with Content-Length
        /// to know when to close the file.
        /// </summary>
        int m_PutSize;

        /// <summary>
        /// Decoded from the base64 VendorData and PVendorData fields; null when the field is
        /// absent.
        /// </summary>
        byte[] m_VendorData;
        byte[] m_ParentVendorData;
        public byte[] VendorData
        {
            get { return m_VendorData; }
        }

        public byte[] ParentVendorData
        {
            get { return m_ParentVendorData; }
        }

        public WebAppSpMgr(WebAppSpMgrFactory Factory)
        {
            m_Factory = Factory;
        }

        public String GetRequestHdr(String name)
        {
            return m_Context.GetRequestHdr(name);
        }

        public Boolean OnEndRequest()
        {
            return true;
        }

        /// <summary>
        /// With no plugin, only GetVDirStatus may continue, because that method reaches the plugin
        /// factory itself and needs no handler; any other method returns false, and the request
        /// gets 404.
        /// </summary>
        public Boolean BeginRequest(IGladRequestContext Context)
        {
            m_Context = Context;
            m_Uri = Context.Uri;

            m_StoragePlugin = m_Factory.GetStoragePlugin(Context, this);
            
            if (m_StoragePlugin == null)
            {
                if (m_Context.Method.Equals("GetVDirStatus", StringComparison.OrdinalIgnoreCase))
                    return true;

                return false;
            }

            String vendorData = Context.GetRequestHdr("VendorData");
            String parentVendorData = Context.GetRequestHdr("PVendorData");
            // Convert.FromBase64String throws on malformed text.
            if (vendorData != null)
                m_VendorData = Convert.FromBase64String(vendorData);
            if (parentVendorData != null)
                m_ParentVendorData = Convert.FromBase64String(parentVendorData);

            return m_StoragePlugin.BeginRequest().Succeeded;
        }

        /// <summary>
        /// Called when the header is complete and before any body byte is counted, so a non-PUT
        /// request is dispatched here only when Content-Length is 0 or absent; otherwise
        /// OnRecvRequestData dispatches once the body is buffered.
        /// </summary>
        public Boolean ProcessRequest()
        {
            if (m_Context.Method.Equals("PUT", StringComparison.OrdinalIgnoreCase))
                return PutFile();

            if (HasAllData() == false)
                return true;

            return RequestDispatch();
        }

        /// <summary>
        /// An unrecognised method sends nothing and returns true, so the connection keeps reading.
        /// </summary>
        public Boolean RequestDispatch()
        {
            Trace.WriteLine("WebAppSpMgr : Request Dispatch: " + m_Context.Method);
            if (m_Context.Method.Equals("LIST", StringComparison.OrdinalIgnoreCase))
                return ListDirectory();
            else if (m_Context.Method.Equals("MKCOL", StringComparison.OrdinalIgnoreCase))
                return CreateDirectory();
            else if (m_Context.Method.Equals("REMOVEDIR", StringComparison.OrdinalIgnoreCase))
                return RemoveDirectory();
            else if (m_Context.Method.Equals("DELETEFILE", StringComparison.OrdinalIgnoreCase))
                return DeleteFile();
            else if (m_Context.Method.Equals("MOVE", StringComparison.OrdinalIgnoreCase))
                return Move();
            else if (m_Context.Method.Equals("PUT", StringComparison.OrdinalIgnoreCase))
                return PutFile();
            else if (m_Context.Method.Equals("GET", StringComparison.OrdinalIgnoreCase))
                return GetFile();
            else if (m_Context.Method.Equals("GetVDirStatus", StringComparison.OrdinalIgnoreCase))
                return GetVDirStatus();

            return true;
        }

        private Boolean CreateDirectory()
        {
            GladResult gResult = GladResult.Fail;

            gResult = m_StoragePlugin.CreateDirectory(m_Uri);
            // Pending means the plugin will finish later, so no reply is sent now.
            if (gResult == GladResult.Pending)
                return true;

            SendGladResult(gResult);
            return true;
        }

        private Boolean ListDirectory()
        {
            GladResult gResult = GladResult.Fail;

            m_DirList = new StringBuilder();

            gResult = m_StoragePlugin.ListDirectory(m_Uri);
            // Only failure is answered here; for other results, the reply is the listing that
            // EndDirList sends.
            if (gResult == GladResult.Pending)
                return true;
            else if (gResult == GladResult.Fail)
                SendGladResult(gResult);
            return true;
        }

        private Boolean RemoveDirectory()
        {
            GladResult gResult = GladResult.Fail;

            gResult = m_StoragePlugin.RemoveDirectory(m_Uri);
            if (gResult == GladResult.Pending)
                return true;

            SendGladResult(gResult);
            return true;
        }

        private Boolean DeleteFile()
        {
            GladResult gResult = GladResult.Fail;

            gResult = m_StoragePlugin.DeleteFile(m_Uri);
            if (gResult == GladResult.Pending)
                return true;

            SendGladResult(gResult);
            return true;
        }

        private Boolean PutFile()
        {
            // The file is opened with the declared Content-Length before any body byte arrives.
            GladResult gResult = m_StoragePlugin.OpenFileForWrite(m_Uri, true, 0, m_Context.ContentLength);
            if (gResult.Succeeded)
            {
                // An empty upload is finished at once with 201; otherwise the body is streamed
                // through OnRecvRequestData.
                if (m_Context.ContentLength == 0)
                    SendSimpleResponse(201);
                else
                    m_PuttingData = true;
            }
            else
                SendGladResult(gResult);

            return true;
        }

        private Boolean GetFile()
        {
            OpenReadResult oResult = m_StoragePlugin.OpenFileForRead(m_Uri, 0, 0);

            switch (oResult.m_Result.ResultCode)
            {
                case GladResultCode.Success:
                    // The header carries the file size and End is false, so the connection stays
                    // open for the file bytes, which follow without a header of their own.
                    SendResponse(200, (uint)oResult.m_Size, null, 0, false);
                    break;
                case GladResultCode.PartialContent:
                    SendResponse(206, (uint)oResult.m_Size, null, 0, false);
                    break;
                case GladResultCode.RangeNotSatisfiable:
                    SendResponse(416, 0, null, 0, true);
                    return true;
                default:
                    SendGladResult(oResult.m_Result);
                    return true;
            }

            // If Read is not pending, the transfer is over and the connection is closed here; if
            // it is pending, the connection stays open.
            GladResult gResult = m_StoragePlugin.Read();
            if (gResult == GladResult.Pending)
                return true;

            m_Context.EndRequest();
            return true;
        }

        private Boolean Move()
        {
            GladResult gResult = GladResult.Fail;
            String DstUri = m_Context.GetRequestHdr("DstUri");
            String overwrite = m_Context.GetRequestHdr("Overwrite");

            // Both DstUri and Overwrite are required; Overwrite counts as true only for "True" in
            // any letter case.
            if (DstUri == null || overwrite == null)
            {
                SendSimpleResponse(500);
                return true;
            }

            gResult = m_StoragePlugin.Move(m_Uri, DstUri, overwrite.Equals("True", StringComparison.OrdinalIgnoreCase));
            if (gResult == GladResult.Pending)
                return true;

            SendGladResult(gResult);
            return true;
        }

        /// <summary>
        /// Works without a storage handler. The status enum value itself is sent as the HTTP status
        /// code, and SendResponse adds 420 when that value is 6 or less.
        /// </summary>
        private Boolean GetVDirStatus()
        {
            GladVDirStatus gStatus = GladVDirStatus.NotFound;

            IStoragePluginFactory spf = m_Factory.GetStoragePluginFactory(m_Context);
            if (spf != null)
                gStatus = spf.GetVDirStatus(m_Uri);

            SendSimpleResponse((uint)gStatus);

            return true;
        }

        /// <summary>
        /// Uses exact equality, so dispatch happens only when the buffered count matches
        /// Content-Length exactly.
        /// </summary>
        private Boolean HasAllData()
        {
            if ((UInt32)m_ReadDataSize == m_Context.ContentLength)
                return true;

            return false;
        }

        /// <summary>
        /// Before a PUT is accepted, bytes are buffered using the header buffer's growth rule
        /// (twice the size plus the chunk) and dispatched once the body is complete. During a PUT,
        /// each chunk is written to the plugin; a failed write answers 500 and returns false, which
        /// stops the read loop.
        /// </summary>
        public Boolean OnRecvRequestData(byte[] Data, int DataSize)
        {
            if (m_PuttingData == false)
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

                if (HasAllData())
                    return RequestDispatch();

                return true;
            }

            Boolean bResult = true;

            m_PutSize += DataSize;

            bResult = m_StoragePlugin.Write(Data, (uint)DataSize).Succeeded;
            if (bResult == false)
            {
                SendSimpleResponse(500);
                return false;
            }

            // When the counted bytes reach Content-Length, the file is closed; a pending close
            // leaves the reply for later, and otherwise 201 or 500 is sent.
            if (m_PutSize == (int)m_Context.ContentLength)
            {
                GladResult resultCloseWrite = m_StoragePlugin.CloseWrite();
                if (resultCloseWrite.IsPending)
                    return true;

                if (resultCloseWrite.Succeeded)
                     SendSimpleResponse(201);
                else
                    SendSimpleResponse(500);
            }
            

            return bResult;

           
        }

        public Boolean OnEndRecvingData()
        {
            return true;
        }

        /// <summary>
        /// Appends one line per entry, with each field followed by a tab: name, attribute bits,
        /// creation and last-write file times, the low and high 32-bit halves of the size, the
        /// vendor data length, and the base64 vendor data. A 5,000,000,000-byte file gives
        /// 705032704 and 1 for the size halves.
        /// </summary>
        public Boolean AddDirectoryItem(GladNodeInfo FInfo, UInt64 Size, byte[] VendorData)
        {
            uint TempSize = 0;
            uint TempSizeHigh = 0;

            TempSize = (uint)Size;
            TempSizeHigh = (uint)(Size >> 32);

            int VendorDataLength = (VendorData == null ? 0 : VendorData.Length);

            m_DirList.AppendFormat("{0}\t", FInfo.Name);
            m_DirList.AppendFormat("{0}\t", (int)FInfo.Attributes);
            m_DirList.AppendFormat("{0}\t", FInfo.CreationTimeUtc.ToFileTimeUtc());
            m_DirList.AppendFormat("{0}\t", FInfo.LastWriteTimeUtc.ToFileTimeUtc());
            m_DirList.AppendFormat("{0}\t", TempSize);
            m_DirList.AppendFormat("{0}\t", TempSizeHigh);
            m_DirList.AppendFormat("{0}\t", VendorDataLength);

            // Without vendor data, an empty field keeps the column count the same.
            if (VendorData != null)
                m_DirList.AppendFormat("{0}\t", Convert.ToBase64String(VendorData));
            else
                m_DirList.AppendFormat("\t");

            m_DirList.AppendFormat("\n");

            return true;
        }

        public Boolean EndDirList()
        {
            Byte[] DataBytes = Encoding.UTF8.GetBytes(m_DirList.ToString());
            // An empty listing is sent as the text {empty}, so the body is never zero-length.
            if (DataBytes.Length == 0)
                DataBytes = Encoding.UTF8.GetBytes("{empty}");

            SendResponse(200, (uint)DataBytes.Length, DataBytes, (uint)DataBytes.Length, true);
            return true;
        }

        public GladResult SendSimpleResponse(UInt32 StatusCode)
        {
            return SendResponse(StatusCode, 0, null, 0, true);
        }

        public GladResult SendResponse(UInt32 StatusCode, UInt32 TotalSize, byte[] Data, UInt32 DataSize, Boolean End)
        {
            return m_Context.SendResponse(StatusCode, TotalSize, Data, DataSize, End);
        }

        public GladResult SendRawData(byte[] Data, UInt32 DataSize)
        {
            return m_Context.SendResponseData(Data, DataSize);
        }

        /// <summary>
        /// File bytes go straight to the socket, after the header that GetFile sent.
        /// </summary>
        public GladResult OnReadData(byte[] Data, uint DataSize)
        {
            return m_Context.SendResponseData(Data, DataSize);
        }

        /// <summary>
        /// Final callback for an operation: success sends 200 with the optional result bytes as the
        /// body, and failure goes through SendGladResult; either way the connection closes.
        /// </summary>
        public void OnOperationComplete(GladResult gResult, byte[] OperationResult)
        {
            if (gResult.Succeeded == true)
            {
                if(OperationResult == null)
                {
                    SendResponse(200, 0, null, 0, true);
                    return;
                }

                SendResponse(200,(uint)OperationResult.Length, OperationResult, (uint)OperationResult.Length, true);                
            }
            else
            {
                SendGladResult(gResult);                
            }
        }

        /// <summary>
        /// Failures also use status 200, so they are told apart by the body, which holds the
        /// result's ToString text.
        /// </summary>
        private void SendGladResult(GladResult gResult)
        {
            if (gResult.Succeeded == true)
                SendSimpleResponse(200);
            else
            {
                Byte[] DataBytes = Encoding.UTF8.GetBytes(gResult.ToString());

                SendResponse(200, (uint)DataBytes.Length, DataBytes, (uint)DataBytes.Length, true);
            }
        }


        
    }
}
