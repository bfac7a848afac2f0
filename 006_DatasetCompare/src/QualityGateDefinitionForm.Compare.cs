/*
 * Runs a quality-gate test and produces its verdict. Execute_Compare fills dataset A, then either
 * compares it with dataset B through CompareAtoB or judges A's row count through
 * ValidateRowsResult. Both paths set TestResult and ResultMessage, and CompareAtoB also writes its
 * counters into the form's text boxes. Execute_Compare then binds the result grids and, when a
 * test file is given, writes the datasets to a log beside it. Any exception fails the test instead
 * of propagating.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;

namespace DatasetCompare
{
    public partial class QualityGateDefinitionForm
    {
        /// <summary>The last run's result text, worded as Olap_Manager's ValidateTestResult words it.</summary>
        public string ResultMessage = "";

        /// <summary>
        /// Fills dataset A (and B for a two-dataset test), compares them and sets the counters,
        /// DiffRowsAtoB, DiffRowsAtoBPercent and TestResult (1 failed, 0 passed). With a test file
        /// in names[0] the datasets are also written to its log, which FillDatasetFromLog reads.
        /// </summary>
        private void Execute_Compare(string[] names, int joins)
        {
            // Taken before the datasets are filled, so the reported duration covers fetching as
            // well as comparing.
            DateTime start = DateTime.Now;
            int key;
            // A non-numeric test ID becomes -1, and that key is still passed to FillDataset and to
            // the error log rows.
            if (!int.TryParse(txtTestID.Text, out key)) key = -1;
            try
            {
                DataTable dtA = FillDataset(ConnA, QueryA, CmbProviderA, txtNonQueryA, txtTopFilterA, PreviewA, txtLastRunA, txtDurationA, txtRowsA, txtColumnsA, key);
                DataTable dtB = null;
                DataTable diff;
                // Built before the branch so that a single-dataset test still binds an empty table
                // to the percent grid.
                DataTable percent = new DataTable("DiffRowsAtoBPercent");
                percent.Columns.Add("ColumnName", typeof(string));
                percent.Columns.Add("Scaned", typeof(int));
                percent.Columns.Add("Pass", typeof(int));
                percent.Columns.Add("EquivalencePercent", typeof(double));
                if (rbRBRFBF.Checked)
                {
                    dtB = FillSourceB();
                    diff = CompareAtoB(dtA, dtB, joins, percent);
                    // Reads back the "Bad rows" box that CompareAtoB fills with different + aOnly
                    // + bOnly. Any differing or unmatched row therefore fails the test.
                    TestResult = Convert.ToInt32(txtIncempatibleRows.Text) > 0 ? 1 : 0;
                    ResultMessage = "<font size=2px>" + (TestResult == 1 ? "The test failed!" : "Test finished Successfully!") + "</font><br><font size=1px>Pass OK: " + txtSame.Text
                        + ", Different: " + txtDiff.Text + ", Exists only in A: " + txtAonly.Text + ", Exists only in B: " + txtBonly.Text + ".</font>";
                }
                else
                {
                    // In a single-dataset test the result grid shows A's own rows.
                    diff = dtA.Copy();
                    ValidateRowsResult(dtA.Rows.Count, key);
                }
                diff.TableName = "DiffRowsAtoB";
                DiffRowsAtoB.DataSource = diff;
                DiffRowsAtoBPercent.DataSource = percent;
                // Converted from milliseconds to seconds, e.g. 2500 ms is shown as "2.5".
                txtDurationCompAtoBPerc.Text = ((DateTime.Now - start).TotalMilliseconds / 1000.0).ToString();

                // The log name replaces the last four characters of the path, e.g. "C:\t\q1.xml"
                // becomes "C:\t\q1.log".
                if (names.Length > 0 && File.Exists(names[0]))
                {
                    DataSet log = new DataSet("Log");
                    AddToLog(log, dtA, LogResultTypes.LastAResult);
                    // dtB is still null in a single-dataset test, so AddToLog skips it and the log
                    // holds only the A and diff tables.
                    AddToLog(log, dtB, LogResultTypes.LastBResult);
                    AddToLog(log, diff, LogResultTypes.LastDiffResult);
                    // WriteSchema stores the column types with the rows, so the tables read back
                    // with their original types.
                    log.WriteXml(names[0].Substring(0, names[0].Length - 4) + ".log", XmlWriteMode.WriteSchema);
                }
            }
            catch (Exception ex)
            {
                // Any failure during the fill or the compare marks the test failed, and the error
                // text replaces any result message already built.
                TestResult = 1;
                ResultMessage = "Message 120: " + ex.Source + " - " + ex.Message;
                new WriteToLog().AddRowToLog("QG_Executer", "OnError", "Execute_Compare", ex.Message, key);
            }
        }

        /// <summary>
        /// Adds a copy renamed after the enum member (e.g. "LastAResult"), so the source table
        /// keeps its own name and DataSet membership.
        /// </summary>
        private static void AddToLog(DataSet log, DataTable table, LogResultTypes type)
        {
            if (table == null) return;
            DataTable copy = table.Copy();
            copy.TableName = type.ToString();
            log.Tables.Add(copy);
        }

        /// <summary>
        /// A single-dataset test fails by the stored failWhen ("Greater", "Lower", "Equal") and
        /// failThan on the number of rows; with none stored it fails when rows come back.
        /// </summary>
        private void ValidateRowsResult(int rows, int key)
        {
            // Empty means not stored; they also stay empty when the lookup below throws, which
            // leads to the default.
            string failWhen = "", failThan = "";
            try
            {
                // The object's settings XML is kept in its 'value' attribute, in the row for
                // environment key -1.
                SqlDataAdapter da = new SqlDataAdapter("Select ObjectAttrValue From ObjectAttributes Where ObjectKey = @ObjectKey and EnvironmentKey = -1 and ObjectAttrName = 'value'", RepositoryConnectionString);
                da.SelectCommand.Parameters.AddWithValue("@ObjectKey", key);
                DataTable value = new DataTable();
                da.Fill(value);
                if (value.Rows.Count > 0)
                {
                    DataSet settings = new DataSet();
                    // Only the first table's first row is used, and the columns exist only when
                    // they were stored.
                    settings.ReadXml(new StringReader(value.Rows[0][0].ToString()));
                    if (settings.Tables[0].Columns.Contains("failWhen")) failWhen = settings.Tables[0].Rows[0]["failWhen"].ToString();
                    if (settings.Tables[0].Columns.Contains("failThan")) failThan = settings.Tables[0].Rows[0]["failThan"].ToString();
                }
            }
            catch (Exception ex)
            {
                new WriteToLog().AddRowToLog("QG_Executer", "OnError", "ValidateRowsResult", ex.Message, key);
            }
            // The default applies only when both are missing. With failWhen "Greater" but no
            // failThan, TryParse fails and the test is undefined.
            if (failWhen.Length == 0 && failThan.Length == 0) { failWhen = "Greater"; failThan = "0"; }

            int than;
            bool defined = int.TryParse(failThan, out than) && (failWhen == "Greater" || failWhen == "Lower" || failWhen == "Equal");
            // Example: failWhen "Lower" with failThan 5 and 3 rows gives 3 < 5, so the test fails.
            bool failed = defined && (failWhen == "Greater" ? rows > than : failWhen == "Lower" ? rows < than : rows == than);
            TestResult = failed ? 1 : 0;
            // An undefined rule leaves TestResult at 0, so the test counts as passed.
            if (!defined)
            {
                ResultMessage = "<font size=2px>Test result is not defined.</font><br><font size=1px>(Go to Alert tab for more definitions...)</font>";
            }
            else
            {
                ResultMessage = "<font size=2px>" + (failed ? "The test failed!" : "Test finished Successfully!") + "</font><br><font size=1px>Number of return rows is " + rows
                    + ".<br>The test defined to fail when return rows [" + failWhen + "] Than [" + failThan + "]. (Go to Alert tab for more definitions...) </font>";
            }
        }

        /// <summary>
        /// Rows are keyed by the first joins columns (the whole row when 0); the other columns are
        /// compared by position with compareViaRatioSettings: a value differs when it is off by more
        /// than NumericCompareRatio (a percent of B's value when cmbCSFixOrPercent is "Percent").
        /// "Check Sum" gives a status row (status third column from the end) followed by its A and
        /// B rows; the other compares give a parent row per key (_id column 5, _parent column 6,
        /// status column 8) with its A and B rows as children.
        /// </summary>
        private DataTable CompareAtoB(DataTable dtA, DataTable dtB, int joins, DataTable percent)
        {
            bool checkSum = txtTestType.Text == "Check Sum";
            // Only column positions present in both tables are compared, but every column of A is
            // still copied into the diff rows.
            int cols = Math.Min(dtA.Columns.Count, dtB.Columns.Count);
            int keyCols = Math.Min(joins, cols);
            double ratio;
            // An unparsable ratio stays 0. With "Percent", an entry of 5 becomes 0.05.
            double.TryParse(NumericCompareRatio.Text, out ratio);
            if (cmbCSFixOrPercent.Text == "Percent") { ratio = ratio / 100; }

            DataTable diff = new DataTable("DiffRowsAtoB");
            if (!checkSum)
            {
                foreach (string name in new[] { "Key", "Different Columns", "Row Number", "InternalKey", "InternalIsLeaf", "_id", "_parent", "InternalRowType", "InternalCompareResult" })
                    diff.Columns.Add(name, typeof(string));
            }
            // 9 for the parent/child layout, 0 for Check Sum; A's data columns start here.
            int firstData = diff.Columns.Count;
            foreach (DataColumn column in dtA.Columns)
                diff.Columns.Add(diff.Columns.Contains(column.ColumnName) ? column.ColumnName + "_" + column.Ordinal : column.ColumnName, typeof(string));
            if (checkSum)
            {
                foreach (string name in new[] { "InternalCompareResult", "InternalIsLeaf", "InternalRowType" })
                    diff.Columns.Add(name, typeof(string));
            }

            // With joins 0 the whole row is the key, so only fully identical rows pair up.
            Func<DataRow, string> keyOf = r => (keyCols == 0 ? r.ItemArray : r.ItemArray.Take(keyCols).ToArray()).arrayToString();
            // A queue per key pairs duplicate keys in order. Two A rows with key X take the first
            // and second B rows with key X; a third becomes "Exists Only In A".
            Dictionary<string, Queue<DataRow>> rowsB = new Dictionary<string, Queue<DataRow>>();
            foreach (DataRow row in dtB.Rows)
            {
                string k = keyOf(row);
                if (!rowsB.ContainsKey(k)) rowsB[k] = new Queue<DataRow>();
                rowsB[k].Enqueue(row);
            }
            // Holds every dequeued B row, so that the rows left over are reported as B-only.
            HashSet<DataRow> matchedB = new HashSet<DataRow>();
            int[] scaned = new int[cols], pass = new int[cols];
            int same = 0, different = 0, aOnly = 0, bOnly = 0, values = 0, id = 0;

            DataRow AddRow(object[] data, string status, string rowType, string parent)
            {
                DataRow row = diff.NewRow();
                // Values beyond A's column count are dropped; a parent row passes no values and
                // keeps its data cells empty.
                for (int j = 0; j < data.Length && j < dtA.Columns.Count; j++) row[firstData + j] = data[j].ToString();
                row["InternalCompareResult"] = status;
                row["InternalIsLeaf"] = rowType == "Key" ? "False" : "True";
                row["InternalRowType"] = rowType;
                if (!checkSum)
                {
                    // A parent gets the running id, and a child gets the parent's id plus "A" or
                    // "B", e.g. "7A".
                    row["_id"] = parent.Length == 0 ? id.ToString() : parent + rowType;
                    row["_parent"] = parent;
                }
                diff.Rows.Add(row);
                return row;
            }
            void AddKey(DataRow rowA, DataRow rowB, int numberA, int numberB, string status, string differentColumns)
            {
                // Incremented first so that the parent and its children below share the same
                // number.
                id++;
                DataRow keyRow = rowA ?? rowB;
                object[] keyValues = keyCols == 0 ? keyRow.ItemArray.Take(cols).ToArray() : keyRow.ItemArray.Take(keyCols).ToArray();
                if (checkSum)
                {
                    // In Check Sum, only a matched pair gets a status row. An unmatched row
                    // carries the status itself, while matched A/B rows get an empty status.
                    if (rowA != null && rowB != null) AddRow(keyValues, status, "Key", "");
                    if (rowA != null) AddRow(rowA.ItemArray, rowB == null ? status : "", "A", "");
                    if (rowB != null) AddRow(rowB.ItemArray, rowA == null ? status : "", "B", "");
                    return;
                }
                DataRow parent = AddRow(new object[0], status, "Key", "");
                parent["Key"] = string.Join(", ", keyValues.Select(v => v.ToString()).ToArray());
                parent["Different Columns"] = differentColumns;
                parent["InternalKey"] = keyOf(keyRow);
                if (rowA != null) { DataRow a = AddRow(rowA.ItemArray, "", "A", id.ToString()); a["Row Number"] = numberA.ToString(); a["InternalKey"] = parent["InternalKey"]; }
                if (rowB != null) { DataRow b = AddRow(rowB.ItemArray, "", "B", id.ToString()); b["Row Number"] = numberB.ToString(); b["InternalKey"] = parent["InternalKey"]; }
            }

            for (int i = 0; i < dtA.Rows.Count; i++)
            {
                DataRow rowA = dtA.Rows[i];
                string k = keyOf(rowA);
                if (!rowsB.ContainsKey(k) || rowsB[k].Count == 0)
                {
                    aOnly++;
                    AddKey(rowA, null, i + 1, 0, "Exists Only In A", "");
                    continue;
                }
                DataRow rowB = rowsB[k].Dequeue();
                matchedB.Add(rowB);
                List<string> differentColumns = new List<string>();
                // Key columns are skipped; every compared column adds to scaned, and to pass when
                // it does not differ.
                for (int j = keyCols; j < cols; j++)
                {
                    scaned[j]++;
                    // A true result counts the column as different for this row.
                    if (rowA[j].compareViaRatioSettings(rowB[j], "Not Between (> <)", cmbCSFixOrPercent.Text, "true", ratio.ToString()))
                        differentColumns.Add(dtA.Columns[j].ColumnName);
                    else
                        pass[j]++;
                }
                values += differentColumns.Count;
                if (differentColumns.Count == 0) same++; else different++;
                // B's row number is its 1-based position in dtB, not its order of matching.
                AddKey(rowA, rowB, i + 1, dtB.Rows.IndexOf(rowB) + 1, differentColumns.Count == 0 ? "Pass OK" : "Different", string.Join(", ", differentColumns.ToArray()));
            }
            // Leftover B rows are reported in dtB's order, after all of A's rows.
            for (int i = 0; i < dtB.Rows.Count; i++)
            {
                if (matchedB.Contains(dtB.Rows[i])) continue;
                bOnly++;
                AddKey(null, dtB.Rows[i], 0, i + 1, "Exists Only In B", "");
            }

            for (int j = keyCols; j < cols; j++)
            {
                // Example: 8 passes out of 10 scanned gives 80. A column with nothing scanned
                // shows 0.
                percent.Rows.Add(dtA.Columns[j].ColumnName, scaned[j], pass[j], scaned[j] == 0 ? 0.0 : Math.Round(100.0 * pass[j] / scaned[j], 2));
            }
            // Both are blank when no column lies past the key columns, e.g. when joins is at least
            // the shared column count.
            txtMinDiffPercent.Text = percent.Rows.Count == 0 ? "" : percent.Compute("Min(EquivalencePercent)", "").ToString();
            txtMaxDiffPercent.Text = percent.Rows.Count == 0 ? "" : percent.Compute("Max(EquivalencePercent)", "").ToString();
            txtSame.Text = same.ToString();
            txtDiff.Text = different.ToString();
            txtAonly.Text = aOnly.ToString();
            txtBonly.Text = bOnly.ToString();
            txtIncempatibleRows.Text = (different + aOnly + bOnly).ToString();
            // Counts differing cells in matched rows only; rows found on one side only add nothing
            // here.
            txtincompatibleValues.Text = values.ToString();
            return diff;
        }
    }
}
