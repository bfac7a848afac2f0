/*
 * Runs an MDX query against an Analysis Services cube to list the children of one member. Each
 * child comes back as a DataTable row with calculated measures for its unique name, caption, level
 * ordinal, hierarchy unique name and leaf flag.
 */
using System.Data;
using System.Text;
using Microsoft.AnalysisServices.AdomdClient;

namespace DatasetCompare
{
    public class SsasHierarchyNav2
    {
        public DataTable SsasGetChildren(string MemberName, string HierarchyName, string CubeName, string SsasConnectionString)
        {

            StringBuilder stringBuilder = new StringBuilder("");

            // Member and hierarchy names are inserted into the query as written, so they must
            // already be valid MDX expressions; only the cube name is wrapped in brackets here.
            string MDXQuery = "with member [measures].[MemberUniqueName] as " + HierarchyName + ".currentmember.uniquename " +
                "member [measures].[MemberCaption] as " + HierarchyName + ".currentmember.name " +
                "member [measures].[MemberOrdinal] as " + HierarchyName + ".currentmember.level.ordinal " +
                "member [measures].[MemberHierarchy] as " + HierarchyName + ".currentmember.hierarchy.uniquename " +
                "member [measures].[IsLeaf] as isleaf(" + HierarchyName + ".currentmember) " +
                "select {[measures].[MemberUniqueName], [measures].[MemberCaption], [measures].[MemberOrdinal], [measures].[MemberHierarchy], [measures].[IsLeaf]} on 0, " +
                "{" + MemberName + ".children} on 1 from [" + CubeName + "]";


            AdomdConnection adomdConnection = new Microsoft.AnalysisServices.AdomdClient.AdomdConnection(SsasConnectionString);

            // Get Data
            AdomdDataAdapter Ssasda = new Microsoft.AnalysisServices.AdomdClient.AdomdDataAdapter(MDXQuery, SsasConnectionString);

            DataTable dt = new DataTable();
            // Fill runs the query and loads the result rows into the new table.
            Ssasda.Fill(dt);


            return dt;

        }

    }
}
