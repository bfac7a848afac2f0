/*
 * Fills the test-definition form from the repository and wires its compare actions.
 * LoadTestIntoGUI reads the test's name, type and attribute rows, parses the XML held in the
 * attribute named value, and copies each setting present in that XML's first row into a control,
 * with defaults where a setting is absent. Command-line parameters then override the two
 * variables, and connection strings for datasets A and B are fetched by their connection object
 * keys, switching to the pre-generated queries when either contains MSOLAP. The menu handlers pass
 * the loaded values to Execute_Compare, and the background worker hands its LogParams argument to
 * SsasOlapCompare.
 */
#region

using System;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.AnalysisServices.AdomdClient;
using QGExecuter;
using QGExecuter.Functional_Modules;

#endregion

namespace DatasetCompare
{
    public partial class QualityGateDefinitionForm : Form
    {
        /// <summary>
        /// ObjectKey picks the test, EnvKey picks the environment used for the connection-string
        /// lookups, and ExternalParams carries command-line values: item 0 is parsed as the key the
        /// variables are saved under, items 3 and 4 override Variable_A and Variable_B. Nothing is
        /// returned; every result lands in a control or in the ObjectsDS field.
        /// </summary>
        private void LoadTestIntoGUI(int ObjectKey, int EnvKey, string[] ExternalParams)
        {
            var dtCurQueryParams = new DataSet();
            var dtOriginalTestParams = new DataSet();
            var AgainstDTDeserialized = new DataSet();
            // Both run before any control is loaded, so values read below take precedence over
            // whatever they set for the same controls, and their effect stays in place when the
            // test has no rows and the method returns early.
            ResetForm();
            btnSelectTest_Click(new object(), new EventArgs());
            SqlConnection conn = new SqlConnection(RepositoryConnectionString);
            // ObjectsDS is a form field, not a local, and is cleared and refilled by the
            // connection lookups further down, so afterwards it may hold a lookup's result instead
            // of the test rows.
            ObjectsDS = new DataSet("Objects");
            // The test's own rows are read with environment -1; ObjectKey is an int, so the
            // concatenated text holds only digits. The join repeats TestName and TestType on every
            // attribute row, which is why row 0 alone is used for them.
            SqlDataAdapter da = new SqlDataAdapter(
                "Select a.ObjectName TestName ,a.ObjectTypeName TestType , b.* From dbo.Objects a inner join ObjectAttributes b on a.ObjectKey = b.ObjectKey and a.objectKey =  " +
                ObjectKey.ToString() + " and environmentKey =  -1 ", conn);
            // The fill's default table name Table is mapped to ObjectsDS; the code below reads
            // Tables[0] either way.
            da.TableMappings.Add("Table", "ObjectsDS");
            da.Fill(ObjectsDS);
            // These defaults hold when the XML lacks the matching column: empty pre-generated
            // queries, -1 keys that skip the connection lookups (they run only for keys above 0),
            // and a join count of 0.
            var preGeneratedQueryA = "";
            var preGeneratedQueryB = "";
            var a_CObjectKey = -1;
            var b_CObjectKey = -1;
            var NumberOfJoins = "0";
            // With no table at all the whole block is skipped; with a table but no rows the method
            // returns before setting any control.
            if (ObjectsDS.Tables.Count > 0)
            {
                if (ObjectsDS.Tables[0].Rows.Count == 0)
                {
                    return;
                }
                txtTestID.Text = ObjectKey.ToString();
                txtTestType.Text = ObjectsDS.Tables[0].Rows[0]["TestType"].ToString();
                txtName.Text = ObjectsDS.Tables[0].Rows[0]["TestName"].ToString();
                // These four test types select rbRBR and every other type selects rbRBRFBF; the
                // check for mycheckbox below can still switch a test of these four types to
                // rbRBRFBF.
                if (txtTestType.Text == "Referential Integrity" ||
                    txtTestType.Text == "Row By Row" ||
                    txtTestType.Text == "Custom SQL" ||
                    txtTestType.Text == "KPI Validation")
                    rbRBR.Checked = true;
                else
                {
                    rbRBRFBF.Checked = true;
                }

                // Both providers start at index 2; only a connection string containing MSOLAP
                // moves a side to index 0 at the end of the method.
                CmbProviderA.SelectedIndex = 2;
                CmbProviderB.SelectedIndex = 2;
                txtEnvKey.Text = EnvKey.ToString();
                // Builds the quoted path of OlapTestConnection.exe in the startup folder followed
                // by the key, e.g. startup folder C:\App and key 42 give
                // "C:\App\OlapTestConnection.exe" 42.
                txtCommandLine.Text = "\"" + Application.StartupPath + "\\OlapTestConnection.exe\" " +
                                      ObjectKey.ToString();
                // Only the attribute named value is parsed; all other attribute rows are passed
                // over.
                foreach (DataRow row in ObjectsDS.Tables[0].Rows)
                {
                    if (row["ObjectAttrName"].ToString() == "value")
                    {
                        // The saved settings are an XML-serialized table: each column is one
                        // setting and only its first row is read. This parse sits outside the try,
                        // so an XML parse exception leaves the method, while any failure inside
                        // the try stops loading at that field and is reported in txtNotes.
                        dtOriginalTestParams.ReadXml(new StringReader(row["ObjectAttrValue"].ToString()));
                        try
                        {
                            // A saved table without a mycheckbox column switches to rbRBRFBF
                            // whatever the test type.
                            if (!dtOriginalTestParams.Tables[0].Columns.Contains("mycheckbox"))
                            {
                                rbRBRFBF.Checked = true;
                            }

                            // Kept in a local and only shown in txtNumOfJoins when a connection is
                            // OLAP; otherwise the join count comes from the
                            // groupByGridStoreCheckSumHidden count near the end of this block.
                            if (dtOriginalTestParams.Tables[0].Columns.Contains("QG_Number_of_Joins"))
                            {
                                NumberOfJoins = dtOriginalTestParams.Tables[0].Rows[0]["QG_Number_of_Joins"].ToString();
                            }

                            // Falls back to Percent when the XML has no such column.
                            if (dtOriginalTestParams.Tables[0].Columns.Contains("cmbCSFixOrPercent"))
                            {
                                cmbCSFixOrPercent.Text =
                                    dtOriginalTestParams.Tables[0].Rows[0]["cmbCSFixOrPercent"].ToString();
                            }
                            else
                            {
                                cmbCSFixOrPercent.Text = "Percent";
                            }

                            // The saved string goes into the control's Text, not its Checked
                            // state; a missing column leaves whatever Text the control already
                            // had, whereas disable below is blanked explicitly.
                            if (dtOriginalTestParams.Tables[0].Columns.Contains("logTableCheckBox"))
                            {
                                logTableCheckBox.Text = dtOriginalTestParams.Tables[0].Rows[0]["logTableCheckBox"].ToString();
                            }

                            if (dtOriginalTestParams.Tables[0].Columns.Contains("disable"))
                            {
                                disableCheckBox.Text = dtOriginalTestParams.Tables[0].Rows[0]["disable"].ToString();
                            }
                            else
                            {
                                disableCheckBox.Text = "";
                            }

                            // The four show options follow one rule: the stored string checked
                            // turns the box on, any other stored value turns it off, and a missing
                            // column turns it on. E.g. a value of unchecked or an empty cell gives
                            // false.
                            if (dtOriginalTestParams.Tables[0].Columns.Contains("showDiffResultHidden"))
                            {
                                string dataTmp =
                                    dtOriginalTestParams.Tables[0].Rows[0]["showDiffResultHidden"].ToString();
                                if (dataTmp == "checked")
                                {
                                    showDiffResult.Checked = true;
                                }
                                else
                                {
                                    showDiffResult.Checked = false;
                                }
                            }
                            else
                            {
                                showDiffResult.Checked = true;

                            }

                            if (dtOriginalTestParams.Tables[0].Columns.Contains("showSuccResultHidden"))
                            {
                                string dataTmp =
                                    dtOriginalTestParams.Tables[0].Rows[0]["showSuccResultHidden"].ToString();
                                if (dataTmp == "checked")
                                {
                                    showSuccResult.Checked = true;
                                }
                                else
                                {
                                    showSuccResult.Checked = false;
                                }
                            }
                            else
                            {
                                showSuccResult.Checked = true;

                            }


                            if (dtOriginalTestParams.Tables[0].Columns.Contains("showExistsInBAndNotInAHidden"))
                            {
                                string dataTmp =
                                    dtOriginalTestParams.Tables[0].Rows[0]["showExistsInBAndNotInAHidden"].ToString();
                                if (dataTmp == "checked")
                                {
                                    showExistsInBAndNotInA.Checked = true;
                                }
                                else
                                {
                                    showExistsInBAndNotInA.Checked = false;
                                }
                            }
                            else
                            {
                                showExistsInBAndNotInA.Checked = true;

                            }

                            if (dtOriginalTestParams.Tables[0].Columns.Contains(
                                "showExistInAAndNotInBHidden"))
                            {
                                string dataTmp =
                                    dtOriginalTestParams.Tables[0].Rows[0]["showExistInAAndNotInBHidden"].ToString();
                                if (dataTmp == "checked")
                                {
                                    showExistInAAndNotInB.Checked = true;
                                }
                                else
                                {
                                    showExistInAAndNotInB.Checked = false;
                                }
                            }
                            else
                            {
                                showExistInAAndNotInB.Checked = true;
                            }

                            // The saved variable is loaded first so that a command-line value,
                            // when given, replaces it.
                            if (dtOriginalTestParams.Tables[0].Columns.Contains("Variable_A"))
                            {
                                Variable_A.Text =
                                    dtOriginalTestParams.Tables[0].Rows[0]["Variable_A"].ToString();
                            }

                            // Count() above 3 means a fourth argument exists. The token
                            // SpaceReplace becomes a space and ReplaceEmpty is removed, e.g.
                            // NorthSpaceReplaceRegion gives North Region and ReplaceEmpty alone
                            // gives an empty variable.
                            if (ExternalParams.Count() > 3)
                            {
                                Variable_A.Text = ExternalParams[3];

                                Variable_A.Text = Variable_A.Text.Replace("SpaceReplace", " ");
                                Variable_A.Text = Variable_A.Text.Replace("ReplaceEmpty", "");
                            }

                            if (dtOriginalTestParams.Tables[0].Columns.Contains("Variable_B"))
                            {
                                Variable_B.Text =
                                    dtOriginalTestParams.Tables[0].Rows[0]["Variable_B"].ToString();
                            }

                            // Fifth argument, decoded with the same tokens as Variable_A.
                            if (ExternalParams.Count() > 4)
                            {
                                Variable_B.Text = ExternalParams[4];
                                Variable_B.Text = Variable_B.Text.Replace("SpaceReplace", " ");
                                Variable_B.Text = Variable_B.Text.Replace("ReplaceEmpty", "");
                            }

                            // Saved under the key parsed from ExternalParams[0], not under
                            // ObjectKey. An empty ExternalParams or a non-integer first item
                            // throws here, the catch reports it, and every field after this point
                            // keeps its earlier value.
                            SaveObjectAttributeToRepository(int.Parse(ExternalParams[0].ToString()),
                                "variableAUILastRun", Variable_A.Text.ToString());

                            SaveObjectAttributeToRepository(int.Parse(ExternalParams[0].ToString()),
                                "variableBUILastRun", Variable_B.Text.ToString());

                            // Logged as OnInformation, which WriteToLog maps to level 3, so the
                            // row is written only when the LogLevel setting is 3 or more.
                            var log = new WriteToLog();
                            log.AddRowToLog("QG_Executer", "OnInformation", "CMDParams",
                                "Variable_A:" + Variable_A.Text.ToString() + "  Variable_B " +
                                Variable_B.Text.ToString(), ObjectKey);

                            if (dtOriginalTestParams.Tables[0].Columns.Contains(
                                "sameDatasourceExecuteOnServerCheckbox"))
                            {
                                sameDatasourceExecuteOnServerCheckbox.Text =
                                    dtOriginalTestParams.Tables[0].Rows[0]["sameDatasourceExecuteOnServerCheckbox"
                                        ].ToString();
                            }
                            if (dtOriginalTestParams.Tables[0].Columns.Contains("logToTableName"))
                            {
                                logToTableName.Text =
                                    dtOriginalTestParams.Tables[0].Rows[0]["logToTableName"
                                        ].ToString();
                            }
                            if (dtOriginalTestParams.Tables[0].Columns.Contains("logToTableConnectionID"))
                            {
                                logToTableConnectionID.Text =
                                    dtOriginalTestParams.Tables[0].Rows[0]["logToTableConnectionID"
                                        ].ToString();
                            }

                            // QueryA gets the generated query; the pre-generated one is held in a
                            // local and replaces it only when a connection is OLAP.
                            if (dtOriginalTestParams.Tables[0].Columns.Contains("QG_GeneratedQuery_DatasetA"))
                            {
                                QueryA.Text = dtOriginalTestParams.Tables[0].Rows[0]["QG_GeneratedQuery_DatasetA"].ToString();
                            }

                            if (dtOriginalTestParams.Tables[0].Columns.Contains("QG_BeforeGeneratedQuery_DatasetA"))
                            {
                                preGeneratedQueryA =
                                    dtOriginalTestParams.Tables[0].Rows[0]["QG_BeforeGeneratedQuery_DatasetA"].ToString();
                            }

                            // An empty key becomes -1 and skips the lookup; a non-numeric value
                            // makes Convert.ToInt32 throw into the catch. E.g. 17 gives
                            // a_CObjectKey 17 and a connection lookup for object 17.
                            if (dtOriginalTestParams.Tables[0].Columns.Contains("QG_ConnectionObjectKey_DatasetA"))
                            {
                                if (dtOriginalTestParams.Tables[0].Rows[0]["QG_ConnectionObjectKey_DatasetA"].ToString().Length == 0)
                                {
                                    a_CObjectKey = -1;
                                }
                                else
                                {
                                    a_CObjectKey = Convert.ToInt32(dtOriginalTestParams.Tables[0].Rows[0]["QG_ConnectionObjectKey_DatasetA"].ToString());
                                }
                            }

                            if (dtOriginalTestParams.Tables[0].Columns.Contains("QG_ConnectionObjectKey_DatasetB"))
                            {
                                if (dtOriginalTestParams.Tables[0].Rows[0]["QG_ConnectionObjectKey_DatasetB"].ToString().Length == 0)
                                {
                                    b_CObjectKey = -1;
                                }
                                else
                                {
                                    b_CObjectKey = Convert.ToInt32(dtOriginalTestParams.Tables[0].Rows[0]["QG_ConnectionObjectKey_DatasetB"].ToString());
                                }
                            }


                            // The raw key text is shown as stored, including an empty string,
                            // independent of the -1 conversion above.
                            if (dtOriginalTestParams.Tables[0].Columns.Contains("QG_ConnectionObjectKey_DatasetA"))
                            {
                                DatasourceAKey.Text = dtOriginalTestParams.Tables[0].Rows[0]["QG_ConnectionObjectKey_DatasetA"].ToString();
                            }

                            if (dtOriginalTestParams.Tables[0].Columns.Contains("QG_ConnectionObjectKey_DatasetB"))
                            {
                                DatasourceBKey.Text = dtOriginalTestParams.Tables[0].Rows[0]["QG_ConnectionObjectKey_DatasetB"].ToString();
                            }
                            // The key ending in DATASET2 fills the B friendly name; the one
                            // without suffix fills A.
                            if (dtOriginalTestParams.Tables[0].Columns.Contains("QG_GeneratedFriendlyNamecomboBoxDataSDATASET2"))
                            {
                                frienldyNameFileB.Text =
                                    dtOriginalTestParams.Tables[0].Rows[0]["QG_GeneratedFriendlyNamecomboBoxDataSDATASET2"].ToString();
                            }
                            if (dtOriginalTestParams.Tables[0].Columns.Contains("QG_GeneratedFriendlyNamecomboBoxDataS"))
                            {
                                frienldyNameFileA.Text =
                                    dtOriginalTestParams.Tables[0].Rows[0]["QG_GeneratedFriendlyNamecomboBoxDataS"].ToString();
                            }

                            // The following copies restore dataset A's top filter and last-run
                            // figures as stored text; nothing is parsed, so any content is shown
                            // unchanged.
                            if (dtOriginalTestParams.Tables[0].Columns.Contains("QG_TopFilter_DatasetA"))
                            {
                                txtTopFilterA.Text =
                                    dtOriginalTestParams.Tables[0].Rows[0]["QG_TopFilter_DatasetA"].ToString();
                            }

                            if (dtOriginalTestParams.Tables[0].Columns.Contains("QG_LastRun_DatasetA"))
                            {
                                txtLastRunA.Text =
                                    dtOriginalTestParams.Tables[0].Rows[0]["QG_LastRun_DatasetA"].ToString();
                            }

                            if (dtOriginalTestParams.Tables[0].Columns.Contains("QG_Duration_DatasetA"))
                            {
                                txtDurationA.Text =
                                    dtOriginalTestParams.Tables[0].Rows[0]["QG_Duration_DatasetA"].ToString();
                            }

                            if (dtOriginalTestParams.Tables[0].Columns.Contains("QG_TotalRows_DatasetA"))
                            {
                                txtRowsA.Text =
                                    dtOriginalTestParams.Tables[0].Rows[0]["QG_TotalRows_DatasetA"].ToString();
                            }

                            if (dtOriginalTestParams.Tables[0].Columns.Contains("QG_TotalColumns_DatasetA"))
                            {
                                txtColumnsA.Text =
                                    dtOriginalTestParams.Tables[0].Rows[0]["QG_TotalColumns_DatasetA"].ToString();
                            }

                            // Dataset B's query, pre-generated query, top filter and last-run
                            // figures are restored the same way as A's.
                            if (dtOriginalTestParams.Tables[0].Columns.Contains("QG_GeneratedQuery_DatasetB"))
                            {
                                QueryB.Text = dtOriginalTestParams.Tables[0].Rows[0]["QG_GeneratedQuery_DatasetB"].ToString();

                            }

                            if (dtOriginalTestParams.Tables[0].Columns.Contains("QG_BeforeGeneratedQuery_DatasetB"))
                            {
                                preGeneratedQueryB =
                                    dtOriginalTestParams.Tables[0].Rows[0]["QG_BeforeGeneratedQuery_DatasetB"].ToString();

                            }

                            if (dtOriginalTestParams.Tables[0].Columns.Contains("QG_TopFilter_DatasetB"))
                            {
                                txtTopFilterB.Text =

                                    dtOriginalTestParams.Tables[0].Rows[0]["QG_TopFilter_DatasetB"].ToString();
                            }

                            if (dtOriginalTestParams.Tables[0].Columns.Contains("QG_LastRun_DatasetB"))
                            {
                                txtLastRunB.Text =

                                    dtOriginalTestParams.Tables[0].Rows[0]["QG_LastRun_DatasetB"].ToString();
                            }

                            if (dtOriginalTestParams.Tables[0].Columns.Contains("QG_Duration_DatasetB"))
                            {
                                txtDurationB.Text =

                                    dtOriginalTestParams.Tables[0].Rows[0]["QG_Duration_DatasetB"].ToString();
                            }

                            if (dtOriginalTestParams.Tables[0].Columns.Contains("QG_TotalRows_DatasetB"))
                            {
                                txtRowsB.Text =

                                    dtOriginalTestParams.Tables[0].Rows[0]["QG_TotalRows_DatasetB"].ToString();
                            }

                            if (dtOriginalTestParams.Tables[0].Columns.Contains("QG_TotalColumns_DatasetB"))
                            {
                                txtColumnsB.Text =

                                    dtOriginalTestParams.Tables[0].Rows[0]["QG_TotalColumns_DatasetB"].ToString();
                            }

                            // Comparison results and thresholds are shown as saved;
                            // NumericCompareRatio falls back to 0 after the loop when left empty.
                            if (dtOriginalTestParams.Tables[0].Columns.Contains("QG_DurationCompAtoBPerc"))
                            {
                                txtDurationCompAtoBPerc.Text =
                                    dtOriginalTestParams.Tables[0].Rows[0]["QG_DurationCompAtoBPerc"].ToString();
                            }

                            if (dtOriginalTestParams.Tables[0].Columns.Contains("QG_IncempatibleRows"))
                            {
                                txtIncempatibleRows.Text =
                                    dtOriginalTestParams.Tables[0].Rows[0]["QG_IncempatibleRows"].ToString();
                            }

                            if (dtOriginalTestParams.Tables[0].Columns.Contains("QG_IncompatibleValues"))
                            {
                                txtincompatibleValues.Text =
                                    dtOriginalTestParams.Tables[0].Rows[0]["QG_IncompatibleValues"].ToString();
                            }

                            if (dtOriginalTestParams.Tables[0].Columns.Contains("QG_MinDiffPercent"))
                            {
                                txtMinDiffPercent.Text =
                                    dtOriginalTestParams.Tables[0].Rows[0]["QG_MinDiffPercent"].ToString();
                            }

                            if (dtOriginalTestParams.Tables[0].Columns.Contains("QG_MaxDiffPercent"))
                            {
                                txtMaxDiffPercent.Text =
                                    dtOriginalTestParams.Tables[0].Rows[0]["QG_MaxDiffPercent"].ToString();
                            }
                            if (dtOriginalTestParams.Tables[0].Columns.Contains("QG_CS_Ratio"))
                            {
                                NumericCompareRatio.Text =
                                    dtOriginalTestParams.Tables[0].Rows[0]["QG_CS_Ratio"].ToString();
                            }

                            // These are names copied as text; the connection strings placed in
                            // ConnA and ConnB are fetched below by object key.
                            if (dtOriginalTestParams.Tables[0].Columns.Contains("QG_ConnectionStringName_DatasetA"))
                            {
                                txtConnNameDsA.Text =
                                    dtOriginalTestParams.Tables[0].Rows[0]["QG_ConnectionStringName_DatasetA"
                                        ].ToString();
                            }

                            if (dtOriginalTestParams.Tables[0].Columns.Contains("QG_ConnectionStringName_DatasetB"))
                            {
                                txtConnNameDsB.Text =
                                    dtOriginalTestParams.Tables[0].Rows[0]["QG_ConnectionStringName_DatasetB"
                                        ].ToString();
                            }
                            if (dtOriginalTestParams.Tables[0].Columns.Contains("OnFailure"))
                            {
                                OnFailureTextbox.Text =
                                    dtOriginalTestParams.Tables[0].Rows[0]["OnFailure"
                                        ].ToString();
                            }


                            // These four options are set the same for every loaded test and ignore
                            // anything in the XML.
                            chkLoadLastADataset.Checked = false;

                            chkSameAsPrevLogAtoB.Checked = false;
                            chkCompareAtoB.Checked = true;
                            chkCompareAtoBPercent.Checked = true;

                            // Counts occurrences of the quoted token "name" in the stored text and
                            // shows that count as the join number, e.g. text holding two entries
                            // with a name field gives 2. Moving pos one past each hit makes the
                            // next IndexOf search further on; without it the loop would find the
                            // same hit forever.
                            if (dtOriginalTestParams.Tables[0].Columns.Contains("groupByGridStoreCheckSumHidden"))
                                //for backward compat
                            {
                                txtNumOfJoins.Text =
                                    dtOriginalTestParams.Tables[0].Rows[0]["groupByGridStoreCheckSumHidden"].ToString();
                                var pos = 0;
                                var SumOfJoins = 0;
                                while ((pos = txtNumOfJoins.Text.IndexOf("\"name\"", pos)) != -1)
                                {
                                    SumOfJoins = SumOfJoins + 1;
                                    pos = pos + 1;
                                }
                                // txtNumOfJoins held the raw text only as the search source; the
                                // count replaces it, and an OLAP connection later replaces the
                                // count with QG_Number_of_Joins.
                                txtNumOfJoins.Text = SumOfJoins.ToString();
                            }
                        }
                        catch (Exception exp)
                        {
                            // The error shows in txtNotes and is logged as OnError, level 0, with
                            // object key -1; fields after the failing one are not loaded.
                            txtNotes.Text = exp.Message;
                            var errorLog = new WriteToLog();
                            errorLog.AddRowToLog("QG_Executer", "OnError", "LoadTestIntoGUI", exp.Message, -1);
                        }
                    }
                }
                // These defaults apply after the loop, so they also cover a test without a value
                // attribute or one whose load stopped in the catch: empty top filters become 1000
                // and an empty ratio becomes 0.
                if (txtTopFilterA.Text.Length == 0) txtTopFilterA.Text = "1000";
                if (txtTopFilterB.Text.Length == 0) txtTopFilterB.Text = "1000";

                if (NumericCompareRatio.Text.Length == 0) NumericCompareRatio.Text = "0";



                // Looks up dataset A's connection string in the chosen environment under either
                // attribute spelling and takes the first row. Clearing the tables first makes the
                // result Tables[0]; with no match ConnA keeps its current text, and unlike B there
                // is no retry in environment -1.
                if (a_CObjectKey > 0)
                {
                    {
                        ObjectsDS.Tables.Clear();
                        SqlDataAdapter daConnectionA =
                            new SqlDataAdapter(
                                "SELECT       ObjectAttrValue FROM      ObjectAttributes " +
                                "WHERE    EnvironmentKey = " +
                                EnvKey.ToString() +
                                " And ObjectAttrName in ( 'Connection String',  'ConnectionString' ) " +
                                " And  ObjectKey =" + a_CObjectKey.ToString(), conn);
                        daConnectionA.TableMappings.Clear();
                        daConnectionA.Fill(ObjectsDS);
                        if (ObjectsDS.Tables.Count > 0 && ObjectsDS.Tables[0].Rows.Count > 0)
                            ConnA.Text = ObjectsDS.Tables[0].Rows[0][0].ToString();
                    }


                }


                // Dataset B is looked up the same way, then retried in the shared environment -1
                // when the chosen environment has no row; e.g. key 17 with nothing in environment
                // 5 reads object 17's environment -1 connection string.
                if (b_CObjectKey > 0)
                {

                    ObjectsDS.Tables.Clear();
                    SqlDataAdapter daConnectionB =
                        new SqlDataAdapter(
                            "SELECT       ObjectAttrValue FROM      ObjectAttributes " +
                            "WHERE    EnvironmentKey = " + EnvKey.ToString() +
                            " And ObjectAttrName in ( 'Connection String',  'ConnectionString' ) " +
                            " And  ObjectKey =" + b_CObjectKey.ToString(), conn);
                    daConnectionB.TableMappings.Clear();
                    daConnectionB.Fill(ObjectsDS);
                    if (ObjectsDS.Tables.Count > 0)
                    {
                        if (ObjectsDS.Tables[0].Rows.Count > 0)
                            //if execute connection is assigned  then 
                            ConnB.Text = ObjectsDS.Tables[0].Rows[0][0].ToString();
                        else
                        {
                            //try to asisgn execution connection from shared connection table
                            ObjectsDS.Tables.Clear();
                            SqlDataAdapter daSharedConnectionB =
                                new SqlDataAdapter(
                                    "SELECT       ObjectAttrValue FROM      ObjectAttributes " +
                                    "WHERE    EnvironmentKey = -1 And ObjectAttrName in ( 'Connection String',  'ConnectionString' ) " +
                                    " And  ObjectKey =" + b_CObjectKey.ToString(), conn);
                            daSharedConnectionB.TableMappings.Clear();
                            daSharedConnectionB.Fill(ObjectsDS);
                            if (ObjectsDS.Tables.Count > 0 && ObjectsDS.Tables[0].Rows.Count > 0)
                                ConnB.Text = ObjectsDS.Tables[0].Rows[0][0].ToString();
                        }

                    }

                }



                //if the datasource is olap  the generated query is alway the pre generated query
                if (ConnA.Text.IndexOf("MSOLAP") > 0 || ConnB.Text.IndexOf("MSOLAP") > 0)
                {
                    // Both queries switch to the pre-generated ones when either side is OLAP, even
                    // if the other side is not.
                    QueryA.Text = preGeneratedQueryA;
                    QueryB.Text = preGeneratedQueryB;
                    txtNumOfJoins.Text = NumberOfJoins.ToString();
                }
                // The provider moves to index 0 per side, only for the side whose connection
                // string matched.
                if (ConnA.Text.IndexOf("MSOLAP") > 0)
                {
                    CmbProviderA.SelectedIndex = 0;
                }
                if (ConnB.Text.IndexOf("MSOLAP") > 0)
                {
                    CmbProviderB.SelectedIndex = 0;
                }
            }
        }

