/*
 * Holds the values passed between the host and plugins: the result codes; a serializable result
 * whose Succeeded and IsPending test its code, with shared Success, Fail and Pending instances; a
 * virtual-directory status; an open-read result paired with a size; and a directory entry's name,
 * attributes and UTC times.
 */
using System;
using System.IO;

namespace Tallanor.Plugin
{
    public enum GladResultCode
    {
        Success,
        Fail,
        Pending,
        PartialContent,
        RangeNotSatisfiable
    }

    // Results cross AppDomains as copies, so they compare by code, not by reference.
    [Serializable]
    public class GladResult
    {
        public static readonly GladResult Success = new GladResult(GladResultCode.Success);
        public static readonly GladResult Fail = new GladResult(GladResultCode.Fail);
        public static readonly GladResult Pending = new GladResult(GladResultCode.Pending);

        GladResultCode m_ResultCode;

        public GladResult(GladResultCode ResultCode)
        {
            m_ResultCode = ResultCode;
        }

        public GladResultCode ResultCode
        {
            get { return m_ResultCode; }
        }

        public Boolean Succeeded
        {
            get { return m_ResultCode == GladResultCode.Success; }
        }

        public Boolean IsPending
        {
            get { return m_ResultCode == GladResultCode.Pending; }
        }

        public static Boolean operator ==(GladResult Left, GladResult Right)
        {
            // ReferenceEquals avoids calling this operator again. With a null side the answer is
            // true only when both sides are null, so a null operand is never dereferenced.
            if (Object.ReferenceEquals(Left, null) || Object.ReferenceEquals(Right, null))
                return Object.ReferenceEquals(Left, Right);

            return Left.m_ResultCode == Right.m_ResultCode;
        }

        public static Boolean operator !=(GladResult Left, GladResult Right)
        {
            return !(Left == Right);
        }

        public override Boolean Equals(Object Other)
        {
            // A non-GladResult argument becomes null through as, which takes the null branch of ==
            // and gives false.
            return this == (Other as GladResult);
        }

        public override Int32 GetHashCode()
        {
            // Hashes match whenever == does, since both use the code alone; Pending, the third
            // member, hashes to 2.
            return (Int32)m_ResultCode;
        }

        public override String ToString()
        {
            return m_ResultCode.ToString();
        }
    }

    public enum GladVDirStatus
    {
        Ready = 0,
        NotFound = 1
    }

    [Serializable]
    public class OpenReadResult
    {
        public GladResult m_Result;
        public UInt64 m_Size;
    }

    [Serializable]
    public class GladNodeInfo
    {
        public String Name;
        public FileAttributes Attributes;
        public DateTime CreationTimeUtc;
        public DateTime LastWriteTimeUtc;
    }
}
