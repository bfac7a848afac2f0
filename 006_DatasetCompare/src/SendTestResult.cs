/*
 * Builds and sends an HTML e-mail that reports a stored test result read from a SQL repository,
 * whose connection string comes from app settings. SendResults runs three steps in a fixed order.
 * Set_Smtp loads SMTP host, port, sender and login. Set_MailBody loads the test's attributes,
 * fills the #...# placeholders of an HTML template, optionally writes a CSV of result rows, and
 * chooses and domain-filters the recipients. SendMail then sends using the instance fields those
 * steps left behind. Each step catches its own errors and logs them through WriteToLog instead of
 * throwing, so a failed step leaves later steps working on defaults.
 */
namespace DatasetCompare {
    using System;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Data.SqlClient;
    using System.Data;
    using System.Configuration;
    using System.Net.Mail;
    using QGExecuter.Functional_Modules;

    /// <summary>
    /// Keeps all mail state in instance fields, so one instance serves one report; once
    /// AllowSendMail is cleared, later SendResults calls on the same instance do nothing.
    /// </summary>
    internal class SendTestResult 
    {
        /// <summary>
        /// App settings are read once, when the instance is constructed; MaxRowsInMail stays a
        /// string and is converted again for each row in ConvertToHtmlFile.
        /// </summary>
        private string RepositoryConnectionString = ConfigurationSettings.AppSettings["RepConnectionString"];
        private string MaxRowsInMail = ConfigurationSettings.AppSettings["MaxRowsInMail"];
        private string urlPlatformPath = ConfigurationSettings.AppSettings["urlPlatformPath"];
        /// <summary>
        /// Set_Smtp and Set_MailBody each replace ObjectsDS with a new DataSet before filling it,
        /// so neither step sees the other's rows.
        /// </summary>
        DataSet AttributesDS;
        DataSet ObjectsDS;
        DataSet Result;
        /// <summary>
        /// Set_Smtp and Set_MailBody write the mail fields and SendMail reads them; if a step fails
        /// partway, whatever was already stored here is what gets sent.
        /// </summary>
        private string Mail_Sender = "";
        private string Mail_Recipients = "";
        private string Mail_Subject = "";
        private string Mail_Body = "";
        private string Mail_Importance = "";
        private bool Mail_IsBodyHtml = true;
        /// <summary>
        /// Links two steps: when this is "on", Set_MailBody writes the CSV file and SendMail
        /// attaches a file with the same name.
        /// </summary>
        private string attachExel = "";
        private bool Mail_SentSuccessfully = true;
        private string Mail_SentStatus = "Sent Successfully";
        /// <summary>
        /// HTML_Total is the working template; Set_MailBody replaces each #Name# marker in place as
        /// it learns values, and the finished text becomes the mail body.
        /// </summary>
        private string HTML_Total = "";
        private string HTML_Header = "";
        private string HTML_Details = "";
        private string HTML_DataTable = "";
        private string HTML_Queries = "";
        private string HTML_Footer = "";
        private string Smtp_ClientStr = "";
        /// <summary>
        /// Kept when the mail settings object has no Port attribute.
        /// </summary>
        private int Smtp_PortStr = 25;
        private string Smtp_UserStr = "";
        private string Smtp_PasswordStr = "";
        /// <summary>
        /// Starts true and is cleared only by the result-unchanged check in Set_MailBody.
        /// </summary>
        private bool AllowSendMail = true;

        /// <summary>
        /// Reads name/value attribute rows and copies the recognised ones into the SMTP and sender
        /// fields; names it does not recognise are ignored. A Port value that is not an integer
        /// throws inside the loop, so rows after it are not read and Message 113 is logged.
        /// </summary>
        private void Set_Smtp()
        {
            try
            {
                SqlConnection dcRep = new SqlConnection(RepositoryConnectionString);
                ObjectsDS = new DataSet("Objects");


                // The subquery picks the lowest ObjectKey among objects typed Admin.mail, so when
                // several exist only that one supplies the settings; only attribute rows with
                // EnvironmentKey -1 are read.
                SqlDataAdapter daTests = new SqlDataAdapter("SELECT      ObjectAttrName, ObjectAttrValue " +
                        "FROM      ObjectAttributes " +
                        "WHERE    EnvironmentKey = -1 And ObjectKey IN (SELECT  min(ObjectKey) FROM Objects Where ObjectTypeName = 'Admin.mail')"
                        , dcRep);
                // Maps the adapter's default table name so the filled table is called ObjectsDS;
                // the loop reads it by index 0.
                daTests.TableMappings.Add("Table", "ObjectsDS");
                daTests.Fill(ObjectsDS);
                foreach (DataRow Member in (ObjectsDS.Tables[0]).Rows)
                {
                    // Names are compared case-sensitively, and when a name appears in more than
                    // one row the last row read wins.
                    if (Member["ObjectAttrName"].ToString() == "SMTP")
                    {
                        Smtp_ClientStr = Member["ObjectAttrValue"].ToString();
                    }
                    if (Member["ObjectAttrName"].ToString() == "Port")
                    {
                        Smtp_PortStr = Convert.ToInt32(Member["ObjectAttrValue"].ToString());
                    }
                    if (Member["ObjectAttrName"].ToString() == "Mail_Sender")
                    {
                        Mail_Sender = Member["ObjectAttrValue"].ToString();
                    }
                    if (Member["ObjectAttrName"].ToString() == "LoginName")
                    {
                        Smtp_UserStr = Member["ObjectAttrValue"].ToString();
                    }
                    if (Member["ObjectAttrName"].ToString() == "Password")
                    {
                        Smtp_PasswordStr = Member["ObjectAttrValue"].ToString();

                    }

                }

            }
            catch (Exception caughtException)
            {
                Mail_SentSuccessfully = false;
                Mail_SentStatus = caughtException.Message;
                WriteToLog wtl = new WriteToLog();
                wtl.AddRowToLog("QG_Executer", "OnError", "Set_MailBody", "Message 113: Mail_SentSuccessfully Status = " + Mail_SentSuccessfully + " Mail Sent Status: " + Mail_SentStatus, -1);
            }

        }

