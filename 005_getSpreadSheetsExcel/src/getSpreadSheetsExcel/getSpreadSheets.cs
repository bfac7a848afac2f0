/*
 * Reads the worksheet names of an Excel file through OLE DB and turns them into a JSON-like string
 * that can be saved as a repository object attribute. GetExcelSheetNames picks a provider through
 * ExcelConnectionString and reads the Tables schema. It keeps names ending in $ or $' and hands
 * them to SaveAsJson, which cleans each one with removeFirstLast. On error it returns the same
 * two-array shape with no entries and Fail set to 1, and progress and errors are logged through
 * WriteToLog.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.OleDb;
using System.IO;
using Excel = Microsoft.Office.Interop.Excel;
using DatasetCompare;
using System.Data.SqlClient;
using System.Collections;
namespace getSpreadSheetsExcel
{
    class getSpreadSheets
    {

         /// <summary>
         /// Strips one pair of surrounding single quotes, then one trailing $. For example, 'My
         /// Sheet$' becomes My Sheet and Sheet1$ becomes Sheet1. An empty string throws on
         /// indexing, and the error is rethrown as ArgumentException with the same message.
         /// </summary>
         public string  removeFirstLast(string str){
    try { 

                            if( str[0] == '\''  & str[str.Length-1] =='\'') 
                                {  str = str.Remove(str.Length - 1);  str = str.Substring(1); }

                            if (str[str.Length - 1] == '$') str = str.Remove(str.Length - 1);

                        return str;
    }
    catch(Exception Exc)
    {

        throw new ArgumentException(Exc.Message);
    }
}
        public string  GetExcelSheetNames(string excelFile)
        {
            OleDbConnection objConn = null;
            DataTable dt =null ;
            Excel.Workbook xlWBook  = null ;
            string ret = "";
            List<string> listSheet = new List<string>();
            DatasetCompare.WriteToLog _Writer = new DatasetCompare.WriteToLog();
            try
            {
                  
                string FileName = excelFile;

                // Level 0 means these information rows are written whenever the configured
                // LogLevel is 0 or more.
                _Writer.AddRowToLog("QG_GetSpreadheets", "OnInformation", "SaveObjectAttributeToRepository", "Trying  OLEDB", -1, 0);
                String connectionString = ExcelConnectionString(excelFile);

                objConn = new OleDbConnection(connectionString);

                objConn.Open();

               
                 dt = objConn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, null);

                
                 if (dt == null)
                 {
                     // A null schema table makes the method return null instead of JSON.
                     return null; 
                 }

                
                 foreach (DataRow row in dt.Rows)
                 {
                     string sheet = row["TABLE_NAME"].ToString();
                     

                   
                    // Worksheet names end in $, or in $' when the provider quotes them (for
                    // example 'My Sheet$'); all other names are skipped.
                    if (sheet.EndsWith("$")|sheet.EndsWith("$'"))
                        listSheet.Add( sheet);
                    
                 }
                 _Writer.AddRowToLog("QG_GetSpreadheets", "OnInformation", "SaveObjectAttributeToRepository", "End Trying  OLEDB", -1, 0);
                 ret = SaveAsJson(listSheet);
                 return ret;
            
            }
            catch (Exception ex)
            {

                ret = "Error:" + ex.Message.ToString();
                _Writer.AddRowToLog("QG_GetSpreadheets", "OnError", "SaveObjectAttributeToRepository", ex.Message, -1, 0);
                if (objConn != null)
                {
                    objConn.Close();
                    objConn.Dispose();
                }

                string LastRefresh = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                // Same shape as the success result, but with an empty name array and Fail '1'.
                // Single quotes are stripped from the message so they cannot end the quoted text.
                string sJSon ="[[],[{LastRefresh:'" + LastRefresh + "',Message:'" + ex.Message.Replace("'", "") + "' ,Fail:'1'}]]";
                return sJSon;
            }
            finally
            {
                if (objConn != null)
                {
                    objConn.Close();
                    objConn.Dispose();
                }
                if (dt != null)
                {
                    dt.Dispose();
                }
             
            }
        }

        /// <summary>
        /// Chooses the provider by a case-sensitive extension match: .xls uses Jet with Excel 8.0,
        /// .xlsx uses ACE with Excel 12.0, and any other extension gets no provider and empty
        /// extended properties. HDR=Yes treats the first row as headers, and IMEX=1 reads mixed
        /// columns as text.
        /// </summary>
        public static string ExcelConnectionString(string filePath)
        {
            try
            {
                OleDbConnectionStringBuilder sbConnection = new OleDbConnectionStringBuilder();
                string strExtendedProperties = string.Empty;
                sbConnection.DataSource = filePath;
                if (Path.GetExtension(filePath).Equals(".xls"))
                {
                    sbConnection.Provider = "Microsoft.Jet.OLEDB.4.0";
                    strExtendedProperties = "Excel 8.0;HDR=Yes;IMEX=1";
                }
                else if (Path.GetExtension(filePath).Equals(".xlsx"))
                {
                    sbConnection.Provider = "Microsoft.ACE.OLEDB.12.0";
                    strExtendedProperties = "Excel 12.0;HDR=Yes;IMEX=1";
                }
                sbConnection.Add("Extended Properties", strExtendedProperties);
                return sbConnection.ToString();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Builds one {name, align} entry per sheet, where name is the value cleaned by
        /// removeFirstLast and align is the raw name, with single quotes escaped in both. For
        /// example, Sheet1$ gives [[{name: 'Sheet1',align:
        /// 'Sheet1$'}],[{LastRefresh:'...',Message:'',Fail:'0'}]]. The trailing comma is cut off,
        /// so an empty list makes Substring throw, and GetExcelSheetNames turns that into its error
        /// result.
        /// </summary>
        private string  SaveAsJson(IEnumerable objectCollection)
        {
  
             string ret = "";

            foreach (string item in objectCollection)
            {
                  
                string capName = removeFirstLast(item);

                capName=capName.Replace("'", "\\'");
                string valueTosave   =item.Replace("'", "\\'");
                  ret = ret + "{name: '" + capName  +"',align: '"+ valueTosave + "'},";
            }
          ret=ret.Substring(0, ret.Length - 1);
          string LastRefresh = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
          ret = "[[" + ret + "],[{LastRefresh:'" + LastRefresh + "',Message:'',Fail:'" + 0 + "'}]]";

             return ret;
        }

        /// <summary>
        /// Calls the same stored procedure as WriteToLog's version, but with the connection string
        /// passed in; failures are logged at level 3 rather than thrown.
        /// </summary>
        public void SaveObjectAttributeToRepository(int ObjectKey, string AttribueName, string AttribueValue,string RepositoryConnectionString)
        {
            SqlConnection cnn = null;
            try {
            StringBuilder sb = new StringBuilder();  
            sb.AppendLine("exec [SP_App_SetObject_Attribute]  " + ObjectKey.ToString() + ", @AttributeName, @AttributeValue");
           
            cnn = new SqlConnection(RepositoryConnectionString);
            cnn.Open();
            SqlCommand cmd = new SqlCommand(sb.ToString(), cnn);
            cmd.Parameters.AddWithValue("@AttributeName", AttribueName);
            cmd.Parameters.Add("@AttributeValue", SqlDbType.NVarChar, -1).Value = AttribueValue;
            cmd.ExecuteNonQuery();
            }
             catch (Exception ex)
            {
             DatasetCompare.WriteToLog _Writer = new DatasetCompare.WriteToLog();
               _Writer.AddRowToLog("QG_GetSpreadheets", "OnError", "SaveObjectAttributeToRepository", ex.Message, -1, 3);
           
            }
            finally
            {
                if (cnn != null) cnn.Close();
            }
        
         
        }

    }



}
