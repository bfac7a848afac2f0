using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Windows.Forms;
using QGExecuter.Functional_Modules;

namespace DatasetCompare
{
    public partial class QualityGateDefinitionForm : Form
    {
        public DataSet ObjectsDS;
        public string RepositoryConnectionString = ConfigurationSettings.AppSettings["RepConnectionString"];
        private string MaxRowsInLog = ConfigurationSettings.AppSettings["MaxRowsInLog"];
        public int SelectedObjectKey;
        public string[] ExternalParams;
        /// <summary>
        /// The exit code of a batch run: 0 passed, 1 failed.
        /// </summary>
        public int TestResult;

        /// <summary>
        /// With no parameters the empty window opens. With "key UI [envKey]" the test is loaded and
        /// the window opens; with "key Application envKey [Variable_A] [Variable_B]" the test is
        /// loaded, compared, saved, logged and mailed, and TestResult is set.
        /// </summary>
        public QualityGateDefinitionForm(string[] ExternalParams)
        {
            InitializeComponent();
            // A window opened without a test runs under key -1, as Main's qgid does, so the tests
            // loaded into it save their run variables there.
            this.ExternalParams = ExternalParams.Length > 0 ? ExternalParams : new string[] { "-1" };
            if (ExternalParams.Length < 2) return;

            int ObjectKey = Convert.ToInt32(ExternalParams[0]);
            int EnvKey = -1;
            if (ExternalParams.Length > 2) EnvKey = Convert.ToInt32(ExternalParams[2]);
            LoadTestIntoGUI(ObjectKey, EnvKey, ExternalParams);
            // LoadTestIntoGUI toggles the test tree, which is closed at start: close it again.
            if (ExternalParams[1] == "UI") { btnSelectTest_Click(this, EventArgs.Empty); return; }

            int NumberOfJoins;
            Int32.TryParse(txtNumOfJoins.Text, out NumberOfJoins);
            Execute_Compare(new string[] { this.Text }, NumberOfJoins);
            SaveToRepository(ExternalParams);
            SaveObjectAttributeToRepository(ObjectKey, "TestFailed", TestResult.ToString());
            SaveObjectAttributeToRepository(ObjectKey, "ResultMessage", ResultMessage);
            WriteToLog Logger = new WriteToLog();
            Logger.SaveTestToLogHistory(ObjectKey);
            Logger.CompareToPreviousResult(ObjectKey);
            SendTestResult Sender = new SendTestResult();
            Sender.SendResults(ObjectKey);
        }

        public void SaveObjectAttributeToRepository(int ObjectKey, string AttribueName, string AttribueValue)
        {
            try
            {
                var conn = new SqlConnection(RepositoryConnectionString);
                conn.Open();
                var cmd = new SqlCommand("exec [SP_App_SetObject_Attribute]  @ObjectKey, @AttribueName, @AttribueValue", conn);
                cmd.Parameters.AddWithValue("@ObjectKey", ObjectKey);
                cmd.Parameters.AddWithValue("@AttribueName", AttribueName);
                cmd.Parameters.AddWithValue("@AttribueValue", AttribueValue);
                cmd.ExecuteNonQuery();
                conn.Close();
            }
            catch (Exception error)
            {
                WriteToLog Logger = new WriteToLog();
                Logger.AddRowToLog("QG_Executer", "OnError", "SaveObjectAttributeToRepository", error.Message, ObjectKey, 3);
            }
        }

