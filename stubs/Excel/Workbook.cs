// Stand-in for Microsoft.Office.Interop.Excel (the Excel interop assembly, not served): only the
// types the code names. 005 declares an Excel.Workbook variable, never sets it and calls nothing
// on it, so the interface is empty.
namespace Microsoft.Office.Interop.Excel
{
    public interface Workbook { }
}
