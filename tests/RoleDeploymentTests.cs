extern alias rd;
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;
using DeployRole = rd::RoleDeployment.DeployRole;

namespace QualityGates.Tests
{
    // RoleDeployment.DeployRole (a library nothing in the project calls): titles in the repository on the SQL Server
    // stand-in are deployed as roles into a catalog file of the Analysis Services stand-in.
    public class RoleDeploymentTests : IClassFixture<RoleDeploymentTests.Repository>, IDisposable
    {
        public class Repository : IDisposable
        {
            public readonly SqlServerStandIn Db = SqlServerStandIn.Start();
            public void Dispose() { Db.Dispose(); }
        }

        const string Catalog = @"<Database ID='Sales' Name='Sales'>
  <DataSources><DataSource ID='Dw' Name='Dw' /></DataSources>
  <Dimensions>
    <Dimension ID='Date' Name='Date'><Attributes><DimensionAttribute ID='Calendar Year' Name='Calendar Year' /></Attributes></Dimension>
    <Dimension ID='Product' Name='Product'><Attributes><DimensionAttribute ID='Category' Name='Category' /></Attributes></Dimension>
  </Dimensions>
  <Cubes><Cube ID='Sales' Name='Sales' /></Cubes>
</Database>";

        readonly SqlServerStandIn db;
        readonly string server = "qg-roles-" + Guid.NewGuid().ToString("N").Substring(0, 8), folder, file, repository;
        readonly int catalogKey;

