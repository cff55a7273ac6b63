/*
 * Describes grid columns: each S7Column pairs a VATColumnType kind with its header text and a
 * read-only flag.
 */
using System.Windows.Forms;

namespace NetCommunicationLibrary
{
    public struct S7Column
    {
        public VATColumnType ColType;
        public string HeaderName;
        public bool ReadOnly;
    }

    public enum VATColumnType
    {
        number, name, offset, order, type, view, value, newvalue, select, comment, bit
    }
}
