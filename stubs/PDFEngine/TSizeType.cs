// Stand-in for the PDF engine SDK: a size that a call fills in, such as a string's length.
namespace CallasSoftware.PDFEngine
{
    public class TSizeType
    {
        public ulong size;
    }
}
