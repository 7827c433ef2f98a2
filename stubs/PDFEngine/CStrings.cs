// Stand-in for the PDF engine SDK: a table of strings by ID; reading a string with
// PTB_StringGetAndRelease frees its ID.
using System.Collections.Generic;
using System.Text;

namespace CallasSoftware.PDFEngine
{
    public static class CStrings
    {
        static readonly Dictionary<uint, string> table = new Dictionary<uint, string>();
        static uint last;

        // Stores text under a new ID, in the given TStringID or a new one.
        internal static TStringID Put(string text, TStringID id = null)
        {
            id ??= new TStringID();
            id.id = ++last;
            table[id.id] = text;
            return id;
        }

        public static bool PTB_IsValidStringID(TStringID id)
        {
            return id != null && table.ContainsKey(id.id);
        }

        public static CError.PTB_EError PTB_StringLength(TStringID id, TSizeType length)
        {
            if (!PTB_IsValidStringID(id))
                return CError.PTB_EError.PTB_eerrParameter;
            length.size = (ulong)table[id.id].Length + 1;
            return CError.PTB_EError.PTB_OK;
        }

        public static CError.PTB_EError PTB_StringGetAndRelease(TStringID id, StringBuilder text, TSizeType length)
        {
            if (!PTB_IsValidStringID(id))
                return CError.PTB_EError.PTB_eerrParameter;
            text.Append(table[id.id]);
            table.Remove(id.id);
            return CError.PTB_EError.PTB_OK;
        }
    }
}
