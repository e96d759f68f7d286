-- Database setup for [{0}]: the full-text catalog the generated full-text indexes use, the roles the procedures are granted to, and access for {2}.
USE [{0}]
GO
IF NOT EXISTS (SELECT * FROM sys.fulltext_catalogs WHERE is_default = 1)
    CREATE FULLTEXT CATALOG [{0}_FullText] IN PATH N'{1}' AS DEFAULT
GO
IF DATABASE_PRINCIPAL_ID(N'user') IS NULL CREATE ROLE [user]
IF DATABASE_PRINCIPAL_ID(N'collector') IS NULL CREATE ROLE [collector]
IF DATABASE_PRINCIPAL_ID(N'managementdb') IS NULL CREATE ROLE [managementdb]
IF DATABASE_PRINCIPAL_ID(N'setup_user') IS NULL CREATE ROLE [setup_user]
GO
IF SUSER_ID(N'{2}') IS NULL CREATE LOGIN [{2}] FROM WINDOWS
IF DATABASE_PRINCIPAL_ID(N'{2}') IS NULL CREATE USER [{2}] FOR LOGIN [{2}]
GO
