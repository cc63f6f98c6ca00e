// Stand-in for the spreadsheet application's COM interop assembly (Microsoft.Office.Interop.Excel):
// the application object, created in memory with `new ApplicationClass()`.
namespace Microsoft.Office.Interop.Excel
{
    public interface Application
    {
        XlCalculation Calculation { get; set; }
        bool ScreenUpdating { get; set; }
        Workbooks Workbooks { get; }
    }

    public class ApplicationClass : Application
    {
        public ApplicationClass()
        {
            Workbooks = new WorkbooksClass(this);
        }

        public XlCalculation Calculation { get; set; } = XlCalculation.xlCalculationAutomatic;

        public bool ScreenUpdating { get; set; } = true;

        public Workbooks Workbooks { get; }
    }
}
