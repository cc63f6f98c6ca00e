// Stand-in for the spreadsheet application's COM interop assembly (Microsoft.Office.Interop.Excel):
// workbooks and their sheets, kept in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// Workbooks, sheets and cells are held only in memory; Add makes a workbook named Book1, Book2
    /// and so on, whose Sheets collection starts with one sheet, "Sheet1".
    /// </summary>
    public interface Workbooks
    {
        Workbook Add(object Template = null);
    }

    public interface Workbook
    {
        dynamic Parent { get; }
        Sheets Worksheets { get; }
    }

    public interface Sheets
    {
        dynamic this[object Index] { get; }
    }

    public class WorkbooksClass : Workbooks
    {
        private readonly ApplicationClass application;
        private int added;

        internal WorkbooksClass(ApplicationClass application)
        {
            this.application = application;
        }

        /// <summary>
        /// Template is ignored here, so every new workbook is blank with one sheet, unlike Excel,
        /// which builds the workbook from the template it is given.
        /// </summary>
        public Workbook Add(object Template = null)
        {
            return new WorkbookClass(application, "Book" + ++added);
        }
    }

    public class WorkbookClass : Workbook
    {
        private readonly SheetsClass sheets;

        internal WorkbookClass(ApplicationClass application, string name)
        {
            Application = application;
            Name = name;
            sheets = new SheetsClass(this);
        }

        internal ApplicationClass Application { get; }

        internal string Name { get; }

        public dynamic Parent => Application;

        public Sheets Worksheets => sheets;
    }

    public class SheetsClass : Sheets
    {
        private readonly List<WorksheetClass> sheets = new List<WorksheetClass>();

        internal SheetsClass(WorkbookClass book)
        {
            sheets.Add(new WorksheetClass(book, "Sheet1"));
        }

        public dynamic this[object Index]
        {
            get
            {
                WorksheetClass sheet = Index is string name
                    ? sheets.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))
                    : sheets.ElementAtOrDefault(Convert.ToInt32(Index) - 1);
                // Like the interop, an unknown sheet is "subscript out of range".
                return sheet ?? throw new COMException("Subscript out of range", unchecked((int)0x8002000B));
            }
        }
    }
}
