// Stand-in for the PDF engine SDK: the ID of a hit, handed to the hit callback.
namespace CallasSoftware.PDFEngine
{
    public class THitID
    {
    }
}
