-- The repository database that every part reads and writes: objects with their attributes per
-- environment (-1 = every environment), the object tree (Containment dependencies), the logs and
-- the test history, with the views, procedures and function the parts call.
-- Loaded into a new database by the SQL Server stand-in: --init QualityGates=db/repository.sql

CREATE TABLE [dbo].[Objects] (
    [ObjectKey] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [ObjectName] NVARCHAR(500) NOT NULL,
    [ObjectTypeName] NVARCHAR(200) NOT NULL,
    [ObjectDesc] NVARCHAR(MAX) NULL,
    [CreatedBy] NVARCHAR(200) NULL,
    [CreatedDate] DATETIME NULL,
    [ModifiedBy] NVARCHAR(200) NULL,
    [ModifiedDate] DATETIME NULL
)
GO
CREATE TABLE [dbo].[ObjectAttributes] (
    [ObjectKey] INT NOT NULL,
    [EnvironmentKey] INT NOT NULL,
    [ObjectAttrName] NVARCHAR(200) NOT NULL,
    [ObjectAttrValue] NVARCHAR(MAX) NULL,
    PRIMARY KEY ([ObjectKey], [EnvironmentKey], [ObjectAttrName])
)
GO
-- SrcObjectKey contains TgtObjectKey when DependencyType is 'Containment'.
CREATE TABLE [dbo].[ObjectDependencies] (
    [SrcObjectKey] INT NOT NULL,
    [TgtObjectKey] INT NOT NULL,
    [DependencyType] NVARCHAR(100) NOT NULL
)
GO
CREATE TABLE [dbo].[AppLog] (
    [LogEntryKey] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [LogEntryTimestamp] DATETIME NULL,
    [ModuleName] NVARCHAR(200) NULL,
    [Username] NVARCHAR(200) NULL,
    [LogEvent] NVARCHAR(200) NULL,
    [EventStatus] NVARCHAR(MAX) NULL,
    [EventDescription] NVARCHAR(MAX) NULL,
    [ObjectKey] INT NULL,
    [ExecutionID] BIGINT NULL
)
GO
CREATE TABLE [dbo].[PartitionProcessLog] (
    [MasterExecutionID] BIGINT NULL,
    [ExecutionID] BIGINT NULL,
    [ObjectKey] INT NULL,
    [EventStatus] NVARCHAR(200) NULL,
    [ProcessStartTime] DATETIME NULL,
    [ProcessEndTime] DATETIME NULL,
    [ServerConnection] NVARCHAR(MAX) NULL,
    [DatabaseID] NVARCHAR(500) NULL,
    [DatabaseName] NVARCHAR(500) NULL,
    [CubeID] NVARCHAR(500) NULL,
    [CubeName] NVARCHAR(500) NULL,
    [MeasureGroupID] NVARCHAR(500) NULL,
    [MeasureGroupName] NVARCHAR(500) NULL,
    [EventDescription] NVARCHAR(MAX) NULL,
    [Generator] NVARCHAR(200) NULL,
    [Processor] NVARCHAR(200) NULL,
    [GeneratedXMLA] NVARCHAR(MAX) NULL,
    [ProcessedPartitions] INT NULL,
    [NewPartitions] INT NULL,
    [IgnoredPartitions] INT NULL,
    [OverwrittenPartitions] INT NULL,
    [TotalPartitions] INT NULL,
    [LastUpdated] DATETIME NULL
)
GO
-- The test history: a test's result attributes each time it is saved to the log.
CREATE TABLE [dbo].[QualityGatesLog] (
    [LogKey] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [ObjectKey] INT NOT NULL,
    [LastRun] DATETIME NOT NULL,
    [TestFailed] NVARCHAR(MAX) NULL,
    [ResultMessage] NVARCHAR(MAX) NULL,
    [ResultA] NVARCHAR(MAX) NULL,
    [DiffRowsAtoB] NVARCHAR(MAX) NULL
)
GO
-- The latest run of each test, refreshed by Sp_App_RefreshDBStat.
CREATE TABLE [dbo].[QualityGatesStat] (
    [ObjectKey] INT NOT NULL PRIMARY KEY,
    [LastRun] DATETIME NULL,
    [TestFailed] NVARCHAR(MAX) NULL
)
GO
CREATE VIEW [dbo].[QualityGates_v] AS
SELECT o.ObjectKey, o.ObjectName AS TestName, o.ObjectTypeName AS TestType, s.LastRun, s.TestFailed
FROM [dbo].[QualityGatesStat] s INNER JOIN [dbo].[Objects] o ON o.ObjectKey = s.ObjectKey
GO
-- One row per partition job ('Create Partitions' or 'Process Partitions' object), contained in its
-- measure group, contained in its cube, contained in its OLAP database; the job's settings are its
-- attributes, ObjectAttrValue its 'value' attribute (XML: XmlaHeader, XmlaDetails, ParametersQuery, ...).
CREATE VIEW [dbo].[OlapManagerJobs_v] AS
SELECT j.ObjectKey, j.ObjectName, j.ObjectTypeName,
    mg.ObjectKey AS MeasureGroupKey, mg.ObjectName AS MeasureGroupName,
    c.ObjectKey AS CubeKey, c.ObjectName AS CubeName,
    db.ObjectKey AS OlapDBKey, db.ObjectName AS DatabaseName,
    MAX(CASE WHEN a.ObjectAttrName = 'PartitionPrefix' THEN a.ObjectAttrValue END) AS PartitionPrefix,
    MAX(CASE WHEN a.ObjectAttrName = 'PartitionSourceQueryTemplate' THEN a.ObjectAttrValue END) AS PartitionSourceQueryTemplate,
    ISNULL(MAX(CASE WHEN a.ObjectAttrName = 'ParametersDataSource' THEN a.ObjectAttrValue END), '0') AS ParametersDataSource,
    MAX(CASE WHEN a.ObjectAttrName = 'SourceMolapPartition' THEN a.ObjectAttrValue END) AS SourceMolapPartition,
    MAX(CASE WHEN a.ObjectAttrName = 'AggregationDesignID' THEN a.ObjectAttrValue END) AS AggregationDesignID,
    MAX(CASE WHEN a.ObjectAttrName = 'StorageLocation' THEN a.ObjectAttrValue END) AS StorageLocation,
    MAX(CASE WHEN a.ObjectAttrName = 'Slice' THEN a.ObjectAttrValue END) AS Slice,
    MAX(CASE WHEN a.ObjectAttrName = 'DataSourceID' THEN a.ObjectAttrValue END) AS DataSourceID,
    MAX(CASE WHEN a.ObjectAttrName = 'IncrementalDataSourceID' THEN a.ObjectAttrValue END) AS IncrementalDataSourceID,
    ISNULL(MAX(CASE WHEN a.ObjectAttrName = 'JobEnabled' THEN a.ObjectAttrValue END), 'False') AS JobEnabled,
    ISNULL(MAX(CASE WHEN a.ObjectAttrName = 'ClearPartitions' THEN a.ObjectAttrValue END), 'False') AS ClearPartitions,
    ISNULL(MAX(CASE WHEN a.ObjectAttrName = 'AllowOverwrite' THEN a.ObjectAttrValue END), 'False') AS AllowOverwrite,
    ISNULL(MAX(CASE WHEN a.ObjectAttrName = 'ProcessPartitions' THEN a.ObjectAttrValue END), 'False') AS ProcessPartitions,
    ISNULL(MAX(CASE WHEN a.ObjectAttrName = 'dropPartitions' THEN a.ObjectAttrValue END), 'False') AS dropPartitions,
    ISNULL(MAX(CASE WHEN a.ObjectAttrName = 'IncrementalProcess' THEN a.ObjectAttrValue END), 'False') AS IncrementalProcess,
    ISNULL(MAX(CASE WHEN a.ObjectAttrName = 'OlapDatasourceKey' THEN a.ObjectAttrValue END), '0') AS OlapDatasourceKey,
    MAX(CASE WHEN a.ObjectAttrName = 'value' THEN a.ObjectAttrValue END) AS ObjectAttrValue
