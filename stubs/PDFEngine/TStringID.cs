// Stand-in for the PDF engine SDK: the ID of a string in CStrings' table (0: no string).
namespace CallasSoftware.PDFEngine
{
    public class TStringID
    {
        internal uint id;
    }
}
