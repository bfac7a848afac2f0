/*
 * Command-line entry point that reads a key from the first argument and a mode from the second,
 * then routes to a quality-gates job, a partition operation on OlapManager, a reporter, or the
 * Windows Forms UI. Only the partition operations set the exit code, and fewer than two arguments
 * return 1.
 */
using System;
using System.Windows.Forms;
using System.Linq;
using Olap_Manager.Platform.QualityGates;
using Olap_Manager.Platform.Reporter;
using Olap_Manager.Platform;

namespace Olap_Manager
{
	static class Program
	{
		[STAThread]
		static int Main(string[] ExternalParams)
		{
			int Result = 0;
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			string TypeOfExecute = "";

			// Any mode check reads ExternalParams[1], so a call needs the key and the mode.
			if (ExternalParams.Count() < 2)
			{
				return 1;
			}
			// A mode matches when its text is contained in a comma-separated list, so a partial
			// value such as "Row" also selects FilterByType. The lists are tried in order and the
			// first match wins.
			if ("Check Sum,Row By Row,Duplicate Key, Referential Integrity".IndexOf(ExternalParams[1].ToString()) >= 0)
			{
				TypeOfExecute = "FilterByType";
			}
			else if ("Preview,Application,QualityGates Folder,QualityGates Management".IndexOf(ExternalParams[1].ToString()) >= 0)
			{
				TypeOfExecute = "All";
			}
			else if ("UI".IndexOf(ExternalParams[1].ToString()) >= 0)
			{
				TypeOfExecute = "UI";
			}
			else if (ExternalParams[1].ToString() == "Reporter")
			{
				TypeOfExecute = "Reporter";
			}
			if (ExternalParams.Count() > 1)
			{
				if ((TypeOfExecute == "FilterByType") || (TypeOfExecute == "All"))
				{
					// The key must parse as Int32 or Convert throws, and AdHoc receives the mode
					// text itself.
					int FilterKey = -1;
					string AdHoc = "";
					if (ExternalParams.Count() > 0)
					{
						FilterKey = Convert.ToInt32(ExternalParams[0].ToString());
					}
					if (ExternalParams.Count() > 1)
					{
						AdHoc = ExternalParams[1].ToString();
					}
					QualityGatesJob job = new QualityGatesJob(FilterKey, AdHoc, TypeOfExecute);
				}
				else if ("CreatePartitions,ProcessPartitions,CreateOnly,ProcessOnly,RefreshStructure".IndexOf(ExternalParams[1].ToString()) >= 0)
				{
					OlapManager om = new OlapManager();
					int QualityGateKey = -1;
					string ApplicationName = "";
					string ExecutionID = "";
					// Arguments 2 to 4 are optional; absent ones keep -1 or empty strings, and the
					// value returned by Execute becomes the exit code.
					if (ExternalParams.Count() > 2)
					{
						QualityGateKey = Convert.ToInt32(ExternalParams[2].ToString());
					}
					if (ExternalParams.Count() > 3)
					{
						ApplicationName = ExternalParams[3].ToString();
					}
					if (ExternalParams.Count() > 4)
					{
						ExecutionID = ExternalParams[4].ToString();
					}
					Result = om.Execute(Convert.ToInt32(ExternalParams[0].ToString()), QualityGateKey, ApplicationName, ExecutionID, ExternalParams[1].ToString());
				}
			}
			if (TypeOfExecute == "Reporter")
			{
				Reporter r = new Reporter(ExternalParams[0].ToString());
			}
			if (TypeOfExecute == "UI")
			{
				// Blocks until the main form closes.
				Application.Run(new Platform.Platform());
			}
			return Result;
		}
	}
}