FROM [dbo].[Objects] j
INNER JOIN [dbo].[ObjectDependencies] dj ON dj.TgtObjectKey = j.ObjectKey AND dj.DependencyType = 'Containment'
INNER JOIN [dbo].[Objects] mg ON mg.ObjectKey = dj.SrcObjectKey
INNER JOIN [dbo].[ObjectDependencies] dmg ON dmg.TgtObjectKey = mg.ObjectKey AND dmg.DependencyType = 'Containment'
INNER JOIN [dbo].[Objects] c ON c.ObjectKey = dmg.SrcObjectKey
INNER JOIN [dbo].[ObjectDependencies] dc ON dc.TgtObjectKey = c.ObjectKey AND dc.DependencyType = 'Containment'
INNER JOIN [dbo].[Objects] db ON db.ObjectKey = dc.SrcObjectKey
LEFT JOIN [dbo].[ObjectAttributes] a ON a.ObjectKey = j.ObjectKey AND a.EnvironmentKey = -1
WHERE j.ObjectTypeName IN ('Create Partitions', 'Process Partitions')
GROUP BY j.ObjectKey, j.ObjectName, j.ObjectTypeName, mg.ObjectKey, mg.ObjectName, c.ObjectKey, c.ObjectName, db.ObjectKey, db.ObjectName
GO
-- Sets an attribute of an object for every environment (-1): updates it or adds it.
CREATE PROCEDURE [dbo].[SP_App_SetObject_Attribute] @ObjectKey INT, @ObjectAttrName NVARCHAR(200), @ObjectAttrValue NVARCHAR(MAX)
AS
IF EXISTS (SELECT * FROM [dbo].[ObjectAttributes] WHERE ObjectKey = @ObjectKey AND EnvironmentKey = -1 AND ObjectAttrName = @ObjectAttrName)
    UPDATE [dbo].[ObjectAttributes] SET ObjectAttrValue = @ObjectAttrValue
    WHERE ObjectKey = @ObjectKey AND EnvironmentKey = -1 AND ObjectAttrName = @ObjectAttrName
