// Stand-in for the spreadsheet application's COM interop assembly (Microsoft.Office.Interop.Excel):
// the enumerations its callers name, with the interop values.
namespace Microsoft.Office.Interop.Excel
{
    public enum XlCalculation
    {
        xlCalculationAutomatic = -4105,
        xlCalculationManual = -4135
    }

    public enum XlReferenceStyle
    {
        xlA1 = 1
    }

    public enum XlInsertShiftDirection
    {
        xlShiftDown = -4121
    }

    public enum XlInsertFormatOrigin
    {
        xlFormatFromLeftOrAbove = 0
    }

    public enum XlDeleteShiftDirection
    {
        xlShiftUp = -4162
    }
}
