-- Database setup for the management database [{0}]: the roles the procedures are granted to, and {2} as a member of [user] (full-text location {1} unused: no table has a full-text column).
USE [{0}]
GO
IF DATABASE_PRINCIPAL_ID(N'user') IS NULL CREATE ROLE [user]
IF DATABASE_PRINCIPAL_ID(N'collector') IS NULL CREATE ROLE [collector]
IF DATABASE_PRINCIPAL_ID(N'managementdb') IS NULL CREATE ROLE [managementdb]
IF DATABASE_PRINCIPAL_ID(N'setup_user') IS NULL CREATE ROLE [setup_user]
GO
IF SUSER_ID(N'{2}') IS NULL CREATE LOGIN [{2}] FROM WINDOWS
IF DATABASE_PRINCIPAL_ID(N'{2}') IS NULL CREATE USER [{2}] FOR LOGIN [{2}]
EXEC sp_addrolemember N'user', N'{2}'
GO
