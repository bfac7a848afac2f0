// Calls RoleDeployment's DeployRole.InitiateDeploment and each of DatasetCompare's OLAP helpers once against the
// stand-ins (SQL Server stand-in for the repository, Analysis Services stand-in for the catalog) and prints what
// they return. Usage: Example.exe <roleObjectKey> <environmentKeys> <ssasCatalogObjectKey>
using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using DatasetCompare;
using RoleDeployment;

class Example
{
    static void Main(string[] args)
    {
        string server = ConfigurationManager.AppSettings["SsasServerName"], catalog = ConfigurationManager.AppSettings["SsasCatalogName"];
        // Builds the MSOLAP connection string from the SsasServerName and SsasCatalogName
        // settings, for example "Provider=MSOLAP.3;Data Source=srv;Initial Catalog=cat"; the
        // SsasGetChildren and GetCatalogs calls below use it.
        string ssas = "Provider=MSOLAP.3;Data Source=" + server + ";Initial Catalog=" + catalog;

        // Needs three arguments: with fewer, args[1] or args[2] throws IndexOutOfRangeException,
        // and a key that is not a whole number makes int.Parse throw FormatException.
        Console.WriteLine("DeployRole.InitiateDeploment:\n" + new DeployRole(ConfigurationManager.AppSettings["RepConnectionString"]).InitiateDeploment(int.Parse(args[0]), args[1]));
        Console.WriteLine("OLAP_Meta.RetrieveCubesAndDimensions:\n" + new OLAP_Meta().RetrieveCubesAndDimensions(int.Parse(args[2])));
        Print("SsasHierarchyNav.SsasGetChildren", new SsasHierarchyNav().SsasGetChildren("[Product].[Category].[All]", "[Product].[Category]", "Sales", ssas));
        Console.WriteLine("SsasHierarchyNav.SsasGetCubeName: " + new SsasHierarchyNav().SsasGetCubeName(server, catalog, ""));
        Print("SsasHierarchyNav2.SsasGetChildren", new SsasHierarchyNav2().SsasGetChildren("[Product].[Category].[All]", "[Product].[Category]", "Sales", ssas));
        Console.WriteLine("OlapMethod.GetCatalogs: " + new OlapMethod().GetCatalogs(ssas));

        // Lists the DLLs in the program's own folder, so the results depend on what is deployed
        // beside the exe.
        string[] files = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll");
        Array.Sort(files, new FileComparer(FileComparer.CompareBy.Name));
        Console.WriteLine("FileComparer (by name, descending): " + string.Join(", ", files.Select(Path.GetFileName)));
        // Each file becomes an anonymous object with a Name and a Length, and ToADOTable turns the
        // sequence into a DataTable that Print can show.
        Print("ConvertDataTable.ToADOTable", files.Select(f => new FileInfo(f)).Select(f => new { f.Name, f.Length }).ToADOTable(null));
    }

    static void Print(string title, DataTable table)
    {
        Console.WriteLine(title + ":");
        Console.WriteLine("  " + string.Join(" | ", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
        // Cells are joined in column order, and a DBNull value prints as an empty string between
        // the separators.
        foreach (DataRow row in table.Rows) Console.WriteLine("  " + string.Join(" | ", row.ItemArray));
    }
}