        /// <summary>
        /// Opens the properties dialog modally for the loaded test; txtTestID is filled only by a
        /// successful load, so an empty or non-numeric ID makes Convert.ToInt32 throw.
        /// </summary>
        private void btnProperties_Click(object sender, EventArgs e)
        {
            var objProp = new ObjectProperties(Convert.ToInt32(txtTestID.Text));
            objProp.ShowDialog();
        }

        private void saveToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            var TestNames = new string[1];
            TestNames[0] = Text;
        }

        /// <summary>
        /// Compares with the form's caption text as the single test name and 0 joins.
        /// </summary>
        private void compareAndSaveToLogToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var TestNames = new string[1];
            TestNames[0] = Text;
            Execute_Compare(TestNames, 0);
        }

        /// <summary>
        /// Passes an empty name list and the join count from txtNumOfJoins, which LoadTestIntoGUI
        /// set to either the counted name entries or QG_Number_of_Joins; a non-integer text throws
        /// before Execute_Compare runs.
        /// </summary>
        private void compareWithJoinToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var TestNames = new string[0];
            Execute_Compare(TestNames, Convert.ToInt32(txtNumOfJoins.Text));
        }
        private void menuStrip1_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {

        }

        private void groupBox2_Enter(object sender, EventArgs e)
        {

        }

        private void label43_Click(object sender, EventArgs e)
        {

        }

        private void label46_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Runs the SSAS dataset fill only for test type "DV" when issamedbAnddbSQL is "T". The
        /// parameters are the LogParams passed to RunWorkerAsync (e.Argument).
        /// </summary>
        private void backgroundWorker1_DoWork_1(object sender, DoWorkEventArgs e)
        {
            // The argument must be a LogParams: as gives null for any other type and the next line
            // then throws, as does ToString on any null field.
            var lp = e.Argument as LogParams;

            var query = lp.query.ToString();
            var ConnString = lp.ConnString.ToString();
            var provider = lp.provider.ToString();
            var outobjectkey = lp.outobjectkey;
            var testtype = lp.testtype.ToString();
            var issamedbAnddbSQL = lp.issamedbAnddbSQL.ToString();
            // Any other test type or flag value makes the worker return without touching the data.
            if (testtype == "DV" && issamedbAnddbSQL == "T")
            {
                var ssasTest = new SsasOlapCompare();
                ssasTest.FillGeneralDataset(query, ConnString, provider, outobjectkey);
            }
        }

        private void sameDatasource_Click(object sender, EventArgs e)
        {
        }
    }
}
