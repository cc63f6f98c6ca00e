// Stand-in for the spreadsheet application's COM interop assembly (Microsoft.Office.Interop.Excel):
// the fill and font of a range, read from and written to the range's cells. Over several cells a
// read gives null when the cells differ.
namespace Microsoft.Office.Interop.Excel
{
    public interface Interior
    {
        dynamic Color { get; set; }
    }

    public interface Font
    {
        dynamic Color { get; set; }
        dynamic Name { get; set; }
        dynamic Size { get; set; }
        dynamic Bold { get; set; }
    }

    public class InteriorClass : Interior
    {
        private readonly RangeClass range;

        internal InteriorClass(RangeClass range)
        {
            this.range = range;
        }

        public dynamic Color
        {
            get => range.Uniform(c => c.InteriorColor);
            set => range.Apply(c => c.InteriorColor = System.Convert.ToDouble((object)value));
        }
    }

    public class FontClass : Font
    {
        private readonly RangeClass range;

        internal FontClass(RangeClass range)
        {
            this.range = range;
        }

        public dynamic Color
        {
            get => range.Uniform(c => c.FontColor);
            set => range.Apply(c => c.FontColor = System.Convert.ToDouble((object)value));
        }

        public dynamic Name
        {
            get => range.Uniform(c => c.FontName);
            set => range.Apply(c => c.FontName = System.Convert.ToString((object)value));
        }

        public dynamic Size
        {
            get => range.Uniform(c => c.FontSize);
            set => range.Apply(c => c.FontSize = System.Convert.ToDouble((object)value));
        }

        public dynamic Bold
        {
            get => range.Uniform(c => c.FontBold);
            set => range.Apply(c => c.FontBold = System.Convert.ToBoolean((object)value));
        }
    }
}
