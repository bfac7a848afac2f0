/*
 * Stores the results of a dataset comparison in a repository under the test ID, and handles the
 * form's other events. SaveToRepository takes the tables bound to the preview and difference grids
 * and saves each one, together with a grid layout string and the summary counters, through
 * SaveObjectAttributeToRepository. The remaining handlers switch side B between a live query and
 * the last logged A dataset, open and save test files, and build a tree of repository objects from
 * a stored procedure. The form title holds the current file path and is passed on to saving,
 * history and execution. The SelectedObjectKey field links a tree selection to the load-test
 * button.
 */
using Microsoft.AnalysisServices.AdomdClient;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using QGExecuter;

namespace DatasetCompare
{
    public partial class QualityGateDefinitionForm : Form
    {
        /// <summary>
        /// Reads the tables from the grids and saves each one as it is, so the grids' own bound
        /// tables are renamed and filtered. The order of the saves is ResultA, then its layout,
        /// ResultB, the filtered DiffRowsAtoB and its layout, DiffRowsAtoBPercent, and finally the
        /// summary text fields. Any exception that escapes goes to the outer catch, which saves an
        /// error layout in place of DiffRowsAtoBcolumns.
        /// </summary>
        private void SaveToRepository(string[] ExternalParams)
        {
            try
            {
            // Every attribute is saved under this key, so txtTestID must hold an integer.
            // Otherwise Convert throws and the outer catch runs.
            int LoadedObjectKey = Convert.ToInt32(txtTestID.Text);

            double numericValue;
            int ParamLen = ExternalParams.Count();

            string columns; string columnNames; string columnStyles; DataTable source;

            int colWidth; int CellWidth = 7; int RowsToCheck = 15;
            source = new DataTable();
            // The cast returns the grid's own bound table, so the renames below also change what
            // PreviewA displays.
            source = (DataTable)PreviewA.DataSource;
            if (source != null) { source.TableName = "ResultA"; }

            if (source != null)
            {
                if (source.Columns.Count > 0)
                {
                    for (int counter = 0; counter < source.Columns.Count; counter++)
                    {
                        if (source.Columns[counter].ColumnName.Contains("."))
                        {
                            // Dots are removed from column names before saving, so "Sales.Amount"
                            // becomes "SalesAmount".
                            source.Columns[counter].ColumnName = source.Columns[counter].ColumnName.Replace(".", "") ;
                        }
                    }
                }
            }
            SaveObjectAttributeToRepository(LoadedObjectKey, "ResultA", source);
            columnStyles = ""; columns = ""; colWidth = 75;
            // At most the first 15 rows are sampled when sizing columns. A table with fewer rows
            // is sampled in full.
            if (source != null && source.Rows.Count < RowsToCheck) { RowsToCheck = source.Rows.Count; }
            if (source != null)
            {
                if (source.Columns.Count > 0)
                {
                    for (int counter = 0; counter < source.Columns.Count; counter++)
                    {
                        // The width is seven units per character of the longest text among the
                        // header and the sampled cells. For a header "Amount" (6 → 42) and a cell
                        // of 13 characters (→ 91), the width is 91.
                        colWidth = source.Columns[counter].ColumnName.Length * CellWidth;
                        for (int rowCounter = 0; rowCounter < RowsToCheck; rowCounter++)
                        {
                            if (source.Rows[rowCounter][counter].ToString().Length * CellWidth > colWidth)
                            {
                                colWidth = source.Rows[rowCounter][counter].ToString().Length * CellWidth;
                            }
                        }
                        // The width is held between 35 and 150.
                        if (colWidth > 150) { colWidth = 150; }
                        if (colWidth < 35) { colWidth = 35; }
                        // A lone column is given 1000. The KPI Validation rule that follows still
                        // overrides this with 150.
                        if (source.Columns.Count == 1) { colWidth = 1000; }

                        // Single quotes are escaped because the caption is placed inside
                        // single-quoted literals in the layout string, so O'Brien becomes
                        // O\'Brien.
                        string ColumnCaption = source.Columns[counter].ColumnName.Replace("'", "\\'");
                        if (txtTestType.Text == "KPI Validation") { colWidth = 150; }
                        columnNames = ColumnCaption;
                        // A caption that parses as a number gets an XML-encoded dataIndex while id
                        // and header keep the caption, so "123" becomes "_x0031_23".
                        if (double.TryParse(ColumnCaption, out numericValue))
                        {
                            columnNames = XmlConvert.EncodeLocalName(ColumnCaption);
                        }
                        columns = columns + "{'id':'" + ColumnCaption + "','header':'" + ColumnCaption + "','width':" + colWidth + ",'sortable':false,'dataIndex':'" + columnNames + "'},";
                        columnStyles = columnStyles + "{name: '" + columnNames + "'},";
                    }
                    // This drops the trailing comma. The call to Substring is safe because this
                    // branch runs only when at least one column was appended.
                    columns = columns.Substring(0, columns.Length - 1);
                    columnStyles = columnStyles.Substring(0, columnStyles.Length - 1);
                    // The result has the shape [['myGrid'],[{column},...],[{name: '...'},...]] and
                    // holds one column entry and one name entry per table column.
                    columnStyles = "[['myGrid'],[" + columns + "],[" + columnStyles + "]]";
                    SaveObjectAttributeToRepository(LoadedObjectKey, "ResultAcolumns", columnStyles);
                }
            }

            source = (DataTable)PreviewB.DataSource;

            if (source != null) { source.TableName = "ResultB"; }
                       
            SaveObjectAttributeToRepository(LoadedObjectKey, "ResultB", source);

            // When this grid has no table, CellsToRemove is empty and the marking and removal
            // loops do nothing.
            source = (DataTable)DiffRowsAtoB.DataSource;

            // The array holds one flag per difference row, where 1 means the row is dropped before
            // saving. The flags are collected first and applied afterwards, so the scanning loops
            // always see the full table.
            Array CellsToRemove = new int[source == null ? 0 : source.Rows.Count];
            for (int RowCnt = 0; RowCnt < CellsToRemove.Length; RowCnt++) { CellsToRemove.SetValue(0, RowCnt); }
            try
            {
                for (int rowCounter = 0; rowCounter < CellsToRemove.Length; rowCounter++)
                {
                    // For these two test types, column 8 holds the row status. A matching row also
                    // marks every row whose column 6 equals the matching row's column 5, so the
                    // rows linked to it are hidden as a group.
                    if (txtTestType.Text == "Compare Tables" || txtTestType.Text == "Data Validation")
                    {
                        if (source.Rows[rowCounter][8].ToString() == "Different" && !showDiffResult.Checked)
                        {
                            string SelectedRow = source.Rows[rowCounter][5].ToString();
                            CellsToRemove.SetValue(1, rowCounter);
                            for (int diffCounter = 0; diffCounter < source.Rows.Count; diffCounter++)
                            {
                                if (source.Rows[diffCounter][6].ToString() == SelectedRow.ToString())
                                { CellsToRemove.SetValue(1, diffCounter); }
                            }
                        }
                        // Passing rows are handled in the same way as Different rows, but under
                        // the showSuccResult option.
                        if (source.Rows[rowCounter][8].ToString() == "Pass OK" && !showSuccResult.Checked)
                        {
                            string SelectedRow = source.Rows[rowCounter][5].ToString();
                            CellsToRemove.SetValue(1, rowCounter);
                            for (int SuccCounter = 0; SuccCounter < source.Rows.Count; SuccCounter++)
                            {
                                if (source.Rows[SuccCounter][6].ToString() == SelectedRow.ToString())
                                { CellsToRemove.SetValue(1, SuccCounter); }
                            }
                        }

                    }

                    // For Check Sum the status is in the third-to-last column. A hidden Different
                    // or passing row also marks the two rows after it, while Exists Only rows mark
                    // only themselves.
                    if (txtTestType.Text == "Check Sum")
                    {
                        if (source.Rows[rowCounter][source.Columns.Count - 3].ToString() == "Different")
                        {
                            if (!showDiffResult.Checked)
                            {
                                CellsToRemove.SetValue(1, rowCounter);
                                CellsToRemove.SetValue(1, rowCounter + 1);
                                CellsToRemove.SetValue(1, rowCounter + 2);
                            }
                        }
                        if (source.Rows[rowCounter][source.Columns.Count - 3].ToString() == "Equal" || source.Rows[rowCounter][source.Columns.Count - 3].ToString() == "Pass OK")
                        {
                            if (!showSuccResult.Checked)
                            {
                                CellsToRemove.SetValue(1, rowCounter);
                                CellsToRemove.SetValue(1, rowCounter + 1);
                                CellsToRemove.SetValue(1, rowCounter + 2);
                            }
                        }
                        if (source.Rows[rowCounter][source.Columns.Count - 3].ToString() == "Exists Only In B" && !showExistsInBAndNotInA.Checked)
                        {
                            CellsToRemove.SetValue(1, rowCounter);
                        }

                        if (source.Rows[rowCounter][source.Columns.Count - 3].ToString() == "Exists Only In A" && !showExistInAAndNotInB.Checked)
                        {
                            CellsToRemove.SetValue(1, rowCounter);
                        }
                    }
                }
            }
            catch (Exception er)
            {
                // If a marking step throws, the error is logged under the test key and marking
                // stops. Flags that are already set are still applied below.
                WriteToLog Logger = new WriteToLog();
                Logger.AddRowToLog("QG_Executer", "OnError", "FilterSuccFail", er.Message, LoadedObjectKey);
            }
            //remove the rows marked
            for (int RowCnt = CellsToRemove.Length - 1; RowCnt > -1; RowCnt--)
            {
                // Rows are visited from the last index down, so RemoveAt does not shift rows that
                // are still to be visited.
                if ((int)CellsToRemove.GetValue(RowCnt) == 1)
                {
                    // While more than one row remains, the row is removed. The last remaining row
                    // is instead blanked and given a placeholder status, so the saved table still
                    // has one row. A removed row leaves the table at once, so Rows.Count is the
                    // number of rows left.
                    if (source.Rows.Count > 1)
                    {
                        source.Rows.RemoveAt(RowCnt);
                    }
                    else
                    {
                        for (int ColDel = 0; ColDel < source.Columns.Count; ColDel++) { source.Rows[RowCnt][ColDel] = ""; }
                        source.Rows[RowCnt][source.Columns.Count - 3] = "Preview was disabled in settings";
                        source.Rows[RowCnt][source.Columns.Count - 2] = "True";
                    }
                }
            }

            // The table name is set after filtering, so the saved table holds only the rows that
            // were kept.
            if (source != null) { source.TableName = "DiffRowsAtoB"; }

            SaveObjectAttributeToRepository(LoadedObjectKey, "DiffRowsAtoB", source);

            // The second layout is built for the difference grid. It uses a minimum width of 100
            // instead of 35, allows sorting, and has no single-column or numeric-caption rules.
            columnStyles = ""; columns = "";RowsToCheck = 15;
            

                if (source != null && source.Rows.Count < RowsToCheck) { RowsToCheck = source.Rows.Count; }
                if (source != null)
                {
                    if (source.Columns.Count > 0)
                    {
                        for (int counter = 0; counter < source.Columns.Count; counter++)
                        {
                            colWidth = source.Columns[counter].ColumnName.Length * CellWidth;
                            for (int rowCounter = 0; rowCounter < RowsToCheck; rowCounter++)
                            {
                                if (source.Rows[rowCounter][counter].ToString().Length * CellWidth > colWidth)
                                {
                                    colWidth = source.Rows[rowCounter][counter].ToString().Length * CellWidth;
                                }
                            }
                            if (colWidth > 150) { colWidth = 150; }
                            if (colWidth < 100) { colWidth = 100; }
                            string ColumnCaption = source.Columns[counter].ColumnName.Replace("'", "\\'");
                            string ColumnName = ColumnCaption;
                            // Only the displayed header changes here. For example,
                            // "EquivalencePercent" is shown as "Equivalence Percent" while its id
                            // and dataIndex stay "EquivalencePercent".
                            if (ColumnName == "EquivalencePercent")
                            {
                                ColumnName = "Equivalence Percent";
                            }
                            if (ColumnName == "ColumnName")
                            {
                                ColumnName = "Column Name";
                            }
                            if (ColumnName == "Scaned")
                            {
                                ColumnName = "Scanned";
                            }
                            if (ColumnName == "Pass")
                            {
                                ColumnName = "Passed";
                            }
                            columns = columns + "{'id':'" + ColumnCaption + "','header':'" + ColumnName + "','width':" + colWidth + ",'sortable':true,'dataIndex':'" + ColumnCaption + "'},";
                            columnStyles = columnStyles + "{name: '" + ColumnCaption + "'},";
                        }
                        columns = columns.Substring(0, columns.Length - 1);
                        columnStyles = columnStyles.Substring(0, columnStyles.Length - 1);
                        columnStyles = "[['myGrid'],[" + columns + "],[" + columnStyles + "]]";
                        SaveObjectAttributeToRepository(LoadedObjectKey, "DiffRowsAtoBcolumns", columnStyles);  //Save Columns
                    }
                }

                ////Percent
                source = (DataTable)DiffRowsAtoBPercent.DataSource;

                if (source != null) { source.TableName = "DiffRowsAtoBPercent"; }

            SaveObjectAttributeToRepository(LoadedObjectKey, "DiffRowsAtoBPercent", source);
            // These values are saved as the text currently in the controls, and the checkbox is
            // saved as "True" or "False".
            SaveObjectAttributeToRepository(LoadedObjectKey, "txtDurationCompAtoBPerc", txtDurationCompAtoBPerc.Text);

            SaveObjectAttributeToRepository(LoadedObjectKey, "txtIncempatibleRows", txtIncempatibleRows.Text);
            SaveObjectAttributeToRepository(LoadedObjectKey, "txtincompatibleValues", txtincompatibleValues.Text);
            SaveObjectAttributeToRepository(LoadedObjectKey, "txtMinDiffPercent", txtMinDiffPercent.Text);
            SaveObjectAttributeToRepository(LoadedObjectKey, "txtMaxDiffPercent", txtMaxDiffPercent.Text);
            SaveObjectAttributeToRepository(LoadedObjectKey, "chkSameAsPrevLogAtoB", chkSameAsPrevLogAtoB.Checked.ToString());

            if (txtTestType.Text == "Check Sum" || txtTestType.Text == "Compare Tables" || txtTestType.Text == "Referential Integrity With Complete")
            {
                // The four counts are saved before empty boxes are set to "0", so an empty box is
                // stored as empty text here.
                SaveObjectAttributeToRepository(LoadedObjectKey, "txtPassOK", txtSame.Text);
                SaveObjectAttributeToRepository(LoadedObjectKey, "txtDifferentRows", txtDiff.Text);
                SaveObjectAttributeToRepository(LoadedObjectKey, "txtRowInAonly", txtAonly.Text);
                SaveObjectAttributeToRepository(LoadedObjectKey, "txtRowInBonly", txtBonly.Text);

                // The text boxes themselves are changed so that the sum can be parsed. If a box
                // holds text that is not numeric, the outer catch runs.
                if (txtBonly.Text.Length == 0) { txtBonly.Text = "0"; }
                if (txtAonly.Text.Length == 0) { txtAonly.Text = "0"; }
                if (txtDiff.Text.Length == 0) { txtDiff.Text = "0"; }
                // The earlier txtIncempatibleRows value is saved again as the sum of three counts.
                // For Diff "3", Aonly "" (set to "0") and Bonly "2", the value saved is "5".
                SaveObjectAttributeToRepository(LoadedObjectKey, "txtIncempatibleRows", Convert.ToString(Convert.ToInt32(txtDiff.Text) + Convert.ToInt32(txtAonly.Text) + Convert.ToInt32(txtBonly.Text)));

            }
            }
            catch (Exception SaveEx)
            {
                string columns;

                if (SaveEx != null && SaveEx.Message != null && SaveEx.Source != null )
                {
                    // The error text fills the header of a single 800-wide column, with its quotes
                    // escaped like the captions above.
                    columns = "{'id':'Error','header':'Message 109: " + (SaveEx.Source + " - " + SaveEx.Message).Replace("'", "\\'") + "','width': 800,'sortable':false,'dataIndex':'Error'}";
                }
                else
                {
                    columns = "{'id':'Error','header':'Message 112: ','width': 800,'sortable':false,'dataIndex':'Error'}";
                }

                string columnStyles = "{name: 'Error'}";

                int LoadedObjectKey = Convert.ToInt32(txtTestID.Text);
                columnStyles = "[['myGrid'],[" + columns + "],[" + columnStyles + "]]";
                // The error layout is saved under the same attribute as the difference grid's
                // layout, taking the place of the columns of the failed save.
                SaveObjectAttributeToRepository(LoadedObjectKey, "DiffRowsAtoBcolumns", columnStyles);  //Save Columns
            }
        }

