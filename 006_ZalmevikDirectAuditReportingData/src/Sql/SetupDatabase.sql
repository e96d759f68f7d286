-- Database setup for [{0}], run by {3}: the full-text catalog the generated full-text indexes use, and the reportingengine role with the reporting engine's account {2} in it.
USE [{0}]
GO
IF NOT EXISTS (SELECT * FROM sys.fulltext_catalogs WHERE is_default = 1)
    CREATE FULLTEXT CATALOG [{0}_FullText] IN PATH N'{1}' AS DEFAULT
GO
IF DATABASE_PRINCIPAL_ID(N'reportingengine') IS NULL CREATE ROLE [reportingengine]
GO
IF SUSER_ID(N'{2}') IS NULL CREATE LOGIN [{2}] FROM WINDOWS
IF DATABASE_PRINCIPAL_ID(N'{2}') IS NULL CREATE USER [{2}] FOR LOGIN [{2}]
EXEC sp_addrolemember N'reportingengine', N'{2}'
GO
