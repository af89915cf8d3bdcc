using System;
using System.Runtime.InteropServices;

namespace UtilityBase
{
    public class DefineBase
    {
        /// <summary>
        /// One tag request of the native panel host, passed by pointer. A class, so that a status
        /// set on a unit is seen wherever the unit is passed on.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class PanelExpressRequestUnit
        {
            public IntPtr pTagId;
            public IntPtr pBuf;
            public IntPtr pStatusCode;
            public int iStatusCode;
            public int iDimension;
            public int strType;
            public int iTagDataType;
            public int iLength;
            public int strLength;
            public int arrayRange0;
            public int arrayRange1;
            public int arrayRange2;
            public int arrayStartIdx0;
            public int arrayStartIdx1;
            public int arrayStartIdx2;
        }
    }
}
