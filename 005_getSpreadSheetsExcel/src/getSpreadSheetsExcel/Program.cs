/*
 * Console entry point that reads an Excel workbook's sheet list and stores it as the SheetNames
 * attribute of a repository object. Arguments are, in order, the folder, the file name and the
 * object key; any that are missing fall back to C:\files, Book1.xlsx and -1.
 */
using System;
using System.Security.Cryptography;
using System.Data.OleDb;
using System.Configuration;
using System.Data.SqlClient;
using Excel = Microsoft.Office.Interop.Excel;
using getSpreadSheetsExcel;
using DatasetCompare;
namespace getSpreadSheetsExcel
{
    class Program
    {
        static void Main(string[] ExternalParams)
        {
            string RepositoryConnectionString = System.Configuration.ConfigurationSettings.AppSettings["RepConnectionString"];
            DatasetCompare.WriteToLog _Writer = new DatasetCompare.WriteToLog();

            _Writer.AddRowToLog("Getpreadheets", "OnInformation", "Start", "Load XL File", -1);
            string dirCSV = @"C:\files";
            // The token SpaceReplace in each argument is turned into a space, so a path with
            // spaces can be passed as one argument; for example, MySpaceReplaceFiles becomes My
            // Files.
            if ((ExternalParams.Length > 0)) if (ExternalParams[0] != null)  dirCSV = ExternalParams[0];
            dirCSV = dirCSV.Replace("SpaceReplace", " ");



            string FileNevCSV = "Book1.xlsx";
             if ((ExternalParams.Length > 1)) if (ExternalParams[1] != null) FileNevCSV = ExternalParams[1];
             FileNevCSV = FileNevCSV.Replace("SpaceReplace", " ");

            string objectKey = "-1" ;
             if ((ExternalParams.Length > 2)) if (ExternalParams[2] != null) objectKey = ExternalParams[2];
             objectKey = objectKey.Replace("SpaceReplace", " ");

             string LogParams = "dirCSV" + dirCSV + "FileNevCSV" + FileNevCSV + "objectKey" + objectKey;
          _Writer.AddRowToLog("Getpreadheets", "OnInformation", "Parama", LogParams, -1);


          getSpreadSheets _getSpreadSheets = new getSpreadSheets();
          // The attribute is blanked first, so a run that stops before the second save leaves no
          // earlier list behind. int.Parse throws here, uncaught, if the key is not an integer.
          _getSpreadSheets.SaveObjectAttributeToRepository(int.Parse(objectKey), "SheetNames", "", RepositoryConnectionString);
          string strListSheet = _getSpreadSheets.GetExcelSheetNames(dirCSV + "\\" + FileNevCSV);
          _getSpreadSheets.SaveObjectAttributeToRepository(int.Parse(objectKey), "SheetNames", strListSheet, RepositoryConnectionString);
       }

    }
}
