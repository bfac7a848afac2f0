/*
 * Runs one quality-gate job from the command line and returns an exit code. The first argument is
 * read as an object key and the second as a mode. It checks a result from the repository database,
 * and when that result reports failure it writes placeholder grids, an HTML message and a failure
 * flag into the repository for that key. It then builds the definition form, shows it only in the
 * modes that allow it, and returns the form's TestResult. Afterwards it may start executeQuery.exe
 * to run a refresh procedure. Errors outside the inner handlers are logged to a monthly text file
 * and end with code 3.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.CodeDom.Compiler;
using System.Configuration;
using Microsoft.CSharp;
using Microsoft.AnalysisServices.AdomdClient;
using Microsoft.SqlServer.Server;

namespace DatasetCompare
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static int Main(string[] ExternalParams)
        {

            
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Stays -1 only when no argument is given; that value is also used for logging and for
            // the object lookup below.
            int qgid = -1;
            bool DatabaseRefresh = true; 
            
            // "ApplicationUI" behaves like "Application" from here on, except that the refresh
            // step at the end is skipped.
            if (ExternalParams.Length > 1 && ExternalParams[1] == "ApplicationUI") { ExternalParams[1] = "Application"; DatabaseRefresh = false; }

            if (ExternalParams.Length > 0)
            {
                // On a non-numeric argument TryParse sets qgid to 0, not -1, so "abc" becomes key
                // 0.
                Int32.TryParse(ExternalParams[0].ToString(), out qgid);
            }

            WriteToLog Logger = new WriteToLog();
            Logger.AddRowToLog("QG_Executer", "OnStart", "First Log", "Start Main Prog", qgid);
            
            try
            {
                Authentication.CheckEncry En = new Authentication.CheckEncry();

                System.Data.SqlClient.SqlConnection CnDest1 = new System.Data.SqlClient.SqlConnection(ConfigurationSettings.AppSettings["RepConnectionString"]);

                string DefaultLanguage = En.getValFromObjects("select ObjectAttrValue from objectattributes where objectattrname = 'DefaultLanguage'", CnDest1);
                // The type name decides later whether Main waits for the refresh process to
                // finish.
                string objtypename = En.getValFromObjects("select objecttypename from objects where objectkey=" + qgid, CnDest1);

                string testres = En.runtest(CnDest1);

               
                // Returns "1" when the latest LastRun minus two days is still later than now,
                // which means that LastRun lies more than two days in the future.
                string checkdate = En.getValFromObjects("SELECT CASE WHEN (cast(Max(LastRun) as datetime)-2)>GETDATE() THEN 1 ELSE  0 END FROM QualityGates_v", CnDest1);
                // Forcing a value that contains "false" makes the failure branch below run.
                if (checkdate == "1") { testres = "false20"; };
                if (testres.Contains("false"))
                {
                    var HN = En.GetHostName();
                    var HostName = En.SimpleTripleDes(HN);
                    // The text after "false" becomes the code suffix: "false20" gives "20", so Err
                    // begins "Error-34220".
                    var Err = "Error-342" + testres.Substring(testres.IndexOf("false")).Replace("false","") + " : License expired. To get your license or trial key please send the activation input to mail products@vendor.example. The activation input is " + HostName;
                    var ResultMessage = @"<font style='font-size:30px'><b><u>Retrieving a license key</u><br></font> <font style='line-height:150%;font-size:15px'> The QualityGates application must be activated prior to use. For activation a valid SERIAL is essential.<br> " + @"In order to retrieve your license key or the free trial license: <br>"
                    + @"&nbsp;&nbsp;&nbsp;1.&nbsp;Go to our Support site (http://support.vendor.example/support/).<br>" + @"&nbsp;&nbsp;&nbsp;2.&nbsp;Provide your e-mail address and phone.<br>" + @"&nbsp;&nbsp;&nbsp;3.&nbsp;Enter this product key:" + HostName + "<br>You will receive an e-mail including the license key</br></b></font>";

                    // Each save writes one attribute of the current key through the repository
                    // connection string; the placeholder tables and one-column grid definitions
                    // show Err as the only column header.
                    En.SaveObjectAttributeValueToRepository(qgid, "DiffRowsAtoB", ConfigurationSettings.AppSettings["RepConnectionString"].ToString(), "<DocumentElement>    <NoTable>      <NoColumns>Empty</NoColumns>    </NoTable>  </DocumentElement>");
                    En.SaveObjectAttributeValueToRepository(qgid, "DiffRowsAtoBcolumns", ConfigurationSettings.AppSettings["RepConnectionString"].ToString(), "[['myGrid'],[{'id':'LicenseExpired','header':'" + Err + "','width':300,'sortable':true,'dataIndex':'LicenseExpired'}],[{name: 'LicenseExpired'}]]");

                    En.SaveObjectAttributeValueToRepository(qgid, "ResultA", ConfigurationSettings.AppSettings["RepConnectionString"].ToString(), "<DocumentElement>    <NoTable>      <NoColumns>Empty</NoColumns>    </NoTable>  </DocumentElement>");
                    En.SaveObjectAttributeValueToRepository(qgid, "ResultMessage", ConfigurationSettings.AppSettings["RepConnectionString"].ToString(), " " + ResultMessage);
                    En.SaveObjectAttributeValueToRepository(qgid, "ResultAcolumns", ConfigurationSettings.AppSettings["RepConnectionString"].ToString(), "[['myGrid'],[{'id':'Disabled','header':'" + Err + "','width':300,'sortable':true,'dataIndex':'LicenseExpired'}],[{name: 'LicenseExpired'}]]");

                    // Marks the key as failed; the grid and message attributes above carry the
                    // text shown with it.
                    En.SaveObjectAttributeValueToRepository(qgid, "TestFailed", ConfigurationSettings.AppSettings["RepConnectionString"].ToString(), "1");
                }
                // Stays 2 when the form cannot be built or throws, because the inner catch only
                // logs.
                int TestResult = 2;
                // Resetting to "true" makes the form step run whatever the check above found; the
                // failure attributes stay written.
                testres = "true";

                if (testres == "true")
                {
                    try
                    {
                        QualityGateDefinitionForm Main = new QualityGateDefinitionForm(ExternalParams);
                        // The form is shown modally only with no arguments or with "UI" as the
                        // second argument; in other modes it is only constructed, and its
                        // TestResult is read.
                        if (ExternalParams.Count() == 0) { Application.Run(Main); }
                        else if (ExternalParams.Count() > 1 && ExternalParams[1].ToString() == "UI") { Application.Run(Main); }
                        TestResult = Main.TestResult;
                        Main.Dispose();
                    }
                    catch (Exception e1)
                    { WriteToLog Logger1 = new WriteToLog(); Logger1.AddRowToLog("QG_Executer", "OnError", "Error - On Log", "Error:" + e1.Source + e1.Message, -1); }
                }
                try
                {
                    string RefreshDB;

                    // False only for the "ApplicationUI" mode.
                    if (DatabaseRefresh)
                    {
                        RefreshDB = "exec dbo.Sp_App_RefreshDBStat";
                        string RepConnection = System.Configuration.ConfigurationSettings.AppSettings["RepConnectionString"];
                        // Embedded double quotes are escaped because the connection string is
                        // passed inside double quotes as one command-line argument.
                        if (RepConnection != null) { RepConnection = RepConnection.Replace("\"", "\\\""); }
                        // The process is waited for only on folder objects; otherwise Main can
                        // return while it still runs, because disposing the Process object
                        // releases the handle without stopping the process.
                        using (System.Diagnostics.Process RefreshDB_exe = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = "executeQuery.exe",
                            Arguments = (char)34 + RepConnection + (char)34 + " " + (char)34 + RefreshDB + (char)34,    // exe parameters
                            UseShellExecute = false,
                            RedirectStandardOutput = true

                        }))
                            if(objtypename == "QualityGates Folder")
                            {RefreshDB_exe.WaitForExit();}
                    }
                }
                catch(Exception e1)
                { WriteToLog Logger1 = new WriteToLog(); Logger1.AddRowToLog("QG_Executer", "OnError", "Error - DB Refresh", "Error:" + e1.Source + e1.Message, -1); }

                // Becomes the process exit code.
                return TestResult;

            }
            catch (Exception e2)
            {

                string W1 = "Catch AddRowToLog:" + e2.Message;
                string ExceptionDescription = DateTime.Now.Hour + ":" + DateTime.Now.Minute + ":" + DateTime.Now.Second + "\t" + "Error" + "\t" + W1 + "\t" + e2.Message.ToString() + "\n";
                // The file name joins year and month without padding, so months one to nine add a
                // single digit; the writer appends.
                TextWriter rw3 = new StreamWriter("log" + @"_" + DateTime.Now.Date.Year.ToString() + DateTime.Now.Date.Month.ToString() + ".txt", true);
                rw3.Write(ExceptionDescription);
                rw3.Close();
                WriteToLog Logger1 = new WriteToLog();
                Logger1.AddRowToLog("QG_Executer", "OnError", "Error - Start", "Error:" + e2.Source + e2.Message, -1);
                // Code 3 tells callers that startup failed, as distinct from the form's own
                // results.
                return 3;
            }               
        }

    }
}