        private void ExecuteSnap_Click(object sender, EventArgs e)
        {
            // The form title, which holds the path of the open test file, is passed as the only
            // parameter.
            string[] ParamArray = new string[1];
            ParamArray[0] = this.Text;

            Execute_Compare(ParamArray, 0);
        }

        private void chkLoadLastADataset_CheckedChanged(object sender, EventArgs e)
        {
            // When checked, side B shows the last logged A dataset on tab index 2 instead of its
            // own query, and only the last-log fill button is enabled. Unchecking restores the B
            // pages and tab 0.
            if (chkLoadLastADataset.Checked == true)
            {
                PreviewPageLastLogA.Show();
                PreviewLastLog.SelectedIndex = 2;
                PreviewLastLogA.Visible = true;
                PreviewPageB.Hide();
                PreviewB.Visible = false;
                DatasetB.Hide();
                DSPageB.Hide();
                btnFillB.Enabled = false;
                btnFillLastAlog.Enabled = true;
            }
            else
            {
                PreviewLastLog.SelectedIndex = 0;
                PreviewPageLastLogA.Hide();
                PreviewLastLogA.Visible = false;
                PreviewPageB.Show();
                PreviewB.Visible = true;
                DSPageB.Show();
                DatasetB.Show();
                btnFillB.Enabled = true;
                btnFillLastAlog.Enabled = false;
            }
        }

