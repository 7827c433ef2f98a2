// Stand-in for the PDF engine SDK: a dynamic parameter of a profile, a name with its value.
namespace CallasSoftware.PDFEngine
{
    public class TDynParamID
    {
        internal string name, value;
    }
}