ELSE
    INSERT INTO [dbo].[ObjectAttributes] (ObjectKey, EnvironmentKey, ObjectAttrName, ObjectAttrValue)
    VALUES (@ObjectKey, -1, @ObjectAttrName, @ObjectAttrValue)
GO
-- Merges an object: the given key, else the object of that name and type under @ParentKey, else a
-- new object contained in @ParentKey; then sets the attribute if one is given. Returns the key.
CREATE PROCEDURE [dbo].[SP_App_SetObject] @ObjectKey INT = NULL, @ParentKey INT = NULL, @ObjectName NVARCHAR(500) = NULL,
    @ObjectTypeName NVARCHAR(200) = NULL, @ObjectDesc NVARCHAR(MAX) = NULL, @ObjectAttrName NVARCHAR(200) = NULL, @ObjectAttrValue NVARCHAR(MAX) = NULL
AS
BEGIN
    IF @ObjectKey IS NULL
        SELECT @ObjectKey = o.ObjectKey
        FROM [dbo].[Objects] o INNER JOIN [dbo].[ObjectDependencies] d ON d.TgtObjectKey = o.ObjectKey AND d.DependencyType = 'Containment'
        WHERE d.SrcObjectKey = @ParentKey AND o.ObjectName = @ObjectName AND o.ObjectTypeName = @ObjectTypeName
    IF @ObjectKey IS NULL
    BEGIN
        INSERT INTO [dbo].[Objects] (ObjectName, ObjectTypeName, ObjectDesc) VALUES (@ObjectName, @ObjectTypeName, @ObjectDesc)
        SET @ObjectKey = SCOPE_IDENTITY()
        IF @ParentKey IS NOT NULL
            INSERT INTO [dbo].[ObjectDependencies] (SrcObjectKey, TgtObjectKey, DependencyType) VALUES (@ParentKey, @ObjectKey, 'Containment')
    END
    ELSE IF @ObjectDesc IS NOT NULL
        UPDATE [dbo].[Objects] SET ObjectDesc = @ObjectDesc WHERE ObjectKey = @ObjectKey
    IF @ObjectAttrName IS NOT NULL
        EXEC [dbo].[SP_App_SetObject_Attribute] @ObjectKey, @ObjectAttrName, @ObjectAttrValue
    RETURN @ObjectKey