        private void btnFillLastAlog_Click(object sender, EventArgs e)
        {
            
            DataTable Test = new DataTable();

            FillSourceB();
        }

        private void btnTestHistory_Click(object sender, EventArgs e)
        {
            showHistoryToolStripMenuItem_Click(sender, e);
        }

        private void DSPageB_Click(object sender, EventArgs e)
        {
        }

        private void LeftDataset_Enter(object sender, EventArgs e)
        {
        }

        private void DatasetB_Enter(object sender, EventArgs e)
        {
        }

        private void txtNonQueryB_GotFocus(object sender, EventArgs e)
        {
            // The box grows from 29 to 120 in height while it has focus and keeps a width of 432.
            txtNonQueryB.Size = new Size(432, 120);
        }

        private void txtNonQueryB_LostFocus(object sender, EventArgs e)
        {
            txtNonQueryB.Size = new Size(432, 29);
        }

        private void txtNonQueryA_GotFocus(object sender, EventArgs e)
        {
            txtNonQueryA.Size = new Size(432, 120);
        }

        private void txtNonQueryA_LostFocus(object sender, EventArgs e)
        {
            txtNonQueryA.Size = new Size(432, 29);
        }

        private void CmbProviderA_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The non-query box for side A is enabled only when the MSOLAP provider is selected.
            if (CmbProviderA.SelectedItem.ToString() == "MSOLAP")
            {
                txtNonQueryA.Enabled = true;
            }
            else
            {
                txtNonQueryA.Enabled = false;
            }
        }

