// Stand-in for the PDF engine SDK: the key of a result that CPreflight keeps until it is released.
namespace CallasSoftware.PDFEngine
{
    public class TResultID
    {
        internal uint id;
    }
}
