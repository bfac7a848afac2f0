/*
 * Reads SSAS metadata and, in one method, writes it into a relational catalog. SsasGetChildren
 * runs an MDX query over ADOMD.NET and returns the children of a member as a DataTable.
 * SsasGetCubeName walks every cube of a database through AMO and concatenates their dimensions.
 * RetrieveCubesAndDimensions builds one T-SQL batch over an open OLE DB connection: it first flags
 * every known cube and dimension of a catalog as deleted, then lists the catalog's cubes over
 * ADOMD.NET and appends a merge per object that passes the flag as False, and finally executes the
 * batch and returns its text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.AnalysisServices.AdomdClient;
using System.Data.SqlClient;
using System.Data.Common;
using System.Data.OleDb;
using System.Data;
using Authentication;
using Microsoft.AnalysisServices;
using System.Windows.Forms;

namespace DatasetCompare
{
    public class SsasHierarchyNav
    {
        /// <summary>
        /// Function that returns children MEMBERS of a MEMBER.
        /// </summary>
        /// <param name="MemberName">The [MEMBER].[CHILDREN] query. Do not include [Hierarchy.Level].Members this expresion.</param>
        /// <param name="HierarchyName">The Hierarchy name or Hierarchy.CurrentMember</param>
        /// <param name="CubeName">The cube.</param>
        /// <param name="SsasConnectionString">The OLAP connection string.</param>
        public DataTable SsasGetChildren(string MemberName, string HierarchyName, string CubeName, string SsasConnectionString)
        {
            // Each calculated measure reads a property of HierarchyName's current member. Against
            // the axis-1 set of MemberName's children, every result row is one child carrying its
            // unique name, caption, level ordinal, hierarchy unique name and leaf flag. For
            // example, MemberName [Date].[Calendar].[CY 2004] gives one row per child of that
            // year. MemberName must be a single member expression, since .children is appended to
            // it.
            string Cmd = "with member [measures].[MemberUniqueName] as " +
                           HierarchyName + ".currentmember.uniquename member [measures].[MemberCaption] as " +
                           HierarchyName + ".currentmember.name member [measures].[MemberOrdinal] as " +
                           HierarchyName + ".currentmember.level.ordinal member [measures].[MemberHierarchy] as " +
                           HierarchyName + ".currentmember.hierarchy.uniquename member [measures].[IsLeaf] as isleaf(" +
                           HierarchyName + ".currentmember) select {[measures].[MemberUniqueName], [measures].[MemberCaption], [measures].[MemberOrdinal], [measures].[MemberHierarchy], " +
                           "[measures].[IsLeaf]} on 0, {" + MemberName + ".children} on 1 from [" + CubeName + "]";

            AdomdDataAdapter ssasda = new AdomdDataAdapter(Cmd, SsasConnectionString);
            DataTable ssasdt = new DataTable();
            ssasda.Fill(ssasdt);
            return ssasdt;
        }

        /// <summary>
        /// Returns the dimensions of all cubes in an SSAS catalog, concatenated.
        /// </summary>
        public string SsasGetCubeName(string SsasServerName, string SsasCatalogName, string HierarchyUniqueName)
        {
            // The AMO Server connects with only a Data Source, so the server name alone selects
            // the instance, and the database is then looked up by SsasCatalogName.
            Server Srv = new Server();
            Srv.Connect("Data Source = " + SsasServerName);
            Database Db = Srv.Databases.GetByName(SsasCatalogName);

            string CubeDims = "";

            foreach (Cube Cb in Db.Cubes)
            {
                foreach (CubeDimension Dim in Cb.Dimensions)
                {
                    // Each cube's CubeDimension entries are appended in turn with no separator, so
                    // a dimension used by two cubes appears twice in the result.
                    CubeDims = CubeDims + Dim.Dimension;
                }
            }

            Srv.Disconnect();
            return CubeDims;
        }
    }

    public class OLAP_Meta
    {
        public string RetrieveCubesAndDimensions(int DbObjectKey)
        {
            StringBuilder varqry = new StringBuilder();
            string DBServer = "metadata-db.example";

            using OleDbConnection dacAdomdDBconnection = new OleDbConnection(System.Configuration.ConfigurationManager.AppSettings["OlapMetaConnectionString"] ?? "Provider=SQLOLEDB.1;Integrated Security=SSPI;Persist Security Info=False;" +
                                                  "Initial Catalog=Borg;Data Source=" + DBServer);
            // This one connection stays open for the whole method and serves both the catalog-name
            // lookup and, later, the generated batch.
            dacAdomdDBconnection.Open();

            // Every statement appended later refers to these variables, so the declarations must
            // remain the first lines of the batch.
            varqry.AppendLine("declare @SsasCatalogKey int, @CubeCollectionKey int, @DimCollectionKey int, @InsertedObjectKey int");
            varqry.AppendLine("set @SsasCatalogKey = " + DbObjectKey.ToString());
            // The keys of the catalog's Cubes and Dimensions collections are found through
            // fnGetChild by name and object type, and both serve as the parents used by the merges
            // below.
            varqry.AppendLine("set @CubeCollectionKey = [dbo].[fnGetChild] (@SsasCatalogKey, 'Cubes', 'Ssas.CubeCollection')");
            varqry.AppendLine("set @DimCollectionKey =  [dbo].[fnGetChild] (@SsasCatalogKey, 'Dimensions', 'Ssas.DimensionCollection')");
            varqry.AppendLine("-- set attribute IS DELETED = True for all cubes and dimensions in current catalog");
            // Flagging every contained object as deleted before any merge is what lets the merges
            // mark survivors. Each merged cube or dimension passes Is Deleted = False, so only
            // objects no longer on the server keep True, and moving this update after the merges
            // would flag everything.
            varqry.AppendLine("update [dbo].[ObjectAttributes]");
            varqry.AppendLine("set ObjectAttrValue = 'True'");
            varqry.AppendLine("where ObjectAttrName = 'Is Deleted' and");
            varqry.AppendLine("ObjectKey in (");
            varqry.AppendLine("select DPND.TgtObjectKey");
            varqry.AppendLine("from dbo.ObjectDependencies DPND");
            varqry.AppendLine("where DPND.SrcObjectKey in (@CubeCollectionKey, @DimCollectionKey) and DPND.DependencyType = 'Containment')");

            // The cube list comes from the server of this fixed connection, from the catalog that
            // DbObjectKey names in its CatalogName attribute.
            OleDbCommand dacAdomdDBCatalogCommand = new OleDbCommand("select ObjectAttrValue from dbo.ObjectAttributes where ObjectKey = ? and EnvironmentKey = -1 and ObjectAttrName = 'CatalogName'", dacAdomdDBconnection);
            // OLE DB parameters are positional, so the ? name is only a placeholder and the single
            // value binds to the single marker.
            dacAdomdDBCatalogCommand.Parameters.AddWithValue("?", DbObjectKey);
            DbConnectionStringBuilder SsasConnString = new DbConnectionStringBuilder();
            SsasConnString.ConnectionString = System.Configuration.ConfigurationManager.AppSettings["OlapMetaSsasConnectionString"] ?? "Provider=MSOLAP.3;Persist Security Info=False;Initial Catalog=Adventure Works DW Standard Edition;" +
                                              "Data Source=localhost";
            // Only Initial Catalog is replaced, by the CatalogName stored for DbObjectKey, while
            // provider and Data Source still come from the configured or fallback string.
            SsasConnString["Initial Catalog"] = dacAdomdDBCatalogCommand.ExecuteScalar();
            using (AdomdConnection SsasConn = new AdomdConnection(SsasConnString.ConnectionString))
            {
                SsasConn.Open();
                foreach(CubeDef Cube in SsasConn.Cubes)
                {
                    // ADOMD.NET lists database dimensions as CubeDef entries of type Dimension
                    // whose names begin with $, so Remove(0,1) drops that character: $Product
                    // becomes Product. Entries of any type other than these two are skipped.
                    if (Cube.Type.ToString() == "Dimension")
                    {
                        varqry.AppendLine("-- merge dim");
                        // The procedure's return value is captured as @InsertedObjectKey, and the
                        // second call adds the DimensionId attribute to that same object.
                        varqry.AppendLine("exec @InsertedObjectKey = dbo.SP_App_SetObject");
                        varqry.AppendLine("@ParentKey = @DimCollectionKey,");
                        // Single quotes are doubled so the name survives as a T-SQL literal, for
                        // example a'b becomes 'a''b'.
                        varqry.AppendLine("@ObjectName = '" + Cube.Name.Remove(0,1).ToString().Replace("'", "''") + "',");
                        varqry.AppendLine("@ObjectTypeName = 'Ssas.Database Dimension',");
                        varqry.AppendLine("@ObjectDesc = 'Sample dimension',");
                        varqry.AppendLine("@ObjectAttrName = 'Is Deleted',");
                        varqry.AppendLine("@ObjectAttrValue = 'False'");

                        varqry.AppendLine("exec dbo.SP_App_SetObject");
                        varqry.AppendLine("@ObjectKey = @InsertedObjectKey,");
                        varqry.AppendLine("@ObjectAttrName = 'DimensionId',");
                        varqry.AppendLine("@ObjectAttrValue = '" + Cube.Name.Remove(0,1).ToString().Replace("'", "''") + "'");

                        // The existence check keeps reruns from adding a second containment row
                        // for a dimension already linked to the collection.
                        varqry.AppendLine("if not exists (select * from dbo.ObjectDependencies");
                        varqry.AppendLine("where SrcObjectKey = @DimCollectionKey and TgtObjectKey = @InsertedObjectKey and DependencyType = 'Containment')");
                        varqry.AppendLine("insert into dbo.ObjectDependencies");
                        varqry.AppendLine("(SrcObjectKey, TgtObjectKey, DependencyType)");
                        varqry.AppendLine("values");
                        varqry.AppendLine("(@DimCollectionKey, @InsertedObjectKey, 'Containment')");
                    }
                    else if (Cube.Type.ToString() == "Cube")
                    {
                        // Cubes follow the dimension pattern under @CubeCollectionKey, with the
                        // name used unchanged and stored as CubeId.
                        varqry.AppendLine("-- merge cube");
                        varqry.AppendLine("exec @InsertedObjectKey = dbo.SP_App_SetObject");
                        varqry.AppendLine("@ParentKey = @CubeCollectionKey,");
                        varqry.AppendLine("@ObjectName = '" + Cube.Name.ToString().Replace("'", "''") + "',");
                        varqry.AppendLine("@ObjectTypeName = 'Ssas.Cube',");
                        varqry.AppendLine("@ObjectDesc = 'Sample cube',");
                        varqry.AppendLine("@ObjectAttrName = 'Is Deleted',");
                        varqry.AppendLine("@ObjectAttrValue = 'False'");
                        varqry.AppendLine("exec dbo.SP_App_SetObject");
                        varqry.AppendLine("@ObjectKey = @InsertedObjectKey,");
                        varqry.AppendLine("@ObjectAttrName = 'CubeId',");
                        varqry.AppendLine("@ObjectAttrValue = '" + Cube.Name.ToString().Replace("'", "''") + "'");

                        varqry.AppendLine("if not exists (select * from dbo.ObjectDependencies");
                        varqry.AppendLine("where SrcObjectKey = @CubeCollectionKey and TgtObjectKey = @InsertedObjectKey and DependencyType = 'Containment')");
                        varqry.AppendLine("insert into dbo.ObjectDependencies");
                        varqry.AppendLine("(SrcObjectKey, TgtObjectKey, DependencyType)");
                        varqry.AppendLine("values");
                        varqry.AppendLine("(@CubeCollectionKey, @InsertedObjectKey, 'Containment')");
                    }
                }
                SsasConn.Close();
            }

            // The update and all merges go to the server as one command text, and the method
            // returns that same text after it runs.
            OleDbCommand dacAdomdDBInsertCommand = new OleDbCommand(varqry.ToString(), dacAdomdDBconnection);
            dacAdomdDBInsertCommand.ExecuteNonQuery();
            dacAdomdDBconnection.Close();

            return varqry.ToString();
        }
    }
}