        private void PreviewA_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            MessageBox.Show("Scroll");

        }



        private void btnDatasources_Click(object sender, EventArgs e)
        {
            Object_Selection frm = new Object_Selection();
            frm.ShowDialog();
        }

        private void btnSelectTest_Click(object sender, EventArgs e)
        {
            int ControlSize = 350; int ControlWidth = 350;
            // The tree is toggled by its height. It collapses to 10×10, which is below 350, so the
            // next click expands it again.
            if (tvQualityGatesTree.Height < ControlSize)
            {
                tvQualityGatesTree.Height = ControlSize; tvQualityGatesTree.Width = ControlWidth;
                tvQualityGatesTree.Visible = true;
                // The load button is placed at the lower right of the expanded tree. Its X is the
                // select button's X + 350 − the button's width − 1, and its Y is the select
                // button's Y + 349.
                btkLoadTest.Location = new Point(btnSelectTest.Location.X + tvQualityGatesTree.Width - btkLoadTest.Width - 1, btnSelectTest.Location.Y + tvQualityGatesTree.Height - 1);
                btkLoadTest.Visible = true; btkLoadTest.BringToFront();
            }
            else
            {
                // Shrinking the tree as well as hiding it keeps the height test above working for
                // the next click.
                tvQualityGatesTree.Height = 10; tvQualityGatesTree.Width = 10; tvQualityGatesTree.Visible = false;
                btkLoadTest.Visible = false;
            }
        }

        private void openToolStripMenuItem_Click(object sender, EventArgs e)
        {
            openFileDialog1.Filter = "Qaulity Assurance Test (*.qat)|*.qat|XML File (*.xml)|*.xml|All files (*.*)|*.*";
            openFileDialog1.DefaultExt = "qat";
            openFileDialog1.AddExtension = true;
            openFileDialog1.RestoreDirectory = true;
            saveFileDialog1.Title = "Open Test";
            saveFileDialog1.InitialDirectory = @"C:/";
            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                // The title becomes the opened path. Save, history and ExecuteSnap all read the
                // path back from the title.
                this.Text = openFileDialog1.FileName;
                ReloadForm(openFileDialog1.FileName);
            }
        }

        private void saveToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SaveFile(this.Text);
        }

        private void saveAsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            string strFilename = "";
            SaveFileDialog saveFileDialog1;
            saveFileDialog1 = new SaveFileDialog();
            saveFileDialog1.DefaultExt = "xml";
            saveFileDialog1.Filter = "Qaulity Assurance Test (*.qat)|*.qat|XML file (*.xml)|*.xml|Text file (*.txt)|*.txt|All files (*.*)|*.*";
            saveFileDialog1.AddExtension = true;
            saveFileDialog1.RestoreDirectory = true;
            saveFileDialog1.Title = "Save Test";
            saveFileDialog1.InitialDirectory = @"C:/";

            if (saveFileDialog1.ShowDialog() == DialogResult.OK)
            {
                strFilename = saveFileDialog1.FileName;
                SaveFile(strFilename);
                saveFileDialog1.Dispose();
                saveFileDialog1 = null;
                // The title is updated after saving, so a later Save writes to this path.
                this.Text = strFilename;
            }
        }

        private void executeCompareToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Unlike ExecuteSnap, no parameters are passed, not even the file path.
            string[] ParamArray = new string[0];
            Execute_Compare(ParamArray, 0);
        }

        private void showHistoryToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The history window is opened for the current file path held in the title.
            TestHistory frm = new TestHistory(this.Text);
            frm.ShowDialog();
        }

        private void connectToRepositoryToolStripMenuItem_Click(object sender, EventArgs e)
        {
            AddRootsToTree();
            btnSelectTest.Visible = true;
        }

        private void AddRootsToTree()
        {
            // Roots are rebuilt from scratch. The image list is filled before any node is added,
            // so the nodes' image keys resolve.
            tvQualityGatesTree.Nodes.Clear();
            ImageList imgList = new ImageList();
            imgList.ImageSize = new Size(16, 16);
            imgList.ColorDepth = ColorDepth.Depth32Bit;
            tvQualityGatesTree.ImageList = imgList;
            var directory = new DirectoryInfo(Application.StartupPath + @"\Resources");

            // PNG files anywhere under Resources are keyed by file name only. Nodes built from a
            // row's icon path find their image by that name.
            foreach (var file in directory.GetFiles("*.png", SearchOption.AllDirectories))
            {
                imgList.Images.Add(file.Name, Image.FromFile(file.FullName));
            }

            // Only bitmaps at the top level of Resources are loaded. Each one also becomes a root
            // node whose text and image key are the file name, and which has no tooltip.
            foreach (var file in directory.GetFiles("*.bmp"))
            {
                imgList.Images.Add(file.Name, Image.FromFile(Application.StartupPath + @"\Resources\" + file.Name));
                tvQualityGatesTree.Nodes.Add(null, file.Name, file.Name, file.Name);
            }

            SqlConnection sqlCn = new SqlConnection(RepositoryConnectionString);
            ObjectsDS = new DataSet("Objects");
            string SelectSQL;
            // The stored procedure is called with 0 to get the top-level objects. The ObjectsDS
            // field is replaced on every call here and in AddChildrenToTree.
            SelectSQL = "Sp_App_Get_Object_Objects " + 0.ToString() + " ";
            SqlDataAdapter objectsDA = new SqlDataAdapter(SelectSQL, sqlCn);
            objectsDA.TableMappings.Add("Table", "ObjectsDS");
            objectsDA.Fill(ObjectsDS);
            TreeNode ReportsNode;

            if (ObjectsDS.Tables.Count > 0)
            {
                foreach (DataRow myRow in ObjectsDS.Tables[0].Rows)
                {
                    ReportsNode = new TreeNode();
                    ReportsNode.Text = myRow["ObjectName"].ToString();
                    ReportsNode.ToolTipText = myRow["ObjectKey"].ToString();
                    // Only the last segment of the icon path is kept, so an icon of
                    // "\img\report.png" looks up the image keyed "report.png".
                    ReportsNode.ImageKey = System.IO.Path.GetFileName(Application.StartupPath + myRow["icon"]);
                    ReportsNode.SelectedImageKey = System.IO.Path.GetFileName(Application.StartupPath + myRow["icon"]);
                    tvQualityGatesTree.Nodes.Add(ReportsNode);
                }
            }
        }

        private void tvQualityGatesTree_AfterSelect(object sender, TreeViewEventArgs e)
        {
            // The node tooltip carries the ObjectKey; a bitmap node has none and loads nothing.
            // Children are fetched only on the first selection, and a node that already has
            // children is not reloaded.
            if (!int.TryParse(tvQualityGatesTree.SelectedNode.ToolTipText, out SelectedObjectKey)) { return; }
            if (tvQualityGatesTree.SelectedNode.Nodes.Count == 0)
            {
                AddChildrenToTree(SelectedObjectKey, 1);
            }
        }

        private void AddChildrenToTree(int ObjectKey, int ParentKey)
        {
            SqlConnection sqlCn = new SqlConnection(RepositoryConnectionString);
            ObjectsDS = new DataSet("Objects");
            string SelectSQL;
            SelectSQL = "dbo.Sp_App_Get_Object_Objects " + ObjectKey.ToString();
            // ParentKey only selects a mode. A value of 0 clears the tree and adds the rows as
            // roots, and any other value appends them under the selected node.
            if (ParentKey == 0) { tvQualityGatesTree.Nodes.Clear(); }

            SqlDataAdapter objectsDA = new SqlDataAdapter(SelectSQL, sqlCn);
            objectsDA.TableMappings.Add("Table", "ObjectsDS");
            objectsDA.Fill(ObjectsDS);
            if (ObjectsDS.Tables.Count > 0)
            {
                TreeNode ReportsNode;
                foreach (DataRow myRow in ObjectsDS.Tables[0].Rows)
                {
                    ReportsNode = new TreeNode();
                    ReportsNode.Text = myRow["ObjectName"].ToString();
                    ReportsNode.ToolTipText = myRow["ObjectKey"].ToString();
                    ReportsNode.ImageKey = System.IO.Path.GetFileName(Application.StartupPath + myRow["icon"]);
                    ReportsNode.SelectedImageKey = System.IO.Path.GetFileName(Application.StartupPath + myRow["icon"]);
                    // The object's key is stored in the node's tooltip. The AfterSelect handler
                    // parses it back into SelectedObjectKey.
                    if (ParentKey == 0) { tvQualityGatesTree.Nodes.Add(ReportsNode); } else { tvQualityGatesTree.SelectedNode.Nodes.Add(ReportsNode); }
                }
            }
        }

        private void btkLoadTest_Click(object sender, EventArgs e)
        {
            // The key loaded is the one from the last tree selection. A node without a numeric
            // tooltip leaves it at 0, because TryParse writes 0 when it fails.
            LoadTestIntoGUI(SelectedObjectKey, Convert.ToInt32(txtEnvKey.Text), ExternalParams);
        }

        private void ResetForm()
        {
            ConnA.Text = "";
            QueryA.Text = "";
            txtTopFilterA.Text = "";
            txtLastRunA.Text = "";
            txtDurationA.Text = "";
            txtRowsA.Text = "";
            txtColumnsA.Text = "";
            // Setting the checkbox to false raises CheckedChanged only if it was checked. In that
            // case the B pages are shown again.
            chkLoadLastADataset.Checked = false;

            ConnB.Text = "";
            QueryB.Text = "";
            txtTopFilterB.Text = "";
            txtLastRunB.Text = "";
            txtDurationB.Text = "";
            txtRowsB.Text = "";
            txtColumnsB.Text = "";
        }
    }
}
