// Stand-in for the PDF engine SDK: the progress callbacks; the stand-in calls them once per page.
using System;

namespace CallasSoftware.PDFEngine
{
    public static class CProgress
    {
        public enum PTB_EPreflightPart { }

        public delegate bool PTB_PreflightCB_Net(uint max, uint current, PTB_EPreflightPart part, TStringID idStr, IntPtr userData);
        public delegate bool PTB_CommonCB_Net(uint max, uint current, IntPtr userData);
    }
}
