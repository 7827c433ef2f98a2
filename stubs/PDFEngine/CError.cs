// Stand-in for the PDF engine SDK: its error codes, one for each failure that the stand-in
// can meet, and a sentence for each.
namespace CallasSoftware.PDFEngine
{
    public static class CError
    {
        public enum PTB_EError
        {
            PTB_OK = 0,
            PTB_eerrFileNotFound = 0x1001,
            PTB_eerrInputFormat = 0x1002,
            PTB_eerrParameter = 0x1003,
            PTB_eerrCannotSave = 0x1004,
            PTB_eerrHitsLeft = 0x1005,
            PTB_eerrNoInvoice = 0x1006,
            PTB_eerrLicense = 0x1007
        }

        /// <summary>
        /// A code not listed still returns OK, with the message Unknown error.
        /// </summary>
        public static PTB_EError PTB_GetErrorMessage(PTB_EError err, TStringID idMessage)
        {
            CStrings.Put(err switch
            {
                PTB_EError.PTB_OK => "No error",
                PTB_EError.PTB_eerrFileNotFound => "The input file does not exist",
                PTB_EError.PTB_eerrInputFormat => "The input is not a PDF file, XML file or e-mail that can be read",
                PTB_EError.PTB_eerrParameter => "Unknown ID or bad parameter",
                PTB_EError.PTB_eerrCannotSave => "The result could not be saved",
                PTB_EError.PTB_eerrHitsLeft => "The conversion left hits that no fixup could mend",
                PTB_EError.PTB_eerrNoInvoice => "The PDF holds no invoice",
                PTB_EError.PTB_eerrLicense => "The keycode is refused: this stand-in has no licence",
                _ => "Unknown error"
            }, idMessage);
            return PTB_EError.PTB_OK;
        }
    }
}
