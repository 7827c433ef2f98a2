// Stand-in for the PDF engine SDK: the layer types that the program's layer callback tells apart.
namespace CallasSoftware.PDFEngine
{
    public static class CLayers
    {
        public enum PTB_ELayerType { PTB_OCG, PTB_OCCD }
    }
}
