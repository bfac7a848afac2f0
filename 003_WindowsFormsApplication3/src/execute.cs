/*
 * Runs a flow of shapes stored as XML elements named XML_Serializer_Tag: a test shape runs an
 * external executer process, and a query shape passes or fails on the row count of a query.
 * executeShape runs one shape and colors it red or green. It then recursively runs the shapes
 * named in its on-failure or on-success JSON lists, and after that its on-completion list whatever
 * the outcome. Connection strings and test results come from a SQL Server repository, read by
 * object key, and FillGeneralDataset picks ODBC, SqlClient or OLE DB to run queries. State spans
 * the whole recursive run: TestFailed becomes "1" once any shape fails, and the colors in the
 * shared shapes XML record which shapes have already run.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Xml.Linq;
using System.Data.Odbc;
using System.Data.SqlClient;
using System.Data.OleDb;
using Newtonsoft.Json.Linq;

namespace WindowsFormsApplication3
{
    class execute
    {
        /// <summary>
        /// Key used only to tag log rows; the repository lookups take their own key argument.
        /// </summary>
        int objectkey;
        /// <summary>
        /// Repository connection used by executeShape and SaveTestToLogHistory; the lookup methods
        /// are given a connection string by their caller instead.
        /// </summary>
        string repositoryConnectionString = ExecutionFlowExe.Properties.Settings.Default.RepConnectionString; 
        string executerPath = ExecutionFlowExe.Properties.Settings.Default.executerPath;
        /// <summary>
        /// Starts at "0" and is set to "1" by executeShape when any shape in the run fails; nothing
        /// in this class sets it back to "0".
        /// </summary>
        public string TestFailed = "0";
        /// <summary>
        /// When "1", executeShape first checks whether other shapes that list this one on
        /// completion are still unexecuted; any other value skips that check.
        /// </summary>
        public string flagSink = "1";
        public execute(int objectkey)
        {
            this.objectkey = objectkey;
        }

        /// <summary>
        /// Callers detect a failed query by the presence of a column named "Error", so the message
        /// goes into a one-row table with that single column rather than being thrown.
        /// </summary>
        public DataTable Return_DatatableError(string ErrorMessage)
        {
            WriteToLog q = new WriteToLog();
            q.AddRowToLog("QG_ExecutionFlow", "OnError", "Return_DatatableError", ErrorMessage, objectkey);
            DataTable dt = new DataTable();
            dt.Columns.Add("Error", typeof(string));
            DataRow drr = dt.NewRow();
            drr["Error"] = ErrorMessage;
            dt.Rows.Add(drr);
            return dt;
        }
        public int numOfRows(string connectionString)
        {
            return 0;
        }
        /// <summary>
        /// Runs a SELECT and returns its rows, choosing the driver from the connection string and
        /// Provider; every exception is turned into the error table instead of propagating.
        /// </summary>
        public DataTable FillGeneralDataset(string Query, string ConnectionString, string Provider)
        {
            WriteToLog w = new WriteToLog();
           
            DataTable dt_to_Return = new DataTable();
            try
            {
                // Checked before Provider, so a connection string containing MSDASQL.1 always goes
                // through ODBC, even when Provider says SQLOLEDB.
                if (ConnectionString.IndexOf("MSDASQL.1") >= 0) // Odbc connection
                {
                    using OdbcConnection cnnOdbc = new OdbcConnection(ConnectionString);
                    w.AddRowToLog("QG_ExecutionFlow", "OnQuery", "Open odbc adapter", Query, objectkey);
                    cnnOdbc.Open();
                    OdbcDataAdapter daOdbc = new OdbcDataAdapter(Query, cnnOdbc);
                    daOdbc.Fill(dt_to_Return);
                    cnnOdbc.Close();
                }
                else if (Provider == "SQLOLEDB")
                {
                    using (SqlConnection cnnSql = new SqlConnection(ConnectionString))
                    {
               

                        w.AddRowToLog("QG_ExecutionFlow", "OnQuery", "Open SqlDatAdapter adapter", Query, objectkey);
                        SqlDataAdapter da = new SqlDataAdapter();
                        da.SelectCommand = new SqlCommand(Query, cnnSql);
                        // A CommandTimeout of 0 lets the query run with no time limit.
                        da.SelectCommand.CommandTimeout = 0;
                        da.Fill(dt_to_Return);
                        w.AddRowToLog("QG_ExecutionFlow", "OnInformation", "End Retrieve Data", Query, objectkey);
                    }
                }
                else if (Provider == "OLEDB (Oracle,MySQL,Other)")
                {
                    OleDbDataAdapter da = new OleDbDataAdapter();
                    using OleDbConnection conn = new OleDbConnection();
                    conn.ConnectionString = ConnectionString;
                    conn.Open();
                    da.SelectCommand = new OleDbCommand(Query, conn);
                    da.SelectCommand.CommandTimeout = 0;
                    da.Fill(dt_to_Return);
                    // A result that already has a column named Error is logged as an error;
                    // callers read that column the same way as the error table built in the catch.
                    if (dt_to_Return.Columns.Contains("Error"))
                    {
                        w.AddRowToLog("QG_ExecutionFlow", "OnError", "Error On Retrieve Data", Query, objectkey);
                    }
                    conn.Close();
                    return dt_to_Return; 
                }
            }
            catch (Exception ex)
            {
                w.AddRowToLog("QG_ExecutionFlow", "OnError", "After Run Query ON Adapte", ex.Message + " " + Query, objectkey);
                // The returned message reads "Message 102: <source> - <message>-<query>", so the
                // failing query text reaches the shape's log row.
                dt_to_Return = Return_DatatableError("Message 102: " + ex.Source + " - " + ex.Message + "-" + Query);
            }
            // When neither the ODBC marker nor a known Provider string matches, the table is
            // returned empty with no columns, which callers see as zero rows.
            return dt_to_Return;
        }
        /// <summary>
        /// Looks up the object's attributes for environment -1, parses each attribute named "value"
        /// as XML, and returns the text of column nodeInXML from the first row of the first table;
        /// "" when nothing matches.
        /// </summary>
        public string returnTableFromXMLRepository(int ObjectKey, string nodeInXML, string RepositoryConnectionString)
        {
            DataSet dsXML = new DataSet();
            SqlConnection repositoryConnection = new SqlConnection(RepositoryConnectionString);

            DataSet objectDS = new DataSet("Objects");
            //Get Connection data
            SqlDataAdapter daObject = new SqlDataAdapter("Select a.ObjectName TestName ,a.ObjectTypeName TestType , b.* From dbo.Objects a inner join ObjectAttributes b on a.ObjectKey = b.ObjectKey and a.objectKey =  " + ObjectKey.ToString() + " and environmentKey =  -1 ", repositoryConnection);

            // Maps the adapter's default table name, so the result is the dataset's only table and
            // Tables[0] reads it.
            daObject.TableMappings.Add("Table", "ObjectsDS");
            daObject.Fill(objectDS);

            String ValueXMLStr = "";
            if (objectDS.Tables.Count > 0)
            {
                // An object with no attribute rows returns "" before any XML is read.
                if (objectDS.Tables[0].Rows.Count == 0) return "";
                foreach (DataRow dr_Objects in objectDS.Tables[0].Rows)
                {
                    if (dr_Objects["ObjectAttrName"].ToString() == "value")
                    {
                        // ReadXml is outside the try, so malformed XML throws to the caller; every
                        // "value" row is read into the same DataSet, and the lookup below always
                        // reads the first table and its first row.
                        dsXML.ReadXml(new StringReader(dr_Objects["ObjectAttrValue"].ToString()));
                        try
                        {
                            // When the column is missing, the value from an earlier match, or "",
                            // is kept; a later matching row overwrites an earlier one.
                            if (dsXML.Tables[0].Columns.Contains(nodeInXML))
                                ValueXMLStr = dsXML.Tables[0].Rows[0][nodeInXML].ToString();
                        }
                        catch (Exception ex)
                        {
                            WriteToLog q = new WriteToLog();
                            q.AddRowToLog("QG_ExecutionFlow", "OnError", "SaveTestToLogHistory", "Error On parsing value of xml" + ex.Message, objectkey); 
                        }

                    }
                }
            }
            return ValueXMLStr;

        }
        /// <summary>
        /// Returns the XML of the first attribute named ObjectAttrName for this object in
        /// environment -1, or an element named "Empty" when there is no such row or anything fails.
        /// </summary>
        public XElement returnObjecAttrValueFromRepository(int ObjectKey, string ObjectAttrName, string RepositoryConnectionString)
        {
            XElement emptyXML = new XElement("Empty");
            string pQuery =  "Select a.ObjectName TestName ,a.ObjectTypeName TestType , b.* From dbo.Objects a inner join ObjectAttributes b on a.ObjectKey = b.ObjectKey and a.objectKey =  " + ObjectKey.ToString() + " and environmentKey =  -1 ";
            try
            {
                DataSet dsXML = new DataSet();
                SqlConnection repositoryConnection = new SqlConnection(RepositoryConnectionString);
                DataSet objectDS = new DataSet("Objects");
                //Get Connection data
                SqlDataAdapter daObject = new SqlDataAdapter(pQuery, repositoryConnection);
                daObject.TableMappings.Add("Table", "ObjectsDS");
                daObject.Fill(objectDS);

                if (objectDS.Tables.Count > 0)
                {
                    if (objectDS.Tables[0].Rows.Count == 0) return emptyXML;
                    foreach (DataRow dr_Objects in objectDS.Tables[0].Rows)
                    {
                        if (dr_Objects["ObjectAttrName"].ToString() == ObjectAttrName)
                        {
                            // The first matching row wins; if its value is not well-formed XML,
                            // Parse throws, the catch logs it, and "Empty" is returned.
                            return XElement.Parse(dr_Objects["ObjectAttrValue"].ToString()); 
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteToLog q = new WriteToLog(); 
                // Logged with an extra argument of 3, like SaveTestToLogHistory's error entries.
                q.AddRowToLog("Flow_Executer", "OnError", "QueryError", pQuery + ex.Message, objectkey,3);
            }
            return emptyXML;
        }
        /// <summary>
        /// Same lookup as above but returns the raw attribute text, "" when absent; it has no
        /// catch, so connection or query errors reach the caller.
        /// </summary>
        public string returnObjecAttrValueFromRepositoryString(int ObjectKey, string ObjectAttrName, string RepositoryConnectionString)
        {
            DataSet dsXML = new DataSet();
            SqlConnection repositoryConnection = new SqlConnection(RepositoryConnectionString);

            DataSet objectDS = new DataSet("Objects");
            //Get Connection data
            SqlDataAdapter daObject = new SqlDataAdapter("Select a.ObjectName TestName ,a.ObjectTypeName TestType , b.* From dbo.Objects a inner join ObjectAttributes b on a.ObjectKey = b.ObjectKey and a.objectKey =  " + ObjectKey.ToString() + " and environmentKey =  -1 ", repositoryConnection);

            daObject.TableMappings.Add("Table", "ObjectsDS");
            daObject.Fill(objectDS);

            String ValueXMLStr = "";
            if (objectDS.Tables.Count > 0)
            {
                if (objectDS.Tables[0].Rows.Count == 0) return ValueXMLStr;
                foreach (DataRow dr_Objects in objectDS.Tables[0].Rows)
                {
                    if (dr_Objects["ObjectAttrName"].ToString() == ObjectAttrName)
                    {
                        return dr_Objects["ObjectAttrValue"].ToString();
                    }
                }
            }
            return ValueXMLStr;

        }
        /// <summary>
        /// Returns true when some other shape lists shapeID in its on-completion items and that
        /// shape has not yet been colored, meaning it has not run. Example: A and B both list C;
        /// after A runs green and calls C, B is still uncolored, so C waits; when B finishes and
        /// calls C, both are colored and C runs.
        /// </summary>
        public Boolean havePriviousExecutingObjectOnCompeletionConnection(XElement shapes, string shapeID)
        {
            Boolean returnVal = false; 
            // Every shape element must have id, shapeType and shapeToExecuteOnCompletion children,
            // otherwise reading Value throws.
            foreach (XElement element in shapes.Descendants("XML_Serializer_Tag"))
            {
                string id = element.Element("id").Value.ToString();
                string shapeType = element.Element("shapeType").Value.ToString();
                String shapeToExecuteOnCompletionStr = element.Element("shapeToExecuteOnCompletion").Value.ToString();
                if (shapeToExecuteOnCompletionStr != "")
                {
                    // The lists are JSON of the form {"items":[{"name":"<shape id>"}, ...]}; each
                    // name is a shape id.
                    JObject shapeToExecutOnCompletionInfo = JObject.Parse(shapeToExecuteOnCompletionStr);
                    if (shapeToExecuteOnCompletionStr != "")
                    {
                        foreach (JObject item in shapeToExecutOnCompletionInfo["items"])
                        {
                            string shapeIDExecOnCompletion = item["name"].Value<string>();
                            if (shapeIDExecOnCompletion != "" && shapeIDExecOnCompletion == shapeID)
                            {
                                XElement shapeToHave = getShape(shapes, id);
                                var color = shapeToHave.Element("fillColor").Value.ToString();
                                // Only red and green mark a finished shape; the hex forms are
                                // accepted as the same two colors.
                                if (color != "red" && color != "green" && color != "#00FF00" && color != "#FF0000")
                                {
                                    returnVal = true; 
                                }
                            }
                        }
                    }

                }
            }
            return returnVal; 
        }
        /// <summary>
        /// Runs one shape, records pass or fail as its fillColor and in TestFailed, then recurses
        /// into the follow-up shapes; the return value is always "".
        /// </summary>
        public string executeShape(XElement shapeToExecute, XElement shapes)
        {
            Boolean havePriviousExecutingObjectOnCompeletion = false; 
            String testID = shapeToExecute.Element("testToExecute").Value.ToString();
            String queryToExecute = shapeToExecute.Element("queryToExecute").Value.ToString();
            String shapeToExecuteOnSuccess = shapeToExecute.Element("shapeToExecuteOnSuccess").Value.ToString();
            String shapeToExecuteOnCompletion = shapeToExecute.Element("shapeToExecuteOnCompletion").Value.ToString();
            String shapeIDToExecuteOnFailure = shapeToExecute.Element("shapeIDToExecuteOnFailure").Value.ToString();
            String External_P1 = shapeToExecute.Element("External_P1").Value.ToString();
            String External_P2 = shapeToExecute.Element("External_P2").Value.ToString();
            String shapeID = shapeToExecute.Element("id").Value.ToString();
            String shapeType = shapeToExecute.Element("shapeType").Value.ToString();
            String executeNext = "";
            WriteToLog w = new WriteToLog(); 
            if(flagSink == "1")
            {
                havePriviousExecutingObjectOnCompeletion = havePriviousExecutingObjectOnCompeletionConnection(shapes, shapeID); 
            }
            // A waiting shape returns without coloring itself or running anything further; the
            // last predecessor to finish reaches it again through its own completion list.
            if(havePriviousExecutingObjectOnCompeletion)
            {
                return ""; // return because there are no more then one shape connetec into this shape that might execute this shape -
            }
            if (shapeType == "testShape")
            {
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = executerPath;
                // Example: testID "42", External_P1 "a" and External_P2 "b" give the arguments "42
                // Application -1 a b".
                startInfo.Arguments = testID + " Application -1 " + External_P1 + " " + External_P2;
                // Set UseShellExecute to false for redirection.
                startInfo.UseShellExecute = false;
                startInfo.RedirectStandardOutput = true;
                using (Process p = Process.Start(startInfo)) // testID + " Application -1 "
                {
                    p.StandardOutput.ReadToEnd(); // read to its end, else the executer blocks once the pipe is full
                    p.WaitForExit();
                    // The executer reports its outcome through the test object's "TestFailed"
                    // attribute, read after the process exits. "1" means failed and "0" passed;
                    // any other value leaves executeNext at that value, so neither the failure nor
                    // the success list runs, only the completion list.
                    executeNext = returnObjecAttrValueFromRepositoryString(Int32.Parse(testID), "TestFailed", repositoryConnectionString);
                    if (executeNext == "1")
                    {
                        shapeToExecute.SetElementValue("fillColor", "red");
                    }
                    if (executeNext == "0") shapeToExecute.SetElementValue("fillColor", "green"); 
                }

            }
            if (shapeType == "queryShape")
            {
                try
                {
                    // A query shape passes unless one of the checks below marks it failed.
                    executeNext = "0";
                    int failWhenNumOfRows = 0;
                    String failWhenNumOfRowsStr = shapeToExecute.Element("failWhenNumOfRowsGraterLowerEqual").Value.ToString();
                    try
                    {
                        failWhenNumOfRows = Int32.Parse(failWhenNumOfRowsStr);
                    }
                    catch (Exception exParse)
                    {
                        // When the threshold does not parse, it stays 0 and the row-count checks
                        // still run against 0.
                        w.AddRowToLog("QG_ExecutionFlow", "OnError", "Return_DatatableError", "Could not parse failWhenNumOfRowsGraterLowerEqualStr to int", objectkey); 
                    }
                    String failWhenCombo = shapeToExecute.Element("failWhenCombo").Value.ToString();
                    String queryDataSourceID = shapeToExecute.Element("queryDataSourceID").Value.ToString();
                    // The query's connection string is the "Connection String" attribute of the
                    // data-source object named by queryDataSourceID.
                    string conenctionStringQuery = returnObjecAttrValueFromRepositoryString(Int32.Parse(queryDataSourceID), "Connection String", repositoryConnectionString); ;
                    // The provider label is fixed, so the query runs through ODBC when the
                    // connection string contains MSDASQL.1 and through OLE DB otherwise.
                    DataTable dtRepQueryResult = FillGeneralDataset(queryToExecute, conenctionStringQuery, "OLEDB (Oracle,MySQL,Other)");
                    if (dtRepQueryResult.Columns.Contains("Error"))
                    {
                        string errMsg = ""; 
                        try
                        {
                            errMsg = dtRepQueryResult.Rows[0][0].ToString();
                        }
                        catch
                        {

                        }
                        w.AddRowToLog("QG_ExecutionFlow", "OnError", "Return_DatatableError", "Custom Query Have Error " + errMsg, objectkey); 
                        executeNext = "1"; // the error row is no result row: the shape fails
                    }
                    // Example: failWhenCombo "Greater", threshold 0 and a query returning 3 rows
                    // gives 3 > 0, so the shape fails; with "Equal" and 0, an empty result fails
                    // it. Any other combo value never fails on row count.
                    int QueryNumOfRows = dtRepQueryResult.Rows.Count;
                    if (failWhenCombo == "Greater" && QueryNumOfRows > failWhenNumOfRows) // do not continue
                    {
                        executeNext = "1";
                    }
                    if (failWhenCombo == "Lower" && QueryNumOfRows < failWhenNumOfRows) // do not continue
                    {
                        executeNext = "1";
                    }
                    if (failWhenCombo == "Equal" && QueryNumOfRows == failWhenNumOfRows) // do not continue
                    {
                        executeNext = "1";
                    }
                    if (executeNext == "1") shapeToExecute.SetElementValue("fillColor", "red");
                    if (executeNext == "0") shapeToExecute.SetElementValue("fillColor", "green"); 
                }
                catch (Exception exQuery)
                {
                    w.AddRowToLog("QG_ExecutionFlow", "OnError", "ExecutingFlowError", "Error while executing query shape " + exQuery.Message, objectkey);   
                    // Any exception here, including a non-numeric queryDataSourceID or a missing
                    // child element, fails the shape and colors it red.
                    executeNext = "1";
                    shapeToExecute.SetElementValue("fillColor", "red");
                }
                
            }
            if (executeNext == "1") // Test failed and should execute the failure The failure is appended 
            {
                TestFailed = "1";  // thi value is checked on the call to this procedure
                if (shapeIDToExecuteOnFailure != "")
                {
                    JObject shapeToExecutOnFailureInfo = JObject.Parse(shapeIDToExecuteOnFailure);
                    // Each failure target runs in order, and each one's own failure is logged so
                    // the rest still run.
                    foreach (JObject item in shapeToExecutOnFailureInfo["items"])
                    {
                        string shapeIDExecOnFailure = item["name"].Value<string>();
                        // An unknown id returns the empty "f" element; its missing children make
                        // the recursive call throw, and the catch below logs it.
                        XElement newShapeToExecute = getShape(shapes, shapeIDExecOnFailure);
                        try
                        {
                            executeShape(newShapeToExecute, shapes);
                        }
                        catch (Exception exFailure)
                        {
                            w.AddRowToLog("Flow_Executer", "OnError", "ExecutingFlowError", "Error next shape code " + exFailure.Message, objectkey); 
                        }


                    }
                }

            }
            // A pass runs the on-success targets; each nested call runs its whole downstream chain
            // before the next target starts.
            if (executeNext == "0") // Test passed and should execute the connection after the shape 
            {
                
                if (shapeToExecuteOnSuccess != "")
                {
                    JObject shapeToExecutOnSuccessInfo = JObject.Parse(shapeToExecuteOnSuccess);
                    if (shapeToExecuteOnSuccess != "")
                    {
                        foreach (JObject item in shapeToExecutOnSuccessInfo["items"])
                        {
                            string shapeIDExecOnSuccess = item["name"].Value<string>();
                            XElement newShapeToExecute = getShape(shapes, shapeIDExecOnSuccess);
                            // execute this shape - only execute this one . Query OR Test
                            try
                            {
                                executeShape(newShapeToExecute, shapes);
                            }
                            catch (Exception exSuccess)
                            {
                                w.AddRowToLog("QG_ExecutionFlow", "OnError", "ExecutingFlowError", "Error while executing query shape success" + exSuccess.Message, objectkey);   
                            }


                        }
                    }
                }
            }
            try
            {
                // Runs after either branch, and also when neither branch ran. This shape is
                // already colored at this point, so the targets' own predecessor check counts it
                // as finished.
                if (shapeToExecuteOnCompletion != "")
                {
                    JObject shapeToExecutOnCompletionInfo = JObject.Parse(shapeToExecuteOnCompletion);
                    if (shapeToExecuteOnCompletion != "")
                    {
                        foreach (JObject item in shapeToExecutOnCompletionInfo["items"])
                        {
                            string shapeIDExecOnCompletion = item["name"].Value<string>();
                            XElement newShapeToExecute = getShape(shapes, shapeIDExecOnCompletion);
                            // execute this shape - only execute this one . Query OR Test
                            try
                            {
                                executeShape(newShapeToExecute, shapes);
                            }
                            catch (Exception exQueryCompletion)
                            {
                                w.AddRowToLog("QG_ExecutionFlow", "OnError", "ExecutingFlowError", "Error while executing on completion " + exQueryCompletion.Message, objectkey);   
                            }

                        }
                    }
                }
            }
            catch (Exception exCompletion)
            {
                w.AddRowToLog("QG_ExecutionFlow", "OnError", "ExecutingFlowError", "Error while executing competion step " + exCompletion.Message, objectkey);   
            }


            return "";
        }
        /// <summary>
        /// Linear search over all shapes; returns the first element whose id matches.
        /// </summary>
        public XElement getShape(XElement shapes, string shapeID)
        {
           
            foreach (XElement element in shapes.Descendants("XML_Serializer_Tag"))
            {
                string id = element.Element("id").Value.ToString();
                string shapeType = element.Element("shapeType").Value.ToString();
                if (shapeID == id)
                {
                    return element;
                }

            }
            // A fresh empty element named "f" signals that no shape matched; reading its children
            // fails in the caller.
            return new XElement("f");
        }
        /// <summary>
        /// Runs the repository procedure Sp_QualityGates_Save_To_Log for the given key; failures
        /// are logged, not thrown.
        /// </summary>
        public void SaveTestToLogHistory(int ObjectKey)
        {
            try
            {
                StringBuilder str = new StringBuilder();
                // The key is appended as text, for example "Sp_QualityGates_Save_To_Log 42", and
                // the text is run as a plain command.
                str.AppendLine("Sp_QualityGates_Save_To_Log " + ObjectKey.ToString());
                SqlConnection cnn_Repository = new SqlConnection(repositoryConnectionString);
                cnn_Repository.Open();
                SqlCommand cmd_insertRow = new SqlCommand(str.ToString(), cnn_Repository);
                cmd_insertRow.ExecuteNonQuery(); cnn_Repository.Close();
            }
            catch (Exception ex)
            {
                WriteToLog q = new WriteToLog();
                q.AddRowToLog("QG_ExecutionFlow", "OnError", "SaveTestToLogHistory", ex.Message, objectkey,3); 
            }
        }

    }
}