        /// <summary>
        /// Saves the first MaxRowsInLog rows (5 when unset) of the table as its XML; a missing table is saved as
        /// the one-row NoTable table with "Empty" in its NoColumns column.
        /// </summary>
        public void SaveObjectAttributeToRepository(int ObjectKey, string AttribueName, DataTable dt)
        {
            if (dt == null)
            {
                dt = new DataTable("NoTable");
                dt.Columns.Add("NoColumns", typeof(string));
                dt.Rows.Add("Empty");
            }
            int RowCount = Convert.ToInt32(MaxRowsInLog);
            if (RowCount <= 0) RowCount = 5;
            DataTable top = dt.Clone();
            for (int i = 0; i < RowCount && i < dt.Rows.Count; i++) top.ImportRow(dt.Rows[i]);
            StringWriter writer = new StringWriter();
            top.WriteXml(writer, XmlWriteMode.IgnoreSchema, false);
            SaveObjectAttributeToRepository(ObjectKey, AttribueName, writer.ToString());
        }

        /// <summary>
        /// The settings a .qat file holds, by the column names of the stored "value" attribute that
        /// LoadTestIntoGUI reads, plus the test's own fields and connections.
        /// </summary>
        private Dictionary<string, Control> TestFileFields()
        {
            return new Dictionary<string, Control>
            {
                { "TestKey", txtTestID }, { "TestName", txtName }, { "TestType", txtTestType }, { "EnvironmentKey", txtEnvKey },
                { "ConnectionString_DatasetA", ConnA }, { "ConnectionString_DatasetB", ConnB }, { "Provider_DatasetA", CmbProviderA }, { "Provider_DatasetB", CmbProviderB },
                { "QG_Number_of_Joins", txtNumOfJoins }, { "cmbCSFixOrPercent", cmbCSFixOrPercent }, { "logTableCheckBox", logTableCheckBox }, { "disable", disableCheckBox },
                { "showDiffResultHidden", showDiffResult }, { "showSuccResultHidden", showSuccResult },
                { "showExistsInBAndNotInAHidden", showExistsInBAndNotInA }, { "showExistInAAndNotInBHidden", showExistInAAndNotInB },
                { "Variable_A", Variable_A }, { "Variable_B", Variable_B }, { "sameDatasourceExecuteOnServerCheckbox", sameDatasourceExecuteOnServerCheckbox },
                { "logToTableName", logToTableName }, { "logToTableConnectionID", logToTableConnectionID },
                { "QG_GeneratedQuery_DatasetA", QueryA }, { "QG_GeneratedQuery_DatasetB", QueryB },
                { "QG_ConnectionObjectKey_DatasetA", DatasourceAKey }, { "QG_ConnectionObjectKey_DatasetB", DatasourceBKey },
                { "QG_GeneratedFriendlyNamecomboBoxDataS", frienldyNameFileA }, { "QG_GeneratedFriendlyNamecomboBoxDataSDATASET2", frienldyNameFileB },
                { "QG_TopFilter_DatasetA", txtTopFilterA }, { "QG_LastRun_DatasetA", txtLastRunA }, { "QG_Duration_DatasetA", txtDurationA },
                { "QG_TotalRows_DatasetA", txtRowsA }, { "QG_TotalColumns_DatasetA", txtColumnsA },
                { "QG_TopFilter_DatasetB", txtTopFilterB }, { "QG_LastRun_DatasetB", txtLastRunB }, { "QG_Duration_DatasetB", txtDurationB },
                { "QG_TotalRows_DatasetB", txtRowsB }, { "QG_TotalColumns_DatasetB", txtColumnsB },
                { "QG_DurationCompAtoBPerc", txtDurationCompAtoBPerc }, { "QG_IncempatibleRows", txtIncempatibleRows }, { "QG_IncompatibleValues", txtincompatibleValues },
                { "QG_MinDiffPercent", txtMinDiffPercent }, { "QG_MaxDiffPercent", txtMaxDiffPercent }, { "QG_CS_Ratio", NumericCompareRatio },
                { "QG_ConnectionStringName_DatasetA", txtConnNameDsA }, { "QG_ConnectionStringName_DatasetB", txtConnNameDsB }, { "OnFailure", OnFailureTextbox }
            };
        }

