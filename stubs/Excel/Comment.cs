// Stand-in for the spreadsheet application's COM interop assembly (Microsoft.Office.Interop.Excel):
// a cell comment with the shape and text frame its callers size, kept in memory.
using System.Globalization;

namespace Microsoft.Office.Interop.Excel
{
    public interface Comment
    {
        string Text(object Text = null, object Start = null, object Overwrite = null);
        Shape Shape { get; }
    }

    public interface Shape
    {
        TextFrame TextFrame { get; }
    }

    public interface TextFrame
    {
        bool AutoSize { get; set; }
    }

    public class CommentClass : Comment
    {
        private string text;

        internal CommentClass(string text)
        {
            this.text = text;
            Shape = new ShapeClass();
        }

        // With no text, gives the comment's text. With text only, replaces it. With a 1-based Start,
        // inserts the text there, or overwrites from there when Overwrite is true.
        public string Text(object Text = null, object Start = null, object Overwrite = null)
        {
            lock (this)
            {
                if (!RangeClass.IsMissing(Text))
                {
                    string added = System.Convert.ToString(Text, CultureInfo.InvariantCulture);
                    if (RangeClass.IsMissing(Start))
                    {
                        text = added;
                    }
                    else
                    {
                        int at = System.Math.Min(System.Math.Max(System.Convert.ToInt32(Start) - 1, 0), text.Length);
                        bool overwrite = !RangeClass.IsMissing(Overwrite) && System.Convert.ToBoolean(Overwrite);
                        int removed = overwrite ? System.Math.Min(added.Length, text.Length - at) : 0;
                        text = text.Substring(0, at) + added + text.Substring(at + removed);
                    }
                }
                return text;
            }
        }

        public Shape Shape { get; }
    }

    public class ShapeClass : Shape
    {
        internal ShapeClass()
        {
        }

        public TextFrame TextFrame { get; } = new TextFrameClass();
    }

    public class TextFrameClass : TextFrame
    {
        internal TextFrameClass()
        {
        }

        public bool AutoSize { get; set; }
    }
}
