-- Example repository rows for examples/Example.csproj, loaded after db/repository.sql into a new database
-- (object keys 1..10 in order): the 'Sales' catalog on the Analysis Services stand-in's server 'localhost'
-- (environment 1) with its Cubes and Dimensions collections, and a title 'Sales East' in 'Roles' with two
-- users, its database and data source permissions, a cube permission and two allowed members of one attribute.
INSERT INTO dbo.Objects (ObjectName, ObjectTypeName) VALUES ('Sales', 'Ssas.Catalog'), ('Cubes', 'Ssas.CubeCollection'), ('Dimensions', 'Ssas.DimensionCollection'),
    ('Roles', 'RolePlay.TitleCollection'), ('Sales East', 'RolePlay.Title'), ('DOMAIN\ann', 'RolePlay.User'), ('DOMAIN\bob', 'RolePlay.User'),
    ('Sales', 'RolePlay.CubePermission'), ('Bikes', 'RolePlay.SetDefinition'), ('Clothing', 'RolePlay.SetDefinition')
GO
INSERT INTO dbo.ObjectDependencies (SrcObjectKey, TgtObjectKey, DependencyType) VALUES (1, 2, 'Containment'), (1, 3, 'Containment'),
    (4, 5, 'Containment'), (5, 6, 'Containment'), (5, 7, 'Containment'), (5, 8, 'Containment'), (5, 9, 'Containment'), (5, 10, 'Containment')
GO
INSERT INTO dbo.ObjectAttributes (ObjectKey, EnvironmentKey, ObjectAttrName, ObjectAttrValue) VALUES
    (1, 1, 'Connection String', 'Provider=MSOLAP.3;Data Source=localhost;Initial Catalog=Sales'), (1, -1, 'CatalogName', 'Sales'),
    (5, -1, 'CatalogKey', '1'), (5, -1, 'ReadDefinition', 'Basic'), (5, -1, 'Read', 'Allowed'), (5, -1, 'Process', 'False'), (5, -1, 'Administer', 'False'),
    (5, -1, 'DataSourceReadDefinition', 'None'), (5, -1, 'DataSourceRead', 'Allowed'),
    (8, -1, 'ReadDefinition', 'Basic'), (8, -1, 'Read', 'Allowed'), (8, -1, 'Write', 'None'), (8, -1, 'Process', 'False'),
    (9, -1, 'DimensionName', 'Product'), (9, -1, 'AttributeID', 'Category'), (9, -1, 'SetDefinition', '[Product].[Category].&[1]'), (9, -1, 'VisualTotals', 'True'),
    (10, -1, 'DimensionName', 'Product'), (10, -1, 'AttributeID', 'Category'), (10, -1, 'SetDefinition', '[Product].[Category].&[3]')
GO