        /// <summary>
        /// Writes the form's test as a one-row DataSet in XML; a single-dataset test (rbRBR) gets
        /// the mycheckbox column, as a stored definition does.
        /// </summary>
        private void SaveFile(string path)
        {
            DataSet TestDS = new DataSet();
            DataTable TestDT = TestDS.Tables.Add("value");
            DataRow row = TestDT.NewRow();
            TestDT.Rows.Add(row);
            foreach (var field in TestFileFields())
            {
                TestDT.Columns.Add(field.Key);
                if (field.Value is CheckBox) row[field.Key] = ((CheckBox)field.Value).Checked ? "checked" : "";
                else if (field.Value is ComboBox) row[field.Key] = Convert.ToString(((ComboBox)field.Value).SelectedItem);
                else row[field.Key] = field.Value.Text;
            }
            if (rbRBR.Checked)
            {
                TestDT.Columns.Add("mycheckbox");
                row["mycheckbox"] = "on";
            }
            TestDS.WriteXml(path);
        }

        private void ReloadForm(string path)
        {
            DataSet TestDS = new DataSet();
            TestDS.ReadXml(path);
            ResetForm();
            DataTable TestDT = TestDS.Tables[0];
            foreach (var field in TestFileFields())
            {
                if (!TestDT.Columns.Contains(field.Key)) continue;
                string value = TestDT.Rows[0][field.Key].ToString();
                if (field.Value is CheckBox) ((CheckBox)field.Value).Checked = value == "checked";
                else if (field.Value is ComboBox) ((ComboBox)field.Value).SelectedIndex = ((ComboBox)field.Value).Items.IndexOf(value);
                else field.Value.Text = value;
            }
            rbRBR.Checked = TestDT.Columns.Contains("mycheckbox");
            rbRBRFBF.Checked = !rbRBR.Checked;
        }

        /// <summary>
        /// Fills dataset B with query B on connection B; a test with no connection B, or one that
        /// loads the last logged A dataset, goes through FillQaueryBConnectionA.
        /// </summary>
        private DataTable FillSourceB()
        {
            if (chkLoadLastADataset.Checked || ConnB.Text.Length == 0)
            {
                return FillQaueryBConnectionA();
            }
            return FillDataset(ConnB, QueryB, CmbProviderB, txtNonQueryB, txtTopFilterB, PreviewB, txtLastRunB, txtDurationB, txtRowsB, txtColumnsB, -1);
        }

        /// <summary>
        /// Runs a dataset's query on its connection and fills its preview (the top filter's rows),
        /// last run, duration, rows and columns boxes, as FillQaueryBConnectionA does for B.
        /// Returns the full table.
        /// </summary>
        private DataTable FillDataset(TextBox conn, TextBox query, ComboBox provider, TextBox nonQuery, TextBox topFilter, DataGridView preview,
            TextBox lastRun, TextBox duration, TextBox rows, TextBox columns, int ObjectKey)
        {
            SsasOlapCompare Sol = new SsasOlapCompare();
            lastRun.Text = DateTime.Now.ToString();
            DateTime start = DateTime.Now;
            preview.DataSource = null;
            if (nonQuery.Enabled)
            {
                Sol.ClearCache(conn.Text, nonQuery.Text);
            }
            DataTable dt = Sol.FillGeneralDataset(query.Text, conn.Text, provider.SelectedItem.ToString(), ObjectKey);
            DataTable PreviewHelper = dt;
            if (dt.Rows.Count > Convert.ToInt32(topFilter.Text))
            {
                PreviewHelper = dt.Clone();
                for (int i = 0; i < Convert.ToInt32(topFilter.Text); i++)
                {
                    PreviewHelper.LoadDataRow(dt.Rows[i].ItemArray, false);
                }
            }
            preview.DataSource = PreviewHelper;
            duration.Text = ((DateTime.Now - start).TotalMilliseconds / 1000.0).ToString();
            columns.Text = dt.Columns.Count.ToString();
            rows.Text = dt.Rows.Count.ToString();
            return dt;
        }
    }
}
