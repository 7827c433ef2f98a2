// Stand-in for the PDF engine SDK: its version and the keycode check, which refuses every
// keycode; no other call checks that the library was initialised.
using System.Runtime.InteropServices;

namespace CallasSoftware.PDFEngine
{
    public static class CLib
    {
        public class TVersion
        {
            public uint pdfEngineVersion, apiVersion, buildNumber;
            public bool x64, threadSafe;
        }

        public static CError.PTB_EError PTB_LibAPIGetVersion(TVersion version)
        {
            var v = typeof(CLib).Assembly.GetName().Version;
            version.pdfEngineVersion = (uint)v.Major;
            version.apiVersion = (uint)v.Minor;
            version.buildNumber = (uint)v.Build;
            version.x64 = RuntimeInformation.ProcessArchitecture == Architecture.X64;
            version.threadSafe = false;
            return CError.PTB_EError.PTB_OK;
        }

        public static CError.PTB_EError PTB_LibInit(string keycode, string licenseFolder, string resourceFolder)
        {
            return CError.PTB_EError.PTB_eerrLicense;
        }

        public static CError.PTB_EError PTB_LibRelease()
        {
            return CError.PTB_EError.PTB_OK;
        }
    }
}