        public RoleDeploymentTests(Repository repository)
        {
            db = repository.Db;
            this.repository = "Provider=SQLOLEDB;" + db.ConnectionString;
            // The stand-in's server root: ANALYSIS_SERVICES_ROOT, else "AnalysisServices" beside the test assembly.
            string root = Environment.GetEnvironmentVariable("ANALYSIS_SERVICES_ROOT");
            folder = Path.Combine(string.IsNullOrEmpty(root) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AnalysisServices") : root, server);
            Directory.CreateDirectory(folder);
            file = Path.Combine(folder, "Sales.xml");
            File.WriteAllText(file, Catalog);
            catalogKey = Object("Sales", "Ssas.Catalog", 0);
            Attr(catalogKey, "Connection String", "Provider=MSOLAP.3;Data Source=" + server + ";Initial Catalog=Sales", 1);
            Attr(catalogKey, "CatalogName", "Sales");
        }

        public void Dispose() { Directory.Delete(folder, true); }

        int Object(string name, string type, int parent)
        {
            int key = Convert.ToInt32(db.Scalar("INSERT INTO dbo.Objects (ObjectName, ObjectTypeName) VALUES (@n, @t); SELECT MAX(ObjectKey) FROM dbo.Objects", ("@n", name), ("@t", type)));
            if (parent > 0) db.Execute("INSERT INTO dbo.ObjectDependencies (SrcObjectKey, TgtObjectKey, DependencyType) VALUES (@p, @c, 'Containment')", ("@p", parent), ("@c", key));
            return key;
        }

        void Attr(int key, string name, string value, int environment = -1)
        {
            db.Execute("INSERT INTO dbo.ObjectAttributes (ObjectKey, EnvironmentKey, ObjectAttrName, ObjectAttrValue) VALUES (@k, @e, @n, @v)", ("@k", key), ("@e", environment), ("@n", name), ("@v", value));
        }

        // A title with its users, database/data source permissions (ReadDefinition Basic, Read Allowed, Process True),
        // a cube permission on Sales and one on a cube the catalog doesn't have, and three set definitions.
        int Title(string name, int parent, params string[] users)
        {
            int title = Object(name, "RolePlay.Title", parent);
            foreach (var a in new[] { "CatalogKey=" + catalogKey, "ReadDefinition=Basic", "Read=Allowed", "Process=True", "Administer=False", "DataSourceRead=Allowed" })
                Attr(title, a.Split('=')[0], a.Split('=')[1]);
            foreach (string user in users) Object(user, "RolePlay.User", title);
            foreach (string cube in new[] { "Sales", "Inventory" })
            {
                int c = Object(cube, "RolePlay.CubePermission", title);
                Attr(c, "Read", "Allowed"); Attr(c, "Write", "Allowed"); Attr(c, "Process", "False");
            }
            foreach (var s in new[] { "Product|Category|[Product].[Category].&[1]|True|True", "Product|Category|[Product].[Category].&[3]|True|False", "Date|Calendar Year|[Date].[Calendar Year].&[2003]|False|False" })
            {
                string[] v = s.Split('|');
                int set = Object(v[2], "RolePlay.SetDefinition", title);
                Attr(set, "DimensionName", v[0]); Attr(set, "AttributeID", v[1]); Attr(set, "SetDefinition", v[2]); Attr(set, "IsAllowed", v[3]); Attr(set, "VisualTotals", v[4]);
            }
            return title;
        }

        static XElement Permission(XElement owner, string kind, string role)
        {
            return owner.Descendants(kind).Single(p => (string)p.Attribute("RoleID") == role);
        }

        [Fact]
        public void InitiateDeploment_DeploysEachTitleAsARoleIntoTheCatalog()
        {
            int roles = Object("Roles", "RolePlay.TitleCollection", 0);
            int east = Title("Sales East", roles, @"DOMAIN\ann", @"DOMAIN\bob");
            Title("Sales West", roles, @"DOMAIN\carl");

            string report = new DeployRole(repository).InitiateDeploment(roles, "1,2");

            Assert.Equal(new[] { "Role deployment has started", "okay :-)", "", "okay :-)", "", "Role deployment has finished", "" }, report.Replace("\r", "").Split('\n'));
            XElement catalog = XElement.Load(file);
            XElement role = catalog.Element("Roles").Elements("Role").Single(r => (string)r.Attribute("Name") == "Sales_East");
            Assert.Equal(new[] { @"DOMAIN\ann", @"DOMAIN\bob" }, role.Descendants("RoleMember").Select(m => (string)m.Attribute("Name")));
            Assert.Equal(@"DOMAIN\carl", (string)catalog.Element("Roles").Elements("Role").Single(r => (string)r.Attribute("Name") == "Sales_West").Descendants("RoleMember").Single().Attribute("Name"));
            XElement database = Permission(catalog.Element("DatabasePermissions"), "DatabasePermission", "Sales_East");
            Assert.Equal(new[] { "Basic", "Allowed", "True" }, new[] { "ReadDefinition", "Read", "Process" }.Select(a => (string)database.Attribute(a)));
            Assert.Equal("Allowed", (string)Permission(catalog.Element("DataSources"), "DataSourcePermission", "Sales_East").Attribute("Read"));
            XElement cube = Permission(catalog.Element("Cubes"), "CubePermission", "Sales_East");
            Assert.Equal(new[] { "Allowed", "Allowed" }, new[] { "Read", "Write" }.Select(a => (string)cube.Attribute(a)));
            XElement product = Permission(catalog.Element("Dimensions").Elements("Dimension").Single(d => (string)d.Attribute("ID") == "Product"), "DimensionPermission", "Sales_East");
            XElement category = product.Descendants("AttributePermission").Single();
            Assert.Equal("{[Product].[Category].&[1],[Product].[Category].&[3]}", (string)category.Attribute("AllowedSet"));
            Assert.Equal("1", (string)category.Attribute("VisualTotals"));
            XElement year = Permission(catalog.Element("Dimensions").Elements("Dimension").Single(d => (string)d.Attribute("ID") == "Date"), "DimensionPermission", "Sales_East").Descendants("AttributePermission").Single();
            Assert.Equal("{[Date].[Calendar Year].&[2003]}", (string)year.Attribute("DeniedSet"));
            Assert.Null(year.Attribute("AllowedSet"));
            Assert.Equal(1, Convert.ToInt32(db.Scalar("SELECT COUNT(*) FROM dbo.AppLog WHERE ModuleName = 'RolePlay' AND EventStatus = 'DeployRole Ended' AND ObjectKey = @k", ("@k", east))));
        }

        [Fact]
        public void DeployTitle_AgainStartsFromWhatTheRepositoryHoldsNow()
        {
            int title = Title("Sales East", 0, @"DOMAIN\ann", @"DOMAIN\bob");
            var deploy = new DeployRole(repository);
            Assert.Equal("okay :-)", deploy.DeployTitle(title, catalogKey, 1, server, "Sales").Trim());
            db.Execute("DELETE FROM dbo.ObjectDependencies WHERE SrcObjectKey = @t AND TgtObjectKey IN (SELECT ObjectKey FROM dbo.Objects WHERE ObjectName = @u)", ("@t", title), ("@u", @"DOMAIN\bob"));

            Assert.Equal("okay :-)", deploy.DeployTitle(title, catalogKey, 1, server, "Sales").Trim());

            XElement catalog = XElement.Load(file);
            Assert.Equal(@"DOMAIN\ann", (string)catalog.Element("Roles").Elements("Role").Single().Descendants("RoleMember").Single().Attribute("Name"));
            Assert.Single(catalog.Descendants("DatabasePermission"));
            Assert.Single(catalog.Descendants("CubePermission"));
            Assert.Equal("{[Product].[Category].&[1],[Product].[Category].&[3]}", (string)catalog.Descendants("AttributePermission").Single(a => (string)a.Attribute("AttributeID") == "Category").Attribute("AllowedSet"));
        }

        [Fact]
        public void DeployTitle_UnknownTitleReturnsItsErrorAndLogsIt()
        {
            string result = new DeployRole(repository).DeployTitle(987654, catalogKey, 1, server, "Sales");

            Assert.Equal("There is no row at position 0.", result);
            Assert.Equal(1, Convert.ToInt32(db.Scalar("SELECT COUNT(*) FROM dbo.AppLog WHERE ModuleName = 'RolePlay' AND LogEvent = 'OnError' AND ObjectKey = 987654")));
            Assert.DoesNotContain("<Roles>", File.ReadAllText(file));
        }
    }
}