        private static bool IsRecipientInDomain(string recipient, string domain)
        {
            string host;
            try
            {
                // MailAddress also accepts "Name <address>" forms and takes the host from the
                // address part; an address that cannot be parsed raises FormatException or
                // ArgumentException, and both count as not allowed.
                host = new MailAddress(recipient.Trim()).Host;
            }
            catch (FormatException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }
            // An empty entry, such as the one produced by a trailing ';' in the domain list,
            // matches no host.
            string allowed = domain.Trim().TrimStart('@');
            if (allowed == "")
            {
                return false;
            }
            return host.Equals(allowed, StringComparison.OrdinalIgnoreCase)
                || host.EndsWith("." + allowed, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Wraps String.Replace so that a null template is rejected. Every occurrence is replaced,
        /// so a marker used twice, such as #ObjectKey#, is filled in both places; an empty Old
        /// still makes Replace throw.
        /// </summary>
        public static string HtmlReplace(string html, string Old, string New)
        {
            if (html == null)
            {
                throw new ArgumentNullException("html");
            }

            return html.Replace(Old, New);
        }
        /// <summary>
        /// Writes the table as comma-separated text, overwriting any existing file at strFilePath.
        /// Columns whose caption is _id, _parent or one of the Internal bookkeeping names are left
        /// out.
        /// </summary>
        public void CreateCSVFile(DataTable dt, string strFilePath)
        {
            #region Export Grid to CSV

            // Create the CSV file to which grid data will be exported.
            StreamWriter sw = new StreamWriter(strFilePath, false);
            // First we will write the headers.
            int iColCount = dt.Columns.Count;
            for (int i = 0; i < iColCount; i++)
            {
                if (dt.Columns[i].Caption != "_id" && dt.Columns[i].Caption != "_parent" && dt.Columns[i].Caption != "InternalRowType" &&
                    dt.Columns[i].Caption != "InternalCompareResult" && dt.Columns[i].Caption != "InternalKey" && dt.Columns[i].Caption != "InternalIsLeaf")
                {
                    sw.Write(dt.Columns[i]);
                    if (i < iColCount - 1)
                    {
                        sw.Write(",");
                    }
                }
            }
            // The header line and each data line end with the writer's NewLine.
            sw.Write(sw.NewLine);

            // Now write all the rows.
            foreach (DataRow dr in dt.Rows)
            {
                for (int i = 0; i < iColCount; i++)
                {
                    if (dt.Columns[i].Caption != "_id" && dt.Columns[i].Caption != "_parent" && dt.Columns[i].Caption != "InternalRowType" &&
                        dt.Columns[i].Caption != "InternalCompareResult" && dt.Columns[i].Caption != "InternalKey" && dt.Columns[i].Caption != "InternalIsLeaf")
                    {
                        // A DBNull cell leaves the field empty, but the comma after it is still
                        // written.
                        if (!Convert.IsDBNull(dr[i]))
                        {
                            // A value with a comma, quote or line break is quoted, its quotes doubled.
                            string value = HtmlRemoval.StripTagsRegex(dr[i].ToString());
                            // Each value is passed through HtmlRemoval.StripTagsRegex before the
                            // quoting check. Example: the text a"b,c is written as "a""b,c", while
                            // abc is written unquoted.
                            sw.Write(value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value);
                        }
                        if (i < iColCount - 1)
                        {
                            sw.Write(",");
                        }
                    }
                }
                sw.Write(sw.NewLine);
            }
            // Closing flushes the buffered text, so the file SendMail attaches holds every row.
            sw.Close();
            #endregion
        }

        /// <summary>
        /// Loads every attribute of the test with key ObjectKey and fills the template from them.
        /// The "value" attribute holds an XML settings document that switches the CSV attachment,
        /// sample table and queries on or off and supplies the success and failure recipient lists.
        /// Marker replacements depend on values gathered across all rows, so most of them happen
        /// after the row loop. Any exception escaping the inner try is logged as Message 111, and
        /// SendMail still runs on whatever state was reached.
        /// </summary>
        private void Set_MailBody(int ObjectKey)
        {
            try
            {
                SqlConnection dcRep = new SqlConnection(RepositoryConnectionString);
                ObjectsDS = new DataSet("Objects");
                DataSet OBJATTDS = new DataSet("Objects");
                AttributesDS = new DataSet("Attributes");
                Result = new DataSet("Result");
                // Link target for the test: the #ObjectKey#, #TestType# and #TestName# markers in
                // the query string are filled by the same replacements that fill the body.
                string urlPlatformQry = urlPlatformPath + "?object_id=#ObjectKey#&object_type=#TestType#&object_name=#TestName#&icon=modules/QualityGates/images/RowByRow.png" +
                                      "&userName=fromMail&project_id=15104&readonly=false&readonlyForEnvironment=true&";

                HTML_Total = "<html>\r\n<head>\r\n<style>\r\nbody {\r\n  font-family: Verdana, sans-serif;\r\n  font-size: 0.8em;\r\n  color:#484848;\r\n}\r\nh1, h2, h3 { font-family: \"Trebuchet MS\", Verdana, sans-serif; margin: 0px; }\r\nh1 { font-size: 1.2em; }\r\nh2, h3 { font-size: 1.1em; }\r\na, a:link, a:visited { color: #2A5685;}\r\na:hover, a:active { color: #c61a1a; }\r\na.wiki-anchor { display: none; }\r\nhr {\r\n  width: 100%;\r\n  height: 1px;\r\n  background: #ccc;\r\n  border: 0;\r\n}\r\n.footer {\r\n  font-size: 0.8em;\r\n  font-style: italic;\r\n}\r\n</style>\r\n</head>\r\n<body>\r\nQuality Gate ##ObjectKey# #Result#\r\n\r\n<br><br>Description: #Description#\r\n\r\n<br><br>Action:\r\n    <li>#Action#</li>\r\n\r\n\r\n<hr />\r\n<h1><a href=\"" + urlPlatformQry + "\">#TestName#  (##ObjectKey#) Current Result</a></h1>\r\n<ul>\r\n<li>TestType: #TestType#</li>\r\n<li>Author: #Author#</li>\r\n<li>Created: #Created#</li>\r\n<li>Result: #Result#</li>\r\n<li>Priority: #Severity#</li>\r\n<li>Duration: #Duration#</li>\r\n\r\n</ul>\r\n<hr />\r\n\r\n\r\n\r\n\r\n#DataTable Here#\r\n\r\n\r\n\r\n#Queries Here#\r\n\r\n<hr>\r\n<span class=\"footer\"><p>You have received this notification because you have either subscribed to it, or are involved in it.<br />\r\nTo change your notification preferences, go to my account</p></span>\r\n</hr>\r\n\r\n</body>\r\n</Html>";
                // Every replacement below targets markers in this template; a marker that is never
                // replaced stays as literal text, for example #Duration# when the test has no
                // txtDurationCompAtoBPerc attribute.
                HTML_Total = "<html>\r\n<head>\r\n<style>\r\nbody {\r\n  font-family: Verdana, sans-serif;\r\n  font-size: 0.8em;\r\n  color:#484848;\r\n}\r\nh1, h2, h3 { font-family: \"Trebuchet MS\", Verdana, sans-serif; margin: 0px; }\r\nh1 { font-size: 1.2em; }\r\nh2, h3 { font-size: 1.1em; }\r\na, a:link, a:visited { color: #2A5685;}\r\na:hover, a:active { color: #c61a1a; }\r\na.wiki-anchor { display: none; }\r\nhr {\r\n  width: 100%;\r\n  height: 1px;\r\n  background: #ccc;\r\n  border: 0;\r\n}\r\n.footer {\r\n  font-size: 0.8em;\r\n  font-style: italic;\r\n}\r\n</style>\r\n</head>\r\n<body>\r\nQuality Gate ##ObjectKey# #Result#\r\n\r\n<br><br>Description: #Description#\r\n\r\n<br><br>Action:\r\n    <li>#Action#</li>\r\n\r\n\r\n<hr />\r\n<h1><a href=\"" + urlPlatformQry + "\">#TestName#  (##ObjectKey#) Current Result</a></h1>\r\n<ul>\r\n<li>TestType: #TestType#</li>\r\n<li>Author: #Author#</li>\r\n<li>Created: #Created#</li>\r\n<li>Result: #Result#</li>\r\n<li>Priority: #Severity#</li>\r\n<li>Duration: #Duration#</li>\r\n\r\n</ul>\r\n<hr />\r\n\r\n\r\n\r\n\r\n#Message#\r\n<hr />\r\n\r\n\r\n\r\n\r\n#DataTable Here#\r\n\r\n\r\n\r\n#MissingKeys Here#\r\n\r\n\r\n#Queries Here#\r\n\r\n<hr>\r\n<span class=\"footer\"><p>You have received this notification because you have either subscribed to it, or are involved in it.<br />\r\nTo change your notification preferences, go to my account</p></span>\r\n</hr>\r\n\r\n</body>\r\n</Html>";


                string testname = "";
                string TestType = "";
                string TestFailed = "";
                string TestStopped = "";
                string Isvisible = "";
                string sendmailif = "";
                string mailonfailure = "";
                string mailonsuccess = "";
                string TestQuery = "";
                string OtherQuery = "";
                string adddataresult = "";
                string addtestqueries = "";
                string strSendWhenChanges = "";
                string ResultChanged = "";
                string MayNotSendResultChanges = "";
                string ResultMessage = "";
                int cnt = OBJATTDS.Tables.Count;

                // Returns one row per non-empty attribute name of the test in environment -1. Each
                // row repeats the test's name, type and audit columns, so row 0 supplies the
                // header fields.
                SqlDataAdapter daObjects = new SqlDataAdapter("Select a.ObjectName TestName " +
                                      ",a.ObjectTypeName TestType " +
                                      ",a.CreatedBy,a.CreatedDate,a.ModifiedBy,a.ModifiedDate, b.* " +
                                      "From dbo.Objects a inner join ObjectAttributes b " +
                                      "on a.ObjectKey = b.ObjectKey " +
                                      "Where len(ObjectAttrName)>0 and EnvironmentKey = -1 and a.ObjectKey =    " + ObjectKey.ToString()
                                                     , dcRep);
                string missingKeys = "";
                string tableMail = "";
                daObjects.TableMappings.Add("Table", "ObjectsDS");
                daObjects.Fill(ObjectsDS);
                if (ObjectsDS.Tables.Count > 0)
                {
                    HTML_Total = HtmlReplace(HTML_Total, "#ObjectKey#", ObjectKey.ToString());
                    HTML_Total = HtmlReplace(HTML_Total, "#TestName#", ObjectsDS.Tables[0].Rows[0]["TestName"].ToString());
                    HTML_Total = HtmlReplace(HTML_Total, "#TestType#", ObjectsDS.Tables[0].Rows[0]["TestType"].ToString());
                    HTML_Total = HtmlReplace(HTML_Total, "#Author#", ObjectsDS.Tables[0].Rows[0]["CreatedBy"].ToString());
                    HTML_Total = HtmlReplace(HTML_Total, "#Created#", ObjectsDS.Tables[0].Rows[0]["CreatedDate"].ToString());
                    testname = ObjectsDS.Tables[0].Rows[0]["TestName"].ToString();


                    // missingKeys is checked by its own if; every other name goes through the
                    // else-if chain, where only the first matching branch runs.
                    foreach (DataRow Member in (ObjectsDS.Tables[0]).Rows)
                    {
                        if (Member["ObjectAttrName"].ToString() == "missingKeys")
                        {
                            missingKeys = Member["ObjectAttrValue"].ToString();
                        }
                        if (Member["ObjectAttrName"].ToString() == "TestFailed")
                        {
                            TestFailed = Member["ObjectAttrValue"].ToString();
                        }
                        else if (Member["ObjectAttrName"].ToString() == "ProcessStopped")
                        {
                            TestStopped = Member["ObjectAttrValue"].ToString();
                        }
                        else if (Member["ObjectAttrName"].ToString() == "ResultMessage")
                        {
                            ResultMessage = Member["ObjectAttrValue"].ToString();
                        }
                        else if (Member["ObjectAttrName"].ToString() == "objecttypename")
                        {
                            TestType = Member["ObjectAttrValue"].ToString();
                        }
                        else if (Member["ObjectAttrName"].ToString() == "DiffRowsAtoB")
                        {
                            // DiffRowsAtoB holds XML of the differing rows; it is parsed later for
                            // the CSV file and the sample table.
                            HTML_DataTable = Member["ObjectAttrValue"].ToString();
                        }
                        else if (Member["ObjectAttrName"].ToString() == "ResultA")
                        {
                            MayNotSendResultChanges = Member["ObjectAttrValue"].ToString();
                        }
                        else if (Member["ObjectAttrName"].ToString() == "tableForMail")
                        {
                            tableMail = Member["ObjectAttrValue"].ToString();
                        }
                        else if (Member["ObjectAttrName"].ToString() == "txtDurationCompAtoBPerc")
                        {
                            HTML_Total = HtmlReplace(HTML_Total, "#Duration#", Member["ObjectAttrValue"].ToString().Substring(0, Member["ObjectAttrValue"].ToString().Length));
                        }
                        else if (Member["ObjectAttrName"].ToString() == "ResultChanged")
                        {
                            ResultChanged = Member["ObjectAttrValue"].ToString();
                        }
                        else if (Member["ObjectAttrName"].ToString() == "value")
                        {
                            // The "value" attribute is an XML settings document. ReadXml adds its
                            // tables to AttributesDS, and only the first row of the first table is
                            // read; a column that is absent leaves its local variable as "".
                            AttributesDS.ReadXml(new System.IO.StringReader(Member["ObjectAttrValue"].ToString()));
                            try
                            {
                                // Isvisible becomes "Yes" when the checkbox column exists and
                                // holds anything other than "1", including an empty value.
                                if (AttributesDS.Tables[0].Columns.Contains("checkboxIsvisibleDataSet2"))
                                {
                                    if (AttributesDS.Tables[0].Rows[0]["checkboxIsvisibleDataSet2"].ToString() != "1")
                                    {
                                        Isvisible = "Yes";
                                    }
                                }
                                if (AttributesDS.Tables[0].Columns.Contains("sendmailif"))
                                {
                                    sendmailif = AttributesDS.Tables[0].Rows[0]["sendmailif"].ToString();
                                }
                                if (AttributesDS.Tables[0].Columns.Contains("mailonfailure"))
                                {
                                    mailonfailure = AttributesDS.Tables[0].Rows[0]["mailonfailure"].ToString();
                                }
                                if (AttributesDS.Tables[0].Columns.Contains("mailonsuccess"))
                                {
                                    mailonsuccess = AttributesDS.Tables[0].Rows[0]["mailonsuccess"].ToString();
                                }
                                if (AttributesDS.Tables[0].Columns.Contains("QG_GeneratedQuery_DatasetA"))
                                {
                                    TestQuery = AttributesDS.Tables[0].Rows[0]["QG_GeneratedQuery_DatasetA"].ToString();
                                }
                                if (AttributesDS.Tables[0].Columns.Contains("QG_GeneratedQuery_DatasetB"))
                                {
                                    OtherQuery = AttributesDS.Tables[0].Rows[0]["QG_GeneratedQuery_DatasetB"].ToString();
                                }
                                if (AttributesDS.Tables[0].Columns.Contains("attachExel"))
                                {
                                    attachExel = AttributesDS.Tables[0].Rows[0]["attachExel"].ToString();
                                }
                                if (AttributesDS.Tables[0].Columns.Contains("adddataresult"))
                                {
                                    adddataresult = AttributesDS.Tables[0].Rows[0]["adddataresult"].ToString();
                                }
                                if (AttributesDS.Tables[0].Columns.Contains("addtestqueries"))
                                {
                                    addtestqueries = AttributesDS.Tables[0].Rows[0]["addtestqueries"].ToString();
                                }
                                if (AttributesDS.Tables[0].Columns.Contains("SendWhenChanges"))
                                {
                                    strSendWhenChanges = AttributesDS.Tables[0].Rows[0]["SendWhenChanges"].ToString();
                                }
                                if (AttributesDS.Tables[0].Columns.Contains("sevirity"))
                                {
                                    HTML_Total = HtmlReplace(HTML_Total, "#Severity#", AttributesDS.Tables[0].Rows[0]["sevirity"].ToString());
                                }

                                if (AttributesDS.Tables[0].Columns.Contains("Description"))
                                {
                                    HTML_Total = HtmlReplace(HTML_Total, "#Description#", AttributesDS.Tables[0].Rows[0]["Description"].ToString());
                                }
                            }
                            catch (Exception caughtException)
                            {
                                // A failure while reading settings is logged as Message 110 and
                                // the row loop continues, keeping the settings read before the
                                // failure.
                                WriteToLog wtl = new WriteToLog();
                                wtl.AddRowToLog("QG_Executer", "OnError", "Set_MailBody", "Message 110:" + caughtException.Message, -1);
                            }
                        }
                    }
                }

                // Filled after the loop, because the ResultMessage row can appear anywhere among
                // the attributes.
                HTML_Total = HtmlReplace(HTML_Total, "#Message#", ResultMessage.ToString());
                // Skips the mail when the run reports ResultChanged "0" and sendmailif is "on".
                // Returning here leaves Mail_Recipients unchanged, which is empty on a fresh
                // instance, so SendMail sends nothing; clearing AllowSendMail blocks later
                // SendResults calls on this instance.
                if (ResultChanged == "0" && sendmailif == "on")
                {
                    AllowSendMail = false;
                    return;
                }
                // When the second dataset is hidden, tableForMail replaces DiffRowsAtoB as the
                // result table, except for the two named test types or when tableForMail is empty.
                if (Isvisible == "Yes")
                {
                    if (TestType != "Referential Integrity With Complete" && TestType != "KPI Validation" && tableMail != "")
                    {
                        HTML_DataTable = tableMail;
                    }
                }
                // The CSV is written under a relative name in the current directory, for example
                // Excel42.csv for key 42; SendMail opens the same name.
                if (attachExel == "on")
                {

                    DataSet xmlresult = new DataSet("Result");
                    xmlresult.ReadXml(new System.IO.StringReader(HTML_DataTable));
                    if (xmlresult.Tables.Count > 0)
                    {

                        CreateCSVFile(xmlresult.Tables[0], "Excel" + ObjectKey + ".csv");
                    }
                    else {
                        // When the result XML yields no table, a one-row table with a
                        // SystemMessage column reading "No Rows Returned" is written instead, so
                        // the attachment still exists.
                        xmlresult.ReadXml(new System.IO.StringReader("<DocumentElement>" +
  "<DiffRowsAtoB>" +
"<SystemMessage>No Rows Returned</SystemMessage>" +
  "</DiffRowsAtoB>" +
"</DocumentElement>"));
                        CreateCSVFile(xmlresult.Tables[0], "Excel" + ObjectKey + ".csv");

                    }

                }
                // Missing keys are shown only for KPI Validation tests; otherwise the marker is
                // blanked so it does not appear in the mail.
                if (TestType == "KPI Validation" && missingKeys != "")
                {
                    DataSet xmlMissingKeys = new DataSet("Result");
                    xmlMissingKeys.ReadXml(new System.IO.StringReader(missingKeys));
                    if (xmlMissingKeys.Tables.Count > 0)
                    {
                        HTML_Total = HtmlReplace(HTML_Total, "#MissingKeys Here#", "<br><h1>Missing Keys:</h1>" + ConvertToHtmlFile(xmlMissingKeys.Tables[0]));
                    }
                    else
                    {
                        HTML_Total = HtmlReplace(HTML_Total, "#MissingKeys Here#", "");
                    }
                }
                else
                {
                    HTML_Total = HtmlReplace(HTML_Total, "#MissingKeys Here#", "");
                }
                if (adddataresult == "on")
                {
                    // KPI Validation tests show the tableForMail rows; other types show
                    // HTML_DataTable, which holds DiffRowsAtoB or the tableForMail substitute
                    // chosen above.
                    if (TestType == "KPI Validation")
                    {
                        Result.ReadXml(new System.IO.StringReader(tableMail));
                    }
                    else
                    {
                        Result.ReadXml(new System.IO.StringReader(HTML_DataTable));
                    }
                    if (Result.Tables.Count > 0)
                    {
                        // ConvertToHtmlFile writes at most MaxRowsInMail data rows.
                        HTML_Total = HtmlReplace(HTML_Total, "#DataTable Here#", "<br><h1>Sample Result:</h1>" + ConvertToHtmlFile(Result.Tables[0]));
                    }
                    else
                    {
                        HTML_Total = HtmlReplace(HTML_Total, "#DataTable Here#", "<br><h1>Sample Result: Empty Result</h1>");

                    }
                }
                else
                {
                    HTML_Total = HtmlReplace(HTML_Total, "#DataTable Here#", "");
                }
                // Query A is listed whenever queries are enabled; Query B is added only when the
                // second dataset is visible. Both query texts go into the HTML as they are.
                if (addtestqueries == "on" && TestType != "Referential Integrity With Complete")
                {
                    string QueriesTd = "";
                    QueriesTd = "<hr><br><h1>Source Queries:</h1>  Query A:<br>" + TestQuery + "<br> ";
                    if (Isvisible != "Yes")
                    {
                        QueriesTd = QueriesTd + "Query B:<br>" + OtherQuery;
                    }
                    HTML_Total = HtmlReplace(HTML_Total, "#Queries Here#", QueriesTd) + "</hr>";
                }
                else
                {
                    HTML_Total = HtmlReplace(HTML_Total, "#Queries Here#", "");
                }

                // TestStopped and TestFailed hold integer text, and any value above zero counts as
                // stopped or failed. If either was never set, Convert.ToInt32 of "" throws
                // FormatException, which the outer catch logs before any recipients are chosen.
                if (Convert.ToInt32(TestStopped) > 0)
                {
                    HTML_Total = HtmlReplace(HTML_Total, "#Action#", " The Process was stopped");
                }
                else
                {
                    HTML_Total = HtmlReplace(HTML_Total, "#Action#", " The Process was not stopped");
                }

                if (Convert.ToInt32(TestFailed) > 0)
                {
                    HTML_Total = HtmlReplace(HTML_Total, "#Result#", "<font color='red'><b>Failed!</b></font>");
                }
                else
                {
                    HTML_Total = HtmlReplace(HTML_Total, "#Result#", "<font color='green'><b>Finished Successfully!</b></font>");
                }

                // Example: test "Sales" with key 42 that failed gets the subject "Sales [#42]
                // (Failed!)" and the mailonfailure list.
                Mail_Subject = testname + " [#" + ObjectKey + "]";
                if (Convert.ToInt32(TestFailed) > 0)
                {
                    Mail_Subject = Mail_Subject + " (Failed!)";
                    Mail_Recipients = mailonfailure;
                }
                else if (Convert.ToInt32(TestFailed) == 0)
                {
                    Mail_Recipients = mailonsuccess;
                }

                //Only send to mails that have been approved
                SsasOlapCompare Helper = new SsasOlapCompare();
                // The allowed-domain list is read from an attribute with this exact name, and the
                // first returned row's value is used.
                string allowedDomainsQuery = "select ObjectAttrValue from objectattributes where objectattrname = 'Allowed Domains(Empty or Domain1.com;Domain2.com)'";
                DataTable AllowedMailUsers = new DataTable();
                AllowedMailUsers = Helper.executeQuery(allowedDomainsQuery, RepositoryConnectionString);
                string allowedDomains = AllowedMailUsers.Rows[0][0].ToString();
                string[] domains = allowedDomains.Split(';');
                string[] arrayRecipients = Mail_Recipients .Split(',');
                    
                // An empty allowed list turns filtering off and keeps every recipient; if no
                // recipient matches, Mail_Recipients ends as "" and SendMail skips sending.
                if (allowedDomains != "") { 
                Mail_Recipients = "";
                for (int i = 0; i < arrayRecipients.Length; i++)
                {
                    Boolean InAllowedDomain = false;
                    for (int j = 0; j < domains.Length; j++) { 
                        if(IsRecipientInDomain(arrayRecipients[i].ToString(), domains[j].ToString()))
                        {
                            InAllowedDomain = true;
                        }
                    }
                    if (InAllowedDomain)
                    {
                        if (Mail_Recipients != "") Mail_Recipients = Mail_Recipients + ",";
                        Mail_Recipients = Mail_Recipients + arrayRecipients[i].ToString();
                    }
                }

                }

            }
            catch (Exception caughtException)
            {
                // Records the failure for this instance; HTML_Total and Mail_Recipients keep
                // whatever values they had reached before the exception.
                Mail_SentSuccessfully = false;
                Mail_SentStatus = caughtException.Message;
                WriteToLog wtl = new WriteToLog();
                wtl.AddRowToLog("QG_Executer", "OnError", "Set_MailBody", "Message 111: Mail_SentSuccessfully Status = " + Mail_SentSuccessfully + " Mail Sent Status: " + Mail_SentStatus, -1);
            }
        }

        //'This function is used to send the email
        //'with the neccessary parameters
        public void SendResults(int ObjectKey)
        {
            // The flag is checked before Set_MailBody can clear it, so within one call the steps
            // run together; clearing it only affects later calls.
            if (this.AllowSendMail)
            {
                // The order matters: Set_MailBody writes the CSV that SendMail attaches, and
                // SendMail reads fields filled by both setters.
                this.Set_Smtp();
                this.Set_MailBody(ObjectKey);
                this.SendMail(ObjectKey);
                this.SendSMS();
            }
        }

        /*****************SendMail()********************	
			This function is used to send the email the
			with the neccessary parameters
		*/
        public void SendMail(int ObjectKey)
        {

            // Any exception while building or sending is logged as Message 112; the MailSent
            // attribute is saved only after client.Send returns.
            try
            {


                using MailMessage oMail = new MailMessage();

                // With an empty recipient list, no message is sent and nothing is logged.
                if (Mail_Recipients.Length > 0)
                {

                    // MailAddressCollection.Add parses a comma-separated list, so Mail_Recipients
                    // may hold several addresses.
                    oMail.To.Add(Mail_Recipients);
                    oMail.Subject = Mail_Subject;
                    oMail.From = new MailAddress(Mail_Sender);
                    oMail.Body = HTML_Total;
                    oMail.IsBodyHtml = Mail_IsBodyHtml;

                    // Credentials are always set from the stored login and password, even when
                    // both are empty strings.
                    SmtpClient client = new SmtpClient(Smtp_ClientStr, Smtp_PortStr);
                    System.Net.NetworkCredential SMTPUserInfo = new System.Net.NetworkCredential(Smtp_UserStr, Smtp_PasswordStr);
                    client.Credentials = SMTPUserInfo;
                    // Any value not matched below, including the initial empty string, gives
                    // Normal priority.
                    if (Mail_Importance == "High")
                    {
                        oMail.Priority = MailPriority.High;
                    }
                    else if (Mail_Importance == "Medium")
                    {
                        oMail.Priority = MailPriority.Normal;
                    }
                    else if (Mail_Importance == "Low")
                    {
                        oMail.Priority = MailPriority.Low;
                    }
                    else
                    {
                        oMail.Priority = MailPriority.Normal;
                    }
                    if (attachExel == "on")
                    {
                        // Opens the file at the same relative path CreateCSVFile used; if the file
                        // is missing, the constructor throws into the catch. The using declaration
                        // disposes oMail at the end of the try block, which also disposes its
                        // attachments.
                        Attachment data = new Attachment("Excel" + ObjectKey + ".csv");
                        oMail.Attachments.Add(data);
                    }


                    client.Send(oMail);
                    string strDetails = "Details: Mail_Recipients=" + Mail_Recipients + " | Mail_Subject=" + Mail_Subject + " | Mail_Sender=" + Mail_Sender + " | HTML_Total=" + HTML_Total + " | Smtp_ClientStr=" + Smtp_ClientStr + " | Smtp_PortStr=" + Smtp_PortStr + " | Smtp_UserStr=" + Smtp_UserStr;
                    WriteToLog wtl = new WriteToLog();
                    wtl.AddRowToLog("QG_Executer", "OnMailSent", "Sent Successfully", "Message 116: " + strDetails, -1, 1);
                    // Stores MailSent as "1" on the test once the SMTP server has accepted the
                    // message.
                    wtl.SaveObjectAttributeToRepository(ObjectKey, "MailSent", "1");
                }

            }
            catch (Exception caughtException)
            {
                Mail_SentSuccessfully = false;
                Mail_SentStatus = caughtException.Message;
                WriteToLog wtl = new WriteToLog();
                wtl.AddRowToLog("QG_Executer", "OnError", "Sent_Mail", "Message 112: Mail_SentSuccessfully Status = " + Mail_SentSuccessfully + " Mail Sent Status: " + Mail_SentStatus, -1);
            }

        }

        public void SendSMS()
        {

        }

        /// <summary>
        /// Renders the table as an HTML table with a bold header row and at most MaxRowsInMail data
        /// rows, for inserting into the mail body.
        /// </summary>
        public string ConvertToHtmlFile(DataTable targetTable)
        {
            if (targetTable == null)
            {
                throw new ArgumentNullException("targetTable");
            }

            StringBuilder htmlTableString = new StringBuilder();

            htmlTableString.Append("<table border='1px' cellpadding='5' cellspacing='0' align='center'");
            htmlTableString.Append("style='border: solid 1px Silver; font-size: x-small;'>");
            htmlTableString.Append("<tr align='left' valign='top'>");


            foreach (DataColumn targetColumn in targetTable.Columns)
            {
                // A column is hidden when its caption is _id or _parent, or contains InternalKey
                // or InternalIsLeaf; InternalRowType and InternalCompareResult are shown under
                // renamed headers.
                if (targetColumn.Caption != "_id" && targetColumn.Caption != "_parent"
                    && !targetColumn.Caption.Contains("InternalIsLeaf\t") && !targetColumn.Caption.Contains("InternalKey")
                    && !targetColumn.Caption.Contains("InternalIsLeaf"))
                {
                    htmlTableString.Append("<td align='Center' valign='top'><b>");
                    if (targetColumn.ColumnName == "InternalRowType")
                    {
                        htmlTableString.Append("Source");
                    }
                    else if (targetColumn.ColumnName == "InternalCompareResult")
                    {
                        htmlTableString.Append("Result");
                    }
                    else
                    {
                        // Example: a column named Total_Sales is shown with the header "Total
                        // Sales".
                        htmlTableString.Append(targetColumn.ColumnName.Replace("_", " "));
                    }

                    htmlTableString.Append("</b></td>");
                }
            }

            htmlTableString.Append("</tr>");

            // j counts every row, so rows past the limit are walked but not written. Example: with
            // MaxRowsInMail "10" and 25 rows, 10 rows appear; if the setting is missing,
            // Convert.ToInt32 of null gives 0 and only the header is written.
            int j = 0;
            foreach (DataRow targetRow in targetTable.Rows)
            {
                if (j < Convert.ToInt32(MaxRowsInMail))
                {
                    htmlTableString.Append("<tr align='left' valign='top'>");

                    foreach (DataColumn targetColumn in targetTable.Columns)
                    {
                        if (targetColumn.Caption != "_id" && targetColumn.Caption != "_parent"
                            && !targetColumn.Caption.Contains("InternalIsLeaf\t") && !targetColumn.Caption.Contains("InternalKey")
                            && !targetColumn.Caption.Contains("InternalIsLeaf"))
                        {
                            htmlTableString.Append("<td align='left' valign='top'>");
                            // Cell text goes in as the value's ToString output, without HTML
                            // encoding; a DBNull value gives an empty cell.
                            htmlTableString.Append(targetRow[targetColumn.ColumnName].ToString());
                            htmlTableString.Append("</td>");
                        }
                    }
                    htmlTableString.Append("</tr>");

                }
                j++;
            }
            htmlTableString.Append("</table>");
            return htmlTableString.ToString();
        }
    }
}
