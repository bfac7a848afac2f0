/*
 * Runs query B against the connection and provider chosen for A, or loads a dataset stored in a
 * log, and shows it in a grid. It also fills the form's text boxes with the column count, row
 * count and elapsed seconds. The full table is returned, while the grid may show only the first
 * rows.
 */
using System;
using System.Data;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Windows.Forms;
using Authentication;

using Microsoft.AnalysisServices.AdomdClient;
using Newtonsoft.Json;
using QGExecuter.Functional_Modules;

namespace DatasetCompare
{
    public partial class QualityGateDefinitionForm : Form
    {

        private DataTable FillQaueryBConnectionA()
        {

            DataTable ERPreviewB = new DataTable("DatasetB");
            SsasOlapCompare Sol = new SsasOlapCompare();

            txtLastRunB.Text = DateTime.Now.ToString();
            DateTime start = DateTime.Now;

            PreviewB.DataSource = null;

            DataTable PreviewBhelper = new DataTable("PreviewB");
            // The cache is cleared with the non-query text only when that box is enabled, before
            // any data is fetched.
            if (txtNonQueryB.Enabled)
            {
                Sol.ClearCache(ConnA.Text, txtNonQueryB.Text);
            }
            if (chkLoadLastADataset.Checked == false)
            {
                ERPreviewB = Sol.FillGeneralDataset(QueryB.Text, ConnA.Text, CmbProviderA.SelectedItem.ToString(), -1);


                // Clone copies the schema without rows, so LoadDataRow can add rows with matching
                // columns.
                PreviewBhelper = ERPreviewB.Clone();
                // With a top filter of "100" and 250 fetched rows, the grid shows the first 100.
                // Convert.ToInt32 throws a FormatException if the filter text is not a number.
                if (ERPreviewB.Rows.Count > Convert.ToInt32(txtTopFilterB.Text))
                {
                    for (int i = 0; i < Convert.ToInt32(txtTopFilterB.Text); i++)
                    {
                        PreviewBhelper.LoadDataRow(ERPreviewB.Rows[i].ItemArray, false);

                    }
                    PreviewB.DataSource = PreviewBhelper;
                }
                else
                {
                    PreviewB.DataSource = ERPreviewB;
                }
            }
            else
            {
                // The form title minus its last four characters is passed as the log name. The
                // result goes to the last-log grid, so PreviewB stays cleared.
                ERPreviewB = Sol.FillDatasetFromLog(this.Text.Substring(0, this.Text.Length - 4), "DatasetA", "PreviousDatasetA");
                PreviewLastLogA.DataSource = ERPreviewB;
            }

            DateTime end = DateTime.Now;
            TimeSpan qDuration = end - start;

            txtColumnsB.Text = ERPreviewB.Columns.Count.ToString();
            txtRowsB.Text = ERPreviewB.Rows.Count.ToString();
            // Dividing milliseconds by 1000 gives seconds, so 1500 ms is shown as "1.5".
            txtDurationB.Text = (qDuration.TotalMilliseconds / 1000.0).ToString();
            string.Format("{0:$#,##0.00;($#,##0.00);Zero}", txtDurationB.Text);
            txtDurationToGetLog.Text = (qDuration.TotalMilliseconds / 1000.0).ToString();
            string.Format("{0:$#,##0.00;($#,##0.00);Zero}", txtDurationToGetLog.Text);
            if (ERPreviewB != null)
            {
                txtColumnsB.Text = ERPreviewB.Columns.Count.ToString();
                txtRowsB.Text = ERPreviewB.Rows.Count.ToString();
                return ERPreviewB;
            }
            else
            {
                txtColumnsB.Text = "0";
                txtRowsB.Text = "0";
                return ERPreviewB;
            }


        }
    }
}
