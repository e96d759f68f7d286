-- The CLR procedures run as {0}; it gets a user in this database, which now holds schema version {1}.
IF SUSER_ID(N'{0}') IS NULL CREATE LOGIN [{0}] FROM WINDOWS
IF DATABASE_PRINCIPAL_ID(N'{0}') IS NULL CREATE USER [{0}] FOR LOGIN [{0}]
EXEC sp_addrolemember N'db_owner', N'{0}'
GO
