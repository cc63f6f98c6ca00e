// Stand-in for the spreadsheet application's COM interop assembly (Microsoft.Office.Interop.Excel).
// The interop declares Offset, Resize, Address and Worksheet.Range as indexed properties, which C# can
// only consume from imported COM types; here each is a property returning one of these indexers, so
// callers keep writing range.Offset[1, 2] and range.Address[false, false, XlReferenceStyle.xlA1].
using System;

namespace Microsoft.Office.Interop.Excel
{
    public sealed class RangeIndexer
    {
        private readonly Func<object, object, Range> get;

        internal RangeIndexer(Func<object, object, Range> get)
        {
            this.get = get;
        }

        public Range this[object first, object second = null] => get(first, second);
    }

    public sealed class AddressIndexer
    {
        private readonly RangeClass range;

        internal AddressIndexer(RangeClass range)
        {
            this.range = range;
        }

        public string this[object RowAbsolute = null, object ColumnAbsolute = null,
            XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1, object External = null, object RelativeTo = null]
            => range.GetAddress(RowAbsolute, ColumnAbsolute, External);
    }
}