END
GO
-- The key of the child of that name and type under @ParentKey.
CREATE FUNCTION [dbo].[fnGetChild] (@ParentKey INT, @ObjectName NVARCHAR(500), @ObjectTypeName NVARCHAR(200))
RETURNS INT
AS
BEGIN
    DECLARE @ChildKey INT
    SELECT @ChildKey = o.ObjectKey
    FROM [dbo].[Objects] o INNER JOIN [dbo].[ObjectDependencies] d ON d.TgtObjectKey = o.ObjectKey AND d.DependencyType = 'Containment'
    WHERE d.SrcObjectKey = @ParentKey AND o.ObjectName = @ObjectName AND o.ObjectTypeName = @ObjectTypeName
    RETURN @ChildKey
END
GO
-- The objects contained in @ObjectKey (0: the objects no other contains), with their tree icon.
CREATE PROCEDURE [dbo].[Sp_App_Get_Object_Objects] @ObjectKey INT
AS
SELECT o.ObjectName, o.ObjectKey, CONCAT('\Resources\', o.ObjectTypeName, '.bmp') AS icon
FROM [dbo].[Objects] o
WHERE (@ObjectKey = 0 AND NOT EXISTS (SELECT * FROM [dbo].[ObjectDependencies] d WHERE d.TgtObjectKey = o.ObjectKey AND d.DependencyType = 'Containment'))
    OR EXISTS (SELECT * FROM [dbo].[ObjectDependencies] d WHERE d.SrcObjectKey = @ObjectKey AND d.TgtObjectKey = o.ObjectKey AND d.DependencyType = 'Containment')
ORDER BY o.ObjectName
GO
-- The objects under @ObjectKey whose type is in @ObjectTypes (comma-separated), looking inside
-- the children whose type is in @PassThroughTypes: ObjectKey, ObjectName, ParentKey, ObjectTypeName.
CREATE PROCEDURE [dbo].[Sp_App_GetAllChildren] @ObjectKey INT, @ObjectTypes NVARCHAR(MAX), @PassThroughTypes NVARCHAR(MAX)
AS
WITH Tree (ObjectKey, ParentKey, Depth) AS (
    SELECT d.TgtObjectKey, d.SrcObjectKey, 1 FROM [dbo].[ObjectDependencies] d
    WHERE d.SrcObjectKey = @ObjectKey AND d.DependencyType = 'Containment'
    UNION ALL
    SELECT d.TgtObjectKey, d.SrcObjectKey, t.Depth + 1 FROM Tree t
    INNER JOIN [dbo].[Objects] o ON o.ObjectKey = t.ObjectKey
    INNER JOIN [dbo].[ObjectDependencies] d ON d.SrcObjectKey = t.ObjectKey AND d.DependencyType = 'Containment'
    WHERE CONCAT(',', @PassThroughTypes, ',') LIKE CONCAT('%,', o.ObjectTypeName, ',%') AND t.Depth < 100
)
SELECT o.ObjectKey, o.ObjectName, t.ParentKey, o.ObjectTypeName
FROM Tree t INNER JOIN [dbo].[Objects] o ON o.ObjectKey = t.ObjectKey
WHERE CONCAT(',', @ObjectTypes, ',') LIKE CONCAT('%,', o.ObjectTypeName, ',%')
ORDER BY t.Depth, o.ObjectKey
GO
-- Adds the test's result attributes to its history.
CREATE PROCEDURE [dbo].[Sp_QualityGates_Save_To_Log] @ObjectKey INT
AS
INSERT INTO [dbo].[QualityGatesLog] (ObjectKey, LastRun, TestFailed, ResultMessage, ResultA, DiffRowsAtoB)
SELECT @ObjectKey, GETDATE(),
    MAX(CASE WHEN ObjectAttrName = 'TestFailed' THEN ObjectAttrValue END),
    MAX(CASE WHEN ObjectAttrName = 'ResultMessage' THEN ObjectAttrValue END),
    MAX(CASE WHEN ObjectAttrName = 'ResultA' THEN ObjectAttrValue END),
    MAX(CASE WHEN ObjectAttrName = 'DiffRowsAtoB' THEN ObjectAttrValue END)
FROM [dbo].[ObjectAttributes] WHERE ObjectKey = @ObjectKey AND EnvironmentKey = -1
GO
-- Sets the test's ResultChanged attribute: 0 when its last history entry has the result of the
-- one before, else 1.
CREATE PROCEDURE [dbo].[Sp_QualityGates_CompareResultToPreviousLog] @ObjectKey INT
AS
BEGIN
    DECLARE @ResultChanged NVARCHAR(1)
    SET @ResultChanged = '1'
    IF EXISTS (SELECT * FROM [dbo].[QualityGatesLog] l INNER JOIN [dbo].[QualityGatesLog] p ON p.ObjectKey = l.ObjectKey
        WHERE l.ObjectKey = @ObjectKey
        AND l.LogKey = (SELECT MAX(LogKey) FROM [dbo].[QualityGatesLog] WHERE ObjectKey = @ObjectKey)
        AND p.LogKey = (SELECT MAX(LogKey) FROM [dbo].[QualityGatesLog] WHERE ObjectKey = @ObjectKey AND LogKey < l.LogKey)
        AND ISNULL(p.TestFailed, '') = ISNULL(l.TestFailed, '') AND ISNULL(p.ResultA, '') = ISNULL(l.ResultA, '')
        AND ISNULL(p.DiffRowsAtoB, '') = ISNULL(l.DiffRowsAtoB, ''))
        SET @ResultChanged = '0'
    EXEC [dbo].[SP_App_SetObject_Attribute] @ObjectKey, 'ResultChanged', @ResultChanged
END
GO
-- Refreshes what QualityGates_v reads: each test's latest history entry.
CREATE PROCEDURE [dbo].[Sp_App_RefreshDBStat]
AS
BEGIN
    DELETE FROM [dbo].[QualityGatesStat]
    INSERT INTO [dbo].[QualityGatesStat] (ObjectKey, LastRun, TestFailed)
    SELECT l.ObjectKey, l.LastRun, l.TestFailed FROM [dbo].[QualityGatesLog] l
    WHERE l.LogKey = (SELECT MAX(LogKey) FROM [dbo].[QualityGatesLog] x WHERE x.ObjectKey = l.ObjectKey)
END
GO
-- Role deployment. A title ('RolePlay.Title' object) holds its database permission in its
-- attributes ReadDefinition, Read, Process, Administer, its data source permission in
-- DataSourceReadDefinition and DataSourceRead, and its catalog's object key in CatalogKey; it
-- contains its users ('RolePlay.User', named by login), cube permissions ('RolePlay.CubePermission',
-- named by cube; ReadDefinition, Read, Write, Process) and set definitions ('RolePlay.SetDefinition';
-- DimensionName, AttributeID, SetDefinition, IsAllowed, VisualTotals). A catalog object has its
-- server's 'Connection String' per environment and its CatalogName.

-- The titles of @ObjectKey (itself or the titles it contains) for each environment in @EnvironmentStr
-- (comma-separated) where their catalog has a connection string.
CREATE PROCEDURE [dbo].[SP_RolePlay_GetDeploymentDatails] @ObjectKey INT, @EnvironmentStr NVARCHAR(MAX)
AS
SELECT t.ObjectKey AS TitleKey, CAST(ck.ObjectAttrValue AS INT) AS CatalogKey, cs.EnvironmentKey,
    cs.ObjectAttrValue AS SsasDataSource, cn.ObjectAttrValue AS SsasInitialCatalog
FROM [dbo].[Objects] t
INNER JOIN [dbo].[ObjectAttributes] ck ON ck.ObjectKey = t.ObjectKey AND ck.EnvironmentKey = -1 AND ck.ObjectAttrName = 'CatalogKey'
INNER JOIN [dbo].[ObjectAttributes] cs ON cs.ObjectKey = CAST(ck.ObjectAttrValue AS INT) AND cs.ObjectAttrName = 'Connection String'
LEFT JOIN [dbo].[ObjectAttributes] cn ON cn.ObjectKey = cs.ObjectKey AND cn.EnvironmentKey = -1 AND cn.ObjectAttrName = 'CatalogName'
WHERE t.ObjectTypeName = 'RolePlay.Title'
    AND (t.ObjectKey = @ObjectKey OR EXISTS (SELECT * FROM [dbo].[ObjectDependencies] d WHERE d.SrcObjectKey = @ObjectKey AND d.TgtObjectKey = t.ObjectKey AND d.DependencyType = 'Containment'))
    AND CONCAT(',', @EnvironmentStr, ',') LIKE CONCAT('%,', cs.EnvironmentKey, ',%')
ORDER BY t.ObjectKey, cs.EnvironmentKey
GO
CREATE PROCEDURE [dbo].[SP_RolePlay_GetCatalogAttributes] @CatalogKey INT, @EnvironmentKey INT
AS
SELECT ISNULL((SELECT ObjectAttrValue FROM [dbo].[ObjectAttributes] WHERE ObjectKey = @CatalogKey AND EnvironmentKey = @EnvironmentKey AND ObjectAttrName = 'Connection String'),
        (SELECT ObjectAttrValue FROM [dbo].[ObjectAttributes] WHERE ObjectKey = @CatalogKey AND EnvironmentKey = -1 AND ObjectAttrName = 'Connection String')) AS ConnectionString,
    (SELECT ObjectAttrValue FROM [dbo].[ObjectAttributes] WHERE ObjectKey = @CatalogKey AND EnvironmentKey = -1 AND ObjectAttrName = 'CatalogName') AS CatalogName
GO
CREATE PROCEDURE [dbo].[SP_RolePlay_GetDatabasePermissions] @TitleObjectKey INT, @SsasCatalogKey INT
AS
SELECT ISNULL(MAX(CASE WHEN ObjectAttrName = 'ReadDefinition' THEN ObjectAttrValue END), 'None') AS ReadDefinition,
    ISNULL(MAX(CASE WHEN ObjectAttrName = 'Read' THEN ObjectAttrValue END), 'None') AS [Read],
    ISNULL(MAX(CASE WHEN ObjectAttrName = 'Process' THEN ObjectAttrValue END), 'False') AS Process,
    ISNULL(MAX(CASE WHEN ObjectAttrName = 'Administer' THEN ObjectAttrValue END), 'False') AS Administer
FROM [dbo].[ObjectAttributes] WHERE ObjectKey = @TitleObjectKey AND EnvironmentKey = -1
GO
CREATE PROCEDURE [dbo].[SP_RolePlay_GetTitleAssignedUsers] @TitleObjectKey INT
AS
SELECT o.ObjectName AS UserName
FROM [dbo].[Objects] o INNER JOIN [dbo].[ObjectDependencies] d ON d.TgtObjectKey = o.ObjectKey AND d.DependencyType = 'Containment'
WHERE d.SrcObjectKey = @TitleObjectKey AND o.ObjectTypeName = 'RolePlay.User'
ORDER BY o.ObjectName
GO
CREATE PROCEDURE [dbo].[SP_RolePlay_GetDatasourcePermissions] @TitleObjectKey INT, @SsasCatalogKey INT
AS
SELECT ISNULL(MAX(CASE WHEN ObjectAttrName = 'DataSourceReadDefinition' THEN ObjectAttrValue END), 'None') AS ReadDefinition,
    ISNULL(MAX(CASE WHEN ObjectAttrName = 'DataSourceRead' THEN ObjectAttrValue END), 'None') AS [Read]
FROM [dbo].[ObjectAttributes] WHERE ObjectKey = @TitleObjectKey AND EnvironmentKey = -1
GO
CREATE PROCEDURE [dbo].[SP_RolePlay_GetCubesPermissions] @TitleObjectKey INT, @SsasCatalogKey INT
AS
SELECT o.ObjectName AS CubeName,
    ISNULL(MAX(CASE WHEN a.ObjectAttrName = 'ReadDefinition' THEN a.ObjectAttrValue END), 'None') AS ReadDefinition,
    ISNULL(MAX(CASE WHEN a.ObjectAttrName = 'Read' THEN a.ObjectAttrValue END), 'None') AS [Read],
    ISNULL(MAX(CASE WHEN a.ObjectAttrName = 'Write' THEN a.ObjectAttrValue END), 'None') AS [Write],
    ISNULL(MAX(CASE WHEN a.ObjectAttrName = 'Process' THEN a.ObjectAttrValue END), 'False') AS Process
FROM [dbo].[Objects] o INNER JOIN [dbo].[ObjectDependencies] d ON d.TgtObjectKey = o.ObjectKey AND d.DependencyType = 'Containment'
LEFT JOIN [dbo].[ObjectAttributes] a ON a.ObjectKey = o.ObjectKey AND a.EnvironmentKey = -1
WHERE d.SrcObjectKey = @TitleObjectKey AND o.ObjectTypeName = 'RolePlay.CubePermission'
GROUP BY o.ObjectKey, o.ObjectName
ORDER BY o.ObjectKey
GO
CREATE PROCEDURE [dbo].[SP_RolePlay_GetTitleSetDefinition] @TitleKey INT, @CatalogKey INT
AS
SELECT MAX(CASE WHEN a.ObjectAttrName = 'DimensionName' THEN a.ObjectAttrValue END) AS DimensionName,
    MAX(CASE WHEN a.ObjectAttrName = 'AttributeID' THEN a.ObjectAttrValue END) AS AttributeID,
    MAX(CASE WHEN a.ObjectAttrName = 'SetDefinition' THEN a.ObjectAttrValue END) AS SetDefinition,
    ISNULL(MAX(CASE WHEN a.ObjectAttrName = 'IsAllowed' THEN a.ObjectAttrValue END), 'True') AS IsAllowed,
    ISNULL(MAX(CASE WHEN a.ObjectAttrName = 'VisualTotals' THEN a.ObjectAttrValue END), 'False') AS VisualTotals
FROM [dbo].[Objects] o INNER JOIN [dbo].[ObjectDependencies] d ON d.TgtObjectKey = o.ObjectKey AND d.DependencyType = 'Containment'
LEFT JOIN [dbo].[ObjectAttributes] a ON a.ObjectKey = o.ObjectKey AND a.EnvironmentKey = -1
WHERE d.SrcObjectKey = @TitleKey AND o.ObjectTypeName = 'RolePlay.SetDefinition'
GROUP BY o.ObjectKey
ORDER BY o.ObjectKey
GO
